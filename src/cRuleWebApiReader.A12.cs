public partial class cRuleWebApiReader
{
    /// <summary>The request part of the rule's spec (the SQL that gathers what is sent), see RuleSpec_sync.</summary>
    internal string gui => RuleSpec_sync;
}
