using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObraVan
{
    /// <summary>SQL text helpers: quoting, placeholders, database functions and paging.</summary>
    public static partial class SqlHelper
    {
        /// <summary>Quotes an identifier ([x] on SQL Server); names already quoted stay as they are.</summary>
        public static string AddSquareBrackets(string name, DBMSTypes dbms = default(DBMSTypes))
        {
            if (string.IsNullOrEmpty(name) || name.StartsWith("[")) return name;
            return "[" + name + "]";
        }

        public static string dbFuncSpec(CESEnum_dbFunc f, DBMSTypes dbms)
        {
            switch (f)
            {
                case CESEnum_dbFunc.dbfSysDate: return "convert(date, getdate())";
                default: return "getdate()";
            }
        }

        /// <summary>A literal of a value for the SQL text.</summary>
        public static string Literal(object v)
        {
            switch (v)
            {
                case null: return "null";
                case DBNull _: return "null";
                case string s: return "N'" + s.Replace("'", "''") + "'";
                case DateTime d: return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case bool b: return b ? "1" : "0";
                case Enum e: return Convert.ToInt32(e).ToString();
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return "N'" + v.ToString().Replace("'", "''") + "'";
            }
        }

        /// <summary>Replaces every &lt;name&gt; place with the literal of the parameter of that name (a plain one's text as it is).</summary>
        public static string MakeSql(string sql, cESParams p, DBMSTypes dbms, string dsName = "")
        {
            if (p == null) return sql;
            foreach (cESParam x in p.Items.Where(i => i != null))
            {
                string name = x.Name.Trim('<', '>');
                sql = Regex.Replace(sql, "<" + Regex.Escape(name) + ">", m => x.Plain ? Convert.ToString(x.Value, CultureInfo.InvariantCulture) : Literal(x.Value), RegexOptions.IgnoreCase);
            }
            return sql;
        }

        /// <summary>
        /// One page (pageNo counts from 1; below 1 is the first page, ESMbCore20.GetRepcases) of the rows
        /// of a query; pageSize 0 gives every row. rowCount receives the number of matching rows,
        /// pageCount the number of pages (DBQry.PageCount), and pageNo is brought back to the last page.
        /// </summary>
        public static IESRecordset GetOnePage(IDBAccessor dba, int pageSize, ref int pageNo, ref int pageIndex, ref int rowCount,
            string cols, string table, string where, string order, cESParams p, int dbMajorVersion, bool b12, bool b13 = false)
        {
            string w = string.IsNullOrEmpty(where) ? "" : " where " + where;
            IESRecordset rs = dba.ExecQuery("select count(*) from " + table + w, p);
            if (rs == null) return null;
            rowCount = rs.get_fieldsInt(0);
            string sql = "select * from (select " + cols + " from " + table + w + ") t_ order by " + (string.IsNullOrEmpty(order) ? "1" : order);
            pageIndex = rowCount == 0 ? 0 : pageSize > 0 ? (rowCount + pageSize - 1) / pageSize : 1;
            if (pageNo > pageIndex) pageNo = pageIndex;
            if (pageNo < 1) pageNo = 1;
            if (pageSize > 0) sql += " offset " + (pageNo - 1) * pageSize + " rows fetch next " + pageSize + " rows only";
            return dba.ExecQuery(sql, p);
        }
    }
}
