using System;
using ObraVan;

/// <summary>
/// The audit log (ES_Log) of the connected application database: one row per logged operation,
/// with who did it, from which client, in which application and on which template. The same row
/// as DBHelper.LogAction writes.
/// </summary>
public class ESLogRepo : BOSet
{
    private readonly string m_db;

    public ESLogRepo() : this("") { }

    /// <summary>db names the database whose ES_Log is written; empty is the connected one.</summary>
    protected ESLogRepo(string db)
    {
        m_db = db;
        Init_();
    }

    protected override void Init_()
    {
        SetMainTable("ES_Log", "", "", "", "", m_db);
        AddFldInMain("LogId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdLogId);
        AddFldInMain("OpTime", ESDataTypes.DateTime);
        AddFldInMain("UserId", ESDataTypes.Int);
        AddFldInMain("UserName", ESDataTypes.String, "", "", 300);
        AddFldInMain("SesId", ESDataTypes.String, "", "", 20);
        AddFldInMain("AppNo", ESDataTypes.Int);
        AddFldInMain("LogType", ESDataTypes.Int);
        AddFldInMain("FuncName", ESDataTypes.String, "", "", 500);
        AddFldInMain("OpDesc", ESDataTypes.Text);
        AddFldInMain("RtId", ESDataTypes.String, "", "", 20);
        AddFldInMain("Computer", ESDataTypes.String, "", "", 50);
        AddFldInMain("Ip", ESDataTypes.String, "", "", 200);
    }

    /// <summary>
    /// Writes one entry, by the login of the connection (the session of the entry when it names
    /// one), at the database's time. It goes into the caller's transaction when dba is given or
    /// the repository joined one; otherwise it is committed at once.
    /// </summary>
    public bool Add(ESLogItem li, IDBAccessor dba = null)
    {
        if (dba != null) JoinTrans(dba);
        bool bTrans = false;
        try
        {
            ClearValuesAndFilter();
            BOTable t = MainTable;
            t.SetFldValue("UserId", m_oConnState.loginInfo.userId);
            t.SetFldValue("UserName", m_oConnState.loginInfo.userName ?? "");
            t.SetFldValue("SesId", string.IsNullOrEmpty(li.SesId) ? m_oConnState.loginInfo.sesId ?? "" : li.SesId);
            t.SetFldValue("AppNo", (int)li.AppNo);
            t.SetFldValue("LogType", li.LogType);
            t.SetFldValue("FuncName", li.FuncName ?? "");
            t.SetFldValue("OpDesc", li.OpDesc ?? "");
            t.SetFldValue("RtId", li.RtId ?? "");
            t.SetFldValue("Computer", m_oConnState.clientInfo.computerName ?? "");
            t.SetFldValue("Ip", m_oConnState.clientInfo.ip ?? "");
            t.SetFldValueCurrentTime("OpTime");
            BeginTrans(ref bTrans);
            if (!t.Add2DB())
            {
                SetErr(t.ErrInfo);
                return false;
            }
            return CommitTrans(ref bTrans);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
}
