using ObraVan;

/// <summary>One template a subscriber synchronises (ES_SubscribeScope), its direction and filter.</summary>
public class ESSubscribeScope
{
    public int SsId;
    public int OldSsId;
    public int SubServerId;
    public int SyncId;
    public string RtId = "";
    /// <summary>The template's name, read from the application's templates; not stored.</summary>
    public string RtName = "";
    /// <summary>The compiled condition (cRuleSyncFilter) of FilterDesc.</summary>
    public string FilterSpec = "";
    public string FilterDesc = "";
    public CESEnum_SyncDirection Direction = CESEnum_SyncDirection.Main2Sub;
}

/// <summary>The scopes of one subscriber, keyed by RtId and by SsId.</summary>
public class ESSubscribeScopes : BOList<ESSubscribeScope>
{
}
