namespace ObraVan
{
    /// <summary>Kind of an audit log entry.</summary>
    public enum CESEnum_LogType
    {
        UserOperation,
        AutoTask
    }
}
