// The SQL Server stand-in over PostgreSQL: rewrites the T-SQL forms that PostgreSQL lacks.
// Token-aware (string literals and comments are left alone), statement by statement; no parser.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    public static class TSql
    {
        enum K { Word, Quoted, Str, Num, Param, Op }

        sealed class T
        {
            public K Kind; public string S; public string Pre = ""; public bool Temp;
            public T(K k, string s) { Kind = k; S = s; }
            public bool Is(params string[] w) => Kind == K.Word && w.Any(x => string.Equals(x, S, StringComparison.OrdinalIgnoreCase));
            public bool Op(string o) => Kind == K.Op && S == o;
        }

        /// <summary>
        /// bit becomes smallint, which takes any value from -32768 to 32767, whereas SQL Server's
        /// bit holds only 0, 1 or null and turns any other nonzero number into 1; datetime and its
        /// kin take PostgreSQL timestamp's range and precision rather than SQL Server's.
        /// </summary>
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["nvarchar"] = "varchar", ["nchar"] = "char", ["ntext"] = "text", ["datetime"] = "timestamp",
            ["smalldatetime"] = "timestamp", ["datetime2"] = "timestamp", ["image"] = "bytea",
            ["varbinary"] = "bytea", ["tinyint"] = "smallint", ["bit"] = "smallint",
        };
        /// <summary>
        /// Only these style numbers become to_char formats; any other style falls to the cast
        /// branch of Convert, which drops the style, so the text has PostgreSQL's default form
        /// rather than the layout SQL Server gives for that style.
        /// </summary>
        static readonly Dictionary<string, string> Styles = new Dictionary<string, string>
        {
            ["120"] = "YYYY-MM-DD HH24:MI:SS", ["20"] = "YYYY-MM-DD HH24:MI:SS", ["121"] = "YYYY-MM-DD HH24:MI:SS.MS",
            ["23"] = "YYYY-MM-DD", ["111"] = "YYYY/MM/DD", ["112"] = "YYYYMMDD", ["102"] = "YYYY.MM.DD",
            ["108"] = "HH24:MI:SS", ["8"] = "HH24:MI:SS",
        };
        /// <summary>
        /// A with (...) list is removed only when its first word is in this set; any other hint,
        /// such as forceseek, which SQL Server accepts, is left as written. Apart from xlock and
        /// updlock, which add for update to a select, the locking these hints ask for is not
        /// imitated.
        /// </summary>
        static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "nolock", "rowlock", "xlock", "updlock", "holdlock", "readpast", "tablock", "tablockx", "paglock", "readuncommitted" };
        static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "select", "insert", "update", "delete", "with", "create", "drop", "alter", "set", "declare", "if", "begin", "end",
            "commit", "rollback", "truncate", "grant", "revoke", "values", "merge", "while", "return", "print", "raiserror",
            "save", "use", "go", "explain", "analyze", "vacuum", "show", "reset", "discard", "lock", "listen", "notify", "copy",
        };

        /// <summary>Rewrites T-SQL to PostgreSQL; '?' places stay '?'.</summary>
        public static string Rewrite(string sql) => Rewrite(sql, null, out _);

        /// <summary>Rewrites T-SQL to PostgreSQL; the n-th '?' becomes paramPrefix + n (1-based) when a prefix is given.</summary>
        public static string Rewrite(string sql, string paramPrefix, out int paramCount)
        {
            var all = Lex(sql ?? "", out string tail);
            var stmts = new List<List<T>> { new List<T>() };
            foreach (var t in all)
                if (t.Op(";")) stmts.Add(new List<T>()); else stmts[stmts.Count - 1].Add(t);
            var sb = new StringBuilder();
            paramCount = 0;
            foreach (var st in stmts.Select(Statement).Where(x => x.Count > 0))
            {
                if (sb.Length > 0) sb.Append(';');
                foreach (var t in st)
                {
                    string text = t.Kind == K.Param && paramPrefix != null ? paramPrefix + (paramCount + 1) : t.S;
                    if (t.Kind == K.Param) paramCount++;
                    if (t.Pre.Length == 0 && sb.Length > 0 && IsWordChar(sb[sb.Length - 1]) && IsWordChar(text[0])) sb.Append(' ');
                    sb.Append(t.Pre).Append(text);
                }
                sb.Append(ParamOrder(st));
            }
            return sb.Append(tail).ToString();
        }

        /// <summary>
        /// SQL Server lists a routine's parameters (sys.all_parameters) in their order; a select of
        /// them without an order of its own gets " order by alias.parameter_id", as a join may not
        /// keep the view's order here.
        /// </summary>
        static string ParamOrder(List<T> st)
        {
            if (st.Count == 0 || !st[0].Is("select") || st.Any(t => t.Is("order"))) return "";
            for (int i = 0; i + 2 < st.Count; i++)
            {
                if (!(st[i].Is("sys") && st[i + 1].Op(".") && st[i + 2].Is("all_parameters"))) continue;
                int j = i + 3;
                if (j < st.Count && st[j].Is("as")) j++;
                bool alias = j < st.Count && st[j].Kind == K.Word && !st[j].Is("where", "join", "inner", "left", "right", "on", "group", "union");
                return " order by " + (alias ? st[j].S : "all_parameters") + ".parameter_id";
            }
            return "";
        }

        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '@' || c == '$';

        static List<T> Lex(string s, out string tail)
        {
            var l = new List<T>(); int i = 0, n = s.Length;
            while (true)
            {
                int st = i;
                while (i < n)
                {
                    if (char.IsWhiteSpace(s[i])) i++;
                    else if (s[i] == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; }
                    else if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; }
                    else break;
                }
                string pre = s.Substring(st, i - st);
                if (i >= n) { tail = pre; return l; }
                char c = s[i]; T t; int b = i;
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
                {   // N'...' loses its N
                    if (c != '\'') b = ++i;
                    for (i++; i < n; i++) if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') i++; else { i++; break; } }
                    t = new T(K.Str, s.Substring(b, i - b));
                }
                else if (c == '$' && DollarTag(s, i) is string tag)
                {   // PostgreSQL $tag$...$tag$ bodies pass through untouched
                    int e = s.IndexOf(tag, i + tag.Length, StringComparison.Ordinal);
                    i = e < 0 ? n : e + tag.Length;
                    t = new T(K.Str, s.Substring(b, i - b));
                }
                else if (c == '[' || c == '"')
                {   // [name] / "name" -> "name" lower-cased; [#tmp] -> temp table "#tmp"
                    char close = c == '[' ? ']' : '"'; var name = new StringBuilder();
                    for (i++; i < n; i++)
                    {
                        if (s[i] != close) { name.Append(s[i]); continue; }
                        if (i + 1 < n && s[i + 1] == close) { name.Append(close); i++; continue; }
                        i++; break;
                    }
                    string nm = name.ToString();
                    t = new T(K.Quoted, "\"" + nm.ToLowerInvariant().Replace("\"", "\"\"") + "\"") { Temp = nm.StartsWith("#") };
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {   // #tmp -> temp table "#tmp" (kept apart from a table tmp, as in SQL Server)
                    while (i < n && IsWordChar(s[i])) i++;
                    string w = s.Substring(b, i - b);
                    t = w[0] == '#' && w.Length > 1 ? new T(K.Quoted, "\"" + w.ToLowerInvariant() + "\"") { Temp = true } : new T(K.Word, w);
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+'))
                        for (i += 2; i < n && char.IsDigit(s[i]); i++) { }
                    t = new T(K.Num, s.Substring(b, i - b));
                }
                else if (c == '?') { i++; t = new T(K.Param, "?"); }
                else
                {
                    string two = i + 1 < n ? s.Substring(i, 2) : "";
                    t = two == "<>" || two == "<=" || two == ">=" || two == "!=" ? new T(K.Op, two) : new T(K.Op, c.ToString());
                    i += t.S.Length;
                }
                t.Pre = pre; l.Add(t);
            }
        }

        static string DollarTag(string s, int i)
        {
            int j = i + 1;
            while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
            return j < s.Length && s[j] == '$' && (j == i + 1 || !char.IsDigit(s[i + 1])) ? s.Substring(i, j - i + 1) : null;
        }

        static T W(string s, string pre = " ") => new T(K.Word, s) { Pre = pre };
        static T O(string s, string pre = "") => new T(K.Op, s) { Pre = pre };

        /// <summary>Index of the token closing the parenthesis opened at l[open].</summary>
        static int Close(List<T> l, int open)
        {
            int d = 0;
            for (int i = open; i < l.Count; i++)
            {
                if (l[i].Op("(")) d++;
                else if (l[i].Op(")") && --d == 0) return i;
            }
            return l.Count - 1;
        }

        /// <summary>Index of the first word w at parenthesis depth 0 from start, or -1.</summary>
        static int Find(List<T> l, int start, params string[] w)
        {
            int d = 0;
            for (int i = start; i < l.Count; i++)
            {
                if (l[i].Op("(")) d++; else if (l[i].Op(")")) d--;
                else if (d == 0 && l[i].Is(w)) return i;
            }
            return -1;
        }

        static List<T> Statement(List<T> l)
        {
            if (l.Count == 0) return l;
            // A statement opening with set nocount is dropped, so nothing at all is sent to
            // PostgreSQL for it.
            if (l[0].Is("set") && l.Count > 1 && l[1].Is("nocount")) return new List<T>();
            if (l[0].Is("if")) return If(l);
            bool forUpdate = false;
            Local(l, ref forUpdate);
            CatalogNames(l);
            l = Indexes(l);
            l = AlterColumn(l);
            SelectAliases(l);
            l = Exec(l);
            TempTables(l);
            l = UpdateFrom(l);
            l = DeleteFrom(l);
            if (l.Count > 1 && l[0].Is("insert") && !l[1].Is("into")) l.Insert(1, W("into"));
            // With cascade added, PostgreSQL also drops every view that depends on the table,
            // whereas SQL Server keeps a view that is not schema-bound, which then fails only when
            // it is next read.
            if (l.Count > 2 && l[0].Is("drop") && l[1].Is("table") && !l[l.Count - 1].Is("cascade")) l.Add(W("cascade"));   // SQL Server drops a table that views read
            Top(l);
            if (forUpdate && l[0].Is("select")) l.Add(W("for update"));
            return l;
        }

        /// <summary>"if [not] exists (select ..) stmt" -> "do $es$ begin if [not] exists (select ..) then stmt; end if; end $es$" (no '?' places).</summary>
        static List<T> If(List<T> l)
        {
            int k = 1;
            if (k < l.Count && l[k].Is("not")) k++;
            // Only an if whose condition is exists or not exists over a parenthesized query,
            // followed by a statement, is rewritten; any other if is returned as written, and
            // PostgreSQL has no if outside a do block.
            if (k + 1 >= l.Count || !l[k].Is("exists") || !l[k + 1].Op("(")) return l;
            int e = Close(l, k + 1);
            if (e + 1 >= l.Count) return l;
            var r = new List<T> { W("do $es$ begin if", l[0].Pre) };
            r.AddRange(l.GetRange(1, k + 1));
            r.AddRange(Statement(l.GetRange(k + 2, e - k - 2)));
            r.Add(O(")"));
            r.Add(W("then"));
            var body = Statement(l.GetRange(e + 1, l.Count - e - 1));
            if (body.Count > 0) body[0].Pre = " ";
            r.AddRange(body);
            r.Add(O(";"));
            r.Add(W("end if; end $es$"));
            return r;
        }

        static readonly HashSet<string> CatalogNameCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "table_name", "column_name", "table_schema", "schema_name", "table_catalog", "constraint_name" };

        /// <summary>
        /// SQL Server compares the names in its catalog without regard to case; PostgreSQL keeps them
        /// folded to lower case. On information_schema, "x.TABLE_NAME = ?" -> "lower(x.TABLE_NAME) = lower(?)".
        /// </summary>
        static void CatalogNames(List<T> l)
        {
            if (!l.Any(t => t.Is("information_schema"))) return;
            for (int i = 0; i + 2 < l.Count; i++)
            {
                if (!(l[i].Kind == K.Word && CatalogNameCols.Contains(l[i].S) && l[i + 1].Op("=") && l[i + 2].Kind == K.Param)) continue;
                int k = i;
                while (k >= 2 && l[k - 1].Op(".") && l[k - 2].Kind == K.Word) k -= 2;
                l.InsertRange(i + 3, new[] { O(")") });
                l.InsertRange(i + 2, new[] { W("lower(", l[i + 2].Pre) });
                l[i + 3].Pre = "";
                l.Insert(i + 1, O(")"));
                l.Insert(k, W("lower(", l[k].Pre));
                l[k + 1].Pre = "";
                i += 6;
            }
        }

        static void Local(List<T> l, ref bool forUpdate)
        {
            bool ddl = l[0].Is("create", "alter", "declare");
            for (int i = 0; i < l.Count; i++)
            {
                T t = l[i], nx = i + 1 < l.Count ? l[i + 1] : null;
                if (t.Op(".") && nx != null && nx.Op(".")) { l.RemoveAt(i + 1); i--; continue; }          // db..x -> db.x
                if (!ddl && t.Kind == K.Str && t.S.StartsWith("'") && i > 0 && l[i - 1].Is("as"))      // x as 'name' -> x as "name"
                { l[i] = new T(K.Quoted, "\"" + t.S.Substring(1, t.S.Length - 2).Replace("''", "'").ToLowerInvariant() + "\"") { Pre = t.Pre }; continue; }
                if (t.Is("dbo") && nx != null && nx.Op("."))                                            // db.dbo.x / dbo.x -> x
                {
                    l.RemoveRange(i, 2);
                    if (i > 0 && l[i - 1].Op(".")) i--; else if (i < l.Count) l[i].Pre = t.Pre;
                    i--; continue;
                }
                if (t.Is("with") && nx != null && nx.Op("(") && i + 2 < l.Count && Hints.Contains(l[i + 2].S))   // table hints
                {
                    int e = Close(l, i + 1);
                    forUpdate |= l.Skip(i).Take(e - i).Any(x => x.Is("xlock", "updlock"));
                    l.RemoveRange(i, e - i + 1); i--; continue;
                }
                if (t.Is("identity") && nx != null && nx.Op("(") && i + 2 < l.Count)
                {
                    int e = Close(l, i + 1);
                    bool rowNumber = l[i + 2].Kind == K.Word;                                            // identity(int,1,1) in select into
                    l.RemoveRange(i, e - i + 1);
                    // All of the arguments in parentheses are removed, so identity(100,5) yields a
                    // column or row_number() that starts at 1 and counts by 1, where SQL Server
                    // would start at 100 and step by 5.
                    l.Insert(i, W(rowNumber ? "row_number() over ()" : "generated by default as identity", t.Pre));
                    continue;
                }
                // The collate clause and its collation name are removed, so comparisons and sorts
                // use the column's or database's own collation instead of the one named.
                if (t.Is("collate") && nx != null) { l.RemoveRange(i, 2); i--; continue; }
                if (t.Kind == K.Word && t.S.StartsWith("@@") && t.S.Length > 2) { l[i] = W("\"" + t.S.ToLowerInvariant() + "\"()", t.Pre); continue; }   // @@version -> "@@version"()
                if (t.Is("dateadd") && nx != null && nx.Op("(") && i + 2 < l.Count && l[i + 2].Kind == K.Word)
                {
                    l[i + 2] = new T(K.Str, "'" + l[i + 2].S.ToLowerInvariant() + "'") { Pre = l[i + 2].Pre };
                    continue;
                }
                if (t.Is("convert") && nx != null && nx.Op("(")) { Convert(l, i); continue; }
                if (t.Kind == K.Word && Types.ContainsKey(t.S) && !(nx != null && nx.Op(".")) && !(i > 0 && l[i - 1].Op("."))
                    && (ddl || (i > 0 && l[i - 1].Is("as") && nx != null && (nx.Op("(") || nx.Op(")")))))
                    Type(l, i);
                else if (t.Is("varchar") && nx != null && nx.Op("(") && i + 2 < l.Count && l[i + 2].Is("max")) Type(l, i);
            }
        }

        static string Name(T t) => t.S.Trim('"').ToLowerInvariant();

        /// <summary>
        /// Index names belong to their table on SQL Server and to the schema here, so index i of table t
        /// is named "t$i": "create [unique] [non]clustered index i on t (..)" (clustered goes),
        /// "drop index [if exists] i on t" and "drop index t.i".
        /// </summary>
        static List<T> Indexes(List<T> l)
        {
            if (l[0].Is("create"))
            {
                int k = 1;
                if (k < l.Count && l[k].Is("unique")) k++;
                if (k < l.Count && l[k].Is("clustered", "nonclustered")) l.RemoveAt(k);
                if (k + 3 >= l.Count || !l[k].Is("index") || !l[k + 2].Is("on")) return l;
                int open = l.FindIndex(k + 3, t => t.Op("("));
                if (open < 0) return l;
                // Because clustered was removed, this builds a plain index; PostgreSQL does not
                // keep the table's rows in index order, as SQL Server does for a clustered index.
                l[k + 1] = new T(K.Quoted, "\"" + Name(l[open - 1]) + "$" + Name(l[k + 1]) + "\"") { Pre = l[k + 1].Pre };
            }
            else if (l[0].Is("drop") && l.Count > 3 && l[1].Is("index"))
            {
                int k = l[2].Is("if") && l.Count > 5 && l[3].Is("exists") ? 4 : 2;
                if (k + 2 < l.Count && l[k + 1].Is("on"))
                    l = l.Take(k).Concat(new[] { new T(K.Quoted, "\"" + Name(l[l.Count - 1]) + "$" + Name(l[k]) + "\"") { Pre = " " } }).ToList();
                else if (k + 2 < l.Count && l[k + 1].Op("."))
                    l = l.Take(k).Concat(new[] { new T(K.Quoted, "\"" + Name(l[k]) + "$" + Name(l[k + 2]) + "\"") { Pre = " " } }).ToList();
            }
            return l;
        }

        /// <summary>"select a, name = expr, ..." -> "select a, expr as name, ..." (a select-list alias before "=", not a @variable).</summary>
        static void SelectAliases(List<T> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (!l[i].Is("select")) continue;
                int k = i + 1;
                if (k < l.Count && l[k].Is("distinct", "all")) k++;
                if (k + 1 < l.Count && l[k].Is("top")) k = l[k + 1].Op("(") ? Close(l, k + 1) + 1 : k + 2;
                int start = k, d = 0;
                for (; k <= l.Count; k++)
                {
                    bool end = k == l.Count || (d == 0 && (l[k].Is("from", "into", "where", "union") || l[k].Op(")") || l[k].Op(",")));
                    if (k < l.Count && l[k].Op("(")) d++;
                    else if (k < l.Count && l[k].Op(")") && d > 0) { d--; continue; }
                    if (!end) continue;
                    if (k - start > 2 && (l[start].Kind == K.Word && l[start].S[0] != '@' && !Keywords.Contains(l[start].S) || l[start].Kind == K.Quoted)
                        && l[start + 1].Op("="))
                    {
                        T name = l[start];
                        l.RemoveRange(start, 2);
                        l[start].Pre = name.Pre;
                        k -= 2;
                        l.Insert(k, W("as"));
                        l.Insert(k + 1, new T(name.Kind, name.S) { Pre = " " });
                        k += 2;
                    }
                    if (k == l.Count || !l[k].Op(",")) break;
                    start = k + 1;
                }
            }
        }

        /// <summary>"alter table t alter column c type [not] null" -> "alter table t alter column c type type using c::type, alter column c set|drop not null".</summary>
        static List<T> AlterColumn(List<T> l)
        {
            if (!l[0].Is("alter") || l.Count < 7 || !l[1].Is("table")) return l;
            int a = l.FindIndex(t => t.Is("column"));
            if (a < 3 || !l[a - 1].Is("alter") || a + 2 >= l.Count || l[a + 2].Is("type", "set", "drop")) return l;
            int end = l.Count;
            string nul = null;
            if (l[end - 1].Is("null")) { nul = end >= 2 && l[end - 2].Is("not") ? "set not null" : "drop not null"; end -= nul[0] == 's' ? 2 : 1; }
            var type = l.GetRange(a + 2, end - a - 2);
            var r = l.GetRange(0, a + 2);
            r.Add(W("type"));
            r.AddRange(type);
            // SQL Server makes '' (or blanks) 0 in a whole or floating number (a decimal refuses it) and 1900-01-01 in a date (the type is mapped already).
            string ty = type[0].S.ToLowerInvariant(), zero = ty.Contains("int") || ty == "float" || ty == "real" || ty.EndsWith("money") ? "'0'" : ty == "timestamp" || ty == "date" ? "'1900-01-01'" : null;
            r.Add(W("using " + (zero != null ? "case when trim(" + l[a + 1].S + "::text) = '' then " + zero + " else " : "") + l[a + 1].S + "::"));
            r.AddRange(type.Select((t, i) => new T(t.Kind, t.S) { Pre = i == 0 ? "" : t.Pre }));
            if (zero != null) r.Add(W("end"));
            if (nul != null) { r.Add(O(",")); r.Add(W("alter column " + l[a + 1].S + " " + nul)); }
            return r;
        }

        /// <summary>Maps the SQL Server type at l[i]: (n)varchar(max) -> text, nvarchar(n) -> varchar(n), datetime -> timestamp, ...</summary>
        static void Type(List<T> l, int i)
        {
            string ty = Types.TryGetValue(l[i].S, out var m) ? m : l[i].S;
            bool paren = i + 1 < l.Count && l[i + 1].Op("(");
            if (paren && i + 2 < l.Count && (l[i + 2].Is("max") || ty == "bytea")) { l.RemoveRange(i + 1, Close(l, i + 1) - i); if (ty != "bytea") ty = "text"; }
            l[i] = W(ty, l[i].Pre);
        }

        /// <summary>convert(type, x) -> cast(x as type); convert(type(n), x, style) -> left(to_char(x, fmt), n).</summary>
        static void Convert(List<T> l, int i)
        {
            int e = Close(l, i + 1);
            var args = new List<List<T>> { new List<T>() };
            int d = 0;
            for (int k = i + 2; k < e; k++)
            {
                if (l[k].Op("(")) d++; else if (l[k].Op(")")) d--;
                if (d == 0 && l[k].Op(",")) args.Add(new List<T>()); else args[args.Count - 1].Add(l[k]);
            }
            var ty = args[0]; var outp = new List<T>();
            if (args.Count < 2 || ty.Count == 0 || args[1].Count == 0) return;
            if (args.Count > 2 && args[2].Count > 0 && Styles.TryGetValue(args[2][0].S, out var fmt))
            {
                string len = ty.Count > 2 && ty[2].Kind == K.Num ? ty[2].S : null;
                outp.Add(W(len != null ? "left(to_char(" : "to_char(", l[i].Pre));
                outp.AddRange(args[1]);
                outp.Add(O(", '" + fmt + "')" + (len != null ? ", " + len + ")" : "")));
            }
            else
            {
                outp.Add(W("cast(", l[i].Pre));
                outp.AddRange(args[1]);
                outp.Add(W("as"));
                int at = outp.Count; outp.AddRange(ty);
                if (Types.ContainsKey(ty[0].S) || ty[0].Is("varchar")) Type(outp, at);
                outp.Add(O(")"));
            }
            l.RemoveRange(i, e - i + 1);
            l.InsertRange(i, outp);
        }

        /// <summary>Tells whether a name, as PostgreSQL reads it, is a procedure (the connection rewriting on this thread sets it).</summary>
        [ThreadStatic] public static Func<string, bool> IsProcedure;

        /// <summary>"exec p a,b" and a bare "p ?,?" at statement start -> "select * from p(a,b)", "call p(a,b)" for a procedure; "@x=v" arguments -> "x => v".</summary>
        static List<T> Exec(List<T> l)
        {
            int s = 0;
            if (l[0].Is("exec", "execute")) { if (l.Count == 1) return l; s = 1; }
            else if (l[0].Kind == K.Word && !Keywords.Contains(l[0].S) && l[0].S[0] != '@')
            {
                int k = 1; while (k + 1 < l.Count && l[k].Op(".")) k += 2;
                if (k < l.Count && l[k].Kind != K.Param && l[k].Kind != K.Num && l[k].Kind != K.Str) return l;
            }
            else return l;
            int a = s + 1; while (a + 1 < l.Count && l[a].Op(".")) a += 2;
            var r = new List<T> { W(IsProcedure?.Invoke(string.Concat(l.GetRange(s, a - s).Select(t => t.S))) == true ? "call" : "select * from", l[0].Pre) };
            r.AddRange(l.GetRange(s, a - s)); r[1].Pre = " ";
            r.Add(O("("));
            r.AddRange(l.Skip(a));
            r.Add(O(")"));
            for (int i = 1; i + 1 < r.Count; i++)
                if (r[i].Kind == K.Word && r[i].S[0] == '@' && r[i + 1].Op("=")) { r[i] = W(r[i].S.Substring(1), r[i].Pre); r[i + 1] = O("=>", " "); }
            return r;
        }

        /// <summary>"create table [if not exists] #t" -> "create temp table [if not exists] t"; "select ... into #t" -> "select ... into temp t".</summary>
        static void TempTables(List<T> l)
        {
            for (int i = 1; i + 1 < l.Count; i++)
            {
                int k = i + 1;
                if (l[i].Is("table") && k + 3 < l.Count && l[k].Is("if") && l[k + 1].Is("not") && l[k + 2].Is("exists")) k += 3;
                if (!l[k].Temp) continue;
                if (l[i].Is("table") && l[i - 1].Is("create")) l.Insert(i, W("temp"));
                else if (l[i].Is("into") && !l[i - 1].Is("insert")) l.Insert(i + 1, W("temp"));
            }
        }

        static string Key(IEnumerable<T> ts) => string.Concat(ts.Select(t => t.S.Trim('"'))).ToLowerInvariant();

        /// <summary>Splits the from list l[from+1 .. end) at depth-0 commas and finds the item named or aliased key.</summary>
        static List<List<T>> FromItems(List<T> l, int from, int end, string key, out int hit)
        {
            var items = new List<List<T>> { new List<T>() };
            int d = 0;
            for (int k = from + 1; k < end; k++)
            {
                if (l[k].Op("(")) d++; else if (l[k].Op(")")) d--;
                if (d == 0 && l[k].Op(",")) items.Add(new List<T>()); else items[items.Count - 1].Add(l[k]);
            }
            hit = items.FindIndex(it => !it.Any(x => x.Is("join")) && (Key(it.Skip(it.Count - 1)) == key && it.Count > 1 || Key(it) == key));
            return items;
        }

        static List<T> Join(List<List<T>> items)
        {
            var r = new List<T>();
            for (int k = 0; k < items.Count; k++) { if (k > 0) r.Add(O(",")); r.AddRange(items[k]); }
            if (r.Count > 0) r[0].Pre = " ";
            return r;
        }

        /// <summary>"update a set a.x=.. from T a, U b where .." -> "update T a set x=.. from U b where ..".</summary>
        static List<T> UpdateFrom(List<T> l)
        {
            if (!l[0].Is("update")) return l;
            int set = Find(l, 1, "set");
            if (set < 0) return l;
            var target = l.GetRange(1, set - 1); string key = Key(target);
            int from = Find(l, set, "from"), where = Find(l, set, "where");
            int end = from >= 0 ? from : where >= 0 ? where : l.Count;
            for (int k = set + 1, d = 0; k < end; k++)                        // set a.x = .. -> set x = ..
            {
                if (l[k].Op("(")) d++; else if (l[k].Op(")")) d--;
                if (d != 0 || !(l[k - 1].Is("set") || l[k - 1].Op(","))) continue;
                int dot = k; while (dot < end && !l[dot].Op(".") && !l[dot].Op("=")) dot++;
                if (dot + 1 >= end || !l[dot].Op(".") || Key(l.GetRange(k, dot - k)) != key) continue;
                int cut = dot - k + 1;
                l[dot + 1].Pre = l[k].Pre;
                l.RemoveRange(k, cut);
                end -= cut; if (from >= 0) from -= cut; if (where >= 0) where -= cut;
            }
            if (from < 0) return l;
            int fend = where >= 0 ? where : l.Count;
            var items = FromItems(l, from, fend, key, out int hit);
            if (hit < 0) return l;
            var r = new List<T> { l[0] };
            r.AddRange(items[hit]); r[1].Pre = " ";
            r.AddRange(l.GetRange(set, from - set));
            items.RemoveAt(hit);
            if (items.Count > 0) { r.Add(l[from]); r.AddRange(Join(items)); }
            r.AddRange(l.Skip(fend));
            return r;
        }

        /// <summary>"delete a from T a, U b where .." -> "delete from T a using U b where ..".</summary>
        static List<T> DeleteFrom(List<T> l)
        {
            if (!l[0].Is("delete") || l.Count < 2 || l[1].Is("from")) return l;
            int from = Find(l, 1, "from");
            if (from < 0) { l.Insert(1, W("from")); return l; }                  // delete T where .. -> delete from T where ..
            int where = Find(l, from, "where"), fend = where >= 0 ? where : l.Count;
            var items = FromItems(l, from, fend, Key(l.GetRange(1, from - 1)), out int hit);
            var r = new List<T> { l[0], W("from") };
            if (hit < 0) r.AddRange(l.GetRange(1, from - 1));
            else { r.AddRange(items[hit]); r[2].Pre = " "; items.RemoveAt(hit); }
            if (items.Count > 0) { r.Add(W("using")); r.AddRange(Join(items)); }
            r.AddRange(l.Skip(fend));
            return r;
        }

        /// <summary>"select [distinct] top n|(n) ..." -> "select [distinct] ... limit n" at the end of that select.</summary>
        static void Top(List<T> l)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (!l[i].Is("select")) continue;
                int k = i + 1;
                if (k < l.Count && l[k].Is("distinct", "all")) k++;
                if (k + 1 >= l.Count || !l[k].Is("top")) continue;
                int e = l[k + 1].Op("(") ? Close(l, k + 1) : k + 1;
                // Only the number or the parenthesized expression after top moves to limit. A
                // following percent or with ties stays in the select list, and top in an update,
                // delete or insert is left alone, whereas SQL Server honors each of these.
                string n = string.Concat(l.Skip(k + 1).Take(e - k).Where(t => !t.Op("(") && !t.Op(")")).Select(t => t.S));
                l.RemoveRange(k, e - k + 1);
                int d = 0, at = l.Count;
                for (int j = k; j < l.Count; j++)
                {
                    if (l[j].Op("(")) d++;
                    else if (l[j].Op(")") && d-- == 0) { at = j; break; }
                }
                l.Insert(at, W("limit " + n));
            }
        }
    }
}
