/// <summary>
/// Holds one menu item of an account as a plain data record, with a private field behind each
/// property. WxMpMenuRepository fills it from a table row and writes it back. Id is the key, WxMpId
/// points to the owning account, and SuperId links a second-level item to its parent, with 0 for
/// other items. Id_0 is internal and keeps the Id seen when the record was loaded, so a save can
/// pass both the current and the loaded key. MenuType is an enum stored as an int column.
/// </summary>
public class WxMpMenu
{
    public WxMpMenu()
    {
    }

    private int id;
    public int Id
    {
        get { return id; }
        set { id = value; }
    }

    private int id_0;
    internal int Id_0
    {
        get { return id_0; }
        set { id_0 = value; }
    }

    private int wxMpId;
    public int WxMpId
    {
        get { return wxMpId; }
        set { wxMpId = value; }
    }

    private string name;
    public string Name
    {
        get { return name; }
        set { name = value; }
    }

    /// <summary>
    /// 父菜单项ID，只有二级菜单才需要设置父菜单项ID，其他固定为0
    /// </summary>
    private int superId;
    public int SuperId
    {
        get { return superId; }
        set { superId = value; }
    }

    /// <summary>
    /// 菜单类型，根据类型固定，点击类型固定为click，链接类型为view，小程序类型为miniprogram
    /// </summary>
    private CESEnum_MpMenuType menuType;
    public CESEnum_MpMenuType MenuType
    {
        get { return menuType; }
        set { menuType = value; }
    }

    /// <summary>
    /// 链接对象的ID，如果是点击类型的菜单项，则该字段可空
    /// </summary>
    private int linkObjId;
    public int LinkObjId
    {
        get { return linkObjId; }
        set { linkObjId = value; }
    }

    /// <summary>
    /// 链接对象的名称，如果是点击类型的菜单项，则该字段可空
    /// </summary>
    private string linkObjName;
    public string LinkObjName
    {
        get { return linkObjName; }
        set { linkObjName = value; }
    }

    /// <summary>
    /// 链接URL，如果是点击类型的菜单项，则该字段可空
    /// </summary>
    private string linkUrl;
    public string LinkUrl
    {
        get { return linkUrl; }
        set { linkUrl = value; }
    }

    /// <summary>
    /// 菜单项序号，用于排序。
    /// </summary>
    private int orderNo;
    public int OrderNo
    {
        get { return orderNo; }
        set { orderNo = value; }
    }

    /// <summary>
    /// 菜单项层次，0表示一级菜单，1表示二级菜单
    /// </summary>
    private int level;
    public int Level
    {
        get { return level; }
        set { level = value; }
    }
}
