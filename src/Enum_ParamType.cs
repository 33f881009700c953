/// <summary>
/// Eleven members numbered 1 to 11, so zero, the default, has no name.
/// </summary>
public enum Enum_ParamType
{
	esParamRcId = 1,
	esParamTaskName,
	esParamToday,
	esParamNow,
	esParamUser,
	esParamInputVar,
	esParamRtfId,
	esParamUserId,
	esParamAppId,
	esParamWebApiBody,
	esParamProcParams
}
