using ObraVan;
using System.Data.SqlClient;

/// <summary>
/// 部门基本信息
/// </summary>
public class ESDept : BOItem
{
    private int _id;
    private string _no;
    private string _name;
    private string _fullName;
    private string _dispName;
    private string _path;
    private int _superId;
    private string _superNo;
    private string _superFullName;
    private bool _isOrg;
    private bool _isOuter;
    private int _ordNum;
    private int _linkId;
    private int _level;
    /// <summary>
    /// Dept_is自身
    /// </summary>
    public int Id { get { return _id; } set { _id = value; } }
    /// <summary>
    /// 编号
    /// </summary>
    public string No { get { return _no; } set { _no = value; } }
    /// <summary>
    /// 名字
    /// </summary>
    public string Name { get { return _name; } set { _name = value; } }
    /// <summary>
    /// 全名
    /// </summary>
    public string FullName { get { return _fullName; } set { _fullName = value; } }
    /// <summary>
    /// 显示名
    /// </summary>
    public string DispName { get { return _dispName; } set { _dispName = value; } }
    /// <summary>
    /// 路径
    /// </summary>
    public string Path { get { return _path; } set { _path = value; } }
    /// <summary>
    /// 上级_id
    /// </summary>
    public int SuperId { get { return _superId; } set { _superId = value; } }
    /// <summary>
    /// 上级编号
    /// </summary>
    public string SuperNo { get { return _superNo; } set { _superNo = value; } }
    /// <summary>
    /// 上级全名
    /// </summary>
    public string SuperFullName { get { return _superFullName; } set { _superFullName = value; } }
    /// <summary>
    /// 是否为单位
    /// </summary>
    public bool IsOrg { get { return _isOrg; } set { _isOrg = value; } }
    /// <summary>
    /// 是否为外部机构
    /// </summary>
    public bool IsOuter { get { return _isOuter; } set { _isOuter = value; } }
    /// <summary>
    /// 排序号
    /// </summary>
    public int OrdNum { get { return _ordNum; } set { _ordNum = value; } }
    /// <summary>
    /// 关联id，外聘人员表id
    /// </summary>
    public int LinkId { get { return _linkId; } set { _linkId = value; } }
    public int Level { get { return _level; } set { _level = value; } }
    /// <summary>
    /// The _0 values hold the last stored state so a save can tell which key, number, name and
    /// parent changed.
    /// </summary>
    internal int Id_0 { get { return _id0; } set { _id0 = value; } }
    internal string No_0 { get { return _no0; } set { _no0 = value; } }
    internal string Name_0 { get { return _name0; } set { _name0 = value; } }
    internal int SuperId_0 { get { return _superId0; } set { _superId0 = value; } }
    private int _id0;
    private string _no0;
    private string _name0;
    private int _superId0;
    // The repository reads and writes the stored values under these names.
    internal int Id_orig { get { return Id_0; } set { Id_0 = value; } }
    internal string No_orig { get { return No_0; } set { No_0 = value; } }
    internal string Name_orig { get { return Name_0; } set { Name_0 = value; } }
    internal int SuperId_orig { get { return SuperId_0; } set { SuperId_0 = value; } }

    /// <summary>After a save: the current key, number, name and parent become the stored ones.</summary>
    internal void UpdateValuesInitialStates()
    {
        Id_0 = Id;
        __n517a53d11601961337305597();
    }

    /// <summary>
    /// add customed properties if any
    /// </summary>
    public CESType_DeptAddProp AddProp = new CESType_DeptAddProp();

    /// <summary>
    /// Called after a successful save: takes the current values as stored and marks the item as
    /// existing in the database.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
        #region 设置内部属性_0的值
        // Id_0 is refreshed here as well, so after a save it holds the current id.
        Id_0 = Id;
        No_0 = No;
        Name_0 = Name;
        SuperId_0 = SuperId;
        #endregion

        ExistsInDB = true;
    }

}
