// Stand-in for the Tencent-style cloud API (OCR and the other services ESTencentApiBase posts to):
// an HTTPS listener on 127.0.0.1:port with a self-signed certificate that it makes with Debian's
// openssl in its folder (Certificate; callers trust it as they would the cloud's). It records every
// request (in Requests) and answers from what it received, in the cloud's JSON form
// {"Response": {..., "RequestId": ...}}: a request whose TC3-HMAC-SHA256 signature does not match the
// secret key known for its SecretId gets the error AuthFailure.SignatureFailure (an unknown SecretId
// AuthFailure.SecretIdNotFound, a timestamp more than 5 minutes off AuthFailure.SignatureExpire); an
// OCR action (X-TC-Action ending in "OCR") hands the image of its ImageBase64 to Debian's tesseract
// and answers its lines as TextDetections; any other action gets the error InvalidAction.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TencentCloudStandIn
{
    public sealed class TencentCloudStandIn : IDisposable
    {
        public sealed class Request
        {
            public string Action = "";
            public string Host = "";
            public string Region = "";
            public string Authorization = "";
            public string Body = "";
            public string Answer = "";
        }

        private readonly TcpListener m_listener;
        private readonly Dictionary<string, string> m_keys;
        private readonly string m_folder;
        private volatile bool m_stop;
        public readonly List<Request> Requests = new List<Request>();
        public X509Certificate2 Certificate { get; }
        public int Port { get; }
        /// <summary>The host to post to ("127.0.0.1:port").</summary>
        public string Host => "127.0.0.1:" + Port;

        /// <summary>keys: the secret key of each SecretId; folder: where the certificate and the images handed to OCR go; port: 0 picks a free one.</summary>
        public TencentCloudStandIn(Dictionary<string, string> keys, string folder, int port = 0)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_keys = keys;
            m_folder = Directory.CreateDirectory(folder).FullName;
            Certificate = MakeCertificate(m_folder);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private static X509Certificate2 MakeCertificate(string folder)
        {
            string pfx = Path.Combine(folder, "standin.pfx");
            if (!File.Exists(pfx))
            {
                string key = Path.Combine(folder, "standin.key"), pem = Path.Combine(folder, "standin.pem");
                Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 -keyout \"{key}\" -out \"{pem}\"");
                // Mono reads PKCS#12 files only in the older (SHA1/3DES) form.
                Run("openssl", $"pkcs12 -export -out \"{pfx}\" -inkey \"{key}\" -in \"{pem}\" -passout pass:standin -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            }
            return new X509Certificate2(pfx, "standin");
        }

        private static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " failed: " + err);
                return output;
            }
        }

        private void Serve()
        {
            while (!m_stop)
            {
                TcpClient client;
                try { client = m_listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(client));
            }
        }

        private void Handle(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while ((line = ReadLine(ssl)) != "")
                    {
                        int i = line.IndexOf(':');
                        if (i > 0) headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }
                    if (headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        Write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
                    // The body is read only by Content-Length: a chunked request, which carries
                    // none, is taken here as empty, whereas an HTTP/1.1 server decodes chunked
                    // bodies.
                    int len = headers.TryGetValue("Content-Length", out string cl) ? int.Parse(cl) : 0;
                    var body = new byte[len];
                    for (int read = 0; read < len;) read += ssl.Read(body, read, len - read);
                    var req = new Request
                    {
                        Action = Header(headers, "X-TC-Action"), Host = Header(headers, "Host"), Region = Header(headers, "X-TC-Region"),
                        Authorization = Header(headers, "Authorization"), Body = Encoding.UTF8.GetString(body)
                    };
                    req.Answer = Answer(req, headers).ToString(Formatting.None);
                    lock (Requests) Requests.Add(req);
                    byte[] answer = Encoding.UTF8.GetBytes(req.Answer);
                    Write(ssl, "HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(answer, 0, answer.Length);
                    ssl.Flush();
                }
            }
            catch (Exception) { }
        }

        private static string Header(Dictionary<string, string> h, string name) => h.TryGetValue(name, out string v) ? v : "";

        private static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n') if (b != '\r') sb.Append((char)b);
            return sb.ToString();
        }

        private static void Write(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        private JObject Answer(Request req, Dictionary<string, string> headers)
        {
            var response = new JObject();
            string error = CheckSignature(req, headers);
            if (error != null)
                response["Error"] = new JObject { ["Code"] = error, ["Message"] = error };
            else if (req.Action.EndsWith("OCR", StringComparison.Ordinal))
                Ocr(req, response);
            else
                response["Error"] = new JObject { ["Code"] = "InvalidAction", ["Message"] = "InvalidAction " + req.Action };
            response["RequestId"] = Guid.NewGuid().ToString();
            return new JObject { ["Response"] = response };
        }

        /// <summary>Null when the Authorization header signs this request with the key of its SecretId, else the error code.</summary>
        private string CheckSignature(Request req, Dictionary<string, string> headers)
        {
            // TC3-HMAC-SHA256 Credential=<id>/<date>/<service>/tc3_request, SignedHeaders=content-type;host, Signature=<hex>
            var parts = req.Authorization.Split(new[] { ' ' }, 2);
            if (parts.Length < 2 || parts[0] != "TC3-HMAC-SHA256") return "AuthFailure.InvalidAuthorization";
            var fields = parts[1].Split(',').Select(p => p.Trim().Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            if (!fields.TryGetValue("Credential", out string credential) || !fields.TryGetValue("Signature", out string signature))
                return "AuthFailure.InvalidAuthorization";
            var scope = credential.Split('/');
            if (scope.Length != 4) return "AuthFailure.InvalidAuthorization";
            if (!m_keys.TryGetValue(scope[0], out string secretKey)) return "AuthFailure.SecretIdNotFound";
            // The service signs with the UTC date of the request's timestamp, so a credential of another date does not verify.
            long.TryParse(Header(headers, "X-TC-Timestamp"), out long timestamp);
            // As the cloud, a timestamp more than 5 minutes from the present has expired.
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > 300) return "AuthFailure.SignatureExpire";
            if (scope[1] != DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime.ToString("yyyy-MM-dd")) return "AuthFailure.SignatureFailure";
            string signedHeaders = fields.TryGetValue("SignedHeaders", out string sh) ? sh : "";
            string canonicalHeaders = string.Concat(signedHeaders.Split(';').Select(h => h + ":" + Header(headers, h).ToLowerInvariant() + "\n"));
            // The canonical request is always built for POST to / with no query string, so a GET
            // request signed with its method and query gets AuthFailure.SignatureFailure here,
            // although the cloud also accepts GET.
            string canonicalRequest = "POST\n/\n\n" + canonicalHeaders + "\n" + signedHeaders + "\n" + Sha256Hex(req.Body);
            string credentialScope = scope[1] + "/" + scope[2] + "/" + scope[3];
            string stringToSign = "TC3-HMAC-SHA256\n" + Header(headers, "X-TC-Timestamp") + "\n" + credentialScope + "\n" + Sha256Hex(canonicalRequest);
            byte[] key = Hmac(Encoding.UTF8.GetBytes("TC3" + secretKey), scope[1]);
            key = Hmac(Hmac(key, scope[2]), "tc3_request");
            string expected = BitConverter.ToString(Hmac(key, stringToSign)).Replace("-", "").ToLowerInvariant();
            return expected == signature ? null : "AuthFailure.SignatureFailure";
        }

        private void Ocr(Request req, JObject response)
        {
            string image = null;
            try { image = (string)JObject.Parse(req.Body)["ImageBase64"]; }
            catch (JsonException) { }
            if (string.IsNullOrEmpty(image))
            {
                response["Error"] = new JObject { ["Code"] = "InvalidParameter", ["Message"] = "ImageBase64 missing" };
                return;
            }
            string file = Path.Combine(m_folder, Guid.NewGuid().ToString("N") + ".img");
            try
            {
                File.WriteAllBytes(file, Convert.FromBase64String(image));
                string text = Run("tesseract", "\"" + file + "\" stdout");
                var detections = new JArray();
                foreach (string l in text.Split('\n').Select(l => l.Trim()).Where(l => l != ""))
                    detections.Add(new JObject { ["DetectedText"] = l });
                response["TextDetections"] = detections;
                response["Language"] = "eng";
            }
            catch (Exception e) when (e is FormatException || e is InvalidOperationException)
            {
                response["Error"] = new JObject { ["Code"] = "FailedOperation.ImageDecodeFailed", ["Message"] = e.Message };
            }
            finally { File.Delete(file); }
        }

        private static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        private static byte[] Hmac(byte[] key, string msg)
        {
            using (var h = new HMACSHA256(key)) return h.ComputeHash(Encoding.UTF8.GetBytes(msg));
        }

        public void Dispose()
        {
            m_stop = true;
            m_listener.Stop();
        }
    }
}
