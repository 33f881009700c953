// Stand-in for the rule expression server (the service the rule engine's ClESRule.CESExpresstion
// client connects to; it is not part of this tree). It parses a rule expression, checks it
// against the tables the rule may use and the type it must yield, and writes it as T-SQL with a
// spec of what it uses (data table fields, form fields, parameters). In process, no network.
//
// The language: T.F or [T].[F] (a field of data table T; a leading qualifier, as in X.T.F, is
// dropped), <T3.F17> (field 17 of table 3 of the current form), {vUserName} and the other {...}
// system variables, <rcid>, <AppId>, @@input.Name (an input variable), WebApi.Body, 'text' and
// "text", numbers, null, true, false, + - * / %, = == <> != < > <= >=, like, not like, is [not]
// null, [not] in (...), and/or/not (&& || !), parentheses and functions f(a, b) (written to SQL
// as they are; sum, count, avg, min and max are aggregates).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace ExpressionServerStandIn
{
    public sealed class ExprServer
    {
        // Data types: 0 any, 1 text, 2 number, 3 date, 4 long text, 8 condition (as in ClESRule.ESRuleDataType).
        public const int Any = 0, Text = 1, Num = 2, Date = 3, Logic = 8;
        // Parameter kinds, as the rule agent reads them (Enum_ParamType).
        const int PRcId = 1, PTask = 2, PToday = 3, PNow = 4, PUser = 5, PInput = 6, PRtf = 7, PUserId = 8, PAppId = 9, PBody = 10;
        static readonly HashSet<string> Aggregates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "sum", "count", "avg", "min", "max" };
        // Variables of the record itself, read from its ES_RepCase row (alias t_sysVar_Case).
        static readonly Dictionary<string, string> CaseVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["{vRepTime}"] = "FillDate", ["{vRepLTime}"] = "LstFillDate", ["{vRepDate}"] = "cast(t_sysVar_Case.FillDate as date)",
            ["{vRepLDate}"] = "cast(t_sysVar_Case.LstFillDate as date)", ["{vRepState}"] = "State", ["{vRepLockState}"] = "LockState",
        };
        public const string CaseAlias = "t_sysVar_Case";

        enum K { Word, Str, Num, Op, Var, End }
        sealed class Tok { public K Kind; public string S; public int Pos; }

        List<Tok> m_toks; int m_i; XmlDocument m_doc;

        /// <summary>
        /// Parses expr into its tree (an XML string). tables, when not empty, are the data tables
        /// the expression may use. expected is the type it must yield. hasField, when given, tells
        /// whether a data table has a field (its system columns, ExcelServer*, it always has). Null
        /// with error set when it cannot be parsed or does not fit.
        /// </summary>
        public string Parse(string expr, int expected, ICollection<string> tables, out string error, Func<string, string, bool> hasField = null)
        {
            error = "";
            try
            {
                m_doc = new XmlDocument();
                m_toks = Lex(expr ?? "");
                m_i = 0;
                XmlElement root = m_doc.CreateElement("exp");
                m_doc.AppendChild(root);
                if (m_toks.Count == 1) { error = "expr_empty"; return null; }
                XmlElement e = Or();
                if (Peek.Kind != K.End) throw new FormatException("syntax_error " + Peek.S);
                foreach (XmlElement f in e.SelectNodes("descendant-or-self::n[@k='fld']"))
                    if (tables != null && tables.Count > 0 && !tables.Contains(f.GetAttribute("t"), StringComparer.OrdinalIgnoreCase))
                        throw new FormatException("unknown_table " + f.GetAttribute("t"));
                    else if (hasField != null && !f.GetAttribute("f").StartsWith("ExcelServer", StringComparison.OrdinalIgnoreCase) && !hasField(f.GetAttribute("t"), f.GetAttribute("f")))
                        throw new FormatException("unknown_field " + f.GetAttribute("t") + "." + f.GetAttribute("f"));
                int rt = TypeOf(e);
                if (expected == Logic && rt != Logic && rt != Any) { error = "not_a_condition " + expr; return null; }
                if (expected != Logic && expected != Any && rt == Logic) { error = "condition_not_value " + expr; return null; }
                root.SetAttribute("t", expected.ToString());
                root.SetAttribute("rt", rt.ToString());
                root.AppendChild(e);
                return root.OuterXml;
            }
            catch (FormatException ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Writes a parsed expression as SQL. spec lists what it uses: tag (data table field),
        /// rtf (form field) and, under params, p (parameter) elements; agg="1" when it aggregates,
        /// case="1" when it reads the record's case row. With split, a condition's and-ed parts
        /// are divided: sql gets those without aggregates (for where), aggPart those with (for
        /// having); otherwise sql is the whole expression and aggPart repeats it when it
        /// aggregates.
        /// </summary>
        public bool Compile(string parsed, bool split, out string spec, out string sql, out string aggPart, out string error)
        {
            spec = sql = aggPart = error = "";
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(parsed);
                XmlElement root = doc.DocumentElement;
                XmlElement e = (XmlElement)root.FirstChild;
                int expected = int.Parse(root.GetAttribute("t")), rt = int.Parse(root.GetAttribute("rt"));
                var sdoc = new XmlDocument();
                XmlElement s = sdoc.CreateElement("spec");
                sdoc.AppendChild(s);
                XmlElement ps = sdoc.CreateElement("params");
                bool agg = e.SelectSingleNode("descendant-or-self::n[@k='fn' and @agg='1']") != null;
                s.SetAttribute("agg", agg ? "1" : "0");
                s.SetAttribute("case", e.SelectSingleNode("descendant-or-self::n[@k='case']") != null ? "1" : "0");
                foreach (XmlElement f in e.SelectNodes("descendant-or-self::n[@k='fld']"))
                    Unique(s, "tag", "dtName", f.GetAttribute("t"), "fldName", f.GetAttribute("f"));
                foreach (XmlElement f in e.SelectNodes("descendant-or-self::n[@k='rtf']"))
                    Unique(s, "rtf", "rttId", f.GetAttribute("rtt"), "rtfId", f.GetAttribute("rtf"));
                foreach (XmlElement v in e.SelectNodes("descendant-or-self::n[@k='var' or @k='rtf']"))
                {
                    if (ps.SelectSingleNode("p[@paramname='" + v.GetAttribute("name").Replace("'", "") + "']") != null) continue;
                    XmlElement p = sdoc.CreateElement("p");
                    p.SetAttribute("paramsymbol", v.GetAttribute("ps"));
                    p.SetAttribute("basetype", ExpType(int.Parse(v.GetAttribute("dt"))).ToString());
                    p.SetAttribute("paramname", v.GetAttribute("name"));
                    p.SetAttribute("desc", v.GetAttribute("desc"));
                    ps.AppendChild(p);
                }
                if (ps.HasChildNodes) s.AppendChild(ps);
                if (split && rt == Logic)
                {
                    var where = new List<string>(); var having = new List<string>();
                    foreach (XmlElement c in Conjuncts(e))
                        (c.SelectSingleNode("descendant-or-self::n[@k='fn' and @agg='1']") != null ? having : where).Add(Sql(c, true));
                    sql = string.Join(" and ", where);
                    aggPart = string.Join(" and ", having);
                }
                else
                {
                    sql = Sql(e, expected == Logic || (expected == Any && rt == Logic));
                    if (expected != Logic && rt == Logic) sql = "case when " + sql + " then 1 else 0 end";
                    aggPart = agg ? sql : "";
                }
                s.SetAttribute("sql", sql);
                spec = s.OuterXml;
                return true;
            }
            catch (Exception ex)
            {
                error = "spec_error " + ex.Message;
                return false;
            }
        }

        static void Unique(XmlElement s, string name, string a1, string v1, string a2, string v2)
        {
            foreach (XmlElement x in s.SelectNodes(name))
                if (x.GetAttribute(a1) == v1 && x.GetAttribute(a2) == v2) return;
            XmlElement t = s.OwnerDocument.CreateElement(name);
            t.SetAttribute(a1, v1);
            t.SetAttribute(a2, v2);
            s.AppendChild(t);
        }

        static IEnumerable<XmlElement> Conjuncts(XmlElement e)
        {
            if (e.GetAttribute("k") == "op" && e.GetAttribute("o") == "and")
                return e.ChildNodes.Cast<XmlElement>().SelectMany(Conjuncts);
            if (e.GetAttribute("k") == "grp" && ((XmlElement)e.FirstChild).GetAttribute("o") == "and")
                return Conjuncts((XmlElement)e.FirstChild);
            return new[] { e };
        }

        // Enum_ExpDataType of a data type: none 0, number 1, string 2, date 3, logic 4.
        static int ExpType(int t) => t == Num ? 1 : t == Text || t == 4 ? 2 : t == Date ? 3 : t == Logic ? 4 : 0;

        #region lexer
        static List<Tok> Lex(string s)
        {
            var r = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                int st = i;
                if (c == '\'' || c == '"')
                {
                    var b = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) throw new FormatException("unclosed_string");
                        if (s[i] == c) { if (i + 1 < s.Length && s[i + 1] == c) { b.Append(c); i += 2; continue; } i++; break; }
                        b.Append(s[i++]);
                    }
                    r.Add(new Tok { Kind = K.Str, S = b.ToString(), Pos = st });
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    r.Add(new Tok { Kind = K.Num, S = s.Substring(st, i - st), Pos = st });
                }
                else if (c == '[')
                {
                    int e = s.IndexOf(']', i);
                    if (e < 0) throw new FormatException("unclosed_bracket");
                    r.Add(new Tok { Kind = K.Word, S = s.Substring(i + 1, e - i - 1), Pos = st });
                    i = e + 1;
                }
                else if (c == '{')
                {
                    int e = s.IndexOf('}', i);
                    if (e < 0) throw new FormatException("unclosed_brace");
                    r.Add(new Tok { Kind = K.Var, S = s.Substring(i, e - i + 1), Pos = st });
                    i = e + 1;
                }
                else if (c == '<' && i + 1 < s.Length && (char.IsLetter(s[i + 1]) || s[i + 1] == '{') && s.IndexOf('>', i) > 0
                         && s.Substring(i + 1, s.IndexOf('>', i) - i - 1).All(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '{' || ch == '}'))
                {
                    int e = s.IndexOf('>', i);
                    r.Add(new Tok { Kind = K.Var, S = s.Substring(i, e - i + 1), Pos = st });
                    i = e + 1;
                }
                else if (c == '@' && s.Substring(i).StartsWith("@@input.", StringComparison.OrdinalIgnoreCase))
                {
                    i += 8;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                    r.Add(new Tok { Kind = K.Var, S = s.Substring(st, i - st), Pos = st });
                }
                else if (char.IsLetter(c) || c == '_' || c > 127)
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] > 127)) i++;
                    r.Add(new Tok { Kind = K.Word, S = s.Substring(st, i - st), Pos = st });
                }
                else
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    string op = new[] { "<=", ">=", "<>", "!=", "==", "&&", "||" }.Contains(two) ? two : c.ToString();
                    if ("+-*/%=<>!(),.&".IndexOf(op[0]) < 0) throw new FormatException("syntax_error " + op);
                    r.Add(new Tok { Kind = K.Op, S = op, Pos = st });
                    i += op.Length;
                }
            }
            r.Add(new Tok { Kind = K.End, S = "", Pos = s.Length });
            return r;
        }
        #endregion

        #region parser
        Tok Peek => m_toks[m_i];
        Tok Next() => m_toks[m_i++];
        bool IsOp(string o) => Peek.Kind == K.Op && Peek.S == o;
        bool IsWord(string w) => Peek.Kind == K.Word && string.Equals(Peek.S, w, StringComparison.OrdinalIgnoreCase);
        void Expect(string o) { if (!IsOp(o)) throw new FormatException("syntax_error " + (Peek.Kind == K.End ? o : Peek.S)); m_i++; }

        XmlElement N(string k, params XmlElement[] kids)
        {
            XmlElement e = m_doc.CreateElement("n");
            e.SetAttribute("k", k);
            foreach (XmlElement c in kids) e.AppendChild(c);
            return e;
        }
        XmlElement Op(string o, XmlElement a, XmlElement b) { XmlElement e = N("op", a, b); e.SetAttribute("o", o); return e; }

        XmlElement Or()
        {
            XmlElement a = And();
            while (IsWord("or") || IsOp("||")) { Next(); a = Op("or", a, And()); }
            return a;
        }
        XmlElement And()
        {
            XmlElement a = Not();
            while (IsWord("and") || IsOp("&&")) { Next(); a = Op("and", a, Not()); }
            return a;
        }
        XmlElement Not()
        {
            if (IsWord("not") || IsOp("!")) { Next(); return N("not", Not()); }
            return Cmp();
        }
        XmlElement Cmp()
        {
            XmlElement a = Add();
            if (IsWord("is"))
            {
                Next();
                bool not = IsWord("not");
                if (not) Next();
                if (!IsWord("null")) throw new FormatException("syntax_error " + Peek.S);
                Next();
                XmlElement e = N("isnull", a);
                e.SetAttribute("not", not ? "1" : "0");
                return e;
            }
            bool neg = false;
            if (IsWord("not") && m_i + 1 < m_toks.Count && (string.Equals(m_toks[m_i + 1].S, "like", StringComparison.OrdinalIgnoreCase) || string.Equals(m_toks[m_i + 1].S, "in", StringComparison.OrdinalIgnoreCase)))
            {
                Next();
                neg = true;
            }
            if (IsWord("like")) { Next(); return Op(neg ? "not like" : "like", a, Add()); }
            if (IsWord("in"))
            {
                Next();
                Expect("(");
                XmlElement e = N("in", a);
                e.SetAttribute("not", neg ? "1" : "0");
                do e.AppendChild(Add()); while (IsOp(",") && Next() != null);
                Expect(")");
                return e;
            }
            foreach (string o in new[] { "=", "==", "<>", "!=", "<", ">", "<=", ">=" })
                if (IsOp(o)) { Next(); return Op(o == "==" ? "=" : o == "!=" ? "<>" : o, a, Add()); }
            return a;
        }
        XmlElement Add()
        {
            XmlElement a = Mul();
            while (IsOp("+") || IsOp("-") || IsOp("&")) { string o = Next().S; a = Op(o == "&" ? "+" : o, a, Mul()); }
            return a;
        }
        XmlElement Mul()
        {
            XmlElement a = Unary();
            while (IsOp("*") || IsOp("/") || IsOp("%")) { string o = Next().S; a = Op(o, a, Unary()); }
            return a;
        }
        XmlElement Unary()
        {
            if (IsOp("-")) { Next(); return N("neg", Unary()); }
            return Primary();
        }
        XmlElement Primary()
        {
            Tok t = Next();
            switch (t.Kind)
            {
                case K.Num:
                    if (!double.TryParse(t.S, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw new FormatException("syntax_error " + t.S);
                    return Lit("num", t.S);
                case K.Str: return Lit("str", t.S);
                case K.Var: return Var(t.S);
                case K.Op:
                    if (t.S != "(") throw new FormatException("syntax_error " + t.S);
                    XmlElement e = Or();
                    Expect(")");
                    XmlElement g = N("grp", e);
                    return g;
                case K.Word:
                    if (string.Equals(t.S, "null", StringComparison.OrdinalIgnoreCase)) return N("null");
                    if (string.Equals(t.S, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(t.S, "false", StringComparison.OrdinalIgnoreCase))
                        return Lit("bool", string.Equals(t.S, "true", StringComparison.OrdinalIgnoreCase) ? "1" : "0");
                    if (IsOp("("))
                    {
                        Next();
                        XmlElement f = N("fn");
                        f.SetAttribute("f", t.S);
                        f.SetAttribute("agg", Aggregates.Contains(t.S) ? "1" : "0");
                        if (IsOp("*") && Aggregates.Contains(t.S)) { Next(); f.AppendChild(Lit("star", "*")); }
                        else if (!IsOp(")")) do f.AppendChild(Or()); while (IsOp(",") && Next() != null);
                        Expect(")");
                        return f;
                    }
                    var parts = new List<string> { t.S };
                    while (IsOp(".") && m_toks[m_i + 1].Kind == K.Word) { Next(); parts.Add(Next().S); }
                    if (parts.Count == 2 && parts[0].Equals("WebApi", StringComparison.OrdinalIgnoreCase) && parts[1].Equals("Body", StringComparison.OrdinalIgnoreCase))
                        return Param("WebApi.Body", PBody, Text, "");
                    if (parts.Count < 2) throw new FormatException("unknown_name " + t.S);
                    XmlElement fld = N("fld");
                    fld.SetAttribute("t", parts[parts.Count - 2]);
                    fld.SetAttribute("f", parts[parts.Count - 1]);
                    return fld;
            }
            throw new FormatException("syntax_error");
        }
        XmlElement Lit(string k, string v) { XmlElement e = N(k); e.SetAttribute("v", v); return e; }

        XmlElement Param(string name, int ps, int dt, string desc)
        {
            XmlElement e = N("var");
            e.SetAttribute("name", name); e.SetAttribute("ps", ps.ToString()); e.SetAttribute("dt", dt.ToString()); e.SetAttribute("desc", desc);
            return e;
        }

        XmlElement Var(string v)
        {
            if (v.StartsWith("@@", StringComparison.Ordinal)) return Param(v, PInput, Any, v.Substring(8));
            if (CaseVars.TryGetValue(v, out string col))
            {
                XmlElement c = N("case");
                c.SetAttribute("col", col);
                return c;
            }
            if (v.StartsWith("<", StringComparison.Ordinal))
            {
                string inner = v.Substring(1, v.Length - 2);
                string[] tf = inner.Split('.');
                if (tf.Length == 2 && tf[0].Length > 1 && tf[1].Length > 1 && (tf[0][0] == 'T' || tf[0][0] == 't') && (tf[1][0] == 'F' || tf[1][0] == 'f')
                    && int.TryParse(tf[0].Substring(1), out int rtt) && int.TryParse(tf[1].Substring(1), out int rtf))
                {
                    XmlElement e = Param("{F" + rtf + "}", PRtf, Any, inner);
                    e.SetAttribute("k", "rtf");
                    e.SetAttribute("rtt", rtt.ToString());
                    e.SetAttribute("rtf", rtf.ToString());
                    return e;
                }
                if (inner.Equals("rcid", StringComparison.OrdinalIgnoreCase)) return Param("<rcid>", PRcId, Text, "");
                if (inner.Equals("AppId", StringComparison.OrdinalIgnoreCase)) return Param("<AppId>", PAppId, Num, "");
                throw new FormatException("unknown_name " + v);
            }
            switch (v)
            {
                case "{vTask}": return Param(v, PTask, Text, "");
                case "{vDate}": return Param(v, PToday, Date, "");
                case "{vNow}": return Param(v, PNow, Date, "");
                case "{userId}": return Param(v, PUserId, Text, "");
            }
            return Param(v, PUser, Text, "");
        }
        #endregion

        #region types and SQL
        static int TypeOf(XmlElement e)
        {
            switch (e.GetAttribute("k"))
            {
                case "num": return Num;
                case "str": return Text;
                case "bool": case "not": case "isnull": case "in": return Logic;
                case "grp": return TypeOf((XmlElement)e.FirstChild);
                case "neg": return Num;
                case "var": case "rtf": return int.Parse(e.GetAttribute("dt"));
                case "fn": return string.Equals(e.GetAttribute("f"), "count", StringComparison.OrdinalIgnoreCase) ? Num : Any;
                case "op":
                    string o = e.GetAttribute("o");
                    if (o == "and" || o == "or" || o == "like" || o == "not like" || o == "=" || o == "<>" || o == "<" || o == ">" || o == "<=" || o == ">=") return Logic;
                    int a = TypeOf((XmlElement)e.ChildNodes[0]), b = TypeOf((XmlElement)e.ChildNodes[1]);
                    if (a == Logic || b == Logic) throw new FormatException("syntax_error " + o);
                    return o == "+" && (a == Text || b == Text) ? Text : a == Date && (o == "+" || o == "-") ? Date : Num;
            }
            return Any;
        }

        static string Sql(XmlElement e, bool cond)
        {
            switch (e.GetAttribute("k"))
            {
                case "num": return e.GetAttribute("v");
                case "str": return "N'" + e.GetAttribute("v").Replace("'", "''") + "'";
                case "null": return "null";
                case "star": return "*";
                case "bool": return cond ? (e.GetAttribute("v") == "1" ? "1=1" : "1=0") : e.GetAttribute("v");
                case "fld":
                    string f = "[" + e.GetAttribute("t") + "].[" + e.GetAttribute("f") + "]";
                    return cond ? f + "=1" : f;
                case "case":
                    string c = e.GetAttribute("col");
                    return c.Contains("(") ? c : CaseAlias + "." + c;
                case "var": case "rtf":
                    string n = e.GetAttribute("name");
                    return n == "WebApi.Body" ? n : n.StartsWith("<", StringComparison.Ordinal) ? n : "<" + n + ">";
                case "grp": return "(" + Sql((XmlElement)e.FirstChild, cond) + ")";
                case "neg": return "-" + Sql((XmlElement)e.FirstChild, false);
                case "not": return "not (" + Sql((XmlElement)e.FirstChild, true) + ")";
                case "isnull": return Sql((XmlElement)e.FirstChild, false) + (e.GetAttribute("not") == "1" ? " is not null" : " is null");
                case "in":
                    var items = e.ChildNodes.Cast<XmlElement>().Select(x => Sql(x, false)).ToList();
                    return items[0] + (e.GetAttribute("not") == "1" ? " not in (" : " in (") + string.Join(",", items.Skip(1)) + ")";
                case "fn":
                    return e.GetAttribute("f") + "(" + string.Join(",", e.ChildNodes.Cast<XmlElement>().Select(x => Sql(x, false))) + ")";
                case "op":
                    string o = e.GetAttribute("o");
                    bool logic = o == "and" || o == "or";
                    return Sql((XmlElement)e.ChildNodes[0], logic) + " " + o + " " + Sql((XmlElement)e.ChildNodes[1], logic);
            }
            throw new FormatException("node " + e.GetAttribute("k"));
        }
        #endregion
    }
}
