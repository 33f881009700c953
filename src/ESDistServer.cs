using ObraVan;

/// <summary>
/// A distribution server (ES_DistServer): the file server (NFS_Cmd address, Windows login, root
/// folder) through which publisher and subscribers exchange their synchronisation files.
/// </summary>
public class ESDistServer : BOItem
{
    public int DistServerId;
    public int OldDistServerId;
    public string DistServerName = "";
    public string DistServerIp = "";
    public int DistServerPort;
    public string WinLogin = "";
    public string WinPwd = "";
    public string RootPath = "";

    internal override void __n517a53d11601961337305597()
    {
        OldDistServerId = DistServerId;
    }

    /// <summary>
    /// Compares the place this entry points at with other's. As its caller (CreateSyncInfo:
    /// "whether the distribution server was modified; if modified, update") reads it, true means
    /// the two differ, so the synchronisation info must be written at other's place too.
    /// </summary>
    public bool CheckSame(ESDistServer other)
    {
        if (other == null) return false;
        return DistServerIp != other.DistServerIp || DistServerPort != other.DistServerPort
            || WinLogin != other.WinLogin || WinPwd != other.WinPwd || RootPath != other.RootPath;
    }
}

public class ESDistServers : BOList<ESDistServer>
{
}
