using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The data transfers of a task, keyed by the target field (RtfIdTo), which each transfer fills once.</summary>
[Serializable]
public class cWftDataTrans : BOList<CESType_wftDataTran>
{
    public new void Add(CESType_wftDataTran t) => Add(t.RtfIdTo.ToString(), t, t.RtfIdTo);

    /// <summary>The target tables the transfers fill, in the order of their first transfer.</summary>
    internal List<int> gxs => this.Select(t => t.RttIdTo).Distinct().ToList();

    /// <summary>The target fields the transfers fill in the target table rttIdTo.</summary>
    internal List<int> gmo(int rttIdTo) => this.Where(t => t.RttIdTo == rttIdTo).Select(t => t.RtfIdTo).ToList();

    /// <summary>
    /// The columns ("F"+RtfIdTo) whose values tell the target records apart: those filling a
    /// simple (one-row) target table; mainTableId gets that table (else the first target table).
    /// Rows of the transfer query with the same values go into one new record.
    /// </summary>
    internal string gmn(ref int mainTableId)
    {
        CESType_wftDataTran main = this.FirstOrDefault(t => t.Style_To == CESEnum_TabStyle.simple) ?? this.FirstOrDefault();
        mainTableId = main == null ? 0 : main.RttIdTo;
        return string.Join(",", this.Where(t => t.Style_To == CESEnum_TabStyle.simple).Select(t => "F" + t.RtfIdTo));
    }

    /// <summary>The transfer query over the saved record rcId: each source field (by real name) as "F"+RtfIdTo, from the record's rows in the data tables.</summary>
    internal string gmm(string rcId) => TransSql(t => t.RefName_From, t => t.FldRealName_From, "ExcelServerRcId", "ExcelServerRn", rcId);

    /// <summary>The transfer query over the form staged locally under the key kk (tables "T"+RttIdFrom, columns "F"+RtfIdFrom).</summary>
    internal string gml(string kk) => TransSql(t => "T" + t.RttIdFrom + (t.Style_From == CESEnum_TabStyle.cross ? "_0" : ""), t => "F" + t.RtfIdFrom, "kk", "rn", kk);

    /// <summary>
    /// select a{RttIdFrom}.{field} as F{RtfIdTo}, ... from {table} a{RttIdFrom}, ... where each
    /// table's key column is the key, ordered by the record-telling columns (gmn) and the rows of
    /// the repeating source tables.
    /// </summary>
    private string TransSql(Func<CESType_wftDataTran, string> table, Func<CESType_wftDataTran, string> field, string keyCol, string rowCol, string key)
    {
        var cols = new List<string>();
        var froms = new List<string>();
        var wheres = new List<string>();
        var orders = new List<string>();
        int mainId = 0;
        foreach (string k in gmn(ref mainId).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) orders.Add(k);
        string sKey = "'" + (key ?? "").Replace("'", "''") + "'";
        foreach (CESType_wftDataTran t in this)
        {
            string a = "a" + t.RttIdFrom;
            cols.Add(a + "." + field(t) + " as F" + t.RtfIdTo);
            if (froms.Any(f => f.EndsWith(" " + a))) continue;
            froms.Add(table(t) + " " + a);
            wheres.Add(a + "." + keyCol + "=" + sKey);
            if (t.Style_From != CESEnum_TabStyle.simple) orders.Add(a + "." + rowCol);
        }
        string sql = "select " + string.Join(",", cols) + " from " + string.Join(",", froms) + " where " + string.Join(" and ", wheres);
        return orders.Count == 0 ? sql : sql + " order by " + string.Join(",", orders);
    }
}
