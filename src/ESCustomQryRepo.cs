using System;
using ClESRule;

/// <summary>
/// Renames data tables and fields inside the expressions that refer to them: the custom queries of
/// access rows (ES_Acl.ExpSpec, ExpDesc) and the lock, lock-delete and hide expressions of
/// templates (ES_Tmp). dtSpec and fldSpec are the rename specs of RulePubFunc.RedefineRenameParam.
/// </summary>
public class ESCustomQryRepo : BOSet
{
    /// <summary>Renames in the custom queries of the access rows authIds (a comma list).</summary>
    public void cvz(string authIds, string dtSpec, string fldSpec) =>
        Rename("ES_Acl", "AuthId", authIds, dtSpec, fldSpec, "ExpSpec", "ExpDesc");

    /// <summary>Renames in the lock, lock-delete and hide expressions of the templates rtIds (a comma list).</summary>
    public void cwa(string rtIds, string dtSpec, string fldSpec) =>
        Rename("ES_Tmp", "RtId", rtIds, dtSpec, fldSpec, "LockExpSpec", "LockExpText", "LockDeleteExpSpec", "LockDeleteExpText", "HidExpSpec", "HidExpText");

    private void Rename(string table, string key, string ids, string dtSpec, string fldSpec, params string[] cols)
    {
        if (string.IsNullOrEmpty(ids)) return;
        var expr = new CESExpresstion();
        foreach (string id in ids.Split(','))
        {
            var p = new cESParams();
            DBHelper.SetCol(ref p, key, id.Trim());
            IESRecordset rs = m_oDba.ExecQuery("select " + string.Join(",", cols) + " from " + table + " where " + key + "=?", p);
            if (rs == null) ThrowError(m_oDba.errDescription);
            if (rs.eof) continue;
            var up = new cESParams();
            foreach (string c in cols)
            {
                string v = rs.get_fieldsText(c);
                DBHelper.SetCol(ref up, c, v == "" ? v : expr.ChangeExpWithNewDtDfNames(dtSpec, fldSpec, v));
            }
            DBHelper.SetCol(ref up, key, id.Trim());
            string sql = "update " + table + " set " + string.Join(",", Array.ConvertAll(cols, c => c + "=?")) + " where " + key + "=?";
            if (!m_oDba.ExecSql(ref sql, up)) ThrowError(m_oDba.errDescription);
        }
    }
}
