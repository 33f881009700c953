using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using ObraVan;

/// <summary>
/// The client of the IM server, which hands operation messages on to the connected clients
/// (work items submitted, returned or deleted, rule messages, FW notices, sessions ended). One
/// message a connection: a line "MSG" with the message's fields in Base64 after tabs (as DBAgent
/// sends), answered by "OK" or "ERR number text". Here the IM server is stubs/ImServerStandIn.
/// </summary>
public class cIMA
{
    public int ErrNumber { get; private set; }
    public string ErrDescription { get; private set; } = "";

    /// <summary>Sends msg to the IM server at server:port; false with the error when it cannot be delivered.</summary>
    public bool SendMsg(string server, int port, ProxyInfo proxy, cMsgInfo msg, DBAgent dbAgent = null)
    {
        ErrNumber = 0;
        ErrDescription = "";
        string[] f = { ((int)msg.MsgType).ToString(), ((int)msg.ESop).ToString(), msg.FromJid, msg.Subject, msg.Body, msg.ESRcId, msg.ESWiId, msg.BackWi, msg.StopSesIds };
        try
        {
            using (var client = new TcpClient())
            {
                client.Connect(server, port);
                using (NetworkStream ns = client.GetStream())
                using (var reader = new StreamReader(ns, Encoding.ASCII))
                using (var writer = new StreamWriter(ns, Encoding.ASCII) { NewLine = "\n", AutoFlush = true })
                {
                    writer.WriteLine("MSG\t" + string.Join("\t", Array.ConvertAll(f, DBAgent.Encode)));
                    string[] r = (reader.ReadLine() ?? "").Split('\t');
                    if (r[0] == "OK") return true;
                    ErrNumber = r.Length > 1 && int.TryParse(DBAgent.Decode(r[1]), out int n) ? n : -1;
                    ErrDescription = r.Length > 2 ? DBAgent.Decode(r[2]) : string.Join(" ", r);
                    return false;
                }
            }
        }
        catch (SocketException e)
        {
            ErrNumber = e.ErrorCode;
            ErrDescription = e.Message;
        }
        catch (IOException e)
        {
            ErrNumber = -1;
            ErrDescription = e.Message;
        }
        return false;
    }

    /// <summary>Tells the clients of st's application that an operation op happened (from st's user and session).</summary>
    public static bool SendMsgNotify(CESTypeConnState st, CESEnum_IMesop op) =>
        SendMsgNotify(st, new cMsgInfo { MsgType = CESEnum_IMmsgType.msgEsop, ESop = op });

    public static bool SendMsgNotify(CESTypeConnState st, cMsgInfoNew msg) => SendMsgNotify(st, msg.MsgInfo);

    /// <summary>Asks the IM server to end the clients of session sesId.</summary>
    public static bool SendTerminateSessionMsg2ESImServer(CESTypeConnState st, string sesId) =>
        SendMsgNotify(st, new cMsgInfo { MsgType = CESEnum_IMmsgType.msgEsop, ESop = CESEnum_IMesop.esopNotify, StopSesIds = sesId });

    /// <summary>
    /// Sends msg, from st's user and session, to the IM server that ES_SysInfo names (ImConnIpPort
    /// "host:port"). Nothing is sent, and that is no error, when the platform does not use IM.
    /// </summary>
    public static bool SendMsgNotify(CESTypeConnState st, cMsgInfo msg)
    {
        IDBAccessor dba = DBHelper.CreateDba(st, "ESSystem");
        try
        {
            IESRecordset rs = dba.ExecQuery("select UseIM, ImConnIpPort from ES_SysInfo where Id=1");
            if (rs == null || rs.eof || rs.get_fieldsInt("UseIM") == 0) return true;
            string addr = rs.get_fieldsText("ImConnIpPort");
            int i = addr.LastIndexOf(':');
            if (i < 0 || !int.TryParse(addr.Substring(i + 1), out int port)) return false;
            if (string.IsNullOrEmpty(msg.FromJid))
                msg.FromJid = cSendMessage.ConJid(st.loginInfo.userId, st.server ?? "", st.db ?? "", st.loginInfo.sesId ?? "");
            return new cIMA().SendMsg(addr.Substring(0, i), port, st.getProxyInfo(), msg);
        }
        finally
        {
            dba.CloseConn();
        }
    }
}
