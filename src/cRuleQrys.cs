/// <summary>The query (fill) rules of a template, keyed by RuleId (cRuleQryRepo.GetAll).</summary>
public class cRuleQrys : BOList<cRuleQry>
{
}
