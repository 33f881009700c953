using System;

namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>Reserves ids as GetSysId(dba, ...) does, over a new connection to database db (st.db when empty).</summary>
        public static int GetSysId(CESTypeConnState st, CESEnum_SysId kind, int count, string db) => GetSysId(CreateDba(st, db), kind, count);

        /// <summary>Writes an entry of the system log (ES_SysLog, the audit log of the system database) inside the accessor's transaction.</summary>
        public static bool LogSysAction(IDBAccessor dba, CESTypeConnState st, string func, string desc)
        {
            var p = new cESParams();
            p.SetInt(0, "LogId", GetSysId(dba, CESEnum_SysId.SysIdLogId));
            p.SetInt(1, "UserId", st.loginInfo.userId);
            p.SetText(2, "UserName", st.loginInfo.userName ?? "");
            p.SetText(3, "SesId", st.loginInfo.sesId ?? "");
            p.SetInt(4, "AppNo", st.loginInfo.appNo);
            p.SetInt(5, "LogType", (int)CESEnum_LogType.UserOperation);
            p.SetText(6, "FuncName", func ?? "");
            p.SetText(7, "OpDesc", desc ?? "");
            p.SetText(8, "Computer", st.clientInfo.computerName ?? "");
            p.SetText(9, "Ip", st.clientInfo.ip ?? "");
            string sql = "insert into ESSystem..ES_SysLog(LogId,OpTime,UserId,UserName,SesId,AppNo,LogType,FuncName,OpDesc,Computer,Ip) values (?,getdate(),?,?,?,?,?,?,?,?,?)";
            if (dba.ExecSql(ref sql, p)) return true;
            throw new ESDBException(dba.errDescription);
        }
    }
}
