// Stand-in for an SMS HTTP gateway: listens on http://127.0.0.1:port/, records every request
// (method, path and query, form or body; in Requests, and as a line of requests.log when a folder
// is given) and answers from what it received: the receiving number is read from the query or
// form fields mobile, mobiles, to or Phone, or from the "mobiles" of a Base64 JSON body; a number
// of digits is answered "success: sent to <number>", anything else "failed: invalid number".
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace MessageStandIns
{
    public sealed class SmsGatewayStandIn : IDisposable
    {
        public sealed class Request
        {
            public string Method = "";
            public string Url = "";
            public string Body = "";
            public string Mobile = "";
            public string Text = "";
        }

        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_folder;
        public readonly List<Request> Requests = new List<Request>();
        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port + "/";

        /// <summary>Starts listening on 127.0.0.1:port (0 picks a free port); folder, when given, receives requests.log.</summary>
        public SmsGatewayStandIn(int port = 0, string folder = null)
        {
            m_folder = folder;
            if (folder != null) Directory.CreateDirectory(folder);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (m_listener.IsListening)
                {
                    HttpListenerContext ctx = m_listener.GetContext();
                    try { Answer(ctx); }
                    catch (Exception e) { try { ctx.Response.StatusCode = 500; ctx.Response.Close(Encoding.UTF8.GetBytes(e.Message), false); } catch (Exception) { } }
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void Answer(HttpListenerContext ctx)
        {
            var req = new Request { Method = ctx.Request.HttpMethod, Url = ctx.Request.RawUrl };
            using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) req.Body = sr.ReadToEnd();
            NameValueCollection query = HttpUtility.ParseQueryString(ctx.Request.Url.Query);
            bool isForm = req.Body.TrimEnd('=').Contains("=");   // a Base64 body has '=' only as padding at its end
            NameValueCollection form = HttpUtility.ParseQueryString(isForm ? req.Body : "");
            req.Mobile = First(query, form, "mobile", "mobiles", "to", "Phone");
            req.Text = First(query, form, "content", "text", "msg", "Content");
            if (req.Mobile == "" && req.Body != "" && !isForm)
            {
                try
                {
                    string json = Encoding.UTF8.GetString(Convert.FromBase64String(req.Body));
                    req.Mobile = Field(json, "mobiles");
                    req.Text = Field(json, "content");
                }
                catch (FormatException) { }
            }
            lock (Requests) Requests.Add(req);
            if (m_folder != null)
                lock (Requests) File.AppendAllText(Path.Combine(m_folder, "requests.log"), DateTime.Now.ToString("s") + "\t" + req.Method + "\t" + req.Url + "\t" + req.Body + Environment.NewLine);
            string answer = Regex.IsMatch(req.Mobile, @"^\+?[0-9][0-9,]*$") ? "success: sent to " + req.Mobile : "failed: invalid number " + req.Mobile;
            byte[] data = Encoding.UTF8.GetBytes(answer);
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            ctx.Response.Close(data, false);
        }

        private static string First(NameValueCollection a, NameValueCollection b, params string[] names)
        {
            foreach (string n in names)
            {
                if (!string.IsNullOrEmpty(a[n])) return a[n];
                if (!string.IsNullOrEmpty(b[n])) return b[n];
            }
            return "";
        }

        private static string Field(string json, string name)
        {
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
        }

        public void Dispose() { try { m_listener.Stop(); m_listener.Close(); } catch (ObjectDisposedException) { } }
    }
}
