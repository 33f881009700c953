using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A chart of the mobile dashboard (ES_MbKpi): the records of the tables Dts joined by JoinCond
/// and filtered by FilterSpec, grouped by its group items (ItemType 2) with its value items
/// (ItemType 1) aggregated by StaticType (1 sum, 2 avg, 3 max, 4 min, 5 count, 19 number of
/// records). Spec is the parsed query, gxi the tables and fields it reads.
/// </summary>
public class MbKpi : BOItem, IDisposable
{
    public int KPId;
    public int KPId_0;
    public string RtId = "";
    public string RtName = "";
    public string Title = "";
    public string ChartType = "";
    public string DataScope = "";
    public string FilterDesc = "";
    public string FilterSpec = "";
    public string IconProp = "";
    public string Spec = "";
    public string Dts = "";
    public string JoinCond = "";
    public List<MbKpiItem> Items = new List<MbKpiItem>();
    private ESType_RuleRelation m_rela = new ESType_RuleRelation();

    public ESType_RuleRelation gxi => m_rela;

    private static readonly Dictionary<int, string> Aggregates = new Dictionary<int, string>
    {
        { 1, "sum" }, { 2, "avg" }, { 3, "max" }, { 4, "min" }, { 5, "count" }
    };

    /// <summary>
    /// Parses the chart into Spec (renaming tables replaceDtName and fields replaceFldNames): the
    /// group items, then the value items, in their order. Spec stays as it was, with ErrInfo set,
    /// when the definition cannot be parsed.
    /// </summary>
    public string GetSpec_(CESTypeConnState st, string replaceDtName, string replaceFldNames)
    {
        ErrInfo.Reset();
        try
        {
            var r = new cRuleQry();
            r.RuleName = Title;
            r.RuleType = Enum_RuleType.eRuleQrySimple;
            if (!string.IsNullOrEmpty(RtId)) r.RtId = RtId;
            r.Dts = Dts;
            string cond = JoinCond ?? "";
            if (!string.IsNullOrEmpty(FilterSpec))
                cond = cond == "" ? FilterSpec : "(" + cond + ") " + GetErrMsg(6306) + " (" + FilterSpec + ")";
            r.FilterCond = cond;
            r.FillManner.Clear();
            int n = 0;
            foreach (MbKpiItem it in (Items ?? new List<MbKpiItem>()).OrderBy(i => i.ItemType == 2 ? 0 : 1).ThenBy(i => i.OrdNum))
            {
                n++;
                string expr = it.FullName;
                if (it.ItemType == 1)
                {
                    if (it.StaticType == 19) expr = "count(" + it.FullName + ")";
                    else if (Aggregates.TryGetValue(it.StaticType, out string agg)) expr = agg + "(" + it.FullName + ")";
                }
                r.FillManner.Add(it.ItemId != 0 ? it.ItemId : n, "F" + n, expr, Enum_RuleFillOp.esFillOpSetVal,
                    it.OrdType, n, false, (CESEnum_BaseType)it.BaseType, 0);
            }
            string spec = r.GetSpec_(st, replaceDtName, replaceFldNames);
            if (string.IsNullOrEmpty(spec))
            {
                ErrInfo.SetError(r.ErrInfo.ErrNumber, r.ErrInfo.ErrDescription);
                return "";
            }
            Spec = spec;
            m_rela = r.Rela;
            return spec;
        }
        catch (Exception e)
        {
            SetErr(e);
            return "";
        }
    }

    /// <summary>After the chart row was written: its id becomes the stored one, so the next save updates it.</summary>
    public void Dispose()
    {
        KPId_0 = KPId;
        ExistsInDB = true;
    }

    internal override void __n517a53d11601961337305597() => Dispose();
}
