/// <summary>
/// A parameter of a Word template (ES_WordParam): the value a user gives when a document is made,
/// optionally chosen from a standard (StdId, of kind StdType) and, for a list standard, filling
/// other parameters (ListFill: the stored form, ListFillDesc: the same by parameter names).
/// </summary>
public class ESWordParam : BOItem
{
    public int ParamId;
    public string RtId = "";
    public string ParamName = "";
    public string ParamDesc = "";
    public int ParamType;
    public int ParamNo;
    public int StdId;
    public string StdName = "";
    public CESEnum_StdType StdType;
    public bool MultiLine;
    public string ListFill = "";
    public string ListFillDesc = "";
    /// <summary>The definition of the parameter's standard, carried with an export.</summary>
    public string cxj = "";
}
