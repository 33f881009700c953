/// <summary>
/// How the performers of a task share it (ES_WfTask.Flag): one of them takes it (exclusive), each
/// gets an item of his own (parallel), or all fill the same record (multi-fill). The numbers are
/// those of the work item types the task creates (CESEnum_wiType). unknown is an "any" argument.
/// </summary>
public enum CESEnum_wftaskCoManner
{
    unknown = -1,
    Exclusive = 0,
    parallel = 1,
    MultiFill = 2
}
