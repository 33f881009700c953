namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>
        /// Before rows of table are deleted: copies the rows matching where into the table's deleted-rows
        /// table (name + "_d_"), which synchronisation reads, when the database has one.
        /// </summary>
        public static bool InsertData2_d_(IDBAccessor dba, CESTypeConnState st, string s3, string table, string dTable, string where, cESParams p)
        {
            var q = new cESParams();
            q.SetText(0, "name", (dTable + "_d_").ToLower());
            IESRecordset rs = dba.ExecQuery("select 1 from information_schema.tables where table_schema = current_schema() and table_name = ?", q);
            if (rs == null) return false;
            if (rs.eof) return true;
            string sql = "insert into " + dTable + "_d_ select * from " + table + (string.IsNullOrEmpty(where) ? "" : " where " + where);
            return dba.ExecSql(ref sql, where != null && where.Contains("?") ? p : null);
        }
    }
}
