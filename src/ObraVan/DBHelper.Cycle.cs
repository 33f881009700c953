using System;
using System.Linq;
using System.Text;

namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>The values of column col (an index or a name) in all rows of rs, joined by sep; rs is left at its first row.</summary>
        public static string LinkFldValue(IESRecordset rs, object col, string sep = ",")
        {
            if (rs == null) return "";
            var sb = new StringBuilder();
            for (rs.MoveFirst(); !rs.eof; rs.MoveNext())
            {
                if (sb.Length > 0) sb.Append(sep);
                sb.Append(rs.get_fieldsText(col));
            }
            rs.MoveFirst();
            return sb.ToString();
        }

        /// <summary>A field name without its table prefix and brackets: "a.[Name]" gives "Name".</summary>
        public static string _pureFldName(string name)
        {
            name = (name ?? "").Trim();
            int dot = name.LastIndexOf('.');
            if (dot >= 0 && !name.EndsWith(".")) name = name.Substring(dot + 1);
            return name.Trim().Trim('[', ']', '"').Trim();
        }

        /// <summary>Decrypts, in place, the text values of the columns named in flds (a comma list, see DataDecryptSM4) and returns rs at its first row.</summary>
        public static IESRecordset DataDecryptSM4_rs(IESRecordset rs, string flds)
        {
            if (rs == null) return null;
            int[] cols = (flds ?? "").Split(',').Select(f => rs.TryGetFieldIndex(f.Trim())).Where(i => i >= 0).ToArray();
            foreach (object[] row in rs.Rows)
                foreach (int i in cols)
                    if (row[i] is string s) row[i] = DataDecryptSM4(s);
            rs.MoveFirst();
            return rs;
        }
    }
}
