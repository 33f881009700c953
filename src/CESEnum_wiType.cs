/// <summary>
/// Kind of a work item (ES_WorkItem.WiType). The to-do lists take "WiType &lt;= 2", 2 being the
/// countersign (session) items; 7 are the virtual items that group others (ES_VWiGroup).
/// </summary>
public enum CESEnum_wiType
{
    NormalWi = 0,
    Workitem = NormalWi,
    ParallelWi = 1,
    SessionWi = 2,
    MultiFillWi = SessionWi,
    MultiBeginWi = 3,
    TransWi = 4,
    InWi = 5,
    JointWi = 6,
    JoinWi = JointWi,
    MultiFillVWi = 7,
    ParallelTransWi = 8
}
