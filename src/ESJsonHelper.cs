using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

/// <summary>
/// Reads values out of an API's JSON answer by the JSON paths of its fields. In a path, "[0]" marks
/// an array whose every element is meant (as the API definition's sample paths are written).
/// </summary>
public static class ESJsonHelper
{
    private static string Text(JToken t) => t == null || t.Type == JTokenType.Null ? "" : t.Type == JTokenType.String ? (string)t : t.ToString(Newtonsoft.Json.Formatting.None);

    /// <summary>The value at path as text; "" when the answer holds none.</summary>
    public static string JsonSelectToken_1_String(string json, string path)
    {
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(path)) return "";
        return Text(JToken.Parse(json).SelectToken(path));
    }

    /// <summary>
    /// Every value at path, one per element of its arrays (null for an element without it), as text.
    /// prns gets, for each value, the row number (1-based, in the order of all its rows) of the
    /// enclosing array element one level up, or 1 when the path has only one array.
    /// </summary>
    public static List<object> JsonSelectToken_n_String(string json, string path, ref List<int> prns)
    {
        var ret = new List<object>();
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(path)) return ret;
        JToken root = JToken.Parse(json);
        string all = path.Replace("[0]", "[*]");
        int last = all.LastIndexOf("[*]");
        // The elements of the innermost array; the rest of the path is read in each of them.
        List<JToken> values = root.SelectTokens(last < 0 ? all : all.Substring(0, last + 3)).ToList();
        string rest = last < 0 ? "" : all.Substring(last + 3).TrimStart('.');
        ret.AddRange(values.Select(v => rest == "" ? Text(v) : v.SelectToken(rest) is JToken t ? Text(t) : null));
        if (prns == null) return ret;
        prns.Clear();
        int parentEnd = last > 0 ? all.LastIndexOf("[*]", last - 1) : -1;
        List<JToken> parents = parentEnd >= 0 ? root.SelectTokens(all.Substring(0, parentEnd + 3)).ToList() : new List<JToken>();
        foreach (JToken v in values)
        {
            int i = -1;
            for (JToken a = v; a != null && i < 0; a = a.Parent) i = parents.FindIndex(p => ReferenceEquals(p, a));
            prns.Add(i + 1 > 0 ? i + 1 : 1);
        }
        return ret;
    }
}
