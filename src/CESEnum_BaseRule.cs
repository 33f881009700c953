/// <summary>Rule kinds as a rule filter names them (CESType_FilterRule.RuleType): baseRuleQry is Enum_RuleType.eRuleQry.</summary>
public enum CESEnum_BaseRule
{
    baseRuleQry = (int)Enum_RuleType.eRuleQry,
}
