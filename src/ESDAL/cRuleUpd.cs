/*
 * Compiles an update rule into XML specs that set fields of one destination table from expressions
 * that may read other tables. _GetSpecCore runs _PreCompile, which loads the destination's related
 * data structures and applies renames, then calls _getSql for the default database (usedb=0) and
 * the business database (usedb=1). Each pass parses every SetManner fill expression and the
 * filter, collects tables and joins, and turns table-using fill expressions into subqueries. It
 * then yields an update statement, a select for picture and link fields, and a re-save select. The
 * specs also carry a lock statement, a statement that clears the changed flag and, when ExecCond
 * is set, a compiled execution condition. MakeDesc and _XML describe and serialise the same rule.
 */
namespace ESDAL
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using ObraVan;
    using ClESRule;

    /// <summary>
    /// 保存的规则
    /// </summary>
    public class cRuleUpd : cRuleBase
    {
        /// <summary>
        /// 取得规则的设置方法
        /// </summary>
        public cURule_SetManner SetManner
        {
            // Always returns the instance created with the rule, so values compilation stores on
            // its items (DestSqlAtom, IsUsingTables, OneExp, DestFldName) stay on the rule.
            get { return m_oSetManner; }
        }

        /// <summary>
        /// 取得目的数据表
        /// </summary>
        private ESDBTable _GetDtDest()
        {
            // Returns null until data structures are loaded. Every caller except
            // _getSql_parseFilter dereferences the result directly, so those callers depend on
            // _PreCompile having run and the destination check in _getSql_parseFilter having
            // passed.
            if (DBTables.Count == 0)
            {
                return null;
            }
            return DBTables.ItemById(DtIdDest);
        }

        /// <summary>
        /// 内部调用
        ///   执行条件
        /// </summary>
        public string ExecCond = "";

        /// <summary>
        /// Backing field for SetManner; nothing in this class replaces it after construction.
        /// </summary>
        private cURule_SetManner m_oSetManner = new cURule_SetManner();
        /// <summary>
        /// 缺省的构造函数
        /// </summary>
        public cRuleUpd()
            : base()
        {
            // Marks the rule type, which _XML writes out as its integer value.
            RuleType = Enum_RuleType.eRuleUpd;
        }

        /// <summary>
        /// 替换当前规则在内容部分的数据结构名称或字段名称
        /// </summary>
        /// <param name="replaceDtName">需要更改的数据结构名称</param>
        /// <param name="replaceFldNames">需要更改的字段定义名称列表，格式：原字段名=替换字段名;原字段名2=替换字段名2</param>
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            // Without a replacement nothing is rewritten and the description is not rebuilt.
            if (string.IsNullOrEmpty(replaceDtName)
                && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            base._ReplaceNameInContent(replaceDtName, replaceFldNames);

            // Fill expressions, the execution condition and the destination name are each
            // rewritten so they keep matching the renamed structures.
            this.SetManner._ReplaceNameInExpress(replaceDtName, replaceFldNames);

            this.ExecCond = m_oExp.ChangeExpWithNewDtDfNames(
                    replaceDtName,
                    replaceFldNames,
                    this.ExecCond);

            this.ChangDtNameWithNewOne_(ref DtNameDest, replaceDtName, false);
            // MakeDesc runs last so the stored description shows the renamed destination, filter
            // and expressions.
            this.MakeDesc();
        }

        /// <summary>
        /// 编译规则之前进行预编译
        ///   保存规则、执行检查等时将自动调用这一方法
        /// </summary>
        /// <param name="replaceDtName">需要更改的数据结构名称</param>
        /// <param name="replaceFldNames">需要更改的字段定义名称列表，格式：原字段名=替换字段名;原字段名2=替换字段名2</param>
        /// <exception cref="System.Exception">有异常</exception>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // Opens a repository on the rule's connection state and looks up the data structures
            // related to the destination; that list, with no RtId, is what Init loads.
            ESDBTableRepo rep = new ESDBTableRepo();
            rep.Connect(st, "", "");
            String refDestRtIdList = rep.GetRelaDtNames("", this.DtNameDest);
            //建立数据结构集
            Init(st,
                refDestRtIdList,
                "",
                replaceDtName,
                replaceFldNames);

            // Content is rewritten only when a replacement was requested.
            if (!string.IsNullOrEmpty(replaceDtName)
                || !string.IsNullOrEmpty(replaceFldNames))
            {
                //修改规则内容
                _ReplaceNameInContent(
                    replaceDtName,
                    replaceFldNames);
            }
        }

        /// <summary>
        /// 生成执行条件
        /// </summary>
        /// <returns></returns>
        private String _getSql_execCond(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // Local copies are passed by ref, so whatever GetCalcResultWithCond does to them
            // leaves the rule's ExecCond and DtNameDest unchanged.
            string execCond = this.ExecCond;
            string dtNameDest = this.DtNameDest;
            return this.GetCalcResultWithCond(st,
                    this.RtId,
                    ref execCond,
                    dtNameDest,
                    replaceDtName,
                    replaceFldNames,
                    true);

        }

        /// <summary>
        /// 内部调用
        /// </summary>
        /// <returns></returns>
        internal string _GetSpecCore(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            try
            {
                // Pre-compiling first supplies the loaded tables that _GetDtDest and both _getSql
                // passes rely on.
                _PreCompile(st, replaceDtName, replaceFldNames);

                XmlElement elSpecs = null;
                elSpecs = alz.CreateElement("specs");

                String sql = "";
                String sqlForSelect = "";
                String sqlResave = "";
                XmlElement el = null;
                XmlElement allExpr = null;
                //缺省库
                el = alz.CreateElement("spec");
                elSpecs.AppendChild(el);
                el.SetAttribute("usedb", "0");
                // allExpr comes back as a clone of this pass's parsed expression tree and is
                // handed to getSpec_, so each spec describes its own pass.
                this._getSql(ref sql, ref sqlForSelect, ref sqlResave, ref allExpr, false);
                if (!string.IsNullOrEmpty(sql))
                {
                    el.SetAttribute("sql", sql);
                }
                if (!string.IsNullOrEmpty(sqlForSelect))
                {
                    el.SetAttribute("sqlForSelect", sqlForSelect);
                }
                if (!string.IsNullOrEmpty(sqlResave))
                {
                    el.SetAttribute("sqlResave", sqlResave);
                }
                //应该返回的数据要求
                this.getSpec_(ref el, false, allExpr);

                //业务库
                el = alz.CreateElement("spec");
                elSpecs.AppendChild(el);
                el.SetAttribute("usedb", "1");
                // The business-database pass repeats the steps with FormDataIn true, which joins
                // in form variables, and passes true to getSpec_.
                this._getSql(ref sql, ref sqlForSelect, ref sqlResave, ref allExpr, true);
                if (!string.IsNullOrEmpty(sql))
                {
                    el.SetAttribute("sql", sql);
                }
                if (!string.IsNullOrEmpty(sqlForSelect))
                {
                    el.SetAttribute("sqlForSelect", sqlForSelect);
                }
                if (!string.IsNullOrEmpty(sqlResave))
                {
                    el.SetAttribute("sqlResave", sqlResave);
                }
                //应该返回的数据要求
                this.getSpec_(ref el, true, allExpr);

                // 生成用于锁定的sql例子
                // update _Rep set lockDeleteInServer=2 from _Rep,dt_1 where dt_1.tRow.ph=1 and _Rep.RtId=22 and dt_1.tRcId=_Rep.RcId
                string destRefName = this._GetDtDest().RefName(true);//这个名称可以是[xxx] as xxx

                // Lock statement: for each case row whose destination row carries the changed flag
                // 1, four InServer flags on the case table are set to 2, plus commitByDataWriter=1
                // unless NotTriggerWi is set. The update statement sets that flag (for
                // destinations outside a linked server), and that is how this statement finds the
                // affected cases.
                string strLock = "update _Rep set lockInServer=2,setNStateInServer=2,lockDeleteInServer=2,HidInServer=2";
                if (!this.NotTriggerWi)
                {
                    strLock += ",commitByDataWriter=1";
                }

                strLock += " from {0} _Rep,{1} t where t.{2}=1 and _Rep.RtId={3} and t.{4}=_Rep.RcId";
                // Placeholders: {0} case table, {1} destination reference name, {2} changed-flag
                // column, {3} RtId system variable, {4} RcId column.
                strLock = string.Format(
                    strLock,
                    cst_SysTab_Repcases,
                    destRefName,
                    this._sysFldName(CESEnum_SysFld.sysChanged),
                    cst_SysVar_RtId,
                    this._sysFldName(CESEnum_SysFld.sysRcId));
                elSpecs.SetAttribute("sqlForLock", strLock);

                //附加的SQL，用于清除changed标志
                //update [t_0002] set sysChanged=0
                                
                strLock = string.Format(
                    "update {0} set {1}=0 where {1}=1",
                    destRefName,
                    this._sysFldName(CESEnum_SysFld.sysChanged));
                // Companion statement that resets the changed flag on flagged rows to 0, so a
                // later lock statement does not pick those rows up again.
                elSpecs.SetAttribute("sqlClearChg", strLock);

                //附加的执行条件
                if (!string.IsNullOrEmpty(this.ExecCond))
                {
                    // The execution condition is compiled separately with the same rename
                    // arguments and stored as the inner XML of a cond element.
                    XmlNode cond = elSpecs.AppendChild(alz.CreateElement("cond"));
                    cond.InnerXml = this._getSql_execCond(st, replaceDtName, replaceFldNames);
                }

                return elSpecs.OuterXml;
            }
            catch (System.Exception ex)
            {
                // Any exception discards the specs; the error is recorded and "" returned, so
                // callers check for an empty result.
                this.SetErr(
                    "Error in cRuleUpd.GetSpec_: " + ex.Message,
                    CESEnum_ErrType.Customed,
                    "");
                return "";
            }
        }


        /// <summary>
        /// 内部调用
        /// </summary>
        /// <param name="sql"></param>
        private void _getSql(ref string sql, ref string sqlForSelect, ref string sqlResave, ref XmlElement allExpr, bool FormDataIn = false)
        {
            Dictionary<string, string> dcDts = new Dictionary<string, string>();//数据表
            List<string> lsConds = new List<string>();//条件

            // The parser mode follows the pass: 0 for stored data, 1 when form data is read.
            m_oExp.FormDataIn = FormDataIn ? 1 : 0;
            // Both passes share m_oAllExpr and parse the fill expressions again, so the tree is
            // cleared first.
            this.ClearAllExpr_();
            // Fill expressions are parsed before the filter. This step also checks that the
            // destination table exists and throws before later steps dereference it.
            this._getSql_parseFilter();//解析 过滤条件
            this._getSql_parseWhere(ref lsConds, "");
            // The tree is cloned after parsing and before the table steps. m_oAllExpr is pointed
            // at this clone at the end of the method, so later users see the clone, including
            // anything getSql_formVarInDB adds to it.
            allExpr = (XmlElement)this.m_oAllExpr.CloneNode(true);//保留最原始的，以后传到GetRS里去    

            // Forces the destination into the table set, keyed by its bracketed name, so the
            // update's from clause includes it.
            this._getSql_procRepdatatype(ref dcDts, true, false);
            this.getSql_procSysVar_case(ref dcDts, ref lsConds);//这里面已经将_sysVar.RcId转换为0
            this.getSql_getJoinRcId(ref lsConds, dcDts);


            //要从表单数据中读取; on an open form too for the destination (see getSql_formVarInDB); its <rcid> goes into allExpr, the spec's
            this.getSql_formVarInDB(ref dcDts, ref lsConds, allExpr);

            // Subqueries must be built before the set list below, because sqlSet reads each fill's
            // DestSqlAtom after it has been wrapped.
            this._getSql_makeSubSelect(dcDts, lsConds, FormDataIn);

            ESDBTable tdDest = this._GetDtDest();
            string cnDest = this._AddSquareBrackets(tdDest.Name);
            string sqlSet = "";
            string sqlFldDef = "";
            // Picture and link fields are left out of the update and go into a select instead.
            // Example: picture field Photo with FldIdDest 7 adds [dest].Photo as F7,<atom> as
            // Photo, reading the current and the new value. Every other field becomes a Name=atom
            // pair in the set list.
            foreach (CESType_URuleFill it in this.SetManner)
            {
                if (it.BaseType == CESEnum_BaseType.esBaseTypePic || it.BaseType == CESEnum_BaseType.esBaseTypeLink)
                {
                    if (!string.IsNullOrEmpty(sqlFldDef))
                    {
                        sqlFldDef += ",";
                    }
                    sqlFldDef += string.Format("{0}.{1} as F{2}", cnDest, it.DestFldName, it.FldIdDest);
                    sqlFldDef += string.Format(",{0} as {1}", it.DestSqlAtom, it.DestFldName);
                }
                else
                {
                    if (!string.IsNullOrEmpty(sqlSet))
                    {
                        sqlSet += ",";
                    }
                    sqlSet = sqlSet + it.DestFldName + "=" + it.DestSqlAtom;
                }
            }

            string strSqFrom = "";
            if (dcDts.Count > 0)
            {
                // The alias separator depends on DbType: " as " for the enum's default value, a
                // single space otherwise.
                strSqFrom = " from " + Set2String_(dcDts, ",", true, this.DbType == default(DBMSTypes) ? " as " : " ");
            }

            string sExpr = "";
            if (lsConds.Count > 0)
            {
                sExpr = " where " + this.Set2String_(lsConds, " and ");
            }

            // An update statement is produced only when at least one fill is neither a picture nor
            // a link field.
            if (!string.IsNullOrEmpty(sqlSet))
            {
                sql = "update " + cnDest + " set " + sqlSet;
                // The changed flag is added only for destinations outside a linked server; the
                // lock and clear statements in _GetSpecCore select on that flag.
                if (!tdDest.InLinkServer)
                {
                    sql += "," + _sysFldName(CESEnum_SysFld.sysChanged) + "=1";
                }
                sql += strSqFrom + sExpr;
            }

            if (!string.IsNullOrEmpty(sqlFldDef))
            {
                // The system RtId, RcId, Rn and Cn columns follow the field pairs for the
                // additional checks, and they share the update's from and where clauses.
                sqlFldDef += string.Format(",{0}.{1}", cnDest, _sysFldName(CESEnum_SysFld.sysRtId));//这2个是额外的检查功能
                sqlFldDef += string.Format(",{0}.{1}", cnDest, _sysFldName(CESEnum_SysFld.sysRcId));
                sqlFldDef += string.Format(",{0}.{1}", cnDest, _sysFldName(CESEnum_SysFld.sysRn));
                sqlFldDef += string.Format(",{0}.{1}", cnDest, _sysFldName(CESEnum_SysFld.sysCn));
                sqlForSelect = "select " + sqlFldDef;
                sqlForSelect += strSqFrom + sExpr;
            }

            // When ReSave is set, a select of the destination RcId over the same from and where
            // clauses lists the rows the update reaches.
            if (this.ReSave)
            {
                sqlResave = "select ";
                sqlResave += string.Format("{0}.{1}", cnDest, _sysFldName(CESEnum_SysFld.sysRcId));
                sqlResave += strSqFrom + sExpr;
            }

            m_oAllExpr = allExpr;
        }

        /// <summary>
        /// 得到数据表，按需要加上或去除目的表
        /// </summary>
        /// <param name="dcDts"></param>
        private void _getSql_procRepdatatype(ref Dictionary<string, string> dcDts, bool needDest = false, bool needSource = false)
        {
            // The table set is filled only when it is empty; with both flags false the method
            // stops after that.
            if (dcDts.Count == 0)
                this.getSql_getFrom(ref dcDts, true, null);//先得到数据表的名称

            if (!needDest && !needSource)
            {
                return;
            }

            //加上目的表
            ESDBTable tdDest = this._GetDtDest();
            string cnDest = this._AddSquareBrackets(tdDest.Name);
            string falias = tdDest.RefName(true);

            if (needDest)
            {
                // The destination is the database's table, also where the open form's rows stood for it (getSql_getFrom).
                if (dcDts.ContainsKey(cnDest) && dcDts[cnDest] != cnDest) dcDts.Remove(cnDest);
                //加上目的表
                if (!dcDts.ContainsKey(cnDest))
                {
                    // Key is the bracketed table name and the value is the reference name, e.g.
                    // key [t_0002]. Any earlier entry under that key with a different value was
                    // removed just above, so the destination is always listed under its own name.
                    dcDts.Add(cnDest, falias);
                }
            }

            // Removal runs after the addition, so passing both flags as true leaves the
            // destination out.
            if (needSource && dcDts.ContainsKey(cnDest))
            {//去除目的表
                dcDts.Remove(cnDest);
            }
        }

        /// <summary>
        /// 解析过滤条件
        ///   要包括 Cond ,插值 ，函数
        /// </summary>
        private void _getSql_parseFilter()
        {
            String tmpExpr = "";
            //全局变量
            ESDBTable td = this._GetDtDest();
            // A fill rule whose destination is not among the loaded tables cannot be compiled; the
            // message names the destination and the rule.
            if (td == null)
            {
                throw new ESUserInputException(string.Format("No table named {0} in the tables of {1}", DtNameDest, RuleName));
            }

            //逐个子句分析
            System.Xml.XmlElement elOneExpLocal = null;
            System.Xml.XmlElement elOneExpCondInterp = null;
            bool achieved;
            foreach (CESType_URuleFill onef in this.SetManner)
            {//创建新值表达式
                // Per-item state is reset so an item never inherits the previous item's condition
                // element or table flag.
                elOneExpLocal = null;
                elOneExpCondInterp = null;
                achieved = false;
                // For each fill the parser returns the SQL fragment, whether it uses tables
                // (achieved) and a condition/interpolation element.
                this._ParseExpression(ref m_oAllExpr,
                    onef.Expr,
                    onef.BaseType,
                    ref tmpExpr,
                    ref achieved,
                    ref elOneExpCondInterp,
                    "");

                onef.DestSqlAtom = tmpExpr;
                onef.IsUsingTables = achieved;
                onef.DestFldName = td.Fields.Item(onef.FldName).RealName;//保存真名，为了更新时简单，也让节点内容可见

                //获取执行环境依赖
                elOneExpLocal = this.alz.CreateElement("fld");
                // The parser's reserved counters and names at this point are recorded on the fld
                // element as the fill's execution-environment dependencies; dfdt and dffd are
                // written only when non-empty.
                elOneExpLocal.SetAttribute("0103", this.m_oExp.reservedXVarCounter.ToString());
                elOneExpLocal.SetAttribute("0301", this.m_oExp.reservedMinEvnId.ToString());
                elOneExpLocal.SetAttribute("0302", this.m_oExp.reservedMaxEvnId.ToString());
                elOneExpLocal.SetAttribute("0102", this.m_oExp.reservedXVarCounter.ToString());

                elOneExpLocal.SetAttribute("dftne", this.m_oExp.reserved_UniqueNameID.ToString());
                elOneExpLocal.SetAttribute("dfwf", this.m_oExp.reserved_WfUsed.ToString());
                elOneExpLocal.SetAttribute("dfwa", this.m_oExp.reserved_WaUsed.ToString());
                elOneExpLocal.SetAttribute("dfno", this.m_oExp.reserved_NoUsed.ToString());
                elOneExpLocal.SetAttribute("dfty", ((int)this.m_oExp.reserved_dtType).ToString());
                if (!string.IsNullOrEmpty(this.m_oExp.reserved_dtName))
                    elOneExpLocal.SetAttribute("dfdt", this.m_oExp.reserved_dtName);
                if (!string.IsNullOrEmpty(this.m_oExp.reserved_fldName))
                    elOneExpLocal.SetAttribute("dffd", this.m_oExp.reserved_fldName);

                // finalSql records the atom as parsed here, before any subquery wrapping.
                RulePubFunc.AddAttrInNode(elOneExpLocal, "finalSql", onef.DestSqlAtom);
                elOneExpLocal.AppendChild(elOneExpCondInterp);

                // OneExp stays on the item because _getSql_makeOneSubSelect later derives the
                // group-by list from it.
                onef.OneExp = elOneExpLocal;

                this.WrapFromValidOrViewOrUseInTempStorge_(elOneExpLocal, "select");
            }
            return;
        }

        /// <summary>
        /// 解析where条件
        /// </summary>
        /// <param name="lsConds"></param>
        /// <param name="cond">为空时使用过滤条件</param>
        private void _getSql_parseWhere(ref List<string> lsConds, string cond = "")
        {
            // cond overrides FilterCond only when it is non-empty; _getSql passes "", so the
            // rule's own filter is used.
            String filterCond = string.IsNullOrEmpty(cond) ? this.FilterCond : cond;
            if (string.IsNullOrEmpty(filterCond))
            {
                return;
            }
            string sExpr = "";
            bool achieved = false;
            this._ParseExpression(ref m_oAllExpr,
                filterCond,
                ESRuleDataType.esText,
                ref sExpr,
                ref achieved,
                "where");

            // A table-using result is rejected as user error 35857 citing the filter; an empty
            // translation is program error 35858, which carries the parser's error description.
            if (achieved)
            {
                throw new ESUserInputException(
                    35857,
                    new string[] { this.FilterCond });
            }
            if (string.IsNullOrEmpty(sExpr))
            {
                throw new ESProgException(
                    35858,
                    new string[] { "RuleUpd._getSql_parseWhere: " + this.m_oExp.ErrDescription });
            }
            // A non-empty result is parenthesised so it keeps its own precedence when joined with
            // the other conditions by and.
            if (!string.IsNullOrEmpty(sExpr))
            {
                lsConds.Add("(" + sExpr + ")");
            }
        }

        /// <summary>
        /// 将用到数据表的设置表达式改为子查询
        /// </summary>
        /// <param name="dcDts"></param>
        /// <param name="lsConds"></param>
        /// <param name="FormDataIn"></param>
        private void _getSql_makeSubSelect(Dictionary<string, string> dcDts, List<string> lsConds, bool FormDataIn = false)
        {
            // Builds a from-list of every collected table except the destination, writing "value
            // as key" when the two differ; e.g. {[dest]=..., t1=dt_1} gives dt_1 as t1.
            string cnDest = this._AddSquareBrackets(this._GetDtDest().Name);
            string sFrom = "";
            foreach (string key in dcDts.Keys)
            {
                if (key == cnDest)
                {//不包括目的表
                    continue;
                }
                if (!string.IsNullOrEmpty(sFrom))
                {
                    sFrom += ",";
                }
                sFrom += dcDts[key];
                if (dcDts[key] != key)
                {
                    sFrom += " as " + key;
                }
            }

            // All collected conditions, join and form-variable ones included, become the where
            // clause shared by every subquery.
            string sWhere = this.Set2String_(lsConds, " and ");

            CESType_URuleFill onef = null;
            // Only fills that are neither picture nor link and whose expression uses tables are
            // wrapped; the rest keep their plain atom.
            for (int i = 0; i < this.SetManner.Count; i++)
            {
                onef = this.SetManner.Item(i);
                if (onef.BaseType != CESEnum_BaseType.esBaseTypePic
                    && onef.BaseType != CESEnum_BaseType.esBaseTypeLink
                    && onef.IsUsingTables)
                {
                    this._getSql_makeOneSubSelect(ref onef, sFrom, sWhere, FormDataIn);
                }
            }
        }

        /// <summary>
        /// 将一个设置表达式改为子查询
        /// </summary>
        /// <param name="onef"></param>
        /// <param name="sFrom"></param>
        /// <param name="sWhere"></param>
        /// <param name="FormDataIn"></param>
        private void _getSql_makeOneSubSelect(ref CESType_URuleFill onef, string sFrom, string sWhere, bool FormDataIn = false)
        {
            // The callee repeats the caller's checks, so it leaves any other fill unchanged.
            if (onef.BaseType == CESEnum_BaseType.esBaseTypePic || onef.BaseType == CESEnum_BaseType.esBaseTypeLink)
            {
                return;
            }
            if (!onef.IsUsingTables)
            {
                return;
            }

            XmlElement elRoot = this.alz.CreateElement("root");
            // The fill's expression element is wrapped under a temporary root for
            // getSql_getGroupBy, which decides the group-by columns using the bracketed
            // destination name.
            this.WrapFromValidOrViewOrUseInTempStorge_(onef.OneExp, "select", ref elRoot);

            bool needGroupBy = false;
            List<string> lsGroupBy = new List<string>();
            this.getSql_getGroupBy(ref needGroupBy, ref lsGroupBy, elRoot, FormDataIn, this._AddSquareBrackets(DtNameDest));

            // Example: atom sum(t1.qty), sFrom dt_1 as t1, sWhere (t1.k=1) and no group-by columns
            // gives (select sum(t1.qty) from dt_1 as t1 where (t1.k=1)), which becomes the value
            // in the update's set list.
            string sSub = "select " + onef.DestSqlAtom;
            if (!string.IsNullOrEmpty(sFrom))
            {
                sSub += " from " + sFrom;
            }
            if (!string.IsNullOrEmpty(sWhere))
            {
                sSub += " where " + sWhere;
            }
            if (lsGroupBy.Count > 0)
            {
                sSub += " group by " + this.Set2String_(lsGroupBy, ",");
            }
            onef.DestSqlAtom = "(" + sSub + ")";
        }

        /// <summary>
        /// Builds the readable description from localized messages: the destination, the optional
        /// filter scope, SetManner's description and the optional execution condition, on separate
        /// lines. The same parts are also recorded as coloured segments of a desc element: table
        /// red, conditions green, set expressions blue. Its XML is stored in RuleDesc.
        /// </summary>
        public void MakeDesc()
        {
            string spaceExpr = cstSpace;
            string lineSplit = Environment.NewLine;
            string desc = _makeDesc_uruleTrigger();

            string sTable = this.DtNameDest;
            string sCond = "";
            if (!string.IsNullOrEmpty(this.FilterCond))
            {
                sCond = "<" + GetErrMsg(35808, new string[0]);//满足以下条件的记录
                sCond += lineSplit + spaceExpr + this.FilterCond;
                sCond += ">";
            }
            desc += this.GetErrMsg(35807, new string[] { sTable });//设置字段的值

            if (!string.IsNullOrEmpty(this.FilterCond))
            {
                desc += this.GetErrMsg(35805, new string[0]);//在以下范围
                desc += lineSplit + sCond;
            }
            string sSetFldExpr = this.GetErrMsg(35806, new string[0]);//设置为以下表达式
            sSetFldExpr += lineSplit + this.SetManner.Desc;
            desc += lineSplit + sSetFldExpr;
            string sExecCon = "";
            if (!string.IsNullOrEmpty(this.ExecCond))
            {
                sExecCon = this.GetErrMsg(35614, new string[0]);//执行条件
                sExecCon += lineSplit + spaceExpr + this.ExecCond;
                desc += lineSplit + sExecCon;
            }

            XmlElement nd = this.alz.CreateElement("desc");
            nd.SetAttribute("txt", desc);
            sTable = "[" + sTable + "]";
            this._makeDesc_newRGBNode(ref nd, sTable, 255, 0, 0);
            if (!string.IsNullOrEmpty(sCond))
                this._makeDesc_newRGBNode(ref nd, sCond, 0, 128, 0);
            this._makeDesc_newRGBNode(ref nd, sSetFldExpr, 0, 0, 255);
            if (!string.IsNullOrEmpty(sExecCon))
                this._makeDesc_newRGBNode(ref nd, sExecCon, 0, 128, 0);

            this.RuleDesc = nd.OuterXml;

        }

        /// <summary>
        /// 内部调用
        /// </summary>
        /// <param name="doc">一个暂时的XmlDocument对象，用来创建节点</param>
        /// <returns>返回节点本身，仅在内部调用</returns>
        internal XmlElement _XML(XmlDocument doc)
        {
            //总的规则定义
            XmlElement elRule = doc.CreateElement("Rule");
            // The element is created from the caller's document and returned unattached. Booleans
            // are written as "1"/"0", enums as integers, and SetManner serialises the fills as its
            // child element.
            elRule.SetAttribute("RuleName", this.RuleName);
            elRule.SetAttribute("RuleType", ((int)this.RuleType).ToString());

            elRule.SetAttribute("FilterCond", this.FilterCond);
            elRule.SetAttribute("ExecCond", this.ExecCond);

            elRule.SetAttribute("Op", this.Op);
            elRule.SetAttribute("AppOrder", this.AppOrder.ToString());
            elRule.SetAttribute("AppHide", this.AppHide ? "1" : "0");
            elRule.SetAttribute("AppMenu", this.AppMenu ? "1" : "0");
            elRule.SetAttribute("AppVBA", this.AppVBA ? "1" : "0");
            elRule.SetAttribute("UseIsNull", this.UseIsNull ? "1" : "0");
            elRule.SetAttribute("DBType", ((int)this.DbType).ToString());
            elRule.SetAttribute("DtNameDest", this.DtNameDest);
            elRule.SetAttribute("UpdTmpCase", this.UpdTmpCase ? "1" : "0");
            elRule.SetAttribute("UpdWfHisData", this.UpdWfHisData ? "1" : "0");
            elRule.SetAttribute("NotTriggerWi", this.NotTriggerWi ? "1" : "0");

            elRule.SetAttribute("RuleRemark", RuleRemark);
            elRule.SetAttribute("ReSave", this.ReSave ? "1" : "0");

            elRule.AppendChild(this.SetManner._XML(doc));

            return elRule;
        }
    }
}
