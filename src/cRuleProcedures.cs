using ESRule;

/// <summary>The stored-procedure rules of a template, keyed by RuleId (cRuleProceduresRepo.GetList).</summary>
public class cRuleProcedures : BOList<cRuleProcedure>
{
}
