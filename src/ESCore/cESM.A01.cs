/// <summary>The names the facade's Word and local-cache members (ESCore/cESM.3.cs) call three of its members by.</summary>
public partial class cESM
{
    /// <summary>Writes the case row (ES_RepCase) of rcId of template rtId for the operator (SaveRepCase).</summary>
    private void zp(string rtId, ref string rcId, ref CESType_Operator op, string desc = "", bool isNew = true, string wiId = "", int state = -1, bool loadMainPkey = false)
        => SaveRepCase(rtId, ref rcId, ref op, desc, isNew, wiId, state, loadMainPkey);

    /// <summary>Saves the rows of one table of the case from the working key sId (_CaseSave_SaveTab).</summary>
    private void acm(ESRtTable tb, string sId, string rcId, bool bNewCase = false, string wiId = "", bool bModel = false, string exceptIds = "")
        => _CaseSave_SaveTab(tb, sId, rcId, bNewCase, wiId, bModel, exceptIds);

    /// <summary>The tables of template rtId, cached per template (ESGetTable).</summary>
    private ESRtTables aam(string rtId) => ESGetTable(rtId);
}
