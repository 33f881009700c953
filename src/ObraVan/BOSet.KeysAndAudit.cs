namespace ObraVan
{
    public abstract partial class BOSet
    {
        /// <summary>An alternate (unique) key of the table (main or sub): a comma list of its fields, checked by CheckUnique.</summary>
        public void AddAk(string table, string flds, int errNo = 0) => (SubTable(table) ?? MainTable).AddAk(flds, errNo);

        /// <summary>
        /// Writes an audit entry through this set's accessor, inside its current transaction: the
        /// function is the message of number func, the entry goes to ES_Log of db (else of the
        /// connected database).
        /// </summary>
        public bool LogAction(int func, string desc, CESEnum_AppNo app = CESEnum_AppNo.ExcelClient, CESEnum_LogType type = CESEnum_LogType.UserOperation,
            string rtId = "", string s6 = "", string s7 = "", bool b8 = false, string db = "") =>
            LogAction(GetErrMsg(func), desc, app, type, rtId, s6, s7, b8, db);

        public bool LogAction(string func, string desc, CESEnum_AppNo app = CESEnum_AppNo.ExcelClient, CESEnum_LogType type = CESEnum_LogType.UserOperation,
            string rtId = "", string s6 = "", string s7 = "", bool b8 = false, string db = "")
        {
            if (DBHelper.LogAction(new ESLogItem(func, desc, app, type, rtId), m_oDba, m_oConnState, db)) return true;
            SetErr(m_oDba.errDescription, m_oDba.errNumber);
            return false;
        }
    }
}
