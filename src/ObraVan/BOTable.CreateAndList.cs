using System.Linq;

namespace ObraVan
{
    public partial class BOTable
    {
        /// <summary>All matching rows, reading only the columns flds.</summary>
        public bool GetList(string flds) => GetList(false, flds);

        private static string LocalType(ESDataTypes t, bool server = false)
        {
            switch (DBHelper.DataType2Kind(t))
            {
                case 'i': return "integer";
                case 'f': return "real";
                case 'd': return "datetime";
                case 'b': return server ? "image" : "blob";
                default: return "text";
            }
        }

        /// <summary>
        /// Creates the table with its stored fields (key fields as the primary key) where it does not
        /// exist yet, in the connected database: the local cache database (SQLite) keeps its tables so;
        /// on the server a blob is an image column. b1 (drop first): a table of that name is dropped before,
        /// so a work table is made anew in this layout (local T{id} is a case table's and an API request table's name).
        /// </summary>
        public bool Create(bool b1 = false, int i2 = -1)
        {
            if (b1 && !Drop(i2)) return false;
            m_err.Reset();
            var cols = Flds.Values.Where(f => !f.ViewOnly).Select(f => SqlHelper.AddSquareBrackets(f.FldName) + " " + LocalType(f.DataType, m_oDba.DBMSType != DBMSTypes.None)).ToList();
            var keys = KeyFlds.Select(f => SqlHelper.AddSquareBrackets(f.FldName)).ToList();
            if (keys.Count > 0) cols.Add("primary key (" + string.Join(",", keys) + ")");
            string sql = "create table if not exists " + SqlHelper.AddSquareBrackets(TableName) + " (" + string.Join(",", cols) + ")";
            return m_oDba.ExecSql(ref sql) || Fail(m_oDba.errDescription);
        }
    }
}
