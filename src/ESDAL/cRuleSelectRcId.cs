/*
 * Compiles a rule into an XML spec whose SQL selects the RcId of each matching case row.
 * _GetSpecCore first runs _PreCompile, which loads the data structures named in Dts (or RtId when
 * Dts is empty) and applies any requested renames to the rule content, JoinCond and Dts. It then
 * clears previously parsed expressions and has _getSql build the query. _getSql merges the filter
 * with the join condition into one where-expression, collects the from-list and RcId joins, and
 * makes sure the case table is present, so the selected column is always a case-table RcId.
 * getSpec_ completes the spec, which is returned as XML text.
 */
namespace ESDAL {
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using ObraVan;
    using ClESRule;

    /// <summary>
    /// 保存查询得到RcIds的规则
    /// </summary>
    public partial class cRuleSelectRcId : cRuleBase
    {
        /// <summary>
        /// 参与连接的字典
        ///   列表内容的 名称=数据结构名
        /// </summary>
        public string Dts = "";
        /// <summary>
        /// 进行remde的原因
        /// </summary>
        public Enum_esExpUseFor Usage;
        /// <summary>
        /// 表连接条件
        /// </summary>
        public string JoinCond = "";
        /// <summary>
        /// 缺省的构造函数
        /// </summary>
        public cRuleSelectRcId()
            : base()
        {
        }


        /// <summary>
        /// 编译规则之前进行预编译
        ///   保存规则、执行检查等时将自动调用这一方法
        /// </summary>
        /// <param name="replaceDtName">需要更改的数据结构名称</param>
        /// <param name="replaceFldNames">需要更改的字段定义名称列表，格式：原字段名=替换字段名;原字段名2=替换字段名2</param>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            //建立数据结构集
            Init(st,
                Dts,
                string.IsNullOrEmpty(Dts) ? RtId : "",
                replaceDtName,
                replaceFldNames);

            // Content is rewritten only when a replacement was requested; Init above has already
            // received the same rename arguments.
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
        /// 替换当前规则在内容部分的数据结构名称或字段名称
        /// </summary>
        /// <param name="replaceDtName">需要更改的数据结构名称</param>
        /// <param name="replaceFldNames">需要更改的字段定义名称列表，格式：原字段名=替换字段名;原字段名2=替换字段名2</param>
        /// <exception cref="System.Exception">当替换出错时抛出致命错误</exception>
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            // With neither replacement given there is nothing to rewrite, so the base content,
            // JoinCond and Dts stay as loaded.
            if (string.IsNullOrEmpty(replaceDtName)
                && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            base._ReplaceNameInContent(
                replaceDtName,
                replaceFldNames);

            if (!string.IsNullOrEmpty(this.JoinCond))
            {
                // JoinCond is rewritten in place through the ref argument; an empty join condition
                // is skipped.
                RulePubFunc.ReplaceNameInJoinCondXml(ref this.JoinCond, replaceDtName, replaceFldNames);
            }

            // Dts holds name=data-structure pairs, so the data-structure name is swapped there
            // too, keeping what _PreCompile passes to Init in step with the renamed content.
            this.ChangDtNameWithNewOne_(ref Dts, replaceDtName, false);
        }

        /// <summary>
        /// 内部调用
        /// </summary>
        /// <returns></returns>
        internal string _GetSpecCore(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "", bool formDataIn = false)
        {
            try
            {
                // Pre-compiling runs before SQL generation so the loaded structures and renamed
                // content are in place when the filter is parsed.
                _PreCompile(st, replaceDtName, replaceFldNames);

                // Expressions left from an earlier compile are cleared so only this compile's
                // parsed expressions feed _getSql and getSpec_.
                ClearAllExpr_();
                String sql = "";
                this._getSql(ref sql, formDataIn);

                XmlElement elSpecs = null;
                // Only one spec is produced, marked usedb=1; formDataIn only changes how _getSql
                // treats the current case and whether form variables are joined in.
                elSpecs = alz.CreateElement("spec");
                elSpecs.SetAttribute("usedb", "1");
                elSpecs.SetAttribute("sql", sql);

                //应该返回的数据要求
                this.getSpec_(ref elSpecs, true, null);
                return elSpecs.OuterXml;
            }
            catch (System.Exception ex)
            {
                // Any failure, including the ESUserInputException thrown by _getSql, is recorded
                // through SetErr and turned into an empty return, so callers check for "" rather
                // than catch.
                this.SetErr(
                    "Error in cRuleFormState.GetSpec_: " + ex.Message,
                    CESEnum_ErrType.Customed,
                    "");
                return "";
            }
        }


        /// <summary>
        /// 内部调用
        /// </summary>
        /// <param name="sql"></param>
        private void _getSql(ref string sql, bool FormDataIn = false)
        {
            Dictionary<string, string> dcDts = new Dictionary<string, string>();//数据表
            List<string> lsConds = new List<string>();//条件

            // The parser's FormDataIn is set to 1 whatever the argument is; the argument instead
            // drives ThiscaseVarOn1RcId and the form-variable step below.
            m_oExp.FormDataIn = 1;
            m_oExp.ThiscaseVarOn1RcId = FormDataIn;
            // Filter and join condition are parsed as one where-expression so the join predicates
            // land in the same condition list.
            string filterCond = this._CombineFilterAndJoin(FilterCond, JoinCond);//可引用的表
            string sExpr = "";
            bool achieved = false;
            this._ParseExpression(ref m_oAllExpr,
                filterCond,
                ESRuleDataType.esText,
                ref sExpr,
                ref achieved,
                "where");
            // When the parser reports achieved for this where-expression, no select is built and
            // the rule is rejected with message 43603.
            if (achieved)
            {
                throw new ESUserInputException("Error in cRuleSelectRcId._getSql: " + this.GetErrMsg(43603, new string[] { "" }));
            }

            if (!string.IsNullOrEmpty(sExpr))
            {
                lsConds.Add("(" + sExpr + ")");
            }

            // The from-list is collected first because getSql_getJoinRcId reads dcDts to add its
            // conditions.
            this.getSql_getFrom(ref dcDts, true, null);
            this.getSql_getJoinRcId(ref lsConds, dcDts);


            if (FormDataIn)
            {//要从表单数据中读取
                this.getSql_formVarInDB(ref dcDts, ref lsConds, null);
            }

            bool IsclosedTableExisted = false;
            string finalTabAlias = "";
            string tmpAlias = "";
            // Searches the collected tables for the case table; its alias decides the selected
            // column. If none matches, tmpAlias ends as the last key enumerated, and that is the
            // table the added case table gets joined to.
            foreach (string key in dcDts.Keys)
            {
                tmpAlias = key as string;
                if (dcDts[key] == cst_SysTab_Repcases)
                {//有封闭的数据表已连接时
                    IsclosedTableExisted = true;
                    finalTabAlias = tmpAlias + ".RcId";//set to the RcId            
                    break;
                }
            }
            // Example: dcDts {t1=dt_a, t2=dt_b} with no case table adds t_sysVar_Case and appends
            // t_sysVar_Case.RcId = t2.ExcelServerRCID; with an empty dcDts the case table is added
            // without any join condition.
            if (!IsclosedTableExisted)
            {//找不到_Rep,要加一个
                dcDts.Add("t_sysVar_Case", cst_SysTab_Repcases);
                finalTabAlias = "t_sysVar_Case.RcId";//set to the _sysVar_case.RcId
                if (tmpAlias != "")
                { //连接到最后一个
                    lsConds.Add(finalTabAlias + " = " + tmpAlias + ".ExcelServerRCID");
                }
            }

            sExpr = this.Set2String_(lsConds, " and ");

            string alias_repcase = getTabAlias_(enum_fromTableType.tbRepCase, 0);
            // References to cst_SysVar_RcId in the combined conditions are pointed at the RcId
            // column of the case-table alias returned by getTabAlias_.
            sExpr = sExpr.Replace(cst_SysVar_RcId, alias_repcase + ".RcId");

            // The result column is always named ExcelServerRCID, whichever alias supplied it.
            sql = "select " + finalTabAlias + " as ExcelServerRCID from "
                + Set2String_(dcDts, ",", true, " as ")
                + " where " + sExpr;

            return;
        }
    }
}
