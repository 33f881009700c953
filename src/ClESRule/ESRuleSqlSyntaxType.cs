namespace ClESRule
{
    /// <summary>The SQL dialect CESExpresstion.GetSpec writes an expression in.</summary>
    public enum ESRuleSqlSyntaxType
    {
        SqlServer2000
    }
}
