using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ObraVan
{
    /// <summary>Database helpers: accessors, system ids, parameters and type mapping.</summary>
    public static partial class DBHelper
    {
        private static ServerIni s_ini;

        /// <summary>The settings of server.ini beside the program.</summary>
        public static ServerIni Settings
        {
            get
            {
                if (s_ini == null)
                {
                    var ini = new ServerIni();
                    ini.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini"));
                    s_ini = ini;
                }
                return s_ini;
            }
        }

        private static DbProviderFactory Factory(string typeName)
        {
            Type t = Type.GetType(typeName, true);
            FieldInfo f = t.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
            return (DbProviderFactory)f.GetValue(null);
        }

        private static string ConnectionString(string server, int port, string uid, string pwd, string dbName) =>
            $"Host={server};Port={port};Username={uid};Password={pwd};Database={dbName}";

        /// <summary>An accessor to database db with the given server and credentials.</summary>
        public static IDBAccessor CreateDba(string server, int port, string uid, string pwd, string dbName, string db) =>
            new IDBAccessor(Factory(Settings.dbProvider), ConnectionString(server, port, uid, pwd, dbName), db, DBMSTypes.SqlServer);

        /// <summary>A new, independent connection to database db (st.db when empty, else ESSystem).</summary>
        public static IDBAccessor CreateDba(CESTypeConnState st, string db = "")
        {
            if (string.IsNullOrEmpty(db)) db = string.IsNullOrEmpty(st.db) ? "ESSystem" : st.db;
            ServerIni ini = Settings;
            return CreateDba(ini.dbServer, ini.dbPort, ini.dbUid, ini.dbPwd, ini.dbName, db);
        }

        /// <summary>The local cache database (SQLite): the file given, else key.db in the work directory.</summary>
        public static IDBAccessor CreateDba2Local(string key, string file = "")
        {
            if (string.IsNullOrEmpty(file))
                file = Path.Combine(Settings.Get("localDbDir", Path.Combine(Path.GetTempPath(), "es_local")), (string.IsNullOrEmpty(key) ? "local" : key) + ".db");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            return new IDBAccessor(Factory("Mono.Data.Sqlite.SqliteFactory, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756"),
                "Data Source=" + file, "", DBMSTypes.None);
        }

        /// <summary>
        /// Reserves count consecutive ids of the counter kind and returns the first; a counter not
        /// yet used starts at 1.
        /// </summary>
        public static int GetSysId(IDBAccessor dba, CESEnum_SysId kind, int count = 1)
        {
            var p = new cESParams();
            p.SetInt(0, "n", count);
            p.SetText(1, "IdName", kind.ToString());
            // One statement raises the counter and reads it, so connections drawing at once get ids of their own.
            IESRecordset rs = dba.ExecQuery("update ESSystem..ES_SysId set CurId=CurId+? where IdName=? returning CurId", p);
            if (rs == null) throw new ESDBException(dba.errDescription);
            if (!rs.eof) return rs.get_fieldsInt(0) - count + 1;
            var q = new cESParams();
            q.SetText(0, "IdName", kind.ToString());
            string sql = "insert into ESSystem..ES_SysId(IdName,CurId) values (?,?)";
            q.SetInt(1, "CurId", count);
            if (!dba.ExecSql(ref sql, q)) throw new ESDBException(dba.errDescription);
            return 1;
        }

        public static int GetSysId(CESTypeConnState st, CESEnum_SysId kind, int count = 1) => GetSysId(CreateDba(st), kind, count);

        /// <summary>The count reserved ids as a comma list ("7,8,9"; rule ids "R7,R8": they name local work tables; picture and link numbers "P7", "L7", as ESCasePic.GetNosNotInDb tells them apart). db names the counter's database; all counters live in ESSystem.</summary>
        public static string GetSysId_s(IDBAccessor dba, CESEnum_SysId kind, int count = 1, string db = "") => IdList(kind, GetSysId(dba, kind, count), count);
        public static string GetSysId_s(CESTypeConnState st, CESEnum_SysId kind, int count = 1, string db = "") => IdList(kind, GetSysId(st, kind, count), count);
        private static string IdList(CESEnum_SysId kind, int first, int count) => string.Join(",", Enumerable.Range(first, Math.Max(count, 1)).Select(i => (kind == CESEnum_SysId.SysIdRuleId ? "R" : kind == CESEnum_SysId.SysIdPicNo ? "P" : kind == CESEnum_SysId.SysIdLinkNo ? "L" : "") + i));

        public static bool GetSysDate(IDBAccessor dba, ref DateTime date, ref DateTime now) => dba.GetSysDate(ref date, ref now);

        /// <summary>Appends a parameter (or puts it at place idx, a column of a staged row): a column for a "?" place, or a &lt;name&gt; for SqlHelper.MakeSql.</summary>
        public static void SetCol(ref cESParams p, string name, object value, ESDataTypes type = ESDataTypes.String, bool b5 = false, string op = null, bool b7 = false, int idx = -1)
        {
            if (p == null) p = new cESParams();
            // An empty text for a number or date column is no value (as a synchronised record's null fields travel).
            if (value is string s && s.Length == 0 && (type == ESDataTypes.Int || type == ESDataTypes.Double || type == ESDataTypes.DateTime)) value = null;
            p.Set(idx, name, value is Enum ? Convert.ToInt32(value) : value ?? DBNull.Value, type);
            p.Items[idx < 0 ? p.Items.Count - 1 : idx].Plain = b7;   // b7: SQL text (a function call, a list of literals) that MakeSql writes as it is
        }

        public static void SetColObject(ref cESParams p, string name, object value, ESDataTypes type, bool b5 = false, string op = null, bool b7 = false, int idx = -1) =>
            SetCol(ref p, name, value, type, b5, op, b7, idx);

        public static void SetColNull(cESParams p, string name, ESDataTypes type, int idx = -1) => p.Set(idx, name, DBNull.Value, type);

        /// <summary>The kind of a data type: i(nt), f(loat), d(ate), b(lob), t(ext) or s(tring).</summary>
        internal static char DataType2Kind(ESDataTypes t)
        {
            switch ((int)t)
            {
                case 3: return 'i';
                case 5: return 'f';
                case 135: return 'd';
                case 205: return 'b';
                case 203: return 't';
                default: return 's';
            }
        }

    }
}
