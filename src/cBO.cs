using System.Linq;
using ObraVan;

/// <summary>
/// A business object of ES_BO (a template, custom query, Word template, menu, map ...) as cBORepo
/// reads and writes it: its class, type, number and order, its access list (ES_Acl/ES_AclDept) and
/// its designers (ES_DesignAcl). The _0 members and ty keep the key values as loaded, so a save
/// finds the stored row when they change.
/// </summary>
public class cBO : BOItem
{
    public int ObjId;
    public int ObjId_0;
    public string Name = "";
    public string Name_0 = "";
    public string No = "";
    /// <summary>The number as loaded.</summary>
    public string ty = "";
    /// <summary>The key of the derived object's own table as loaded (e.g. MbMenu's MenuId).</summary>
    public int fis;
    public int ClassId;
    public string ClassName = "";
    public string ClassPath = "";
    public string ClassFullName = "";
    public CESEnum_objType ObjType;
    public CESEnum_opType OpType;
    public int BoOrdNum;
    public string RtId = "";
    public bool CheckOut;
    public string CheckoutByName = "";
    /// <summary>The file of the object's logo image (ES_BO.LogoImgData).</summary>
    public string LogoPath = "";
    public cBOAcl Acl = new cBOAcl();
    public cBODesignAcl DesignAcl = new cBODesignAcl();
    /// <summary>The designers' ids and names, comma lists in the same order as DesignAcl.</summary>
    public string DesignerIds = "";
    public string DesignerNames = "";

    /// <summary>Marks the object stored after a load or a committed save: the loaded keys become the current ones.</summary>
    internal override void __n517a53d11601961337305597()
    {
        ExistsInDB = true;
        ObjId_0 = ObjId;
        Name_0 = Name;
        ty = No;
        OnLoadedFromDB();
    }

    /// <summary>Lets a derived object keep its own loaded keys when the object is marked stored.</summary>
    internal virtual void OnLoadedFromDB() { }

    /// <summary>
    /// Makes the designer list the given one (comma lists of ids and names in the same order): a
    /// designer already listed keeps the rights held, a new one gets the design right, one no
    /// longer named is removed.
    /// </summary>
    public void UpdateAuthDepts(string designerIds, string designerNames)
    {
        string[] ids = (designerIds ?? "").Split(',').Select(s => s.Trim()).ToArray();
        string[] names = (designerNames ?? "").Split(',');
        var acl = new cBODesignAcl();
        for (int i = 0; i < ids.Length; i++)
        {
            if (!int.TryParse(ids[i], out int id)) continue;
            cBODesignAci aci = DesignAcl.FirstOrDefault(a => a.DesignerId == id) ?? new cBODesignAci { DesignerId = id, Dgn = true };
            if (i < names.Length && names[i].Trim() != "") aci.DesignerName = names[i].Trim();
            acl.Add(id.ToString(), aci, id);
        }
        DesignAcl = acl;
        DesignerIds = string.Join(",", acl.Select(a => a.DesignerId));
        DesignerNames = string.Join(",", acl.Select(a => a.DesignerName));
    }
}
