/// <summary>Work item states as the workflow designer compares them: items in a state up to X9Done (waiting 0, opened 1) are still to do.</summary>
public enum CESEnum_wfiState
{
    X9Done = 1
}
