/*
 * Writes audit entries into an ES_Log table. The full overload fills eleven parameters from the
 * log item, the session's login and client info, and a newly reserved log id. The shorter
 * overloads build the ESLogItem from a function name, description and record id, taking the app
 * number from the login info. The shortest one opens its own accessor first.
 */
using System;

namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>Writes an audit entry (ES_Log of the accessor's database, or of db) inside the accessor's transaction.</summary>
        public static bool LogAction(ESLogItem li, IDBAccessor dba, CESTypeConnState oConnState, string db = "")
        {
            CESTypeConnState st = oConnState;
            var p = new cESParams();
            p.SetInt(0, "LogId", GetSysId(dba, CESEnum_SysId.SysIdLogId));
            p.SetInt(1, "UserId", st.loginInfo.userId);
            p.SetText(2, "UserName", st.loginInfo.userName ?? "");
            // The item's own session id comes first; when it is empty, the logged-in session's id
            // is used.
            p.SetText(3, "SesId", string.IsNullOrEmpty(li.SesId) ? st.loginInfo.sesId ?? "" : li.SesId);
            p.SetInt(4, "AppNo", (int)li.AppNo);
            p.SetInt(5, "LogType", li.LogType);
            p.SetText(6, "FuncName", li.FuncName ?? "");
            p.SetText(7, "OpDesc", li.OpDesc ?? "");
            p.SetText(8, "RtId", li.RtId ?? "");
            p.SetText(9, "Computer", st.clientInfo.computerName ?? "");
            p.SetText(10, "Ip", st.clientInfo.ip ?? "");
            // With db "Acc" the target becomes Acc..ES_Log; OpTime comes from the server clock
            // through getdate().
            string sql = "insert into " + (string.IsNullOrEmpty(db) ? "" : db + "..") + "ES_Log(LogId,OpTime,UserId,UserName,SesId,AppNo,LogType,FuncName,OpDesc,RtId,Computer,Ip) values (?,getdate(),?,?,?,?,?,?,?,?,?,?)";
            return dba.ExecSql(ref sql, p);
        }

        public static bool LogAction(IDBAccessor dba, CESTypeConnState oConnState, string func, string desc, string rtId = "", string s6 = "", string s7 = "",
            CESEnum_LogType type = CESEnum_LogType.UserOperation) =>
            LogAction(new ESLogItem(func, desc, (CESEnum_AppNo)oConnState.loginInfo.appNo, type, rtId), dba, oConnState);

        public static bool LogAction(CESTypeConnState st, string func, string desc, string rtId = "", string s5 = "", string s6 = "",
            CESEnum_LogType type = CESEnum_LogType.UserOperation) => LogAction(CreateDba(st), st, func, desc, rtId, s5, s6, type);
    }
}
