using System;
using System.Linq;

namespace ObraVan
{
    public partial class BOTable
    {
        /// <summary>A text field (cESM.Rules: the id column of a standard's rows).</summary>
        public BOFld AddField(string name) => AddField(name, ESDataTypes.String);

        /// <summary>Creates index name on this table over flds (a comma list, each optionally followed by asc or desc) unless it exists.</summary>
        public bool CreateIndex(string name, string flds)
        {
            m_err.Reset();
            string sql = "create index if not exists " + name + " on " + SqlHelper.AddSquareBrackets(TableName) + " (" + flds + ")";
            return m_oDba.ExecSql(ref sql) || Fail(m_oDba.errDescription);
        }

        /// <summary>Whether a stored row has the values that row has in each of flds (a comma list).</summary>
        public bool Exists(string flds, int row = 0)
        {
            m_err.Reset();
            var p = new cESParams();
            var parts = flds.Split(',').Select(s => s.Trim()).Where(s => s != "").Select(s =>
            {
                p.Add(s, ParamValue(s, Raw(s, row)) ?? DBNull.Value, ESDataTypes.String);
                return SqlHelper.AddSquareBrackets(s) + "=?";
            }).ToList();
            IESRecordset rs = Query("select count(*) from " + Source(true) + " where " + string.Join(" and ", parts), p);
            return rs != null && rs.get_fieldsInt(0) > 0;
        }
    }
}
