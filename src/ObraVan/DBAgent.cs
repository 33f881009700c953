using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ObraVan
{
    /// <summary>
    /// The client side of the connection to the application server. One request a line, one reply
    /// a line, fields separated by tabs and carried in Base64:
    /// "SHAKEHAND" -> "OK"; "LOGIN msg" -> "OK sesInfo token" or "ERR number text [sesInfo]" (a refused
    /// login still tells the client its error count and the like).
    /// </summary>
    public class DBAgent
    {
        private string m_host = "127.0.0.1";
        private int m_port = 7777;

        public int ErrNum { get; private set; }
        public string ErrDesc { get; private set; } = "";
        private string[] m_reply = new string[0];

        /// <summary>address is "host:port".</summary>
        public void Init(string address, ProxyInfo proxy, string s3 = "", bool b4 = false, object o5 = null)
        {
            int i = address.LastIndexOf(':');
            m_host = i < 0 ? address : address.Substring(0, i);
            if (i >= 0) m_port = int.Parse(address.Substring(i + 1));
        }

        public static string Encode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        public static string Decode(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s ?? ""));

        /// <summary>Sends one request and returns the reply's fields, decoded; null with ErrNum/ErrDesc set on failure.</summary>
        private string[] Request(string host, int port, string verb, params string[] args)
        {
            ErrNum = 0; ErrDesc = "";
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(host, port);
                    using (NetworkStream ns = client.GetStream())
                    using (var reader = new StreamReader(ns, Encoding.ASCII))
                    using (var writer = new StreamWriter(ns, Encoding.ASCII) { NewLine = "\n", AutoFlush = true })
                    {
                        writer.WriteLine(verb + (args.Length > 0 ? "\t" + string.Join("\t", Array.ConvertAll(args, Encode)) : ""));
                        string line = reader.ReadLine() ?? "";
                        string[] f = line.Split('\t');
                        for (int i = 1; i < f.Length; i++) f[i] = Decode(f[i]);
                        m_reply = f;
                        if (f[0] == "OK") return f;
                        ErrNum = f.Length > 1 && int.TryParse(f[1], out int n) ? n : -1;
                        ErrDesc = f.Length > 2 ? f[2] : line;
                        return null;
                    }
                }
            }
            catch (SocketException e)
            {
                ErrNum = e.ErrorCode == (int)SocketError.ConnectionRefused ? 10061 : e.ErrorCode;
                ErrDesc = e.Message;
                return null;
            }
            catch (IOException e)
            {
                ErrNum = -1;
                ErrDesc = e.Message;
                return null;
            }
        }

        public bool Shakehand() => Request(m_host, m_port, "SHAKEHAND") != null;

        /// <summary>Sends the login message; the server's session reply and token come back by reference.</summary>
        public bool Login(string server, int port, ProxyInfo proxy, string loginMsg, ref string sesInfo, ref string token)
        {
            m_reply = new string[0];
            string[] f = Request(server, port, "LOGIN", loginMsg);
            if (f == null)
            {
                if (m_reply.Length > 3) sesInfo = m_reply[3];
                return false;
            }
            sesInfo = f.Length > 1 ? f[1] : "";
            token = f.Length > 2 ? f[2] : "";
            return true;
        }

        /// <summary>Whether a database can be opened with these credentials.</summary>
        public bool CanConnect(DBMSTypes dbms, string server, int port, string db, string uid, string pwd, bool b7)
        {
            ErrNum = 0; ErrDesc = "";
            ServerIni ini = DBHelper.Settings;
            var dba = DBHelper.CreateDba(server, port, uid, pwd, ini.dbName, db);
            IESRecordset rs = dba.ExecQuery("select 1");
            dba.CloseConn();
            if (rs != null) return true;
            ErrNum = dba.errNumber;
            ErrDesc = dba.errDescription;
            return false;
        }
    }
}
