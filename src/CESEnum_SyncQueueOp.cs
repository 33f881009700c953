/// <summary>Operation of a synchronisation queue entry (ES_SyncQueue.Op).</summary>
public enum CESEnum_SyncQueueOp
{
    Add = 1,
    Upd = 2,
    Del = 3,
    FstDo = 4,
    Do = 5,
    Undo = 6,
    Bak = 7,
    Repear = 8,
    DelProc = 9,
    StopProc = 10
}
