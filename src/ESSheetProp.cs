/// <summary>
/// One print property of a template sheet (a row of ES_SheetProp, keyed by RtId, SheetId, PropType
/// and PropName). cqs, cqv, cqt and cqu hold the key as last read, so that an update finds the
/// stored row after the key has changed.
/// </summary>
public class ESSheetProp
{
    public string RtId = "";
    /// <summary>The sheet (ES_SheetProp.SheetId).</summary>
    public int Sh;
    public int PropType;
    public string PropName = "";
    public string PropValue1 = "";
    public string PropValue2 = "";
    public string DisplayValue = "";

    internal string cqs = "";
    internal int cqv;
    internal int cqt;
    internal string cqu = "";
}
