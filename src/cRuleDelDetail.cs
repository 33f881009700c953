/*
 * Defines a rule that deletes rows of a destination table within template RtIdDest, and compiles
 * it into an XML spec of delete statements. CompileSpec_ runs _PreCompile, which loads the
 * destination and related tables and applies any renames. It then calls CompileSpec4Db_ twice,
 * once with form-data input off and once with it on, and writes each result into its own spec
 * element. Each pass builds a main delete, optional deletes for picture and link records, and a
 * backup insert, and all of them share one FROM list and filter. MakeDesc and MakeDesignRuleSpec
 * render the rule as description XML and as an export element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ClESRule;
using ObraVan;

public class cRuleDelDetail : cRuleBase
{
    /// <summary>
    /// The destination template's name, used in the description and the export; the SQL filter uses
    /// RtIdDest.
    /// </summary>
    public string RtNameDest = "";
    
    /// <summary>
    /// The connection state stored by the last _PreCompile.
    /// </summary>
    private CESTypeConnState m_connStateDb = default(CESTypeConnState);

    public cRuleDelDetail()
        : base()
    {
        RuleType = Enum_RuleType.eRuleDelDetail;
    }

    /// <summary>
    /// Returns the destination table from the tables that _PreCompile loaded, so it must be called
    /// after that. If no tables are loaded, it throws and names DtNameDest.
    /// </summary>
    private ESDBTable DtDest()
    {
        if(DBTables.Count == 0)
        {
            throw new ESProgException(string.Format("cRuleDelDetail.DtDest: no object for destinate table [{0}]",DtNameDest));
        }

        return DBTables.ItemById(DtIdDest);
    }


    /// <summary>
    /// Does nothing when neither replacement is given. Otherwise the base renames the content,
    /// DtNameDest is renamed as well, and the description is rebuilt so it shows the new name.
    /// </summary>
    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            return;

        base._ReplaceNameInContent(replaceDtName, replaceFldNames);

        ChangDtNameWithNewOne_(ref DtNameDest, replaceDtName);

        MakeDesc();
    }

    /// <summary>
    /// Gets the names of the tables related to the destination table in template RtIdDest and
    /// initialises the rule with them, so that expressions can resolve their fields. Renames are
    /// applied afterwards to the loaded content.
    /// </summary>
    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        ESDBTableRepo componento = new ESDBTableRepo();
        componento.Connect(st);
        string rlatNms = componento.GetRelaDtNames(this.RtIdDest, this.DtNameDest);

        this.Init(st, rlatNms,"", replaceDtName, replaceFldNames);
        m_connStateDb = st;

        if(!string.IsNullOrEmpty(replaceDtName)
            || !string.IsNullOrEmpty(replaceFldNames))
        {
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
    }
    
    /// <summary>
    /// 根据此规则建立删除命令，返回规格XML.
    /// 除了删除主表记录外，还删除主表中使用的图片、超链接，并先备份被删记录
    /// </summary>
    internal string CompileSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        try 
	    {
            // Any exception after this point, including those from DtDest and _PreCompile_where,
            // becomes an error and an empty return value.
            _PreCompile(st, replaceDtName, replaceFldNames);

            XmlElement specRoot = m_oOwnerDoc.CreateElement("specs");

            string strSql_MainTable = "";
            string strSql_CasePics = "";
            string strSql_CaseLinks = "";
            string backupSql = "";

            XmlElement spec = null;
            spec = m_oOwnerDoc.CreateElement("spec");
            specRoot.AppendChild(spec);
            spec.SetAttribute("usedb", "0");

            CompileSpec4Db_(ref strSql_MainTable, ref strSql_CasePics, ref strSql_CaseLinks, ref backupSql, false);

            if (!string.IsNullOrEmpty(strSql_MainTable))
                spec.SetAttribute("sql", strSql_MainTable);

            if (!string.IsNullOrEmpty(strSql_CasePics))
                spec.SetAttribute("sqlForPic", strSql_CasePics);

            if (!string.IsNullOrEmpty(strSql_CaseLinks))
                spec.SetAttribute("sqlForLink", strSql_CaseLinks);

            if (!string.IsNullOrEmpty(backupSql))
                spec.SetAttribute("baksql", backupSql);

            // getSpec_ gets the same flag that was used for this element's statements.
            getSpec_(ref spec, false, null, Enum_esExpUseFor.esExpUseForUnknow);

            spec = m_oOwnerDoc.CreateElement("spec");
            specRoot.AppendChild(spec);
            spec.SetAttribute("usedb", "1");

            // The same destination fields are scanned again, so the picture and link statements
            // are either rebuilt or stay empty as in the first pass.
            CompileSpec4Db_(ref strSql_MainTable, ref strSql_CasePics, ref strSql_CaseLinks,
                ref backupSql, true);

            if (!string.IsNullOrEmpty(strSql_MainTable))
                spec.SetAttribute("sql", strSql_MainTable);

            if (!string.IsNullOrEmpty(strSql_CasePics))
                spec.SetAttribute("sqlForPic", strSql_CasePics);

            if (!string.IsNullOrEmpty(strSql_CaseLinks))
                spec.SetAttribute("sqlForLink", strSql_CaseLinks);

            if (!string.IsNullOrEmpty(backupSql))
                spec.SetAttribute("baksql", backupSql);
 
            getSpec_(ref spec, true, null, Enum_esExpUseFor.esExpUseForUnknow);

            return specRoot.OuterXml;
        } 
        catch (Exception ex) 
        {
            SetErr("Error in cRuleInsDetail.GetSpec_: " + ex.Message, CESEnum_ErrType.Customed);
            return "";
        }
 
    }

    private void CompileSpec4Db_(ref string strSql_MainTable, ref string strSql_CasePics, ref string strSql_CaseLinks,
                                ref string backupSql, bool IsformDataIn = false)
    {
        Dictionary<string, string> Sets = new Dictionary<string, string>();
        List<string> Filters = new List<string>();

        // Clears expressions from an earlier pass so that the two passes do not mix.
        ClearAllExpr_();

        // This flag is the only thing that differs between the usedb 0 and usedb 1 specs.
        this.m_oExp.FormDataIn = IsformDataIn ? 1 : 0;

        // expression
        _PreCompile_where(ref Filters);

        getSql_procSysVar_case(ref Sets, ref Filters);

        // Sets collects the tables of the FROM list, keyed by name.
        getSql_getFrom(ref Sets, true);
            
        ESDBTable t1 = DtDest();
        string strTab1 = _AddSquareBrackets(t1.Name);
        // Makes sure the destination table is in the FROM list even when no condition refers to
        // it, and as the database's table, also where the open form's rows stood for it.
        Sets[strTab1] = strTab1;

        getSql_getJoinRcId(ref Filters, Sets);

        // On an open form too for the destination (see getSql_formVarInDB).
        getSql_formVarInDB(ref Sets, ref Filters);

        string backUpTab = _AddSquareBrackets(t1.NameBak());

        string strSets = base.Set2String_(Sets, ",");
        // For destination T and RtIdDest R1, the filter starts as [T].<record-type field> = 'R1'.
        // Each collected condition then follows with " and ", for example "... = 'R1' and X and
        // Y".
        string strFilters = string.Format("{0}.{1} = '{2}'", strTab1, _sysFldName(CESEnum_SysFld.sysRtId), RtIdDest);
        if (Filters.Count > 0)
        {
            strFilters += " and " + base.Set2String_(Filters, " and ");
        }

        // Naming [T] after delete removes rows only from the destination table, even when the FROM
        // list joins other tables.
        strSql_MainTable = string.Format("delete {0} from {1} where {2}", strTab1, strSets, strFilters);

        // CasePic
        Dictionary<string, string> dict_picFlds = new Dictionary<string, string>();
        string sWhere_picFlds = "", sWhere_linkFlds = "";
        // Virtual fields have no column and are skipped. Every other field goes into the backup
        // column map, and each picture or link field also adds a match against a.PicNo or
        // a.LinkNo, joined with " or ".
        foreach (ESDBField fld in t1.Fields)
        {
            if (fld.IsVirtual)
                continue;

            dict_picFlds.Add(fld.RealName, strTab1 + "." + fld.RealName);
            switch (fld.BaseType)
            {
                case CESEnum_BaseType.esBaseTypePic:
                    Pubfunc.f_appItemToList(
                        string.Format("{0}.{1}=a.PicNo", strTab1, fld.RealName),
                        ref sWhere_picFlds, " or ");
                    break;
                case CESEnum_BaseType.esBaseTypeLink:
                    Pubfunc.f_appItemToList(
                           string.Format("{0}.{1}=a.LinkNo", strTab1, fld.RealName),
                           ref sWhere_linkFlds, " or ");
                    break;
            }
        }

        // A picture row is deleted when its RcId equals a deleted row's record id and its PicNo
        // equals any picture field of that row. With no picture fields the statement stays empty
        // and no sqlForPic is written.
        if (!string.IsNullOrEmpty(sWhere_picFlds))
            strSql_CasePics = string.Format("delete a from {0},ES_CasePic a where {1} and {2}.{3}=a.RcId and ({4})", 
                strSets, strFilters,strTab1, _sysFldName(CESEnum_SysFld.sysRcId), sWhere_picFlds);


        if (!string.IsNullOrEmpty(sWhere_linkFlds))
            strSql_CaseLinks = string.Format("delete a from {0},ES_CaseLink a where {1} and {2}.{3}=a.RcId and ({4})",
                strSets, strFilters, strTab1, _sysFldName(CESEnum_SysFld.sysRcId), sWhere_linkFlds);

        // The system fields are added after the loop. Dictionary.Add throws if a non-virtual field
        // already uses one of these names.
        dict_picFlds.Add(_sysFldName(CESEnum_SysFld.sysRtId), strTab1 + "." + _sysFldName(CESEnum_SysFld.sysRtId));
        dict_picFlds.Add(_sysFldName(CESEnum_SysFld.sysRcId), strTab1 + "." + _sysFldName(CESEnum_SysFld.sysRcId));
        dict_picFlds.Add(_sysFldName(CESEnum_SysFld.sysRn), strTab1 + "." + _sysFldName(CESEnum_SysFld.sysRn));
        dict_picFlds.Add(_sysFldName(CESEnum_SysFld.sysCn), strTab1 + "." + _sysFldName(CESEnum_SysFld.sysCn));
        dict_picFlds.Add(_sysFldName(CESEnum_SysFld.sysRc1), strTab1 + "." + _sysFldName(CESEnum_SysFld.sysRc1));
        dict_picFlds.Add(_sysFldName(CESEnum_SysFld.sysWiId), strTab1 + "." + _sysFldName(CESEnum_SysFld.sysWiId));

        // The backup insert uses the same FROM list and filter as the delete, so it selects the
        // same rows that the delete removes.
        backupSql = string.Format("insert into {0}({1}) select {2} from {3} where {4}",
            backUpTab, HashKey2String(dict_picFlds, ","), Set2String_(dict_picFlds, ",", false), strSets, strFilters);
    }

    /// <summary>
    /// Parses FilterCond into m_oAllExpr. A condition that refers to a related table is rejected
    /// with a user input exception. The text returned through strErrMsg is added in parentheses as
    /// a filter. An empty FilterCond adds nothing, so every destination row in the template
    /// matches.
    /// </summary>
    private void _PreCompile_where(ref List<string> Filters)
    {
        if (string.IsNullOrEmpty(this.FilterCond))
            return;

        string strErrMsg = "";
        bool UsesRelaTb = false;
        this._ParseExpression(ref this.m_oAllExpr, this.FilterCond, ESRuleDataType.eCond, ref strErrMsg, ref UsesRelaTb, "where");

        if (UsesRelaTb)
            throw new ESUserInputException(35857, this.FilterCond);

        if (!string.IsNullOrEmpty(strErrMsg))
            Filters.Add("(" + strErrMsg + ")");
    }

    /// <summary>
    /// Builds the text from the trigger description, a message with the destination names and a
    /// message chosen by whether FilterCond is set, with the conditions on a new line. The names
    /// are marked red (255, 0, 0) and the conditions green (0, 128, 0) as child nodes of the desc
    /// element, whose XML is stored in RuleDesc.
    /// </summary>
    public void MakeDesc()
    {
        string crlf = Environment.NewLine;

        string szDesc = _makeDesc_uruleTrigger();

        szDesc += GetErrMsg(35809, RtNameDest, DtNameDest);

        if (string.IsNullOrEmpty(FilterCond))
        {
            szDesc += GetErrMsg(35804);
        }
        else
        {
            szDesc += GetErrMsg(35805);
        }

        string szConds = _makeDesc_where();
        if (!string.IsNullOrEmpty(szConds))
        {
            szDesc += crlf + szConds;
        }

        XmlElement node_ = m_oOwnerDoc.CreateElement("desc");
        node_.SetAttribute("txt", szDesc);

        if (!string.IsNullOrEmpty(DtNameDest))
            _makeDesc_newRGBNode(ref node_, DtNameDest, 255, 0, 0);
        if (!string.IsNullOrEmpty(szConds))
            _makeDesc_newRGBNode(ref node_, szConds, 0, 128, 0);
        if (!string.IsNullOrEmpty(RtNameDest))
            _makeDesc_newRGBNode(ref node_, RtNameDest, 255, 0, 0);

        this.RuleDesc = node_.OuterXml;
    }

    /// <summary>
    /// Exports the rule as a Rule element of doc. Flags become "1" or "0" and enums become their
    /// integer values. DtIdDest and RtIdDest are not written, only their names.
    /// </summary>
    internal XmlElement MakeDesignRuleSpec(XmlDocument doc)
    {
        XmlElement rule = doc.CreateElement("Rule");

        rule.SetAttribute("RuleName", RuleName);
        rule.SetAttribute("RuleType", ((int)RuleType).ToString());
        rule.SetAttribute("FilterCond", FilterCond);
        rule.SetAttribute("Op", this.Op);
        rule.SetAttribute("AppOrder", this.AppOrder.ToString());
        rule.SetAttribute("DBType", ((int)DbType).ToString());
        rule.SetAttribute("DtNameDest", this.DtNameDest);
        rule.SetAttribute("RtNameDest", this.RtNameDest);

        rule.SetAttribute("UseIsNull", this.UseIsNull ? "1" : "0");
        rule.SetAttribute("AppHide", this.AppHide ? "1" : "0");
        rule.SetAttribute("AppMenu", this.AppMenu ? "1" : "0");
        rule.SetAttribute("AppVBA", this.AppVBA ? "1" : "0");
        rule.SetAttribute("UpdTmpCase", this.UpdTmpCase ? "1" : "0");
        rule.SetAttribute("UpdWfHisData", this.UpdWfHisData ? "1" : "0"); 

        rule.SetAttribute("RuleRemark", this.RuleRemark);

        return rule;
        
    }

   
}

/// <summary>
/// A typed list of delete-detail rules.
/// </summary>
public class cRuleDelDetails : BOList<cRuleDelDetail>
{
    public cRuleDelDetails() 
        : base()
    {

    }
 
}
