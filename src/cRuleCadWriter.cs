/*
 * Builds a SQL select statement and its XML spec for a rule that fills the fields of a CAX target
 * data table from expressions over source data sets. cRuleCadWriter_FillManner holds one fill
 * entry per target field and renders them as readable text. cRuleCadWriter.GetSpec first runs
 * _PreCompile (init plus optional renaming), then getSql_ gathers select items, filter and join
 * conditions, grouping and match conditions into one select string, which getSpec_ turns into XML.
 * getSql_getSelect must run before getSql_getMergeByRcId, because it stores FinalSql and
 * HasGrpFunc on each entry for the match step to read. Many steps share the alz XmlDocument and
 * the m_oExp expression parser, and alz.LoadXml replaces alz's content each time it is called.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Xml;
using ClESRule;

/// <summary>
/// One fill entry for a target field: Op decides whether the entry is a plain fill or a match key,
/// and FinalSql and HasGrpFunc are written by getSql_getSelect and read later by
/// getSql_getMergeByRcId.
/// </summary>
public class cRuleCadWriter_Fill
{ // 目标数据集字段填充方式
    public Enum_RuleFillOp Op;
    public int FldType;
    public bool HasGrpFunc;
    public string RuleId = "";
    public string FldName = "";
    public string FldId = "";
    public string Expr = "";
    public string FinalSql = "";

    public cRuleCadWriter_Fill() { }
}

public class cRuleCadWriter_FillManner : BOList<cRuleCadWriter_Fill>
{ // 目标数据集字段填充方式
    string desc_ = "";
    public string Desc { get { return desc_; } }
    /// <summary>
    /// Scans the entries and stops at the first one whose HasGrpFunc is set; the per-entry flags
    /// only hold values after getSql_getSelect has run.
    /// </summary>
    internal bool HasGrpFunc 
    {  
        get
        {
            var res = false;
            foreach (var rec in this)
            {
                if (rec.HasGrpFunc)
                {
                    res = true;
                    break;
                }
            }
            return res;
        }
    }
    /// <summary>
    /// True as soon as one entry uses the match op; getSql_ and getSql_getMergeByRcId check it to
    /// decide whether match conditions are added to the query.
    /// </summary>
    public bool HasMatchOp
    {
        get
        {
            var res = false;
            foreach (var rec in this)
            {
                if (rec.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    res = true;
                    break;
                }
            }
            return res;
        }
    }

    #region Overrides of BOList<cRuleCadWriter_Fill>

    /// <summary>
    /// Entries are keyed by FldId, which lets getSql_getSelect use ContainsKey to skip target
    /// fields that already have a fill entry.
    /// </summary>
    public void Add(cRuleCadWriter_Fill item)
    {
        base.Add(item.FldId, item);
    }

    #endregion

    /// <summary>
    /// Builds one line per entry from the expression, then a marker holding message 35603 for a
    /// match entry or message 35600 otherwise, then the target field name. The lines are joined
    /// with newlines, and an empty list leaves Desc empty.
    /// </summary>
    public void MakeDesc()
    {
        desc_ = "";
        if (Count == 0) { return; }
        var res = "";
        var xpr = "";
        foreach (var rec in this)
        {
            xpr = rec.Expr;
            var op = rec.Op;
            if (op == Enum_RuleFillOp.esFillOpMatchWith)
            {
                xpr += string.Format("  ====({0})  ", GetErrMsg(35603));
            }
            else
            {
                xpr += string.Format("  --->({0})  ", GetErrMsg(35600));
            }
            xpr += rec.FldName;
            Pubfunc.f_appItemToList(xpr, ref res, Environment.NewLine, false);
        }
        desc_ = res;
    }

    /// <summary>
    /// Rewrites every entry's Expr with the new data set and field names and then rebuilds Desc.
    /// When both arguments are empty it returns without touching anything.
    /// </summary>
    internal void ReplaceNames(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames)) { return; }
        var expr = "";
        cRuleCadWriter_Fill rec = null;
        for (int i = 0; i < Count; i++)
        {
            rec = Item(i);
            expr = RulePubFunc.ReplaceNameInExpr(rec.Expr, replaceDtName, replaceFldNames);
            rec.Expr = expr;
        }
        MakeDesc();
    }
}

/// <summary>
/// Rule that writes computed values into a CAX target table. CaxOpType UpdateData or DeleteData
/// makes the query also select the unfilled target fields and add match conditions, and the op's
/// integer value is always emitted as the CAXS_Flag column.
/// </summary>
public class cRuleCadWriter : cRuleBase
{ //字段填充规则 
    public cRuleCadWriter_FillManner FillManner = new cRuleCadWriter_FillManner();
    public bool IsDistinct;
    public int TopN = 0;

    public string sDts = "";

    public string JoinCond = ""; // 多源数据集有效
    public string InputVars = "";

    public string TargetDtName = "";
    public string TargetDt = "";
    
    // 调整为全局定义 
    public CESEnum_CaxDocType          CaxDocType;
    public CESEnum_CaxOpType           CaxOpType;    
    public Int32                 ClassId;
    public string CaxDts = "";
    public string CaxDtNames = "";

    #region 构造对象实例

    /// <summary>
    /// Fixes the rule type to eRuleCaxWriter and turns UseIsNull on for every instance.
    /// </summary>
    public cRuleCadWriter()
    {
        RuleType = Enum_RuleType.eRuleCaxWriter;
        UseIsNull = true;
    }

    #endregion

    #region Public Methods and Operators

    /// <summary>
    /// Assembles the text description from several segments: the source data sets plus CAX data set
    /// names in angle brackets, an optional join part, an optional filter part, and the target with
    /// its fill lines. Message 35612 is used when there is neither a join nor a filter, and 35611
    /// otherwise. Each segment is also added as a coloured child of a "desc" element, so the
    /// data-set segment, always at least "&lt;&gt;", and the target segment are always coloured.
    /// </summary>
    public void MakeDesc()
    {
        var m3 = sDts;
        Pubfunc.f_appItemToList(CaxDtNames, ref m3, ",", false);

        m3 = "<" + m3 + ">";
        var m10 = "";
        if (!string.IsNullOrEmpty(JoinCond))
        {
            m10 = "<" + GetErrMsg(35607) + _makeDesc_autoCut(getSql_ParseJoin_(JoinCond)) + ">";
        }

        var m1 = "";
        if (!string.IsNullOrEmpty(FilterCond))
        {
            m1 = "<" + GetErrMsg(35608) + FilterCond + ">";
        }

        var dtl = "";
        dtl = GetErrMsg(35609) + m3 + GetErrMsg(35610);
      
        if (string.IsNullOrEmpty(m10) && string.IsNullOrEmpty(m1))
        {
            dtl += GetErrMsg(35612);
        }
        else
        {
            dtl += GetErrMsg(35611);
        }

        var space4 = cstSpace;
        var br = Environment.NewLine;
        if (!string.IsNullOrEmpty(m10)) { dtl = dtl + br + space4 + m10; }
        if (!string.IsNullOrEmpty(m1)) { dtl = dtl + br + space4 + m1; }

        var tg = "";
        var strUpd = "";
        tg = "<" + TargetDtName + "> ";
        strUpd = FillManner.Desc;
        dtl = dtl + br + GetErrMsg(35613) + tg + ":";
        dtl = dtl + br + strUpd;

        var rule = alz.CreateElement("desc");
        rule.SetAttribute("txt", dtl);

        if (!string.IsNullOrEmpty(m3)) { _makeDesc_newRGBNode(ref rule, m3, 255, 0, 0); }
        if (!string.IsNullOrEmpty(m10)) { _makeDesc_newRGBNode(ref rule, m10, 192, 192, 0); }
        if (!string.IsNullOrEmpty(m1)) { _makeDesc_newRGBNode(ref rule, m1, 0, 128, 0); }
        if (!string.IsNullOrEmpty(tg)) { _makeDesc_newRGBNode(ref rule, tg, 0, 0, 255); }
        if (!string.IsNullOrEmpty(strUpd)) { _makeDesc_newRGBNode(ref rule, strUpd, 0, 0, 255); }
        RuleDesc = rule.OuterXml;
    }


    /// <summary>
    /// Runs the steps in a fixed order: precompile, set the CAX document definition when CaxDocType
    /// is nonzero, build the SQL, clear the four Rela strings, then produce the spec. Any exception
    /// is recorded through SetErr as a customed error, and an empty string is returned.
    /// </summary>
    internal string GetSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        try
        {
            _PreCompile(st, replaceDtName, replaceFldNames);

            if (CaxDocType != 0)
            {
                m_oExp.SetCAXDD((int)CaxDocType, CaxFunc.GetCaxDD((int)CaxDocType));
            }

            var strSql = "";

            getSql_(ref strSql);

            Rela.RelaRtts = "";
            Rela.RelaRtfs = "";
            Rela.RelaDataTables = "";
            Rela.RelaDataFields = "";

            var node = getSpec_(strSql, false, (int)CaxDocType);
            return node.OuterXml;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleCaxWriter.GetSpec_: " + ex.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }

    #endregion 

    #region Methods

    /// <summary>
    /// Initialises the rule with the source data sets in sDts, and renames content only when at
    /// least one replacement argument is given.
    /// </summary>
    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        Init(st, sDts, "", replaceDtName, replaceFldNames);
       
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
        {
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
    }

    /// <summary>
    /// Applies a rename to the base content, the fill entries, the left and right expressions of
    /// each join item, and the source data set list, then rebuilds the description. JoinCond is
    /// loaded into the shared alz document, and only attributes whose text actually changed are
    /// rewritten.
    /// </summary>
    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames)) return;
        base._ReplaceNameInContent(replaceDtName, replaceFldNames);
        FillManner.ReplaceNames(replaceDtName, replaceFldNames);

        if (!string.IsNullOrEmpty(JoinCond))
        {
            alz.LoadXml(JoinCond);
            var nlst = alz.DocumentElement;
            var oldLft = "";
            var newLft = "";
            foreach (XmlElement item in nlst.ChildNodes)
            {
                oldLft = item.GetAttribute("left");
                newLft = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, oldLft);
                if (newLft != oldLft) item.SetAttribute("left", newLft);
                oldLft = item.GetAttribute("right");
                newLft = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, oldLft);
                if (newLft != oldLft) item.SetAttribute("right", newLft);
            }
            // JoinCond is reserialised from the loaded XML even when no attribute changed.
            JoinCond = nlst.OuterXml;
        }

        // 数据结构管理调整
        ChangDtNameWithNewOne_(ref sDts, replaceDtName, false);

        MakeDesc();
    }
    

    #endregion

    #region Functions and methodsss

    /// <summary>
    /// The order matters: related data sets are collected first, the select step sets FinalSql and
    /// HasGrpFunc, the join step fills WHERE and HAVING items, then FROM, system variables,
    /// record-id joins and grouping follow. Match conditions are merged only for update or delete.
    /// For example, IsDistinct true with TopN 5 starts the query as "select distinct top 5".
    /// </summary>
    void getSql_(ref string resultXmlSql)
    {
        /// makes sql from, where, join and group
        var res = new Dictionary<string, string>(); // item_name as item_select  基本字段
        var dts = new Dictionary<string, string>();  // dt_name as dt_alias   基本表
        var cond = new List<string>();                  // items in where    连接条件
        var having = new List<string>();             // items in having    条件
        var grp = new List<string>();                  // items in group by   分组
        var order = new List<string>();                   // items in order by   排序

        _getRelaDts();
        getSql_getSelect(ref res);

        getSql_getJoin(ref cond, ref having);
        getSql_getFrom(ref dts, false);

        getSql_procSysVar_case(ref dts, ref cond);
        getSql_getJoinRcId(ref cond, dts);

        var useGroupBy = false;
        getSql_getGroupBy(ref useGroupBy, ref grp);

        if (FillManner.HasMatchOp)
        {
            if (CaxOpType == CESEnum_CaxOpType.UpdateData || CaxOpType == CESEnum_CaxOpType.DeleteData)
            {
                getSql_getMergeByRcId(ref res, ref dts, ref cond, ref having, ref grp);
            }
        }
        var rt = "select";
        if (IsDistinct) { rt += " distinct"; }
        if (TopN > 0)
        {
            rt = rt + " top " + TopN.ToString();
        }

        rt = rt + " " + Set2String_(res, ",", true, " as ");
        // Access aliases tables with " as "; other databases use a plain space between the table
        // and its alias.
        if (dts.Count > 0) { rt = rt + " from " + Set2String_(dts, ",", true, DbType == ObraVan.DBMSTypes.ACCESS ? " as " : " "); }
        if (cond.Count > 0) { rt = rt + " where " + Set2String_(cond, " and "); }
        if (grp.Count > 0) { rt = rt + " group by " + Set2String_(grp, ","); }
        // HAVING items are joined with " and ", the same as WHERE. When there is
        // more than one match item under grouping, each one is a separate condition.
        if (having.Count > 0) { rt = rt + " having " + Set2String_(having, " and "); }
        if (order.Count > 0) { rt = rt + " order by " + Set2String_(order, ","); }

        resultXmlSql = rt;
    }
    /// <summary>
    /// Parses every fill entry into a select item and stores its SQL fragment and group-function
    /// flag back on the entry. For update or delete, each field of the first CAX table found for
    /// TargetDt without a fill entry (brackets stripped from RealName) is selected from the target
    /// table itself, through an expression built from message 6340, TargetDtName and the field
    /// name.
    /// </summary>
    void getSql_getSelect(ref Dictionary<string, string> selectItems)
    {
        // selectItems：选择的项目和别名
        // 根据表达式字段的生成SQLfinalSql
        var sql_st = "";
        var sql_frm = "";
        var useGroupBy = false;

        foreach (var item in FillManner)
        {
            getSql_procExp(ref selectItems, item.Expr, item.FldId, (CESEnum_BaseType)item.FldType, ref sql_frm, ref sql_st, ref useGroupBy);
            item.FinalSql = sql_frm;
            item.HasGrpFunc = useGroupBy;
        }
        
        if (CaxOpType == CESEnum_CaxOpType.UpdateData || CaxOpType == CESEnum_CaxOpType.DeleteData)
        {
            var tabs = CaxFunc.GetCaxTables((int)CaxDocType, TargetDt);
            if (tabs.Count > 0)
            {
                var tab = tabs.Item(0);
                var fdn = "";
                foreach (ESDBField item in tab.Fields)
                {
                    fdn = Pubfunc.RemoveWrapper(item.RealName,"[","]");
                    if (FillManner.ContainsKey(fdn)) { continue; }
                    getSql_procExp(ref selectItems, string.Format("{0}.{1}.{2}",GetErrMsg(6340),TargetDtName, item.Name), fdn, item.BaseType, ref sql_frm, ref sql_st, ref useGroupBy);
                }
            }
        }
        // Dictionary.Add throws on a repeated key, so no wrapped field id may equal another or
        // equal CAXS_Flag.
        selectItems.Add("CAXS_Flag", ((int)CaxOpType).ToString());
    }

    /// <summary>
    /// Verifies the expression against the field type, then asks the parser for the spec XML
    /// (sql_st) and the SQL fragment (sql_frm); either failure throws ESUserInputException with the
    /// parser's message. The spec is wrapped in a "fld" element carrying the fragment and processed
    /// as a select variable. The fragment is then added under the wrapped field id and returned
    /// along with the spec and the group-function flag.
    /// </summary>
    void getSql_procExp(ref Dictionary<string, string> selectItems, string expr, string fldId, CESEnum_BaseType fldType, ref string finalSql, ref string specXml, ref bool useGroupBy)
    {
        string p = "";
        var sql_st = "";
        var sql_frm = "";
        var fldName = "";
        var joinRight = "";
        if (!m_oExp.Verify(fldType, expr, ref p))
        {
            throw new ESUserInputException(m_oExp.ErrDescription);
        }
        if (!m_oExp.GetSpec(p, DbType, ref sql_st, ref sql_frm, ref joinRight, false))
        {
            throw new ESUserInputException(m_oExp.ErrDescription);
        }

        var nd = alz.CreateElement("fld");
        nd.SetAttribute("finalSql", sql_frm);
        alz.LoadXml(sql_st);
        nd.AppendChild(alz.DocumentElement);
        getSql_procSelVar_(nd, "select");
        fldName = getSql_wrapFldName(fldId);
        selectItems.Add(fldName, sql_frm);
        finalSql = sql_frm;
        specXml = sql_st;
        useGroupBy = getSql_hasGrpFunc_(nd);
    }

    /// <summary>
    /// Under Access, a name not already starting with "[" is bracketed, so "F1" becomes "[F1]". The
    /// name must be nonempty, because Substring(0, 1) throws on an empty string.
    /// </summary>
    string getSql_wrapFldName(string fldName)
    {
        var res = fldName;
        if (DbType == ObraVan.DBMSTypes.ACCESS && res.Substring(0, 1) != "[")
        {
            res = "[" + res + "]";
        }
        return res;
    }
    
    /// <summary>
    /// Combines the filter and join conditions and verifies them as one condition expression. The
    /// join fragment goes to the WHERE list, and the join-right fragment goes to the second list,
    /// which getSql_ passes as the HAVING list. A verify failure throws a user input error, while a
    /// spec failure throws ESProgException.
    /// </summary>
    private void getSql_getJoin(ref List<string> cond, ref List<string> joinRightItems)
    {
        if (string.IsNullOrEmpty(FilterCond) && string.IsNullOrEmpty(JoinCond)) { return; }
        m_oExp.FormDataIn = 0;
        var parsedCond = _CombineFilterAndJoin(FilterCond, JoinCond);
        string p = "";
        if (!m_oExp.Verify(ESRuleDataType.DataTypeCondition, parsedCond, ref p))
        {
            throw new ESUserInputException(m_oExp.ErrDescription);
        }

        var rt = "";
        var rtjoin = "";
        var joinRight = "";
        if (!m_oExp.GetSpec(p, DbType, ref rt, ref rtjoin, ref joinRight, true))
        {
            throw new ESProgException("Error in getSql_parseWhere_");
        }

        if (!string.IsNullOrEmpty(rtjoin)) { cond.Add(rtjoin);}
        if (!string.IsNullOrEmpty(joinRight)) { joinRightItems.Add(joinRight); }
        getSql_procSelVar_(rt, "where");
    }
    
    /// <summary>
    /// Adds the target table's database name to FROM, aliased as itself, then turns each match
    /// entry into "sourceFragment=targetFragment". For example, FinalSql "sum(a.x)" with HasGrpFunc
    /// set and target fragment "T.x" puts "sum(a.x)=T.x" in HAVING and "T.x" in GROUP BY. A match
    /// entry without a group function goes to WHERE instead, and Contains checks keep repeated
    /// conditions out.
    /// </summary>
    void getSql_getMergeByRcId(ref Dictionary<string, string> resSelect, ref Dictionary<string, string> relaDts, ref List<string> cond, ref List<string> having, ref List<string> grp)
    {
        if (!FillManner.HasMatchOp) return;
        var tgTabAs = CaxFunc.getCaxTabName_DB(TargetDt); 
        if (!relaDts.ContainsKey(tgTabAs)) { relaDts.Add(tgTabAs, tgTabAs); }
        
        XmlElement nd = null;
        string p = "";
        var sql_st = "";
        var sql_frm = "";
        var joinRight = "";
        var tmp = "";
        var joinItem = "";        

        foreach (var item in FillManner){            
            if (item.Op != Enum_RuleFillOp.esFillOpMatchWith) continue;
            if (!m_oExp.Verify((ESRuleDataType)item.FldType, string.Format("{0}.{1}.{2}", GetErrMsg(6340), TargetDtName, item.FldName), ref p)){
                throw new ESUserInputException(m_oExp.ErrDescription);
            }            
            if (!m_oExp.GetSpec(p, DbType, ref sql_st, ref sql_frm, ref joinRight, false)){
                throw new ESUserInputException(m_oExp.ErrDescription);
            }

            nd = alz.CreateElement("fld");
            nd.SetAttribute("finalSql", sql_frm); 
            alz.LoadXml(sql_st);
            nd.AppendChild(alz.DocumentElement);
            getSql_procSelVar_(nd, "match");
            tmp = sql_frm;
            joinItem = item.FinalSql + "=" + tmp;
            if (item.HasGrpFunc){
                if (!having.Contains(joinItem)) { having.Add(joinItem); }
                if (!grp.Contains(tmp)) { grp.Add(tmp); }
            }
            else if (!cond.Contains(joinItem))
            {
                cond.Add(joinItem);
            }
        }
    }
    #endregion
}

/// <summary>
/// Rule list keyed by RuleId.
/// </summary>
public class cRuleCadWriters : BOList<cRuleCadWriter>
{

    #region Overrides of BOList<cRuleCadWriter>

    public void Add(cRuleCadWriter item)
    {
            base.Add(item.RuleId, item);
    }

    #endregion
}
