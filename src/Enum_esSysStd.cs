/// <summary>
/// Sixteen members numbered 1 to 16, so zero, the default value, has no name.
/// </summary>
public enum Enum_esSysStd
{
	esCurrentDate = 1,
	esCurrentDateTime,
	esUserDeptId,
	esUserDept,
	esuserOrg,
	esuserName,
	esCboDept,
	esCboRole,
	esCboUser,
	esUserLogin,
	esDeptFullName,
	esUserOrgFullName,
	esUserDisp,
	esUserMobilePhone,
	esUserAgentName,
	esUserWorkDept
}
