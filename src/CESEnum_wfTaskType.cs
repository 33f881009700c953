/// <summary>
/// Kind of a workflow task (ES_WfTask.TType). Normal (0) and start (1) tasks are the ones a
/// performer fills ("tType &lt;= 1"); a transfer task hands the record to a task of another
/// workflow (PIdNew/TIdNew) and that task is an in-task there. unknown is an "any type" argument.
/// ProcTask is the process engine's name for a normal task (the tasks it makes work items for).
/// </summary>
public enum CESEnum_wfTaskType
{
    unknown = -1,
    normalTask = 0,
    startTask = 1,
    TermTask = 2,
    transTask = 3,
    InTask = 4,
    JointTask = 5,
    ProcTask = 0,
    rootVtTasks = 7
}
