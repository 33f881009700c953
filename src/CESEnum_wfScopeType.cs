/// <summary>
/// Kind of a task's performer scope (ES_WftAuthScope.ScopeType, one scope of each kind per task):
/// by role (job), relative to an actor of the process, by a field of the record (2, whose RtfIds
/// the next task's sender reads), or named users.
/// </summary>
public enum CESEnum_wfScopeType
{
    job = 0,
    Actor = 1,
    byField = 2,
    User = 3
}
