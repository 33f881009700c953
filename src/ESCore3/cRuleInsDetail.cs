/*
 * Generates the SQL for an insert-detail rule and packages it as an XML list of specs; the SQL
 * copies rows computed from fill expressions into a destination table of a record type. GetSpec_
 * first runs _PreCompile, which initialises the rule and stores the connection that
 * _getSql_CaseSysVars later uses. It then calls _getSql_MakeValuesForSelect twice, first without
 * user values and then possibly with them. That method collects columns, tables, where, having and
 * group pieces from helper methods into shared dictionaries and lists, and assembles
 * select-into-temp, insert and drop statements from them. MakeDesc and ToXml render the same rule
 * as readable text and as XML.
 */
using System;
using System.Collections.Generic;


using System.Data.SqlClient;
using System.Xml;
using System.Data;
using ESBasic;
using ClESRule;


namespace ESCore3
{
    /// <summary>
    /// Rule that inserts detail rows into a destination table, with the fill definitions in
    /// SetManner deciding which columns get which values.
    /// </summary>
    public class cRuleInsDetail : cRuleBase
    {
        #region 属性
        public cURule_SetManner SetManner
        {
            get
            {
                return this.m_oSetManner;
            }
        }
        #endregion

        #region 字段
        /// <summary>
        /// Fill definitions: each one maps an expression to a destination field id and name, with a
        /// sort order and a unique flag.
        /// </summary>
        private cURule_SetManner m_oSetManner = new cURule_SetManner();
        /// <summary>
        /// Destination record type name; in this class it is only used in the description text and
        /// in ToXml.
        /// </summary>
        public string RtNameDest = "";
        public string Matcher = ""; //所属案例的筛选条件。这里没有&RuleInsDetails.MatcherField&这种参数功能
        /// <summary>
        /// Connection state stored by _PreCompile; _getSql_CaseSysVars connects its table
        /// repository with it, so it must be set before any SQL is generated.
        /// </summary>
        private CESTypeConnState FdbConn = default(CESTypeConnState);
        #endregion

        #region 构造函数
        public cRuleInsDetail()
        {
            this.RuleType = Enum_RuleType.eRuleInsDetail;
        }
        #endregion

        /// <summary>
        /// Destination table looked up by DtIdDest, or null when DBTables is empty.
        /// </summary>
        private ESDBTable mdbTable()
        {
            if (this.DBTables.Count == 0)
            {
                return null;
            }

            return this.DBTables.ItemById(this.DtIdDest);
        }

        /// <summary>
        /// Whether the destination's data table exists, so that the rows may carry the record's
        /// values: not for the template rtId a copy is made for (other than RtIdDest), whose tables
        /// are not created yet.
        /// </summary>
        private bool RtTabsCreated(string rtId)
        {
            // A blank rtId counts as the destination itself; any other rtId yields false without
            // looking at the table.
            if (!string.IsNullOrEmpty(rtId) && rtId != this.RtIdDest)
            {
                return false;
            }
            ESDBTable t = this.mdbTable();
            return t != null && t.Created;
        }

        /// <summary>
        /// Applies table and field renames to every stored name and expression, then rebuilds the
        /// description; with both rename strings empty nothing changes.
        /// </summary>
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }
            base._ReplaceNameInContent(replaceDtName, replaceFldNames);
            this.SetManner._ReplaceNameInSets(replaceDtName, replaceFldNames);
            cRuleBase.ChangDtNameWithNewOne_(ref this.DtNameDest, replaceDtName, false);
            this.Matcher = RulePubFunc.ReplaceNameInExpr(this.Matcher, replaceDtName, replaceFldNames);

            ESDBField dbFld = null;

            // Refreshes each fill's FldName from the table field that has its FldIdDest; if
            // several tables hold that id, the last one in DBTables wins.
            foreach (CESType_URuleFill sm in this.SetManner)
            {
                foreach (ESDBTable dbTable in this.DBTables)
                {
                    if (dbTable.Fields.ContainsId(sm.FldIdDest))
                    {
                        dbFld = dbTable.Fields.ItemById(sm.FldIdDest);
                        sm.FldName = dbFld.Name;
                    }
                }
            }

            this.MakeDesc();
        }

        /// <summary>
        /// Must run before any SQL is built: Init prepares the rule for RtIdDest, and FdbConn is
        /// what _getSql_CaseSysVars later connects with.
        /// </summary>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            this.Init(st, "", this.RtIdDest, replaceDtName, replaceFldNames);
            this.FdbConn = st;

            if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
            {
                this._ReplaceNameInContent(replaceDtName, replaceFldNames);
            }
        }

        //as RuleSpec
        internal string GetSpec_(CESTypeConnState  st, string replaceDtName = "", string replaceFldNames = "")
        {
            // Returns the specs XML as text, or an empty string after any exception, whose message
            // is stored through SetErr.
            string strRes = "";

            try
            {
                _PreCompile(st, replaceDtName, replaceFldNames);

                System.Xml.XmlElement xmlNodeSpecs = m_oXml.CreateElement("specs");
                string sql = "";
                string sqlForSelect = "";
                string sqlResave = "";
                XmlElement spec = null;

                //step 1:  建临时表
                spec = m_oXml.CreateElement("spec");
                // The first spec (usedb 0) is built with user values excluded, and an RcId string
                // parameter is appended to the params node that getSpec_ filled.
                xmlNodeSpecs.AppendChild(spec);
                spec.SetAttribute("usedb", "0");
                this._getSql_MakeValuesForSelect(ref sql, ref sqlForSelect, ref sqlResave, false);
                if (!string.IsNullOrEmpty(sql))
                {
                    spec.SetAttribute("sql", sql);
                }
                if (!string.IsNullOrEmpty(sqlForSelect))
                {
                    spec.SetAttribute("sqlForSelect", sqlForSelect);
                }
                if (!string.IsNullOrEmpty(sqlResave))
                {
                    spec.SetAttribute("sqlResave", sqlResave);
                }
                this.getSpec_(ref spec, false);
                XmlElement pars = (XmlElement)spec.SelectSingleNode("params");
                this._getSpec_newParam(ref pars, Enum_ParamType.esParamRcId, Enum_ExpDataType.esDTypeString, cst_SysVar_RcId);


                //step 2: insert into select，保存案例
                string theRtId = "";
                if (!string.IsNullOrEmpty(replaceDtName))
                {
                    // replaceDtName is read as colon-separated with the record type id second;
                    // without a colon aryS[1] throws and the catch returns an empty result.
                    string[] aryS = replaceDtName.Split(':');
                    theRtId = aryS[1];
                }
                bool tabsCreated = this.RtTabsCreated(theRtId); //控制生成数据表的字段，对于新创建的RT，是不应该有任何用户字段的
                spec = m_oXml.CreateElement("spec");
                xmlNodeSpecs.AppendChild(spec);
                // The second spec (usedb 1) repeats generation, using user values only when
                // RtTabsCreated is true; sql, sqlForSelect and sqlResave are reassigned, while the
                // first spec keeps the strings already stored as its attributes.
                spec.SetAttribute("usedb", "1");
                this._getSql_MakeValuesForSelect(ref sql, ref sqlForSelect, ref sqlResave, tabsCreated);
                if (!string.IsNullOrEmpty(sql))
                {
                    spec.SetAttribute("sql", sql);
                }
                if (!string.IsNullOrEmpty(sqlForSelect))
                {
                    spec.SetAttribute("sqlForSelect", sqlForSelect);
                }
                if (!string.IsNullOrEmpty(sqlResave))
                {
                    spec.SetAttribute("sqlResave", sqlResave);
                }
                this.getSpec_(ref spec, tabsCreated);

                // Unless NotTriggerWi is set, two statements go on the specs root: sqlForLock
                // flags the _Rep rows of records whose destination rows still have the changed
                // flag 1 (every inserted row gets 1), and sqlClearChg resets those flags to 0.
                if (!this.NotTriggerWi)
                {
                    string theTabName = mdbTable().RefName(true);
                    //锁定读记录
                    sql = "update _Rep set commitByDataWriter=1 from {0} _Rep,{1} t where t.{2}=1 and _Rep.RtId={3} and t.{4}=_Rep.RcId";
                    sql = string.Format(sql,
                                            cRuleBase.cst_SysTab_Repcases,
                                            theTabName,
                                            _sysFldName(CESEnum_SysFld.sysChanged),
                                            cst_SysVar_RtId,
                                            _sysFldName(CESEnum_SysFld.sysRcId));
                    xmlNodeSpecs.SetAttribute("sqlForLock", sql);
                    //清空数据写方指示
                    sql = string.Format("update {0} set {1}=0 where {1}=1",
                                                    theTabName,
                                                    _sysFldName(CESEnum_SysFld.sysChanged));
                    xmlNodeSpecs.SetAttribute("sqlClearChg", sql);
                }

                strRes = xmlNodeSpecs.OuterXml;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in cRuleInsDetail.GetSpec_: " + ex.Message, CESEnum_ErrType.Customed);
                strRes = "";
            }
            return strRes;
        }

        /// <summary>
        /// Fills sql with three statements: select the computed columns into a temp table, insert
        /// them into the destination (skipping rows that match on unique fields), and drop the temp
        /// table. sqlForSelect and sqlResave, when produced, start with the same select-into and
        /// then read back from the temp table. The helpers below share expression state cleared at
        /// the start and the FROM list that later helpers check, so their order matters.
        /// </summary>
        private void _getSql_MakeValuesForSelect(ref string sql, ref string sqlForSelect, ref string sqlResave, bool includeUserValues = false)
        {
            Dictionary<string, string> hashFlds = new Dictionary<string, string>();
            Dictionary<string, string> hashTabs = new Dictionary<string, string>();

            List<string> arrWhere = new List<string>();
            List<string> arrHaving = new List<string>();
            List<string> arrGroup = new List<string>();
            string strOrder = "";
            #region 先解析有哪些对象
            this.ClearAllExpr_();
            // Tells the expression parser whether user values may be used: 1 for yes, 0 for no.
            this.m_oExp.FormDataIn = includeUserValues ? 1 : 0;
            //1) 处理赋值列
            _getSql_ValuesForSetManner(ref hashFlds, ref strOrder);
            //2) where子句
            _getSql_FilterCondAndMatcher(ref arrWhere, ref arrHaving);
            //3) 系统变量
            this.getSql_procSysVar_case(ref hashTabs, ref arrWhere, null);

            //4.1) 取得from
            this.getSql_getFrom(ref hashTabs, true, null);
            //4.2) join RcId
            this.getSql_getJoinRcId(ref arrWhere, hashTabs);
            //5) group by
            bool groupCountStar = false; //有Group By但只有COUNT(*)赋值函数时，SQLServer下要求insert表中的用户值列可以为null。这里解决这个问题
            this.getSql_getGroupBy(ref groupCountStar, ref arrGroup, null, includeUserValues, "");
            //6) 处理充斥数据库的，可能的VBfunc
            if (includeUserValues)
            {
                // Only when user values are included does getSql_formVarInDB add its tables and
                // conditions.
                this.getSql_formVarInDB(ref hashTabs, ref arrWhere, null);
            }
            //7) 案例数据表及系统字段
            this._getSql_CaseSysVars(ref hashFlds, ref hashTabs, ref arrWhere, ref arrGroup, groupCountStar);
            #endregion
            #region 证明可以获得最终sql
            string sqlv = "";
            // The '#' prefix makes this a SQL Server local temporary table; RuleId plus a random
            // part from Pubfunc.RandomNumber(4) forms the rest of the name.
            string tmpDt = "#t_" + this.RuleId + "_" + Pubfunc.RandomNumber(4);

            //step 1: 主体
            sql = "select ";

            // DISTINCT is left out when groupCountStar is set.
            if (!groupCountStar && this.DistinctFromSelf)
            {
                sql += "distinct ";
            }

            // Column list from hashFlds, joined with commas and using ' as ' between the parts of
            // each entry.
            sql += Set2String_(hashFlds, ",", true, " as ", false);
            sql += " into " + tmpDt;
            if (hashTabs.Count > 0)
            {
                sql += " from " + Set2String_(hashTabs, ",", true, " as ", false);
            }

            if (arrWhere.Count > 0)
            {
                sql += " where " + Set2String_(arrWhere, " and ");
            }

            if (arrGroup.Count > 0)
            {
                sql += " group by " + Set2String_(arrGroup, ",");
            }
            if (arrHaving.Count > 0)
            {
                sql += " having " + Set2String_(arrHaving, " and ");
            }
            if (!string.IsNullOrEmpty(strOrder))
            {
                sql += " order by " + strOrder;
            }
            sql += "; ";

            //step 2: sqlForSelect
            string valueFoFill = "";
            ESDBTable mTable = this.mdbTable();
            ESDBField mFld = null;
            // Only picture and link fields enter the read-back: each adds an empty string aliased
            // F plus the field id, then the field's own column from the temp table.
            foreach (CESType_URuleFill sm in this.SetManner)
            {
                mFld = mTable.Fields.ItemById(sm.FldIdDest);
                if (mFld.BaseType == CESEnum_BaseType.esBaseTypePic || mFld.BaseType == CESEnum_BaseType.esBaseTypeLink)
                {
                    Pubfunc.f_appItemToList(string.Format("'' as F{0}", mFld.Id), ref valueFoFill, ",", false);
                    Pubfunc.f_appItemToList(string.Format("_a.{0}", _AddSquareBrackets(mFld.Name)), ref valueFoFill, ",", false);
                }
            }

            // Continues each record's row numbers past the highest Rn already stored for its RcId
            // in the destination: with a stored maximum of 3 and temp rows numbered 1 and 2, the
            // rows get 4 and 5; a record with no rows starts after 0.
            string theRN = string.Format("isnull((select max({0}) from {1} as _b where _b.{2}=_a.{2}),0)+_a.{0}",
                                         _sysFldName(CESEnum_SysFld.sysRn),
                                         mTable.RefName(true),
                                         _sysFldName(CESEnum_SysFld.sysRcId));

            // sqlForSelect is produced only when at least one picture or link field is filled; it
            // also returns RtId, RcId, the continued Rn and Cn as 0.
            if (!string.IsNullOrEmpty(valueFoFill))
            {
                valueFoFill += string.Format(",_a.{0},_a.{1},{2} as {3},0 as {4}",
                                          _sysFldName(CESEnum_SysFld.sysRtId),
                                          _sysFldName(CESEnum_SysFld.sysRcId),
                                          theRN,
                                          _sysFldName(CESEnum_SysFld.sysRn),
                                          _sysFldName(CESEnum_SysFld.sysCn));
                sqlv = sql;
                sqlv += "select " + valueFoFill + " from " + tmpDt + " as _a";
                sqlForSelect = sqlv;
            }
            //step 3: sqlResave
            if (this.ReSave)
            {
                sqlResave = sql;
                sqlResave += "select distinct " + string.Format("_a.{0}", _sysFldName(CESEnum_SysFld.sysRcId)) + " ";
                sqlResave += "from " + tmpDt + " as _a";
            }
            #endregion
            #region 用SQLExpress脚本将数据写入数据库
            //sql表达式建好了
            string strHashKey = this.HashKey2String(hashFlds, ",");

            //step 4: 写入数据库表
            string insertFmt = "insert into {0} ({1}) select {2} from {3} as _a";
            // Inserts into the same columns the temp table has; in the select list the Rn column
            // is replaced by the continued number, which needs Rn to appear enclosed by commas in
            // strHashKey.
            sql += string.Format(insertFmt,
                                     this.mdbTable().RefName(true),  //要求将数据写到哪里
                                     strHashKey,         //写入哪些列
                                     strHashKey.Replace("," + _sysFldName(CESEnum_SysFld.sysRn) + ",", "," + theRN + ","),
                                     tmpDt);       //从哪里选择数据
            //Not Exists过滤
            string condForExists = "";
            bool hasIsUnique = false;
            string left;
            string right;
            // Unique fields are looked up by name here, unlike the ItemById lookup above. An
            // existing destination row with the same RcId that matches on every IsUnique field
            // suppresses the insert; with UseIsNull both sides are wrapped by _AddIsNull for the
            // field's base type.
            foreach (CESType_URuleFill sm in this.SetManner)
            {
                mFld = mTable.Fields.Item(sm.FldName);
                if (sm.IsUnique) //指定了唯一标志
                {
                    hasIsUnique = true;
                    if (!string.IsNullOrEmpty(condForExists))
                    {
                        condForExists += " and ";
                    }
                    if (this.UseIsNull)
                    {
                        left = string.Format("_a.{0}", mFld.RealName);
                        right = string.Format("_c.{0}", mFld.RealName);
                        _AddIsNull(mFld.BaseType, ref left);
                        _AddIsNull(mFld.BaseType, ref right);
                        condForExists += string.Format("{0}={1}", left, right);
                    }
                    else
                    {
                        condForExists += string.Format("_a.{0}=_c.{0}", mFld.RealName);
                    }
                }
            }

            if (hasIsUnique) //有唯一标志的，加上
            {
                sql += string.Format(" where not exists(select * from {0} as _c where _a.{1}=_c.{1} and {2})",
                                         this.mdbTable().RefName(true),
                                         _sysFldName(CESEnum_SysFld.sysRcId),
                                         condForExists);
            }

            //step 5: 删除临时表
            sql += "; drop table " + tmpDt;
            #endregion
        }

        //1) 处理赋值列
        private void _getSql_ValuesForSetManner(ref Dictionary<string, string> hashFlds, ref string strOrder)
        {
            XmlElement xmlNodeFld = null;
            string expr = "";
            bool rootExpected = false;
            XmlElement xmlNodeExpr = null;
            // For each fill, parses its expression to SQL, records an XML fld node holding the
            // original and final expression under "select", and maps the bracketed field name to
            // that SQL; a repeated field name makes Dictionary.Add throw.
            foreach (CESType_URuleFill sm in this.SetManner)
            {
                this._ParseExpression(ref m_oAllExpr, sm.Expr, sm.BaseType, ref expr, ref rootExpected, ref xmlNodeExpr, "");
                xmlNodeFld = m_oXml.CreateElement("fld");
                xmlNodeFld.SetAttribute("baseType", ((int)sm.BaseType).ToString());
                xmlNodeFld.SetAttribute("expr", sm.Expr);
                xmlNodeFld.SetAttribute("fldIdDest", sm.FldIdDest.ToString());
                xmlNodeFld.SetAttribute("fldName", sm.FldName);
                xmlNodeFld.SetAttribute("ord", ((int)sm.Ord).ToString());
                xmlNodeFld.SetAttribute("finalSql", expr);
                xmlNodeFld.AppendChild(xmlNodeExpr);
                this.AppendExprNode(xmlNodeFld, "select");
                hashFlds.Add(this._AddSquareBrackets(sm.FldName), expr);


                // Sorted fills add their expression to ORDER BY in fill order, with desc only for
                // eOrderByDesc.
                if (sm.Ord != CESEnum_OrdType.eNoOrder) //这与fillRt实际是不一样的
                {
                    Pubfunc.f_appItemToList(expr + (sm.Ord == CESEnum_OrdType.eOrderByDesc ? " desc" : ""), ref strOrder, ",", false);
                }
            }
        }

        //2) where子句
        private void _getSql_FilterCondAndMatcher(ref List<string> arrWhere, ref List<string> arrHaving)
        {
            // FilterCond and Matcher are combined as "(FilterCond) X (Matcher)", with X the text
            // returned by GetErrMsg(6306); either one alone is used as is. The parser splits the
            // logic expression into a where part and a having part.
            if (!string.IsNullOrEmpty(this.FilterCond) || !string.IsNullOrEmpty(this.Matcher))
            {
                string ret = this.FilterCond;
                if (!string.IsNullOrEmpty(this.Matcher))
                {
                    if (string.IsNullOrEmpty(ret))
                    {
                        ret = this.Matcher;
                    }
                    else
                    {
                        ret = "(" + ret + ") " + this.GetErrMsg(6306) + " (" + this.Matcher + ")";
                    }
                }
                if (string.IsNullOrEmpty(ret))
                {
                    return;
                }

                string strWhere = ""; string strHaving = "";
                this._ParseExpression(ref m_oAllExpr, ret, ESRuleDataType.esRuleDataTypeLogic, ref strWhere, ref strHaving, "where");
                if (!string.IsNullOrEmpty(strWhere))
                {
                    arrWhere.Add(strWhere);
                }
                if (!string.IsNullOrEmpty(strHaving))
                {
                    arrHaving.Add(strHaving);
                }
            }
        }

        //7) 案例数据表及系统字段
        //不管是sqlserver还是oracle无连接？都要检查当前案例的插入标志是否已经创建了数据表
        private void _getSql_CaseSysVars(ref Dictionary<string, string> hashFlds, ref Dictionary<string, string> hashTabs, ref List<string> arrWhere, ref List<string> arrGroup, bool groupCountStar)
        {
            //用户的没有RCN字段
            string tabName = ""; bool tabExistedInList = false; 
            string tabRef = "";

            
            // Finds where record rows come from: the record type's tables other than the
            // destination are scanned for simple-style (user) tables, preferring the DBTables name
            // for the same DtId. The scan stops at the first one already in the FROM list. A null
            // table list raises ESProgException, which GetSpec_ turns into an empty result.
            ESRtTableRepo rtTblService = new ESRtTableRepo();
            rtTblService.Connect(this.FdbConn, "", "");
            ESRtTables rtTbls = rtTblService.GetRtTablesOnRt(this.RtIdDest);
            if(rtTbls == null)
                throw new ESProgException (rtTblService.ErrDescription);
            bool notSystemTable = false;
            string userTabName = "";

            //根据案例名检查
            foreach (ESRtTable rtTbl in rtTbls)
            {
                if (rtTbl.Name == this.DtNameDest)
                    continue;
                if (rtTbl.Style == CESEnum_TabStyle.simple)
                {
                    //有用户表
                    notSystemTable = true;
                    userTabName = rtTbl.Name;
                    if (this.DBTables.ContainsId(rtTbl.DtId))
                    {
                        userTabName = this.DBTables.ItemById(rtTbl.DtId).Name;
                    }

                    tabName = _AddSquareBrackets(userTabName);
                    tabRef = rtTbl.RefName; 
                    if (hashTabs.ContainsKey(tabName))
                    {
                        tabExistedInList = true;
                        break;
                    }
                }
            }

            //没有用户表，或没有用户表的非用户表，表示这个Rt是没有使用表定义功能的。this.DtNameDest在数据库中已经一定存在了
            bool theCreate = false;
            // If no user table was found in FROM and none exists at all, the destination table
            // itself becomes the source and theCreate is set; otherwise the last user table seen
            // is used. Either one is added to FROM if absent.
            if (!tabExistedInList)
            {
                if (!notSystemTable) //就是说非用户表数量是0
                {
                    theCreate = true; //不是已经创建的数据表
                    tabName = _AddSquareBrackets(this.DtNameDest);
                    tabRef = this.mdbTable().RefName(true);
                }
                if (!hashTabs.ContainsKey(tabName))
                {
                    hashTabs.Add(tabName, tabRef);
                }
            }
            
            // The open form's rows (getSql_getFrom) are the current record's.
            bool formRows = tabExistedInList && hashTabs[tabName] != tabName;
            // Rows that are not the form's are restricted to RtIdDest, with quotes doubled in the
            // literal.
            if (!formRows)
                arrWhere.Add(string.Format("{0}.{1}='{2}'", tabName, this._sysFldName(CESEnum_SysFld.sysRtId), _SqlStr(this.RtIdDest)));

            string rcIdFld = this._sysFldName(CESEnum_SysFld.sysRcId);
            // RcId comes from the current-record variable for form rows and from the source table
            // otherwise; Rn numbers rows 1, 2, 3 through identity; Rc1 is the current record; RtId
            // is the destination type; Changed is 1, which sqlForLock looks for.
            hashFlds.Add(rcIdFld, formRows ? cst_SysVar_RcId : tabName + "." + rcIdFld);
            hashFlds.Add(this._sysFldName(CESEnum_SysFld.sysRn), "identity(int,1,1)");
            hashFlds.Add(this._sysFldName(CESEnum_SysFld.sysRc1), cst_SysVar_RcId);
            hashFlds.Add(this._sysFldName(CESEnum_SysFld.sysRtId), string.Format("'{0}'", _SqlStr(this.RtIdDest)));
            hashFlds.Add(this._sysFldName(CESEnum_SysFld.sysChanged), "1");
            // When grouping is in use and either the destination is the source or only COUNT(*)
            // fills exist, the source RcId is added to GROUP BY to match the RcId column selected
            // from that table.
            if (theCreate || groupCountStar)
            {
                if (arrGroup.Count > 0 || groupCountStar)
                {
                    arrGroup.Add(tabName + "." + rcIdFld);
                }
            }
        }

        /// <summary>
        /// Prepares a value for a quoted SQL literal by doubling single quotes, so a'b becomes
        /// a''b; null becomes an empty string.
        /// </summary>
        private static string _SqlStr(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Builds RuleDesc as an XML desc node. Its txt attribute holds the full text: trigger
        /// part, filter, matcher with the destination type and table names, and the fill list. Each
        /// child node marks a substring with a colour: destination names red, filter and matcher
        /// green, fill text blue. Message texts come from GetErrMsg by number.
        /// </summary>
        public void MakeDesc()
        {
            string sp = cstSpace;
            string s = System.Environment.NewLine;
            string desc = "";

            //0. 尝试转化平衡式触发
            desc = this._makeDesc_uruleTrigger();
            string strWhere = "";
            if (!string.IsNullOrEmpty(this.FilterCond))
            {
                strWhere = "<" + this.GetErrMsg(35808);

                strWhere += s + sp + this.FilterCond;
                strWhere += ">";
            }

            //1.1 where子句

            if (!string.IsNullOrEmpty(this.FilterCond))
            {
                desc += this.GetErrMsg(35810);
                desc += s + strWhere;
            }
            else
            {
                desc += this.GetErrMsg(35811);
            }

            //1.2 匹配
            string strMatcher = "";
            if (!string.IsNullOrEmpty(this.Matcher))
            {
                strMatcher = "<" + this.GetErrMsg(35812);

                strMatcher += s + sp + this.Matcher;
                strMatcher += ">";
                desc += s + this.GetErrMsg(35813, new string[] { this.RtNameDest, this.DtNameDest });
                desc += s + strMatcher;
            }
            else
            {
                desc += s + this.GetErrMsg(35814, new string[] { this.RtNameDest, this.DtNameDest });
            }


            //1.3 赋值子句
            string strFill = this.GetErrMsg(35815);
            strFill += s + this.SetManner.Desc;
            desc += s + strFill;

            XmlElement ret = m_oXml.CreateElement("desc");
            ret.SetAttribute("txt", desc);
            string strDtDest = "[" + this.DtNameDest + "]";
            string strRtDest = "[" + this.RtNameDest + "]";
            this._makeDesc_newRGBNode(ref ret, strDtDest, 255, 0, 0);
            this._makeDesc_newRGBNode(ref ret, strRtDest, 255, 0, 0);
            if (!string.IsNullOrEmpty(strWhere))
            {
                this._makeDesc_newRGBNode(ref ret, strWhere, 0, 128, 0);
            }
            if (!string.IsNullOrEmpty(strMatcher))
            {
                this._makeDesc_newRGBNode(ref ret, strMatcher, 0, 128, 0);
            }

            this._makeDesc_newRGBNode(ref ret, strFill, 0, 0, 255);
           

            this.RuleDesc = ret.OuterXml;
        }

        /// <summary>
        /// Serialises the rule settings as a Rule element; flags are written as 1 or 0, IsRollBack
        /// is always 0, and the fill list is appended as a child.
        /// </summary>
        internal XmlElement ToXml(XmlDocument xmlDoc)
        {
            XmlElement e = xmlDoc.CreateElement("Rule");
            e.SetAttribute("RuleName", this.RuleName);
            e.SetAttribute("RuleType", ((int)this.RuleType).ToString());
            e.SetAttribute("FilterCond", this.FilterCond);
            e.SetAttribute("Op", this.Op);
            e.SetAttribute("AppOrder", this.AppOrder.ToString());
            e.SetAttribute("DBType", ((int)this.DbType).ToString());
            e.SetAttribute("DtNameDest", this.DtNameDest);
            e.SetAttribute("RtNameDest", this.RtNameDest);
            e.SetAttribute("Matcher", this.Matcher);
            e.SetAttribute("IsRollBack", "0");
            e.SetAttribute("UseIsNull", this.UseIsNull ? "1" : "0");
            e.SetAttribute("AppHide", this.AppHide ? "1" : "0");
            e.SetAttribute("AppMenu", this.AppMenu ? "1" : "0");
            e.SetAttribute("AppVBA", this.AppVBA ? "1" : "0");
            e.SetAttribute("UpdTmpCase", this.UpdTmpCase ? "1" : "0");
            e.SetAttribute("UpdWfHisData", this.UpdWfHisData ? "1" : "0");
            e.SetAttribute("RuleRemark", this.RuleRemark);

            e.SetAttribute("DistinctFromSelf", this.DistinctFromSelf ? "1" : "0");
            e.SetAttribute("NotTriggerWi", this.NotTriggerWi ? "1" : "0");
            e.SetAttribute("ReSave", this.ReSave ? "1" : "0");

            e.AppendChild(this.SetManner.ToXml(xmlDoc));

            return e;
        }
    }
}
