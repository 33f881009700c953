/*
 * Holds a banner with its base object and its list of items. After a save, DataSaved takes the
 * base object's ObjId as the banner id and pushes it to every item. AcceptChanges also marks the
 * base object saved, and makes each item's No its stored value.
 */
using ObraVan;

public class cESBannerItem : BOItem
{
    //banner 项目
    public int ObjId = 0;
    public bool IsStart = false;
    public int ClassId = 0;
    public string ObjName = "";
    public string ClassName = "";
    public string ClassFullName = "";
    internal int ObjId_0 = 0;
    internal int ClassId_0 = 0;
    internal int BannerId = 0;
    internal int BannerId_0 = 0;
    /// <summary>The item's number, unique over all banners; No_0 keeps it as loaded.</summary>
    public int No = 0;
    internal int No_0 = 0;
    /// <summary>
    /// Left empty: an item's stored banner id is set by its owning banner's DataSaved.
    /// </summary>
    internal override void DataSaved()
    {
    }
}

public class cESBannerItems : BOList<cESBannerItem>
{

}

public class cESBanner : BOItem
{
    public bool BuiltIn = false;
    public int MapId = 0;
    public int BuiltInId = 0;
    public int BannerId = 0;
    public int BannerId_0 = 0;
    internal override void DataSaved()
    {
        // Must run after BaseObj has its id, since the banner id comes from it.
        BannerId = BaseObj.ObjId;
        BannerId_0 = BannerId;
        foreach (cESBannerItem item in Items)
        {
            item.BannerId = BannerId;
            item.BannerId_0 = BannerId;
        }
    }

    public int OrdNo = 0;
    public CESEnum_StartType StartPoint = CESEnum_StartType.stToMap;
    public bool ShowLeftTree = false;

    public cBO BaseObj = new cBO();
    public string BannerName = "";
    public string BannerNo = "";
    public cESBannerItems Items = new cESBannerItems();

    /// <summary>After a committed save: the base object and the items keep their saved keys as the stored ones.</summary>
    public void AcceptChanges()
    {
        // Order matters: the base object, then the banner and its items, then the banner's own
        // flag.
        BaseObj.MarkSaved();
        DataSaved();
        foreach (cESBannerItem item in Items)
        {
            item.No_0 = item.No;
            item.ExistsInDB = true;
        }
        ExistsInDB = true;
    }
}

public class cESBanners : BOList<cESBanner>
{

}
