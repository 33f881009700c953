namespace ObraVan
{
    /// <summary>When a query rule's stop condition is judged (StopCondJudgeAt columns); the code names no value, it keeps the number.</summary>
    public enum CESEnum_RuleQryStopCondJudgeAt
    {
    }
}
