/// <summary>
/// The rules for assigning rights (ES_GlobalSafe.Ass*): who may be chosen as a designer (DgnScope
/// 1: holders of the built-in administrator role; 2: document administrators, limited by
/// DgnDeptSet 1 to the caller's department, 2 to its organisation), the read/write scope of
/// assigners (RWDeptSet 1 by department, 2 by organisation; RWRoleSet 1 by role) and whether
/// administrators are left out of those limits.
/// </summary>
public class CESType_AclRule
{
    public int DgnScope;
    public int DgnDeptSet;
    public int RWDeptSet;
    public int RWRoleSet;
    public bool ExcludeAdmin;
}
