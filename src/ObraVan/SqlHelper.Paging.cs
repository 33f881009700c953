namespace ObraVan
{
    public static partial class SqlHelper
    {
        /// <summary>
        /// One page (pageNo counts from 0) of the rows of a query that may end in ORDER BY;
        /// pageSize 0 gives every row. total receives the number of rows the query gives.
        /// </summary>
        public static IESRecordset getPageData(IDBAccessor dba, string sql, int pageSize, int pageNo, ref int total, int dbMajorVersion = 0,
            bool hasCount = true, bool notUseOffset = false)
        {
            IESRecordset rs = dba.ExecQuery("select count(*) from (" + sql + ") t_", null);
            if (rs == null) throw new ESDBException(dba.errDescription);
            total = rs.get_fieldsInt(0);
            if (pageSize > 0)
            {
                if (pageNo < 1) pageNo = 1;   // pages count from 1 (ESQryRepo.GetData, cRuleAgent.ApplySimple default to page 1)
                sql += (System.Text.RegularExpressions.Regex.IsMatch(sql, @"\border\s+by\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "" : " order by 1")
                    + " offset " + (pageNo - 1) * pageSize + " rows fetch next " + pageSize + " rows only";
            }
            rs = dba.ExecQuery(sql, null);
            if (rs == null) throw new ESDBException(dba.errDescription);
            return rs;
        }
    }
}
