using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;

/// <summary>
/// An outside web API (ES_WebApi): its address and method, the request tables (body tables, and the
/// reserved "headers", "urlParam" and "pathParam" tables) and the response tables, each field placed
/// by its JSON path. The *_0 members hold the stored values, so a change can be seen before saving.
/// </summary>
public class ESWebApi : BOItem
{
    public int Id;
    public int Id_0;
    public string Name = "";
    public string Name_0 = "";
    public bool OtherCanDesign;
    public int ClassId;
    public string ClassFullName = "";
    public string RequestData = "";
    public string RequestData_0 = "";
    public string ResponseData = "";
    public string ResponseData_0 = "";
    public string ApiUrl = "";
    public bool IsDataSource;
    public bool IsDataSource_0;
    public string Method = "POST";
    public ESWebApiTab RequestHeaders;
    public ESWebApiTab RequestQueryParams;
    public ESWebApiTab PathParams;
    public ESWebApiTabs RequestTabs = new ESWebApiTabs();
    public ESWebApiTabs ResponseTabs = new ESWebApiTabs();

    private IEnumerable<ESWebApiTab> AllTabs() =>
        RequestTabs.Concat(new[] { RequestHeaders, RequestQueryParams, PathParams }.Where(t => t != null)).Concat(ResponseTabs);

    /// <summary>The field with id apiFId in any table; null when no table holds it.</summary>
    internal ESWebApiFld czq(int apiFId) =>
        AllTabs().SelectMany(t => t.Flds).FirstOrDefault(f => f.ApiFId == apiFId);

    /// <summary>True when the request or response sample changed since the load: the tables were built
    /// again from the new sample, so the stored definition is replaced rather than updated.</summary>
    internal bool czr() => ExistsInDB && (RequestData != RequestData_0 || ResponseData != ResponseData_0);

    /// <summary>After a load or a committed save: the stored values become the current ones.</summary>
    internal override void __n517a53d11601961337305597()
    {
        ExistsInDB = true;
        Id_0 = Id; Name_0 = Name; RequestData_0 = RequestData; ResponseData_0 = ResponseData; IsDataSource_0 = IsDataSource;
        foreach (ESWebApiTab t in AllTabs())
        {
            t.ApiTId_0 = t.ApiTId; t.TabName_0 = t.TabName;
            foreach (ESWebApiFld f in t.Flds) { f.ApiFId_0 = f.ApiFId; f.FldName_0 = f.FldName; }
        }
    }

    /// <summary>The export form read back by ESWebApiRepo.FromXml: a WebApi element with ReqTabs and ResTabs.</summary>
    internal XmlElement czw(XmlDocument doc)
    {
        XmlElement node = doc.CreateElement("WebApi");
        node.SetAttribute("Name", Name);
        node.SetAttribute("OtherCanDesign", OtherCanDesign ? "1" : "0");
        node.SetAttribute("RequestData", RequestData ?? "");
        node.SetAttribute("ResponseData", ResponseData ?? "");
        node.SetAttribute("ApiUrl", ApiUrl ?? "");
        node.SetAttribute("IsDataSource", IsDataSource ? "1" : "0");
        node.SetAttribute("Method", Method ?? "");
        node.SetAttribute("ClassFullName", ClassFullName ?? "");
        XmlElement req = doc.CreateElement("ReqTabs");
        foreach (ESWebApiTab t in AllTabs().Where(t => !ResponseTabs.Contains(t))) req.AppendChild(TabXml(doc, t));
        node.AppendChild(req);
        XmlElement res = doc.CreateElement("ResTabs");
        foreach (ESWebApiTab t in ResponseTabs) res.AppendChild(TabXml(doc, t));
        node.AppendChild(res);
        return node;
    }

    private static XmlElement TabXml(XmlDocument doc, ESWebApiTab t)
    {
        XmlElement e = doc.CreateElement("Tab");
        e.SetAttribute("TabName", t.TabName);
        e.SetAttribute("TabPath", t.TabPath);
        e.SetAttribute("TabType", ((int)t.TabType).ToString());
        e.SetAttribute("IsRequest", t.IsRequest ? "1" : "0");
        foreach (ESWebApiFld f in t.Flds)
        {
            XmlElement x = doc.CreateElement("Fld");
            x.SetAttribute("FldName", f.FldName); x.SetAttribute("FldPath", f.FldPath);
            x.SetAttribute("DefaultVal", f.DefaultVal); x.SetAttribute("IsShow", f.IsShow ? "1" : "0");
            x.SetAttribute("SuccCode", f.SuccCode); x.SetAttribute("DataType", f.DataType);
            x.SetAttribute("BaseType", ((int)f.BaseType).ToString()); x.SetAttribute("InnerType", f.InnerType);
            x.SetAttribute("L", f.L.ToString()); x.SetAttribute("D", f.D.ToString());
            x.SetAttribute("IgnoreQuotation", f.IgnoreQuotation ? "1" : "0");
            e.AppendChild(x);
        }
        return e;
    }

    /// <summary>
    /// Builds the request from the tables of ds (one per request table, named after it, a column per
    /// field id): url is ApiUrl with the "pathParam" values put in its {name} places and the
    /// "urlParam" values added as its query; body is the JSON the body tables fill at their fields'
    /// paths (a row per array element); "headers" gives the headers. A field without a value takes
    /// its default value.
    /// </summary>
    internal bool GreateRequestData(DataSet ds, ref string url, ref string body, ref Dictionary<string, string> headers)
    {
        try
        {
            JObject json = new JObject();
            string target = ApiUrl ?? "", query = "";
            if (headers == null) headers = new Dictionary<string, string>();
            foreach (DataTable dt in ds.Tables)
            {
                ESWebApiTab tab = new[] { RequestHeaders, RequestQueryParams, PathParams }.FirstOrDefault(t => t != null && t.TabName == dt.TableName)
                    ?? RequestTabs.FirstOrDefault(t => t.TabName == dt.TableName);
                if (tab == null) continue;
                bool isBody = RequestTabs.Contains(tab);
                for (int r = 0; r < Math.Max(dt.Rows.Count, tab.TabType == CESEnum_WebApiTabType.Simple ? 1 : 0); r++)
                {
                    foreach (ESWebApiFld f in tab.Flds)
                    {
                        string col = tab.GetFldJsonName(f.ApiFId);
                        object v = r < dt.Rows.Count && dt.Columns.Contains(col) && dt.Rows[r][col] != DBNull.Value ? dt.Rows[r][col] : null;
                        if (v == null || v.ToString() == "") v = f.DefaultVal;
                        string name = tab.GetFldJsonNameByPath(f.FldPath), text = Convert.ToString(v);
                        if (isBody) SetPath(json, f.FldPath.Replace("[0]", "[" + r + "]"), v);
                        else if (tab == RequestHeaders) headers[name] = text;
                        else if (tab == PathParams) target = target.Replace("{" + name + "}", Uri.EscapeDataString(text));
                        else query += (query.Length == 0 ? "" : "&") + Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(text);
                    }
                }
            }
            url = query.Length == 0 ? target : target + (target.Contains("?") ? "&" : "?") + query;
            body = json.ToString(Newtonsoft.Json.Formatting.None);
            return true;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }

    private static void SetPath(JObject root, string path, object v)
    {
        if (path.StartsWith("$.")) path = path.Substring(2);
        JToken cur = root;
        string[] parts = path.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            string p = parts[i];
            int idx = -1, b = p.IndexOf('[');
            if (b > 0) { idx = int.Parse(p.Substring(b + 1, p.IndexOf(']') - b - 1)); p = p.Substring(0, b); }
            bool last = i == parts.Length - 1;
            JObject o = (JObject)cur;
            if (idx < 0)
            {
                if (last) { o[p] = v == null ? JValue.CreateNull() : JToken.FromObject(v); return; }
                cur = o[p] ?? (o[p] = new JObject());
                continue;
            }
            JArray arr = (JArray)(o[p] ?? (o[p] = new JArray()));
            while (arr.Count <= idx) arr.Add(last ? (JToken)JValue.CreateNull() : new JObject());
            if (last) { arr[idx] = v == null ? JValue.CreateNull() : JToken.FromObject(v); return; }
            cur = arr[idx];
        }
    }

    /// <summary>
    /// Sends the request: to url (as GreateRequestData built it), or ApiUrl when url is empty, with
    /// this API's method and reqData as the body. resp gets the answer's body, desc the request as
    /// sent (and the error when it fails).
    /// </summary>
    public bool Call(string url, string reqData, Dictionary<string, string> headers, ref string resp, ref string desc)
    {
        string target = string.IsNullOrEmpty(url) ? ApiUrl : url;
        string body = reqData ?? "";
        string method = string.IsNullOrEmpty(Method) ? "POST" : Method.ToUpper();
        desc = method + " " + target + "\r\n" + string.Join("\r\n", (headers ?? new Dictionary<string, string>()).Select(h => h.Key + ": " + h.Value))
            + (method == "GET" ? "" : "\r\n\r\n" + body);
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(target);
            req.Method = method;
            req.Timeout = 30000;
            if (headers != null)
                foreach (var h in headers)
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) req.ContentType = h.Value; else req.Headers[h.Key] = h.Value;
            if (method != "GET")
            {
                if (string.IsNullOrEmpty(req.ContentType)) req.ContentType = "application/json; charset=utf-8";
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                resp = sr.ReadToEnd();
            return true;
        }
        catch (WebException e) when (e.Response != null)
        {
            using (StreamReader sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8)) resp = sr.ReadToEnd();
            desc += "\r\n" + e.Message;
            SetErr(e);
            return false;
        }
        catch (Exception e)
        {
            desc += "\r\n" + e.Message;
            SetErr(e);
            return false;
        }
    }
}
