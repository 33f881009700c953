namespace ObraVan
{
    /// <summary>
    /// Link servers. SQL Server keeps them in sys.servers; the stand-in keeps them as rows
    /// of ESSystem..ES_LinkSvr (cIDBM reads and removes them there).
    /// </summary>
    public static partial class DBHelper
    {
        /// <summary>Creates link server name to database db of dataSrc:port (a kind of dbmsType) with the given login and provider.</summary>
        public static void AddLinkSvr(IDBAccessor dba, string name, DBMSTypes dbmsType, string dataSrc, int port, string db, string uid, string pwd, string provider)
        {
            var p = new cESParams();
            p.SetText(0, "Name", name ?? "");
            p.SetInt(1, "DbmsType", (int)dbmsType);
            p.SetText(2, "DataSrc", dataSrc ?? "");
            p.SetInt(3, "Port", port);
            p.SetText(4, "Db", db ?? "");
            p.SetText(5, "UId", uid ?? "");
            p.SetText(6, "Pwd", pwd ?? "");
            p.SetText(7, "Provider", provider ?? "");
            Ddl(dba, "insert into ESSystem..ES_LinkSvr (Name, DbmsType, DataSrc, Port, Db, UId, Pwd, Provider) values (?,?,?,?,?,?,?,?)", p);
        }

        /// <summary>Removes link server name; one that does not exist is no error.</summary>
        public static void RemoveLinkSvr(IDBAccessor dba, string name)
        {
            var p = new cESParams();
            p.SetText(0, "Name", name ?? "");
            Ddl(dba, "delete from ESSystem..ES_LinkSvr where Name=?", p);
        }

        /// <summary>The name by which SQL on the host (a kind of hostDbms) reaches table ("schema.table") of link server linkServer.</summary>
        public static string GetTableName(string table, string linkServer, DBMSTypes hostDbms)
        {
            if (string.IsNullOrEmpty(linkServer)) return table;
            return "[" + linkServer.Replace("]", "]]") + "].." + (table.Contains(".") ? "" : ".") + table;
        }
    }
}
