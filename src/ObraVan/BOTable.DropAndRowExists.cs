using System.Linq;

namespace ObraVan
{
    public partial class BOTable
    {
        /// <summary>Drops the table where it exists (the session tables of big cross and detail areas, work copies).</summary>
        public bool Drop(int supportTrans = -1)
        {
            m_err.Reset();
            string sql = "drop table if exists " + SqlHelper.AddSquareBrackets(TableName);
            return m_oDba.ExecSql(ref sql) || Fail(m_oDba.errDescription);
        }

        /// <summary>True when a stored row has the (original) key of staged row r; false for a table without key fields.</summary>
        internal bool StoredRowExists(int r)
        {
            if (!KeyFlds.Any() || r >= RecordNum) return false;
            var p = new cESParams();
            IESRecordset rs = Query("select count(*) from " + Source(true) + " where " + KeyWhere(r, "", p), p);
            return rs != null && rs.get_fieldsInt(0) > 0;
        }

        /// <summary>
        /// Notes a value about to be written to text field fld: the field's length grows to hold it,
        /// so that an encrypted value (longer than its plain text) is not cut.
        /// </summary>
        public void nm(string fld, object val)
        {
            int len = (val?.ToString() ?? "").Length;
            if (Flds.TryGetValue(fld.ToLower(), out BOFld f) && f.Len > 0 && f.Len < len) f.Len = len;
        }
    }
}
