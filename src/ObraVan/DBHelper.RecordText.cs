namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>
        /// The text of the named fields (a comma list) of the current row, joined by sep in the order
        /// named, each trimmed when trim (so padded and unpadded values compare equal).
        /// </summary>
        public static string RecAbstract(IESRecordset rs, string flds, bool trim, string sep)
        {
            var parts = (flds ?? "").Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string v = rs.get_fieldsText(parts[i].Trim(), "");
                parts[i] = trim ? v.Trim() : v;
            }
            return string.Join(sep, parts);
        }
    }
}
