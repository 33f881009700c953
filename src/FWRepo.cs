using System;
using System.Net;
using Newtonsoft.Json;

/// <summary>
/// The queue of to-do changes for the external to-do portal (ESSystem..ES_FW). Add queues one;
/// Notify posts the waiting ones of this application, as JSON, to the portal address of the
/// settings (FWUrl, FWSyscode) and records the outcome.
/// </summary>
public class FWRepo : BOSet
{
    public FWRepo() { Init_(); }

    protected override void Init_()
    {
        SetMainTable("ES_FW", "", "", "", "NotifyId", "ESSystem");
        AddFldInMain("NotifyId", ESDataTypes.eInteger, "", "", 0, true);
        AddFldInMain("DB", ESDataTypes.eChar, "", "", 50);
        AddFldInMain("TodoWis", ESDataTypes.esdatatypeText, "");
        AddFldInMain("DoneWis", ESDataTypes.esdatatypeText, "");
        AddFldInMain("DeleteWis", ESDataTypes.esdatatypeText, "");
        AddFldInMain("SendState", ESDataTypes.eInteger, "");
        AddFldInMain("CreTime", ESDataTypes.eDateTime, "");
        AddFldInMain("SendTime", ESDataTypes.eDateTime, "");
        AddFldInMain("ErrMsg", ESDataTypes.eChar, "", "", 500);
    }

    /// <summary>Queues the item; its NotifyId is filled in.</summary>
    public bool Add(ref FW item)
    {
        ClearValuesAndFilter();
        MainTable.SetFldValue("DB", item.DB);
        MainTable.SetFldValue("TodoWis", item.TodoWis ?? "");
        MainTable.SetFldValue("DoneWis", item.DoneWis ?? "");
        MainTable.SetFldValue("DeleteWis", item.DeleteWis ?? "");
        MainTable.SetFldValue("SendState", (int)item.SendState);
        MainTable.SetFldValue("CreTime", DateTime.Now);
        if (!Add()) return false;
        item.NotifyId = MainTable.GetFldValue<int>("NotifyId");
        return true;
    }

    /// <summary>Posts the waiting changes of this application to the portal; without a portal address nothing is sent.</summary>
    public bool Notify()
    {
        ClearErr();
        var ss = new ESSysSettingRepo();
        ss.Connect(m_oConnState, "", "");
        cESSysSetting fw = ss.GetFW();
        if (fw == null) { SetErr(ss.ErrInfo); return false; }
        if (string.IsNullOrEmpty(fw.FWUrl)) return true;
        ClearValuesAndFilter();
        MainTable.SetFilter("DB", m_oConnState.db);
        MainTable.SetFilter("SendState", (int)CESEnum_FWSendState.Wait);
        if (!GetList()) return false;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            string err = "";
            try
            {
                string body = JsonConvert.SerializeObject(new
                {
                    sysCode = fw.FWSyscode, db = MainTable.GetFldText("DB", i), todoWis = MainTable.GetFldText("TodoWis", i),
                    doneWis = MainTable.GetFldText("DoneWis", i), deleteWis = MainTable.GetFldText("DeleteWis", i)
                });
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.UploadString(fw.FWUrl, body);
                }
            }
            catch (Exception e) { err = e.Message; }
            MainTable.SetFldValue("SendState", (int)(err == "" ? CESEnum_FWSendState.Succ : CESEnum_FWSendState.Fail), i);
            MainTable.SetFldValue("SendTime", DateTime.Now, i);
            MainTable.SetFldValue("ErrMsg", err, i);
        }
        if (MainTable.RecordNum > 0 && !MainTable.Update2DB(-1)) { SetErr(MainTable.ErrInfo); return false; }
        return true;
    }
}
