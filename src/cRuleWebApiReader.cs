/*
 * Sets up a rule that feeds expressions into a Web API request and reads the API's response tables
 * back into a destination data table, then turns that setup into SQL, an XML spec and a readable
 * description. GetSpec_ first runs _PreCompile to resolve the destination table and apply renames.
 * It then builds the request SQL through getSql_ and getSql_set when request items exist, and the
 * response SQL through getSql_api and its fill, parent-relation, match and paging helpers. Both
 * SQL builds call ClearAllExpr_ and _getRelaDts before parsing, and several helpers load fragments
 * into the shared XmlDoc, so the order of calls matters. When fill items match existing rows, the
 * spec gains rn, cn and key-field nodes, and cross-style tables may be split into row and column
 * parts with matching SQL alias rewrites.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using System.Text.RegularExpressions;

using ObraVan;
using ClESRule;


public partial class cRuleWebApiReader : cRuleBase
{
    /// <summary>
    /// Build 120617
    /// </summary>
    private ESRuleApi_FillManner FillMethod_ = new ESRuleApi_FillManner();

    /// <summary>
    /// Build 120617
    /// </summary>
    private ESRuleQry_FillSet FillManner_ = new ESRuleQry_FillSet();

    /// <summary>
    /// Backing fields for the spec properties below; the three string specs have only internal
    /// setters, while the two lock flags are public read-write and are written by MakeRule as "1"
    /// or "0".
    /// </summary>
    private string startCondSpec_;
    private string stopCondSpec_;
    private bool isNullLock_;
    private bool isUnLock_;
    private string execConSpec_;

    /// <summary>
    /// Build 120617: user input
    /// </summary>
    public string Dts = "";

    /// <summary>
    /// Build 120617
    /// </summary>
    public string Dts_Resp = "";

    /// <summary>
    /// Build 120617
    /// </summary>
    public ESRuleApi_FillManner FillMannerReq
    {
        // Request-side items, each mapping an expression to a Web API request field; getSql_set
        // turns them into the request SELECT, GetSpec_ emits the specReq node only when this holds
        // at least one item, and MakeDesc lists its Desc under the request parameters.
        get
        {
            return this.FillMethod_;
        }
    }

    /// <summary>
    /// Build 120617
    /// </summary>
    public ESRuleQry_FillSet FillManner
    {
        // Response-side fill settings: destination table, per-column fill operations, match keys
        // and ordering; _PreCompile sets DestTabStyle and RttIdDest from DtNameDest, and
        // getSql_api_fill, criticalMode_ and the paging wrapper all read them.
        get
        {
            return this.FillManner_;
        }
    }

    public string StartCondSpec
    {
        get
        {
            return this.startCondSpec_;
        }
        internal set
        {
            this.startCondSpec_ = value;
        }
    }

    public string StopCondSpec
    {
        get
        {
            return this.stopCondSpec_;
        }
        internal set
        {
            this.stopCondSpec_ = value;
        }
    }

    /// <summary>
    /// Persisted by MakeRule as the IsNullLock attribute, "1" for true and "0" for false; IsUnLock
    /// below is written the same way.
    /// </summary>
    public bool IsNullLock
    {
        get
        {
            return this.isNullLock_;
        }
        set
        {
            this.isNullLock_ = value;
        }
    }

    public bool IsUnLock
    {
        get
        {
            return this.isUnLock_;
        }
        set
        {
            this.isUnLock_ = value;
        }
    }

    public string ExecConSpec
    {
        get
        {
            return this.execConSpec_;
        }
        internal set
        {
            this.execConSpec_ = value;
        }
    }

    /// <summary>
    /// Build 120617: relation between WebApi and DTs
    /// WebApi 与 DTs 的关系
    /// </summary>
    public string JoinCond = "";

    /// <summary>
    /// Build 120617
    /// </summary>
    public int WebApiIdDest;

    /// <summary>
    /// Build 120617
    /// </summary>
    public ESWebApi WebApiDest;

    /// <summary>
    /// Build 120617
    /// </summary>
    public string InputVars = "";

    /// <summary>
    /// Build 120617
    /// </summary>
    public string WebApiNameDest = "";

    /// <summary>
    /// Build 120617
    /// </summary>
    public bool IsDistinct = false;

    /// <summary>
    /// Build 120617
    /// </summary>
    public bool IsDistinctFromSelf = false;

    /// <summary>
    /// Build 120617
    /// </summary>
    public int HInterval = 0;

    /// <summary>
    /// Build 120617
    /// </summary>
    public ObraVan.CESEnum_TimeUnit IntervalUnit = CESEnum_TimeUnit.tuMinute;

    /// <summary>
    /// Build 120617
    /// </summary>
    public string StartCondText = "";

    /// <summary>
    /// Build 120617
    /// </summary>
    public string StopCondText = "";

    /// <summary>
    /// Build 120617
    /// </summary>
    public ObraVan.CESEnum_RuleQryStopCondJudgeAt StopCondJudgeAt;

    /// <summary>
    /// Build 120617
    /// </summary>
    public string ExecCondition = "";

    /// <summary>
    /// Build 120617
    /// </summary>
    public int TopN = 0;

    /// <summary>
    /// Build 120617
    /// </summary>
    public cRuleWebApiReader()
    {
        // MakeRule writes this value as the integer RuleType attribute, which tells this rule
        // apart from other cRuleBase kinds.
        RuleType = Enum_RuleType.eRuleWebApiReader;

    }

    /// <summary>
    /// Build 120617
    /// </summary>
    public string DestTabLocalName
    {
        // Local name of the destination table: "T" plus its table id, followed by "_" and the
        // cross position when the table is cross-style; RttIdDest 12 on a cross table at position
        // 1 gives "T12_1", and a plain table 12 gives "T12".
        get
        {
            string sTabLocalName = "T" + FillManner_.RttIdDest.ToString();
            if (FillManner_.DestTabStyle == CESEnum_TabStyle.cross)
            {
                sTabLocalName = sTabLocalName + "_" + FillManner_.getCrossPos().ToString();
            }
            return sTabLocalName;
        }
    }

    /// <summary>
    /// Build 120617
    /// </summary>
    public Enum_RuleFillOp FillOp
    {
        // Comes from the first fill item whose operation is not MatchWith, with SetFormula counted
        // as SetVal; SetVal is also the result when there are no items or every item is MatchWith.
        // Items [MatchWith, SetFormula, SetOption] give SetVal, because the loop stops at the
        // second item. getSql_api_fill uses this to decide whether the dropdown order column is
        // added.
        get
        {
            Enum_RuleFillOp iFillOp = Enum_RuleFillOp.esFillOpSetVal;
            foreach (ESRuleQry_FillItem oItem in this.FillManner)
            {
                if (oItem.Op != Enum_RuleFillOp.esFillOpMatchWith)
                {
                    iFillOp = oItem.Op == Enum_RuleFillOp.esFillOpSetFormula ? Enum_RuleFillOp.esFillOpSetVal : oItem.Op;
                    break;
                }
            }
            return iFillOp;
        }
    }


    /// <summary>
    /// Init receives Dts_Resp, the response-side table list, while the condition specs further down
    /// pass Dts instead.
    /// </summary>
    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        Init(st, Dts_Resp, RtId, replaceDtName, replaceFldNames);

        //
        // checking dest table by its name
        //
        if (!string.IsNullOrEmpty(FillManner.DtNameDest))
        {
            // The destination table is resolved by name so that its current style and id drive
            // later SQL: DestTabLocalName, criticalMode_ and the spec nodes all read RttIdDest and
            // DestTabStyle. An unknown name throws a user input error, which GetSpec_ turns into
            // an empty spec.
            ESRtTable oTable = this.RtTables.Item(FillManner.DtNameDest);
            if (oTable == null)
            {
                throw new ESUserInputException(string.Format("The filling-into table [{0}] does not exist.", FillManner.DtNameDest));
            }
            FillManner.DestTabStyle = oTable.Style;
            FillManner.RttIdDest = oTable.Id;
        }

        //
        // replace names
        //
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
        {
            // Renaming runs after the table lookup, so the lookup uses DtNameDest as it stood
            // before this call's renames.
            _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
    }


    /// <summary>
    /// rename referenced data tables and data fields
    /// 重命名引用的数据表或数据字段
    /// </summary>
    /// <param name="replaceDtName">Data Table Name</param>
    /// <param name="replaceFldNames">Data Field Names</param>
    protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
    {
        // With nothing to rename, the method also skips rebuilding the description.
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }

        // After the base class renames its own content, every expression this rule owns is
        // rewritten: fill items on both sides, the three condition texts, the join XML and the
        // input table list. The description is then rebuilt from the new names.
        base._ReplaceNameInContent(replaceDtName, replaceFldNames);

        FillManner.replaceDtDfNames(replaceDtName, replaceFldNames);
        FillMannerReq.ReplaceNameInExpr(replaceDtName, replaceFldNames);

        //
        // ExecCondition
        //
        if (!string.IsNullOrEmpty(ExecCondition))
        {
            ExecCondition = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, ExecCondition);
        }

        //
        // StartCondText
        //
        if (!string.IsNullOrEmpty(StartCondText))
        {
            StartCondText = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, StartCondText);
        }

        //
        // StopCondText
        //
        if (!string.IsNullOrEmpty(StopCondText))
        {
            StopCondText = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, StopCondText);
        }

        //
        // JoinCond
        //
        if (!string.IsNullOrEmpty(this.JoinCond))
        {
            // JoinCond is an XML fragment whose root children carry "left" and "right" expression
            // attributes; loading it replaces whatever the shared XmlDoc held before.
            XmlDoc.LoadXml(this.JoinCond);
            XmlElement oJoinRoot = XmlDoc.DocumentElement;
            string sOldExpr = "";
            string sNewExpr = "";
            // Each side is rewritten on its own and written back only when the rename changed it,
            // so untouched attributes keep their exact text.
            foreach (XmlElement oItem in oJoinRoot.ChildNodes)
            {
                sOldExpr = oItem.GetAttribute("left");
                sNewExpr = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, sOldExpr);
                if (sNewExpr != sOldExpr)
                {
                    oItem.SetAttribute("left", sNewExpr);
                }

                sOldExpr = oItem.GetAttribute("right");
                sNewExpr = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, sOldExpr);
                if (sNewExpr != sOldExpr)
                {
                    oItem.SetAttribute("right", sNewExpr);
                }
            }

            this.JoinCond = oJoinRoot.OuterXml;
        }

        //
        // Input DTs
        //
        ChangDtNameWithNewOne_(ref Dts, replaceDtName, false);

        //
        // desc
        //
        MakeDesc();

    }



    /// <summary>
    /// Builds the rule's XML spec string: a "specs" root holding an optional "specReq" node for the
    /// request SQL and one node for the response SQL. Any exception during precompile or SQL
    /// building is reported through SetErr and returns an empty string, so callers must treat "" as
    /// failure.
    /// </summary>
    internal string GetSpec_(ObraVan.CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        try
        {
            _PreCompile(st, replaceDtName, replaceFldNames);
            // The root is created by XmlDoc but never attached to it, so later LoadXml calls on
            // XmlDoc inside the helpers do not discard it.
            XmlElement oSpecRoot = XmlDoc.CreateElement("specs");

            string sSql = "";
            XmlElement oTabNode = null;
            if (FillMannerReq.Count > 0)
            {
                oTabNode = XmlDoc.CreateElement("specReq");
                oSpecRoot.AppendChild(oTabNode);
                // usedb="0" matches the false passed to getSql_, which sets m_oExp.FormDataIn to 0
                // for this build.
                oTabNode.SetAttribute("usedb", "0");
                getSql_(ref sSql, false);
                if (!string.IsNullOrEmpty(sSql))
                {
                    oTabNode.SetAttribute("sql", sSql);
                }
                // getSpec_ fills the request node in place after its sql attribute is set; an
                // empty SQL leaves the attribute out.
                getSpec_(ref oTabNode, false, null);
            }

            string sSqlRespTab = "";
            getSql_api(ref sSqlRespTab);

            // The response SQL is built after the request SQL; the resulting node then receives
            // table and field entries before the alias rewrite.
            oTabNode = getSpec_(sSqlRespTab);
            // With match keys, the destination table and its rn, cn and key fields are added to
            // the rtts list, and each key field id is appended to Rela.RelaRtfs as a
            // comma-separated list; keys on fields 7 and 9 add "7" and "9".
            if (FillManner.HasMatchOp)
            {
                checkFillManner_prepareRealTabs(ref oTabNode);
                foreach (ESRuleQry_FillItem oItem in FillManner)
                {
                    if (oItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
                    {
                        Pubfunc.f_appItemToList(oItem.RtfIdDest.ToString(), ref Rela.RelaRtfs, ",", false);
                    }
                }
            }

            // prepareRealTabs_ works on a copy, so the sql attribute is overwritten only when a
            // cross table was actually renamed or split.
            string sSql_adjusted = sSqlRespTab;
            prepareRealTabs_(ref oTabNode, ref sSql_adjusted);
            if (sSql_adjusted != sSqlRespTab)
            {
                oTabNode.SetAttribute("sql", sSql_adjusted);
            }

            oSpecRoot.AppendChild(oTabNode);

            return oSpecRoot.OuterXml;
        }
        catch (Exception e)
        {
            // The exception message is passed to SetErr with the Customed error type.
            SetErr("Error in cRuleQry.GetSpec_: " + e.Message, CESEnum_ErrType.Customed, "");
            return "";
        }
    }

    /// <summary>
    /// 检查并使用真实表
    /// </summary>
    /// <param name="spec">规则的扩展信息</param>
    /// <param name="sql">规则的sql</param>
    private void prepareRealTabs_(ref XmlElement spec, ref string sql)
    {
        /// 交叉表的Id
        int iTabId = 0;

        /// 交叉表在spec中的节点
        XmlElement oRttNode = null;

        string tabAlias = "";
        string newAlias = "";

        int iFldId = 0;
        string sFldName = "";

        // For each cross-style table present in the spec, checkTab_rncnHos reports which header
        // kinds its referenced fields use. The table is left alone when no flag is set or when any
        // HeadMark 0 field is used. If it uses only HeadMark 1 fields it becomes alias_rn with
        // headMark "1". If it uses only HeadMark 2 fields it becomes alias_cn with headMark "2".
        // If it uses both, it is split into two spec nodes and the SQL is rewritten to use both
        // parts.
        foreach (ESRtTable oTable in this.RtTables)
        {
            if (oTable.Style == CESEnum_TabStyle.cross)
            {
                iTabId = oTable.Id;

                /// begin: 检查spec中是否存在相应的节点
                oRttNode = Pubfunc.getNode(spec, string.Format("rtts/t[@id='{0}']", iTabId));
                if (oRttNode != null)
                {
                    bool hasRn = false;
                    bool hasHos = false;
                    bool hasCn = false;
                    checkTab_rncnHos(spec, iTabId, ref hasCn, ref hasHos, ref hasRn);

                    if (hasCn || hasHos || hasRn)
                    {
                        if (!hasCn)
                        {
                            /// 表的原始表名
                            tabAlias = RulePubFunc.GetTabAlias_(enum_fromTableType.tbTempTable, RtId, iTabId);

                            /// 表的新表名
                            newAlias = "";

                            /// 只有一种标记时仅替换表名即可
                            if (hasHos && !hasRn)
                            {
                                newAlias = tabAlias + "_rn";

                                // The look-behind and look-ahead on \w restrict the replacement to
                                // whole-alias matches; for an alias written A, "A.F3" becomes
                                // "A_rn.F3" while "A1.F3" is left untouched.
                                sql = Regex.Replace(sql, @"(?<!\w)" + Regex.Escape(tabAlias) + @"(?!\w)", newAlias);

                                // The node is looked up again and headMark is set on that current
                                // spec entry.
                                oRttNode = Pubfunc.getNode(spec, string.Format("rtts/t[@id='{0}']", iTabId));
                                if (oRttNode != null)
                                {
                                    oRttNode.SetAttribute("headMark", "1");
                                }
                            }
                            if (hasRn && !hasHos)
                            {
                                newAlias = tabAlias + "_cn";

                                sql = Regex.Replace(sql, @"(?<!\w)" + Regex.Escape(tabAlias) + @"(?!\w)", newAlias);

                                oRttNode = Pubfunc.getNode(spec, string.Format("rtts/t[@id='{0}']", iTabId));
                                if (oRttNode != null)
                                {
                                    oRttNode.SetAttribute("headMark", "2");
                                }
                            }

                            /// 当交叉表的行号字段和交叉号字段都被使用时:
                            ///     1.根据具体的字段创建两个新的spec节点以替换原始spec节点
                            ///     2.替换sql中的相应表名
                            if (hasHos)
                            {
                                // When both row and column header fields are used, the original
                                // entry is replaced by two entries with the same id and name: one
                                // with headMark "1" and cn="1", the other with headMark "2" and
                                // rn="1". Each field node then moves to the part its header kind
                                // belongs to.
                                if (hasRn)
                                {
                                    /// 移除原始spec节点
                                    XmlElement tabs = Pubfunc.getNode(spec, "rtts");
                                    // The original node is detached from rtts, but its children
                                    // stay reachable through oRttNode for the loop below.
                                    tabs.RemoveChild(oRttNode);

                                    /// 创建新的spec节点
                                    XmlElement realTabHos = XmlDoc.CreateElement("t");
                                    realTabHos.SetAttribute("id", iTabId.ToString());
                                    realTabHos.SetAttribute("name", oTable.Name);
                                    /// headMark为1, 表示是行交叉表的实表
                                    realTabHos.SetAttribute("headMark", "1");
                                    realTabHos.SetAttribute("cn", "1");
                                    tabs.AppendChild(realTabHos);

                                    XmlElement realTabRn = XmlDoc.CreateElement("t");
                                    realTabRn.SetAttribute("id", iTabId.ToString());
                                    realTabRn.SetAttribute("name", oTable.Name);
                                    /// headMark为2, 表示是列交叉表的实表
                                    realTabRn.SetAttribute("headMark", "2");
                                    realTabRn.SetAttribute("rn", "1");
                                    tabs.AppendChild(realTabRn);

                                    string replaceAlias = string.Format("#t{0}", iTabId);

                                    XmlElement fldNode = null;
                                    /// 遍历交叉表原始spec节点下的所有字段信息
                                    /// 1.移动相应的节点到新创建的spec节点中
                                    /// 2.修改sql中的相应字段
                                    for (int i = oRttNode.ChildNodes.Count - 1; i >= 0; i--)
                                    {
                                        fldNode = (XmlElement)oRttNode.ChildNodes[i];

                                        iFldId = Pubfunc.getNodeAttr(fldNode, "id", 0);
                                        sFldName = Pubfunc.getNodeAttr(fldNode, "name", "");

                                        // The id-0 "rn" field goes to the row-header part. The
                                        // id-0 "cn" field goes to the column-header part and is
                                        // renamed "rn", matching the SQL rewrite of alias.cn to
                                        // that part's rn column. References are written with the
                                        // "#t" plus table id prefix at this stage.
                                        if (iFldId == 0 && sFldName == "rn")
                                        {
                                            realTabHos.AppendChild(fldNode);
                                            sql = sql.Replace(tabAlias + ".rn", replaceAlias + "_rn.rn");
                                        }
                                        if (iFldId == 0 && sFldName == "cn")
                                        {
                                            realTabRn.AppendChild(fldNode);
                                            fldNode.SetAttribute("name", "rn");
                                            sql = sql.Replace(tabAlias + ".cn", replaceAlias + "_cn.rn");
                                        }

                                        // Ordinary fields follow their table field's HeadMark: 1
                                        // moves to the row part with the _rn alias, and 2 moves to
                                        // the column part with the _cn alias. For table 5, field 7
                                        // with HeadMark 2 turns "alias.F7" into "#t5_cn.F7" here.
                                        if (oTable.Fields.ContainsId(iFldId))
                                        {
                                            if (oTable.Fields.ItemById(iFldId).HeadMark == 1)
                                            {
                                                realTabHos.AppendChild(fldNode);
                                                sql = Regex.Replace(sql, @"(?<!\w)" + Regex.Escape(tabAlias + ".F" + iFldId.ToString()) + @"(?!\w)", replaceAlias + "_rn.F" + iFldId.ToString());
                                            }
                                            if (oTable.Fields.ItemById(iFldId).HeadMark == 2)
                                            {
                                                realTabRn.AppendChild(fldNode);
                                                sql = Regex.Replace(sql, @"(?<!\w)" + Regex.Escape(tabAlias + ".F" + iFldId.ToString()) + @"(?!\w)", replaceAlias + "_cn.F" + iFldId.ToString());
                                            }
                                        }
                                    }

                                    // Any remaining whole occurrence of the alias is expanded to
                                    // both parts, "alias" becoming "alias_rn,alias_cn". The "#t"
                                    // prefix is then swapped back for the alias, so "#t5_cn.F7"
                                    // ends as "alias_cn.F7".
                                    sql = Regex.Replace(sql, @"(?<!\w)" + Regex.Escape(tabAlias) + @"(?!\w)", tabAlias + "_rn," + tabAlias + "_cn");
                                    sql = sql.Replace(replaceAlias, tabAlias);
                                }
                            }
                        }
                        /// end
                    }
                }
                /// end
            }
        }
    }

    /// <summary>
    /// 检查表spec中相应的节点是否有对应的rn cn hos的标记
    /// </summary>
    /// <param name="spec"></param>
    /// <param name="id"></param>
    /// <param name="hasCn"></param>
    /// <param name="hasHos"></param>
    /// <param name="hasRn"></param>
    private void checkTab_rncnHos(XmlElement spec, int id, ref bool hasCn, ref bool hasHos, ref bool hasRn)
    {
        // All three flags are reset first, so a missing spec entry or table returns all false. For
        // each field node with a nonzero id, the table field's HeadMark turns on one flag: 1 sets
        // hasHos, 2 sets hasRn and 0 sets hasCn. Flags never turn back off, and a looked-up field
        // whose Id is 0 sets none. Fields with HeadMark 1, 2 and 1 give hasHos and hasRn true and
        // hasCn false.
        hasHos = false;
        hasRn = false;
        hasCn = false;

        XmlElement oSpecRttNode = null;

        oSpecRttNode = Pubfunc.getNode(spec, string.Format("rtts/t[@id='{0}']", id));
        if (oSpecRttNode == null)
        {
            return;
        }

        ESRtTable oTable = this.RtTables.ItemById(id);
        if (oTable == null)
        {
            return;
        }

        int iFldId = 0;
        ESRtField oRtfield = null;
        foreach (XmlElement oFldNode in oSpecRttNode.ChildNodes)
        {
            iFldId = Pubfunc.getNodeAttr(oFldNode, "id", 0);

            if (iFldId != 0)
            {
                oRtfield = oTable.Fields.ItemById(iFldId);

                hasHos = hasHos ? hasHos : oRtfield.Id == 0 ? false : oRtfield.HeadMark == 1;
                hasRn = hasRn ? hasRn : oRtfield.Id == 0 ? false : oRtfield.HeadMark == 2;
                hasCn = hasCn ? hasCn : oRtfield.Id == 0 ? false : oRtfield.HeadMark == 0;
            }
        }
    }

    /// <summary>
    /// Build 120617
    /// </summary>
    /// <returns></returns>
    private string checkFillManner_joinCond()
    {
        // Builds one equality per MatchWith item between the same destination field on aliases b
        // and a, joined with " and "; fields 7 and 9 give " b.F7= a.F7 and  b.F9= a.F9". iCount
        // only records that an item was already written. With no MatchWith items the result is
        // empty.
        string sJoinCond = "";
        long iCount = 0;
        foreach (ESRuleQry_FillItem oItem in FillManner)
        {
            if (oItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
            {
                string sFld = oItem.RtfIdDest.ToString();
                if (iCount != 0)
                {
                    sJoinCond += " and ";
                }
                sJoinCond += " b.F" + sFld + "= a.F" + sFld;
                iCount = 1;
            }
        }
        return sJoinCond;
    }

    /// <summary>
    /// Build 120617
    /// </summary>
    /// <param name="oTabNode"></param>
    private void checkFillManner_prepareRealTabs(ref XmlElement oTabNode)
    {
        /// 节点: rtts
        ///         节点: t[@id]
        ///                 节点: f[@id][@name]

        XmlElement oRttNode = (XmlElement)oTabNode.SelectSingleNode("rtts");
        // Creates rtts when the response spec lacks it, then adds the destination table entry
        // keyed by RttIdDest if absent, so existing nodes are reused.
        if (oRttNode == null)
        {
            oRttNode = XmlDoc.CreateElement("rtts");
            oTabNode.AppendChild(oRttNode);
        }

        int tabId = this.FillManner.RttIdDest;
        XmlElement oTableNode = Pubfunc.getNode(oRttNode, string.Format("t[@id='{0}']", tabId));
        if (oTableNode == null)
        {
            oTableNode = XmlDoc.CreateElement("t");
            oTableNode.SetAttribute("id", tabId.ToString());
            oTableNode.SetAttribute("name", FillManner.DtNameDest);
            oRttNode.AppendChild(oTableNode);
        }

        /// 准备rn
        XmlElement oFldNode = null;
        // The id-0 "rn" entry is appended on every call. A "cn" entry is added as well when the
        // destination is cross-style at cross position 0, the same case in which criticalMode_
        // selects cn.
        oFldNode = XmlDoc.CreateElement("f");
        oFldNode.SetAttribute("id", "0");
        oFldNode.SetAttribute("name", "rn");
        oTableNode.AppendChild(oFldNode);

        // cn
        if (FillManner.DestTabStyle == CESEnum_TabStyle.cross && FillManner.getCrossPos() == 0)
        {
            oFldNode = XmlDoc.CreateElement("f");
            oFldNode.SetAttribute("id", "0");
            oFldNode.SetAttribute("name", "cn");
            oTableNode.AppendChild(oFldNode);
        }

        /// 准备关系字段
        int fldId = 0;
        // Each MatchWith key field is added once, keyed by its destination field id and carrying
        // the item's field name.
        foreach (ESRuleQry_FillItem oItem in FillManner)
        {
            if (oItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
            {
                fldId = oItem.RtfIdDest;
                oFldNode = Pubfunc.getNode(oTableNode, string.Format("f[@id='{0}']", fldId));
                if (oFldNode == null)
                {
                    oFldNode = XmlDoc.CreateElement("f");
                    oFldNode.SetAttribute("id", fldId.ToString());
                    oFldNode.SetAttribute("name", oItem.FldName);
                    oTableNode.AppendChild(oFldNode);
                }
            }
        }
    }

    /// <summary>
    /// 自动创建读取Api返回数据的SQL
    /// </summary>
    private void getSql_api(ref string sql)
    {
        // The response SELECT is assembled from these collections: the dictionaries map keys to
        // SQL for the select list and FROM entries, and the lists hold WHERE, HAVING, GROUP BY and
        // ORDER BY terms.
        System.Collections.Generic.Dictionary<string, string> fillSql = new System.Collections.Generic.Dictionary<string, string>();
        System.Collections.Generic.Dictionary<string, string> fromRela = new Dictionary<string, string>();
        System.Collections.Generic.List<string> whereItems = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> havingItems = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> groupItems = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> orderItems = new System.Collections.Generic.List<string>();

        //
        // get fill item
        //
        ClearAllExpr_();
        // Fill items are parsed first because they set each item's AggSql and the NeedAggregation
        // flag that criticalMode_ reads. FROM, parent-table relations, system-variable cases and
        // record-id joins then add tables and conditions.
        _getRelaDts();
        getSql_api_fill(ref fillSql, ref orderItems);

        getSql_getFrom(ref fromRela, true, null);
        getSql_parse_Parent(ref whereItems, ref havingItems, fromRela);
        getSql_procSysVar_case(ref fromRela, ref whereItems, null);
        getSql_getJoinApiTabRcId(ref whereItems, fromRela);

        bool hasAgg = false;
        getSql_getGroupBy(ref hasAgg, ref groupItems, null, false, "");

        // For strict matching on SQL Server, where unmatched rows are not filled, criticalMode_
        // ties the destination table in directly, so only response rows matching existing
        // destination rows are returned, along with their rn. The FillIfNotMatch case is handled
        // by the left outer join in getSql_pagingWithDropdownOrderBy_.
        if (FillManner.HasMatchOp && !FillManner.FillIfNotMatch && DbType == esRtMgr.DBMSType_MSSql)
        {
            criticalMode_(ref fillSql, ref fromRela, ref whereItems, ref havingItems, ref groupItems);
        }

        string sJoinCond = _getSql_JoinCondSql(fromRela, whereItems);

        //
        // get sql assemble together
        //
        string sSql = "select";
        // Clauses are appended in SQL order: DISTINCT, TOP n, the select list, FROM, WHERE, GROUP
        // BY, HAVING, then ORDER BY; IsDistinct with TopN 10 starts the query "select distinct top
        // 10 ".
        if (this.IsDistinct)
        {
            sSql += " distinct";
        }
        // TOP is emitted only for a positive TopN; 0 or a negative value means no limit.
        if (TopN > 0)
        {
            sSql = sSql + " top " + TopN.ToString();
        }
        sSql = sSql + " " + Set2String_(fillSql, ",", true);

        if (fromRela.Count > 0)
        {
            // On SQL Server, FROM entries are written with " as " between their parts; other
            // databases get a plain space.
            sSql = sSql + " from " + Set2String_(fromRela, ",", true, DbType == esRtMgr.DBMSType_MSSql ? " as " : " ");
        }
        // The join condition SQL follows the FROM list after a comma, or opens the FROM clause
        // itself when the list is empty.
        if (!string.IsNullOrEmpty(sJoinCond))
        {
            sSql = sSql + (fromRela.Count == 0 ? " from " : ", ") + sJoinCond;
        }

        /// where conditions
        if (whereItems.Count > 0)
        {
            sSql = sSql + " where " + Set2String_(whereItems, " and ");
        }
        /// group by
        if (groupItems.Count > 0)
        {
            sSql = sSql + " group by " + Set2String_(groupItems, ",");
        }
        /// having conditions
        if (havingItems.Count > 0)
        {
            // Having items are joined with " and ", as where items are.
            sSql = sSql + " having " + Set2String_(havingItems, " and ");
        }
        /// apply DrowdownOrderBy_
        getSql_pagingWithDropdownOrderBy_(ref sSql, ref orderItems);
        /// order by
        if (orderItems.Count > 0)
        {
            // ORDER BY is appended after the paging wrapper, so it applies to the outer query and
            // uses the "a." prefixes the wrapper added.
            sSql = sSql + " order by " + Set2String_(orderItems, ",");
        }

        sql = sSql;

    }

    /// <summary>
    /// Wraps the response query for lenient matching on SQL Server: every response row is kept and
    /// left-joined to the destination table on the match keys, taking the matched rn or 0 when
    /// there is none. The query is returned unchanged unless there are match keys, FillIfNotMatch
    /// is set and the database is SQL Server.
    /// </summary>
    private void getSql_pagingWithDropdownOrderBy_(ref string sql, ref System.Collections.Generic.List<string> orderItems)
    {
        if (!this.FillManner.HasMatchOp)
        {
            return;
        }
        if (!this.FillManner.FillIfNotMatch)
        {
            return;
        }
        if (DbType != esRtMgr.DBMSType_MSSql)
        {
            return;
        }

        string joinCond = "";
        foreach (ESRuleQry_FillItem oItem in FillManner)
        {
            if (oItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
            {
                if (!string.IsNullOrEmpty(joinCond))
                {
                    joinCond += " and ";
                }
                // Keys on fields 7 and 9 give "a.F7=b.F7 and a.F9=b.F9".
                joinCond += string.Format("a.F{0}=b.F{1}", oItem.RtfIdDest.ToString(), oItem.RtfIdDest.ToString());
            }
        }
        sql = string.Format("select a.*,isnull(b.rn,0) as rn from ({0}) a left outer join {1} b on {2}",
                    sql, getTabAlias_(enum_fromTableType.tbTempTable, this.FillManner.RttIdDest, ""), joinCond);

        // Order terms get an "a." prefix because the outer query sees inner columns only through
        // alias a; "[F7] desc " becomes "a.[F7] desc ".
        for (int ii = 0; ii < orderItems.Count; ii++)
        {
            orderItems[ii] = "a." + orderItems[ii];
        }
    }

    /// <summary>
    /// Parses each fill item into a select column keyed by its destination field, keeps the item's
    /// SQL in AggSql, collects parameters, updates NeedAggregation and builds order terms. A failed
    /// verification or decomposition throws ESUserInputException carrying the expression engine's
    /// message.
    /// </summary>
    private void getSql_api_fill(ref System.Collections.Generic.Dictionary<string, string> fillItems, ref System.Collections.Generic.List<string> orderItems)
    {
        string sParsedExpr = "";
        string finalSql = "";
        string fldFinalSql = "";
        string needAggSql = "";

        ClESRule.ESRuleDataType baseType = ESRuleDataType.esDataTypeMemo;
        foreach (ESRuleQry_FillItem oItem in FillManner)
        {
            /// 解析
            baseType = oItem.Op == Enum_RuleFillOp.esFillOpSetFormula ? CESEnum_BaseType.esBaseTypeString : oItem.BaseType;

            // SetFormula items are verified as string expressions regardless of the item's
            // BaseType.
            if (!m_oExp.Verify(baseType, oItem.Expr, ref sParsedExpr))
            {
                throw new ESUserInputException(m_oExp.ErrDescription);
            }

            /// 分解
            if (!m_oExp.GetSpec(sParsedExpr, DbType, ref finalSql, ref fldFinalSql, ref needAggSql))
            {
                throw new ESUserInputException(m_oExp.ErrDescription);
            }

            // criticalMode_ later compares this column SQL with the matching destination field.
            oItem.AggSql = fldFinalSql;

            string rKey = _makeKey_singleFld(oItem);
            // For a cross-style destination at cross position 0, MatchWith items are left out of
            // the select list; the rest go in under keys like "[F7]". Two items with the same
            // destination field make Dictionary.Add throw.
            if (!(FillManner.DestTabStyle == CESEnum_TabStyle.cross && FillManner.getCrossPos() == 0 && oItem.Op == Enum_RuleFillOp.esFillOpMatchWith))
            {
                fillItems.Add(rKey, fldFinalSql);
            }

            /// 将逻辑字段表达式中涉及的参数添加到调用规则需要的参数列表中
            XmlElement sqlNode = XmlDoc.CreateElement("fld");
            sqlNode.SetAttribute("finalSql", fldFinalSql);
            // finalSql is an XML fragment; loading it replaces XmlDoc's content, and its root is
            // then moved under the new fld node that _initPara scans for parameters.
            XmlDoc.LoadXml(finalSql);
            sqlNode.AppendChild(XmlDoc.DocumentElement);
            _initPara(sqlNode, "select");

            /// 如果（外部）没有聚合水平指示，则检查逻辑字段
            if (!FillManner.NeedAggregation)
            {
                // Once any item reports aggregation, the flag stays true for the remaining items
                // and for criticalMode_.
                FillManner.NeedAggregation = haveAggregation_(sqlNode);
            }

            /// 排序
            if (string.IsNullOrEmpty(FillManner.DropdownOrdBy) && oItem.Ord != CESEnum_OrdType.eOrderByNone)
            {
                // Per-item ordering applies only when no dropdown order is set; a descending item
                // adds its key followed by " desc ".
                orderItems.Add(rKey + (oItem.Ord == CESEnum_OrdType.eOrderByDesc ? " desc " : ""));
            }

        }// end foreach

        // For option-list fills, the dropdown order expression is verified and added to the select
        // list with its SQL as both key and value, and it becomes the only order term. With a
        // dropdown order set on any other fill operation, no order term is produced at all.
        if (FillOp == Enum_RuleFillOp.esFillOpSetOption || FillOp == Enum_RuleFillOp.esFillOpEditOption)
        {
            if (!string.IsNullOrEmpty(FillManner.DropdownOrdBy))
            {
                baseType = _getFldBaseType(FillManner.DropdownOrdBy);
                if (!m_oExp.Verify(baseType, FillManner.DropdownOrdBy, ref sParsedExpr))
                {
                    throw new ESUserInputException(m_oExp.ErrDescription);
                }

                /// 分解
                if (!m_oExp.GetSpec(sParsedExpr, DbType, ref finalSql, ref fldFinalSql, ref needAggSql))
                {
                    throw new ESUserInputException(m_oExp.ErrDescription);
                }

                string tmpKey = fldFinalSql;
                fillItems.Add(tmpKey, tmpKey);
                orderItems.Add(tmpKey + (FillManner.DropdownOrd == CESEnum_OrdType.eOrderByDesc ? " desc" : ""));
            }
        }// end if
    }

    /// <summary>
    /// The key is "F" plus the destination field id, bracketed on SQL Server: field 12 gives
    /// "[F12]" there and "F12" elsewhere.
    /// </summary>
    private string _makeKey_singleFld(ESRuleQry_FillItem fldItem)
    {
        string key = "";
        key = "F" + fldItem.RtfIdDest.ToString();

        if (DbType == esRtMgr.DBMSType_MSSql && key.Substring(0, 1) != "[")
        {
            key = "[" + key + "]";
        }
        return key;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="whereItems"></param>
    /// <param name="havingItems"></param>
    private void getSql_parse_where(ref System.Collections.Generic.List<string> whereItems, ref System.Collections.Generic.List<string> havingItems)
    {
        // Runs only when a filter or join condition exists. Both are combined into one boolean
        // expression, and GetSpec with the split flag returns one part for WHERE and a separate
        // part for HAVING.
        if (string.IsNullOrEmpty(this.FilterCond) && string.IsNullOrEmpty(this.JoinCond))
        {
            return;
        }

        m_oExp.FormDataIn = 0; /// 用于格式化findData[from database]系统参数
        string sExpr = _CombineFilterAndJoin(this.FilterCond, this.JoinCond);

        string paredExpr = "";
        if (!m_oExp.Verify(ClESRule.ESRuleDataType.esDataTypeBool, sExpr, ref paredExpr))
        {
            throw new ESUserInputException(m_oExp.ErrDescription);
        }

        string finalExpr = "";
        string normalItems = "";
        string critiItems = "";
        if (!m_oExp.GetSpec(paredExpr, DbType, ref finalExpr, ref normalItems, ref critiItems, true))
        {
            // A GetSpec failure after successful verification is raised as a program error, not a
            // user input error.
            throw new ESProgException("Error in getSql_parseWhere_");
        }

        if (!string.IsNullOrEmpty(normalItems))
        {
            whereItems.Add(normalItems);
        }
        if (!string.IsNullOrEmpty(critiItems))
        {
            havingItems.Add(critiItems);
        }

        _initPara(finalExpr, "where");
    }

    /// <summary>
    /// 解析所用返回表的父子关系
    /// </summary>
    private void getSql_parse_Parent(ref System.Collections.Generic.List<string> whereItems, ref System.Collections.Generic.List<string> havingItems, System.Collections.Generic.Dictionary<string, string> fromRela)
    {
        // Only response tables of the destination Web API that already appear in FROM are
        // considered; the lookup key uses SQL Server square brackets whatever DbType is.
        ESWebApiTabs usedTabs = new ESWebApiTabs();
        foreach (ESWebApiTab oTab in this.WebApiDest.ResponseTabs)
        {
            if (fromRela.ContainsKey(SqlHelper.AddSquareBrackets(oTab.TabName, esRtMgr.DBMSType_MSSql)))
            {
                usedTabs.Add(oTab);
            }
        }
        if (usedTabs.Count == 0)
        {
            return;
        }

        // ParentRela of the used tables is passed through getSql_ParseJoin_ like JoinCond and
        // verified as a boolean; nothing is added when no tables are used or no relation exists.
        String parentRela = usedTabs.ParentRela;

        if (String.IsNullOrEmpty(parentRela))
        {
            return;
        }

        m_oExp.FormDataIn = 0; /// 用于格式化findData[from database]系统参数
        string sExpr = getSql_ParseJoin_(parentRela);

        string paredExpr = "";
        if (!m_oExp.Verify(ClESRule.ESRuleDataType.esDataTypeBool, sExpr, ref paredExpr))
        {
            throw new ESUserInputException(m_oExp.ErrDescription);
        }

        string finalExpr = "";
        string normalItems = "";
        string critiItems = "";
        if (!m_oExp.GetSpec(paredExpr, DbType, ref finalExpr, ref normalItems, ref critiItems, true))
        {
            throw new ESProgException("Error in _getSql_parseParentReal");
        }

        if (!string.IsNullOrEmpty(normalItems))
        {
            whereItems.Add(normalItems);
        }
        if (!string.IsNullOrEmpty(critiItems))
        {
            havingItems.Add(critiItems);
        }

        _initPara(finalExpr, "where");
    }

    /// <summary>
    /// Build 120618
    /// </summary>
    /// <param name="fillSql"></param>
    /// <param name="FromRela"></param>
    /// <param name="WhereItems"></param>
    /// <param name="HavingItems"></param>
    /// <param name="groupItems"></param>
    private void criticalMode_(ref System.Collections.Generic.Dictionary<string, string> fillSql, ref System.Collections.Generic.Dictionary<string, string> FromRela, ref System.Collections.Generic.List<string> WhereItems, ref System.Collections.Generic.List<string> HavingItems, ref System.Collections.Generic.List<string> groupItems)
    {
        if (!this.FillManner.HasMatchOp)
        {
            return;
        }
        if (this.FillManner.FillIfNotMatch)
        {
            return;
        }

        // fldAlias is the destination temp table alias, added to FROM once. Its rn column, and its
        // cn column for a cross table at position 0, are selected under the keys "rn" and "cn".
        // When the query aggregates or has HAVING terms, those columns also go into GROUP BY so
        // they can stay in the select list.
        string fldAlias = getTabAlias_(enum_fromTableType.tbTempTable, this.FillManner.RttIdDest, "");

        bool isCross = false;//交叉表,
        isCross = this.FillManner.DestTabStyle == CESEnum_TabStyle.cross && this.FillManner.getCrossPos() == 0;//弹性关联+交叉表+交叉表放在界面

        //select
        string tmpKey = fldAlias + ".rn";
        fillSql.Add("rn", tmpKey);
        if (FillManner.NeedAggregation || HavingItems.Count > 0)
        {
            groupItems.Add(tmpKey);
        }
        if (isCross)
        {
            tmpKey = fldAlias + ".cn";
            fillSql.Add("cn", tmpKey);
            if (FillManner.NeedAggregation || HavingItems.Count > 0)
            {
                groupItems.Add(tmpKey);
            }
        }

        //where from
        if (!FromRela.ContainsKey(fldAlias))
        {
            FromRela.Add(fldAlias, fldAlias);
        }

        // where
        string subItem = "";
        string subItem2 = "";
        foreach (ESRuleQry_FillItem oItem in FillManner)
        {
            // Each match key becomes AggSql=alias.F{id}, with the destination side wrapped by
            // _AddIsNull when UseIsNull is set. Aggregated items go to HAVING with the destination
            // column grouped, others go to WHERE, and the Contains checks stop duplicates. Field 7
            // with AggSql "x" gives "x=<alias>.F7".
            if (oItem.Op == Enum_RuleFillOp.esFillOpMatchWith)
            {
                subItem = fldAlias + ".F" + oItem.RtfIdDest.ToString();
                if (UseIsNull)
                {
                    _AddIsNull(oItem.BaseType, ref subItem);
                }
                subItem2 = oItem.AggSql + "=" + subItem;
                if (oItem.NeedAggregation)
                {
                    if (!HavingItems.Contains(subItem2))
                    {
                        HavingItems.Add(subItem2);
                    }
                    if (!groupItems.Contains(subItem))
                    {
                        groupItems.Add(subItem);
                    }
                }
                else
                {
                    if (!WhereItems.Contains(subItem2))
                    {
                        WhereItems.Add(subItem2);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The three condition specs share one pattern: an empty text gives "". Otherwise a local copy
    /// of the text goes to _getSpec by ref along with the input tables Dts, so anything written
    /// back changes only the copy and the stored text stays as entered.
    /// </summary>
    internal string GetSpecExecCondition(ObraVan.CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(this.ExecCondition))
        {
            return "";
        }

        string sExpr = ExecCondition;

        return _getSpec(st, this.RtId, ref sExpr, Dts, replaceDtName, replaceFldNames, true);
    }

    internal string GetSpecStartCond(ObraVan.CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(this.StartCondText))
        {
            return "";
        }

        string sExpr = StartCondText;

        return _getSpec(st, this.RtId, ref sExpr, Dts, replaceDtName, replaceFldNames, true);
    }

    internal string GetSpecStopCond(ObraVan.CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(this.StopCondText))
        {
            return "";
        }

        string sExpr = StopCondText;

        return _getSpec(st, this.RtId, ref sExpr, Dts, replaceDtName, replaceFldNames, true);
    }

    /// <summary>
    /// 创建Api请求参数的SQL
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="usedb"></param>
    private void getSql_(ref string sql, bool usedb = false)
    {
        // Builds the request SELECT: one column per request item, keyed "F" plus its Web API field
        // id, with WHERE and HAVING from the filter and join conditions. FROM comes from the
        // referenced tables and record-id joins. usedb switches FormDataIn to 1 and adds
        // getSql_formVarInDB; GetSpec_ calls this with false.
        System.Collections.Generic.Dictionary<string, string> setSqls = new System.Collections.Generic.Dictionary<string, string>();
        System.Collections.Generic.Dictionary<string, string> fromRela = new Dictionary<string, string>();
        System.Collections.Generic.List<string> whereItems = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> havingItems = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> groupItems = new System.Collections.Generic.List<string>();

        // FormDataIn is set before any expression is parsed, so every request expression in this
        // build sees the same mode.
        m_oExp.FormDataIn = usedb ? 1 : 0;

        ClearAllExpr_();
        _getRelaDts();

        getSql_set(ref setSqls);

        getSql_parse_where(ref whereItems, ref havingItems);

        // Here system-variable cases run before FROM is collected, the reverse of the order in
        // getSql_api.
        getSql_procSysVar_case(ref fromRela, ref whereItems, null);
        getSql_getFrom(ref fromRela, true, null);
        getSql_getJoinRcId(ref whereItems, fromRela);

        if (usedb)
        {
            getSql_formVarInDB(ref fromRela, ref whereItems, null);
        }

        bool hasAgg = false;
        getSql_getGroupBy(ref hasAgg, ref groupItems, null, false, "");

        //
        // get sql assemble together
        //
        string sSql = "select ";
        sSql += Set2String_(setSqls, ",", true);
        if (fromRela.Count > 0)
        {
            sSql = sSql + " from " + Set2String_(fromRela, ",", true);
        }
        if (whereItems.Count > 0)
        {
            sSql = sSql + " where " + Set2String_(whereItems, " and ");
        }
        if (groupItems.Count > 0)
        {
            sSql = sSql + " group by " + Set2String_(groupItems, ",");
        }
        if (havingItems.Count > 0)
        {
            sSql = sSql + " having " + Set2String_(havingItems, ",");
        }

        sql = sSql;
    }

    private void getSql_set(ref System.Collections.Generic.Dictionary<string, string> setItems)
    {
        // For each request item, _ParseExpression yields its SQL and referenced fields. A fld node
        // records the base type as an integer, the expression, the destination field id and name,
        // the SQL and the field list, and _initPara reads it. The SQL is then added under "F" plus
        // the field id, so a repeated destination field id makes Dictionary.Add throw.
        int iCount = FillMethod_.Count;

        XmlElement oSqlItem = null;

        string sFinalSql = "";
        bool bNeedAgg = false;

        string sKey = "";
        CESType_RuleFillApi_Req oFillItem;
        XmlElement oFldsList = null;
        for (int i = 0; i < iCount; i++)
        {
            oFillItem = FillMethod_.Item(i);
            sKey = "F" + oFillItem.WebApiApiFIdDest.ToString();

            _ParseExpression(ref m_oAllExpr, oFillItem.Expr, oFillItem.BaseType, ref sFinalSql, ref bNeedAgg, ref oFldsList, "");

            oSqlItem = XmlDoc.CreateElement("fld");
            oSqlItem.SetAttribute("baseType", ((int)oFillItem.BaseType).ToString());
            oSqlItem.SetAttribute("expr", oFillItem.Expr);
            oSqlItem.SetAttribute("fldIdDest", oFillItem.WebApiApiFIdDest.ToString());
            oSqlItem.SetAttribute("fldName", oFillItem.WebApiFldName);
            oSqlItem.SetAttribute("finalSql", sFinalSql);
            oSqlItem.AppendChild(oFldsList);

            _initPara(oSqlItem, "select");

            setItems.Add(sKey, sFinalSql);
        }
    }


    /// <summary>
    /// Builds the readable description in this order: input tables, join and filter conditions, the
    /// Web API call with its request parameters, the fill target and relation, then execution,
    /// start and stop conditions, each after a localized label. The text is stored in RuleDesc as a
    /// "desc" element whose child nodes color selected fragments.
    /// </summary>
    public void MakeDesc()
    {
        string sDestDts = this.Dts;
        sDestDts = "<" + sDestDts + ">";

        string sJoinCond = "";
        if (!string.IsNullOrEmpty(this.JoinCond))
        {
            // The join is shown in its parsed expression form, shortened by _makeDesc_autoCut.
            sJoinCond = "<" + GetErrMsg(35607) + _makeDesc_autoCut(getSql_ParseJoin_(this.JoinCond)) + ">";
        }

        string sFilterCond = "";
        if (!string.IsNullOrEmpty(this.FilterCond))
        {
            sFilterCond = "<" + GetErrMsg(35608) + this.FilterCond + ">";
        }

        string sDesc = "";
        sDesc = GetErrMsg(35609) + sDestDts + GetErrMsg(35610);
        // Message 35612 follows when there is neither a join nor a filter condition; 35611 follows
        // otherwise.
        if (string.IsNullOrEmpty(sJoinCond) && string.IsNullOrEmpty(sFilterCond))
        {
            sDesc += GetErrMsg(35612);
        }
        else
        {
            sDesc += GetErrMsg(35611);
        }

        string strSpace = cRuleBase.cstSpace;
        string sNewLine = System.Environment.NewLine;
        if (!string.IsNullOrEmpty(sJoinCond))
        {
            sDesc = sDesc + sNewLine + strSpace + sJoinCond;
        }
        if (!string.IsNullOrEmpty(sFilterCond))
        {
            sDesc = sDesc + sNewLine + strSpace + sFilterCond;
        }

        /// API<>
        string sApiName = "<" + this.WebApiNameDest + ">";

        /// 调用WebApi<>
        sDesc = sDesc + cRuleBase.cstRtn + em.gby("85900", "按以下方式调用WebApi：") + sApiName + ": ";

        // The request section puts FillMethod_.Desc on its own line after a localized label.
        string sWebApiFileds = em.gby("85914", "请求参数：") + cRuleBase.cstRtn + FillMethod_.Desc;
        sDesc = sDesc + cRuleBase.cstRtn + sWebApiFileds;

        sDesc = sDesc + cRuleBase.cstRtn;

        string sFillInto = "";
        string sFillRel = "";
        // The fill section appears only when a destination table name is set.
        if (!string.IsNullOrEmpty(this.FillManner.DtNameDest))
        {
            sFillInto = "<" + this.FillManner.DtNameDest + "> ";
            sFillRel = this.FillManner.Desc;

            sDesc = sDesc + sNewLine + em.gby("85913", "返回数据按以下方式填入") + sFillInto + ": ";
            sDesc = sDesc + sNewLine + sFillRel;
        }

        string sCond1 = "";
        if (!string.IsNullOrEmpty(this.ExecCondition))
        {
            sCond1 = this.ExecCondition;
            sDesc = sDesc + sNewLine + GetErrMsg(35614) + sNewLine + strSpace + sCond1;
        }

        string sCond2 = "";
        if (!string.IsNullOrEmpty(this.StartCondText))
        {
            sCond2 = this.StartCondText;
            sDesc = sDesc + sNewLine + GetErrMsg(35636) + sNewLine + strSpace + sCond2;
        }

        string sCond3 = "";
        if (!string.IsNullOrEmpty(this.StopCondText))
        {
            sCond3 = this.StopCondText;
            sDesc = sDesc + sNewLine + GetErrMsg(35634) + sNewLine + strSpace + sCond3;
        }

        XmlElement oNode = XmlDoc.CreateElement("desc");

        oNode.SetAttribute("txt", sDesc);

        // sDestDts and sApiName are always wrapped in angle brackets, so both get a color node
        // even when their names are empty. Input tables are red (255,0,0), the join is (192,86,0),
        // filter and condition texts are green (0,128,0), and the API, request and fill parts are
        // blue.
        if (!string.IsNullOrEmpty(sDestDts))
        {
            _makeDesc_newRGBNode(ref oNode, sDestDts, 255, 0, 0);
        }
        if (!string.IsNullOrEmpty(sJoinCond))
        {
            _makeDesc_newRGBNode(ref oNode, sJoinCond, 192, 86, 0);
        }
        if (!string.IsNullOrEmpty(sFilterCond))
        {
            _makeDesc_newRGBNode(ref oNode, sFilterCond, 0, 128, 0);
        }
        if (!string.IsNullOrEmpty(sApiName))
        {
            _makeDesc_newRGBNode(ref oNode, sApiName, 0, 0, 255);
        }
        if (!string.IsNullOrEmpty(sWebApiFileds))
        {
            _makeDesc_newRGBNode(ref oNode, sWebApiFileds, 0, 0, 255);    // api fileds
        }

        if (!string.IsNullOrEmpty(sFillInto))
        {
            _makeDesc_newRGBNode(ref oNode, sFillInto, 0, 0, 255);
        }
        if (!string.IsNullOrEmpty(sFillRel))
        {
            _makeDesc_newRGBNode(ref oNode, sFillRel, 0, 0, 255);
        }

        if (!string.IsNullOrEmpty(sCond1))
        {
            _makeDesc_newRGBNode(ref oNode, sCond1, 0, 128, 0);
        }
        if (!string.IsNullOrEmpty(sCond2))
        {
            _makeDesc_newRGBNode(ref oNode, sCond2, 0, 128, 0);
        }
        if (!string.IsNullOrEmpty(sCond3))
        {
            _makeDesc_newRGBNode(ref oNode, sCond3, 0, 128, 0);
        }

        // The description is kept as the element's XML text, not as a live node.
        this.RuleDesc = oNode.OuterXml;
    }


    /// <summary>
    /// Serializes the rule into a "Rule" element created by the given document: booleans become
    /// "1"/"0", enums and numbers become their integer text, and the response fill spec and request
    /// items follow as child elements.
    /// </summary>
    internal XmlElement MakeRule(XmlDocument xmlDoc)
    {
        XmlElement oRuleNode = xmlDoc.CreateElement("Rule");
        oRuleNode.SetAttribute("RuleName", this.RuleName);
        oRuleNode.SetAttribute("RuleType", ((int)this.RuleType).ToString());
        oRuleNode.SetAttribute("FilterCond", this.FilterCond);
        oRuleNode.SetAttribute("Op", this.Op);
        oRuleNode.SetAttribute("AppOrder", this.AppOrder.ToString());
        oRuleNode.SetAttribute("DBType", ((int)this.DbType).ToString());
        oRuleNode.SetAttribute("JoinCond", this.JoinCond);
        oRuleNode.SetAttribute("DTs", this.Dts);
        oRuleNode.SetAttribute("InputVars", this.InputVars);
        oRuleNode.SetAttribute("IsDistinct", IsDistinct ? "1" : "0");
        oRuleNode.SetAttribute("TopN", this.TopN.ToString());
        oRuleNode.SetAttribute("AppHide", AppHide ? "1" : "0");
        oRuleNode.SetAttribute("AppMenu", AppMenu ? "1" : "0");
        oRuleNode.SetAttribute("AppVBA", AppVBA ? "1" : "0");
        oRuleNode.SetAttribute("ExecCondition", ExecCondition);
        oRuleNode.SetAttribute("UseIsNull", this.UseIsNull ? "1" : "0");

        // HInterval with its unit, the start and stop texts with StopCondJudgeAt, both lock flags
        // and the remark are written as attributes the same way.
        oRuleNode.SetAttribute("IsDistinctFromSelf", IsDistinctFromSelf ? "1" : "0");
        oRuleNode.SetAttribute("hInterval", this.HInterval.ToString());
        oRuleNode.SetAttribute("IntervalUnit", ((int)IntervalUnit).ToString());
        oRuleNode.SetAttribute("StartCondText", StartCondText);
        oRuleNode.SetAttribute("StopCondText", StopCondText);
        oRuleNode.SetAttribute("StopCondJudgeAt", ((int)StopCondJudgeAt).ToString());
        oRuleNode.SetAttribute("IsNullLock", IsNullLock ? "1" : "0");
        oRuleNode.SetAttribute("IsUnLock", IsUnLock ? "1" : "0");
        oRuleNode.SetAttribute("RuleRemark", RuleRemark);
        oRuleNode.SetAttribute("WebApiNameDest", this.WebApiNameDest);

        // FillManner writes itself through MakeSpec and the request items through ToXml, both into
        // the caller's document, so the returned element can be appended there directly.
        oRuleNode.AppendChild(this.FillManner.MakeSpec(xmlDoc));
        oRuleNode.AppendChild(this.FillMannerReq.ToXml(xmlDoc));
        return oRuleNode;
    }




}
