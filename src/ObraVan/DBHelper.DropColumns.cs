namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>Drops the columns flds (a comma list) of table, those it has.</summary>
        public static bool DelFlds(IDBAccessor dba, string table, string flds)
        {
            foreach (string f in (flds ?? "").Split(','))
                if (f.Trim() != "") DropFld(dba, table, f.Trim());
            return true;
        }
    }
}
