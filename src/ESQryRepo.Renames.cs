using System.Collections.Generic;

/// <summary>What the facade's rename of a data table or field (cESM.yt) does to the links of query fields.</summary>
public partial class ESQryRepo
{
    /// <summary>
    /// Rebuilds the link condition (LinkOpSpec) of the query fields of a comma list of field ids
    /// with the table renamed replaceDtName and the fields replaceFldNames ("old:new" pairs), inside
    /// the caller's transaction; a failure is thrown.
    /// </summary>
    internal void beu(string fldIds, string replaceDtName, string replaceFldNames)
    {
        var ids = new HashSet<int>(Pubfunc.ToIntArray(fldIds, ','));
        if (ids.Count == 0) return;
        IESRecordset rs = m_oDba.ExecQuery("select distinct StdId from ES_StdFld where FldId in (" + string.Join(",", ids) + ")");
        if (rs == null) ThrowError(m_oDba.errDescription);
        var stdIds = new List<int>();
        for (; !rs.eof; rs.MoveNext()) stdIds.Add(rs.get_fieldsInt(0));
        foreach (int stdId in stdIds)
        {
            cESQry q = GetOne(stdId);
            if (q == null) ThrowError(ErrInfo);
            var flds = new List<cESQryFld>(q.Flds);
            foreach (cESQrySubTab t in q.SubTabs) flds.AddRange(t.Flds);
            foreach (cESQryFld f in flds)
            {
                if (!ids.Contains(f.FldId) || f.FldLinks.Count == 0) continue;
                var rela = new ESType_RuleRelation();
                var p = new cESParams();
                p.SetText(0, "LinkOpSpec", f.FldLinks.j_getLinkRtSpec(st, f, ref rela, replaceDtName, replaceFldNames));
                p.SetInt(1, "StdId", stdId);
                p.SetInt(2, "FldId", f.FldId);
                string sql = "update ES_StdFld set LinkOpSpec = ? where StdId = ? and FldId = ?";
                if (!m_oDba.ExecSql(ref sql, p)) ThrowError(m_oDba.errDescription);
            }
        }
    }
}
