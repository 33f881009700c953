/*
 * Builds the execution spec, description and XML form of a rule that creates a new case. GetSpec_
 * first runs _PreCompile, which initialises the rule, builds the cached filler-name field
 * definition once and applies any table or field renaming. It then builds two "spec" elements,
 * each with its own SQL from _GetSql, the second with form DB variables. _GetSql turns the
 * fill-manner expressions, the filter condition, joins and the optional ES_User lookup into one
 * select statement. The shared m_XmlDoc, m_oExp and m_oAllExpr carry parse state between these
 * steps, and m_fillerRtf is reused by both renaming and SQL building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using ESBasic;
using ESBasic.ObjectManagement;



namespace ESFramework.Rule
{
    /// <summary>
    /// 新建案件规则
    /// </summary>
    public class cRuleNewCase : cRuleBase
    {
        #region 参数、构造函数

        /// <summary>
        /// Parameter name registered in the params element of both specs when FillerType is 0; it
        /// is declared as a numeric user-id parameter.
        /// </summary>
        private const string cstUserIdParamName = "{userid}";
        /// <summary>
        /// Select alias of the filler-name column; its presence in the select list is what makes
        /// _GetSql_complyUserName add the ES_User lookup.
        /// </summary>
        private const string cstUserNameDFName = "_fillername";
        /// <summary>
        /// Alias of the ES_User.UserId column that is added next to the filler-name column.
        /// </summary>
        private const string cstUserIdDFName = "_fillerid";

        /// <summary>
        /// 填报人类型。
        /// 0：当前用户；1：计算式
        /// </summary>
        public int FillerType;

        /// <summary>
        /// 哪个流程环节中的字段记录了填报人姓名
        /// </summary>
        public int FillerRtfId;

        /// <summary>
        /// 填充字段FillerRtfId的公式。
        /// </summary>
        private CESType_URuleFillRt m_fillerRtf;

        /// <summary>
        /// 填报方式。
        /// </summary>
        public ESRuleNewC_FillManner FillManner { get { return m_fillMannerCol; } }
        /// <summary>
        /// Created with the object, so FillManner is never null and callers can add items straight
        /// away.
        /// </summary>
        private ESRuleNewC_FillManner m_fillMannerCol = new ESRuleNewC_FillManner();

        /// <summary>
        /// 新案件流程名
        /// </summary>
        public string RtNameDest = "";

        /// <summary>
        /// DT名
        /// </summary>
        internal string m_sDTName = "";

        /// <summary>
        /// RtFlow文件名
        /// </summary>
        internal string m_sRtfName = "";
        /// <summary>The table and name of the field FillerRtfId (as exported).</summary>
        public string FillerDtName { get { return m_sDTName; } set { m_sDTName = value; } }
        /// <summary>
        /// Both properties read and write the internal fields that ToXmlElement exports as DTName
        /// and rtfName.
        /// </summary>
        public string FillerFldName { get { return m_sRtfName; } set { m_sRtfName = value; } }

        /// <summary>
        /// 是否快速打开
        /// </summary>
        public bool IfQuickOpen;

        /// <summary>
        /// 是否自动提交
        /// </summary>
        public bool AutoCommit;

        /// <summary>
        /// 构造函数
        /// </summary>
        public cRuleNewCase()
        {
            // The rule type is fixed here, so serialised rules of this class always carry
            // eRuleNewCase.
            this.RuleType = Enum_RuleType.eRuleNewCase;
        }

        #endregion // #region 参数、构造函数

        #region 编译，以及编译过程中的一些函数

        /// <summary>
        /// 编译前的一些赋值准备工作
        /// </summary>
        /// <param name="st"></param>
        protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // Init runs first because m_prepare_fillerRtfDef scans RtTables and builds the filler
            // expression from table and field names.
            this.Init(st, "", this.RtIdDest, replaceDtName, replaceFldNames); ;

            //
            this.m_prepare_fillerRtfDef();

            //如果有替名情况，要进行替名
            if (!String.IsNullOrEmpty(replaceDtName) || !String.IsNullOrEmpty(replaceFldNames))
            {
                // Renaming is done only when at least one replacement name is given;
                // _ReplaceNameInContent repeats the same guard itself.
                this._ReplaceNameInContent(replaceDtName, replaceFldNames);
            }
        }

        /// <summary>
        /// 对规则里的一些信息进行替名。
        /// </summary>
        /// <param name="replaceDtName"></param>
        /// <param name="replaceFldNames"></param>
        protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
        {
            // With nothing to rename the method also skips MakeDesc, so the existing description
            // stays unchanged.
            if (String.IsNullOrEmpty(replaceDtName) && String.IsNullOrEmpty(replaceFldNames))
            {
                return;
            }

            //
            base._ReplaceNameInContent(replaceDtName, replaceFldNames);

            //
            this.FillManner._replaceNameInExpr(replaceDtName, replaceFldNames);

            //如果指定了FillerRtfId，对填报人字段的公式也进行替名
            if (this.FillerRtfId != 0)
            {
                // Makes sure the cached definition exists before its expression is rewritten; if
                // it is already built, the call returns at once and the cached object is changed
                // in place.
                this.m_prepare_fillerRtfDef();
                if (this.m_fillerRtf != null)
                {
                    // The new expression replaces the cached one, so later SQL building uses the
                    // renamed table and field names.
                    this.m_fillerRtf.Expr = this.m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, this.m_fillerRtf.Expr);
                }
            }

            //
            this.MakeDesc();
        }

        #endregion // #region 编译，以及编译过程中的一些函数

        #region 生成各种设置数据

        /// <summary>
        /// 对于当前规则对象，执行规则时需要的信息
        /// </summary>
        /// <param name="st"></param>
        /// <returns></returns>
        internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
        {
            // Any exception here is reported through SetErr and turns into an empty result. This
            // includes the ESUserInputException for a missing filler field and a duplicate select
            // alias.
            try
            {
                this._PreCompile(st, replaceDtName, replaceFldNames);

                //
                XmlElement rootEle = this.m_XmlDoc.CreateElement("specs");
                string tmpSql = "";

                //速度快的库，应该先执行
                XmlElement spEle = null;
                // The first spec has usedb "0" and is built with forFormDBVar false.
                spEle = this.m_XmlDoc.CreateElement("spec");
                rootEle.AppendChild(spEle);
                spEle.SetAttribute("usedb", "0");   //执行（执行的过程中有获取参数的操作）
                // tmpSql is reused for both specs; _GetSql always overwrites it, so no text is
                // carried over from the first spec.
                this._GetSql(ref tmpSql, false);
                if (!String.IsNullOrEmpty(tmpSql))
                {
                    spEle.SetAttribute("sql", tmpSql);
                }
                // getSpec_ may already have created a params child, so the code below reuses it if
                // found and only creates one when it is missing.
                this.getSpec_(ref spEle, false);
                // FillerType 0 means the current user is the filler, so the user id must be
                // supplied as a parameter at run time.
                if (this.FillerType == 0)//若当前规则用户自动填报，则需要设置参数
                {
                    //增加数据库参数：{userid} -> model.userId
                    XmlElement pars = (XmlElement)spEle.SelectSingleNode("params");
                    if (pars == null)
                    {
                        pars = this.m_XmlDoc.CreateElement("params");
                        spEle.AppendChild(pars);
                    }
                    this._getSpec_newParam(ref pars, Enum_ParamType.esParamUserId, Enum_ExpDataType.esDTypeNum, cstUserIdParamName);
                }

                // The second spec has usedb "1" and is built with forFormDBVar true, so its SQL
                // also gets the joins from getSql_formVarInDB.
                spEle = this.m_XmlDoc.CreateElement("spec");
                rootEle.AppendChild(spEle);
                spEle.SetAttribute("usedb", "1");   //
                this._GetSql(ref tmpSql, true);
                if (!String.IsNullOrEmpty(tmpSql))
                {
                    spEle.SetAttribute("sql", tmpSql);
                }
                this.getSpec_(ref spEle, true);
                if (this.FillerType == 0)//若当前规则用户自动填报，则需要设置参数
                {
                    //
                    XmlElement pars = (XmlElement)spEle.SelectSingleNode("params");
                    if (pars == null)
                    {
                        pars = this.m_XmlDoc.CreateElement("params");
                        spEle.AppendChild(pars);
                    }
                    this._getSpec_newParam(ref pars, Enum_ParamType.esParamUserId, Enum_ExpDataType.esDTypeNum, cstUserIdParamName);
                }

                // The result has the shape <specs><spec usedb="0" .../><spec usedb="1"
                // .../></specs>.
                return rootEle.OuterXml;
            }
            catch (Exception ee)
            {
                this.SetErr("Error in cRuleNewCase.GetSpec_: " + ee.Message, CESEnum_ErrType.Customed, "");
                return "";
            }
        }

        /// <summary>
        /// 获取数据库查询语句
        /// </summary>
        /// <param name="s"></param>
        /// <param name="forFormDBVar">是否是用于Form的DbVar</param>
        private void _GetSql(ref string s, bool forFormDBVar = false)
        {
            Dictionary<string, string> selFlds = new Dictionary<string, string>();
            Dictionary<string, string> froms = new Dictionary<string, string>();
            List<string> whrs = new List<string>();
            List<string> havs = new List<string>();
            List<string> grpBys = new List<string>();

            // Sets whether expressions are parsed for form DB variables (1) or not (0) before any
            // parsing in this pass.
            this.m_oExp.FormDataIn = forFormDBVar ? 1 : 0;
            this.ClearAllExpr_();	//清空上一次执行规则可能残留的数据

            //
            this._GetSql_fillManner(ref selFlds);

            //
            this._GetSql_filter(ref whrs, ref havs);

            //
            this.getSql_procSysVar_case(ref froms, ref whrs);	//case系统变量

            //
            this.getSql_getFrom(ref froms, true);

            //
            this.getSql_getJoinRcId(ref whrs, froms);

            //
            if (forFormDBVar)
            {
                this.getSql_formVarInDB(ref froms, ref whrs);
            }

            //
            bool bNeedDistinct = false;
            // bNeedDistinct is set by getSql_getGroupBy and later decides whether ES_User.UserId
            // must join the group-by list.
            this.getSql_getGroupBy(ref bNeedDistinct, ref grpBys, null, false, "");

            //
            this._GetSql_complyUserName(ref selFlds, ref froms, ref whrs, bNeedDistinct, ref grpBys);

            //
            string str = "select ";
            // Keys of selFlds are column aliases and values are SQL expressions, joined with " as
            // ".
            str += Set2String_(selFlds, ",", true, " as ");
            // The from, where, group by and having clauses are each left out when nothing was
            // collected for them.
            if (froms.Count > 0)
            {
                str += " from " + Set2String_(froms, ",", true, " as ");
            }
            if (whrs.Count > 0)
            {
                str += " where " + Set2String_(whrs, " and ");
            }
            if (grpBys.Count > 0)
            {
                str += " group by " + Set2String_(grpBys, ",");
            }
            if (havs.Count > 0)
            {
                str += " having " + Set2String_(havs, ",");
            }

            s = str;
        }

        /// <summary>
        /// 如果指定了用户名的字段，要按情况做一些处理
        /// </summary>
        private void m_prepare_fillerRtfDef()
        {
            //
            if (this.FillerRtfId == 0)
            {
                // FillerRtfId 0 means no field records the filler name, so no definition is built.
                return;
            }

            // Built once and then cached; later calls return at once, which keeps changes made by
            // renaming.
            if (this.m_fillerRtf != null)
            {
                return;
            }

            //
            CESType_URuleFillRt fillerRtf = null;
            bool fillerRtfExist = false;
            // The nested loops search every table's fields and stop at the first field whose Id
            // matches; the flag breaks the outer loop.
            foreach (ESRtTable rtt in this.RtTables)
            {
                foreach (ESRtField rtf in rtt.Fields)
                {
                    if (rtf.Id != this.FillerRtfId)
                    {
                        continue;
                    }

                    fillerRtf = new CESType_URuleFillRt();
                    fillerRtf.RtfIdDest = rtf.Id;
                    fillerRtf.BaseType = rtf.BaseType;
                    fillerRtf.FldName = cRuleNewCase.cstUserNameDFName;
                    // The expression takes the form prefix.table.field, with the prefix text taken
                    // from GetErrMsg(6319).
                    fillerRtf.Expr = String.Format("{0}.{1}.{2}", this.GetErrMsg(6319), rtt.Name, rtf.Name);
                    fillerRtfExist = true;

                    break;
                }

                if (fillerRtfExist)
                {
                    break;
                }
            }
            if (!fillerRtfExist)
            {
                // No match stops compilation; GetSpec_ catches this and reports it through SetErr.
                throw new ESUserInputException(String.Format("Can not find definition of field [{0}] which stands for the name of filler.", this.FillerRtfId));
            }

            //
            this.m_fillerRtf = fillerRtf;
        }

        /// <summary>
        /// 填报方式；解析过滤条件内的公式
        /// </summary>
        /// <param name="selFlds"></param>
        private void _GetSql_fillManner(ref Dictionary<string, string> selFlds)
        {
            // One extra pass is added for the filler field. For example, 3 fill-manner items with
            // FillerType 1 and FillerRtfId 7 give fCount 4: i 0 to 2 read items and i 3 uses
            // m_fillerRtf.
            int fCount = this.FillManner.Count;
            if (this.FillerType == 1 && this.FillerRtfId != 0)
            {
                //需要把this.m_fillerRtf作为一个EwFillManner用于下面的解析
                fCount++;
            }

            //
            XmlElement oneManXEle = null;
            string str = "";
            bool bAggregate = false;//expr是否全是聚合函数
            XmlElement expXEle = null;
            CESType_URuleFillRt fillMan = null;
            string dfName = "";
            for (int i = 0; i < fCount; i++)
            {
                //dfName
                if (this.FillerType == 1 && this.FillerRtfId != 0 && i == fCount - 1)
                {	//用于新建实例时名名字的DTField
                    // Relies on m_fillerRtf having been built by _PreCompile before _GetSql runs.
                    fillMan = this.m_fillerRtf;
                    dfName = cRuleNewCase.cstUserNameDFName;
                }
                else
                {
                    fillMan = this.FillManner.Item(i);
                    // The alias comes from the destination field id, so RtfIdDest 12 gives F12.
                    // Two items with the same id would make selFlds.Add throw.
                    dfName = "F" + fillMan.RtfIdDest.ToString();
                }

                //解析各个Fm
                this._ParseExpression(ref this.m_oAllExpr, fillMan.Expr, fillMan.BaseType, ref str, ref bAggregate, ref expXEle);

                //
                oneManXEle = this.m_XmlDoc.CreateElement("fld");
                oneManXEle.SetAttribute("baseType", ((Int32)fillMan.BaseType).ToString());
                oneManXEle.SetAttribute("expr", fillMan.Expr);
                oneManXEle.SetAttribute("fldIdDest", fillMan.RtfIdDest.ToString());
                oneManXEle.SetAttribute("fldName", fillMan.FldName);					//fldName（主要用于tips取得名字失败时从字段表从取）
                oneManXEle.SetAttribute("finalSql", str);
                // Each fld element holds the source expression and the SQL it produced, and is
                // then handed to SetVarInfo_ under "select".
                oneManXEle.AppendChild(expXEle);

                //
                this.SetVarInfo_(oneManXEle, "select");
                selFlds.Add(dfName, str);
            }
        }

        /// <summary>
        /// 解析过滤条件内的公式
        /// </summary>
        /// <param name="whrs"></param>
        /// <param name="havs"></param>
        private void _GetSql_filter(ref List<string> whrs, ref List<string> havs)
        {
            string tmpFilterCond = this.FilterCond;
            if (String.IsNullOrEmpty(tmpFilterCond))
            {
                return;
            }

            string str = "";
            string strHav = "";
            // The filter is parsed as a boolean and split into a where part and a having part;
            // either can be empty.
            this._ParseExpression(ref this.m_oAllExpr, tmpFilterCond, ClESRule.ESRuleDataType.esDTypeBool, ref str, ref strHav, "where");

            //
            if (!String.IsNullOrEmpty(str))
            {
                whrs.Add(str);
            }
            if (!String.IsNullOrEmpty(strHav))
            {
                havs.Add(strHav);
            }
        }

        /// <summary>
        /// 处理用户名、用户Id字段的产生过程 
        /// </summary>
        /// <param name="selFlds"></param>
        /// <param name="froms"></param>
        /// <param name="whrs"></param>
        /// <param name="bNeedDistinct"></param>
        /// <param name="grpBys"></param>
        private void _GetSql_complyUserName(ref Dictionary<string, string> selFlds, ref Dictionary<string, string> froms, ref List<string> whrs, bool bNeedDistinct, ref List<string> grpBys)
        {
            // The filler-name column exists only when FillerType is 1 and FillerRtfId is set, so
            // in all other cases this returns unchanged.
            if (!selFlds.ContainsKey(cRuleNewCase.cstUserNameDFName))
            {
                return;
            }

            //
            froms.Add("ES_User", "ES_User");

            //
            selFlds.Add(cRuleNewCase.cstUserIdDFName, "ES_User.UserId");

            //
            whrs.Add(String.Format("ES_User.UserName={0}", selFlds[cRuleNewCase.cstUserNameDFName]));

            //
            if (bNeedDistinct)
            {
                // When the query is grouped, UserId is added to the group-by list so it can still
                // be selected without an aggregate.
                grpBys.Add("ES_User.UserId");
            }
        }

        /// <summary>
        /// 生成规则的描述
        /// </summary>
        public void MakeDesc()
        {
            //
            string strWhen = this._makeDesc_uruleTrigger();

            //
            string strWhr = this._makeDesc_where();

            //
            this._makeDesc_getDataFromWhere(ref strWhen, strWhr);

            //
            string gRt = "<" + this.RtNameDest + ">";

            //
            string strNewWhatAndWhere = strWhen + cRuleBase.cstRtn + this.GetErrMsg(35817) + gRt + ": ";//'新建案件'

            //
            string expr = this._makeDesc_fillManner(this.FillManner.Desc, ref strNewWhatAndWhere);

            //
            XmlElement e = this.m_XmlDoc.CreateElement("desc");
            // The text is the trigger text, a line break, the new-case label with <RtNameDest> and
            // a colon, plus the fill-manner text that _makeDesc_fillManner appended through the
            // ref argument.
            e.SetAttribute("txt", strNewWhatAndWhere);

            //
            this._makeDesc_newRGBNode(ref e, gRt, 255, 0, 0);
            if (!String.IsNullOrEmpty(strWhr))
            {
                this._makeDesc_newRGBNode(ref e, strWhr, 0, 128, 0);
            }
            this._makeDesc_newRGBNode(ref e, expr, 0, 0, 255);

            //
            this.RuleDesc = e.OuterXml;
        }

        /// <summary>
        /// 转换为XmlElement
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        internal XmlElement ToXmlElement(XmlDocument doc)
        {
            // Booleans are written as "1"/"0" and enums as their integer values.
            XmlElement rule = doc.CreateElement("Rule");

            rule.SetAttribute("RuleName", this.RuleName);
            rule.SetAttribute("RuleType", ((Int32)this.RuleType).ToString());
            rule.SetAttribute("FilterCond", this.FilterCond);
            rule.SetAttribute("Op", this.Op);
            rule.SetAttribute("AppOrder", this.AppOrder.ToString());
            rule.SetAttribute("DBType", ((Int32)this.DbType).ToString());

            rule.SetAttribute("RtNameDest", this.RtNameDest);
            rule.SetAttribute("FillerType", this.FillerType.ToString());
            rule.SetAttribute("IfQuickOpen", this.IfQuickOpen ? "1" : "0");
            rule.SetAttribute("AutoCommit", this.AutoCommit ? "1" : "0");
            // These are the same values as FillerFldName and FillerDtName.
            rule.SetAttribute("rtfName", this.m_sRtfName);
            rule.SetAttribute("DTName", this.m_sDTName);

            rule.SetAttribute("UseIsNull", this.UseIsNull ? "1" : "0");
            rule.SetAttribute("DistinctFromSelf", this.DistinctFromSelf ? "1" : "0");
            rule.SetAttribute("AppHide", this.AppHide ? "1" : "0");
            rule.SetAttribute("AppMenu", this.AppMenu ? "1" : "0");
            rule.SetAttribute("AppVBA", this.AppVBA ? "1" : "0");
            rule.SetAttribute("RuleRemark", this.RuleRemark);
            rule.SetAttribute("ReSave", this.ReSave ? "1" : "0");

            //
            rule.AppendChild(this.FillManner.ToXmlElement(doc));

            return rule;
        }

        #endregion // #region 生成各种设置数据	
    } // #region class cRuleNewCase
}
