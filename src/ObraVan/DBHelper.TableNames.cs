using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObraVan
{
    public static partial class DBHelper
    {
        private static Dictionary<string, string> s_tableSpellings;

        /// <summary>
        /// A table's name as the schema files declare it (SQL Server keeps that spelling, the
        /// stand-in folds names to lower case); the name itself when no file declares it.
        /// </summary>
        private static string TableSpelling(string name)
        {
            if (s_tableSpellings == null)
            {
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (Directory.Exists(ESSchemaInstaller.Dir))
                    foreach (string f in Directory.GetFiles(ESSchemaInstaller.Dir, "*.sql"))
                        foreach (Match m in Regex.Matches(File.ReadAllText(f), @"create\s+table\s+if\s+not\s+exists\s+(\w+)", RegexOptions.IgnoreCase))
                            if (!map.ContainsKey(m.Groups[1].Value)) map[m.Groups[1].Value] = m.Groups[1].Value;
                s_tableSpellings = map;
            }
            return s_tableSpellings.TryGetValue(name, out string s) ? s : name;
        }

        /// <summary>The tables of dba's database that have every column of flds (a comma list), as a comma list.</summary>
        public static string GetTabsContainsFlds(IDBAccessor dba, string flds)
        {
            string[] cols = (flds ?? "").Split(',').Select(c => c.Trim().ToLowerInvariant()).Where(c => c != "").ToArray();
            var p = new cESParams();
            p.SetText(0, "cols", string.Join(",", cols));
            p.SetInt(1, "n", cols.Length);
            string sql = "select c.table_name from information_schema.columns c join information_schema.tables t"
                + " on t.table_schema = c.table_schema and t.table_name = c.table_name and t.table_type = 'BASE TABLE'"
                + " where c.table_schema = current_schema() and c.column_name = any(string_to_array(?, ','))"
                + " group by c.table_name having count(distinct c.column_name) = ? order by c.table_name";
            IESRecordset rs = dba.ExecQuery(sql, p);
            if (rs == null) throw new ESDBException(dba.errDescription);
            var tabs = new List<string>();
            for (; !rs.eof; rs.MoveNext()) tabs.Add(TableSpelling(rs.get_fieldsText(0)));
            return string.Join(",", tabs);
        }
    }
}
