using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using ExpressionServerStandIn;
using ObraVan;

namespace ClESRule
{
    /// <summary>
    /// Client of the rule expression server: verifies a rule expression (Verify), writes it as SQL
    /// with a spec of what it uses (GetSpec), and renames tables and fields inside expression
    /// texts (ChangeExpWithNewDtDfNames). The server is not part of this tree; Connect binds the
    /// client to the stand-in in stubs/ExpressionServer. Renaming is done here, on the text.
    /// </summary>
    public class CESExpresstion
    {
        private ExprServer m_server;
        private readonly List<string> m_dts = new List<string>();
        private IDBAccessor m_dba;
        private readonly Dictionary<string, int> m_ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public string ErrDescription { get; private set; } = "";
        /// <summary>1 when the form's data is in the database (its fields are read with the record), 0 when it comes with the request.</summary>
        public int FormDataIn { get; set; }
        /// <summary>Set when the current record's variables are read for a single record id.</summary>
        public bool ThiscaseVarOn1RcId { get; set; }

        // What the last verified expression uses, written by rules into their spec.
        public int reservedXVarCounter { get; private set; }
        public int reservedMinEvnId { get; private set; }
        public int reservedMaxEvnId { get; private set; }
        public int reserved_UniqueNameID { get; private set; }
        public bool reserved_WfUsed { get; private set; }
        public bool reserved_WaUsed { get; private set; }
        public bool reserved_NoUsed { get; private set; }
        public ESRuleDataType reserved_dtType { get; private set; }
        public string reserved_dtName { get; private set; } = "";
        public string reserved_fldName { get; private set; } = "";

        public string Server { get; private set; } = "";
        public int Port { get; private set; }
        public string Db { get; private set; } = "";

        /// <summary>Binds the client to the expression server for a session (the stand-in runs in process).</summary>
        public void Connect(string server, int port, object proxy, string db, string token, int dbmsType, bool isLocal, bool isWeb, string sesId)
        {
            Server = server ?? "";
            Port = port;
            Db = db ?? "";
            m_server = new ExprServer();
        }

        /// <summary>Lets GetSpec give the used tables and fields their ids (ES_DataTable, ES_v_DataField).</summary>
        internal void UseDba(IDBAccessor dba)
        {
            m_dba = dba;
            m_ids.Clear();
        }

        /// <summary>The data tables (comma list) expressions may use; empty allows any.</summary>
        public void SetDts(string dts)
        {
            m_dts.Clear();
            foreach (string s in (dts ?? "").Split(','))
                if (s.Trim() != "" && !m_dts.Contains(s.Trim(), StringComparer.OrdinalIgnoreCase)) m_dts.Add(s.Trim().Trim('[', ']'));
        }

        /// <summary>Adds the tables (comma list) of a CAX document type's data dictionary to those expressions may use.</summary>
        public void SetCAXDD(int docType, string dictionary)
        {
            // The dictionary as CaxFunc.GetCaxDD gives it (XML) names its classes in tab elements.
            if ((dictionary ?? "").TrimStart().StartsWith("<"))
            {
                var dd = new System.Xml.XmlDocument();
                dd.LoadXml(dictionary);
                dictionary = string.Join(",", dd.SelectNodes("//tab/@name").Cast<System.Xml.XmlNode>().Select(n => n.Value));
            }
            foreach (string s in (dictionary ?? "").Split(','))
                if (s.Trim() != "" && !m_dts.Contains(s.Trim(), StringComparer.OrdinalIgnoreCase)) m_dts.Add(s.Trim().Trim('[', ']'));
        }

        /// <summary>Renames the tables the expressions may use, after tables were renamed (old:new pairs).</summary>
        public void ReplaceDtOrDfNames(string tablePairs, string fieldPairs)
        {
            foreach (var p in Pairs(tablePairs))
                for (int i = 0; i < m_dts.Count; i++)
                    if (string.Equals(m_dts[i], p.Key, StringComparison.OrdinalIgnoreCase)) m_dts[i] = p.Value;
        }

        /// <summary>
        /// Checks expr and gives its parsed form in parsed. False, with ErrDescription set, when it
        /// cannot be parsed, uses a table it may not use or a field its table lacks, or does not yield type.
        /// </summary>
        public bool Verify(ESRuleDataType type, string expr, ref string parsed)
        {
            ErrDescription = "";
            Server_();
            // A field is checked on a table that ES_DataTable holds (others, such as a CAX dictionary's classes, are not).
            string p = m_server.Parse(expr, type.Value, m_dts, out string err, m_dba == null ? null : (Func<string, string, bool>)((t, f) =>
                Id("select DtId from ES_DataTable where DtName=?", t) == 0 || Id("select count(*) from ES_v_DataField where DtName=? and lower(FldName)=lower(?)", t, f) != 0));
            if (p == null)
            {
                ErrDescription = err;
                return false;
            }
            parsed = p;
            Describe(p);
            return true;
        }

        public bool GetSpec(string parsed, DBMSTypes dbms, ref string spec, ref string sql, ref string aggPart, bool split = false)
            => GetSpec(parsed, ESRuleSqlSyntaxType.SqlServer2000, ref spec, ref sql, ref aggPart, split);

        /// <summary>
        /// Writes a parsed expression as SQL. spec (XML) lists the data table fields (tag, with
        /// dtId and fldId when known), form fields (rtf) and parameters (params/p) it uses. With
        /// split a condition's and-ed parts go to sql (where) or aggPart (having); otherwise sql
        /// is the expression and aggPart repeats it when it aggregates.
        /// </summary>
        public bool GetSpec(string parsed, ESRuleSqlSyntaxType syntax, ref string spec, ref string sql, ref string aggPart, bool split = false)
        {
            ErrDescription = "";
            Server_();
            if (!m_server.Compile(parsed, split, out string s, out string q, out string a, out string err))
            {
                ErrDescription = err;
                return false;
            }
            if (m_dba != null)
            {
                var doc = new XmlDocument();
                doc.LoadXml(s);
                foreach (XmlElement t in doc.DocumentElement.SelectNodes("tag"))
                {
                    int dtId = Id("select DtId from ES_DataTable where DtName=?", t.GetAttribute("dtName"));
                    int fldId = Id("select FldId from ES_v_DataField where DtName=? and FldName=?", t.GetAttribute("dtName"), t.GetAttribute("fldName"));
                    if (dtId != 0) t.SetAttribute("dtId", dtId.ToString());
                    if (fldId != 0) t.SetAttribute("fldId", fldId.ToString());
                }
                s = doc.DocumentElement.OuterXml;
            }
            spec = s;
            sql = q;
            aggPart = a;
            return true;
        }

        /// <summary>
        /// expr with tables and fields renamed. tablePairs: "old:new,..."; fieldPairs:
        /// "table.old:new,..." (or "table.old:table.new"), matched against the table names after the
        /// table renames. Text inside string literals is left alone; a bracketed name stays bracketed.
        /// </summary>
        public string ChangeExpWithNewDtDfNames(string tablePairs, string fieldPairs, string expr)
        {
            if (string.IsNullOrEmpty(expr) || (string.IsNullOrEmpty(tablePairs) && string.IsNullOrEmpty(fieldPairs)))
                return expr;
            var tables = Pairs(tablePairs).ToList();
            var fields = Pairs(fieldPairs).Select(p => new KeyValuePair<string, string>(p.Key, p.Value.Contains('.') ? p.Value.Substring(p.Value.LastIndexOf('.') + 1) : p.Value)).ToList();
            var b = new StringBuilder();
            int i = 0;
            while (i < expr.Length)
            {
                char c = expr[i];
                if (c == '\'' || c == '"')
                {
                    int e = i + 1;
                    while (e < expr.Length && !(expr[e] == c && (e + 1 >= expr.Length || expr[e + 1] != c))) e += expr[e] == c ? 2 : 1;
                    b.Append(expr, i, Math.Min(e + 1, expr.Length) - i);
                    i = e + 1;
                    continue;
                }
                if (c == '{' || (c == '<' && i + 1 < expr.Length && char.IsLetter(expr[i + 1])) || c == '@')
                {
                    // Variables, form field tokens and input variables keep their text.
                    char close = c == '{' ? '}' : c == '<' ? '>' : ' ';
                    int e = c == '@' ? i : expr.IndexOf(close, i);
                    if (c == '@') while (e < expr.Length && (char.IsLetterOrDigit(expr[e]) || expr[e] == '@' || expr[e] == '.' || expr[e] == '_')) e++;
                    else e = e < 0 ? expr.Length : e + 1;
                    b.Append(expr, i, e - i);
                    i = e;
                    continue;
                }
                if (c == '[' || char.IsLetter(c) || c == '_' || c > 127)
                {
                    // A dotted name: [a].[b] or a.b (or a longer chain).
                    var parts = new List<KeyValuePair<string, bool>>();
                    int j = i;
                    while (true)
                    {
                        string name; bool br = false;
                        if (j < expr.Length && expr[j] == '[')
                        {
                            int e = expr.IndexOf(']', j);
                            if (e < 0) e = expr.Length - 1;
                            name = expr.Substring(j + 1, e - j - 1); br = true; j = e + 1;
                        }
                        else
                        {
                            int s = j;
                            while (j < expr.Length && (char.IsLetterOrDigit(expr[j]) || expr[j] == '_' || expr[j] > 127)) j++;
                            name = expr.Substring(s, j - s);
                        }
                        parts.Add(new KeyValuePair<string, bool>(name, br));
                        if (j + 1 < expr.Length && expr[j] == '.' && (expr[j + 1] == '[' || char.IsLetter(expr[j + 1]) || expr[j + 1] == '_' || expr[j + 1] > 127)) { j++; continue; }
                        break;
                    }
                    if (parts.Count >= 2)
                    {
                        int t = parts.Count - 2;
                        string table = parts[t].Key, field = parts[t + 1].Key;
                        foreach (var p in tables) if (string.Equals(p.Key, table, StringComparison.OrdinalIgnoreCase)) { table = p.Value; break; }
                        foreach (var p in fields) if (string.Equals(p.Key, table + "." + field, StringComparison.OrdinalIgnoreCase)) { field = p.Value; break; }
                        parts[t] = new KeyValuePair<string, bool>(table, parts[t].Value);
                        parts[t + 1] = new KeyValuePair<string, bool>(field, parts[t + 1].Value);
                    }
                    b.Append(string.Join(".", parts.Select(p => p.Value ? "[" + p.Key + "]" : p.Key)));
                    i = j;
                    continue;
                }
                b.Append(c);
                i++;
            }
            return b.ToString();
        }

        private static IEnumerable<KeyValuePair<string, string>> Pairs(string list)
        {
            foreach (string item in (list ?? "").Split(','))
            {
                int p = item.IndexOf(':');
                if (p > 0) yield return new KeyValuePair<string, string>(item.Substring(0, p).Trim(), item.Substring(p + 1).Trim());
            }
        }

        private void Server_()
        {
            if (m_server == null) m_server = new ExprServer();
        }

        /// <summary>Records what the parsed expression uses (the reserved* members).</summary>
        private void Describe(string parsed)
        {
            var doc = new XmlDocument();
            doc.LoadXml(parsed);
            XmlElement root = doc.DocumentElement;
            var flds = root.SelectNodes("//n[@k='fld']").Cast<XmlElement>().Select(f => f.GetAttribute("t") + "." + f.GetAttribute("f")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var vars = root.SelectNodes("//n[@k='var' or @k='rtf']").Cast<XmlElement>().Select(v => v.GetAttribute("name")).Distinct().ToList();
            var rtfs = root.SelectNodes("//n[@k='rtf']").Cast<XmlElement>().Select(v => int.Parse(v.GetAttribute("rtf"))).ToList();
            reservedXVarCounter = vars.Count;
            reservedMinEvnId = rtfs.Count == 0 ? 0 : rtfs.Min();
            reservedMaxEvnId = rtfs.Count == 0 ? 0 : rtfs.Max();
            reserved_UniqueNameID = flds.Count;
            reserved_WfUsed = vars.Contains("{vTask}");
            reserved_WaUsed = vars.Contains("WebApi.Body");
            reserved_NoUsed = flds.Count == 0;
            reserved_dtType = (ESRuleDataType)int.Parse(root.GetAttribute("rt"));
            XmlElement single = root.FirstChild as XmlElement;
            bool isField = single != null && single.GetAttribute("k") == "fld";
            reserved_dtName = isField ? single.GetAttribute("t") : "";
            reserved_fldName = isField ? single.GetAttribute("f") : "";
        }

        private int Id(string sql, params string[] args)
        {
            string key = sql + "|" + string.Join("|", args);
            if (m_ids.TryGetValue(key, out int id)) return id;
            var p = new cESParams();
            for (int i = 0; i < args.Length; i++) DBHelper.SetCol(ref p, "p" + i, args[i], ESDataTypes.String);
            using (IESRecordset rs = m_dba.ExecQuery(sql, p))
                id = rs != null && !rs.eof ? rs.get_fieldsInt(0) : 0;
            m_ids[key] = id;
            return id;
        }
    }
}
