/// <summary>Role of a server in synchronisation (ES_SyncSetting.SyncRole: "0 publishing centre, 1 subscriber"); All is a filter value only.</summary>
public enum CESEnum_SyncRole
{
    All = -1,
    Publisher = 0,
    Subscriber = 1,
    Scheduler = 2,
    LocalServer = 3
}
