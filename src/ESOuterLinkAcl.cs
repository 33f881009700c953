/*
 * Defines one access rule for an outer link, pairing a link id and a role id with a department
 * scope, and ESOuterLinkAcl as the list of such rules. ESOuterLinkAclRepo fills these objects from
 * the database and writes them back.
 */
using ObraVan;

/// <summary>
/// 外部连接的一条权限
/// </summary>
public class CESType_OuterLinkAci : BOItem
{
    /// <summary>
    /// 外部连接的id
    /// </summary>
    private int m_iLinkId = 0;
    public int LinkId
    {
        get
        {
            return m_iLinkId;
        }
        set { m_iLinkId = value; }
    }
    /// <summary>
    /// Holds the link id as it was loaded. ESOuterLinkAclRepo passes it as the previous key value
    /// when writing the row. LinkId0 and RoleId0 are internal, so only code in the same assembly
    /// sets them.
    /// </summary>
    private int m_iLinkId0 = 0;
    internal int LinkId0
    {
        get
        {
            return m_iLinkId0;
        }
        set { m_iLinkId0 = value; }
    }
    /// <summary>
    /// 角色id
    /// </summary>
    private int m_iRoleId = 0;
    public int RoleId
    {
        get
        {
            return m_iRoleId;
        }
        set { m_iRoleId = value; }
    }
    private int m_iRoleId0 = 0;
    internal int RoleId0
    {
        get
        {
            return m_iRoleId0;
        }
        set { m_iRoleId0 = value; }
    }
    /// <summary>
    /// 角色名称
    /// </summary>
    private string m_sRoleName;
    public string RoleName
    {
        get { return m_sRoleName; }
        set { m_sRoleName = value; }
    }


    /// <summary>
    /// 是否所有部门
    /// </summary>
    private bool m_bAllDept;
    /// <summary>
    /// Stored as the DeptScope column, where 0 means all departments and 1 means only those in
    /// DeptIds.
    /// </summary>
    public bool AllDept
    {
        get { return m_bAllDept; }
        set { m_bAllDept = value; }
    }
    /// <summary>
    /// 部门id，以“，”分隔
    /// </summary>
    private string m_sDeptIds;
    public string DeptIds
    {
        get { return m_sDeptIds; }
        set { m_sDeptIds = value; }
    }
    /// <summary>
    /// 部门名称。临时使用
    /// </summary>
    private string m_sDeptNames;
    /// <summary>
    /// Filled only when a rule is read, by looking up the names of DeptIds, and never written back
    /// to the database.
    /// </summary>
    public string DeptNames
    {
        get { return m_sDeptNames; }
        set { m_sDeptNames = value; }
    }
}

/// <summary>
/// 外部连接的权限列表
/// </summary>
public class ESOuterLinkAcl : BOList<CESType_OuterLinkAci>
{

}
