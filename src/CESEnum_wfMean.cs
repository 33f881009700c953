/// <summary>What the value of a by-field scope's field means (ES_WftAuthScope.RtfMeaning): a user, a role, a department or an organisation, by id or by name.</summary>
public enum CESEnum_wfMean
{
    DistinctName = 0,
    Login = 1,
    roleName = 2,
    deptId = 3,
    DeptFullName = 4,
    orgId = 5,
    orgFullName = 6
}
