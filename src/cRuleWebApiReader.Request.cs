using System.Collections.Generic;

public partial class cRuleWebApiReader
{
    /// <summary>The request part of the rule's spec (the SQL that gathers what is sent), see RuleSpec_sync.</summary>
    internal string gui => RuleSpec_sync;

    /// <summary>
    /// The API keeps its answers per record (ESWebApiRepo.SaveResp2DB; a new answer table's first row
    /// has none): the answer tables read are those of the current record, whose id the rule agent
    /// puts in for @rcid (cRuleAgent._getRecordset_).
    /// </summary>
    private void getSql_getJoinApiTabRcId(ref List<string> wheres, Dictionary<string, string> froms)
    {
        foreach (ESWebApiTab t in WebApiDest.ResponseTabs)
        {
            string tab = SqlHelper.AddSquareBrackets(t.TabName, esRtMgr.DBMSType_MSSql);
            string cond = tab + "." + _AddSquareBrackets(em.gby("85826", "表单编号")) + "=@rcid";
            if (froms.ContainsKey(tab) && !wheres.Contains(cond)) wheres.Add(cond);
        }
    }
}
