/// <summary>
/// What queued an IM message (ES_ImQ.SourceType). The queue's display text covers 0 to 4 and 20 to
/// 22; other values show empty.
/// </summary>
public enum CESEnum_ImQSourceType
{
    wfTodo = 0,
    wfBack = 1,
    wfDeadLine = 2,
    smartRmd = 3,
    autoCmd = 4,
    regAudit = 20,
    caseFill = 21
}
