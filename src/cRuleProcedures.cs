#if A11 // comes in with cRuleBase, which waits for part A07's ESRtTable(s)/ESRtTableRepo (and the rule files that use it)
using ESRule;

/// <summary>The stored-procedure rules of a template, keyed by RuleId (cRuleProceduresRepo.GetList).</summary>
public class cRuleProcedures : BOList<cRuleProcedure>
{
}
#endif
