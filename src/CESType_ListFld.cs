/// <summary>
/// A column of a list standard (ES_StdFld): the data field it shows (FldId, FldName, RealName,
/// BaseType as stored), its caption, order, whether it groups the list, is hidden, is the value
/// returned, shows a total, and the tree (TreeId, TreeFldId) it is grouped by.
/// </summary>
public class CESType_ListFld
{
    public int FldId;
    public string FldName = "";
    public string RealName = "";
    public int BaseType;
    public string DispName = "";
    public CESEnum_OrdType OrdType = CESEnum_OrdType.eOrderByNone;
    public bool IsGrp;
    public bool Hidden;
    public bool IsReturnText;
    public bool DispTotal;
    public int TreeId;
    public int TreeFldId;
    public string TreeName = "";
}
