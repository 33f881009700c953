using System.Linq;

namespace ObraVan
{
    public partial class BOTable
    {
        /// <summary>
        /// Checks that no other stored row has the values of row on the fields flds (a comma list):
        /// false, with the error errNo (or a not-unique message), when one has.
        /// </summary>
        public bool CheckExist(string flds, int row = 0, bool b3 = false, int errNo = 0)
        {
            m_err.Reset();
            if (row >= RecordNum) return true;
            var p = new cESParams();
            string sql = "select count(*) from " + Source(true) + " where " + string.Join(" and ", flds.Split(',').Select(s => s.Trim()).Where(s => s != "").Select(s =>
            {
                p.Add(s, ParamValue(s, Raw(s, row)) ?? System.DBNull.Value, ESDataTypes.String);
                return SqlHelper.AddSquareBrackets(s) + "=?";
            }));
            string key = KeyFlds.Any() ? KeyWhere(row, "", p) : "";
            if (key != "") sql += " and not (" + key + ")";
            IESRecordset rs = Query(sql, p);
            if (rs == null) return false;
            if (rs.get_fieldsInt(0) == 0) return true;
            m_err.SetError(errNo != 0 ? errNo : -1, errNo != 0 ? BaseDBOperator.MsgKey(errNo, flds) : BaseDBOperator.MsgKey("not_unique", TableName, flds), TableName);
            return false;
        }
    }
}
