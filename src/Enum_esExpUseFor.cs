/// <summary>
/// Twenty-one members numbered 0 to 20 in declaration order, so the default value is
/// esExpUseForUnknow.
/// </summary>
public enum Enum_esExpUseFor
{
	esExpUseForUnknow,
	esLockExp,
	esNoticeWhere,
	esRuleWhere,
	esRuleFill,
	esURuleWhere,
	esURuleFill,
	esStdWhere,
	esExecCon,
	esWfCon,
	esFilterOnCase,
	esViewFill,
	esViewWhere,
	esWiFldAcl,
	esQryWhere,
	eslockDeleteExp,
	esSync,
	esHidExp,
	esWebApiFill,
	esRuleProcParams,
	esExpInAttchFld
}
