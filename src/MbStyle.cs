/*
 * Carries one mobile style row between MbStyleRepository and its callers, with one property for
 * each ES_MbStyle column except UpdTime. The repository stores Enable and Readonly as the integers
 * 1 and 0, and reads any other stored number back as false.
 */
using System.Security.Cryptography.X509Certificates;
using ObraVan;

public class MbStyle
{
    private int styleId;

    /// <summary>
    /// Zero marks a style that has not been stored yet. MbStyleRepository.Save then inserts it
    /// instead of updating, and CopyTheme resets the id to zero to duplicate a style.
    /// </summary>
    public int StyleId
    {
        get { return this.styleId; }
        set { this.styleId = value; }
    }

    private string name;

    public string Name
    {
        get { return this.name; }
        set { this.name = value; }
    }

    private bool enable;

    public bool Enable
    {
        get { return this.enable; }
        set { this.enable = value; }
    }

    private bool readOnly;

    public bool Readonly
    {
        get { return this.readOnly; }
        set { this.readOnly = value; }
    }

    private string selecter;

    public string Selecter
    {
        get { return this.selecter; }
        set { this.selecter = value; }
    }

    private string scope;

    public string Scope
    {
        get { return this.scope; }
        set { this.scope = value; }
    }

    private string preview;

    public string Preview
    {
        get { return this.preview; }
        set { this.preview = value; }
    }

    private string page;

    public string Page
    {
        get { return this.page; }
        set { this.page = value; }
    }

    private string category;

    public string Category
    {
        get { return this.category; }
        set { this.category = value; }
    }

    private string filter;

    public string Filter
    {
        get { return this.filter; }
        set { this.filter = value; }
    }

    private string content;

    public string Content
    {
        get { return this.content; }
        set { this.content = value; }
    }

    private string attached;

    public string Attached
    {
        get { return this.attached; }
        set { this.attached = value; }
    }

    private int themeId;

    /// <summary>
    /// Zero means a shared style: GetActiveStyles returns styles with ThemeId 0 whichever theme is
    /// selected.
    /// </summary>
    public int ThemeId
    {
        get { return this.themeId; }
        set { this.themeId = value; }
    }
}
