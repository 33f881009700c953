/*
 * Models a new-word rule: its field assignments (destination field id, name and expression) kept
 * in ESRuleNewWord_FillManner, plus a destination table name, a quick-open flag and an execution
 * condition. _GenSpec compiles the rule into spec XML. _PreCompile sets up the expression context
 * on the destination table and applies renames, then getSql builds one select per mode from the
 * assignments and FilterCond. MakeDesc turns the same content into colored description XML stored
 * in RuleDesc, and Translate2Xml writes the rule as a Rule element with a Manners child.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using System.Data;
using ObraVan;
using ClESRule;


/// <summary>
/// Ordered list of assignments, each keyed by its destination field id as text.
/// </summary>
public class ESRuleNewWord_FillManner : BOList<CESType_URuleFillRt>
{
    public ESRuleNewWord_FillManner()
        : base()
    {

    }

    /// <summary>
    /// Built on first read when there are items and no cached text; Add does not touch the cache,
    /// and MakeDesc rebuilds it.
    /// </summary>
    public string Desc
    {
        get
        {
            if (this.Count > 0 && string.IsNullOrEmpty(m_sDesc))
            {
                MakeDesc();
            }
            return m_sDesc;
        }
    }

    /// <summary>
    /// rttId and style default to 0 and simple; the key is rtfIdDest as text, e.g. "12".
    /// </summary>
    public void Add(int rtfIdDest, string fldName, string expr, bool ifIndex, CESEnum_BaseType baseType,
        int rttId = 0, CESEnum_TabStyle style = CESEnum_TabStyle.simple)
    {
        CESType_URuleFillRt c = new CESType_URuleFillRt();
        c.RtfIdDest = rtfIdDest;
        c.FldName = fldName;
        c.Expr = expr;
        c.IfIndex = ifIndex;
        c.BaseType = baseType;
        c.RttId = rttId;
        c.Style = style;

        this.Add(rtfIdDest.ToString(), c, rtfIdDest);
    }

    /// <summary>
    /// Writes one line per item: four spaces, the field name, " = ", then the expression. Lines are
    /// joined by Environment.NewLine with no trailing break, e.g. A with 1 and B with x+1 give "
    /// A = 1" and "    B = x+1". An empty list gives an empty string.
    /// </summary>
    public void MakeDesc()
    {
        string desc = "";
        string tmp = "";
        CESType_URuleFillRt item = null;
        for (int i = 0; i < this.Count; i++)
        {
            item = this.Item(i);
            tmp = string.Format("    {0} = {1}", item.FldName, item.Expr);
            if (i > 0)
            {
                desc += Environment.NewLine;
            }
            desc += tmp;
        }

        m_sDesc = desc;
    }

    /// <summary>
    /// Rewrites every expression in place with the renamed tables or fields, then rebuilds the
    /// text; with both arguments empty, nothing changes.
    /// </summary>
    internal void ExpandNameInDesc(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }

        string xx = "";
        CESType_URuleFillRt item = null;
        for (int i = 0; i < this.Count; i++)
        {
            item = this.Item(i);
            xx = RulePubFunc.ReplaceNameInExpr(item.Expr, replaceDtName, replaceFldNames);
            item.Expr = xx;
        }
        MakeDesc();
    }

    /// <summary>
    /// One Manner element per item, using the attribute names cRuleNewCaseRepo._Translate reads;
    /// ifIndex is written as 1 or 0 and BaseType as its integer value.
    /// </summary>
    internal XmlElement Translate2Xml(XmlDocument xmlDoc)
    {
        XmlElement manners = xmlDoc.CreateElement("Manners");

        XmlElement manner = null;
        foreach (CESType_URuleFillRt m in this)
        {
            manner = xmlDoc.CreateElement("Manner");
            manners.AppendChild(manner);

            manner.SetAttribute("FldName", m.FldName);
            manner.SetAttribute("expr", m.Expr);
            manner.SetAttribute("ifIndex", m.IfIndex ? "1" : "0");
            manner.SetAttribute("BaseType", ((int)m.BaseType).ToString());
            manner.SetAttribute("DTName", m.DtName);
        }

        return manners;
    }

    private string m_sDesc = "";

}

/// <summary>
/// Rule whose assignments fill fields of the destination table RtIdDest; the constructor fixes
/// RuleType to eRuleNewWord.
/// </summary>
public class cRuleNewWord : cRuleBase
{
    public ESRuleNewWord_FillManner FillManner
    {
        get
        {
            return this.m_oFillManner;
        }
    }
    private ESRuleNewWord_FillManner m_oFillManner = new ESRuleNewWord_FillManner();

    public string RtNameDest = "";

    public bool IfQuickOpen = false;

    public string ExecCond = "";

    public cRuleNewWord()
    {
        RuleType = Enum_RuleType.eRuleNewWord;
    }

    /// <summary>
    /// Sets up the expression context against RtIdDest, so assignments and conditions are read in
    /// the destination table, then applies renames when either list is given.
    /// </summary>
    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        this.Init(st, "", RtIdDest, replaceDtName, replaceFldNames);
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
        {
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
    }

    /// <summary>
    /// Renames the base content first, then the assignment expressions, then ExecCond through
    /// m_oExp, and rebuilds the description last so it shows the new names.
    /// </summary>
    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }

        //同FilterCond
        base._ReplaceNameInContent(replaceDtName, replaceFldNames);

        FillManner.ExpandNameInDesc(replaceDtName, replaceFldNames);

        this.ExecCond = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName,
            replaceFldNames, this.ExecCond);

        MakeDesc();
    }

    /// <summary>
    /// Works on a copy of ExecCond, so the ref call does not change the field; the returned text
    /// becomes the spec's cond element.
    /// </summary>
    private string _modiExcuteCond(CESTypeConnState st, string OrgDtName = "", string NewDtName = "")
    {
        string excuteCond = this.ExecCond;

        return this._modiFilterCond(st, this.RtId, ref excuteCond, "", OrgDtName, NewDtName, true);
    }

    /// <summary>
    /// Returns the spec XML: the SQL select for an open form (usedb 0) and for a saved record
    /// (usedb 1), plus a cond element when ExecCond is set. On error it records the message and
    /// returns an empty string.
    /// </summary>
    internal string _GenSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        try
        {
            // Must run before any SQL is built, so that renames are applied and the expression
            // context points at the destination table.
            _PreCompile(st, replaceDtName, replaceFldNames);

            XmlElement specs = m_xmlDoc.CreateElement("specs");

            //spec
            string sqlSpec = "";
            XmlElement spec_ = null;

            // The default false sets FormDataIn to 0, the open-form variant.
            getSql(out sqlSpec);

            spec_ = getSpec_(sqlSpec);
            specs.AppendChild(spec_);
            // The saved record's (usedb 1), which the rule agent reads without an open form.
            getSql(out sqlSpec, true);
            specs.AppendChild(getSpec_(sqlSpec, true));

            //execCond
            if (!string.IsNullOrEmpty(this.ExecCond))
            {
                // Assigning InnerXml parses the condition text as XML; malformed text throws and
                // lands in the catch, which returns an empty spec.
                XmlNode ecXml = specs.AppendChild(m_xmlDoc.CreateElement("cond"));
                ecXml.InnerXml = _modiExcuteCond(st, replaceDtName, replaceFldNames);
            }

            return specs.OuterXml;
        }
        catch (Exception e)
        {
            SetErr("Error in cRuleNewWord.GetSpec_: " + e.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }

    //select语句：只在一个临床主题表中查数
    private void getSql(out string sql, bool formDataIn = false)
    {
        //保存fld
        #region 保存fld
        Dictionary<string, string> dicFld = new Dictionary<string, string>();
        #endregion
        //保存fld和from中的过程变量，（fromDefine有附加的过程变量功能，也需要保存下来）
        #region 保存fld和from中的过程变量，（fromDefine有附加的过程变量功能，也需要保存下来）
        Dictionary<string, string> dicFrom = new Dictionary<string, string>();
        #endregion
        //保存WHERE后的表达式
        #region 保存WHERE后的表达式
        List<string> lstWhere = new List<string>();
        #endregion
        //保存GROUP BY；
        #region 保存GROUP BY后的表达式
        List<string> lstGroupBy = new List<string>();
        List<string> lstHaving = new List<string>();
        #endregion

        //设置表达式
        #region 设置表达式
        ClearAllExpr_();
        // Expressions are cleared and FormDataIn is set before any parsing, so each call compiles
        // for its own mode with nothing left from the previous one.
        m_oExp.FormDataIn = formDataIn ? 1 : 0;
        #endregion

        //解析fld
        _ParseFld(ref dicFld);
        //解析where、过滤条件
        _ParseWhere(ref lstWhere, ref lstHaving);

        //解析from
        //加入[其中1：过程变量]
        getSql_procSysVar_case(ref dicFrom, ref lstWhere);
        //加入[其中2：表名]
        getSql_getFrom(ref dicFrom);
        //加入[其中3：主索引的等值条件；如果是父子临床主题表则再加上父亲的主索引等值条件]
        getSql_getJoinRcId(ref lstWhere, dicFrom);
        getSql_formVarInDB(ref dicFrom, ref lstWhere);
        //获取group by和having中的语句
        bool ifGrp = false;
        getSql_getGroupBy(ref ifGrp, ref lstGroupBy, null);

        //组织最终语句
        string sqlSpec = "select ";
        //sql select部分
        sqlSpec += Set2String_(dicFld, ",");
        //sql from部分
        if (dicFrom.Count > 0)
        {
            // Joins fields with commas, from items with commas, where conditions with " and ",
            // then group by and having; empty parts are left out, so with no FilterCond and no
            // join conditions there is no where clause.
            sqlSpec += " from " + Set2String_(dicFrom, ",");
        }
        //sql where部分
        if (lstWhere.Count > 0)
        {
            sqlSpec += " where " + Set2String_(lstWhere, " and ");
        }
        //sql group部分
        if (lstGroupBy.Count > 0)
        {
            sqlSpec += " group by " + Set2String_(lstGroupBy, ",");
        }
        //sql having部分
        if (lstHaving.Count > 0)
        {
            sqlSpec += " having " + Set2String_(lstHaving, ",");
        }

        sql = sqlSpec;
    }

    /// <summary>
    /// Compiles each assignment with its base type. A fld element recording the expression,
    /// destination id, name, final SQL and parsed spec is saved under select, and the SQL goes into
    /// dicFld under F plus the destination id, e.g. F12.
    /// </summary>
    private void _ParseFld(ref Dictionary<string, string> dicFld)
    {
        int fldNums = FillManner.Count;
        string sql = "";
        bool hasFrom = false;
        XmlElement spec = null;
        CESType_URuleFillRt item = null;
        string sFiedId = "";

        for (int i = 0; i < fldNums; i++)
        {
            item = FillManner.Item(i);
            sFiedId = "F" + item.RtfIdDest.ToString();

            _ParseExpression(ref m_oAllExpr, item.Expr, item.BaseType,
                ref sql, ref hasFrom, ref spec);

            XmlElement fldXml = m_xmlDoc.CreateElement("fld");
            fldXml.SetAttribute("baseType", ((int)item.BaseType).ToString());
            fldXml.SetAttribute("expr", item.Expr);
            fldXml.SetAttribute("fldIdDest", item.RtfIdDest.ToString());
            fldXml.SetAttribute("fldName", item.FldName);
            fldXml.SetAttribute("finalSql", sql);
            fldXml.AppendChild(spec);
            _saveSql(fldXml, "select");

            // Dictionary.Add throws on a repeated key, so two assignments to one destination field
            // end in _GenSpec's catch.
            dicFld.Add(sFiedId, sql);
        }
    }

    /// <summary>
    /// FilterCond is compiled as a boolean; its where part goes to lstWhere and any having part to
    /// listHaving, and an empty filter adds nothing.
    /// </summary>
    private void _ParseWhere(ref List<string> lstWhere, ref List<string> listHaving)
    {
        string expFil = this.FilterCond;
        if (string.IsNullOrEmpty(expFil))
        {
            return;
        }

        string sWhere = "";
        string sHaving = "";
        _ParseExpression(ref m_oAllExpr, expFil, ClESRule.ESRuleDataType.ESBoolean,
            ref sWhere, ref sHaving, "where");
        if (!string.IsNullOrEmpty(sWhere))
        {
            lstWhere.Add(sWhere);
        }
        if (!string.IsNullOrEmpty(sHaving))
        {
            listHaving.Add(sHaving);
        }
    }

    /// <summary>
    /// Builds the text from the action, the where description, the destination table in angle
    /// brackets, message 35817 and the assignment text, then adds ExecCond with message 35614 when
    /// set. Each piece also becomes a colored node: table red, where and ExecCond green,
    /// assignments blue.
    /// </summary>
    public void MakeDesc()
    {
        string descOfAction = _makeDesc_uruleTrigger(); //加入规则类型的说明
        string descOfWhere = _makeDesc_where();
        _makeDesc_getDataFromWhere(ref descOfAction, descOfWhere);

        string descOfRtn = "<" + this.RtNameDest + ">";

        string descOfRule = descOfAction + cRuleBase.cstRtn + GetErrMsg(35817) + descOfRtn + ": ";

        string descOfContent = _makeDesc_fillManner(this.FillManner.Desc, ref descOfRule);
        string descOfExec = "";
        if (!string.IsNullOrEmpty(this.ExecCond))
        {
            descOfExec = GetErrMsg(35614);
            descOfExec += cRuleBase.cstRtn + cstSpace + this.ExecCond;
            descOfRule += cRuleBase.cstRtn + descOfExec;
        }

        //给出描述
        XmlElement xml = m_xmlDoc.CreateElement("desc");
        xml.SetAttribute("txt", descOfRule);

        _makeDesc_newRGBNode(ref xml, descOfRtn, 255, 0, 0);
        if (!string.IsNullOrEmpty(descOfWhere))
        {
            _makeDesc_newRGBNode(ref xml, descOfWhere, 0, 128, 0);
        }
        _makeDesc_newRGBNode(ref xml, descOfContent, 0, 0, 255);
        if (!string.IsNullOrEmpty(descOfExec))
        {
            _makeDesc_newRGBNode(ref xml, descOfExec, 0, 128, 0);
        }

        this.RuleDesc = xml.OuterXml;
    }

    /// <summary>
    /// 将规则转换为XML，供导出使用
    /// </summary>
    /// <returns></returns>
    internal XmlElement Translate2Xml(XmlDocument xmlDoc)
    {
        // Flags are written as 1 or 0 and the destination by its name; RtIdDest itself is not
        // written.
        XmlElement rc = xmlDoc.CreateElement("Rule");
        rc.SetAttribute("RuleName", RuleName);
        rc.SetAttribute("RuleType", ((int)RuleType).ToString());
        rc.SetAttribute("FilterCond", this.FilterCond);
        rc.SetAttribute("ExecCond", ExecCond);
        rc.SetAttribute("Op", this.Op);
        rc.SetAttribute("AppOrder", AppOrder.ToString());
        rc.SetAttribute("DBType", ((int)this.DbType).ToString());
        rc.SetAttribute("RtNameDest", this.RtNameDest);
        rc.SetAttribute("UseIsNull", (UseIsNull) ? "1" : "0");
        rc.SetAttribute("DistinctFromSelf", (DistinctFromSelf) ? "1" : "0");
        rc.SetAttribute("AppHide", (AppHide) ? "1" : "0");
        rc.SetAttribute("AppMenu", (AppMenu) ? "1" : "0");
        rc.SetAttribute("AppVBA", (AppVBA) ? "1" : "0");
        rc.SetAttribute("IfQuickOpen", (IfQuickOpen) ? "1" : "0");
        rc.SetAttribute("RuleRemark", this.RuleRemark);

        rc.AppendChild(FillManner.Translate2Xml(xmlDoc));

        return rc;
    }

}

/// <summary>
/// Typed list of cRuleNewWord rules that adds nothing to BOList.
/// </summary>
public class cRuleNewWords : BOList<cRuleNewWord>
{
    public cRuleNewWords()
        : base()
    {

    }
}
