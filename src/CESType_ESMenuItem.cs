/// <summary>
/// One entry of a user's menu or work-item tree (cMenuRepo): a folder (ItmType "M") or an object,
/// with its place in the menu tree.
/// </summary>
public class CESType_ESMenuItem
{
    public string ItmType = "";
    public string Id = "";
    public string Name = "";
    public string Menu = "";
    public string MenuPath = "";
    public string MenuIdPath = "";
    public string Path = "";
    public bool HasGrp;
    public int ObjType;
    public int ObjId;
    public bool IsStart;
    public string IconPath = "";
    public int ReadCount;
}
