using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using ClESRule;

/// <summary>
/// The base of the rule types (query, update, insert-detail, delete-detail, delete-case, new-case,
/// new-Word, procedure, web-API, CAX writer, form-state, record-selection and sync-filter rules):
/// the common settings of a rule (one ES_Rules row), its compiled spec, and the compiler toolkit
/// the rule types build their SQL with. A rule type calls Init (through _PreCompile) to load the
/// data tables and the template tables it may use, parses its expressions with _ParseExpression
/// (through the expression client m_oExp), which collects what they use in m_oAllExpr, and then
/// assembles FROM, joins, GROUP BY and the spec (getSql_*, getSpec_) from what was collected.
/// In m_oAllExpr each parsed expression is a spec element (see CESExpresstion.GetSpec) under an
/// element named after the clause it belongs to ("where", "select", ...).
/// </summary>
public class cRuleBase : BOItem
{
    #region constants
    /// <summary>Line break and indentation of rule descriptions.</summary>
    public const string cstRtn = "\r\n";
    public const string cstSpace = "    ";
    /// <summary>The records table, the current record's id and template id as they stand in SQL (as in RulePubFunc).</summary>
    public const string cst_SysTab_Repcases = "ES_RepCase";
    public const string cst_SysVar_RcId = "<rcid>";
    public const string cst_SysVar_RtId = "<rtid>";
    /// <summary>The body a web API returned, replaced in the spec before it runs.</summary>
    public const string cst_SysVar_WebApiBody = "WebApi.Body";
    /// <summary>The parameter list a procedure rule passes, and the table its record set is read into.</summary>
    public const string cst_SysVar_Pro_Func_Params = "<ProcParams>";
    public const string cst_Tmp_ProcRecordsetTab = "#t_procRecordset";
    #endregion

    #region settings (ES_Rules)
    public string RuleId = "";
    public string RtId = "";
    public string RuleName = "";
    public string RuleDesc = "";
    public Enum_RuleType RuleType;
    /// <summary>The compiled rule: &lt;specs&gt; with a spec per data source (usedb 0/1) and optional specParam, specReq and cond parts.</summary>
    public string RuleSpec = "";
    public int AppOrder;
    /// <summary>Comma list of codes saying when the rule runs (and whether it is disabled).</summary>
    public string Op = "";
    public string FilterCond = "";
    public DBMSTypes DbType;
    public string TIds = "";
    public int Ver;
    public bool UseIsNull;
    public bool NotAddRcIdRel;
    public string RuleRemark = "";
    public bool AppHide;
    public bool AppMenu;
    public bool AppVBA;
    /// <summary>Workflow tasks (ES_WftRules) the rule belongs to, ids and names.</summary>
    public string WftIds = "";
    public string WftNames = "";
    #endregion

    #region destination and execution settings of the rule types
    public string RtIdDest = "";
    public int DtIdDest;
    public string DtNameDest = "";
    /// <summary>Data source of the destination table (0 = the application database).</summary>
    public int DsId;
    public bool UpdTmpCase;
    public bool UpdWfHisData;
    public bool UpdExcelServerChgCol;
    public bool DistinctFromSelf;
    public bool NotTriggerWi;
    public bool ReSave;
    /// <summary>Transaction use of the rule's tables in the spec (-1: as the spec says).</summary>
    public int UseTrans = -1;
    /// <summary>Set while undoing when the rule changed records whose locks and change flags must be cleared; the id sets collected for that.</summary>
    public bool guk;
    public string als = "", alt = "", alu = "", alv = "", alw = "";
    #endregion

    /// <summary>The rule's last error, as on the repositories.</summary>
    public string ErrDescription => ErrInfo.ErrDescription;
    public int ErrNumber => ErrInfo.ErrNumber;
    /// <summary>Sets the rule's error with its kind (as the repositories' SetErr).</summary>
    public void SetErr(string msg, CESEnum_ErrType type, string src = "") => ErrInfo.SetError(-1, msg, src, type);

    #region stored key
    /// <summary>RuleId and RuleName as stored, so a changed id or name still finds its row.</summary>
    public string OldRuleId = "";
    public string OldRuleName = "";
    public ref string guh => ref OldRuleId;
    public ref string RuleId_0 => ref OldRuleId;
    public ref string OrgRuleId => ref OldRuleId;
    public ref string OriRuleId => ref OldRuleId;
    public ref string RuleIdSngLine => ref OldRuleId;
    public ref string RefKey => ref OldRuleId;
    public ref string RuleName_0 => ref OldRuleName;
    #endregion

    #region parts of the spec
    /// <summary>The execution condition compiled into the spec (its cond part).</summary>
    public string ExecCondSpec => SpecPart("cond", true);
    /// <summary>
    /// The parameter part of a procedure rule's spec: its queries for a form open in the client and
    /// for a saved record (specParam usedb 0 and 1) as specs, which the rule agent picks from as from the rule's.
    /// </summary>
    public string RuleSpec_proc
    {
        get
        {
            if (SpecPart("specParam", false) == "") return "";
            var doc = new XmlDocument();
            doc.LoadXml(RuleSpec);
            XmlElement specs = doc.CreateElement("specs");
            foreach (XmlElement n in doc.DocumentElement.SelectNodes("specParam"))
            {
                XmlElement spec = (XmlElement)specs.AppendChild(doc.CreateElement("spec"));
                foreach (XmlAttribute a in n.Attributes) spec.SetAttribute(a.Name, a.Value);
                spec.InnerXml = n.InnerXml;
            }
            return specs.OuterXml;
        }
    }
    /// <summary>The request part of a web-API rule's spec.</summary>
    public string RuleSpec_sync => SpecPart("specReq", false);

    private string SpecPart(string name, bool inner)
    {
        if (string.IsNullOrEmpty(RuleSpec) || RuleSpec.IndexOf("<" + name, StringComparison.Ordinal) < 0) return "";
        var doc = new XmlDocument();
        doc.LoadXml(RuleSpec);
        XmlNode n = doc.DocumentElement.SelectSingleNode(name);
        return n == null ? "" : inner ? n.InnerXml : n.OuterXml;
    }
    #endregion

    #region compiler state
    public ESType_RuleRelation Rela = new ESType_RuleRelation();
    /// <summary>The data tables the rule may use, loaded by Init.</summary>
    public ESDBTables DBTables = new ESDBTables();
    /// <summary>The tables of the rule's template, loaded by Init.</summary>
    public ESRtTables RtTables = new ESRtTables();
    /// <summary>The tables of the rule's own template (RtId), read when a spec first reads the open form's rows (see FormRows_); and those it reads.</summary>
    private ESRtTables m_oFormTables;
    private readonly List<ESRtTable> m_oFormTabs = new List<ESRtTable>();
    protected internal CESExpresstion m_oExp = new CESExpresstion();
    protected CESTypeConnState m_oConnState;
    /// <summary>The parsed expressions of the current compile.</summary>
    protected XmlElement m_oAllExpr;
    private readonly XmlDocument m_oDoc = new XmlDocument();
    /// <summary>The rule's working XML document (the rule types name it differently).</summary>
    protected XmlDocument alz => m_oDoc;
    protected XmlDocument m_oXmlDoc => m_oDoc;
    protected XmlDocument m_oExpXmlDoc => m_oDoc;
    protected XmlDocument XmlDoc => m_oDoc;
    protected XmlDocument m_oOwnerDoc => m_oDoc;
    protected XmlDocument m_oXml => m_oDoc;
    protected XmlDocument m_xmlDoc => m_oDoc;
    protected XmlDocument m_XmlDoc => m_oDoc;
    #endregion

    public cRuleBase()
    {
        ClearAllExpr_();
    }

    #region saved state
    /// <summary>After a committed save: the stored key is the current one.</summary>
    internal override void __n517a53d11601961337305597()
    {
        OldRuleId = RuleId;
        OldRuleName = RuleName;
        ExistsInDB = true;
    }
    // The names the rule types' repositories use for it.
    public void SaveComplete() => MarkSaved();
    public void RestoreState() => MarkSaved();
    public void SetState() => MarkSaved();
    public void ResetOriginalValues() => MarkSaved();
    public void JustSaved() => MarkSaved();
    public void _AfterSave() => MarkSaved();
    public void RecalcSpecSerial() => MarkSaved();
    /// <summary>After a committed update: marks the rule stored and changed now.</summary>
    public void RefreshUpdTime()
    {
        UpdTime = DateTime.Now;
        MarkSaved();
    }
    #endregion

    #region compiling a rule type's spec
    // The spec compilers the rule types declare, looked up by name on the rule's type.
    private static readonly string[] s_specMethods = { "CompileSpec_", "_GetSpecCore", "_GenSpec", "GetSpec_", "GetSpec", "_GetSpec" };

    /// <summary>
    /// The spec of this rule, built by the compiler its rule type declares (taking the
    /// connection state and the table and field renames). Errors are left in ErrInfo.
    /// </summary>
    protected string CompileRuleSpec_(CESTypeConnState st, string replaceDtName, string replaceFldNames)
    {
        foreach (string name in s_specMethods)
        {
            MethodInfo m = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == name && x.DeclaringType != typeof(cRuleBase) && x.ReturnType == typeof(string)
                    && x.GetParameters().Length >= 3 && x.GetParameters()[0].ParameterType == typeof(CESTypeConnState)
                    && x.GetParameters().Skip(1).Take(2).All(p => p.ParameterType == typeof(string))
                    && x.GetParameters().Skip(3).All(p => p.HasDefaultValue));
            if (m == null) continue;
            object[] args = new object[] { st, replaceDtName ?? "", replaceFldNames ?? "" }
                .Concat(m.GetParameters().Skip(3).Select(p => p.DefaultValue)).ToArray();
            try
            {
                return (string)m.Invoke(this, args);
            }
            catch (TargetInvocationException e)
            {
                SetErr(e.InnerException ?? e);
                return "";
            }
        }
        SetErr(GetErrMsg(37201, GetType().Name));
        return "";
    }
    // The names the rule types' repositories use for it.
    public string Pack(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => CompileRuleSpec_(st, replaceDtName, replaceFldNames);
    public string asn(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => CompileRuleSpec_(st, replaceDtName, replaceFldNames);
    public string MakeSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => CompileRuleSpec_(st, replaceDtName, replaceFldNames);
    public string setDetailSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => CompileRuleSpec_(st, replaceDtName, replaceFldNames);
    public string MakeRuleSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => CompileRuleSpec_(st, replaceDtName, replaceFldNames);
    public string _MakeSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => CompileRuleSpec_(st, replaceDtName, replaceFldNames);
    public string GetDesc(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => CompileRuleSpec_(st, replaceDtName, replaceFldNames);
    internal string _GenSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => CompileRuleSpec_(st, replaceDtName, replaceFldNames);
    #endregion

    #region preparing a compile
    /// <summary>
    /// Prepares the compile: loads the data tables named in dts (comma list) and the tables of
    /// template rtId, points the expression client at them, and clears what earlier compiles
    /// collected. A table renamed by replaceDtName ("old:new") is loaded under its new name.
    /// </summary>
    protected void Init(CESTypeConnState st, string dts, string rtId, string replaceDtName = "", string replaceFldNames = "")
    {
        m_oConnState = st;
        m_oExp.Connect(st.server, st.port, st.getProxyInfo(), st.db, st.token, (int)st.dbmsType, st.isLocal != 0, st.isWeb, st.loginInfo.sesId);
        // Inside a save (a rename) the tables and fields are read through its transaction, so the compile sees them renamed.
        IDBAccessor dba = DBHelper.CreateDba(st).InOpenTrans;
        m_oExp.UseDba(dba);
        ChangDtNameWithNewOne_(ref dts, replaceDtName, false);
        DBTables = new ESDBTables();
        ESDBTableRepo dtRepo = new ESDBTableRepo();
        dtRepo.Connect(dba);
        if (string.IsNullOrEmpty(dts))
        {
            // No list: the rule may use every data table of the application (update, insert and
            // new-record rules name their tables in their expressions).
            DBTables = dtRepo.GetAll(new CESType_FilterTable(), true, true);
            if (DBTables == null) throw new ESProgException(dtRepo.ErrDescription);
        }
        else
        {
            foreach (string name in dts.Split(',').Select(s => s.Trim().Trim('[', ']')).Where(s => s != "").Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ESDBTable dt = dtRepo.GetOne(name, true, true, false);
                if (dt == null) throw new ESUserInputException(dtRepo.ErrDescription);
                DBTables.Add(dt.Name, dt, dt.Id);
            }
        }
        RtTables = new ESRtTables();
        if (!string.IsNullOrEmpty(rtId))
        {
            ESRtTableRepo rtRepo = new ESRtTableRepo();
            rtRepo.Connect(dba);
            RtTables = rtRepo.GetAll(rtId);
            if (RtTables == null) throw new ESProgException(rtRepo.ErrDescription);
        }
        m_oExp.SetDts(dts);
        m_oFormTables = null;
        ClearAllExpr_();
        Rela.Clear();
    }

    /// <summary>The rule's own compile preparation; by default Init over its template with the renames applied.</summary>
    protected virtual void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        Init(st, "", RtId, replaceDtName, replaceFldNames);
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
    }

    /// <summary>Renames tables and fields in the rule's content: the filter condition and the destination table.</summary>
    protected virtual void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            return;
        FilterCond = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, FilterCond);
        ChangDtNameWithNewOne_(ref DtNameDest, replaceDtName, false);
    }

    /// <summary>Lets the expressions use every loaded data table and the data tables of the template.</summary>
    protected void _getRelaDts()
    {
        var names = DBTables.Select(t => t.Name).ToList();
        foreach (ESRtTable t in RtTables)
            if (!string.IsNullOrEmpty(t.Name) && !names.Contains(t.Name, StringComparer.OrdinalIgnoreCase)) names.Add(t.Name);
        m_oExp.SetDts(string.Join(",", names));
    }

    /// <summary>Forgets the expressions parsed so far.</summary>
    protected void ClearAllExpr_()
    {
        m_oAllExpr = m_oDoc.CreateElement("root");
        m_oFormTabs.Clear();
    }

    /// <summary>
    /// Replaces a renamed table in a comma list of table names (replaceDtName "old:new"); with
    /// bracket, or where the list holds the name [bracketed], the new name is bracketed.
    /// </summary>
    protected internal static void ChangDtNameWithNewOne_(ref string dtNames, string replaceDtName, bool bracket)
    {
        if (string.IsNullOrEmpty(replaceDtName) || string.IsNullOrEmpty(dtNames)) return;
        foreach (string pair in replaceDtName.Split(','))
        {
            int p = pair.IndexOf(':');
            if (p <= 0) continue;
            string o = pair.Substring(0, p).Trim().Trim('[', ']'), n = pair.Substring(p + 1).Trim().Trim('[', ']');
            dtNames = string.Join(",", dtNames.Split(',').Select(s =>
                string.Equals(s.Trim().Trim('[', ']'), o, StringComparison.OrdinalIgnoreCase) ? (bracket || s.Trim().StartsWith("[") ? "[" + n + "]" : n) : s));
        }
    }
    /// <summary>The same, called on a rule (this.ChangDtNameWithNewOne_, base.ChangDtNameWithNewOne_).</summary>
    protected void ChangDtNameWithNewOne_(ref string dtNames, string replaceDtName, bool? bracket = false) =>
        ChangDtNameWithNewOne_(ref dtNames, replaceDtName, bracket == true);
    #endregion

    #region parsing expressions
    /// <summary>
    /// Parses a condition into the clause (e.g. "where"): sql gets its plain part and having its
    /// aggregating part. Throws ESUserInputException when the expression is not valid.
    /// </summary>
    protected void _ParseExpression(ref XmlElement allExpr, string expr, ESRuleDataType type, ref string sql, ref string having, string clause)
    {
        // What is split into where and having parts is a condition, whatever type the caller names.
        if (!type.IsLogic) type = ESRuleDataType.esBool;
        sql = having = "";
        XmlElement spec = Parse_(ref allExpr, expr, type, true, ref sql, ref having);
        if (spec != null) Collect_(allExpr, spec, clause);
    }

    /// <summary>As above; hasAggregate tells whether the condition has an aggregating part (which has no place in a where clause).</summary>
    protected void _ParseExpression(ref XmlElement allExpr, string expr, ESRuleDataType type, ref string sql, ref bool hasAggregate, string clause)
    {
        string having = "";
        _ParseExpression(ref allExpr, expr, type, ref sql, ref having, clause);
        hasAggregate = having != "";
    }

    /// <summary>
    /// Parses a value expression: sql gets its SQL, usesTables whether it reads data table fields,
    /// specNode its spec (for the caller's fld element, registered with AppendExprNode). With a
    /// clause the spec is collected under it at once.
    /// </summary>
    protected void _ParseExpression(ref XmlElement allExpr, string expr, ESRuleDataType type, ref string sql, ref bool usesTables, ref XmlElement specNode, string clause = "")
    {
        sql = "";
        string agg = "";
        specNode = Parse_(ref allExpr, expr, type, false, ref sql, ref agg);
        usesTables = specNode != null && specNode.SelectSingleNode("tag") != null;
        if (specNode != null && !string.IsNullOrEmpty(clause)) Collect_(allExpr, specNode, clause);
    }

    private XmlElement Parse_(ref XmlElement allExpr, string expr, ESRuleDataType type, bool split, ref string sql, ref string agg)
    {
        if (allExpr == null) allExpr = m_oDoc.CreateElement("root");
        if (string.IsNullOrEmpty(expr)) return null;
        string parsed = "", specXml = "";
        if (!m_oExp.Verify(type, expr, ref parsed) || !m_oExp.GetSpec(parsed, DbType, ref specXml, ref sql, ref agg, split))
            throw new ESUserInputException(m_oExp.ErrDescription);
        var doc = new XmlDocument();
        doc.LoadXml(specXml);
        XmlElement spec = (XmlElement)allExpr.OwnerDocument.ImportNode(doc.DocumentElement, true);
        spec.SetAttribute("expr", expr);
        AddRela_(spec);
        return spec;
    }

    /// <summary>Adds the data tables and fields (tag) and template tables and fields (rtf) a parsed expression uses to Rela.</summary>
    private void AddRela_(XmlElement spec)
    {
        foreach (XmlElement t in spec.SelectNodes(".//tag"))
        {
            Pubfunc.f_appItemToList(t.GetAttribute("dtId"), ref Rela.RelaDataTables);
            Pubfunc.f_appItemToList(t.GetAttribute("fldId"), ref Rela.RelaDataFields);
        }
        foreach (XmlElement r in spec.SelectNodes(".//rtf"))
        {
            Pubfunc.f_appItemToList(r.GetAttribute("rttId"), ref Rela.RelaRtts);
            Pubfunc.f_appItemToList(r.GetAttribute("rtfId"), ref Rela.RelaRtfs);
        }
    }

    private void Collect_(XmlElement allExpr, XmlElement node, string clause)
    {
        XmlElement c = allExpr.SelectSingleNode(clause) as XmlElement;
        if (c == null) c = (XmlElement)allExpr.AppendChild(allExpr.OwnerDocument.CreateElement(clause));
        c.AppendChild(node.OwnerDocument == allExpr.OwnerDocument ? node : allExpr.OwnerDocument.ImportNode(node, true));
    }

    /// <summary>Registers a parsed expression's element (with its spec inside) under a clause, such as "select"; what it uses goes to Rela.</summary>
    protected void AppendExprNode(XmlElement node, string clause)
    {
        if (node == null) return;
        Collect_(m_oAllExpr, node, clause);
        AddRela_(node);
    }
    /// <summary>Registers a parsed expression's element under a clause of the scope root (a copy, so the element stays where it is).</summary>
    protected void WrapFromValidOrViewOrUseInTempStorge_(XmlElement node, string clause, ref XmlElement root)
    {
        if (node == null) return;
        if (root == null) root = m_oDoc.CreateElement("root");
        Collect_(root, (XmlElement)node.CloneNode(true), clause);
    }
    /// <summary>Registers a parsed element (or the spec XML of one) under a clause, so its tables and parameters count.</summary>
    protected void ChangeSubNodeFieldName(XmlElement node, string clause) => AppendExprNode(node, clause);
    protected void ChangeSubNodeFieldName(string specXml, string clause)
    {
        if (string.IsNullOrEmpty(specXml)) return;
        var doc = new XmlDocument();
        doc.LoadXml(specXml);
        AppendExprNode((XmlElement)m_oAllExpr.OwnerDocument.ImportNode(doc.DocumentElement, true), clause);
    }
    protected void _setNodeProp_(XmlElement node, string clause) => ChangeSubNodeFieldName(node, clause);
    protected void _setNodeProp_(string specXml, string clause) => ChangeSubNodeFieldName(specXml, clause);

    /// <summary>Runs the compile of a condition; a fault is left in ErrInfo instead of thrown ("" then).</summary>
    protected string CondSpec_(Func<string> compile)
    {
        try
        {
            return compile();
        }
        catch (Exception e)
        {
            SetErr(e.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }

    // The names the rule types use for it.
    protected void WrapFromValidOrViewOrUseInTempStorge_(XmlElement node, string clause) => AppendExprNode(node, clause);
    protected void SetVarInfo_(XmlElement node, string clause) => AppendExprNode(node, clause);
    protected void _initPara(XmlElement node, string clause) => AppendExprNode(node, clause);
    protected void _saveSql(XmlElement node, string clause) => AppendExprNode(node, clause);
    protected void _MakePoint(XmlElement node, string clause) => AppendExprNode(node, clause);
    protected void _initPara(string specXml, string clause) => ChangeSubNodeFieldName(specXml, clause);
    protected void _MakePoint(string specXml, string clause) => ChangeSubNodeFieldName(specXml, clause);
    protected void getSql_procSelVar_(XmlElement node, string clause) => AppendExprNode(node, clause);
    protected void getSql_procSelVar_(string specXml, string clause) => ChangeSubNodeFieldName(specXml, clause);

    /// <summary>True when the node holds an aggregating expression.</summary>
    protected internal bool HasAggregateFunc(XmlElement node) =>
        node != null && (node.GetAttribute("agg") == "1" || node.SelectSingleNode(".//*[@agg='1']") != null);
    protected bool getSql_hasGrpFunc_(XmlElement node) => HasAggregateFunc(node);
    protected bool haveAggregation_(XmlElement node) => HasAggregateFunc(node);

    /// <summary>True when the node's expressions use parameters (variables or form fields).</summary>
    protected bool _hasVariable(XmlElement node) => node != null && node.SelectSingleNode(".//params/p") != null;

    /// <summary>True when the expressions use the current date or time.</summary>
    protected bool _esExpUseTime(XmlElement node) =>
        node != null && node.SelectSingleNode(".//params/p[@paramname='{vDate}' or @paramname='{vNow}']") != null;
    #endregion

    #region assembling SQL
    /// <summary>
    /// Adds the data tables to froms (key and value "[name]", or the open form's rows of a table
    /// of the rule's template, see FormRows_): those the parsed expressions use, or, when onlyUsed
    /// is false, all loaded ones.
    /// </summary>
    protected void getSql_getFrom(ref Dictionary<string, string> froms, bool onlyUsed = true, XmlElement scope = null)
    {
        var names = new List<string>();
        foreach (XmlElement t in (scope ?? m_oAllExpr).SelectNodes(".//tag"))
            names.Add(t.GetAttribute("dtName"));
        if (!onlyUsed)
            names.AddRange(DBTables.Select(t => t.Name));
        foreach (string n in names.Where(n => n != "").Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string key = _AddSquareBrackets(n);
            if (!froms.Keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase))) froms.Add(key, FormRows_(key) ?? key);
        }
    }

    /// <summary>
    /// In the spec for a form open in the client (FormDataIn 0; not query rules, whose tables are
    /// the database's), a table of the rule's template is read from the form's rows: the temp table
    /// the rule agent copies them into (a column F and the field's id per field), its columns named
    /// as the table's fields; the table is listed in the spec's rtts (getSpec_). Null for other tables.
    /// </summary>
    private string FormRows_(string table)
    {
        if (m_oExp.FormDataIn != 0 || this is cRuleQry || string.IsNullOrEmpty(RtId)) return null;
        if (m_oFormTables == null)
        {
            ESRtTableRepo rtRepo = new ESRtTableRepo();
            rtRepo.Connect(DBHelper.CreateDba(m_oConnState).InOpenTrans);
            m_oFormTables = rtRepo.GetAll(RtId);
            if (m_oFormTables == null) throw new ESProgException(rtRepo.ErrDescription);
        }
        ESRtTable t = m_oFormTables.FirstOrDefault(x => string.Equals(_AddSquareBrackets(x.Name), table, StringComparison.OrdinalIgnoreCase));
        if (t == null) return null;
        if (!m_oFormTabs.Contains(t)) m_oFormTabs.Add(t);
        return "(select " + string.Join(",", t.Fields.Select(f => "[F" + f.Id + "] as " + _AddSquareBrackets(f.Name)))
            + " from " + getTabAlias_(enum_fromTableType.tbTempTable, t.Id) + ")";
    }

    /// <summary>The templates a data table belongs to (its MapByRtIds), or none when it is not loaded.</summary>
    private string[] Rts_(string table)
    {
        ESDBTable dt = DBTables.FirstOrDefault(t => string.Equals(_AddSquareBrackets(t.Name), table, StringComparison.OrdinalIgnoreCase));
        if (dt == null) return new string[0];
        return (dt.MapByRtIds ?? "").Split(',').Where(s => s != "").ToArray();
    }

    private IEnumerable<string> FormTables_(Dictionary<string, string> froms) =>
        froms.Where(f => f.Key == f.Value && Rts_(f.Key).Contains(RtId)).Select(f => f.Key);

    /// <summary>Tables of one template hold the rows of the same records: joins the tables in froms that share a template on the record id.</summary>
    protected void getSql_getJoinRcId(ref List<string> wheres, Dictionary<string, string> froms)
    {
        string rc = _sysFldName(CESEnum_SysFld.sysRcId);
        var tables = froms.Where(f => f.Key == f.Value).Select(f => f.Key).ToList();
        for (int i = 1; i < tables.Count; i++)
            for (int j = 0; j < i; j++)
                if (Rts_(tables[i]).Intersect(Rts_(tables[j]), StringComparer.OrdinalIgnoreCase).Any())
                {
                    string cond = string.Format("{0}.{1}={2}.{1}", tables[j], rc, tables[i]);
                    if (!wheres.Contains(cond)) wheres.Add(cond);
                    break;
                }
    }

    /// <summary>
    /// With the form's data in the database, the tables of the rule's template are limited to the current record;
    /// on an open form, so is a table of it that stays the database's (a destination the rule changes there).
    /// </summary>
    protected void getSql_formVarInDB(ref Dictionary<string, string> froms, ref List<string> wheres, XmlElement scope = null)
    {
        List<string> tables = FormTables_(froms).ToList();
        if (m_oExp.FormDataIn != 1 && tables.Count == 0) return;
        string rc = _sysFldName(CESEnum_SysFld.sysRcId);
        foreach (string t in tables)
        {
            string cond = string.Format("{0}.{1}={2}", t, rc, cst_SysVar_RcId);
            if (!wheres.Contains(cond)) wheres.Add(cond);
        }
        AddParam_(scope, cst_SysVar_RcId, (int)Enum_ParamType.esParamRcId, (int)Enum_ExpDataType.esDTypeString);
    }

    /// <summary>
    /// When the expressions read the record's own variables (fill time, state, ...), adds the
    /// records table under its alias and ties it to the current record and to the template's tables.
    /// </summary>
    protected void getSql_procSysVar_case(ref Dictionary<string, string> froms, ref List<string> wheres, XmlElement scope = null)
    {
        if ((scope ?? m_oAllExpr).SelectSingleNode(".//*[@case='1']") == null) return;
        string alias = getTabAlias_(enum_fromTableType.tbRepCase);
        if (!froms.ContainsKey(alias)) froms.Add(alias, cst_SysTab_Repcases);
        string rc = _sysFldName(CESEnum_SysFld.sysRcId);
        var conds = FormTables_(froms).Select(t => string.Format("{0}.RcId={1}.{2}", alias, t, rc)).ToList();
        if (conds.Count == 0)
        {
            conds.Add(string.Format("{0}.RcId={1}", alias, cst_SysVar_RcId));
            AddParam_(scope, cst_SysVar_RcId, (int)Enum_ParamType.esParamRcId, (int)Enum_ExpDataType.esDTypeString);
        }
        foreach (string c in conds) if (!wheres.Contains(c)) wheres.Add(c);
    }

    /// <summary>Adds a parameter (p element, as the expression client writes them) to a spec's params element, once.</summary>
    protected void _getSpec_newParam(ref XmlElement pars, Enum_ParamType symbol, Enum_ExpDataType baseType, string name)
    {
        if (pars.SelectSingleNode("p[@paramname='" + name.Replace("'", "") + "']") != null) return;
        XmlElement p = (XmlElement)pars.AppendChild(pars.OwnerDocument.CreateElement("p"));
        p.SetAttribute("paramsymbol", ((int)symbol).ToString());
        p.SetAttribute("basetype", ((int)baseType).ToString());
        p.SetAttribute("paramname", name);
        p.SetAttribute("desc", "");
    }

    private void AddParam_(XmlElement scope, string name, int symbol, int baseType)
    {
        XmlElement root = scope ?? m_oAllExpr;
        if (root.SelectSingleNode(".//params/p[@paramname='" + name + "']") != null) return;
        XmlElement spec = root.OwnerDocument.CreateElement("spec");
        XmlElement ps = (XmlElement)spec.AppendChild(root.OwnerDocument.CreateElement("params"));
        XmlElement p = (XmlElement)ps.AppendChild(root.OwnerDocument.CreateElement("p"));
        p.SetAttribute("paramsymbol", symbol.ToString());
        p.SetAttribute("basetype", baseType.ToString());
        p.SetAttribute("paramname", name);
        p.SetAttribute("desc", "");
        Collect_(root, spec, "sys");
    }

    /// <summary>
    /// When the selected expressions aggregate, hasAggregate is set and groupBy gets the selected
    /// expressions that do not aggregate and read data tables (with includeUserValues also those
    /// that only use parameters); expressions on destTable are left out.
    /// </summary>
    protected void getSql_getGroupBy(ref bool hasAggregate, ref List<string> groupBy, XmlElement scope = null, bool includeUserValues = false, string destTable = "")
    {
        XmlElement root = scope ?? m_oAllExpr;
        var specs = root.SelectNodes(".//select//spec").Cast<XmlElement>().ToList();
        hasAggregate = specs.Any(s => s.GetAttribute("agg") == "1");
        if (!hasAggregate) return;
        foreach (XmlElement s in specs.Where(s => s.GetAttribute("agg") != "1"))
        {
            string sql = s.GetAttribute("sql");
            bool readsTables = s.SelectSingleNode("tag") != null;
            if (sql == "" || (!readsTables && !(includeUserValues && _hasVariable(s)))) continue;
            if (!string.IsNullOrEmpty(destTable) && sql.IndexOf(_AddSquareBrackets(destTable) + ".", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (!groupBy.Contains(sql)) groupBy.Add(sql);
        }
    }

    /// <summary>
    /// The rule's join condition (&lt;JoinCond&gt; with left/right pairs) as an explicit join of
    /// its tables, which leave froms; "" without a join condition.
    /// </summary>
    protected string _getSql_JoinCondSql(Dictionary<string, string> froms, List<string> wheres)
    {
        var pairs = JoinPairs_(JoinCond_());
        if (pairs.Count == 0) return "";
        var joined = new List<string>();
        string sql = "";
        // Pairs that reach a table already in the join go first, so each table joins once.
        while (pairs.Count > 0)
        {
            var pair = pairs.FirstOrDefault(p => joined.Contains(Table_(p.Key)) || joined.Contains(Table_(p.Value))).Key != null
                ? pairs.First(p => joined.Contains(Table_(p.Key)) || joined.Contains(Table_(p.Value))) : pairs[0];
            pairs.Remove(pair);
            string a = Table_(pair.Key), b = Table_(pair.Value), on = Fld_(pair.Key) + "=" + Fld_(pair.Value);
            if (joined.Contains(a) && joined.Contains(b)) { wheres.Add(on); continue; }
            if (joined.Count == 0) { sql = a; joined.Add(a); }
            else if (!joined.Contains(a) && !joined.Contains(b)) { sql += " cross join " + a; joined.Add(a); }
            string next = joined.Contains(a) ? b : a;
            sql += " inner join " + next + " on " + on;
            joined.Add(next);
        }
        foreach (string t in joined)
        {
            string key = froms.Keys.FirstOrDefault(k => string.Equals(k, t, StringComparison.OrdinalIgnoreCase));
            if (key != null) froms.Remove(key);
        }
        return sql;
    }

    private string JoinCond_()
    {
        FieldInfo f = GetType().GetField("JoinCond");
        return f?.GetValue(this) as string ?? "";
    }

    private static List<KeyValuePair<string, string>> JoinPairs_(string joinCond)
    {
        var r = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrEmpty(joinCond)) return r;
        var doc = new XmlDocument();
        doc.LoadXml(joinCond);
        foreach (XmlNode n in doc.DocumentElement.ChildNodes)
            if (n is XmlElement e && e.GetAttribute("left") != "" && e.GetAttribute("right") != "")
                r.Add(new KeyValuePair<string, string>(e.GetAttribute("left"), e.GetAttribute("right")));
        return r;
    }

    private string Table_(string fldRef)
    {
        string[] p = fldRef.Split('.');
        return _AddSquareBrackets(p.Length >= 2 ? p[p.Length - 2].Trim() : p[0].Trim());
    }

    private string Fld_(string fldRef)
    {
        string[] p = fldRef.Split('.');
        return Table_(fldRef) + "." + _AddSquareBrackets(p[p.Length - 1].Trim());
    }

    /// <summary>The join condition's pairs as one condition: "a=b and c=d".</summary>
    protected string getSql_ParseJoin_(string joinCond) =>
        string.Join(" and ", JoinPairs_(joinCond).Select(p => p.Key + "=" + p.Value));

    /// <summary>The filter condition and the join condition's pairs as one condition.</summary>
    protected string _CombineFilterAndJoin(string filterCond, string joinCond)
    {
        string join = getSql_ParseJoin_(joinCond);
        if (string.IsNullOrEmpty(filterCond)) return join;
        return string.IsNullOrEmpty(join) ? filterCond : "(" + filterCond + ") and " + join;
    }

    /// <summary>The alias a kind of source table has in the rule's SQL (as RulePubFunc.GetTabAlias_).</summary>
    protected string getTabAlias_(enum_fromTableType tabType, int rttId = 0, string dtName = "")
    {
        string sAlias = "t_" + (RtId ?? "").Replace(".", "_");
        switch (tabType)
        {
            case enum_fromTableType.tbTempTable:
                return "#" + sAlias + "_repvar_" + rttId;
            case enum_fromTableType.tbFormVar:
                if (!string.IsNullOrEmpty(dtName) && dtName.StartsWith("[")) dtName = dtName.Substring(1, dtName.Length - 2);
                return "t_sysVar_Case" + (string.IsNullOrEmpty(dtName) ? "" : "_" + dtName);
            case enum_fromTableType.tbRepCase:
                return "t_sysVar_Case";
            case enum_fromTableType.tbThisFormData:
                return sAlias + "_thisCaseVar_" + rttId;
        }
        throw new ESProgException("Error in cRuleBase.getTabAlias_: " + tabType);
    }

    /// <summary>
    /// Joins a map: "value as key" (just the value where key and value are the same; the select
    /// items of a Word rule are named so by default), or without withKey values only; bracketKey
    /// brackets the keys.
    /// </summary>
    protected internal string Set2String_(Dictionary<string, string> items, string sep, bool withKey = true, string keyOp = " as ", bool bracketKey = false)
    {
        return string.Join(sep, items.Select(kv =>
        {
            string key = bracketKey ? _AddSquareBrackets(kv.Key) : kv.Key;
            return !withKey || kv.Key == kv.Value ? kv.Value : kv.Value + keyOp + key;
        }));
    }
    protected internal string Set2String_(List<string> items, string sep) => string.Join(sep, items);
    protected internal string HashKey2String(Dictionary<string, string> items, string sep) => string.Join(sep, items.Keys);

    /// <summary>A name in square brackets (left as it is when it starts with one).</summary>
    protected string _AddSquareBrackets(string name) =>
        string.IsNullOrEmpty(name) ? "" : name.StartsWith("[") ? name : "[" + name + "]";

    /// <summary>The name of a system column of the data tables.</summary>
    protected string _sysFldName(CESEnum_SysFld fld)
    {
        switch (fld)
        {
            case CESEnum_SysFld.sysRcId: return "ExcelServerRcId";
            case CESEnum_SysFld.sysWiId: return "ExcelServerWiId";
            case CESEnum_SysFld.sysRc1: return "ExcelServerRc1";
            case CESEnum_SysFld.sysRtId: return "ExcelServerRtId";
            case CESEnum_SysFld.sysRn: return "ExcelServerRn";
            case CESEnum_SysFld.sysCn: return "ExcelServerCn";
            default: return "ExcelServerCHG";
        }
    }

    /// <summary>With UseIsNull, a number or text value is read as 0 or '' where it is null.</summary>
    protected void _AddIsNull(CESEnum_BaseType baseType, ref string expr)
    {
        if (!UseIsNull || string.IsNullOrEmpty(expr)) return;
        if (baseType == CESEnum_BaseType.esBaseTypeNum) expr = "isnull(" + expr + ",0)";
        else if (baseType == CESEnum_BaseType.esBaseTypeString || baseType == CESEnum_BaseType.esBaseTypeNText) expr = "isnull(" + expr + ",N'')";
    }

    /// <summary>The base type of a data table field named "table.field" (text when unknown).</summary>
    protected CESEnum_BaseType _getFldBaseType(string fldRef)
    {
        string[] p = (fldRef ?? "").Split('.');
        if (p.Length >= 2)
        {
            ESDBTable dt = DBTables.FirstOrDefault(t => string.Equals(t.Name, p[p.Length - 2].Trim('[', ']'), StringComparison.OrdinalIgnoreCase));
            ESDBField f = dt?.Fields.Cast<ESDBField>().FirstOrDefault(x => string.Equals(x.Name, p[p.Length - 1].Trim('[', ']'), StringComparison.OrdinalIgnoreCase));
            if (f != null) return f.BaseType;
        }
        return CESEnum_BaseType.esBaseTypeString;
    }
    #endregion

    #region specs
    /// <summary>
    /// Completes a spec element with what the collected expressions (of scope, or all) use: the
    /// parameters (params/p) and the template tables and fields (rtts/t/f) the rule agent loads
    /// for the record, with the tables read from the open form's rows; DBType gives the SQL dialect.
    /// </summary>
    protected void getSpec_(ref XmlElement spec, bool useDb, XmlElement scope = null, Enum_esExpUseFor usage = Enum_esExpUseFor.esExpUseForUnknow, bool noRtts = false)
    {
        XmlElement root = scope ?? m_oAllExpr;
        XmlDocument doc = spec.OwnerDocument;
        spec.SetAttribute("DBType", ((int)DbType).ToString());
        if (usage != Enum_esExpUseFor.esExpUseForUnknow) spec.SetAttribute("useFor", ((int)usage).ToString());
        XmlElement ps = spec.SelectSingleNode("params") as XmlElement ?? (XmlElement)spec.AppendChild(doc.CreateElement("params"));
        foreach (XmlElement p in root.SelectNodes(".//params/p"))
            if (ps.SelectSingleNode("p[@paramname='" + p.GetAttribute("paramname").Replace("'", "") + "']") == null)
                ps.AppendChild(doc.ImportNode(p, true));
        if (noRtts) return;
        XmlElement rtts = spec.SelectSingleNode("rtts") as XmlElement ?? (XmlElement)spec.AppendChild(doc.CreateElement("rtts"));
        var rtfs = root.SelectNodes(".//rtf").Cast<XmlElement>().Select(r => new[] { r.GetAttribute("rttId"), r.GetAttribute("rtfId") })
            .Concat(m_oFormTabs.SelectMany(ft => ft.Fields.Select(f => new[] { ft.Id.ToString(), f.Id.ToString() })));
        foreach (string[] r in rtfs)
        {
            string rtt = r[0], rtf = r[1];
            XmlElement t = rtts.SelectSingleNode("t[@id='" + rtt + "']") as XmlElement;
            if (t == null)
            {
                t = (XmlElement)rtts.AppendChild(doc.CreateElement("t"));
                t.SetAttribute("id", rtt);
                if (UseTrans >= 0) t.SetAttribute("useTrans", UseTrans.ToString());
            }
            if (t.SelectSingleNode("f[@id='" + rtf + "']") == null)
                ((XmlElement)t.AppendChild(doc.CreateElement("f"))).SetAttribute("id", rtf);
        }
    }

    /// <summary>A new spec element for sql, completed by getSpec_; caxDocType is kept for CAX rules, paramPart marks a spec whose values come from the parameter part (declared as its &lt;ProcParams&gt; parameter).</summary>
    protected XmlElement getSpec_(string sql, bool useDb = false, int caxDocType = 0, XmlElement scope = null, bool paramPart = false)
    {
        XmlElement spec = m_oDoc.CreateElement("spec");
        spec.SetAttribute("usedb", useDb ? "1" : "0");
        if (!string.IsNullOrEmpty(sql)) spec.SetAttribute("sql", sql);
        if (caxDocType != 0) spec.SetAttribute("caxDocType", caxDocType.ToString());
        if (paramPart) spec.SetAttribute("paramPart", "1");
        getSpec_(ref spec, useDb, scope);
        XmlElement pars = (XmlElement)spec.SelectSingleNode("params");
        if (paramPart) _getSpec_newParam(ref pars, Enum_ParamType.esParamProcParams, Enum_ExpDataType.esDTypeString, cst_SysVar_Pro_Func_Params);
        return spec;
    }

    /// <summary>
    /// The spec of a condition of the rule (execution, start or stop condition): expr (renamed by
    /// the renames, in place) is parsed over the tables dts of template rtId and written as a
    /// where condition with its parameters; with asSpec the spec element, else just the SQL.
    /// </summary>
    protected string getSqlOfSatisfyCond_(CESTypeConnState st, string rtId, ref string expr, string dts, string replaceDtName = "", string replaceFldNames = "", bool asSpec = true)
    {
        if (string.IsNullOrEmpty(expr)) return "";
        Init(st, dts, rtId, replaceDtName, replaceFldNames);
        expr = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, expr);
        m_oExp.FormDataIn = 1;
        string where = "", having = "";
        _ParseExpression(ref m_oAllExpr, expr, ESRuleDataType.esBool, ref where, ref having, "where");
        var froms = new Dictionary<string, string>();
        var wheres = new List<string>();
        if (where != "") wheres.Add("(" + where + ")");
        getSql_getFrom(ref froms, true);
        getSql_procSysVar_case(ref froms, ref wheres);
        getSql_getJoinRcId(ref wheres, froms);
        getSql_formVarInDB(ref froms, ref wheres);
        string sql = "select count(*)" + (froms.Count > 0 ? " from " + Set2String_(froms, ",", true) : "")
            + (wheres.Count > 0 ? " where " + string.Join(" and ", wheres) : "") + (having != "" ? " having " + having : "");
        if (!asSpec) return sql;
        return getSpec_(sql, true).OuterXml;
    }
    /// <summary>As getSqlOfSatisfyCond_, for the workflow's link conditions: "" with the error in ErrInfo when the condition does not compile.</summary>
    internal string aol(CESTypeConnState st, string rtId, ref string expr, string dts, string replaceDtName = "", string replaceFldNames = "", bool asSpec = true)
    {
        try
        {
            return getSqlOfSatisfyCond_(st, rtId, ref expr, dts, replaceDtName, replaceFldNames, asSpec);
        }
        catch (Exception e)
        {
            SetErr(e.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }
    protected string _getSpec(CESTypeConnState st, string rtId, ref string expr, string dts, string replaceDtName = "", string replaceFldNames = "", bool asSpec = true)
        => getSqlOfSatisfyCond_(st, rtId, ref expr, dts, replaceDtName, replaceFldNames, asSpec);
    protected string _parseString(CESTypeConnState st, string rtId, ref string expr, string dts, string replaceDtName = "", string replaceFldNames = "", bool asSpec = true)
        => getSqlOfSatisfyCond_(st, rtId, ref expr, dts, replaceDtName, replaceFldNames, asSpec);
    protected string _modiFilterCond(CESTypeConnState st, string rtId, ref string expr, string dts, string replaceDtName = "", string replaceFldNames = "", bool asSpec = true)
        => getSqlOfSatisfyCond_(st, rtId, ref expr, dts, replaceDtName, replaceFldNames, asSpec);
    protected string ParseMacroVarInExpr(CESTypeConnState st, string rtId, ref string expr, string dts, string replaceDtName = "", string replaceFldNames = "", bool asSpec = true)
        => getSqlOfSatisfyCond_(st, rtId, ref expr, dts, replaceDtName, replaceFldNames, asSpec);
    protected string GetCalcResultWithCond(CESTypeConnState st, string rtId, ref string expr, string dts, string replaceDtName = "", string replaceFldNames = "", bool asSpec = true)
        => getSqlOfSatisfyCond_(st, rtId, ref expr, dts, replaceDtName, replaceFldNames, asSpec);
    #endregion

    #region descriptions
    /// <summary>Adds to a description node a segment of its text shown in a colour.</summary>
    protected void _makeDesc_newRGBNode(ref XmlElement node, string text, int r, int g, int b)
    {
        XmlElement c = (XmlElement)node.AppendChild(node.OwnerDocument.CreateElement("c"));
        c.SetAttribute("txt", text ?? "");
        c.SetAttribute("r", r.ToString());
        c.SetAttribute("g", g.ToString());
        c.SetAttribute("b", b.ToString());
    }

    /// <summary>When the rule runs: the names of the codes in Op, then a line break.</summary>
    protected string _makeDesc_uruleTrigger()
    {
        var names = (Op ?? "").Split(',').Where(s => int.TryParse(s, out _)).Select(s => ((Enum_esRuleOp)int.Parse(s)).ToString());
        string s2 = string.Join(",", names);
        return s2 == "" ? "" : s2 + cstRtn;
    }

    /// <summary>The rule's condition for its description (cut when long).</summary>
    protected string _makeDesc_where() => _makeDesc_autoCut(_CombineFilterAndJoin(FilterCond, JoinCond_()));

    /// <summary>A text cut to 200 characters with "..." for descriptions.</summary>
    protected string _makeDesc_autoCut(string text)
    {
        const int max = 200;
        if (string.IsNullOrEmpty(text) || text.Length <= max) return text ?? "";
        return text.Substring(0, max) + "...";
    }

    /// <summary>Adds the fill description on a new line of desc and returns it.</summary>
    protected string _makeDesc_fillManner(string fillDesc, ref string desc)
    {
        string s = _makeDesc_autoCut(fillDesc);
        if (s != "") desc += cstRtn + s;
        return s;
    }

    /// <summary>Adds the condition on a new line of the description.</summary>
    protected void _makeDesc_getDataFromWhere(ref string desc, string where)
    {
        if (!string.IsNullOrEmpty(where)) desc += cstRtn + where;
    }
    #endregion
}
