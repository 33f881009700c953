/*
 * Defines a rule that computes values for a destination WebApi's fields from table data and turns
 * them into an XML spec, a display description and a saved XML form. GetSpec_ first runs
 * _PreCompile, which initialises the rule from Dts and applies any renames, then builds two SQL
 * variants through _getSql. _getSql fills the select, from, where, group-by and having parts in a
 * fixed order and joins them into one statement. A rename rewrites the fill expressions, ExecCond,
 * both sides of each join condition and Dts, then regenerates the description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ClassLibraryESRule
{
    // WebApi 回调写入受控表
    public class cRuleWebApiWriter : cRuleBase
    {
        // 目标WebApi的 Id (查询WebApi id表 获得)
        public int WebApiIdDest;
        public ESWebApi WebApiDest;

        // 存储 刻意写入的内容
        public ESRuleApi_FillManner FillManner { get { return m_fillManner; } }
        ESRuleApi_FillManner m_fillManner = new ESRuleApi_FillManner();

        /// <summary>
        /// Optional; when set it is rewritten on rename, emitted as a cond element in the spec and
        /// shown in the description.
        /// </summary>
        public string ExecCond = "";

        public string Dts = "";
        /// <summary>
        /// Holds XML whose root's child elements each carry left and right expression attributes.
        /// </summary>
        public string JoinCond = "";        // 从 DTs 分离出来的结果

        public string WebApiNameDest = "";  // 冗余保存目标WebApi名称, 用于显示

        public cRuleWebApiWriter()
        {
            RuleType = Enum_RuleType.eRuleWebApiWriter;
        }
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // Init receives Dts as the rule's tables. Renaming runs only when at least one
            // replacement name is given.
            Init(st, Dts, "", replaceDtName, replaceFldNames);
            if ((!string.IsNullOrEmpty(replaceDtName)) || (!string.IsNullOrEmpty(replaceFldNames)))
                _ReplaceNameInContent(replaceDtName, replaceFldNames);
        }
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            if ((string.IsNullOrEmpty(replaceDtName)) && (string.IsNullOrEmpty(replaceFldNames)))
                return;
            // The base content is renamed first, then the fill expressions, ExecCond, the join XML
            // and finally Dts.
            base._ReplaceNameInContent(replaceDtName, replaceFldNames);
            FillManner.ReplaceNameInExpr(replaceDtName, replaceFldNames);

            if (!string.IsNullOrEmpty(this.ExecCond))
                ExecCond = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.ExecCond);
            
            if (!string.IsNullOrEmpty(this.JoinCond))
            {
                // The join XML is loaded into the rule's alz document so its conditions can be
                // edited in place.
                this.alz.LoadXml(this.JoinCond);
                XmlElement ele = this.alz.DocumentElement;
                string oldCond = "";
                string newCond = "";
                foreach (XmlElement ele2 in ele.ChildNodes)
                {
                    oldCond = ele2.GetAttribute("left");
                    newCond = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, oldCond);
                    // The attribute is reset only when the rewrite actually changed the
                    // expression.
                    if (newCond != oldCond) ele2.SetAttribute("left", newCond);

                    oldCond = ele2.GetAttribute("right");
                    newCond = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, oldCond);
                    if (newCond != oldCond) ele2.SetAttribute("right", newCond);
                }
                // The edited conditions are stored back as the root element's outer XML.
                this.JoinCond = ele.OuterXml;
            }

            ChangDtNameWithNewOne_(ref this.Dts, replaceDtName, false);
            // The description is rebuilt last so that it shows the new names.
            MakeDesc();
        }
        string _getExecCondSpec(CESTypeConnState st, string dtRuleId = "", string userInput = "")
        {
            if (string.IsNullOrEmpty(this.ExecCond)) return "";
            // Macro parsing takes the condition by ref, so a local copy keeps the ExecCond field
            // unchanged.
            string condAfterMacro = this.ExecCond;
            return this.ParseMacroVarInExpr(st, this.RtId, ref condAfterMacro, this.Dts, dtRuleId, userInput, true);
        }

        internal string GetSpec_(CESTypeConnState st, string dtRuleId = "", string userInput = "")
        {
            try
            {
                // dtRuleId and userInput are passed here as the rename arguments, and again to
                // macro parsing for ExecCond.
                _PreCompile(st, dtRuleId, userInput);
                XmlElement ele = this.alz.CreateElement("specs");
                string sql = "";
                
                XmlElement specEle = null;
                specEle = this.alz.CreateElement("spec");
                ele.AppendChild(specEle);
                // The usedb 0 variant keeps full table names; the usedb 1 variant below trims them
                // and also handles form variables.
                specEle.SetAttribute("usedb", "0");
                _getSql(out sql, false);
                // The sql attribute is set only when a statement was produced; getSpec_ then adds
                // its own content to the same element.
                if (!string.IsNullOrEmpty(sql))
                    specEle.SetAttribute("sql", sql);
                this.getSpec_(ref specEle, false);

                specEle = this.alz.CreateElement("spec");
                ele.AppendChild(specEle);
                specEle.SetAttribute("usedb", "1");
                _getSql(out sql, true);
                if (!string.IsNullOrEmpty(sql))
                    specEle.SetAttribute("sql", sql);
                this.getSpec_(ref specEle, true);

                // ExecCond
                if (!string.IsNullOrEmpty(this.ExecCond))
                {
                    XmlNode cond = ele.AppendChild(this.alz.CreateElement("cond"));
                    // InnerXml parses the macro-expanded condition as markup, so text that is not
                    // well-formed throws and ends up in the catch below.
                    cond.InnerXml = _getExecCondSpec(st, dtRuleId, userInput);
                }
                return ele.OuterXml;
            }
            catch (Exception e)
            {
                // Any failure is recorded through SetErr, and an empty string is returned instead
                // of a partial spec.
                this.SetErr("Error in cRuleWebApiWriter.GetSpec_: " + e.Message, CESEnum_ErrType.Customed, "");
                return "";
            }
        }
        void _getSql(out string sql, bool autoTrimTableName = false)
        {
            Dictionary<string, string> selects = new Dictionary<string, string>();
            Dictionary<string, string> froms = new Dictionary<string, string>();
            List<string> wheres = new List<string>();
            List<string> groupBys = new List<string>();
            List<string> havings = new List<string>();

            // FormDataIn is 1 only for the trimmed-name variant.
            m_oExp.FormDataIn = (autoTrimTableName) ? 1 : 0;
            ClearAllExpr_();
            _getRelaDts();
            this.getSql_getSelect(ref selects);
            this.getSql_getFromWhereJoin(ref wheres, ref havings);
            getSql_procSysVar_case(ref froms, ref wheres, null);
            // The from list is filled only after the select and where steps have parsed their
            // expressions.
            getSql_getFrom(ref froms, true);
            getSql_getJoinRcId(ref wheres, froms);
            // Form variables are resolved only for the trimmed-name variant.
            if (autoTrimTableName)
                getSql_formVarInDB(ref froms, ref wheres);
            bool hasAggregate = false;
            getSql_getGroupBy(ref hasAggregate, ref groupBys);

            // The statement always starts with the select list; from, where, group by and having
            // are appended only when their lists are non-empty.
            string sqlBase = "select ";
            sqlBase += Set2String_(selects, ",", true, " as ");
            if (froms.Count > 0)
                sqlBase += " from " + Set2String_(froms, ",", true, " as ");
            if (wheres.Count > 0)
                sqlBase += " where " + Set2String_(wheres, " and ");
            if (groupBys.Count > 0)
                sqlBase += " group by " + Set2String_(groupBys, ",");
            if (havings.Count > 0)
                sqlBase += " having " + Set2String_(havings, ",");
            sql = sqlBase;
        }

        void getSql_getSelect(ref Dictionary<string, string> selects)
        {
            int fldNum = this.FillManner.Count;
            XmlElement preXmlSql = null;
            string subSql = "";
            bool bExistSubSql = false;
            XmlElement xmlSql = null;
            CESType_RuleFillApi_Req fvi = null;
            string selectItem = "";
            for (int i = 0; i < fldNum; i++)
            {
                fvi = this.FillManner.Item(i);

                // Each selected value is aliased by its destination field id, so id 12 becomes
                // F12. Two entries with the same id make selects.Add throw, and GetSpec_ reports
                // that through SetErr.
                selectItem = "F" + fvi.WebApiApiFIdDest.ToString();

                // The parse adds the expression to m_oAllExpr and returns its SQL in subSql and
                // its parse tree in preXmlSql.
                _ParseExpression(ref m_oAllExpr, fvi.Expr, fvi.BaseType, ref subSql, ref bExistSubSql, ref preXmlSql);

                #region XML 方式
                // A fld element records the entry's source expression, destination and final SQL,
                // and is registered under select.
                xmlSql = alz.CreateElement("fld");
                xmlSql.SetAttribute("baseType", ((int)fvi.BaseType).ToString());
                xmlSql.SetAttribute("expr", fvi.Expr);
                xmlSql.SetAttribute("fldIdDest", fvi.WebApiApiFIdDest.ToString());
                xmlSql.SetAttribute("fldName", fvi.WebApiFldName);
                xmlSql.SetAttribute("finalSql", subSql);
                xmlSql.AppendChild(preXmlSql);
                _MakePoint(xmlSql, "select");
                #endregion
                selects.Add(selectItem, subSql);
            }
        }
        void getSql_getFromWhereJoin(ref List<string> wheres, ref List<string> havings)
        {
            // 解析 where 子句 表达式
            if ((string.IsNullOrEmpty(this.FilterCond)) && (string.IsNullOrEmpty(this.JoinCond)))
                return;

            string condWithJoin = _CombineFilterAndJoin(this.FilterCond, this.JoinCond);

            string condExpr = "";
            // The combined condition must verify as a boolean expression; otherwise the parser's
            // message is raised as a user input error.
            if (!m_oExp.Verify(ClESRule.ESRuleDataType.ECT_BOOL, condWithJoin, ref condExpr))
                throw new ESUserInputException(m_oExp.ErrDescription);

            string where = "";
            string from = "";
            string having = "";
            // GetSpec splits the condition into from, where and having parts; the where and having
            // parts go into the lists and the from part is registered under where.
            if (!m_oExp.GetSpec(condExpr, this.DbType, ref from, ref where, ref having, true))
                throw new ESProgException("Error in getSql_parseWhere_");

            if (!string.IsNullOrEmpty(where)) wheres.Add(where);
            if (!string.IsNullOrEmpty(having)) havings.Add(having);
            _MakePoint(from, "where");
        }

        // 备注信息生成 rule desc
        public void MakeDesc()
        {
            string targetDt = this.Dts;
            targetDt = "<" + targetDt + ">";

            string joinInfo = "";
            if (!string.IsNullOrEmpty(this.JoinCond))
                joinInfo = "<" + GetErrMsg(35607) + _makeDesc_autoCut(getSql_ParseJoin_(this.JoinCond)) + ">";
            string filterInfo = "";
            if (!string.IsNullOrEmpty(this.FilterCond))
                filterInfo = "<" + GetErrMsg(35608) + this.FilterCond + ">";
            string desc = "";
            desc = GetErrMsg(35609) + targetDt + GetErrMsg(35610);
            // Message 35612 is used when there is neither a join nor a filter, and 35611
            // otherwise.
            if ((string.IsNullOrEmpty(joinInfo)) && (string.IsNullOrEmpty(filterInfo)))
                desc += GetErrMsg(35612);
            else
                desc += GetErrMsg(35611);

            string space = cstSpace;
            string cret = Environment.NewLine;
            if (!string.IsNullOrEmpty(joinInfo))
                desc += cret + space + joinInfo;
            if (!string.IsNullOrEmpty(filterInfo))
                desc += cret + space + filterInfo;

            string destToFill = "<" + this.WebApiNameDest + ">";
            desc += cRuleBase.cstRtn + em.gby("85900","按以下方式调用WebApi：") + destToFill + ": ";

            // The fill description is appended to desc through the ref argument, and its segment
            // is returned for colouring.
            string fillInfo = _makeDesc_fillManner(this.FillManner.Desc, ref desc);

            string execCondInfo = "";
            if (!string.IsNullOrEmpty(this.ExecCond))
            {
                execCondInfo = GetErrMsg(35614);
                execCondInfo += cret + space + this.ExecCond;
                desc += cret + execCondInfo;
            }

            #region 彩色 desc
            // Each segment is marked with a colour: tables red, join orange, filter and exec
            // condition green, destination and fill blue.
            XmlElement ele = alz.CreateElement("desc");
            ele.SetAttribute("txt", desc);
            if (!string.IsNullOrEmpty(targetDt))
                _makeDesc_newRGBNode(ref ele, targetDt, 255, 0, 0);
            if (!string.IsNullOrEmpty(joinInfo))
                _makeDesc_newRGBNode(ref ele, joinInfo, 0XC0, 0x56, 0X00);
            if (!string.IsNullOrEmpty(filterInfo))
                _makeDesc_newRGBNode(ref ele, filterInfo, 0X0, 128, 0X0);
            if (!string.IsNullOrEmpty(destToFill))
                _makeDesc_newRGBNode(ref ele, destToFill, 0X0, 0x0, 0XFF);
            if (!string.IsNullOrEmpty(fillInfo))
                _makeDesc_newRGBNode(ref ele, fillInfo, 0X0, 0x0, 0XFF);
            if (!string.IsNullOrEmpty(execCondInfo))
                _makeDesc_newRGBNode(ref ele, execCondInfo, 0X0, 128, 0X0);
            this.RuleDesc = ele.OuterXml;
            #endregion
        }

        // ------------------------ xml 保存 ------------------------
        internal XmlElement ToXml(XmlDocument doc)
        {
            // Booleans are saved as "1" or "0" and enums as integers; WebApiIdDest and WebApiDest
            // are not written, only WebApiNameDest.
            XmlElement ruleEle = doc.CreateElement("Rule");
            ruleEle.SetAttribute("RuleName", this.RuleName);
            ruleEle.SetAttribute("RuleType", ((int)this.RuleType).ToString());
            ruleEle.SetAttribute("FilterCond", this.FilterCond);

            ruleEle.SetAttribute("ExecCond", this.ExecCond);
            ruleEle.SetAttribute("JoinCond", this.JoinCond);

            ruleEle.SetAttribute("DTs", Dts);
            ruleEle.SetAttribute("Op", Op);
            ruleEle.SetAttribute("AppOrder", this.AppOrder.ToString());
            ruleEle.SetAttribute("DBType", ((int)DbType).ToString());

            ruleEle.SetAttribute("WebApiNameDest", this.WebApiNameDest);
            ruleEle.SetAttribute("UseIsNull", (UseIsNull) ? "1" : "0");
            ruleEle.SetAttribute("DistinctFromSelf", (DistinctFromSelf) ? "1" : "0");
            ruleEle.SetAttribute("AppHide", (AppHide) ? "1" : "0");
            ruleEle.SetAttribute("AppMenu", (AppMenu) ? "1" : "0");
            ruleEle.SetAttribute("AppVBA", (AppVBA) ? "1" : "0");
            ruleEle.SetAttribute("RuleRemark", RuleRemark);

            // The fill entries are nested as a MannersReq child.
            ruleEle.AppendChild(this.FillManner.ToXml(doc));
            return ruleEle;
        }
    }
    /// <summary>
    /// A plain list of WebApi writer rules with no members of its own.
    /// </summary>
    public class cRuleWebApiWriters : BOList<cRuleWebApiWriter>
    {
        public cRuleWebApiWriters() { }
    }
}
