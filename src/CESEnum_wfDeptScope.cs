/// <summary>
/// Which holders of a role may perform a task (ES_WftRoles.DeptScope), relative to the sender
/// (or, for the *AsCreator members, to the starter of the process): any, the same department,
/// its sub or super department, the same organisation, assigned departments, or the
/// organisation named by a field of the record.
/// </summary>
public enum CESEnum_wfDeptScope
{
    NoLimitDept = 0,
    sameDept = 1,
    SubDept = 2,
    SuperDept = 3,
    sameOrg = 4,
    equalOrg = 5,
    AssignedDept = 6,
    sameDeptAsCreator = 7,
    sameOrgAsCreator = 8,
    equalOrgAsCreator = 9,
    OrgByField = 10
}
