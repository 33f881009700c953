/// <summary>Marks the first work item of a process (ES_WorkItem.IsFirst; "IsFirst &gt; 0").</summary>
public enum CESEnum_ProcFlage
{
    First = 1
}
