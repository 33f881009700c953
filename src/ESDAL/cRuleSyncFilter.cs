/*
 * Compiles a synchronisation filter rule into an XML specs element that holds one count query per
 * database. CreateFilter and _GetSpecCore run _PreCompile, which loads the data structures named
 * in Dts together with RtId and applies any requested renames. They then call _getSql twice: with
 * FormDataIn false for the usedb=0 spec and with true for the usedb=1 spec. Each pass clears
 * parsed expressions, splits the filter into where and having parts, adds case-variable tables and
 * RcId joins, and adds form-variable tables on the form-data pass only. Failures are reported
 * through SetErr and an empty string.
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
    public class cRuleSyncFilter : cRuleBase
    {
        /// <summary>
        /// 参与连接的字典
        ///   列表内容的 名称=数据结构名
        /// </summary>
        public string Dts = "";
        /// <summary>
        /// 缺省的构造函数
        /// </summary>
        public cRuleSyncFilter()
            : base()
        {
            // UseIsNull is switched on for every sync filter; this constructor is the only place
            // the class sets it.
            UseIsNull = true;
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
                RtId,
                replaceDtName,
                replaceFldNames);

            // Renames are applied only when at least one replacement is requested.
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
            // With no replacement the method returns before the base rewrite, so content and Dts
            // remain as loaded.
            if (string.IsNullOrEmpty(replaceDtName)
                && string.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            base._ReplaceNameInContent(
                replaceDtName,
                replaceFldNames);

            //替换连接条件
            this.ChangDtNameWithNewOne_(ref this.Dts, replaceDtName, false);
        }

        /// <summary>
        /// The compiled filter (the specs _GetSpecCore builds), as ESSyncSettingRepo stores it for a
        /// subscribe scope; "" with ErrInfo set when it cannot be compiled.
        /// </summary>
        public string CreateFilter(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") =>
            _GetSpecCore(st, replaceDtName, replaceFldNames);

        /// <summary>
        /// 内部调用
        /// </summary>
        /// <returns></returns>
        internal string _GetSpecCore(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            try
            {
                // Pre-compiling first makes the loaded data structures and renamed content
                // available to both _getSql passes.
                _PreCompile(st, replaceDtName, replaceFldNames);

                XmlElement elSpecs = null;
                elSpecs = alz.CreateElement("specs");

                String sql = "";
                XmlElement el = null;
                //缺省库
                el = alz.CreateElement("spec");
                // The default-database spec uses FormDataIn false and passes false to getSpec_;
                // the business-database spec below uses true for both.
                elSpecs.AppendChild(el);
                el.SetAttribute("usedb", "0");
                // sql is shared by both passes; each _getSql call reassigns it from scratch,
                // starting with select count(1).
                this._getSql(ref sql, false);
                if (!string.IsNullOrEmpty(sql))
                {
                    el.SetAttribute("sql", sql);
                }
                //应该返回的数据要求
                this.getSpec_(ref el, false, null);

                //业务库
                el = alz.CreateElement("spec");
                elSpecs.AppendChild(el);
                // Second pass: form variables are joined in, so the count reflects form-supplied
                // values.
                el.SetAttribute("usedb", "1");
                this._getSql(ref sql, true);
                if (!string.IsNullOrEmpty(sql))
                {
                    el.SetAttribute("sql", sql);
                }
                //应该返回的数据要求
                this.getSpec_(ref el, true, null);

                return elSpecs.OuterXml;
            }
            catch (System.Exception ex)
            {
                // An exception from either pass discards the partly built specs; the error is
                // recorded and "" returned.
                this.SetErr(
                    "Error in cRuleSyncFilter.GetSpec_: " + ex.Message,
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
            List<string> lsHavings = new List<string>();//having

            // Both passes share m_oAllExpr, so clearing first keeps expressions from the previous
            // pass out of this one.
            this.ClearAllExpr_();
            // The parser mode follows the pass: 0 for stored data, 1 when form data is read.
            m_oExp.FormDataIn = FormDataIn ? 1 : 0;

            //解析过滤条件（这里只从数量上判断，不真的执行）
            this._getSql_parseFilterWhere(ref lsConds, ref lsHavings);

            // Case-variable tables and conditions are added before getSql_getFrom and
            // getSql_getJoinRcId run, so their entries are already in dcDts.
            this.getSql_procSysVar_case(ref dcDts, ref lsConds);

            this.getSql_getFrom(ref dcDts, true, null);
            this.getSql_getJoinRcId(ref lsConds, dcDts);

            if (FormDataIn)
            {//要从表单数据中读取
                this.getSql_formVarInDB(ref dcDts, ref lsConds, null);
            }

            //最终结果
            sql = "select count(1)";
            // Clauses are added only when they have content: one table with no conditions and no
            // having parts gives select count(1) from <tables>, and with nothing collected the
            // query is just select count(1).
            if (dcDts.Count > 0)
            {
                sql += " from " + Set2String_(dcDts, ",", true, " as ");
            }

            if (lsConds.Count > 0)
            {
                sql += " where " + Set2String_(lsConds, " and ");
            }
            if (lsHavings.Count > 0)
            {
                // Several having parts are joined with commas.
                sql += " having " + Set2String_(lsHavings, ",");
            }
        }

        /// <summary>
        /// 解析过滤条件（这里只从数量上判断，不真的执行）
        /// </summary>
        private void _getSql_parseFilterWhere(ref List<string> lsWhere, ref List<string> lsHaving)
        {
            // An empty filter leaves both lists untouched, so the pass counts without filtering.
            String filterCond = this.FilterCond;
            if (string.IsNullOrEmpty(filterCond))
            {
                return;
            }
            string sExpr = "";
            string sAggFld = "";
            // This overload returns two strings: sExpr goes to the where list and sAggFld to the
            // having list; either may be empty.
            this._ParseExpression(ref m_oAllExpr,
                filterCond,
                ESRuleDataType.esText,
                ref sExpr,
                ref sAggFld,
                "where");
            if (!string.IsNullOrEmpty(sExpr))
            {
                lsWhere.Add(sExpr);
            }
            if (!string.IsNullOrEmpty(sAggFld))
            {
                lsHaving.Add(sAggFld);
            }
        }
    }
}
