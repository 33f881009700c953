/// <summary>
/// A table of a Word template (ES_Rtts) over its data table (ES_DataTable, physical table
/// RealName, Created once made). The _0 members and gvl keep the keys as loaded (gvl the DtId;
/// 0 while the data table is new).
/// </summary>
public class ESRtTableWord : BOItem
{
    private readonly ESRtFieldsWord m_oFields = new ESRtFieldsWord();

    public int Id;
    public int Id_0;
    public string RtId = "";
    public int SheetId;
    public string SheetName = "";
    public int DtId;
    public int gvl;
    public CESEnum_TabStyle Style;
    public bool ExtDownward;
    public bool ExtRightward;
    public bool Hidden;
    public int Num;
    public string Alias = "";
    public bool HasGrp;
    public bool Required;
    public string Name = "";
    public string Name_0 = "";
    public string RealName = "";
    public bool Created;
    /// <summary>Whether the data table supports transactions (ES_DataTable.SupportTrans).</summary>
    public int cqa;
    public string SysFldOrd = "";

    public ESRtFieldsWord Fields => m_oFields;

    /// <summary>After a load or a committed save: the current keys become the stored ones.</summary>
    internal override void __n517a53d11601961337305597()
    {
        ExistsInDB = true;
        Id_0 = Id;
        Name_0 = Name;
        gvl = DtId;
        foreach (ESRtFieldWord f in Fields) f.__n517a53d11601961337305597();
    }
}
