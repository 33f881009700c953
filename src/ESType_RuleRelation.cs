using System;

/// <summary>
/// The objects an expression, rule or standard refers to: comma lists of template ids (RelaRtts),
/// template field ids (RelaRtfs), data table ids (RelaDataTables) and data field ids
/// (RelaDataFields). The lists are fields so that callers can append to them by reference
/// (Pubfunc.f_appItemToList(id, ref rela.RelaRtfs)); they are written to ES_DataRef as the
/// RT, RF, DT and DF object lists of one reference.
/// </summary>
[Serializable]
public class ESType_RuleRelation
{
    public string RelaRtts = "";
    public string RelaRtfs = "";
    public string RelaDataTables = "";
    public string RelaDataFields = "";

    /// <summary>Empties all four lists, so the object can collect the references of the next expression.</summary>
    public void Clear()
    {
        RelaRtts = "";
        RelaRtfs = "";
        RelaDataTables = "";
        RelaDataFields = "";
    }
}
