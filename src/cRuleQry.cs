/*
 * Builds and describes a query rule that selects data from runtime and database tables and fills
 * it into a destination table. GetSpec_ drives the compile path: _PreCompile initializes the
 * tables and resolves the destination. getSql_ then assembles the SQL from the fill items, sort
 * fields, filter and join conditions, and the resulting spec element is extended with database,
 * match and cross-table head-mark details. Nearly every step uses the fill set m_oFillManner and
 * the shared scratch document m_oExpXmlDoc. getSql_FillInfo_ must run before
 * getSql_ParseFillDestRtt_ because it stores each item's SqlExpr, while MakeDesc, GetInfo and
 * GetXmlRule_ read the same fields to produce a description, client hints and a serialized rule.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Runtime.InteropServices;
using ObraVan;

using ClESRule;


public partial class cRuleQry : cRuleBase
{
    /// <summary>
    /// Table name list handed to Init and to the condition parsers; _ReplaceNameInContent renames
    /// entries in it, and MakeDesc shows it with CaxDtNames appended after a comma.
    /// </summary>
    public string Dts = "";

    /// <summary>
    /// XML whose root holds join children with left and right field expressions; getSql_parseWhere_
    /// merges it with FilterCond, and _ReplaceNameInContent rewrites both attributes of every
    /// child.
    /// </summary>
    public string JoinCond = "";
    /// <summary>
    /// XML of sort children whose fld attribute has the form Table.Column; getSql_getSortFlds_
    /// splits it on dots and reads the second part, so a value without a dot makes that index
    /// lookup throw.
    /// </summary>
    public string SortFlds = "";

    /// <summary>
    /// Ordered collection of fill items that also carries destination facts (name, runtime table
    /// id, style) filled in by _PreCompile, plus the HasAggregate flag raised by getSql_FillInfo_.
    /// </summary>
    private ESRuleQry_FillSet m_oFillManner = new ESRuleQry_FillSet();
    /// <summary>
    /// Read-only reference: callers can change the set's contents but cannot swap out the instance
    /// that the SQL builders enumerate.
    /// </summary>
    public ESRuleQry_FillSet FillManner
    {
        get { return m_oFillManner; }
    }
    /// <summary>
    /// for wf
    /// </summary>
    public string InputVars = "";
    /// <summary>
    /// for wf
    /// </summary>
    public string ExecCondition = "";

    /// <summary>
    /// Adds "distinct" to the select and makes getSql_ add every sort expression to the select list
    /// too.
    /// </summary>
    public bool IsDistinct;
    /// <summary>
    /// Values above zero emit "top N" after select; zero or a negative value adds nothing.
    /// </summary>
    public int TopN;
    /// <summary>
    /// IsDistinctFromSelf and HInterval are only written out by GetXmlRule_ here, the latter under
    /// the attribute name hInterval.
    /// </summary>
    public bool IsDistinctFromSelf;
    public int HInterval;

    /// <summary>
    /// for wf, default minute 
    /// </summary>
    public CESEnum_TimeUnit IntervalUnit = CESEnum_TimeUnit.tuMinute;
    /// <summary>
    /// for wf
    /// </summary>
    public string StartCondText = "";
    /// <summary>
    /// for wf
    /// </summary>
    public string StopCondText = "";
    /// <summary>
    /// Serialized by GetXmlRule_ as its integer value.
    /// </summary>
    public CESEnum_RuleQryStopCondJudgeAt StopCondJudgeAt;

    /// <summary>
    /// Both optimization values are only read by GetXmlRule_, one written as a number and the other
    /// as "1"/"0".
    /// </summary>
    public int OptimizedManualSelection=0;
    public bool Optimized = false;

    /// <summary>
    /// When above zero, GetSpec_ loads the CAX dictionary for this type into the expression engine
    /// and passes the type on to getSpec_.
    /// </summary>
    public int CaxDocType;
    public string CaxDtNames = "";
    public string CaxDts = "";

    /// <summary>
    /// Only serialized, by GetXmlRule_.
    /// </summary>
    public int PageSize;

    // for RuleCombine
    public string ExecConSpec
    {
        get { return m_sExecConSpec; }
        internal set { m_sExecConSpec = value; }
    }
    /// <summary>
    /// Backing fields of the three condition specs; the setters are internal, so only code in the
    /// same assembly can assign them.
    /// </summary>
    private string m_sExecConSpec = "";

    public string StartCondSpec
    {
        get { return m_sStartCondSpec; }
        internal set { m_sStartCondSpec = value; }
    }
    private string m_sStartCondSpec = "";

    public string StopCondSpec
    {
        get { return m_sStopCondSpec; }
        internal set { m_sStopCondSpec = value; }
    }
    private string m_sStopCondSpec = "";

    // for editable-table add-empty-row
    public bool IsNullLock
    {
        get { return m_bIsNullLock; }
        set { m_bIsNullLock = value; }
    }
    private bool m_bIsNullLock = false;

    // for editable-table delete-locked-row
    public bool IsUnLock
    {
        get { return m_bIsUnLock; }
        set { m_bIsUnLock = value; }
    }
    private bool m_bIsUnLock = false;

    /// <summary>
    /// Parses RuleSpec anew on every read, so each access costs an XML load.
    /// </summary>
    public bool HasCurUserParam
    {
        get { return ContainsCurUserParam_(this.RuleSpec); }
    }

    /// <summary>Whether a spec takes the current user's variables or id as parameters (ESQryRepo has no ContainsCurUserParam).</summary>
    private static bool ContainsCurUserParam_(string spec)
    {
        // A null or empty spec is answered without parsing; a non-empty spec that is not
        // well-formed XML makes LoadXml throw.
        if (string.IsNullOrEmpty(spec)) return false;
        var doc = new XmlDocument();
        doc.LoadXml(spec);
        // The XPath searches every params/p element in the document and compares paramsymbol with
        // the integer values of the two enum members, so the attribute must hold the number, not
        // the member name.
        return doc.SelectSingleNode(string.Format("//params/p[@paramsymbol='{0}' or @paramsymbol='{1}']",
            (int)Enum_ParamType.esParamUser, (int)Enum_ParamType.esParamUserId)) != null;
    }

    // the dest tab local name is computable, no need to submit to dictionary
    public string DestTabLocalName
    {
        get
        {
            // Example: RttIdDest 12 gives "T12"; if the destination is a cross table and
            // accV_CreType() returns 1, the result is "T12_1". Both values are set by _PreCompile
            // when a destination name exists.
            string sRet = "T" + m_oFillManner.RttIdDest.ToString();
            if (m_oFillManner.DestTabStyle == CESEnum_TabStyle.cross)
            { sRet += "_" + m_oFillManner.accV_CreType().ToString(); }
            return sRet;
        }
    }

    // to avoid new in WF, for IsVirtualTab
    public Enum_RuleFillOp FillOp
    {
        get
        {
            // The first fill item that is not a match decides the result, with SetFormula reported
            // as SetVal; an empty set, or one holding only match items, also yields SetVal.
            // Example: items Match, Formula, SetOption give SetVal because the loop stops at
            // Formula.
            Enum_RuleFillOp eRet = Enum_RuleFillOp.esFillOpSetVal;
            foreach (ESRuleQry_FillItem oItem in m_oFillManner)
            {
                if (oItem.Op != Enum_RuleFillOp.esFillOpMatchWith)
                {
                    eRet = (oItem.Op == Enum_RuleFillOp.esFillOpSetFormula) ? Enum_RuleFillOp.esFillOpSetVal : oItem.Op;
                    break;
                }
            }
            return eRet;
        }
    }

    public cRuleQry()
    {
        // Starts every instance as a plain query rule; getItemName_ checks RuleType to choose F-id
        // column names.
        RuleType = Enum_RuleType.eRuleQry;
    }

    /// <summary>
    /// should only use by GenSpec
    /// </summary>
    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        // Init receives the table list and runtime table id first, ahead of the destination lookup
        // below, which reads RtTables.
        Init(st, Dts, RtId, replaceDtName, replaceFldNames);

        if (!string.IsNullOrEmpty(m_oFillManner.DtNameDest))
        {
            // A named destination that is not among the runtime tables stops compilation with a
            // user-input exception; when found, its style and id are copied into the fill set for
            // DestTabLocalName and the SQL builders.
            ESRtTable oRtt = RtTables.Item(m_oFillManner.DtNameDest);
            if (oRtt == null)
                throw new ESUserInputException(string.Format("The filling-into table [{0}] does not exist.", m_oFillManner.DtNameDest));

            m_oFillManner.DestTabStyle = oRtt.Style;
            m_oFillManner.RttIdDest = oRtt.Id;
        }
        // Renaming runs only if a replacement table name or field names were given.
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            this._ReplaceNameInContent(replaceDtName, replaceFldNames);
    }

    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            return;

        // The base content is renamed first, then the fill items, then each condition text through
        // ChangeExpWithNewDtDfNames; the table list is renamed last, by reference, and MakeDesc
        // then rebuilds RuleDesc from the new names.
        base._ReplaceNameInContent(replaceDtName, replaceFldNames);
        m_oFillManner.ChangDtFldNameWithNewOne_(replaceDtName, replaceFldNames);

        //==== ExecCondition
        if (!string.IsNullOrEmpty(this.ExecCondition))
        {
            this.ExecCondition = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.ExecCondition);
        }

        //====4.StartCondText
        if (!string.IsNullOrEmpty(this.StartCondText))
        {
            this.StartCondText = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.StartCondText);
        }

        //====5.StopCondText 
        if (!string.IsNullOrEmpty(this.StopCondText))
        {
            this.StopCondText = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.StopCondText);
        }

        //====6.JoinCond
        if (!string.IsNullOrEmpty(this.JoinCond))
        {
            // m_oExpXmlDoc is a shared scratch document, so loading the join XML replaces whatever
            // it held; the edited root is serialized back into JoinCond after the loop.
            this.m_oExpXmlDoc.LoadXml(this.JoinCond);
            XmlElement ne = this.m_oExpXmlDoc.DocumentElement;
            // join cond  document element is joins, e.g.
            // <joins rcIdRelation="1">
            //     <join left="ProductInfo.ProductKind" right="ProductKind.name" type="inner" />
            //     <join left="ProductInfo.cnt" right="ProductKind.content" type="left" />
            // </joins>
            string oldExp = "";
            string newExp = "";
            foreach (XmlElement oChildNode in ne.ChildNodes)
            {
                // Each child's left and right expressions are renamed separately, and an attribute
                // is written back only when the renamed text differs.
                oldExp = oChildNode.GetAttribute("left");
                newExp = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, oldExp);
                if (newExp != oldExp)
                {
                    oChildNode.SetAttribute("left", newExp);
                }
                oldExp = oChildNode.GetAttribute("right");
                newExp = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, oldExp);
                if (newExp != oldExp)
                {
                    oChildNode.SetAttribute("right", newExp);
                }
            }
            this.JoinCond = ne.OuterXml;
        }

        //====7. SortFlds
        if (!string.IsNullOrEmpty(this.SortFlds))
        {
            // e.g.
            // <sorts>
            //  <sort fld="ProductKind.code" desc="1" />
            //  <sort fld="Product_info.product_name" desc="0" />
            // </sorts>
            this.m_oExpXmlDoc.LoadXml(this.SortFlds);
            // Same pattern for sort fields: only the fld attribute of each child is renamed, then
            // the root is serialized back into SortFlds.
            XmlElement ne = this.m_oExpXmlDoc.DocumentElement;
            string oldExp = "";
            string newExp = "";
            foreach (XmlElement oChildNode in ne.ChildNodes)
            {
                oldExp = oChildNode.GetAttribute("fld");
                newExp = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, oldExp);
                if (newExp != oldExp)
                {
                    oChildNode.SetAttribute("fld", newExp);
                }
            }
            this.SortFlds = ne.OuterXml;

        }

        // replace DTs
        this.ChangDtNameWithNewOne_(ref this.Dts, replaceDtName, false);

        // make new desc
        this.MakeDesc();
    }

    public string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "", bool onlyIncludeUsedDBTab = false)
    {
        // Any exception in the whole build is caught, recorded through SetErr with its message and
        // turned into an empty result, so callers must treat "" as failure.
        string sRet;
        try
        {
            // Order matters: _PreCompile sets up the tables and destination, the CAX dictionary is
            // put into the engine before getSql_ compiles expressions, and getSql_ finishes before
            // getSpec_ receives the SQL text.
            this._PreCompile(st, replaceDtName, replaceFldNames);
            if (CaxDocType > 0)
                m_oExp.SetCAXDD(this.CaxDocType, CaxFunc.GetCaxDD(this.CaxDocType));

            string sSql = "";
            this.getSql_(ref sSql, onlyIncludeUsedDBTab);

            XmlElement xe = this.getSpec_(sSql, false, this.CaxDocType);

            // Database attributes are added only for a non-zero DbType; the match attributes
            // inside also need a match operation in the fill set.
            if (this.DbType != 0)
            {
                xe.SetAttribute("DBType", ((int)this.DbType).ToString());
                xe.SetAttribute("dsName", this.getAnyoneDsName());
                if (m_oFillManner.HasMatchOp)
                {
                    xe.SetAttribute("hasMatchOp", "1");
                    // tempTabName is the alias of the destination's temp table, and matchRtfIds is
                    // the condition from getMatchRtfIds_ that pairs the b and a columns of every
                    // match field.
                    xe.SetAttribute("tempTabName", 
                        this.getTabAlias_(enum_fromTableType.tbTempTable, m_oFillManner.RttIdDest, ""));
                    xe.SetAttribute("matchRtfIds", this.getMatchRtfIds_());
                }
            }


            if (m_oFillManner.HasMatchOp)
            {
                // With match fields, the spec also lists the destination table, its rn/cn columns
                // and match columns under rtts, and each match destination field id is added to
                // Rela.RelaRtfs.
                this.getSql_FillDestTabInfo(ref xe);

                foreach (ESRuleQry_FillItem oItem in m_oFillManner)
                {
                    if (oItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
                        Pubfunc.f_appItemToList(oItem.RtfIdDest.ToString(), ref Rela.RelaRtfs, ",", false);
                }
            }

            // for crosstab leave empty when no match, add _rn and _cn according to head mark
            string sTmpSql = sSql;
            // The cross-table pass works on a copy of the SQL; the sql attribute is set only when
            // that pass changed the text.
            this.getSql_HandleEmptyDataForCross(ref xe, ref sTmpSql);
            if (sTmpSql != sSql)
            {
                xe.SetAttribute("sql", sTmpSql);
            }

            sRet = xe.OuterXml;
        }
        catch (Exception e)
        {
            this.SetErr("Error in cRuleQry.GetSpec_: " + e.Message, CESEnum_ErrType.Customed, "");
            sRet = "";
        }

        return sRet;
    }

    // for crosstab leave empty when no match, add _rn and _cn according to head mark
    private void getSql_HandleEmptyDataForCross(ref XmlElement xe, ref string sSql)
    {
        int nRttId = 0;
        XmlElement oRttf = null;
        int fldId = 0;
        string fldName = "";
        bool bExsitRn;
        bool bExistCn;
        bool bExistNone;
        string desRn;

        string t_rn;


        // Handles each cross-style runtime table that has a t element under rtts. If the table's
        // used fields include one without a head mark, or use no marked field at all, the table is
        // left alone. Only row-marked fields turn every occurrence of the temp alias in the SQL
        // into alias_rn and set headMark 1; only column-marked fields give alias_cn and headMark
        // 2. When both kinds are used, the t element is split in two and the SQL references are
        // redirected field by field.
        foreach (ESRtTable ortt in RtTables)
        {
            if (ortt.Style == CESEnum_TabStyle.cross)
            {
                nRttId = ortt.Id;
                oRttf = Pubfunc.getNode(xe, "rtts/t[@id='" + nRttId + "']");
                if (oRttf == null)
                    continue;

                bExsitRn = false;
                bExistCn = false;
                bExistNone = false;
                // The three flags are cleared for each table, and _IsCheckNull resets them again
                // itself.
                this._IsCheckNull(xe, nRttId, ref bExistNone, ref bExsitRn, ref bExistCn);

                // no head mark at all, nothing to handle
                if (!bExistNone && !bExsitRn && !bExistCn)
                    continue;
                // fields without head mark are not handled
                if (bExistNone)
                    continue;

                // t_rn is this table's temp-table alias; the replacements below are plain text
                // replacements, so every substring equal to the alias changes.
                t_rn = RulePubFunc.GetTabAlias_(enum_fromTableType.tbTempTable, this.RtId, nRttId, "");
                desRn = "";

                //create new _rn table write .rn in rn mark
                if (bExsitRn && !bExistCn)
                {
                    desRn = t_rn + "_rn";//t_rn.rn
                    sSql = sSql.Replace(t_rn, desRn);

                    oRttf = Pubfunc.getNode(xe, "rtts/t[@id='" + nRttId + "']");
                    if (oRttf != null)
                    {
                        oRttf.SetAttribute("headMark", "1");
                    }
                }
                //create new _cn table write .rn in cn mark
                if(bExistCn && !bExsitRn)
                {
                    desRn = t_rn + "_cn";//t_rn.cn
                    sSql = sSql.Replace(t_rn, desRn);

                    oRttf = Pubfunc.getNode(xe, "rtts/t[@id='" + nRttId + "']");
                    if (oRttf != null)
                    {
                        oRttf.SetAttribute("headMark", "2");
                    }
                }
                //create new _rn, new _cn, write .rn to _rn and .rn to _cn
                if (bExsitRn && bExistCn)
                {
                    XmlNode oXmlNode = Pubfunc.getNode(xe, "rtts");
                    // The original t element is detached but keeps its field children, which the
                    // loop below moves into the two new elements.
                    oXmlNode.RemoveChild(oRttf);

                    // Two t elements with the same id replace it: one with headMark 1 and cn="1",
                    // the other with headMark 2 and rn="1".
                    XmlElement rxe = m_oExpXmlDoc.CreateElement("t");
                    rxe.SetAttribute("id", nRttId.ToString());
                    rxe.SetAttribute("name", ortt.Name);
                    rxe.SetAttribute("headMark", "1");
                    rxe.SetAttribute("cn", "1");
                    oXmlNode.AppendChild(rxe);

                    XmlElement cxe = m_oExpXmlDoc.CreateElement("t");
                    cxe.SetAttribute("id", nRttId.ToString());
                    cxe.SetAttribute("name", ortt.Name);
                    cxe.SetAttribute("headMark", "2");
                    cxe.SetAttribute("rn", "1");
                    oXmlNode.AppendChild(cxe);

                    // References are first rewritten to a "#t" + id prefix, so the later
                    // replacement of the bare alias with the two-table list leaves them alone; the
                    // prefix is turned back into the alias at the end. Example for table 7:
                    // alias.F5 with a row mark becomes #t7_rn.F5 and finally alias_rn.F5.
                    string t_nRttId = "#t" + nRttId;

                    //get no head mark field, copy to rn and cn
                    XmlElement oTmpWellElement = null;
                    // Walks backwards because AppendChild moves each child out of oRttf and
                    // shrinks ChildNodes; forward indexing would skip nodes.
                    for (int i = oRttf.ChildNodes.Count - 1; i >= 0; i--)
                    {
                        oTmpWellElement = (XmlElement)oRttf.ChildNodes[i];
                        fldId = Pubfunc.getNodeAttr(oTmpWellElement, "id", 0);
                        fldName = Pubfunc.getNodeAttr(oTmpWellElement, "name", "");

                        // The rn column with id 0 goes to the row element. The cn column with id 0
                        // goes to the column element renamed to rn, and SQL references to alias.cn
                        // become that table's rn.
                        if (fldId == 0 && fldName == "rn")
                        {
                            rxe.AppendChild(oTmpWellElement);
                            sSql = sSql.Replace(t_rn + ".rn", t_nRttId + "_rn.rn");
                        }
                        if (fldId == 0 && fldName == "cn")
                        {
                            cxe.AppendChild(oTmpWellElement);
                            oTmpWellElement.SetAttribute("name","rn");
                            sSql = sSql.Replace(t_rn + ".cn", t_nRttId + "_cn.rn");
                        }

                        // Real fields are sorted by their runtime head mark: mark 1 goes to the
                        // row element with alias _rn in the SQL, mark 2 to the column element with
                        // alias _cn. Unmarked fields are not moved, but this branch is only
                        // reached when no used field is unmarked.
                        if (ortt.Fields.ContainsId(fldId))
                        {
                            if (ortt.Fields.ItemById(fldId).HeadMark == 1)
                            {
                                rxe.AppendChild(oTmpWellElement);
                                sSql = sSql.Replace(t_rn + ".F" + fldId, t_nRttId + "_rn.F" + fldId);
                            }
                            if (ortt.Fields.ItemById(fldId).HeadMark == 2)
                            {
                                cxe.AppendChild(oTmpWellElement);
                                sSql = sSql.Replace(t_rn + ".F" + fldId, t_nRttId + "_cn.F" + fldId);
                            }
                        }
                    }
                    // Every remaining bare alias, such as the one in the from list, is widened to
                    // "alias_rn,alias_cn" before the prefix is restored.
                    sSql = sSql.Replace(t_rn, t_rn + "_rn," + t_rn + "_cn");
                    sSql = sSql.Replace(t_nRttId, t_rn);// replace temp back to orig format                 
                }
            }
        }
    }

    /// <summary>
    /// checks which head marks the used fields of a cross table carry
    /// </summary>
    /// <param name="xe"></param>
    /// <param name="nRttId"></param>
    /// <param name="bExistNone">a field without head mark is used</param>
    /// <param name="bExsitRn">a field with row head mark is used</param>
    /// <param name="bExistCn">a field with column head mark is used</param>
    private void _IsCheckNull(XmlElement xe, int nRttId,
        ref bool bExistNone, ref bool bExsitRn, ref bool bExistCn)
    {
        // The flags start false; a missing t element or runtime table leaves them all false, which
        // the caller treats as nothing to handle.
        bExistNone = false;
        bExsitRn = false;
        bExistCn = false;

        XmlElement oT = Pubfunc.getNode(xe, "rtts/t[@id='" + nRttId + "']");
        if (oT == null)
            return;

        ESRtTable oRtt = this.RtTables.ItemById(nRttId);
        if (oRtt == null)
            return;

        int nFldId = 0;
        ESRtField oField = null;
        foreach (XmlElement oWell in oT.ChildNodes)
        {
            nFldId = Pubfunc.getNodeAttr(oWell, "id", 0);
            // Children with id 0 are the rn/cn columns and are skipped.
            if (nFldId == 0)
                continue;

            oField = oRtt.Fields.ItemById(nFldId);

            // Each flag is sticky: once a field sets it true, later fields cannot reset it.
            // Example: fields with marks 1, 0 and 2 end with all three flags true.
            if (!bExsitRn)
                bExsitRn = oField.Id == 0 ? false : oField.HeadMark == 1;
            if (!bExistCn)
                bExistCn = oField.Id == 0 ? false : oField.HeadMark == 2;
            if (!bExistNone)
                bExistNone = oField.Id == 0 ? false : oField.HeadMark == 0;           
        }
    }

    /// <summary>
    /// get the match condition of all match rtf's ids
    /// joined with ' and '
    /// </summary>
    /// <returns></returns>
    private string getMatchRtfIds_()
    {
        // Example: match items with destination ids 3 and 5 give " b.F3= a.F3 and  b.F5= a.F5";
        // with no match items the result is empty.
        string sRet = "";
        long bFirst = 0;
        foreach (ESRuleQry_FillItem oItem in m_oFillManner)
        {
            if (oItem.Op != Enum_RuleFillOp.esFillOpMatchWith)
                continue;

            string sRtfId = oItem.RtfIdDest.ToString();
            if (bFirst != 0)
                sRet += " and ";
            sRet += " b.F" + sRtfId + "= a.F" + sRtfId;
            bFirst = 1;
        }

        return sRet;
    }

    /// <summary>
    /// for client fill to show temp table row&col, if match temp table is not empty
    /// </summary>
    private void getSql_FillDestTabInfo(ref XmlElement xe)
    {
        // The rtts container and the destination t element are created only when absent, so
        // entries already produced by getSpec_ are extended rather than duplicated.
        XmlElement oRttElement = (XmlElement)xe.SelectSingleNode("rtts");
        if (oRttElement == null)
        {
            oRttElement = m_oExpXmlDoc.CreateElement("rtts");
            xe.AppendChild(oRttElement);
        }

        int nRttId = m_oFillManner.RttIdDest;
        XmlElement oTElement = Pubfunc.getNode(oRttElement, "t[@id='" + nRttId + "']");
        if (oTElement == null)
        {
            oTElement = m_oExpXmlDoc.CreateElement("t");
            oTElement.SetAttribute("id", nRttId.ToString());
            oTElement.SetAttribute("name", this.m_oFillManner.DtNameDest);
            oRttElement.AppendChild(oTElement);
        }

        // 行 和 列 (如果是交叉表)
        XmlElement oFElement = null;
        // An rn column with id 0 is appended. A cn column follows only for a cross destination
        // whose accV_CreType() is 0, the same test getSql_ParseFillDestRtt_ uses before selecting
        // t.cn.
        oFElement = m_oExpXmlDoc.CreateElement("f");
        oFElement.SetAttribute("id", "0");
        oFElement.SetAttribute("name", "rn");
        oTElement.AppendChild(oFElement);
        if (m_oFillManner.DestTabStyle == CESEnum_TabStyle.cross
            && m_oFillManner.accV_CreType() == 0)
        {
            oFElement = m_oExpXmlDoc.CreateElement("f");
            oFElement.SetAttribute("id", "0");
            oFElement.SetAttribute("name", "cn");
            oTElement.AppendChild(oFElement);
        }

       // 获得匹配所填 中间表中的行 (不会包含新建的非交叉表的行和列)
        int nRtfId = 0;
        // Each match destination field is appended once; a field already listed under that id is
        // kept as is.
        foreach (ESRuleQry_FillItem oItem in m_oFillManner)
        {
            if (oItem.Op != Enum_RuleFillOp.esFillOpMatchWith)
                continue;

            nRtfId = oItem.RtfIdDest;
            oFElement = Pubfunc.getNode(oTElement, "f[@id='" + nRtfId + "']");
            if (oFElement == null)
            {
                oFElement = m_oExpXmlDoc.CreateElement("f");
                oFElement.SetAttribute("id", nRtfId.ToString());
                oFElement.SetAttribute("name", oItem.FldName);
                oTElement.AppendChild(oFElement);
            }
        }
    }

    private string getAnyoneDsName()
    {
        // Returns the data source name of the first database table, or "" when the rule has none.
        if (this.DBTables.Count == 0)
            return "";
        return this.DBTables.Item(0).DsName(false);
    }

    /// <summary>
    /// For query and cross tables to eperform group by and having
    /// </summary>
    /// <param name="sSql"></param>
    /// <param name="bOnlyIncludeUsedDBTab">When gen spec to the server, or for event.CheckEvent, which require to eced each rule once, need this to be true. #1252</param>
    private void getSql_(ref string sSql, bool bOnlyIncludeUsedDBTab = false)
    {
        // Select items are keyed by column name with the SQL expression as value, and from tables
        // are keyed by alias; the where, having, group by and order lists are joined at the end.
        // Sort fields are kept apart so they can be merged into group by and order by once
        // grouping is known.
        Dictionary<string, string> selectItemsDict = new Dictionary<string, string>(); // 其中的 key所有定义的字段名(主要用于 group by  order by), 目的是要去除冗余
        Dictionary<string, string> tbDictTabName = new Dictionary<string, string>();

        List<string> whereArray = new List<string>();
        List<string> havingArray = new List<string>();
        List<string> groupByArray = new List<string>();
        List<string> orderbyArray = new List<string>();
        List<string> sortArray = new List<string>();

        // Related tables are collected first. The later steps run in a fixed order because each
        // reads what earlier ones added: for example, getSql_FillInfo_ sets each item's SqlExpr
        // and HasAggregate before the group by and match conditions are built.
        _getRelaDts();

        // get "select X"
        getSql_FillInfo_(ref selectItemsDict, ref orderbyArray, ref tbDictTabName);

        //  SortFlds col to rtt
        getSql_getSortFlds_(sortArray);

        //---------Parse Filter condition----------
        // 获得过滤条件 where
        this.getSql_parseWhere_(ref whereArray, ref havingArray, ref tbDictTabName);

        // 获得连接条件 from
        this.getSql_getFrom(ref tbDictTabName, bOnlyIncludeUsedDBTab, null);

        // 系统变量处理
        this.getSql_procSysVar_case(ref tbDictTabName, ref whereArray, null);

        // JoinRcId
        this.getSql_getJoinRcId(ref whereArray, tbDictTabName);

        //---------Get Group By and Having----------
        bool bChkIf = false;
        // When grouping is required, each sort field not already grouped is added with " desc"
        // stripped, because a grouped SQL query can only order by grouped columns or aggregates.
        this.getSql_getGroupBy(ref bChkIf, ref groupByArray, null, false, "");
        if (bChkIf && sortArray.Count > 0)
        {
            foreach (string sVal in sortArray)
            {
                if (!groupByArray.Contains(sVal))
                {
                    groupByArray.Add(sVal.Replace(" desc", ""));
                }
            }
        }

        // Sort fields follow the fill-item order entries, skipping exact duplicates. With
        // IsDistinct, each is also selected under an "ord_" key with dots and brackets removed;
        // example: "T.c desc" is selected as "T.c" under key "ord_Tc". Dictionary.Add throws if
        // two sort fields produce the same key.
        foreach (string sVal in sortArray)
        {
            if (!orderbyArray.Contains(sVal))
            {
                orderbyArray.Add(sVal);
            }
            
            if (this.IsDistinct)
            {
                // when IsDistinct the order fields must be selected too
                selectItemsDict.Add("ord_" + sVal.Replace(" desc", "").Replace(".", "").Replace("[", "").Replace("]",""),
                    sVal.Replace(" desc", ""));
            }
        }

        // fill dest rtt, same to query
        if (this.m_oFillManner.HasMatchOp && !this.m_oFillManner.FillIfNotMatch && DbType == DBMSTypes.eDT_MSSQLServer)
        {//only for mssql db
            // On SQL Server, match filling without FillIfNotMatch joins the destination temp table
            // inside the query; with FillIfNotMatch, the query is wrapped later instead.
            this.getSql_ParseFillDestRtt_(selectItemsDict, tbDictTabName, whereArray, havingArray, groupByArray);
        }

        // The join SQL builder receives whereArray, so it runs before the where clause is written.
        string joinSql = this._getSql_JoinCondSql(tbDictTabName, whereArray);

        //---------Construct the Sql----------
        string sTmpSql = "select";
        if (this.IsDistinct)
        {
            sTmpSql += " distinct";
        }
        if (this.TopN > 0)
        {
            sTmpSql += " top " + this.TopN.ToString();
        }

        // Select items are joined with commas as expression " as " name; the from list uses " as "
        // on SQL Server and a plain space on other databases.
        sTmpSql += " " + this.Set2String_(selectItemsDict, ",", true, " as ", false);
        if(tbDictTabName.Count > 0)
            sTmpSql += " from " + this.Set2String_(tbDictTabName, ",", true, DbType == DBMSTypes.eDT_MSSQLServer ? " as " : " ", false);

        if (!string.IsNullOrEmpty(joinSql))
        {
            // Join SQL extends the from list after a comma, or opens the from clause when no table
            // was listed.
            sTmpSql += (tbDictTabName.Count == 0 ? " from " : ", ") + joinSql;
        }

        if (whereArray.Count > 0)
        {
            sTmpSql += " where " + this.Set2String_(whereArray, " and ");
        }

        if (groupByArray.Count > 0)
        {
            sTmpSql += " group by " + this.Set2String_(groupByArray, ",");
        }

        if (havingArray.Count > 0) 
        {
            sTmpSql += " having " + this.Set2String_(havingArray, " and ");
        }

        //一定要放在最后
        this.getSql_FillIfDataNotMatch_QryAndCross(ref sTmpSql, ref orderbyArray);

        // Order by is appended after the not-match wrapper, which has already prefixed every order
        // item with "a." to address the wrapped subquery.
        if (orderbyArray.Count > 0)
        {
            sTmpSql += " order by " + this.Set2String_(orderbyArray, ",");
        }

        sSql = sTmpSql;
    }

    // wraps the query to join the dest temp table, unmatched rows get rn 0
    private void getSql_FillIfDataNotMatch_QryAndCross(ref string sSql, ref List<string> orderbyArray)
    {
        // Runs only for match filling with FillIfNotMatch on SQL Server, the opposite of the test
        // before getSql_ParseFillDestRtt_.
        if (!this.m_oFillManner.HasMatchOp)
            return;
        if (!this.m_oFillManner.FillIfNotMatch)
            return;
        if (this.DbType != DBMSTypes.eDT_MSSQLServer)
            return;

        string sMatchCond = "";
        foreach (ESRuleQry_FillItem oItem in m_oFillManner)
        {
            if (oItem.Op != Enum_RuleFillOp.esFillOpMatchWith)
                continue;

            if (!string.IsNullOrEmpty(sMatchCond))
                sMatchCond += " and ";
            sMatchCond += string.Format("a.F{0}=b.F{1}", oItem.RtfIdDest.ToString(), oItem.RtfIdDest.ToString());
        }

        // Example with match ids 3 and 5: "select a.*,isnull(b.rn,0) as rn from (query) a left
        // outer join temp b on a.F3=b.F3 and a.F5=b.F5", so rows without a destination match get
        // rn 0. An order item "[F3] desc " becomes "a.[F3] desc ".
        sSql = string.Format("select a.*,isnull(b.rn,0) as rn from ({0}) a left outer join {1} b on {2}", sSql,
            this.getTabAlias_(enum_fromTableType.tbTempTable, m_oFillManner.RttIdDest, ""), sMatchCond);

        for (int i = 0; i < orderbyArray.Count; i++)
        {
            orderbyArray[i] = "a." + orderbyArray[i];
        }
    }

    private void getSql_ParseFillDestRtt_(Dictionary<string, string> selectItemsDict,
        Dictionary<string, string> tbDictTabName, List<string> whereArray, List<string> havingArray, List<string> groupByArray)
    {
        // Both guards repeat the caller's test, so outside match filling without FillIfNotMatch
        // the method changes nothing.
        if (!this.m_oFillManner.HasMatchOp)
            return;

        if (this.m_oFillManner.FillIfNotMatch)
            return;

        //RttIdDest 对应的中间临时表名
        string t = this.getTabAlias_(enum_fromTableType.tbTempTable,
            m_oFillManner.RttIdDest, "");

        bool bIsCrossMatchDest = false;
        bIsCrossMatchDest = m_oFillManner.DestTabStyle == CESEnum_TabStyle.cross
            && m_oFillManner.accV_CreType() == 0;

        //t.rn
        string sRn = t + ".rn";
        // rn, and cn below, are added with Dictionary.Add, so an existing select key of that name
        // makes it throw. They join group by whenever aggregates or having conditions exist,
        // because a grouped select needs them grouped.
        selectItemsDict.Add("rn", sRn);
        if (m_oFillManner.HasAggregate || havingArray.Count > 0)
        {
            groupByArray.Add(sRn);
        }

        // cross tab, t.cn
        string sCn;

        // cn exists only for a cross destination whose accV_CreType() is 0.
        if (bIsCrossMatchDest)
        {
            sCn = t + ".cn";
            selectItemsDict.Add("cn", sCn);
            if (m_oFillManner.HasAggregate || havingArray.Count > 0)
            {
                groupByArray.Add(sCn);
            }
        }

        if (!tbDictTabName.ContainsKey(t))
        {
            tbDictTabName.Add(t, t);
        }

        string sLeft = "";
        string sAllStr = "";
        // For each match item, the compiled SqlExpr is equated with the temp column t.F<id>,
        // wrapped by _AddIsNull when UseIsNull is set. IsNullLock items go to having and group by,
        // others to where, each added only once. Example: SqlExpr "x" with id 4 gives "x="
        // followed by the temp alias and ".F4".
        foreach (ESRuleQry_FillItem oItem in m_oFillManner)
        {
            if (oItem.Op != Enum_RuleFillOp.esFillOpMatchWith)
                continue;

            //t.flds
            sLeft = t + ".F" + oItem.RtfIdDest;
            if (this.UseIsNull)
            {
                //dest rtff may has NULL value , so "isNULL(xxxx)" 
                this._AddIsNull(oItem.BaseType, ref sLeft);
            }
            //left.fld= t2.fld
            sAllStr = oItem.SqlExpr + "=" + sLeft;
            if (oItem.IsNullLock)
            {
                if (!havingArray.Contains(sAllStr))
                {
                    havingArray.Add(sAllStr);
                }
                if (!groupByArray.Contains(sLeft))
                {
                    groupByArray.Add(sLeft);
                }
            }
            else
            {
                if (!whereArray.Contains(sAllStr))
                {
                    whereArray.Add(sAllStr);
                }
            }
        }
    }

    /// <summary>
    /// replaces each split function call in sText with a key item
    /// and adds the function as a table under that key
    /// </summary>
    /// <param name="sText"></param>
    /// <param name="tbDictTabName">tbFuncKey - function</param>
    private void _parseStrForSplitFun(ref string sText, ref Dictionary<string, string> tbDictTabName)
    {
        // Only dbo.fStringSplit is treated as a table-valued call. Each occurrence is cut out,
        // stored in tbDictTabName under a free key and replaced by key.Item, so the function
        // appears in the from list. The loop ends because each pass removes one occurrence.
        string[] arrs = new string[] { "dbo.fStringSplit" };
        foreach (string item in arrs)
        {
            string txtKey = item + "(";

            while (sText.IndexOf(txtKey) > -1)
            {
                string key = "funcTbl";

                // Keys are tried as funcTbl, then funcTbl0, funcTbl1 and so on until one is
                // unused.
                if (tbDictTabName.ContainsKey(key))
                {
                    int i = 0;
                    key = "funcTbl" + i;
                    while (tbDictTabName.ContainsKey(key))
                    {
                        i++;
                        key = "funcTbl" + i;
                    }
                }

                int startIndex = sText.IndexOf(txtKey);
                int endIndex = sText.Length - 1;

                bool instr = false;
                int count = 0;
                // Finds the matching close paren: the count rises and falls with nested parens
                // outside single-quoted text, and the close that reaches -1 ends the call. If none
                // is found, endIndex stays at the last character and the rest of the text is
                // taken. Example: "x in dbo.fStringSplit('a,b',',')" stores the call under funcTbl
                // and leaves "x in funcTbl.Item".
                for (int i = startIndex + txtKey.Length; i < sText.Length; i++)
                {
                    if (sText[i] == '\'')
                    {
                        instr = !instr;//switch
                    }
                    if (!instr)
                    {
                        if (sText[i] == '(')
                            count++;
                        if (sText[i] == ')')
                            count--;
                        if (count == -1)
                        {
                            endIndex = i;
                            break;
                        }
                    }
                }

                tbDictTabName.Add(key, sText.Substring(startIndex, endIndex + 1 - startIndex));//add  ( funtion )
                sText = sText.Substring(0, startIndex) + key
                    + ".Item" + sText.Substring(endIndex + 1);
            }
        }
    }

    /// <summary>
    /// fill select items and order by items from the fill items
    /// </summary>
    /// <param name="selectItemsDict">fid.F3</param>
    /// <param name="orderbyArray">order by items</param>
    /// <param name="tbDictTabName">tables of from, split functions are added here</param>
    private void getSql_FillInfo_(ref Dictionary<string, string> selectItemsDict,
        ref List<string> orderbyArray, ref Dictionary<string, string> tbDictTabName)
    {
        string sVerifyInfo = "";
        string sSpecXml = "";
        string sSqlExpr = "";
        string sFldRelated = "";
        string sItemWhole = ""; // fillInto 中所定义的Wholefld
        XmlElement oFldElement;
        ESRuleDataType eType;

        foreach (ESRuleQry_FillItem oItem in m_oFillManner)
        {
            // Formula items are verified as string expressions, others by the item's base type; a
            // verify or spec failure throws a user-input exception carrying the engine's message.
            eType = oItem.Op == Enum_RuleFillOp.esFillOpSetFormula ? CESEnum_BaseType.esBaseTypeString : oItem.BaseType;

            if (!this.m_oExp.Verify(eType, oItem.Expr, ref sVerifyInfo))
            {
                throw new ESUserInputException(this.m_oExp.ErrDescription);
            }

            if (!this.m_oExp.GetSpec(sVerifyInfo, DbType, ref sSpecXml, ref sSqlExpr, ref sFldRelated, false))
                throw new ESUserInputException(this.m_oExp.ErrDescription);

            // Split functions move to the from list before SqlExpr is stored, so
            // getSql_ParseFillDestRtt_ later uses the rewritten text.
            this._parseStrForSplitFun(ref sSqlExpr, ref tbDictTabName);
            oItem.SqlExpr = sSqlExpr;

            // id str
            sItemWhole = this.getItemName_(oItem);

            // Every item enters the select under its column name except match items of a cross
            // destination with accV_CreType() 0; when two items share a name, the first expression
            // wins.
            if (this.m_oFillManner.DestTabStyle != CESEnum_TabStyle.cross
                || this.m_oFillManner.accV_CreType() != 0
                || oItem.Op != Enum_RuleFillOp.esFillOpMatchWith)
            {//only when cross and col for matchs not include into select dict
                if (!selectItemsDict.ContainsKey(sItemWhole))
                {
                    selectItemsDict.Add(sItemWhole, sSqlExpr);
                }
            }

            // The element is created before LoadXml, so it belongs to m_oExpXmlDoc together with
            // the loaded root, which AppendChild then moves under it. HasAggregate stays true once
            // any item sets it.
            oFldElement = m_oExpXmlDoc.CreateElement("fld");
            oFldElement.SetAttribute("finalSql", sSqlExpr);
            m_oExpXmlDoc.LoadXml(sSpecXml);
            oFldElement.AppendChild(m_oExpXmlDoc.DocumentElement);
            this.ChangeSubNodeFieldName(oFldElement, "select");
            if (!m_oFillManner.HasAggregate)
                m_oFillManner.HasAggregate = this.HasAggregateFunc(oFldElement);

            //排序语句生成
            if (string.IsNullOrEmpty(this.m_oFillManner.DropdownOrdBy) && oItem.Ord != CESEnum_OrdType.eOrderByNone)
            {
                // Item ordering applies only when DropdownOrdBy is empty; otherwise the dropdown
                // ordering below takes its place. Descending items carry " desc " with a trailing
                // space.
                orderbyArray.Add(sItemWhole + (oItem.Ord == CESEnum_OrdType.eOrderByDesc ? " desc " : ""));
            }
        }

        //下拉列表定义项
        if (this.FillOp == Enum_RuleFillOp.esFillOpSetOption || this.FillOp == Enum_RuleFillOp.esFillOpEditOption)
        {
            // For option fill ops, the DropdownOrdBy expression is compiled like a fill item,
            // typed by _getFldBaseType, selected under its own SQL text and used as an order item.
            if (!string.IsNullOrEmpty(m_oFillManner.DropdownOrdBy))
            {
                eType = this._getFldBaseType(m_oFillManner.DropdownOrdBy);
                if (!this.m_oExp.Verify(eType, m_oFillManner.DropdownOrdBy, ref sVerifyInfo))
                {
                    throw new ESUserInputException(this.m_oExp.ErrDescription);
                }

                if (!this.m_oExp.GetSpec(sVerifyInfo, DbType, ref sSpecXml, ref sSqlExpr, ref sFldRelated, false))
                {
                    throw new ESUserInputException(this.m_oExp.ErrDescription);
                }

                oFldElement = m_oExpXmlDoc.CreateElement("fld");
                oFldElement.SetAttribute("finalSql", sSqlExpr);
                m_oExpXmlDoc.LoadXml(sSpecXml);
                oFldElement.AppendChild(m_oExpXmlDoc.DocumentElement);
                this.ChangeSubNodeFieldName(oFldElement, "select");
                if (!m_oFillManner.HasAggregate)
                    m_oFillManner.HasAggregate = this.HasAggregateFunc(oFldElement);

                string sItemPartId = sSqlExpr;

                if (!selectItemsDict.ContainsKey(sItemPartId))
                {
                    selectItemsDict.Add(sItemPartId, sItemPartId);
                }
                orderbyArray.Add(sItemPartId + (m_oFillManner.DropdownOrd == CESEnum_OrdType.eOrderByDesc ? " desc" : ""));
            }
        }
    }

    /// <summary>
    /// name of the select column of a fill item
    /// </summary>
    private string getItemName_(ESRuleQry_FillItem oItem)
    {
        string sRet = "";
        // Example: RtfIdDest 12 on SQL Server gives "[F12]". Other rule types use FldName, and an
        // empty FldName on SQL Server makes Substring throw.
        if (this.RuleType == Enum_RuleType.eRuleQry || this.RuleType == Enum_RuleType.eRuleCaxQry)
            sRet = "F" + oItem.RtfIdDest.ToString();
        else
            sRet = oItem.FldName;

        if (this.DbType == DBMSTypes.eDT_MSSQLServer && sRet.Substring(0, 1) != "[")
        {
            sRet = "[" + sRet + "]";
        }
        return sRet;
    }

    /// <summary>
    /// SortFlds to order by items
    /// </summary>
    private void getSql_getSortFlds_(List<string> sortArray)
    {
        if (string.IsNullOrEmpty(this.SortFlds))
            return;

        string sFld;
        string sTab = "";
        string sCol = "";
        // Reloads the shared m_oExpXmlDoc, replacing its content; only the text before the first
        // dot and the text between the first and second dots are used.
        m_oExpXmlDoc.LoadXml(this.SortFlds);
        foreach (XmlElement oSort in m_oExpXmlDoc.DocumentElement.SelectNodes("//sort"))
        {
            sFld = oSort.GetAttribute("fld");
            sTab = sFld.Split('.')[0];
            sCol = sFld.Split('.')[1];
            // A known database column is written by its RealName without added brackets; otherwise
            // both table and column are bracketed. " desc" is appended when the desc attribute is
            // "1".
            if (this.DBTables != null && this.DBTables.ContainsKey(sTab)
                && this.DBTables.Item(sTab).Fields.ContainsKey(sCol))
            {
                sCol = this.DBTables.Item(sTab).Fields.Item(sCol).RealName;
                sFld = this._AddSquareBrackets(sTab) + "." + sCol;
            }
            else
            {
                sFld = this._AddSquareBrackets(sTab) + "." + this._AddSquareBrackets(sCol);
            }
            sortArray.Add(sFld + (oSort.GetAttribute("desc") == "1" ? " desc" : ""));
        }
    }

    /// <summary>
    /// filtering
    /// </summary>
    /// <param name="whereArray"></param>
    /// <param name="havingArray"></param>
    /// <param name="tbDictTabName"></param>
    private void getSql_parseWhere_(ref List<string> whereArray, ref List<string> havingArray,
        ref Dictionary<string, string> tbDictTabName)
    {
        // Nothing is added when both the filter and the join are empty.
        if (string.IsNullOrEmpty(FilterCond) && string.IsNullOrEmpty(this.JoinCond))
        {
            return;
        }

        m_oExp.FormDataIn = 0;

        // Filter and join are combined into one condition and verified as boolean; GetSpec then
        // returns separate where and having SQL, each added only if non-empty.
        string sCond = this._CombineFilterAndJoin(FilterCond, this.JoinCond);

        // verify , verifyinfo is returned verified exp
        string sVerifyInfo = "";
        if (!this.m_oExp.Verify(ESRuleDataType.e_ESRdt_Boolean, sCond, ref sVerifyInfo))
        {
            throw new ESUserInputException(this.m_oExp.ErrDescription);
        }

        //build result
        string sSpecXml = "";
        string sSqlWhere = "";
        string sSqlHaving = "";
        if (!this.m_oExp.GetSpec(sVerifyInfo, DbType, ref sSpecXml, ref sSqlWhere, ref sSqlHaving, true))
        {
            throw new ESProgException("Error in getSql_parseWhere_");
        }

        // Only the where part is scanned for split functions.
        this._parseStrForSplitFun(ref sSqlWhere, ref tbDictTabName);

        if(!string.IsNullOrEmpty(sSqlWhere))
        whereArray.Add(sSqlWhere);
        if (!string.IsNullOrEmpty(sSqlHaving))
            havingArray.Add(sSqlHaving);


        // deal sub nodes
        this.ChangeSubNodeFieldName(sSpecXml, "where");
    }

    // The specs of the execution, start and stop conditions as the repository saves them (a fault in ErrInfo).
    internal string MakeExecConSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        => CondSpec_(() => getExecCondition_(st, replaceDtName, replaceFldNames));
    internal string MakeStartCondSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        => CondSpec_(() => getStartCond_(st, replaceDtName, replaceFldNames));
    internal string MakeStopCondSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        => CondSpec_(() => getStopCond_(st, replaceDtName, replaceFldNames));

    internal string getStartCond_(CESTypeConnState st, string sKeyFldVals = "", string igRules = "")
    {
        // An empty condition yields "" without parsing.
        if (string.IsNullOrEmpty(this.StartCondText))
        {
            return "";
        }

        // A local copy is passed by reference because _parseString takes it by ref, which leaves
        // StartCondText itself unchanged.
        string sStartExp = this.StartCondText;
        return this._parseString(st, this.RtId, ref sStartExp, this.Dts, sKeyFldVals,igRules,true);
    }

    internal string getStopCond_(CESTypeConnState st, string sKeyFldVals = "", string igRules = "")
    {
        if (string.IsNullOrEmpty(this.StopCondText))
        {
            return "";
        }

        // Same copy-before-parse as getStartCond_, so StopCondText stays as written.
        string sStopExp = this.StopCondText;
        return this._parseString(st, this.RtId, ref sStopExp, this.Dts, sKeyFldVals, igRules, true);
    }

    internal string getExecCondition_(CESTypeConnState st, string sKeyFldVals = "", string igRules = "")
    {
        if (string.IsNullOrEmpty(this.ExecCondition))
        {
            return "";
        }

        // Same copy-before-parse, keeping ExecCondition unchanged.
        string sExp = this.ExecCondition;
        return this._parseString(st, RtId, ref sExp, this.Dts, sKeyFldVals, igRules, true);
    }

    /// <summary>
    /// for update info desc of query
    /// </summary>
    public void MakeDesc()
    {
        // The table list, with CaxDtNames appended, is wrapped in angle brackets and so is never
        // empty, which means the red table node is always added.
        string maindt = Dts;
        Pubfunc.f_appItemToList(CaxDtNames, ref maindt, ",");
        maindt = "<" + maindt + ">";    
        string relation = "";
        // Each section is built only when its source is set and is framed in angle brackets after
        // its message text; the sorts section reuses getSql_getSortFlds_, which reloads
        // m_oExpXmlDoc.
        if (!string.IsNullOrEmpty(this.JoinCond))
            relation = "<" + GetErrMsg(35607) + _makeDesc_autoCut(this.getSql_ParseJoin_(this.JoinCond)) + ">";
        string filter = "";
        if (!string.IsNullOrEmpty(FilterCond))
            filter = "<" + GetErrMsg(35608) + FilterCond + ">";
        string sorts = "";
        if (!string.IsNullOrEmpty(SortFlds))
        {
            List<string> sortArray = new List<string>();
            getSql_getSortFlds_(sortArray);
            sorts = "<" + GetErrMsg(35632) 
                + string.Join(", ", sortArray.Select(s=>_parseMakeDescSortArray(s)).ToArray()) + ">";
        }
        string desc = "";
        desc = GetErrMsg(35609) + maindt + GetErrMsg(35610);
        // The message after the table list depends on whether any relation or filter exists.
        if (string.IsNullOrEmpty(relation) && string.IsNullOrEmpty(filter))
            desc += GetErrMsg(35612);
        else
            desc += GetErrMsg(35611);

        String cpSpace = cstSpace;
        string vbCrLf = System.Environment.NewLine;
        // Sections follow on new lines indented by cstSpace, then the destination with the fill
        // set's description, then the three conditions.
        if (!string.IsNullOrEmpty(relation))
            desc = desc + vbCrLf + cpSpace + relation;
        if (!string.IsNullOrEmpty(filter))
            desc = desc + vbCrLf + cpSpace + filter;
        if (!string.IsNullOrEmpty(sorts))
            desc = desc + vbCrLf + cpSpace + sorts;

        string setTab = "";
        string fillExp = "";
        if (!string.IsNullOrEmpty(m_oFillManner.DtNameDest))
        {
            setTab = "<" + m_oFillManner.DtNameDest + "> ";
            fillExp = m_oFillManner.Desc;
            desc = desc + vbCrLf + GetErrMsg(35613) + setTab + ":";
            desc = desc + vbCrLf + fillExp;
        }
        string exeCondition = "";
        if (!string.IsNullOrEmpty(ExecCondition))
        {
            exeCondition = ExecCondition;
            desc = desc + vbCrLf + GetErrMsg(35614) + vbCrLf + cpSpace + exeCondition;
        }

        string startCondition = "";
        if (!string.IsNullOrEmpty(this.StartCondText))
        {
            startCondition = this.StartCondText;
            desc = desc + vbCrLf + GetErrMsg(35636) + vbCrLf + cpSpace + startCondition;
        }

        string stopCondition = "";
        if (!string.IsNullOrEmpty(this.StopCondText))
        {
            stopCondition = this.StopCondText;
            desc = desc + vbCrLf + GetErrMsg(35634) + vbCrLf + cpSpace + stopCondition;
        }

        // Each shown section also becomes a child node with RGB values via _makeDesc_newRGBNode:
        // tables red, relation (192,86,0), filter and the three conditions green, sorts
        // (192,0,86), destination and fill text blue. The serialized desc element, with the full
        // text in txt, becomes RuleDesc.
        XmlElement oRoot = m_oExpXmlDoc.CreateElement("desc");
        oRoot.SetAttribute("txt", desc);

        if (!string.IsNullOrEmpty(maindt))
        {
            _makeDesc_newRGBNode(ref oRoot, maindt, 255,0,0);
        }
        if (!string.IsNullOrEmpty(relation))
        {
            _makeDesc_newRGBNode(ref oRoot, relation, 192,86,0);
        }
        if (!string.IsNullOrEmpty(filter))
        {
            _makeDesc_newRGBNode(ref oRoot, filter, 0, 128, 00);
        }
        if (!string.IsNullOrEmpty(sorts))
        {
            _makeDesc_newRGBNode(ref oRoot, sorts, 192, 0,86);
        }

        if (!string.IsNullOrEmpty(setTab))
        {
            _makeDesc_newRGBNode(ref oRoot, setTab, 0, 0, 255);
        }
        if (!string.IsNullOrEmpty(fillExp))
        {
            _makeDesc_newRGBNode(ref oRoot, fillExp,0,0,255 );
        }
        if (!string.IsNullOrEmpty(exeCondition))
        {
            _makeDesc_newRGBNode(ref oRoot, exeCondition,0, 128,00);
        }
        if (!string.IsNullOrEmpty(startCondition))
        {
            _makeDesc_newRGBNode(ref oRoot, startCondition, 0, 128,00);
        }
        if (!string.IsNullOrEmpty(stopCondition))
        {
            _makeDesc_newRGBNode(ref oRoot, stopCondition,0, 128, 00);
        }

        this.RuleDesc = oRoot.OuterXml;
    }

    private string _parseMakeDescSortArray(string s)
    {
        // Example: "[T].c desc" loses its last five characters, " desc", and gets message 35606;
        // text without that suffix is kept whole and gets message 35605.
        if (!s.EndsWith(" desc"))
        {

            return s + " " + GetErrMsg(35605);
        }

        return s.Substring(0, s.Length - 5) + " " + GetErrMsg(35606);
    }

    /// <summary>
    /// Shorter description built from relation and filter only: when both exist, the filter is
    /// bracketed and joined with message 6306 and a line break, and the result is stored as one
    /// green node.
    /// </summary>
    public void MakeDescLockExp()
    {
        string relation = "";
        if (!string.IsNullOrEmpty(this.JoinCond))
        {
            relation = _makeDesc_autoCut
                (this.getSql_ParseJoin_(this.JoinCond));

        }
        string filter = "";
        if (!string.IsNullOrEmpty(this.FilterCond))
        {
            filter = this.FilterCond;
        }

        string desc = "";
        string vbCrLf = System.Environment.NewLine;
        if (!string.IsNullOrEmpty(relation))
        {
            desc += relation;
        }
        if (!string.IsNullOrEmpty(filter))
        {
            if (!string.IsNullOrEmpty(relation))
            {
                desc = desc + " " + GetErrMsg(6306) + vbCrLf;
                desc = desc + "(" + filter + ")";
            }
            else
            {
                desc += filter;
            }
        }

        XmlElement oRoot = m_oExpXmlDoc.CreateElement("desc");
        oRoot.SetAttribute("txt", desc);

        if (!string.IsNullOrEmpty(desc))
        {
            _makeDesc_newRGBNode(ref oRoot, desc,0, 128, 00);
        }

        RuleDesc = oRoot.OuterXml;
    }

    public string GetReOrder() 
    {
        // Returns "" unless the fill set asks for reordering.
        if (!m_oFillManner.IfReOrder)
            return "";

        ESRuleQry_FillItem oItem = null;
        string sRet = "";
        // Example: items with ids 3 ascending, 5 unordered and 7 descending give "F3,F7 desc".
        for (int i = 0; i < m_oFillManner.Count; i++)
        {
            oItem = m_oFillManner[i];
            if (oItem.Ord == CESEnum_OrdType.eOrderByNone)
                continue;

            if (!string.IsNullOrEmpty(sRet)) 
                sRet += ",";
            sRet = sRet + "F" + oItem.RtfIdDest;
            if (oItem.Ord == CESEnum_OrdType.eOrderByDesc)
                sRet += " desc";
        }
        return sRet;
    }

    /// <summary>
    /// for client to check whether some columns picture, link.
    /// </summary>
    public void GetInfo(ref string fillFlds, ref Enum_RuleFillOp fillOp, ref string  setFormulaFlds,
        ref string lockFlds, ref bool showPic, ref bool showLink, ref string picFlds,ref string matchFlds)
    {
        // showPic and showLink are not reset here and are only ever set to true, so the caller's
        // starting values carry through.
        fillFlds = ""; 
        lockFlds = ""; 
        setFormulaFlds = "";
        fillOp = this.FillOp;
        picFlds = "";
        matchFlds = "";

        //重新生成	  	
        ESRuleQry_FillItem oItem = null;
        string sTmpId = "";
        for (int i = 0; i < this.m_oFillManner.Count; i++)
        {
            oItem = this.m_oFillManner[i];
            sTmpId = "F" + oItem.RtfIdDest;

            // Match items go only to matchFlds; every other item is listed in fillFlds and, where
            // it applies, in the lock, formula and picture lists.
            if (oItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
            {
                Pubfunc.f_appItemToList(sTmpId, ref matchFlds);
                continue;
            }
            Pubfunc.f_appItemToList(sTmpId, ref fillFlds);

            if (oItem.Locked)
                Pubfunc.f_appItemToList(sTmpId, ref lockFlds);

            if (oItem.Op == Enum_RuleFillOp.esFillOpSetFormula)
                Pubfunc.f_appItemToList(sTmpId, ref setFormulaFlds);

            // Picture fields set showPic and are listed in picFlds; link fields only set showLink.
            switch (oItem.BaseType)
            {
                case CESEnum_BaseType.esBaseTypePic:
                    showPic = true;
                    Pubfunc.f_appItemToList(sTmpId, ref picFlds);
                    break;
                case CESEnum_BaseType.esBaseTypeLink:
                    showLink = true;
                    break;
            }
        }
    }

    internal XmlElement GetXmlRule_(XmlDocument oDoc)
    {
        // Writes the rule's settings as attributes, booleans as "1"/"0" and enums as their integer
        // values, then appends the fill items as a child element built by GetXmlRtff_.
        XmlElement oXmlEle = oDoc.CreateElement("Rule");
        oXmlEle.SetAttribute("RuleName", this.RuleName);
        oXmlEle.SetAttribute("RuleType", ((int)this.RuleType).ToString());
        oXmlEle.SetAttribute("FilterCond", this.FilterCond);
        oXmlEle.SetAttribute("Op", this.Op);
        oXmlEle.SetAttribute("AppOrder", this.AppOrder.ToString());
        oXmlEle.SetAttribute("DBType", ((int)this.DbType).ToString());
        oXmlEle.SetAttribute("JoinCond", this.JoinCond);
        oXmlEle.SetAttribute("SortFlds", this.SortFlds);
        oXmlEle.SetAttribute("DTs", this.Dts);
        oXmlEle.SetAttribute("InputVars", this.InputVars);

        oXmlEle.SetAttribute("IsDistinct", this.IsDistinct ? "1" : "0");
        oXmlEle.SetAttribute("TopN", this.TopN.ToString());
        oXmlEle.SetAttribute("AppHide", this.AppHide ? "1" : "0");
        oXmlEle.SetAttribute("AppMenu", this.AppMenu ? "1" : "0");
        oXmlEle.SetAttribute("AppVBA", this.AppVBA ? "1" : "0");
        oXmlEle.SetAttribute("ExecCondition", this.ExecCondition);
        oXmlEle.SetAttribute("UseIsNull", UseIsNull ? "1" : "0");
        oXmlEle.SetAttribute("CaxDocType", CaxDocType.ToString());
        oXmlEle.SetAttribute("CaxDts", this.CaxDts);
        oXmlEle.SetAttribute("CaxDtNames", this.CaxDtNames);
        oXmlEle.SetAttribute("IsDistinctFromSelf", IsDistinctFromSelf ? "1" : "0");
        oXmlEle.SetAttribute("hInterval", HInterval.ToString());
        oXmlEle.SetAttribute("IntervalUnit", ((int)IntervalUnit).ToString());
        oXmlEle.SetAttribute("StartCondText", StartCondText);
        oXmlEle.SetAttribute("StopCondText", StopCondText);
        oXmlEle.SetAttribute("StopCondJudgeAt", ((int)StopCondJudgeAt).ToString());
        oXmlEle.SetAttribute("OptimizedManualSelection", OptimizedManualSelection.ToString());
        oXmlEle.SetAttribute("Optimized", Optimized ? "1" : "0");
        oXmlEle.SetAttribute("NotAddRcIdRel", NotAddRcIdRel ? "1" : "0");
        oXmlEle.SetAttribute("PageSize", PageSize.ToString());
        oXmlEle.SetAttribute("IsNullLock", this.IsNullLock ? "1" : "0");
        oXmlEle.SetAttribute("IsUnLock", this.IsUnLock ? "1" : "0");
        oXmlEle.SetAttribute("RuleRemark", this.RuleRemark);
        oXmlEle.AppendChild(m_oFillManner.GetXmlRtff_(oDoc));
        return oXmlEle;
    }
}
