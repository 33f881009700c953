namespace ObraVan
{
    public partial class BOTable
    {
        /// <summary>The value with its stored one (as SetFldValue with origValue), in the eight-argument form ESDBFieldRepo writes.</summary>
        public void SetFldValue(string fld, object value, object origValue, int row, string src, Enum_FldValueState state, bool b7, bool b8) =>
            SetFldValue(fld, value, origValue, row, src, state, b7);

        /// <summary>"Not exists": true when no stored row of the table has the value fld holds in row.</summary>
        public bool ne(string fld, int row = 0, bool b3 = false, int i4 = 0)
        {
            m_err.Reset();
            var p = new cESParams();
            p.Add(fld, ParamValue(fld, Raw(fld, row)) ?? System.DBNull.Value, ESDataTypes.String);
            IESRecordset rs = Query("select count(*) from " + Source(true) + " where " + SqlHelper.AddSquareBrackets(fld) + "=?", p);
            return rs != null && rs.get_fieldsInt(0) == 0;
        }
    }
}
