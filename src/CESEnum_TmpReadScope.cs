/// <summary>
/// Which cases a template ACL lets a user read (ES_Acl.ReadScope). 0 is no limit ("ReadScope &lt;&gt; 0"
/// marks an advanced read). byData and custom are the same scope: an expression kept in ExpSpec.
/// </summary>
public enum CESEnum_TmpReadScope
{
    All = 0,
    Self = 1,
    sameDept = 2,
    sameOrg = 3,
    ownOrgAndSubDept = 4,
    servingDept = 5,
    servingDeptAndSubDept = 6,
    servingOrg = 7,
    sameRole = 8,
    byData = 9,
    custom = byData
}
