namespace ObraVan
{
    public static partial class SqlHelper
    {
        /// <summary>A SELECT of cols from the from list, with the where and order parts when given; topN &gt; 0 keeps the first rows only.</summary>
        public static string MakeSql(string cols, string from, string where, string order, int topN = 0) =>
            MakeSql(cols, from, where, order, false, false, topN, DBMSTypes.SqlServer);
    }
}
