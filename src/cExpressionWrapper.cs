/// <summary>
/// The system variables a function-map link may name as &lt;name&gt;: the current user's, the
/// department's and organisation's, and the date and time, each with the key the user's values
/// are kept under (RulePubFunc.f_getUserInfo, "{name}").
/// </summary>
public class cExpressionWrapper
{
    private static readonly string[] s_vars =
    {
        "userId", "vUserName", "vUserLogin", "vUserDisp", "vUserPwd", "vUserMobilePhone", "vDeptNo", "vDept", "vDeptFullName",
        "vUserWorkDept", "vOrg", "vOrgNo", "vOrgFullName", "vUserAgentName", "vDate", "vNow", "vTimeStamp"
    };

    /// <summary>The variables' names and, in the same order, their keys, as comma lists.</summary>
    public void GetSysVar(ref string vars, ref string aliases)
    {
        vars = string.Join(",", s_vars);
        aliases = string.Join(",", System.Array.ConvertAll(s_vars, v => "{" + v + "}"));
    }
}
