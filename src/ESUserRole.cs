/// <summary>
/// One role of a user, with the departments it covers: DeptScope 0 all departments, 1 the
/// departments in DeptIds, 2 the user's own department (UserDeptId).
/// </summary>
public class ESUserRole
{
    public int UserId { get; set; }
    public string UserName { get; set; } = "";
    public string Login { get; set; } = "";
    public int UserDeptId { get; set; }
    public int RoleId { get; set; }
    public string RoleName { get; set; } = "";
    public int DeptScope { get; set; }
    public string DeptIds { get; set; } = "";
    public string DeptNames { get; set; } = "";
    /// <summary>Edit state of the entry in a user's role list (CESEnum_DataState).</summary>
    public int State { get; set; }
}
