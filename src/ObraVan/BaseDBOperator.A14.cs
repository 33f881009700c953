namespace ObraVan
{
    public abstract partial class BaseDBOperator
    {
        /// <summary>
        /// Writes an audit entry (ES_Log of the connected database) inside the current transaction;
        /// func is a message number whose text names the function. False with the error set when
        /// the entry cannot be written.
        /// </summary>
        public bool LogAction(int func, string desc, CESEnum_AppNo app = CESEnum_AppNo.ExcelClient, CESEnum_LogType type = CESEnum_LogType.UserOperation,
            string rtId = "", string s6 = "", string s7 = "", bool b8 = false, string s9 = "") =>
            LogAction(GetErrMsg(func), desc, app, type, rtId, s6, s7, b8, s9);

        public bool LogAction(string func, string desc, CESEnum_AppNo app = CESEnum_AppNo.ExcelClient, CESEnum_LogType type = CESEnum_LogType.UserOperation,
            string rtId = "", string s6 = "", string s7 = "", bool b8 = false, string s9 = "")
        {
            if (DBHelper.LogAction(new ESLogItem(func, desc, app, type, rtId), m_oDba, m_oConnState)) return true;
            SetErr(m_oDba.errDescription, m_oDba.errNumber);
            return false;
        }
    }
}
