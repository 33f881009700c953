// Stand-in for the outside web APIs and web services the code calls (ES_WebApi.ApiUrl, the
// interfaces of Server_WebSvcMgr's settings file): listens on http://127.0.0.1:port/, records every
// request (method, path and query, headers, body) in Requests and answers from what it received: a
// JSON object {"code":0,"method":..,"path":..,"query":{..},"headers":{..},"body":<the body, parsed
// when it is JSON>}. A path containing "/fail" is answered with status 500 and "code":500.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WebApiStandIn
{
    public sealed class WebApiStandIn : IDisposable
    {
        public sealed class Request
        {
            public string Method = "", Url = "", Body = "";
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private readonly HttpListener m_listener = new HttpListener();
        public readonly List<Request> Requests = new List<Request>();
        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port + "/";

        /// <summary>Starts listening on 127.0.0.1:port (0 picks a free port).</summary>
        public WebApiStandIn(int port = 0)
        {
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
            foreach (string h in ctx.Request.Headers.AllKeys) req.Headers[h] = ctx.Request.Headers[h];
            lock (Requests) Requests.Add(req);
            bool fail = ctx.Request.Url.AbsolutePath.Contains("/fail");
            var query = new JObject();
            foreach (string pair in ctx.Request.Url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            var headers = new JObject();
            foreach (var h in req.Headers) headers[h.Key] = h.Value;
            JToken body;
            try { body = req.Body.Trim().StartsWith("{") || req.Body.Trim().StartsWith("[") ? JToken.Parse(req.Body) : req.Body; }
            catch (Exception) { body = req.Body; }
            var answer = new JObject { ["code"] = fail ? 500 : 0, ["method"] = req.Method, ["path"] = ctx.Request.Url.AbsolutePath,
                ["query"] = query, ["headers"] = headers, ["body"] = body };
            if (fail) ctx.Response.StatusCode = 500;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.Close(Encoding.UTF8.GetBytes(answer.ToString(Newtonsoft.Json.Formatting.None)), false);
        }

        public void Dispose() { try { m_listener.Stop(); m_listener.Close(); } catch (ObjectDisposedException) { } }
    }
}
