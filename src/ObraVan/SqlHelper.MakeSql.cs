namespace ObraVan
{
    public static partial class SqlHelper
    {
        /// <summary>A SELECT of cols from the from list, with the where and order parts when given; topN &gt; 0 keeps the first rows only.</summary>
        public static string MakeSql(string cols, string from, string where, string order, bool distinct, bool b6, int topN, DBMSTypes dbms)
        {
            return "select " + (distinct ? "distinct " : "") + (topN > 0 ? "top " + topN + " " : "") + (string.IsNullOrEmpty(cols) ? "*" : cols)
                + " from " + from + (string.IsNullOrWhiteSpace(where) ? "" : " where " + where)
                + (string.IsNullOrWhiteSpace(order) ? "" : " order by " + order);
        }
    }
}
