using ObraVan;

/// <summary>A subscribing server registered with a publisher's database (ES_SyncSubServer).</summary>
public class ESSyncSubServer
{
    public int SubServerId;
    public string SubServerName = "";
    public string SubServerNo = "";
    /// <summary>SubServerNo as loaded.</summary>
    public string SubServerNo_0 = "";
    public string DB = "";
}

public class ESSyncSubServers : BOList<ESSyncSubServer>
{
}
