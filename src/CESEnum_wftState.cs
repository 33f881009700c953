/// <summary>The state of a task's work item as the engine compares it in SQL (ES_WorkItem.State): complete is 2.</summary>
public enum CESEnum_wftState
{
    wtsComplete = 2
}
