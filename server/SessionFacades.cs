using System;
using System.Collections.Concurrent;
using ObraVan;

/// <summary>
/// The facade of each open session: once a login has opened its session, a cESM is
/// connected for the client's state, with the licence feature information that GetInitInfo reads
/// from the local files named by server.ini initInfo (beside the program). No such files are made
/// here: the read fails and the state keeps feature 0, so every feature check stays in force. A
/// facade goes when its session has ended (its ES_SesLog row is gone), seen on the facade duties' period.
/// </summary>
public static class SessionFacades
{
    public static readonly ConcurrentDictionary<string, cESM> Open = new ConcurrentDictionary<string, cESM>();

    public static void Connect(CESTypeConnState st)
    {
        var m = new cESM();
        try { m.GetInitInfo(ref st, DBHelper.Settings.Get("initInfo", "ESServer"), out _); }
        catch (Exception e) { Console.Error.WriteLine("licence feature information: " + e.Message); }
        m.Connect(st);
        Open[st.loginInfo.sesId] = m;
    }

    /// <summary>Lets go the facades of sessions that ended (ESSessionRepo.Terminate / cESM.TerminateSession deleted their rows).</summary>
    public static void DropEnded(CESTypeConnState sys)
    {
        foreach (string sesId in Open.Keys)
        {
            var sessions = new ESSessionRepo();
            sessions.Connect(sys);
            if (!sessions.CheckSesIdExists(sesId)) Open.TryRemove(sesId, out _);
        }
    }

    /// <summary>
    /// A facade's operation message ("MSG" and cIMA's fields in Base64, as cSendMessage sends it to
    /// the server of its state) handed on to the platform's IM server (nothing to hand on when the
    /// platform uses none): "OK", or "ERR" when it cannot be delivered.
    /// </summary>
    public static string Relay(string[] f)
    {
        string F(int i) => f.Length > i ? DBAgent.Decode(f[i]) : "";
        var msg = new cMsgInfo { MsgType = (CESEnum_IMmsgType)int.Parse(F(1)), ESop = (CESEnum_IMesop)int.Parse(F(2)), FromJid = F(3), Subject = F(4),
            Body = F(5), ESRcId = F(6), ESWiId = F(7), BackWi = F(8), StopSesIds = F(9) };
        return cIMA.SendMsgNotify(new CESTypeConnState { db = "ESSystem" }, msg) ? "OK" : "ERR";
    }
}
