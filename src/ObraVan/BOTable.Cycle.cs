namespace ObraVan
{
    public partial class BOTable
    {
        /// <summary>A text field (cESM.2: the id column of a standard's rows).</summary>
        public BOFld AddField(string name) => AddField(name, ESDataTypes.String);

        /// <summary>Creates index name on this table over flds (a comma list, each optionally followed by asc or desc) unless it exists.</summary>
        public bool CreateIndex(string name, string flds)
        {
            m_err.Reset();
            string sql = "create index if not exists " + name + " on " + SqlHelper.AddSquareBrackets(TableName) + " (" + flds + ")";
            return m_oDba.ExecSql(ref sql) || Fail(m_oDba.errDescription);
        }
    }
}
