using ObraVan;

public partial class cESM
{
    /// <summary>Puts a web-API reader rule's request rows (rs) into the local request tables, calls the API and keeps its answer (see abe), as the rule agent names it.</summary>
    internal void m_insertDatas(IESRecordset rs, string ruleId, bool bRequest, string request, Enum_DataIn dataIn = Enum_DataIn.eDataInLocalDB)
        => abe(rs, ruleId, bRequest, request, dataIn);
}
