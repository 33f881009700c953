using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObraVan
{
    /// <summary>
    /// Creates the database schema: the SQL Server stand-in's functions (sqlserver.sql), then each
    /// part's file of Schema/*.sql. A file's "-- @ESSystem" section is run in the system database,
    /// its "-- @App" section in every application database. Every statement may be run again.
    /// </summary>
    public static class ESSchemaInstaller
    {
        public static string Dir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema");

        private static IEnumerable<string> Files() => Directory.GetFiles(Dir, "*.sql").OrderBy(f => f, StringComparer.Ordinal);

        /// <summary>The sections of the schema files marked for the given kind of database.</summary>
        private static IEnumerable<string> Sections(string kind)
        {
            foreach (string f in Files())
            {
                string current = "";
                var parts = Regex.Split(File.ReadAllText(f), @"^--\s*@(\w+)\s*$", RegexOptions.Multiline);
                for (int i = 1; i + 1 < parts.Length; i += 2)
                    if (parts[i].Equals(kind, StringComparison.OrdinalIgnoreCase)) current += parts[i + 1];
                if (current.Trim() != "") yield return current;
            }
        }

        /// <summary>Runs PostgreSQL's own SQL, which the SQL Server stand-in passes on as it is.</summary>
        private static void Run(IDBAccessor dba, string sql)
        {
            sql = "-- postgresql\n" + sql;
            if (!dba.ExecSql(ref sql)) throw new ESDBException(dba.errDescription);
        }

        private static IDBAccessor Dba(string db) => DBHelper.CreateDba(new CESTypeConnState { db = db }, db);

        /// <summary>The model application database, which a new application's database is copied from (ESApplicationRepo.Create).</summary>
        public const string ModelDb = "ESModel";

        /// <summary>Creates what is missing of the system database, the model database and each application database.</summary>
        public static void Install(params string[] appDbs)
        {
            IDBAccessor sys = Dba("ESSystem");
            Run(sys, "create schema if not exists ESSystem");
            string compat = Path.Combine(Dir, "sqlserver.sql");
            if (File.Exists(compat)) Run(sys, File.ReadAllText(compat));
            foreach (string s in Sections("ESSystem")) Run(sys, s);
            foreach (string db in new[] { ModelDb }.Concat(appDbs).Concat(AppDbs(sys)).Distinct(StringComparer.OrdinalIgnoreCase)) CreateAppDb(db);
        }

        /// <summary>The databases of the registered applications.</summary>
        private static IEnumerable<string> AppDbs(IDBAccessor sys)
        {
            IESRecordset rs = sys.ExecQuery("select Db from ES_Application");
            var dbs = new List<string>();
            for (; rs != null && !rs.eof; rs.MoveNext()) if (rs.get_fieldsText(0) != "") dbs.Add(rs.get_fieldsText(0));
            return dbs;
        }

        /// <summary>Creates an application database (a schema of its own) with its tables.</summary>
        public static void CreateAppDb(string db)
        {
            if (!Regex.IsMatch(db, @"^\w+$")) throw new ESProgException("Invalid database name: " + db);
            Run(Dba("ESSystem"), "create schema if not exists " + db);
            IDBAccessor app = Dba(db);
            foreach (string s in Sections("App")) Run(app, s);
        }
    }
}
