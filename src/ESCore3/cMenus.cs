using ObraVan;

namespace ESCore3
{
    /// <summary>
    /// The entries of a menu in order, keyed by Id; a folder (ItmType "M") by "M" and its Id, so a
    /// folder and an object with the same Id are both kept.
    /// </summary>
    public class cMenus : BOList<CESType_ESMenuItem>
    {
        public new void Add(CESType_ESMenuItem item) => base.Add(item.ItmType == "M" ? "M" + item.Id : item.Id, item);
    }
}
