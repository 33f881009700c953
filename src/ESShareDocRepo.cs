using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ObraVan;

/// <summary>
/// Who holds a shared document (a case opened by several users at once): one ES_ShareDoc row per
/// case and session that opened it, and the stack of updates saved into shared documents
/// (ES_ShareDocUpd). When a holder leaves, the case's open state is handed to the holder that
/// opened it first among those left.
/// </summary>
public class ESShareDocRepo : BOSet
{
    public ESShareDocRepo()
    {
        Init_();
    }

    protected override void Init_()
    {
        SetMainTable("ES_ShareDoc", "", "", "", "", "");
        AddFldInMain("RcId", ESDataTypes.String, "", "", 20, true);
        AddFldInMain("SesId", ESDataTypes.String, "", "", 20, true);
        AddFldInMain("UserId", ESDataTypes.Int);
        AddFldInMain("UserName", ESDataTypes.String, "", "", 300);
        AddFldInMain("OpenTime", ESDataTypes.DateTime);
        AddSubTable("ES_ShareDocUpd", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.None);
        AddFldInSub("ES_ShareDocUpd", "SesId", ESDataTypes.String, "", "", 20);
        AddFldInSub("ES_ShareDocUpd", "UpdTime", ESDataTypes.DateTime);
        AddFldInSub("ES_ShareDocUpd", "Spec", ESDataTypes.Text);
    }

    private bool Exec(string sql, cESParams p)
    {
        if (m_oDba.ExecSql(ref sql, p)) return true;
        SetErr(m_oDba.errDescription, m_oDba.errNumber);
        return false;
    }

    private string CurSesId => m_oConnState.loginInfo.sesId ?? "";

    /// <summary>Records that userId (in this connection's session) opened shared case rcId at openTime.</summary>
    public bool CheckOut(string rcId, int userId, string userName, DateTime openTime)
    {
        ClearErr();
        var p = new cESParams();
        p.SetText(0, "RcId", rcId);
        p.SetText(1, "SesId", CurSesId);
        if (!Exec("delete from ES_ShareDoc where RcId=? and SesId=?", p)) return false;
        ClearValuesAndFilter();
        MainTable.SetFldValue("RcId", rcId);
        MainTable.SetFldValue("SesId", CurSesId);
        MainTable.SetFldValue("UserId", userId);
        MainTable.SetFldValue("UserName", userName ?? "");
        MainTable.SetFldValue("OpenTime", openTime);
        if (MainTable.Add2DB()) return true;
        SetErr(MainTable.ErrInfo);
        return false;
    }

    /// <summary>The holder of rcId that opened it first, or an empty state (OpenBy 0) when nobody holds it.</summary>
    private ESShareDocState Holder(string rcId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("RcId", rcId);
        if (!MainTable.GetList(false, "", "OpenTime,SesId", false, 1)) ThrowError(MainTable.ErrInfo);
        var s = new ESShareDocState();
        if (MainTable.RecordNum == 0) return s;
        s.OpenBy = MainTable.GetFldValue<int>("UserId");
        s.OpenByName = MainTable.GetFldValue<string>("UserName");
        s.SesId = MainTable.GetFldValue<string>("SesId");
        return s;
    }

    /// <summary>
    /// Releases shared case rcId held by session sesId (this connection's when empty) and by the
    /// sessions of the comma list sesIds, and returns who holds it afterwards.
    /// </summary>
    public ESShareDocState CheckIn(string rcId, string sesId, string sesIds)
    {
        ClearErr();
        string all = string.IsNullOrEmpty(sesId) ? CurSesId : sesId;
        Pubfunc.f_appItemToList(sesIds, ref all);
        ClearValuesAndFilter();
        MainTable.SetFilter("RcId", rcId);
        MainTable.SetFilterIn("SesId", all);
        if (!Delete(true, false, true)) ThrowError(ErrInfo);
        return Holder(rcId);
    }

    /// <summary>
    /// Releases every shared case the sessions of the comma list sesIds hold. Returns the comma
    /// list of those cases; shareInfo gets, for each that someone still holds, its new holder.
    /// </summary>
    public string CheckInBySesIds(string sesIds, ref Dictionary<string, ESShareDocState> shareInfo)
    {
        ClearErr();
        ClearValuesAndFilter();
        MainTable.SetFilterIn("SesId", sesIds);
        if (!MainTable.GetList(true, "RcId")) ThrowError(MainTable.ErrInfo);
        string rcIds = MainTable.LinkFldValue("RcId");
        if (rcIds == "") return "";
        if (!Delete(true, false, true)) ThrowError(ErrInfo);
        foreach (string rcId in rcIds.Split(','))
        {
            ESShareDocState s = Holder(rcId);
            if (s.OpenBy != 0) shareInfo[rcId] = s;
            else shareInfo.Remove(rcId);
        }
        return rcIds;
    }

    /// <summary>Stores the updates this session saved into shared documents, for the other holders.</summary>
    public bool Save(ESShareDocUpdStack updStack)
    {
        ClearErr();
        if (updStack == null) return true;
        BOTable t = SubTable("ES_ShareDocUpd");
        t.ClearValues();
        t.SetFldValue("SesId", CurSesId);
        t.SetFldValueCurrentTime("UpdTime");
        t.SetFldValue("Spec", JsonConvert.SerializeObject(updStack));
        if (t.Add2DB()) return true;
        SetErr(t.ErrInfo);
        return false;
    }

    /// <summary>Drops the stored updates of sessions that no longer hold any shared document.</summary>
    public bool ClearUpdStack()
    {
        ClearErr();
        return Exec("delete from ES_ShareDocUpd where not exists (select 1 from ES_ShareDoc d where d.SesId=ES_ShareDocUpd.SesId)", new cESParams());
    }
}
