using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

/// <summary>Plain HTTP calls to outside services (the SMS platforms).</summary>
public static class ESHttpHelper
{
    /// <summary>
    /// Sends body (UTF-8) to url with the given method and headers, query appended to the URL
    /// when given, and returns the response text. An error status throws (WebException).
    /// </summary>
    public static string Call(string url, string query, string body, Dictionary<string, string> headers, string method = "POST")
    {
        if (!string.IsNullOrEmpty(query)) url += (url.Contains("?") ? "&" : "?") + query;
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = string.IsNullOrEmpty(method) ? "POST" : method.ToUpperInvariant();
        foreach (var h in headers ?? new Dictionary<string, string>())
        {
            if (h.Key.Equals("content-type", System.StringComparison.OrdinalIgnoreCase)) req.ContentType = h.Value;
            else req.Headers[h.Key] = h.Value;
        }
        if (req.Method != "GET" && body != null)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        }
        using (var rsp = (HttpWebResponse)req.GetResponse())
        using (var sr = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8))
            return sr.ReadToEnd();
    }
}
