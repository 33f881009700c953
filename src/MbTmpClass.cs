/*
 * Extends ESTmpClass with the folder name, icon path and icon properties that MbTmpClassRepository
 * stores in ES_MbTmpClass.
 */
using System.Security.Cryptography.X509Certificates;
using ObraVan;
using System.IO;

public class MbTmpClass : ESTmpClass
{
    public MbTmpClass()
    {
    }

    /// <summary>
    /// Copies the identifying members of an existing ESTmpClass. FolderName starts as that class's
    /// ClassName, and Icon and IconProp stay null.
    /// </summary>
    public MbTmpClass(ESTmpClass t)
    {
        this.ClassId = t.ClassId;
        this.ClassName = t.ClassName;
        this.FolderName = t.ClassName;
        this.FullName = t.FullName;
        this.Path = t.Path;
        this.SuperId = t.SuperId;
    }


    private string folderName;

    public string FolderName
    {
        get { return this.folderName; }
        set { this.folderName = value; }
    }


    private string icon;

    public string Icon
    {
        get { return this.icon; }
        set { this.icon = value; }
    }

    private string iconProp;

    public string IconProp
    {
        get { return this.iconProp; }
        set { this.iconProp = value; }
    }
}
