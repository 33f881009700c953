// Stand-in for an SMTP server: listens on 127.0.0.1, takes EHLO/HELO, AUTH LOGIN/PLAIN (any
// credentials), MAIL, RCPT, DATA, RSET, NOOP, QUIT, and stores every mail it receives (in Mails,
// and as a .eml file when a folder is given). A recipient whose address starts with "reject" is
// refused with 550, so senders can be tried on a refused address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MessageStandIns
{
    public sealed class SmtpStandIn : IDisposable
    {
        public sealed class Mail
        {
            public string From = "";
            public List<string> To = new List<string>();
            public string Data = "";
            public string User = "";
        }

        private readonly TcpListener m_listener;
        private readonly string m_folder;
        public readonly List<Mail> Mails = new List<Mail>();
        public int Port { get; }

        /// <summary>Starts listening on 127.0.0.1:port (0 picks a free port); folder, when given, receives each mail as a file.</summary>
        public SmtpStandIn(int port = 0, string folder = null)
        {
            m_folder = folder;
            if (folder != null) Directory.CreateDirectory(folder);
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient c = m_listener.AcceptTcpClient();
                    new Thread(() => Session(c)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Session(TcpClient client)
        {
            using (client)
            using (NetworkStream ns = client.GetStream())
            using (var r = new StreamReader(ns, Encoding.UTF8))
            using (var w = new StreamWriter(ns, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
            {
                try
                {
                    w.WriteLine("220 localhost SMTP stand-in");
                    var mail = new Mail();
                    string user = "";
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // Commands are matched on their first four characters only, and no order
                        // is enforced. RCPT or DATA before MAIL is therefore accepted, where a
                        // real SMTP server answers 503.
                        string cmd = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                        if (cmd == "EHLO") { w.WriteLine("250-localhost"); w.WriteLine("250-AUTH LOGIN PLAIN"); w.WriteLine("250 8BITMIME"); }
                        else if (cmd == "HELO" || cmd == "NOOP") w.WriteLine("250 OK");
                        else if (cmd == "AUTH")
                        {
                            // AUTH PLAIN is answered 235 at once, without reading or checking any
                            // credentials and without setting a user. A real SMTP server checks
                            // the credentials and answers 535 when they are wrong.
                            if (line.ToUpperInvariant().Contains("PLAIN")) w.WriteLine("235 Authenticated");
                            else
                            {
                                w.WriteLine("334 VXNlcm5hbWU6");
                                user = Encoding.UTF8.GetString(Convert.FromBase64String(r.ReadLine() ?? ""));
                                w.WriteLine("334 UGFzc3dvcmQ6");
                                // The password line is read and thrown away, so any username and
                                // password pass AUTH LOGIN, where a real server would check them.
                                r.ReadLine();
                                w.WriteLine("235 Authenticated");
                            }
                        }
                        else if (cmd == "MAIL") { mail = new Mail { From = Address(line), User = user }; w.WriteLine("250 OK"); }
                        else if (cmd == "RCPT")
                        {
                            string to = Address(line);
                            if (to.StartsWith("reject", StringComparison.OrdinalIgnoreCase)) w.WriteLine("550 Mailbox unavailable: " + to);
                            else { mail.To.Add(to); w.WriteLine("250 OK"); }
                        }
                        else if (cmd == "DATA")
                        {
                            if (mail.To.Count == 0) { w.WriteLine("554 No valid recipients"); continue; }
                            w.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            var data = new StringBuilder();
                            while ((line = r.ReadLine()) != null && line != ".") data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            mail.Data = data.ToString();
                            Store(mail);
                            mail = new Mail { User = user };
                            w.WriteLine("250 OK queued");
                        }
                        else if (cmd == "RSET") { mail = new Mail { User = user }; w.WriteLine("250 OK"); }
                        else if (cmd == "QUIT") { w.WriteLine("221 Bye"); break; }
                        else w.WriteLine("502 Command not implemented");
                    }
                }
                catch (IOException) { }
            }
        }

        private static string Address(string line)
        {
            int a = line.IndexOf('<'), b = line.IndexOf('>');
            return a >= 0 && b > a ? line.Substring(a + 1, b - a - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        private void Store(Mail mail)
        {
            lock (Mails) Mails.Add(mail);
            if (m_folder != null)
                File.WriteAllText(Path.Combine(m_folder, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".eml"),
                    "X-Sender: " + mail.From + "\r\nX-Receivers: " + string.Join(",", mail.To) + "\r\n" + mail.Data);
        }

        public void Dispose() => m_listener.Stop();
    }
}
