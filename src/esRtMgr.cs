/// <summary>The database kinds the Web-API reader rules build their SQL for.</summary>
public static class esRtMgr
{
    /// <summary>SQL Server: bracketed names, "as" before table aliases.</summary>
    public const DBMSTypes DBMSType_MSSql = DBMSTypes.SQLServer;
}
