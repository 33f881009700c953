/// <summary>The run state a task log is filtered on; none (-1) takes runs in every state.</summary>
public enum CESEnum_AutoTaskState
{
    none = -1,
    NotStart = 0,
    Running = 1,
    Done = 2,
    Fail = 3
}
