/// <summary>Direction of a synchronisation queue entry (ES_SyncQueue.Type).</summary>
public enum CESEnum_SyncQueueType
{
    WaitExport = 1,
    WaitImport = 2
}
