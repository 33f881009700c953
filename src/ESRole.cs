/*
 * Defines the data shapes for roles: ESRole with its users, ESRoleUser for each member, and
 * ESRoleAclItem for each object a role has rights on, each with a BOList-based collection. ESRole
 * keeps Id_0 and Name_0 beside Id and Name as the values from the last ClearModifyFlag_ call.
 * Comparing each pair therefore shows whether Id or Name changed since then. The constructors
 * start strings as empty and numbers as zero, so most properties are not null on a fresh object.
 */
using System.IO;
using ObraVan;
using Newtonsoft.Json;

/// <summary>
/// Extends BOItem, whose ExistsInDB flag ClearModifyFlag_ sets.
/// </summary>
public class ESRole : BOItem
{
    // 角色ID
    private int id;
    public int Id
    {
        get { return id; }
        set { id = value; }
    }
    // 角色ID，用于存储角色改变前的值
    private int id_0;
    /// <summary>
    /// Holds the id as of the last ClearModifyFlag_ call; on a new role it stays 0 until then.
    /// </summary>
    public int Id_0
    {
        get { return id_0; }
        set { id_0 = value; }
    }
    // 角色名称
    private string name;
    public string Name
    {
        get { return name; }
        set { name = value; }
    }
    // 角色名称，用于存储角色改变前的值
    private string name_0;
    public string Name_0
    {
        get { return name_0; }
        set { name_0 = value; }
    }
    // 角色说明
    private string description;
    /// <summary>
    /// The constructor leaves only this string unset, so Description is null on a new role.
    /// </summary>
    public string Description
    {
        get { return description; }
        set { description = value; }
    }

    private bool builtIn;
    public bool BuiltIn
    {
        get { return builtIn; }
        set { builtIn = value; }
    }

    // 内建角色Id
    private int builtInId;
    public int BuiltInId
    {
        get { return builtInId; }
        set { builtInId = value; }
    }

    // 角色类型
    private int classId;
    public int ClassId
    {
        get { return classId; }
        set { classId = value; }
    }

    private string classFullName;
    public string ClassFullName
    {
        get { return classFullName; }
        set { classFullName = value; }
    }

    // 路径
    private string path;
    public string Path
    {
        get { return path; }
        set { path = value; }
    }

    // 能否被授权
    private bool canAssign;
    public bool CanAssign
    {
        get { return canAssign; }
        set { canAssign = value; }
    }
    // 是否设置了上级角色
    private bool hasSuperRole;
    /// <summary>
    /// Set separately from SuperRoleId; the constructor starts them at false and 0.
    /// </summary>
    public bool HasSuperRole
    {
        get { return hasSuperRole; }
        set { hasSuperRole = value; }
    }
    // superrole*** 上级角色。一切都和上级角色相同
    private int superRoleId;
    public int SuperRoleId
    {
        get { return superRoleId; }
        set { superRoleId = value; }
    }
    private string superRoleName;
    public string SuperRoleName
    {
        get { return superRoleName; }
        set { superRoleName = value; }
    }
    // how superdeptid playsrole.
    private int superDeptType;
    public int SuperDeptType
    {
        get { return superDeptType; }
        set { superDeptType = value; }
    }
    private int superDeptId;
    public int SuperDeptId
    {
        get { return superDeptId; }
        set { superDeptId = value; }
    }
    private string superDeptName;
    public string SuperDeptName
    {
        get { return superDeptName; }
        set { superDeptName = value; }
    }

    // restrictdept*** 用户角色中维护的部门是受限的。
    private int restrictDept;
    /// <summary>
    /// Kept as an int beside RestrictDeptIds and RestrictDeptNames, which the constructor starts as
    /// empty strings.
    /// </summary>
    public int RestrictDept
    {
        get { return restrictDept; }
        set { restrictDept = value; }
    }
    // restrictdeptid**** 带来的用户受限的部门结合
    private string restrictDeptIds;
    /// <summary>
    /// Holds the ids as one string rather than a list.
    /// </summary>
    public string RestrictDeptIds
    {
        get { return restrictDeptIds; }
        set { restrictDeptIds = value; }
    }
    // restrictdeptname**** 具体的受限部门的名字
    private string restrictDeptNames;
    public string RestrictDeptNames
    {
        get { return restrictDeptNames; }
        set { restrictDeptNames = value; }
    }

    // users *** 属于角色的，具有该角色的用户的列表
    private ESRoleUsers users = new ESRoleUsers();
    /// <summary>
    /// Created along with the role, so Users is not null unless a caller assigns null.
    /// </summary>
    public ESRoleUsers Users
    {
        get { return users; }
        set { users = value; }
    }

    /// <summary>
    /// CanAssign starts true, while BuiltIn and HasSuperRole start false.
    /// </summary>
    public ESRole()
    {
        Name = "";
        Name_0 = "";
        Id = 0;
        Id_0 = 0;
        BuiltIn = false;
        BuiltInId = 0;
        ClassId = 0;
        ClassFullName = "";
        Path = "";
        CanAssign = true;
        HasSuperRole = false;
        SuperRoleId = 0;
        SuperRoleName = "";
        SuperDeptType = 0;
        SuperDeptId = 0;
        SuperDeptName = "";
        RestrictDept = 0;
        RestrictDeptIds = "";
        RestrictDeptNames = "";
    }

    /// <summary>
    /// The current Id and Name become the new baseline that Id_0 and Name_0 are compared against,
    /// and the item is marked as existing in the database.
    /// </summary>
    internal override void ClearModifyFlag_()
    {
        Id_0 = Id;
        Name_0 = Name;
        ExistsInDB = true;
    }

}//end public class ESRole

/// <summary>
/// 角色类，本身是角色类的列表
/// </summary>
public class ESRoles : BOList<ESRole>
{ 
}

/// <summary>
/// 角色中属于的用户, 实际上，ESUser也可以表达这样的信息，使用多个继承类来表达
/// 这些信息。继承类的好处是，这个类在实际应用中固化了，不需要动态变化了，这样带
/// 来的是稳定性和代码的效率。
/// </summary>
public class ESRoleUser
{
    private int userId;
    public int UserId
    {
        get { return userId; }
        set { userId = value; }
    }

    private string userName;
    public string UserName
    {
        get { return userName; }
        set { userName = value; }
    }

    private string login;
    public string Login
    {
        get { return login; }
        set { login = value; }
    }

    private bool builtIn;
    public bool BuiltIn
    {
        get { return builtIn; }
        set { builtIn = value; }
    }

    private int deptScope;
    public int DeptScope
    {
        get { return deptScope; }
        set { deptScope = value; }
    }

    private string deptNames;
    public string DeptNames
    {
        get { return deptNames; }
        set { deptNames = value; }
    }

    private string deptIds;
    public string DeptIds
    {
        get { return deptIds; }
        set { deptIds = value; }
    }

    private int userDeptId;
    public int UserDeptId
    {
        get { return userDeptId; }
        set { userDeptId = value; }
    }

    /// <summary>
    /// A new member starts with empty strings, zero ids and BuiltIn false.
    /// </summary>
    public ESRoleUser()
    {
        UserId = 0;
        UserName = "";
        Login = "";
        BuiltIn = false;
        DeptScope = 0;
        DeptIds = "";
        DeptNames = "";
        UserDeptId = 0;
    }
}//end public EsRoleUser

/// <summary>
/// 角色用户列表.
/// </summary>
public class ESRoleUsers:BOList<ESRoleUser>
{
}

/// <summary>
/// ESRoleAclItem 角色权限列表的项目，标识该项目是对什么的权限
/// </summary>
public class ESRoleAclItem
{
    // 对象类型
    private int objType;
    /// <summary>
    /// ObjType and ObjId identify the object, while ObjTypeName and ObjName carry their display
    /// text.
    /// </summary>
    public int ObjType
    {
        get { return objType; }
        set { objType = value; }
    }

    // 对象类型名称
    private string objTypeName;
    public string ObjTypeName
    {
        get { return objTypeName; }
        set { objTypeName = value; }
    }

    // 对象id
    private int objId;
    public int ObjId
    {
        get { return objId; }
        set { objId = value; }
    }

    // 对象名称
    private string objName;
    public string ObjName
    {
        get { return objName; }
        set { objName = value; }
    }
    // 对象权限
    private bool r;
    public bool R
    {
        get { return r; }
        set { r = value; }
    }
    private bool w;
    public bool W
    {
        get { return w; }
        set { w = value; }
    }
    // 对象权限路径：用于报表权限显示
    private string wftNames;
    /// <summary>
    /// Held as a single string rather than a list of names.
    /// </summary>
    public string WftNames
    {
        get { return wftNames; }
        set { wftNames = value; }
    }

    /// <summary>
    /// R and W start false, ids and ObjType start at 0, and all strings start empty.
    /// </summary>
    public ESRoleAclItem()
    {
        ObjId = 0;
        ObjType = 0;
        ObjTypeName = "";
        ObjName = "";
        R = false;
        W = false;
        WftNames = "";
    }  
};//end public class ESRoleAclItem

/// <summary>
/// ESRoleAcl 角色权限列表
/// </summary>
public class ESRoleAcl:BOList<ESRoleAclItem>
{ 
}
