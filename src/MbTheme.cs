/*
 * Holds one ES_MbTheme row as MbThemeRepository reads and writes it. Selected and Readonly are
 * booleans here but 1 or 0 in the table, and a ThemeId of 0 makes Save insert.
 */
using System.Security.Cryptography.X509Certificates;
using ObraVan;

public class MbTheme
{
    private int themeId;

    public int ThemeId
    {
        get { return this.themeId; }
        set { this.themeId = value; }
    }

    private string name;

    public string Name
    {
        get { return this.name; }
        set { this.name = value; }
    }

    private bool selected;

    public bool Selected
    {
        get { return this.selected; }
        set { this.selected = value; }
    }

    private bool readOnly;

    public bool Readonly
    {
        get { return this.readOnly; }
        set { this.readOnly = value; }
    }
}
