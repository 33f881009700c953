/*
 * Sends operation messages to a server through one static client that all callers share. Init must
 * run first, because the server, port, database and proxy start out empty, zero or null. SendESMsg
 * fills a cMsgInfo, builds the sender id with ConJid and turns a failed send into an
 * ESCustomedException that carries the client's error text and number.
 */
using ObraVan;

public static class cSendMessage
{
    private static ProxyInfo m_imProxy;
    public static void Init(string server, int port, ProxyInfo proxy, string db="") 
    {
        m_server = server;
        m_port = port;
        m_db = db;
        m_imProxy = proxy;
         
    }

    public static void SendESMsg(CESEnum_IMesop esop, string subject="", string body="", string rcId="", string wiId="", string backWis="", string stopSesIds="", int uid =0, string sesId="", DBAgent dbAgent=null)
    {
        cMsgInfo msg = new cMsgInfo();
        msg.MsgType = CESEnum_IMmsgType.msgEsop;
        msg.FromJid = ConJid(uid, m_server, m_db, sesId);
        msg.ESop = esop;
        msg.ESRcId = rcId;
        msg.ESWiId = wiId;
        msg.Subject = subject;
        msg.Body = body;
        msg.BackWi = backWis;
        msg.StopSesIds = stopSesIds;

        if(!m_client.SendMsg(m_server,m_port,m_imProxy,msg,dbAgent))
        {
            throw new ESCustomedException(m_client.ErrDescription, m_client.ErrNumber);
        }
    }

    public static string ConJid(int uid,string server,string db,string sesId="",string ip="",int localPort=0)
    {
        string s = "";
        if (uid != 0) s = uid + "@";
        if (db != "") s += server + "|" + db;
        if (sesId != "")
        {
            s += "/" + sesId;
            if (ip != "")
            {
                s += ":" + ip + ":" + localPort;
            }
        }
        return s;
    }

    private static cIMA m_client = new cIMA();
    private static string m_server="";
    private static int m_port = 0;
    private static string m_db="";
}
