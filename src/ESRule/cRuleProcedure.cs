/*
 * Builds and serialises a rule that runs a SQL Server function or stored procedure and fills the
 * columns or output parameters it returns into a destination table. GetSpec_ drives the work in a
 * fixed order: _PreCompile resolves the rule's tables and the destination table and renames names
 * if asked. It then builds one parameter query per usedb value (getSql_param), builds the main
 * call SQL (getSql) and adjusts the spec XML for match columns and cross-style tables. The steps
 * share the alz XML document, the m_oExp expression parser and its FormDataIn flag, so their order
 * matters. CreateParmSetSql turns one row of computed parameter values into the call's argument
 * text, SaveSpec writes the settings back, and MakeDesc renders a readable description.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using ExpressEyes;
using ClESRule;
using ObraVan;

namespace ESRule
{
    /// <summary>
    /// Table resolution, the alz document, m_oExp, SetErr and the SQL-list helpers come from
    /// cRuleBase. RuleType chooses between a query that selects values to fill (the default) and
    /// eRuleProcedureExec, for which getSql emits only the call itself.
    /// </summary>
    public class cRuleProcedure : cRuleBase
    {
        /// <summary>
        /// Name, Type (FN, IF, TF or P), SqlAliasName and RecordsetCols decide both the from-clause
        /// entry and the call text that getSql produces.
        /// </summary>
        public SqlObjectInfo  SqlObjectInfo = new SqlObjectInfo();
        /// <summary>
        /// A non-zero Count adds the specParam parts to the spec and adds
        /// cst_SysVar_Pro_Func_Params to every call that getSql builds.
        /// </summary>
        public ESRuleProcedure_ParamSet ParamSet = new ESRuleProcedure_ParamSet();
        /// <summary>
        /// This table list is passed to base.Init in _PreCompile and rewritten in place on a
        /// rename. MakeDesc shows it in angle brackets.
        /// </summary>
        public string Dts = "";
        /// <summary>
        /// The XML has a root element whose child elements carry "left" and "right" expression
        /// attributes. getSql_param_parseWhere combines it with FilterCond, and
        /// _ReplaceNameInContent rewrites both attributes.
        /// </summary>
        public string JoinCond = "";//支持多表。
        /// <summary>
        /// HInterval, IntervalUnit and StopCondJudgeAt are only written out by SaveSpec here, each
        /// as an integer.
        /// </summary>
        public int HInterval;
        public CESEnum_TimeUnit IntervalUnit = CESEnum_TimeUnit.tuMinute;
        public string StartCondText = "";
        public string StopCondText = "";
        public CESEnum_RuleQryStopCondJudgeAt StopCondJudgeAt;
        /// <summary>
        /// These backing fields for StartCondSpec and StopCondSpec can be set only from inside the
        /// assembly, and this class never reads them.
        /// </summary>
        private string mvStartCondSpec;
        private string mvStopCondSpec;
        //函数、存储过程=============================
        private ESRuleQry_FillSet mvFillManner = new ESRuleQry_FillSet();
        /// <summary>
        /// When this name is set, _PreCompile looks the table up and copies its Id and Style into
        /// RttIdDest and DestTabStyle, overwriting any earlier values. That is why SaveSpec writes
        /// only the name.
        /// </summary>
        public string DtNameDest = "";
        public int RttIdDest;
        public CESEnum_TabStyle DestTabStyle = CESEnum_TabStyle.simple;
        /// <summary>
        /// A rule made this way builds a select over the routine's results. The overload below lets
        /// the caller pick another type, for example eRuleProcedureExec.
        /// </summary>
        public cRuleProcedure()
        {
            this.RuleType = Enum_RuleType.eRuleProcedureQry;
        }
        public cRuleProcedure(Enum_RuleType eRt)
        {
            this.RuleType = eRt;
        }
        /// <summary>
        /// The collection instance never changes, so callers edit its items in place instead of
        /// replacing it.
        /// </summary>
        public ESRuleQry_FillSet FillManner
        {
            get
            {
                return this.mvFillManner;
            }
        }
        /// <summary>
        /// Set only inside the assembly and not used by this class's own spec building.
        /// </summary>
        public string StartCondSpec
        {
            get
            {
                return this.mvStartCondSpec;
            }
            internal set
            {
                this.mvStartCondSpec = value;
            }
        }
        public string StopCondSpec
        {
            get
            {
                return this.mvStopCondSpec;
            }
            internal set
            {
                this.mvStopCondSpec = value;
            }
        }

        /// <summary>
        /// Returns "T" plus the destination id, and for a cross-style table also the fill-column
        /// count. Example: RttIdDest 12 on a simple table gives "T12", and on a cross table with 3
        /// fill columns gives "T12_3".
        /// </summary>
        public string DestTabLocalName
        {
            get
            {
                string s2 = "";
                s2 = "T" + this.RttIdDest.ToString();
                if (this.DestTabStyle == CESEnum_TabStyle.cross)
                {
                    s2 = s2 + "_" + this.mvFillManner.getFillColumnCount().ToString();
                }
                return s2;
            }
        }
        /// <summary>
        /// The first fill item whose op is not MatchWith decides the result, and SetFormula is
        /// reported as SetVal. With no items, or only match items, the result is SetVal. Example:
        /// items [MatchWith, SetFormula, SetVal] give SetVal from the second item.
        /// </summary>
        public Enum_RuleFillOp FillOp
        {
            get
            {
                Enum_RuleFillOp eRet = Enum_RuleFillOp.esFillOpSetVal;
                foreach (ESRuleQry_FillItem iT in this.FillManner)
                {
                    if (iT.Op != Enum_RuleFillOp.esFillOpMatchWith)
                    {
                        eRet = iT.Op == Enum_RuleFillOp.esFillOpSetFormula ? Enum_RuleFillOp.esFillOpSetVal : iT.Op;
                        break;
                    }
                }
                return eRet;
            }
        }
        /// <summary>
        /// This must run before any step that reads RtTables, RttIdDest or DestTabStyle. A
        /// destination name that is not among the resolved tables raises ESUserInputException,
        /// which GetSpec_ turns into an empty result.
        /// </summary>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            base.Init(st, this.Dts, this.RtId, replaceDtName, replaceFldNames);
            if (!string.IsNullOrEmpty(this.DtNameDest))
            {
                ESRtTable destTab = this.RtTables.Item(this.DtNameDest);
                if (destTab == null)
                {
                    throw new ESUserInputException(string.Format("The filling-into table [{0}] does not exist.", this.DtNameDest));
                }
                else
                {
                    this.DestTabStyle = destTab.Style;
                    this.RttIdDest = destTab.Id;
                }
            }
            // Renaming runs only when a replacement table or field name was given. The overridden
            // method repeats this check for other callers.
            if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            {
                this._ReplaceNameInContent(replaceDtName, replaceFldNames);
            }
        }
        /// <summary>
        /// Applies the new names in a fixed order: base content, fill items, parameters, the start
        /// and stop texts, the join XML, then Dts. MakeDesc runs last so the stored description
        /// shows the new names.
        /// </summary>
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }
            base._ReplaceNameInContent(replaceDtName, replaceFldNames);
            this.FillManner.replaceNameInContent_(replaceDtName, replaceFldNames);
            this.ParamSet.replaceNameInContent_(replaceDtName, replaceFldNames);
            if (!string.IsNullOrEmpty(this.StartCondText))
            {
                this.StartCondText = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.StartCondText);
            }
            if (!string.IsNullOrEmpty(this.StopCondText))
            {
                this.StopCondText = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.StopCondText);
            }
            if (!string.IsNullOrEmpty(this.JoinCond))
            {
                // Loading the join XML replaces whatever the shared alz document held before.
                // Every child of the root must be an element, because the foreach below casts each
                // one to XmlElement.
                this.alz.LoadXml(this.JoinCond);
                XmlElement oRoot = this.alz.DocumentElement;
                string s2 = "";
                string s3 = "";
                foreach (XmlElement oCond in oRoot.ChildNodes)
                {
                    s2 = oCond.GetAttribute("left");
                    s3 = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, s2);
                    // An attribute is written back only when the rename changed it. The whole root
                    // is then serialised back into JoinCond.
                    if (s3 != s2)
                    {
                        oCond.SetAttribute("left", s3);
                    }
                    s2 = oCond.GetAttribute("right");
                    s3 = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, s2);
                    if (s3 != s2)
                    {
                        oCond.SetAttribute("right", s3);
                    }
                }
                this.JoinCond = oRoot.OuterXml;
            }
            // Dts is rewritten through the base helper by reference, so the field itself receives
            // the new table name.
            base.ChangDtNameWithNewOne_(ref this.Dts, replaceDtName, false);
            this.MakeDesc();
        }
        /// <summary>
        /// Builds the rule spec as a "specs" XML string: optional "specParam" parts holding the
        /// query that computes parameter values (from an open form, usedb 0, and from a saved
        /// record, usedb 1), then the main part holding the call SQL. Any
        /// failure is recorded through SetErr and yields an empty string, so callers must test for
        /// "".
        /// </summary>
        public string GetSpec_(CESTypeConnState st, string replaceDtName = "",
                string replaceFldNames = "", bool onlyIncludeUsedDBTab = false)
        {
            string s2 = "";
            try
            {
                // Made on the first call from the alz document and kept for later calls on the
                // same rule.
                if (m_oAllExpr == null)
                {
                    m_oAllExpr = this.alz.CreateElement("root");
                }
                // Compiling first fills RtTables and the destination settings that the parameter
                // SQL, main SQL and cross-table adjustments below all read.
                _PreCompile(st, replaceDtName, replaceFldNames);
                //=========================================
                XmlElement EspecRoot;
                EspecRoot = alz.CreateElement("specs");
                string sql_param = "";
                XmlElement EspecV = null;
                // With no parameters, the root holds only the main part and its usedb 1 copy.
                if (ParamSet.Count > 0)
                {
                    // One for the values of a form open in the client (usedb 0), one for those of a saved record (usedb 1).
                    foreach (bool useDb in new[] { false, true })
                    {
                        EspecV = alz.CreateElement("specParam");
                        EspecRoot.AppendChild(EspecV);
                        EspecV.SetAttribute("usedb", useDb ? "1" : "0");
                        // The same sql_param variable is reused on both passes; getSql_param
                        // always assigns it, so the second pass never sees the first pass's SQL.
                        this.getSql_param(ref sql_param, useDb);
                        if (!string.IsNullOrEmpty(sql_param))
                        {
                            EspecV.SetAttribute("sql", sql_param);
                        }
                        this.getSpec_(ref EspecV, useDb, null, Enum_esExpUseFor.esExpUseForUnknow, false);
                        // Called after each pass, so each later pass and the main part are built
                        // after the expressions collected so far have been cleared.
                        this.ClearAllExpr_();
                    }
                }
                string s43 = "";
                // The last argument tells getSpec_ whether parameters exist, which matches the
                // parameter text that getSql adds to the call.
                this.getSql(ref s43);
                EspecV = this.getSpec_(s43, false, 0, null, ParamSet.Count > 0);
                // With match items, the destination table is declared in the spec with its
                // row-number field and match fields. Each match field id is also appended to
                // Rela.RelaRtfs.
                if (FillManner.HasMatchOp)
                {
                    this.getSpec_insertDestTabDeclareInSpec_(ref EspecV);
                    foreach (ESRuleQry_FillItem oFill in this.FillManner)
                    {
                        if (oFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                        {
                            ExpressEyes.Pubfunc.f_appItemToList(oFill.RtfIdDest.ToString(), ref Rela.RelaRtfs, ",", false);
                        }
                    }
                }
                string s53 = s43;
                // Cross-table handling works on a copy of the SQL; the "sql" attribute is
                // rewritten only if that copy changed.
                this.getSpec_procCrossTableIfExists_(ref EspecV, ref s53);
                if (s53 != s43)
                {
                    EspecV.SetAttribute("sql", s53);
                }
                EspecRoot.AppendChild(EspecV);
                // The call is the same on a saved record: the record-side spec (usedb 1) repeats it.
                XmlElement EspecDb = (XmlElement)EspecRoot.AppendChild(EspecV.CloneNode(true));
                EspecDb.SetAttribute("usedb", "1");
                s2 = EspecRoot.OuterXml;
            }
            catch (Exception exp)
            {
                SetErr("Error in cRuleProcedure.GetSpec_: " + exp.Message,
                    CESEnum_ErrType.Customed, "");
                return "";
            }
            return s2;
        }
        /// <summary>
        /// For each cross-style table declared under rtts in the spec, this sorts its declared
        /// fields by HeadMark and rewrites the table alias in the SQL to match. Nothing changes if
        /// any declared field has HeadMark 0 (bIsReplaced) or if there are no head fields. A table
        /// with only HeadMark 1 fields gets alias_rn and headMark "1". A table with only HeadMark 2
        /// fields gets alias_cn and headMark "2". A table with both kinds is split into two "t"
        /// elements.
        /// </summary>
        private void getSpec_procCrossTableIfExists_(ref XmlElement eRoot, ref string sSql)
        {
            int destTabId = 0;
            XmlElement destTabElement = null;
            int fid = 0;
            string fieldName = "";
            foreach (ESRtTable i_rtt in this.RtTables)
            {
                if (i_rtt.Style == CESEnum_TabStyle.cross)
                {
                    destTabId = i_rtt.Id;
                    // The XPath picks the declared table by id. For example, id 5 gives
                    // "rtts/t[@id='5']".
                    destTabElement = ExpressEyes.Pubfunc.getNode(eRoot, string.Format("rtts/t[@id='{0}']", destTabId));
                    if (destTabElement != null)
                    {

                        bool bIsReplaced = false;
                        bool b_IsHasHead = false;
                        bool b_IsHasHeadRow = false;
                        this.getSpec_isReplacedCrossHeadWithTableField_(eRoot, destTabId, ref bIsReplaced, ref b_IsHasHead, ref b_IsHasHeadRow);
                        // The head-row handling below only ever runs inside this branch when
                        // bIsReplaced is false.
                        if ((bIsReplaced || b_IsHasHead || b_IsHasHeadRow))
                        {
                            if (!bIsReplaced)
                            {
                                string talias = "";
                                talias = RulePubFunc.GetTabAlias_(enum_fromTableType.tbTempTable, this.RtId, destTabId, "");
                                string headMarkName = "";
                                if (b_IsHasHead && !b_IsHasHeadRow)
                                {
                                    headMarkName = talias + "_rn";
                                    // Replace changes every occurrence of the alias text in the
                                    // SQL, including its use in the from list and in column
                                    // references.
                                    sSql = sSql.Replace(talias, headMarkName);
                                    destTabElement = ExpressEyes.Pubfunc.getNode(eRoot, string.Format("rtts/t[@id='{0}']", destTabId));
                                    if (destTabElement != null)
                                    {
                                        destTabElement.SetAttribute("headMark", "1");
                                    }
                                }
                                if (b_IsHasHeadRow && !b_IsHasHead)
                                {
                                    headMarkName = talias + "_cn";
                                    sSql = sSql.Replace(talias, headMarkName);
                                    destTabElement = ExpressEyes.Pubfunc.getNode(eRoot, string.Format("rtts/t[@id='{0}']", destTabId));
                                    if (destTabElement != null)
                                    {
                                        destTabElement.SetAttribute("headMark", "2");
                                    }
                                }
                                if (b_IsHasHead)
                                {
                                    if (b_IsHasHeadRow)
                                    {
                                        XmlElement destTabParent = ExpressEyes.Pubfunc.getNode(eRoot, "rtts");
                                        // The original element is detached first, and its field
                                        // children are then moved into the two new elements. The
                                        // first new element takes the HeadMark 1 fields and rn;
                                        // the second takes the HeadMark 2 fields and cn, renamed
                                        // to rn.
                                        destTabParent.RemoveChild(destTabElement);
                                        XmlElement destTabElement1 = this.alz.CreateElement("t");
                                        destTabElement1.SetAttribute("id", destTabId.ToString());
                                        destTabElement1.SetAttribute("name", i_rtt.Name);
                                        destTabElement1.SetAttribute("headMark", "1");
                                        destTabElement1.SetAttribute("cn", "1");
                                        destTabParent.AppendChild(destTabElement1);
                                        XmlElement destTabElement2 = this.alz.CreateElement("t");
                                        destTabElement2.SetAttribute("id", destTabId.ToString());
                                        destTabElement2.SetAttribute("name", i_rtt.Name);
                                        destTabElement2.SetAttribute("headMark", "2");
                                        destTabElement2.SetAttribute("rn", "1");
                                        destTabParent.AppendChild(destTabElement2);
                                        // Moved references are first pointed at an interim
                                        // "#t<id>" alias so that the blanket alias replace below
                                        // cannot touch them. The last replace then turns them
                                        // back. Example with alias A: "A.F7" becomes "#t5_rn.F7"
                                        // and ends as "A_rn.F7".
                                        string newTabAlias = "#t" + destTabId.ToString();
                                        XmlElement destTabField = null;
                                        // The loop walks backwards because AppendChild removes
                                        // each child from destTabElement's ChildNodes. Walking
                                        // forwards would skip the nodes that shift down.
                                        for (int i = destTabElement.ChildNodes.Count - 1; i >= 0; i--)
                                        {
                                            destTabField = (XmlElement)destTabElement.ChildNodes[i];
                                            fid = ExpressEyes.Pubfunc.getNodeAttr(destTabField, "id", 0);
                                            fieldName = ExpressEyes.Pubfunc.getNodeAttr(destTabField, "name", "");
                                            if (fid == 0 && fieldName == "rn")
                                            {
                                                destTabElement1.AppendChild(destTabField);
                                                sSql = sSql.Replace(talias + ".rn", newTabAlias + "_rn.rn");
                                            }
                                            if (fid == 0 && fieldName == "cn")
                                            {
                                                destTabElement2.AppendChild(destTabField);
                                                destTabField.SetAttribute("name", "rn");
                                                sSql = sSql.Replace(talias + ".cn", newTabAlias + "_cn.rn");
                                            }
                                            if (i_rtt.Fields.ContainsId(fid))
                                            {
                                                if ((i_rtt.Fields.ItemById(fid).HeadMark == 1))
                                                {
                                                    destTabElement1.AppendChild(destTabField);
                                                    sSql = sSql.Replace(talias + ".F" + fid.ToString(), newTabAlias + "_rn.F" + fid.ToString());
                                                }
                                                if ((i_rtt.Fields.ItemById(fid).HeadMark == 2))
                                                {
                                                    destTabElement2.AppendChild(destTabField);
                                                    sSql = sSql.Replace(talias + ".F" + fid.ToString(), newTabAlias + "_cn.F" + fid.ToString());
                                                }
                                            }
                                        }
                                        // Each remaining bare alias, such as the from-list entry,
                                        // is expanded into both split tables, separated by a
                                        // comma.
                                        sSql = sSql.Replace(talias, talias + "_rn," + talias + "_cn");
                                        sSql = sSql.Replace(newTabAlias, talias);
                                    }
                                }
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// All three flags are reset first and stay false if the table element or the table is
        /// missing. Fields with id 0, such as rn and cn, are ignored. A looked-up field whose Id is
        /// 0 counts toward no flag, and once a flag is set it stays set for the rest of the loop.
        /// </summary>
        private void getSpec_isReplacedCrossHeadWithTableField_(XmlElement eRoot, int nTabId, ref bool bIsReplaced,
            ref bool bIsHasHead, ref bool bIsHasHeadRow)
        {
            bIsReplaced = false;
            bIsHasHead = false;
            bIsHasHeadRow = false;

            XmlElement destTabElement = null;
            destTabElement = ExpressEyes.Pubfunc.getNode(eRoot, string.Format("rtts/t[@id='{0}']", nTabId));
            if (destTabElement == null)
            {
                return;
            }
            ESRtTable oRttNoTemp = this.RtTables.ItemById(nTabId);
            if (oRttNoTemp == null)
            {
                return;
            }
            int fid;
            ESRtField fieldOfRttNoTemp;
            foreach (XmlElement destTabField in destTabElement.ChildNodes)
            {
                fid = ExpressEyes.Pubfunc.getNodeAttr(destTabField, "id", 0);
                if (fid != 0)
                {
                    fieldOfRttNoTemp = oRttNoTemp.Fields.ItemById(fid);
                    // HeadMark 1 sets bIsHasHead, 2 sets bIsHasHeadRow and 0 sets bIsReplaced.
                    // Example: declared fields with HeadMarks 1 and 2 set the first two flags and
                    // leave bIsReplaced false.
                    bIsHasHead = bIsHasHead ? true : (fieldOfRttNoTemp.Id == 0 ? false : (fieldOfRttNoTemp.HeadMark == 1));
                    bIsHasHeadRow = bIsHasHeadRow ? true : (fieldOfRttNoTemp.Id == 0 ? false : (fieldOfRttNoTemp.HeadMark == 2));
                    bIsReplaced = bIsReplaced ? true : (fieldOfRttNoTemp.Id == 0 ? false : (fieldOfRttNoTemp.HeadMark == 0));
                }
            }
        }

        private string getSpec_joinRcIdOfMatchColumn()
        {
            string s2 = "";
            long i_joinTimes = 0;
            string s3;
            foreach (ESRuleQry_FillItem oFill in this.FillManner)
            {
                if (oFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    s3 = oFill.RtfIdDest.ToString();
                    if (i_joinTimes != 0)
                    {
                        s2 = s2 + " and ";
                    }
                    s2 = s2 + " b.F" + s3 + "= a.F" + s3;
                    i_joinTimes = 1;
                }
            }
            return s2;
        }

        /// <summary>
        /// Makes sure the spec declares the destination table under rtts and creates both levels if
        /// they are missing. Each call appends a new rn field with id 0, plus cn when the table is
        /// cross-style with no fill columns. It then adds each match field not yet declared by id.
        /// Example: RttIdDest 5 with match fields 3 and 8 gives a t element with id 5 holding rn,
        /// then fields 3 and 8.
        /// </summary>
        private void getSpec_insertDestTabDeclareInSpec_(ref XmlElement eRoot)
        {
            XmlElement EspecRtts = (XmlElement)eRoot.SelectSingleNode("rtts");
            if (EspecRtts == null)
            {
                EspecRtts = this.alz.CreateElement("rtts");
                eRoot.AppendChild(EspecRtts);
            }
            //insert dest table expreyes spec-declare part
            int destTabId = this.RttIdDest;
            XmlElement oDestTabNode = ExpressEyes.Pubfunc.getNode(EspecRtts, string.Format("t[@id='{0}']", destTabId));
            if (oDestTabNode == null)
            {
                oDestTabNode = this.alz.CreateElement("t");
                oDestTabNode.SetAttribute("id", destTabId.ToString());
                oDestTabNode.SetAttribute("name", this.DtNameDest);
                EspecRtts.AppendChild(oDestTabNode);
            }
            XmlElement destTabFiledNode = null;
            destTabFiledNode = this.alz.CreateElement("f");
            destTabFiledNode.SetAttribute("id", "0");
            destTabFiledNode.SetAttribute("name", "rn");
            oDestTabNode.AppendChild(destTabFiledNode);
            if (this.DestTabStyle == CESEnum_TabStyle.cross && this.FillManner.getFillColumnCount() == 0)
            {
                destTabFiledNode = this.alz.CreateElement("f");
                destTabFiledNode.SetAttribute("id", "0");
                destTabFiledNode.SetAttribute("name", "cn");
                oDestTabNode.AppendChild(destTabFiledNode);
            }
            int destFldId = 0;
            foreach (ESRuleQry_FillItem oFill in this.FillManner)
            {
                if (oFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    destFldId = oFill.RtfIdDest;
                    // Match fields are looked up by id before being added, so two match items for
                    // the same destination field declare it only once.
                    destTabFiledNode = ExpressEyes.Pubfunc.getNode(oDestTabNode, string.Format("f[@id='{0}']", destFldId));
                    if (destTabFiledNode == null)
                    {
                        destTabFiledNode = this.alz.CreateElement("f");
                        destTabFiledNode.SetAttribute("id", destFldId.ToString());
                        destTabFiledNode.SetAttribute("name", oFill.FldName);
                        oDestTabNode.AppendChild(destTabFiledNode);
                    }
                }
            }
        }

        private string getSpec_getFirstDt()
        {
            if (this.DBTables.Count == 0)
            {
                return "";
            }
            return this.DBTables.Item(0).DsName(false);
        }
        /// <summary>
        /// Builds the distinct select that computes one row of parameter values from the rule's
        /// tables, filter and join condition; the template's tables are the open form's rows, or
        /// with formDataIn the saved record's.
        /// </summary>
        private void getSql_param(ref string sSql, bool formDataIn = false)
        {
            Dictionary<string, string> mslSelList = new Dictionary<string, string>();
            Dictionary<string, string> mslMyTable = new Dictionary<string, string>();
            List<string> mslWhereList = new List<string>();
            List<string> mslHavingList = new List<string>();
            List<string> mslGroupList = new List<string>();
            // The related tables are gathered before the select list and the from list are built.
            _getRelaDts();
            this.getSql_param_getRecordSet(ref mslSelList, ref mslMyTable);
            // When no parameter has an input expression, a constant column keeps the select list
            // non-empty.
            if (mslSelList.Count == 0)
            {
                mslSelList.Add("1", "1");
            }
            //解析where
            this.getSql_param_parseWhere(ref mslWhereList, ref mslHavingList, ref mslMyTable);
            this.m_oExp.FormDataIn = formDataIn ? 1 : 0;
            this.getSql_getFrom(ref mslMyTable, false, null);
            this.getSql_procSysVar_case(ref mslMyTable, ref mslWhereList, null);
            this.getSql_getJoinRcId(ref mslWhereList, mslMyTable);
            this.getSql_formVarInDB(ref mslMyTable, ref mslWhereList, null);
            bool bLastHasAggFun = false;
            // The aggregate flag is computed here but only the group list is used from this call.
            this.getSql_getGroupBy(ref bLastHasAggFun, ref mslGroupList, null, false, "");
            // Join-condition SQL is appended after the from tables with ", ", or on its own after
            // " from " when there are no tables.
            string s3 = this._getSql_JoinCondSql(mslMyTable, mslWhereList);
            string s2 = "select";
            s2 += " distinct";
            s2 = s2 + " " + this.Set2String_(mslSelList, ",", true, " as ", false);
            if (mslMyTable.Count > 0)
            {
                // SqlServer2000 puts " as " between a table and its alias; other databases get a
                // single space.
                s2 = s2 + " from " + this.Set2String_(mslMyTable, ",", true, this.DbType == DBMSTypes.SqlServer2000 ? " as " : " ", false);
            }
            if (!string.IsNullOrEmpty(s3))
            {
                s2 = s2 + (mslMyTable.Count == 0 ? " from " : ", ") + s3;
            }
            if (mslWhereList.Count > 0)
            {
                s2 = s2 + " where " + this.Set2String_(mslWhereList, " and ");
            }
            if (mslGroupList.Count > 0)
            {
                s2 = s2 + " group by " + this.Set2String_(mslGroupList, ",");
            }
            if (mslHavingList.Count > 0)
            {
                s2 = s2 + " having " + this.Set2String_(mslHavingList, ",");
            }
            sSql = s2;
        }

        /// <summary>
        /// Each parameter that has an input expression is checked against the base type of its
        /// declared data type and then converted to SQL. A failure at either step throws
        /// ESUserInputException with the parser's error text. The final SQL is stored in the
        /// parameter's AValueSql_ and added as a select column named after the parameter, so two
        /// parameters with the same name make Dictionary.Add throw.
        /// </summary>
        private void getSql_param_getRecordSet(ref Dictionary<string, string> mslSelList, ref Dictionary<string, string> mslMyTable)
        {
            string s3 = "";
            string s2 = "";
            string s43 = "";
            string s53 = "";
            string sParamName;
            ESRuleDataType eDataType;
            foreach (ESRuleProcedure_Param oParam in this.ParamSet)
            {
                if (!String.IsNullOrEmpty(oParam.InputExpr))
                {
                    eDataType = DBHelper.DataType2BaseType(oParam.DataType);
                    if (!m_oExp.Verify(eDataType, oParam.InputExpr, ref s3))
                    {
                        throw new ESUserInputException(this.m_oExp.ErrDescription);
                    }
                    if (!m_oExp.GetSpec(s3, this.DbType, ref s43, ref s53, ref s2, false))
                    {
                        throw new ESUserInputException(this.m_oExp.ErrDescription);
                    }
                    oParam.AValueSql_ = s53;
                    sParamName = this.getSql_param_parseParamName_(oParam);
                    mslSelList.Add(sParamName, s53);
                    // The "fld" element is created before LoadXml replaces the alz document's
                    // content. The loaded root is then moved under it so _setNodeProp_ can mark it
                    // as a select expression.
                    XmlElement ue = alz.CreateElement("fld");
                    ue.SetAttribute("finalSql", s53);
                    alz.LoadXml(s43);
                    ue.AppendChild(alz.DocumentElement);
                    this._setNodeProp_(ue, "select");
                    // The variable flag only ever goes from false to true; once any parameter
                    // expression uses a variable, later ones are not tested.
                    if (!ParamSet.AnyFldSqlInExpHasVar)
                    {
                        ParamSet.AnyFldSqlInExpHasVar = _hasVariable(ue);
                    }
                }
            }
        }

        /// <summary>
        /// On SQL Server the parameter name (@name, which T-SQL takes for a variable) is wrapped in
        /// brackets unless it already starts with "["; the name must not be empty here, or Substring throws.
        /// </summary>
        private string getSql_param_parseParamName_(ESRuleProcedure_Param oParam)
        {
            string str = "";
            str = oParam.Name;
            // Example: "@qty" on SQLServer becomes "[@qty]", while "[@qty]" is left as is. Other
            // database types keep the name unchanged.
            if ((this.DbType == DBMSTypes.SqlServer2000 || this.DbType == DBMSTypes.SQLServer) && str.Substring(0, 1) != "[")
            {
                str = "[" + str + "]";
            }
            return str;
        }

        /// <summary>
        /// Returns early when there is neither a filter nor a join condition. Otherwise the filter
        /// and join condition are combined, checked as one boolean expression and split by GetSpec
        /// into a where part and a having part. A failed GetSpec throws ESProgException, while a
        /// failed check throws ESUserInputException.
        /// </summary>
        private void getSql_param_parseWhere(ref List<string> mslWhereList, ref List<string> mslHavingList, ref Dictionary<string, string> mslMyTable)
        {
            if (string.IsNullOrEmpty(FilterCond) && string.IsNullOrEmpty(this.JoinCond))
            {
                return;
            }
            this.m_oExp.FormDataIn = 0;
            //过滤条件
            string s2 = this._CombineFilterAndJoin(this.FilterCond, this.JoinCond);
            string s3 = "";
            if (!this.m_oExp.Verify(ESRuleDataType.esBool, s2, ref s3))
            {
                throw new ESUserInputException(this.m_oExp.ErrDescription);
            }
            string aliasName = "";
            string sStoreUnknowWhat1 = "";
            string sStoreUnknowWhat2 = "";
            if (!this.m_oExp.GetSpec( s3, this.DbType, ref aliasName, ref sStoreUnknowWhat1,ref sStoreUnknowWhat2, true))
            {
                throw new ESProgException("Error in getSql_parseWhere_");
            }
            if (!string.IsNullOrEmpty(sStoreUnknowWhat1))
            {
                mslWhereList.Add(sStoreUnknowWhat1);
            }
            if (!string.IsNullOrEmpty(sStoreUnknowWhat2))
            {
                mslHavingList.Add(sStoreUnknowWhat2);
            }
            // The expression XML returned in aliasName is marked as a where expression.
            this._setNodeProp_(aliasName, "where");
        }

        /// <summary>
        /// Registers the routine under SqlAliasName as one from-list entry. A scalar function (FN)
        /// becomes a one-column derived table named "col" with a "dbo." prefix. Inline and table
        /// functions (IF, TF) become "select *" over the call. A procedure (P) reads the table
        /// variable that getSql's prefix fills. Any other type adds nothing.
        /// </summary>
        private void getSql_param_getFrom(ref Dictionary<string, string> mslMyTable)
        {
            bool bHasParam = this.ParamSet.Count > 0;
            if (this.SqlObjectInfo.Type == Enum_SqlObjectType.FN)
            {
                mslMyTable.Add(this.SqlObjectInfo.SqlAliasName, string.Format("(select dbo.{0}({1}) as col)",
                    this.SqlObjectInfo.Name, bHasParam ? cRuleBase.cst_SysVar_Pro_Func_Params : ""));
            }
            else if (this.SqlObjectInfo.Type == Enum_SqlObjectType.IF ||
                this.SqlObjectInfo.Type == Enum_SqlObjectType.TF)
            {
                mslMyTable.Add(this.SqlObjectInfo.SqlAliasName, string.Format("(select * from {0}({1}))",
                    this.SqlObjectInfo.Name, bHasParam ? cRuleBase.cst_SysVar_Pro_Func_Params : ""));
            }
            else if (this.SqlObjectInfo.Type == Enum_SqlObjectType.P)
            {
                mslMyTable.Add(this.SqlObjectInfo.SqlAliasName, cRuleBase.cst_Tmp_ProcRecordsetTab);
            }
        }
        /// <summary>
        /// Builds the main call SQL. The select list comes from the fill items (or the output
        /// parameters) and the from list comes from the routine. On SqlServer2000, match items
        /// without FillIfNotMatch join destination rows through the where clause. Otherwise, with
        /// FillIfNotMatch, the finished select is wrapped in a left join.
        /// </summary>
        private void getSql(ref string sSql)
        {
            Dictionary<string, string> mslSelList = new Dictionary<string, string>();
            Dictionary<string, string> mslMyTable = new Dictionary<string, string>();
            List<string> mslWhereList = new List<string>();
            List<string> mslHavingList = new List<string>();
            List<string> mslGroupList = new List<string>();
            List<string> mslOuterSelList = new List<string>();

            // The record-set step must run first because it sets each fill item's strVName, which
            // the match conditions below compare against.
            getSql_getRecordSet(ref mslSelList, ref mslOuterSelList, ref mslMyTable);
            getSql_param_getFrom(ref mslMyTable);
            if (this.FillManner.HasMatchOp && !this.FillManner.FillIfNotMatch && this.DbType == DBMSTypes.SqlServer2000)
            {
                getSql_getFillCondn_(ref mslSelList, ref mslMyTable, ref mslWhereList, ref mslHavingList, ref mslGroupList);
            }
            string s2 = "";
            // An Exec rule gives "exec name" for a procedure, or the bare function from-list
            // entry. Either way it has no select, filters or fill joins.
            if (this.RuleType == Enum_RuleType.eRuleProcedureExec)
            {
                if (this.SqlObjectInfo.Type == Enum_SqlObjectType.P)
                {
                    bool bHasParam = this.ParamSet.Count > 0;
                    s2 = string.Format("exec {0} {1}", this.SqlObjectInfo.Name, bHasParam ? cRuleBase.cst_SysVar_Pro_Func_Params : "");
                }
                else
                {
                    // The indexer throws KeyNotFoundException for a type that getSql_param_getFrom
                    // did not register.
                    s2 = mslMyTable[this.SqlObjectInfo.SqlAliasName];
                }
            }
            else
            {
                bool bNoCountOn = false;
                string sPrefix = "";
                if (this.SqlObjectInfo.Type == Enum_SqlObjectType.P)
                {
                    bNoCountOn = true;
                    string sTabCols = "";
                    // With fill items, the procedure's result set is captured: a table variable is
                    // declared with one column per RecordsetCols name, filled by INSERT INTO ...
                    // exec and then selected from. Format slots: {0} is the table name, {1} the
                    // columns, {2} the procedure name and {3} the parameters.
                    if (this.FillManner.Count > 0)
                    {
                        sPrefix = "set nocount on;";
                        sPrefix += "DECLARE {0} TABLE ({1});";
                        sPrefix += "INSERT INTO {0} exec {2} {3};";
                        // Column names come from splitting on commas and must equal a fill item's
                        // Expr exactly to pick up a typed column. Unmatched columns stay
                        // nvarchar(4000).
                        string[] aCols = this.SqlObjectInfo.RecordsetCols.Split(',');
                        for (int i = 0; i < aCols.Length; i++)
                        {
                            ESRuleQry_FillItem oColFill = null;
                            foreach (ESRuleQry_FillItem oFill in this.FillManner)
                            {
                                if (oFill.Expr == aCols[i])
                                {
                                    oColFill = oFill;
                                    break;
                                }
                            }
                            string sColType = "nvarchar(4000)";
                            if (oColFill != null)
                            {
                                // The destination field must exist, since its BaseType is read
                                // without a null check. Only date destinations get the type
                                // derived from the fill item's BaseType.
                                ESRtField oDestFld = this.RtTables.FindFld(oColFill.RtfIdDest);
                                if (oDestFld.BaseType == CESEnum_BaseType.esBaseTypeDate)
                                {
                                    sColType = DBHelper.InnerType(DBMSTypes.SqlServer2000, DBHelper.BaseType2DataType(oColFill.BaseType, 0, 0), 0, 0, false);
                                }
                            }
                            ExpressEyes.Pubfunc.f_appItemToList(aCols[i] + " " + sColType + " null", ref sTabCols, ",", false);
                        }
                        sPrefix = string.Format(sPrefix, cRuleBase.cst_Tmp_ProcRecordsetTab, sTabCols, this.SqlObjectInfo.Name,
                            this.ParamSet.Count > 0 ? cRuleBase.cst_SysVar_Pro_Func_Params : "");
                    }
                    else
                    {
                        // Without fill items, the output parameters are captured instead. Every
                        // parameter is declared as nvarchar(4000), the parameter-set text is run,
                        // the procedure is called with name=name (adding "output" where flagged),
                        // and the outputs are inserted into the table variable. Example: @a
                        // (input) and @b (output) give the column "b nvarchar(4000) null", the
                        // call "@a=@a,@b=@b output" and "select @b".
                        sPrefix = "set nocount on;";
                        sPrefix += "DECLARE {0} TABLE ({1});";
                        sPrefix += "declare {2};";
                        sPrefix += "{3}";
                        sPrefix += "exec {4} {5};";
                        sPrefix += "INSERT INTO {0} select {6};";
                        string sDeclares = "";
                        string sExecParams = "";
                        string sOutputs = "";
                        foreach (ESRuleProcedure_Param oParam in this.ParamSet)
                        {
                            if (oParam.IsOutput)
                            {
                                ExpressEyes.Pubfunc.f_appItemToList(oParam.Name.TrimStart('@') + " nvarchar(4000) null", ref sTabCols, ",", false);
                                ExpressEyes.Pubfunc.f_appItemToList(oParam.Name, ref sOutputs, ",", false);
                            }
                            ExpressEyes.Pubfunc.f_appItemToList(oParam.Name + " nvarchar(4000)", ref sDeclares, ",", false);
                            ExpressEyes.Pubfunc.f_appItemToList(oParam.Name + "=" + oParam.Name + (oParam.IsOutput ? " output" : ""), ref sExecParams, ",", false);
                        }
                        sPrefix = string.Format(sPrefix, cRuleBase.cst_Tmp_ProcRecordsetTab, sTabCols, sDeclares,
                            cRuleBase.cst_SysVar_Pro_Func_Params, this.SqlObjectInfo.Name, sExecParams, sOutputs);
                    }
                }
                s2 += "select";
                s2 = s2 + " " + Set2String_(mslSelList, ",", true, " as ", false);
                if (mslMyTable.Count > 0)
                {
                    s2 = s2 + " from " + Set2String_(mslMyTable, ",", true, this.DbType == DBMSTypes.SqlServer2000 ? " as " : " ", false);
                }
                if (mslWhereList.Count > 0)
                {
                    s2 = s2 + " where " + Set2String_(mslWhereList, " and ");
                }
                if (mslGroupList.Count > 0)
                {
                    s2 = s2 + " group by " + Set2String_(mslGroupList, ",");
                }
                if (mslHavingList.Count > 0)
                {
                    s2 = s2 + " having " + Set2String_(mslHavingList, " and ");
                }
                // Runs only with FillIfNotMatch on SqlServer2000. The other overload runs only
                // without it, so at most one of the two join forms is applied.
                getSql_getFillCondn_(ref s2, ref mslOuterSelList);
                // The prefix is added after any wrapping so that only the select, not the declare
                // and exec statements, ends up inside the derived table.
                s2 = sPrefix + s2;
                if (bNoCountOn)
                {
                    s2 += ";set nocount off;";
                }
            }
            sSql = s2;
        }

        /// <summary>
        /// Wraps the finished select in a left join to the destination temp table on every match
        /// field, on the same conditions that getSql checks. Unmatched result rows get rn 0.
        /// Example with match fields 3 and 8: "select a.*,isnull(b.rn,0) as rn from (&lt;sql&gt;) a
        /// left outer join &lt;dest&gt; b on a.F3=b.F3 and a.F8=b.F8".
        /// </summary>
        private void getSql_getFillCondn_(ref string sSql, ref List<string> mslOuterSelList)
        {
            if (!this.FillManner.HasMatchOp)
            {
                return;
            }
            if (!this.FillManner.FillIfNotMatch)
            {
                return;
            }
            if (this.DbType != DBMSTypes.SqlServer2000)
            {
                return;
            }
            string s3 = "";
            foreach (ESRuleQry_FillItem oFill in this.FillManner)
            {
                if (oFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    if (!string.IsNullOrEmpty(s3))
                    {
                        s3 += " and ";
                    }
                    s3 += string.Format("a.F{0}=b.F{1}", oFill.RtfIdDest.ToString(), oFill.RtfIdDest.ToString());
                }
            }
            sSql = string.Format("select a.*,isnull(b.rn,0) as rn from ({0}) a left outer join {1} b on {2}", sSql, this.getTabAlias_(enum_fromTableType.tbTempTable, this.RttIdDest, ""), s3);
            // Outer select entries are prefixed with "a." so that they refer to the wrapped
            // select's columns.
            for (int i = 0; i < mslOuterSelList.Count; i++)
            {
                mslOuterSelList[i] = "a." + mslOuterSelList[i];
            }
        }


        /// <summary>
        /// With fill items, each item's strVName becomes alias.Expr and is selected under its
        /// destination field name. Without fill items, every output parameter that has a
        /// destination field is selected as alias.name, with "@" trimmed. Two items with the same
        /// destination id make Dictionary.Add throw.
        /// </summary>
        private void getSql_getRecordSet(ref Dictionary<string, string> mslSelList, ref List<string> mslOuterSelList, ref Dictionary<string, string> mslMyTable)
        {
            string s3 = "";
            if (this.FillManner.Count > 0)
            {
                foreach (ESRuleQry_FillItem oFillItem in this.FillManner)
                {
                    oFillItem.strVName = this.SqlObjectInfo.SqlAliasName + "." + oFillItem.Expr;
                    s3 = this.getSql_setDestFld_(oFillItem);

                    // A match item is left out of the select only on a cross-style destination
                    // with no fill columns. There its join columns come from rn and cn instead,
                    // which getSql_getFillCondn_ adds.
                    if (this.DestTabStyle != CESEnum_TabStyle.cross || FillManner.getFillColumnCount() != 0 || oFillItem.Op != Enum_RuleFillOp.esFillOpMatchWith)
                    {
                        mslSelList.Add(s3, oFillItem.strVName);
                    }
                }
            }
            else
            {
                foreach (ESRuleProcedure_Param oParamItem in this.ParamSet)
                {
                    if (oParamItem.IsOutput && oParamItem.FillItem.RtfIdDest != 0)
                    {
                        // AValueSql_ is overwritten here with the column reference, replacing any
                        // expression SQL set while building the parameter query.
                        oParamItem.AValueSql_ = this.SqlObjectInfo.SqlAliasName + "." + oParamItem.Name.TrimStart('@');
                        s3 = this.getSql_setDestFld_(oParamItem.FillItem);
                        mslSelList.Add(s3, oParamItem.AValueSql_);
                    }
                }
            }
        }
        private string getSql_setDestFld_(ESRuleQry_FillItem oFill)
        {
            string s2 = "";
            // Example: destination id 7 gives "[F7]" on SqlServer2000 and "F7" elsewhere.
            s2 = "F" + oFill.RtfIdDest.ToString();
            if (this.DbType == DBMSTypes.SqlServer2000 && s2.Substring(0, 1) != "[")
            {
                s2 = "[" + s2 + "]";
            }
            return s2;
        }

        /// <summary>
        /// Runs only with match items and without FillIfNotMatch; the caller also limits it to
        /// SqlServer2000. It selects the destination temp table's rn, and cn for a cross table with
        /// no fill columns. It adds that table to the from list once and compares each match item's
        /// routine column with the same destination field. Example with match field 3 and Expr "c":
        /// the condition is "&lt;alias&gt;.c=&lt;dest&gt;.F3".
        /// </summary>
        private void getSql_getFillCondn_(ref Dictionary<string, string> mslSelList, ref Dictionary<string, string> mslMyTable,
            ref List<string> mslWhereList, ref List<string> mslHavingList, ref List<string> mslGroupList)
        {
            if (!this.FillManner.HasMatchOp || this.FillManner.FillIfNotMatch)
            {
                return;
            }
            string s3 = this.getTabAlias_(enum_fromTableType.tbTempTable, this.RttIdDest, "");
            bool bCrossExisted = (this.DestTabStyle == CESEnum_TabStyle.cross) && (this.FillManner.getFillColumnCount() == 0);
            string s4 = s3 + ".rn";
            mslSelList.Add("rn", s4);
            // rn and cn are grouped only when aggregates or having conditions exist, so they stay
            // valid in the select list. The having list is checked before the match conditions
            // below are added to it.
            if (this.FillManner.HasAggFunc || mslHavingList.Count > 0)
            {
                mslGroupList.Add(s4);
            }
            string s5 = "";
            if (bCrossExisted)
            {
                s5 = s3 + ".cn";
                mslSelList.Add("cn", s5);
                if (this.FillManner.HasAggFunc || mslHavingList.Count > 0)
                {
                    mslGroupList.Add(s5);
                }
            }
            if (!mslMyTable.ContainsKey(s3))
            {
                mslMyTable.Add(s3, s3);
            }
            string s6 = "";
            string s7 = "";
            foreach (ESRuleQry_FillItem oFill in this.FillManner)
            {
                if (oFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                {
                    s6 = s3 + ".F" + oFill.RtfIdDest.ToString();
                    // With UseIsNull, the destination side of the comparison goes through
                    // _AddIsNull for the item's base type; the routine side is left as is.
                    if (this.UseIsNull)
                    {
                        this._AddIsNull(oFill.BaseType, ref s6);
                    }
                    s7 = oFill.strVName + "=" + s6;
                    // Items flagged blnUseMaxTrueAsCalcRn compare in having and group by the
                    // destination column; the rest compare in where. A condition or group column
                    // that is already present is not added again.
                    if (oFill.blnUseMaxTrueAsCalcRn)
                    {
                        if (!mslHavingList.Contains(s7))
                        {
                            mslHavingList.Add(s7);
                        }
                        if (!mslGroupList.Contains(s6))
                        {
                            mslGroupList.Add(s6);
                        }
                    }
                    else
                    {
                        if (!mslWhereList.Contains(s7))
                        {
                            mslWhereList.Add(s7);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns "" when there is no start condition. Otherwise the base class builds the SQL
        /// that tests the condition over Dts. Only a local copy is passed by reference, so
        /// StartCondText itself is never changed.
        /// </summary>
        internal string GetValidateSql(CESTypeConnState st,string replaceDtName = "",
                string replaceFldNames = "")
        {
            if (string.IsNullOrEmpty(StartCondText))
            {
                return "";
            }
            string u = this.StartCondText;
            return base.getSqlOfSatisfyCond_(st, this.RtId, ref u, this.Dts, replaceDtName, replaceFldNames,true);
        }
        // The spec of the start and stop conditions as the repository saves them (a fault in ErrInfo).
        internal string GetStartCondSpec1(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
            => CondSpec_(() => GetValidateSql(st, replaceDtName, replaceFldNames));
        internal string GetStopCondSpec1(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
            => CondSpec_(() => GetStopSql(st, replaceDtName, replaceFldNames));
        /// <summary>
        /// Works like GetValidateSql but for the stop condition, and returns "" when there is none.
        /// </summary>
        internal string GetStopSql(CESTypeConnState st, 
                string replaceDtName = "", string replaceFldNames = "")
        {
            if (string.IsNullOrEmpty(this.StopCondText))
            {
                return "";
            }
            string u = this.StopCondText;
            return base.getSqlOfSatisfyCond_(st, this.RtId, ref u, this.Dts, replaceDtName, replaceFldNames,true);
        }

        /// <summary>
        /// Builds the description text from message-catalog entries and the rule's parts, each on a
        /// new line indented by cstSpace. It then stores a "desc" element holding that text plus
        /// one colored segment per part in RuleDesc. Because s2 is wrapped in angle brackets, it is
        /// never empty, so the table-list segment is always added.
        /// </summary>
        public void MakeDesc()
        {
            string s2 = this.Dts;
            s2 = "<" + s2 + ">";
            string s3 = "";
            if (!string.IsNullOrEmpty(this.JoinCond))
            {
                // The join condition is parsed to readable text and shortened by _makeDesc_autoCut
                // before display, whereas the filter text is shown as entered.
                s3 = "<" + this.GetErrMsg(35607, new string[0]) + this._makeDesc_autoCut(this.getSql_ParseJoin_(this.JoinCond)) + ">";
            }
            string s4 = "";
            if (!string.IsNullOrEmpty(this.FilterCond))
            {
                s4 = "<" + this.GetErrMsg(35608, new string[0]) + this.FilterCond + ">";
            }
            string s5 = "";
            s5 = this.GetErrMsg(35609, new string[0]) + s2 + this.GetErrMsg(35610, new string[0]);
            // The connecting phrase depends on whether a join or a filter condition follows.
            if (string.IsNullOrEmpty(s3) && string.IsNullOrEmpty(s4))
            {
                s5 = s5 + this.GetErrMsg(35612, new string[0]);
            }
            else
            {
                s5 = s5 + this.GetErrMsg(35611, new string[0]);
            }
            string s6 = cstSpace;
            string s7 = Environment.NewLine;
            if (!string.IsNullOrEmpty(s3))
            {
                s5 = s5 + s7 + s6 + s3;
            }
            if (!string.IsNullOrEmpty(s4))
            {
                s5 = s5 + s7 + s6 + s4;
            }
            if (this.ParamSet.Count > 0)
            {
                // With parameters, the routine name is filled into the heading and the parameter
                // descriptions follow. Without them, only the routine name is shown.
                s5 = s5 + s7 + ESMsg.ReplaceArgs(ESMsg.GetMsg("R87014", "按以下方式对存储过程/函数 @ 的参数赋值并执行："), new string[] { this.SqlObjectInfo.Name });
                s5 = s5 + s7 + this.ParamSet.Desc;
            }
            else
            {
                s5 = s5 + s7 + ESMsg.GetMsg("R87015", "执行存储过程/函数：") + this.SqlObjectInfo.Name;
            }
            string s8 = "";
            string s9 = "";
            // The fill section appears only when there are fill items and a destination name; both
            // its segments then get the same color triple.
            if (this.FillManner.Count > 0 && !string.IsNullOrEmpty(this.DtNameDest))
            {
                s8 = "<" + this.DtNameDest + "> ";
                s9 = this.FillManner.Desc;
                s5 = s5 + s7 + this.GetErrMsg(35613, new string[0]) + s8 + ":";
                s5 = s5 + s7 + s9;
            }
            string s10 = "";
            if (!string.IsNullOrEmpty(this.StartCondText))
            {
                s10 = this.StartCondText;
                s5 = s5 + s7 + this.GetErrMsg(35636, new string[0]) + s7 + s6 + s10;
            }
            string s11 = "";
            if (!string.IsNullOrEmpty(this.StopCondText))
            {
                s11 = this.StopCondText;
                s5 = s5 + s7 + this.GetErrMsg(35634, new string[0]) + s7 + s6 + s11;
            }
            XmlElement eDesc = this.alz.CreateElement("desc");
            eDesc.SetAttribute("txt", s5);
            if (!string.IsNullOrEmpty(s2))
            {
                // Each segment is passed with its own RGB triple. The filter, start and stop texts
                // share one triple.
                this._makeDesc_newRGBNode(ref eDesc, s2, 0xff, 0, 0);
            }
            if (!string.IsNullOrEmpty(s3))
            {
                this._makeDesc_newRGBNode(ref eDesc, s3, 0xc0, 0x56, 0);
            }
            if (!string.IsNullOrEmpty(s4))
            {
                this._makeDesc_newRGBNode(ref eDesc, s4, 0, 0x80, 0);
            }
            if (!string.IsNullOrEmpty(s8))
            {
                this._makeDesc_newRGBNode(ref eDesc, s8, 0, 0, 0xff);
            }
            if (!string.IsNullOrEmpty(s9))
            {
                this._makeDesc_newRGBNode(ref eDesc, s9, 0, 0, 0xff);
            }
            if (!string.IsNullOrEmpty(s10))
            {
                this._makeDesc_newRGBNode(ref eDesc, s10, 0, 0x80, 0);
            }
            if (!string.IsNullOrEmpty(s11))
            {
                this._makeDesc_newRGBNode(ref eDesc, s11, 0, 0x80, 0);
            }
            this.RuleDesc = eDesc.OuterXml;
        }
        /// <summary>
        /// Resets every list output and fillOp, but only ever sets showPic and showLink to true, so
        /// the caller must start them at false. Each fill item's "F&lt;id&gt;" goes to matchFlds
        /// for match items. Other items go to fillFlds, and also to lockFlds when locked and to
        /// setFormulaFlds for formulas. Example: match on 3 plus a locked SetVal on 7 put F3 in
        /// matchFlds and F7 in both fillFlds and lockFlds.
        /// </summary>
        public void GetInfo(ref string fillFlds, ref Enum_RuleFillOp fillOp, ref string setFormulaFlds, ref string lockFlds,
            ref bool showPic, ref bool showLink, ref string picFlds, ref string matchFlds)
        {
            fillFlds = "";
            lockFlds = "";
            setFormulaFlds = "";
            fillOp = this.FillOp;
            picFlds = "";
            matchFlds = "";
            ESRuleQry_FillItem oFill = null;
            string s2 = "";
            if (this.FillManner.Count > 0)
            {
                for (int i = 0; i < this.FillManner.Count; i++)
                {
                    oFill = this.FillManner[i];
                    s2 = "F" + oFill.RtfIdDest.ToString();
                    if (oFill.Op == Enum_RuleFillOp.esFillOpMatchWith)
                    {
                        ExpressEyes.Pubfunc.f_appItemToList(s2, ref matchFlds, ",", false);
                    }
                    else
                    {
                        ExpressEyes.Pubfunc.f_appItemToList(s2, ref fillFlds, ",", false);
                        if (oFill.Locked)
                        {
                            ExpressEyes.Pubfunc.f_appItemToList(s2, ref lockFlds, ",", false);
                        }
                        if (oFill.Op == Enum_RuleFillOp.esFillOpSetFormula)
                        {
                            ExpressEyes.Pubfunc.f_appItemToList(s2, ref setFormulaFlds, ",", false);
                        }
                        switch (oFill.BaseType)
                        {
                            case CESEnum_BaseType.esBaseTypePic:
                                showPic = true;
                                ExpressEyes.Pubfunc.f_appItemToList(s2, ref picFlds, ",", false);
                                break;
                            case CESEnum_BaseType.esBaseTypeLink:
                                showLink = true;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            else
            {
                // Without fill items, every parameter whose FillItem has a destination field adds
                // it to fillFlds, whether or not the parameter is marked as output.
                for (int i = 0; i < this.ParamSet.Count; i++)
                {
                    oFill = ParamSet[i].FillItem;
                    if (oFill.RtfIdDest != 0)
                    {
                        s2 = "F" + oFill.RtfIdDest.ToString();
                        ExpressEyes.Pubfunc.f_appItemToList(s2, ref fillFlds, ",", false);
                    }
                }
            }
        }
        /// <summary>
        /// Bool settings are written as "1"/"0" and enums as their integer values. The fill and
        /// parameter children are added only when non-empty. DestTabStyle and RttIdDest are not
        /// written because _PreCompile derives them again from DtNameDest.
        /// </summary>
        internal XmlElement SaveSpec(XmlDocument oXmlDoc)
        {
            XmlElement eFactSpec = oXmlDoc.CreateElement("Rule");
            eFactSpec.SetAttribute("RuleName", this.RuleName);
            eFactSpec.SetAttribute("RuleType", ((int)this.RuleType).ToString());
            eFactSpec.SetAttribute("FilterCond", this.FilterCond);
            eFactSpec.SetAttribute("Op", this.Op);
            eFactSpec.SetAttribute("AppOrder", this.AppOrder.ToString());
            eFactSpec.SetAttribute("JoinCond", this.JoinCond);
            eFactSpec.SetAttribute("DTs", this.Dts);
            eFactSpec.SetAttribute("AppHide", this.AppHide ? "1" : "0");
            eFactSpec.SetAttribute("AppMenu", this.AppMenu ? "1" : "0");
            eFactSpec.SetAttribute("AppVBA", this.AppVBA ? "1" : "0");
            eFactSpec.SetAttribute("UseIsNull", this.UseIsNull ? "1" : "0");
            eFactSpec.SetAttribute("hInterval", this.HInterval.ToString());
            eFactSpec.SetAttribute("IntervalUnit", ((int)this.IntervalUnit).ToString());
            eFactSpec.SetAttribute("StartCondText", this.StartCondText);
            eFactSpec.SetAttribute("StopCondText", this.StopCondText);
            eFactSpec.SetAttribute("StopCondJudgeAt", ((int)this.StopCondJudgeAt).ToString());
            eFactSpec.SetAttribute("RuleRemark", this.RuleRemark);
            eFactSpec.SetAttribute("ProcedureName", this.SqlObjectInfo.Name);
            eFactSpec.SetAttribute("SqlObjectType", ((int)this.SqlObjectInfo.Type).ToString());
            eFactSpec.SetAttribute("RecordsetCols", this.SqlObjectInfo.RecordsetCols);
            eFactSpec.SetAttribute("DtNameDest", this.DtNameDest);
            if (this.FillManner.Count > 0)
            {
                eFactSpec.AppendChild(this.FillManner.SaveSpec(oXmlDoc));
            }
            if(this.ParamSet.Count>0)
            {
                eFactSpec.AppendChild(this.ParamSet.SaveSpec(oXmlDoc));
            }
            return eFactSpec;
        }

        internal string GetParams(IESRecordset rsRule) => CreateParmSetSql(rsRule);
        internal string CreateParmSetSql(IESRecordset rsRule)
        {
            if (!(rsRule.eof))
            {
                if (ParamSet.Count > 0)
                {
                    bool qbMakeSetSql = this.FillManner.Count == 0 && this.ParamSet.AnyParamHasVar();
                    string sParamsAndValues = "";
                    object oval;
                    int iIdx;
                    foreach (ESRuleProcedure_Param roParam in this.ParamSet)
                    {
                        // A parameter missing from the row becomes the SQL keyword default for
                        // functions. For procedures it becomes the parameter set's stored default
                        // value.
                        iIdx = rsRule.TryGetFieldIndex(roParam.Name);
                        if (iIdx < 0)
                        {
                            oval = this.SqlObjectInfo.Type != Enum_SqlObjectType.P ? "default" : this.ParamSet._getDefValOf_(roParam.Name);
                        }
                        else if (rsRule.get_fieldType(iIdx) == ESDataTypes.ftBigString ||
                            rsRule.get_fieldType(iIdx) == ESDataTypes.ftString)
                        {
                            oval = rsRule.get_fieldsText(iIdx);
                            // Strings become N-prefixed literals with embedded quotes doubled.
                            // Example: O'Brien gives N'O''Brien'.
                            oval = "N'" + Convert.ToString(oval).Replace("'", "''") + "'";
                        }
                        else if (rsRule.get_fieldType(iIdx) == ESDataTypes.ftDateTime)
                        {
                            oval = rsRule.get_fieldsDate(iIdx);
                            // A null or default DateTime becomes N''. Any other date uses
                            // DateTime.ToString(), which follows the current culture, inside
                            // N'...'.
                            if (oval == null)
                            {
                                oval = (DateTime)(new DateTime());
                            }
                            if ((DateTime)oval == (DateTime)(new DateTime()))
                            {
                                oval = "";
                            }
                            else
                            {
                                oval = oval.ToString();
                            }
                            oval = "N'" + oval + "'";
                        }
                        else if (rsRule.get_fieldType(iIdx) == ESDataTypes.ftInteger)
                        {
                            oval = rsRule.get_fieldsInt(iIdx);
                        }
                        else if (rsRule.get_fieldType(iIdx) == ESDataTypes.ftReal)
                        {
                            oval = rsRule.get_fieldsDouble(iIdx);
                        }
                        else
                        {
                            // An unhandled field type becomes an empty value for procedures and
                            // the default keyword for functions.
                            oval = this.SqlObjectInfo.Type == Enum_SqlObjectType.P ? "" : "default";
                        }
                        if (this.SqlObjectInfo.Type == Enum_SqlObjectType.P)
                        {
                            if (qbMakeSetSql)
                            {
                                // Example in set mode: @a with the value 5 gives "set @a=5;".
                                oval = string.Format("set {0}={1};", roParam.Name, oval.ToString());
                            }
                        }
                        ExpressEyes.Pubfunc.f_appItemToList(oval.ToString(), ref sParamsAndValues, (
                            (this.SqlObjectInfo.Type == Enum_SqlObjectType.P && qbMakeSetSql == true) ? "" : ","), true);


                    }
                    return sParamsAndValues;
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        }
    } // class
} // namespace
