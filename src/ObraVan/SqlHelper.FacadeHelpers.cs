using System;
using System.Linq;

namespace ObraVan
{
    public static partial class SqlHelper
    {
        public static string MakeSql(string sql, cESParams p) => MakeSql(sql, p, default(DBMSTypes));

        /// <summary>The text as it goes inside a quoted SQL literal (see gbp).</summary>
        public static string EscapeQuote(string s) => gbp(s);

        /// <summary>One condition of a data filter as SQL (see gbr).</summary>
        public static string f_ESDataFilter2Sql(CESType_DataFilterCondItem item, ref cESParams param, string opLogic, DateTime curDate) =>
            gbr(item, ref param, opLogic, curDate);

        /// <summary>
        /// "fld like N'%val%'" for a search text typed by the user (the value is put in the text, its
        /// quotes doubled); a value holding % already is taken as the pattern. "" for an empty value.
        /// </summary>
        public static string MakeFldLike(string fld, string val, DBMSTypes dbms)
        {
            if (string.IsNullOrEmpty(val)) return "";
            string pattern = val.Contains("%") ? val : "%" + val + "%";
            return "(" + fld + " like N'" + gbp(pattern) + "')";
        }

        /// <summary>
        /// One page of a list whose rights are costly to compute: the page is read from the plain
        /// query (cols, table, where, order; counted as GetOnePage does) and put in the place
        /// &lt;&lt;sql&gt;&gt; of fullSql, which computes the rights for the rows of that page only
        /// (cGetData.GetWhereForAllrcIdByUser_ joins it as #onepagedt1). Without that place the page
        /// of the plain query is the result.
        /// </summary>
        public static IESRecordset GetOnePageForLargeRc(IDBAccessor dba, int pageSize, ref int pageNo, ref int pageCount, ref int rowCount,
            string cols, string table, string where, string order, cESParams p, bool b11, int dbMajorVersion, string fullSql)
        {
            string w = string.IsNullOrEmpty(where) ? "" : " where " + where;
            IESRecordset rs = dba.ExecQuery("select count(*) from " + table + w, p);
            if (rs == null) return null;
            rowCount = rs.get_fieldsInt(0);
            pageCount = rowCount == 0 ? 0 : pageSize > 0 ? (rowCount + pageSize - 1) / pageSize : 1;
            if (pageNo > pageCount) pageNo = pageCount;
            if (pageNo < 1) pageNo = 1;
            string page = "select * from (select " + cols + " from " + table + w + ") t_ order by " + (string.IsNullOrEmpty(order) ? "1" : order);
            if (pageSize > 0) page += " offset " + (pageNo - 1) * pageSize + " rows fetch next " + pageSize + " rows only";
            if (string.IsNullOrEmpty(fullSql) || !fullSql.Contains("<<sql>>")) return dba.ExecQuery(page, p);
            return dba.ExecQuery(fullSql.Replace("<<sql>>", page), p);
        }
    }
}
