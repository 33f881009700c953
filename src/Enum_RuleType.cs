/// <summary>
/// eRuleQry through eRuleProcedureExec run from 0 to 17. The values jump to eRuleExecCon = 20,
/// eWiFlowCon = 21 and eWiFldAclAdv = 22, then eLockExp = 30. Values 18, 19 and 23 to 29 have no
/// name.
/// </summary>
public enum Enum_RuleType
{
	eRuleQry,
	eRuleUpd,
	eRuleNewCase,
	eRuleInsDetail,
	eRuleDelDetail,
	eRuleSms,
	eRuleMail,
	eRuleDelCase,
	eRuleQrySimple,
	eRuleCaxQry,
	eRuleCaxWriter,
	eRuleMessage,
	eRuleNewWord,
	eRuleWebApiReader,
	eRuleWebApiWriter,
	eRuleUser,
	eRuleProcedureQry,
	eRuleProcedureExec,
	/// <summary>
	/// Explicit 20 starts a separate range, so appending after eRuleProcedureExec cannot collide
	/// with it until 20.
	/// </summary>
	eRuleExecCon = 20,
	eWiFlowCon,
	eWiFldAclAdv,
	eLockExp = 30,
	/// <summary>The plain query (fill) rule, eRuleQry, as the rename check names it among the query-like types.</summary>
	eRuleNon = eRuleQry
}
