/// <summary>Where a task's work may be sent back (ES_WfTask.CanReturn); 0 means it cannot be sent back.</summary>
public enum CESEnum_wfTaskReturnType
{
    backToSender = 1,
    backToStarter = 2
}
