namespace ObraVan
{
    public partial class BOTable
    {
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
