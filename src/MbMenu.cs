
/*
 * Menu business object that keeps its id and name in the base cBO ObjId and Name. It holds the
 * remaining menu settings in plain backing fields.
 */
using ObraVan;

public class MbMenu : cBO
{
    /// <summary>
    /// Copy of MenuId taken when the menu is loaded. Code can compare it with MenuId to see whether
    /// the id changed after loading.
    /// </summary>
    internal int _origMenuId = 0;
    public int MenuId
    {
        get { return base.ObjId; }
        set { base.ObjId = value; }
    }
    public string MenuName
    {
        get { return base.Name; }
        set { base.Name = value; }
    }

    private string __m_icon;
    public string Icon
    {
        get { return __m_icon; }
        set { __m_icon = value; }
    }
    private bool __m_valid = false;
    public bool Valid
    {
        get { return __m_valid; }
        set { __m_valid = value; }
    }
    private int __m_ordNum = 0;
    public int OrdNum
    {
        get { return __m_ordNum; }
        set { __m_ordNum = value; }
    }
    private int __m_builtIn = 0;
    public int BuiltIn
    {
        get { return __m_builtIn; }
        set { __m_builtIn = value; }
    }
    private MbMenuType __m_menuType;
    public MbMenuType MenuType
    {
        get { return __m_menuType; }
        set { __m_menuType = value; }
    }
    private string __m_url;
    public string Url
    {
        get { return __m_url; }
        set { __m_url = value; }
    }
    private int __m_resId = 0;
    public int ResId
    {
        get { return __m_resId; }
        set { __m_resId = value; }
    }
    private string __m_idName;
    public string IdName
    {
        get { return __m_idName; }
        set { __m_idName = value; }
    }
    private int __m_badge = 0;
    public int Badge
    {
        get { return __m_badge; }
        set { __m_badge = value; }
    }
    private bool __m_useAuth = false;
    public bool UseAuth
    {
        get { return __m_useAuth; }
        set { __m_useAuth = value; }
    }

    /// <summary>
    /// After a database load, this records the loaded id and marks the object as existing, so it is
    /// no longer treated as new.
    /// </summary>
    internal override void OnLoadedFromDB()
    {
        _origMenuId = MenuId;
        this.ExistsInDB = true;
    }

    public MbMenu()
        : base()
    {
    }
}
