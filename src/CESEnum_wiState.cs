/// <summary>
/// State of a work item (ES_WorkItem.State): 0 waiting, 1 opened, 2 completed ("State &gt;= 2" is
/// done), 3 closed with its group so it leaves the to-do lists, -1 new (deleted when closed
/// unsaved). wiState_OnStartProc and wiState_All are used in memory only.
/// </summary>
public enum CESEnum_wiState
{
    wiState_New = -1,
    wiState_Wait = 0,
    wiState_Open = 1,
    wiState_Com = 2,
    wiState_No = 3,
    wiState_Returned = 4,
    wiState_OnStartProc = 5,
    wiState_All = 6
}
