/*
 * Runs stored rules whose XML specs carry SQL and parameter lists, resolved against a context set
 * by InitForApp (rtId, userId, rcId, kk, task name). Callers queue rules with AppendRules or
 * AppendRuleObj and take them one at a time with Pop. Query rules go to ApplyQry, which runs the
 * SQL through _getRecordset_ and writes the rows into local tables keyed by kk through the lazily
 * created assist accessor; other rule kinds go to ApplyRule_. The parsers share m_xmlDoc, and each
 * LoadXml replaces its contents. Other entry points build report variable lists, fill text
 * templates and write CAX output files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using System.Xml;
using ObraVan;

public partial class cRuleAgent : BaseDBOperator
{
    private const int spec_error = 37200;
    /// <summary>
    /// The same four-character text "*+-=" is written inline as the separator when _processPicLink_
    /// joins "site|name" entries and when _parsePaths_ splits them again, so those two places must
    /// stay in step.
    /// </summary>
    private const string cst_blankExcelServerRc1 = "*+-=";

    #region 成员
    /// <summary>
    /// Separators for the InputVar setter. Entries are split on InputVarSpiltChar1, then each entry
    /// on InputVarSpiltChar2, so with the defaults "a:1,b:2" yields a→"1" and b→"2". Both are
    /// public fields, so a caller may change them before assigning InputVar.
    /// </summary>
    public string InputVarSpiltChar1 = ",";
    public string InputVarSpiltChar2 = ":";
    /// <summary>
    /// GetIndexSpec_ checks this dictionary before m_oUserInfo. A system variable found here is
    /// used as is and never triggers a reload of user info. It is internal, so it is filled from
    /// outside this class.
    /// </summary>
    internal Dictionary<string, object> m_oUserInfoForUty = new Dictionary<string, object>();
    /// <summary>
    /// Run context written by InitForApp and read by nearly every parse and fill step. Its fields
    /// keep their last values until something overwrites them.
    /// </summary>
    private UserProps m_tUserProps = new UserProps();
    /// <summary>
    /// Pop sets this to the popped rule when it is a cRuleQry and to null otherwise. ApplyQry and
    /// the fill helpers read it without a guard, so a query rule must have been popped before they
    /// run.
    /// </summary>
    private cRuleQry m_oRuleQry;

    /// <summary>
    /// Shared document used by _xGetRuleElement, getRepVar, GetRepVarInRules, CheckRulesRtts and
    /// _getCaxTabDef_. Elements created through it but never appended, as in GetRepVarInRules,
    /// survive later LoadXml calls. The loaded tree itself is replaced by each load.
    /// </summary>
    private XmlDocument m_xmlDoc = new XmlDocument();

    /// <summary>
    /// Values for the current user, keyed by parameter or system-variable name. _getUserInfo_
    /// refills it, and _pszGetParams and GetIndexSpec_ read it.
    /// </summary>
    private Dictionary<string, object> m_oUserInfo = new Dictionary<string, object>();
    /// <summary>
    /// Rules waiting to run. They are kept in AppOrder order unless rule cycling or
    /// useAppOrder=false puts them in arrival order. The list is keyed by RuleId, so an id appears
    /// at most once.
    /// </summary>
    private RuleList m_oRuleDeque = new RuleList();
    /// <summary>
    /// Rules already popped while rule cycling is off. AppendRuleObj ignores any rule whose id is
    /// here, so each such rule runs at most once until Reset clears the bin.
    /// </summary>
    private RuleList m_tRecycleBin = new RuleList();
    /// <summary>
    /// Cache of procedure definitions keyed by rule id. _f_getProcParams_ fills it; the fill
    /// helpers read it through ParamSet.atf() when a procedure query has no fill items of its own.
    /// </summary>
    private cRuleProcedures m_oRuleProcs = new cRuleProcedures();
    /// <summary>
    /// 存储临时数据
    /// </summary>
    private Dictionary<string, BOTable> m_tDestTables = new Dictionary<string, BOTable>();
    /// <summary>
    /// Target table for query results. _prepareFillTable rebuilds it on each ApplyQry from the fill
    /// settings of the current query rule.
    /// </summary>
    private BOTable m_oLocalCT;
    /// <summary>
    /// Input variable values by name, filled by the InputVar setter or AppendInputVar. They are
    /// read when a parameter has the input-variable symbol, and the lookup uses that parameter's
    /// desc attribute.
    /// </summary>
    private Dictionary<string, string> m_oInputVar = new Dictionary<string, string>();
    /// <summary>
    /// Accessor to the local database named by m_sLocalDbKey. _getLocalAssit creates it once and
    /// then reuses it, including for the transactions ApplyQry opens.
    /// </summary>
    private IDBAccessor m_oAssistDba;

    private LocalDB m_oLocalDB = new LocalDB();
    /// <summary>
    /// Cache for _getRealDb, mapping a folder name to "DataSrc&amp;Catalog" text, or to an empty
    /// string when no separate data source is found. Empty results are cached too.
    /// </summary>
    private Dictionary<string, string> m_tPicOrLinkRealDB = new Dictionary<string, string>();
    #endregion

    #region 对外属性
    /// <summary>
    /// True once every queued rule has been popped, which is the usual stop test for a Pop loop.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            return m_oRuleDeque.Count == 0;
        }
    }

    public string InputVar
    {
        set
        {
            // Assigning replaces the whole map, so an empty or null value leaves no input
            // variables at all.
            m_oInputVar.Clear();
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            string[] vAry2;
            // Entries without the second separator are dropped. Only the first two pieces of an
            // entry are used, so "a:1:2" stores "1". A repeated name makes Dictionary.Add throw
            // ArgumentException.
            foreach (string v in value.Split(new string[] { InputVarSpiltChar1 }, StringSplitOptions.None))
            {
                vAry2 = v.Split(new string[] { InputVarSpiltChar2 }, StringSplitOptions.None);
                if (vAry2.Length > 1)
                {
                    m_oInputVar.Add(vAry2[0], vAry2[1]);
                }
            }
        }
    }

    /// <summary>
    /// Inserts or overwrites, unlike the InputVar setter, which throws on a repeated name.
    /// </summary>
    public void AppendInputVar(string name, string value)
    {
        if (m_oInputVar.ContainsKey(name))
        {
            m_oInputVar[name] = value;
            return;
        }
        m_oInputVar.Add(name, value);
    }
    #endregion

    #region 8个连接事件
    /// <summary>
    /// The four-argument Connect runs first and m_sLocalDbKey is read only afterwards. When the key
    /// is non-empty, the same connection state and key are passed on to m_oLocalDB.dce.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        Connect(st, otherDB, localDbKey, "");
        if (!string.IsNullOrEmpty(m_sLocalDbKey))
        {
            m_oLocalDB.dce(st, m_sLocalDbKey);
        }
    }
    #endregion 8个连接事件

    #region 通用属性存取
    /// <summary>
    /// After clearing, GetIndexSpec_ finds its system variables missing and reloads user info on
    /// its next call.
    /// </summary>
    public void ClearUserInfo()
    {
        m_oUserInfo.Clear();
    }
    #endregion

    #region 通用功能
    /// <summary>
    /// 携带参数应用规则，参数受“参数符号”“基本类型”等多方面因素影响
    /// </summary>
    /// <param name="rtId"></param>
    /// <param name="userId"></param>
    /// <param name="rcId"></param>
    /// <param name="kk"></param>
    /// <param name="taskName"></param>
    public void InitForApp(string rtId = "", int userId = 0, string rcId = "",
        string kk = "", string taskName = "", ESRtTables rtts = null,
        cRules rules = null, bool getRuleCycle = true)
    {
        // Each argument replaces the stored value only when it is non-empty, non-zero or non-null.
        // A call such as ApplySimple, which passes an empty rcId, therefore keeps the rcId of an
        // earlier call. A non-empty rtId reloads the rule-cycle flag (unless getRuleCycle is
        // false) and the table definitions (unless rtts is supplied).
        if (!string.IsNullOrEmpty(rtId))
        {
            m_tUserProps.m_sCurRtId = rtId;
            if (getRuleCycle)
            {
                _pszGetUserProps_RuleCycle(rtId);
            }
            if (rtts != null)
            {
                m_tUserProps.m_oRtts = rtts;
            }
            else
            {
                _pszGetRtts_Simple(rtId);
            }
        }
        // Zero means keep the current user, which is how AnswerIsTrue runs under whatever user was
        // set before.
        if (userId != 0 && userId != m_tUserProps.m_iUserId)
        {
            m_tUserProps.m_iUserId = userId;
        }
        if (!string.IsNullOrEmpty(rcId))
        {
            m_tUserProps.m_sRcId = rcId;
        }
        if (!string.IsNullOrEmpty(kk))
        {
            m_tUserProps.m_sKk = kk;
        }
        if (!string.IsNullOrEmpty(taskName))
        {
            m_tUserProps.m_sTaskName = taskName;
        }
        if (rules != null)
        {
            m_tUserProps.m_oRules = rules;
        }
    }

    /// <summary>
    /// Loads the table definitions of rtId from the local database when a local key is set,
    /// otherwise through the current connection. A null result throws ESProgException with the
    /// repository's error text and leaves m_oRtts unchanged.
    /// </summary>
    private void _pszGetRtts_Simple(string rtId)
    {
        ESRtTables rtts = null;

        ESRtTableRepo rtRepo = new ESRtTableRepo();
        if (string.IsNullOrEmpty(m_sLocalDbKey))
        {
            rtRepo.Connect(m_oConnState);
        }
        else
        {
            rtRepo.ConnectLocal(m_sLocalDbKey);
        }
        rtts = rtRepo.GetRtTablesOnRt(rtId, true);
        if (rtts == null)
        {
            throw new ESProgException(rtRepo.ErrDescription);
        }
        m_tUserProps.m_oRtts = rtts;
    }

    /// <summary>
    /// Reads the RuleCycle property of the item with id rtId, either by id through the connection
    /// or, with a local key, by filling a cTmp that carries only RtId through GetProp_Local. The
    /// flag decides how Pop and AppendRuleObj treat repeated rules.
    /// </summary>
    private void _pszGetUserProps_RuleCycle(string rtId)
    {
        cTmpRepo rep = new cTmpRepo();
        cTmp temp = null;
        if (string.IsNullOrEmpty(m_sLocalDbKey))
        {
            rep.Connect(m_oConnState);
            temp = rep.GetOne(rtId, CESEnum_KeyName.esById, false, false);
        }
        else
        {
            temp = new cTmp();
            temp.RtId = rtId;
            rep.GetProp_Local(m_sLocalDbKey, ref temp);
        }
        // The flag is read from temp.Prop, whichever of the two paths loaded it.
        m_tUserProps.m_bRuleCycle = temp.Prop.RuleCycle;
    }
    #endregion 通用功能

    #region 解析规则
    /// <summary>
    /// 供报表使用
    /// </summary>
    /// <param name="distinctFromSelf">宽松与严格模式，宽松模式下，如果空白行无需对KK去重</param>
    /// <returns></returns>
    public IESRecordset ApplySimple(string spec,
        int pageSize = 0, int pageNo = 1, string whereAppend = "",
        string ordBy = "", string rtId = "", string kk = "",
        ESRtTables rtts = null,
        bool distinctFromSelf = true)
    {
        // Runs under the logged-in user. rcId and task name are passed empty, so they keep their
        // earlier values. Results come back without extra ordering unless ordBy is given.
        InitForApp(rtId, m_oConnState.loginInfo.userId, "", kk, "", rtts);
        int i = 0;
        return _getRecordset_(spec, ref i, pageSize, pageNo, whereAppend, ordBy, "",
            false, false, false, distinctFromSelf);
    }

    /// <summary>
    /// Same as the first overload, but it returns the total row count through totalRowCount and
    /// lets the caller set notUseOffset. Table definitions are always loaded from rtId here, never
    /// supplied.
    /// </summary>
    public IESRecordset ApplySimple(string spec, ref int totalRowCount,
        int pageSize = 0, int pageNo = 1, string whereAppend = "",
        string orderBy = "", string rtId = "", string kk = "",
        bool notUseOffset = false)
    {
        InitForApp(rtId, m_oConnState.loginInfo.userId, "", kk);
        return _getRecordset_(spec, ref totalRowCount, pageSize, pageNo, whereAppend,
            orderBy, "", false, false, notUseOffset);
    }

    private IESRecordset _getRecordset_(string specXml,
        ref int totalRowCount, int pageSize = 0, int pageNo = 1, string whereAppend = "",
        string ordBy = "", string dsName = "", bool showRnInTitles = false,
        bool forMatching = false, bool notUseOffset = false, bool distinctFromSelf = true)
    {
        // Steps, in order: optionally copy CAX tables into m_oDba, then parse the spec into SQL
        // variants and parameters, which also runs the per-table checks of _pszGetRtts. Next, put
        // rcId in place of @rcid and append the where and order-by text. Finally, bind parameters
        // with MakeSql, wrap Oracle match queries, and fetch one page. The returned recordset
        // belongs to the caller.
        try
        {
            IESRecordset rs = null;
            string sql = "";
            cESParams ps = new cESParams();

            // Only CAX queries pass dsName. The copy's bool result is not checked here; failures
            // are recorded through SetErr.
            if (!string.IsNullOrEmpty(dsName))
            {
                _f_getInfoFrmLocalDb(m_oDba, specXml, dsName);
            }

            oBaseSql oBSql = new oBaseSql();
            _pszParseSpec_(specXml, ref oBSql, ref ps, false, false, distinctFromSelf);
            sql = oBSql.m_sSql;
            // A spec without a sql attribute is raised as a program error, not as user input.
            if (string.IsNullOrEmpty(sql))
            {
                throw new ESProgException("there is no sql in spec node.");
            }
            // Every "@rcid" is replaced by a quoted literal with single quotes doubled, so rcId
            // ab'c becomes 'ab''c'. This runs before MakeSql, so the spec's own parameters are
            // untouched, and the match is case-sensitive.
            sql = sql.Replace("@rcid", "'" + m_tUserProps.m_sRcId.Replace("'", "''") + "'");

            if (!string.IsNullOrEmpty(whereAppend))
            {
                _appendWhereClause(ref sql, whereAppend);
            }

            if (!string.IsNullOrEmpty(ordBy))
            {
                // Ordering is skipped only when the database is Oracle and ordBy contains "rn" as
                // a substring. On Oracle with MarkMatchOnly, the rn column comes from the wrapper
                // added further down.
                if (!DBHelper.IsOracle(oBSql.DbmsType) || ordBy.IndexOf("rn") <= -1)
                {
                    //报表存储过程时，不能加order by
                    bool reBak = sql.EndsWith(";set nocount off;");
                    // A trailing ";set nocount off;" is cut off before the order by is added and
                    // put back afterwards, so the ORDER BY lands inside the statement and not
                    // after the terminator.
                    if (reBak)
                    {
                        sql = sql.Replace(";set nocount off;", "");
                    }
                    // showRnInTitles and forMatching arrive as appendCommaIfNotExists and
                    // beforeOrderBy. ApplyQry's match path sets both, which puts "rn" in front of
                    // any existing ordering.
                    _appendOrderBy(ref sql, ordBy, showRnInTitles, forMatching);
                    if (reBak)
                    {
                        sql += ";set nocount off;";
                    }
                }
            }
            // Runs after all text edits, so the where, order by and @rcid changes are already in
            // the text that the parameters are merged into.
            sql = SqlHelper.MakeSql(sql, ps, oBSql.DbmsType, oBSql.DsName);
            // The spec's query becomes subquery a, joined to the temp table TempTabName on the
            // MatchRtfIds condition text. nvl turns a null b.rn into 0.
            if (DBHelper.IsOracle(oBSql.DbmsType) && (oBSql.MarkMatchOnly))
            {
                sql = string.Format("select a.*,nvl(b.rn,0) as rn from ({0}) a, {1} b where {2}", sql, oBSql.TempTabName, oBSql.MatchRtfIds);
            }
            // getPageData fills totalRowCount.
            rs = SqlHelper.getPageData(m_oDba, sql, pageSize, pageNo, ref totalRowCount, st.dbMajorVersion, true, notUseOffset);
            return rs;
        }
        catch (ESUserInputException ex)
        {
            throw ex;
        }
        catch (Exception ex)
        {
            // A failure mentioning STRING_AGG when st.dbMajorVersion is below 868 is replaced by a
            // message built with em.gby and em.gbz naming the function. Every other non-user error
            // is rethrown as ESProgException with the method name prefixed, which loses the caught
            // exception's type.
            if (ex.Message.Contains("STRING_AGG") && st.dbMajorVersion < 868)
            {
                string msg = em.gby("R35635", "函数 @ 需要 SQL Server 2017 及以上版本支持");
                string funcName = em.gby("R6162", "字符串聚合");
                throw new ESProgException("Error in cRuleAgent.getRecordset_: " + em.gbz(msg, new string[] { funcName }));
            }
            throw new ESProgException("Error in cRuleAgent.getRecordset_: " + ex.Message);
        }
    }

    /// <summary>
    /// Tries, in order: extend an existing " where ", insert a new WHERE before " group by ",
    /// insert it before " order by ", or append it at the end. "select * from t where a=1" with
    /// "b=2" gives "select * from t where b=2 and a=1". "select * from t group by x" gives "select
    /// * from t where b=2 group by x". Searches take the first occurrence, so a WHERE inside a
    /// subquery is the one extended.
    /// </summary>
    private void _appendWhereClause(ref string sql, string whereAppend)
    {
        if (_appendClause(ref sql, " where ", whereAppend + " and "))
        {
            return;
        }
        if (_appendClause(ref sql, " group by ", " where " + whereAppend, true))
        {
            return;
        }
        if (_appendClause(ref sql, " order by ", " where " + whereAppend, true))
        {
            return;
        }
        // When there is no where, group by or order by, the condition is simply appended.
        sql = sql + " where " + whereAppend;
    }

    /// <summary>
    /// Searches for strSearch case-insensitively; a match at index 0 is ignored because only i &gt;
    /// 0 counts. With before=false the text goes right after the token, with before=true right in
    /// front of it. For example, "x where y" with " where " and "z and " gives "x where z and y".
    /// Returns whether anything was inserted.
    /// </summary>
    private bool _appendClause(ref string sql, string strSearch, string strAppend, bool before = false)
    {
        bool ret = false;
        int i = sql.ToLower().IndexOf(strSearch.ToLower());

        if (i > 0)
        {
            if (before)
            {
                sql = sql.Substring(0, i) + strAppend + sql.Substring(i);
            }
            else
            {
                sql = sql.Substring(0, i + strSearch.Length) + strAppend + sql.Substring(i + strSearch.Length);
            }
            ret = true;
        }
        return ret;
    }

    /// <summary>
    /// When sql already has " order by a", there are three outcomes. With no flags, the existing
    /// ordering and everything after it is replaced ("... order by rn"). With
    /// appendCommaIfNotExists only, ordBy is added at the end ("... order by a,rn"). With both
    /// flags it goes first ("... order by rn,a"). Without an existing ORDER BY the clause is simply
    /// appended.
    /// </summary>
    private void _appendOrderBy(ref string sql, string ordBy,
        bool appendCommaIfNotExists = false, bool beforeOrderBy = false)
    {
        string tmpSql = sql;
        int pos = tmpSql.IndexOf(" order by ", StringComparison.OrdinalIgnoreCase);
        if (pos >= 0)
        {
            string tmp1 = "";
            string tmp2 = "";
            tmp1 = sql.Substring(0, pos);
            tmp2 = sql.Substring(pos + " order by ".Length);
            if (appendCommaIfNotExists)
            {
                if (beforeOrderBy)
                {
                    sql = tmp1 + " order by " + ordBy + "," + tmp2;
                }
                else
                {
                    sql = sql + "," + ordBy;
                }
            }
            else
            {
                sql = tmp1 + " order by " + ordBy;
            }
            return;
        }
        sql = sql + " order by " + ordBy;
    }

    /// <summary>
    /// 解析规则
    /// </summary>
    /// <param name="specXml"></param>
    /// <param name="bSql"></param>
    /// <param name="ps"></param>
    /// <param name="isRequest">请求字典表时，不需要参数</param>
    private void _pszParseSpec_(string specXml, ref oBaseSql bSql, ref cESParams ps,
        bool isRequest = false,
        bool bak = false, bool distinctFromSelf = true,
        IDBAccessor dba = null)
    {
        // useDb is true only when bak is false and a kk is known. _xGetRuleElement then turns it
        // into the usedb attribute value of the spec variant to use.
        try
        {
            bool useDb = !bak;
            if (string.IsNullOrEmpty(m_tUserProps.m_sKk))
            {
                useDb = false;
            }
            XmlElement elem = _xGetRuleElement(specXml, useDb);
            // Fills every SQL variant of oBaseSql from the element's attributes. Parameters are
            // resolved right after, from the same element.
            bSql.ParseSpec(elem);
            //3，根据参数符号，将参数与取值关联
            _pszGetParams(elem, ref ps);
            // isRequest skips the table checks of _pszGetRtts. When a query rule is current, its
            // IsDistinctFromSelf overrides the distinctFromSelf argument.
            if (!isRequest)
            {
                bool dis = distinctFromSelf;
                if (m_oRuleQry != null)
                {
                    dis = m_oRuleQry.IsDistinctFromSelf;
                }
                _pszGetRtts(elem, Enum_RuleType.eRuleQry, dis, dba);
            }
        }
        catch (ESUserInputException ex)
        {
            // ESUserInputException passes through unchanged; anything else is rethrown as
            // ESProgException with a method prefix.
            throw ex;
        }
        catch (Exception ex)
        {
            throw new ESProgException("Error in cRuleAgent.parseSpec_: " + ex.Message);
        }
    }

    /// <summary>
    /// Variant used by most rule kinds. It reads only the sql attribute and passes RuleType on, so
    /// _pszGetRtts can flag new-case and new-word rules. Unlike the oBaseSql overload, it lets
    /// ESProgException through and wraps everything else.
    /// </summary>
    internal void _pszParseSpec_(string specXml, ref string sql, ref cESParams ps,
        bool isRequest = false, bool bak = false, bool distinctFromSelf = true,
        IDBAccessor dba = null, Enum_RuleType RuleType = Enum_RuleType.eRuleQry)
    {
        try
        {
            bool useDb = !bak;
            if (string.IsNullOrEmpty(m_tUserProps.m_sKk))
            {
                useDb = false;
            }
            XmlElement elem = _xGetRuleElement(specXml, useDb);
            // Only the main sql attribute is read; the backup, select and resave variants are not
            // used on this path.
            sql = Pubfunc.getNodeAttr(elem, "sql", "");
            _pszGetParams(elem, ref ps);
            if (!isRequest)
            {
                bool dis = distinctFromSelf;
                if (m_oRuleQry != null)
                {
                    dis = m_oRuleQry.IsDistinctFromSelf;
                }
                _pszGetRtts(elem, RuleType, dis, dba);
            }
        }
        catch (ESProgException ex)
        {
            throw ex;
        }
        catch (Exception ex)
        {
            throw new ESProgException("Error in cRuleAgent.parseSpec_: " + ex.Message);
        }
    }

    /// <summary>
    /// Binds one parameter per child of &lt;params&gt;, chosen by its paramsymbol. Values for
    /// field-symbol parameters are fetched first, all together, by _applySpecParam_. The others
    /// come from user info, m_tUserProps, input variables or the connection. A missing or empty
    /// &lt;params&gt; leaves ps unchanged, and a symbol not listed in the switch binds nothing.
    /// </summary>
    private void _pszGetParams(XmlElement elem, ref cESParams ps)
    {
        XmlElement paramsElem = (XmlElement)elem.SelectSingleNode("params");
        if (paramsElem == null)
        {
            return;
        }

        if (paramsElem.ChildNodes.Count == 0)
        {
            return;
        }
        Dictionary<string, cRuleAgent.ParamWithId> paramsWithIds = new Dictionary<string, cRuleAgent.ParamWithId>();
        _applySpecParam_(paramsElem, ref paramsWithIds);

        Enum_ParamType pt = Enum_ParamType.esParamRtfId;
        Enum_ExpDataType edt = Enum_ExpDataType.esDTypeNone;
        string paramName = "";
        string desc = "";
        string rtfIdKey = "";

        ParamWithId oParam = null;
        object oValue = null;
        bool valueIsNull = false;

        foreach (XmlElement paramElem in paramsElem.ChildNodes)
        {
            _pszGetParamInfo(paramElem, ref pt, ref edt, ref paramName, ref desc);

            switch (pt)
            {
                case Enum_ParamType.esParamUser:
                    // User info is reloaded for every user-symbol parameter, then read by
                    // paramName. A name that is not present makes the indexer throw
                    // KeyNotFoundException, which the caller wraps.
                    _getUserInfo_(m_tUserProps.m_iUserId, false, m_oConnState.loginInfo.sesId);
                    DBHelper.SetColObject(ref ps, paramName, m_oUserInfo[paramName],
                        DBHelper.ConvertExpType2DataType((int)edt));
                    break;
                case Enum_ParamType.esParamTaskName:
                    DBHelper.SetCol(ref ps, paramName, m_tUserProps.m_sTaskName);
                    break;
                // Input variables are looked up by desc, not paramName. An absent one is bound as
                // an empty string with the null flag set.
                case Enum_ParamType.esParamInputVar:
                    if (m_oInputVar.ContainsKey(desc))
                    {
                        valueIsNull = false;
                        oValue = m_oInputVar[desc];
                    }
                    else
                    {
                        valueIsNull = true;
                        oValue = "";
                    }
                    DBHelper.SetColObject(ref ps, paramName, oValue,
                        DBHelper.ConvertExpType2DataType((int)edt), valueIsNull);
                    break;
                case Enum_ParamType.esParamRtfId:
                    // The dictionary key is paramName without its first and last characters, so
                    // {F12} gives F12, matching the F-column names that _applySpecParam_ stored. A
                    // field with no cached value makes the lookup throw KeyNotFoundException.
                    rtfIdKey = paramName.Substring(1, paramName.Length - 2);
                    oParam = paramsWithIds[rtfIdKey];
                    DBHelper.SetColObject(ref ps, paramName, oParam.m_oParamVal,
                        oParam.m_edt, oParam.m_bIsNull);
                    break;
                case Enum_ParamType.esParamRcId:
                    DBHelper.SetCol(ref ps, paramName, m_tUserProps.m_sRcId);
                    break;
                case Enum_ParamType.esParamUserId:
                    // The user id is bound with string type, not as an integer.
                    DBHelper.SetCol(ref ps, paramName, m_tUserProps.m_iUserId, ESDataTypes.dci_string);
                    break;
                case Enum_ParamType.esParamNow:
                    // Now and today bind the text returned by dbFuncSpec, not a value computed in
                    // this process.
                    DBHelper.SetCol(ref ps, paramName, dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), ESDataTypes.dci_datetime, false, null, true);
                    break;
                case Enum_ParamType.esParamToday:
                    DBHelper.SetCol(ref ps, paramName, dbFuncSpec(CESEnum_dbFunc.dbfSysDate), ESDataTypes.dci_datetime, false, null, true);
                    break;
                case Enum_ParamType.esParamAppId:
                    DBHelper.SetCol(ref ps, paramName, m_oConnState.loginInfo.appId, ESDataTypes.dci_int);
                    break;
                // Only the name equal to cRuleBase.cst_SysVar_WebApiBody gets a value, always an
                // empty string; any other name with this symbol binds nothing.
                case Enum_ParamType.esParamWebApiBody:
                    if (paramName == cRuleBase.cst_SysVar_WebApiBody)
                    {
                        DBHelper.SetCol(ref ps, paramName, "");
                    }
                    break;
                case Enum_ParamType.esParamProcParams:
                    // _f_getProcParams_ sets m_sProcParams, so that call must run before the spec
                    // is parsed; otherwise whatever value the last call left is bound.
                    DBHelper.SetCol(ref ps, paramName, m_tUserProps.m_sProcParams, ESDataTypes.dci_string, false, null, true);
                    break;
            }
        }
    }

    /// <summary>
    /// For each &lt;t&gt; under &lt;rtts&gt;, this reads its id and headMark (default -1) and joins
    /// the non-zero ids of its &lt;f&gt; children with commas. It also notes any &lt;f&gt; with id
    /// 0 and any &lt;f&gt; named "cn", and reads an optional integer useTrans. All of it, with kk,
    /// the local key and the new-case/new-word flag, goes to the ESRtTableRepo's com call. A false
    /// result throws ESUserInputException with the repository's message.
    /// </summary>
    private void _pszGetRtts(XmlElement elem, Enum_RuleType eRuleType = Enum_RuleType.eRuleQry,
        bool requestDistinctFromSelf = true, IDBAccessor dba = null,
        bool checkRtInConfig = false)
    {
        XmlNode rttNodes = elem.SelectSingleNode("rtts");
        if (rttNodes == null)
        {
            return;
        }

        if (rttNodes.ChildNodes.Count == 0)
        {
            return;
        }

        int useTrans = -1;
        int rttId = 0;
        int rtfId = 0;
        bool hasRt0 = false;
        bool hasCn = false;
        int headMark = 0;

        ESRtTableRepo ob = new ESRtTableRepo();
        IDBAccessor dba2 = dba == null ? m_oDba : dba;
        string rtfIds = "";
        foreach (XmlElement rttElem in rttNodes.ChildNodes)
        {
            rttId = Pubfunc.getNodeAttr(rttElem, "id", 0);
            headMark = Pubfunc.getNodeAttr(rttElem, "headMark", -1);
            rtfIds = "";
            hasCn = false;
            // Children with ids 3, 0 and 5 build ",3,5" (trimmed below to "3,5") and set hasRt0.
            // The name test is independent of the id.
            foreach (XmlElement rtfElem in rttElem.ChildNodes)
            {
                rtfId = Pubfunc.getNodeAttr(rtfElem, "id", 0);
                if (rtfId == 0)
                {
                    hasRt0 = true;
                }
                if (rtfId != 0)
                {
                    rtfIds = rtfIds + "," + rtfId;
                }
                if (Pubfunc.getNodeAttr(rtfElem, "name", "") == "cn")
                {
                    hasCn = true;
                }
            }
            if (!string.IsNullOrEmpty(rtfIds))
            {
                //去掉第一个逗号
                rtfIds = rtfIds.Substring(1);
            }
            // -1 means the <t> had no useTrans attribute; a non-numeric value makes int.Parse
            // throw FormatException.
            useTrans = -1;
            if (rttElem.HasAttribute("useTrans"))
            {
                useTrans = int.Parse(rttElem.GetAttribute("useTrans"));
            }
            if (!ob.com(dba2, rttId, rtfIds, m_tUserProps.m_sKk, hasRt0, headMark, requestDistinctFromSelf, m_sLocalDbKey, hasCn, eRuleType == Enum_RuleType.eRuleNewCase || eRuleType == Enum_RuleType.eRuleNewWord, useTrans, checkRtInConfig))
            {
                throw new ESUserInputException(ob.ErrDescription);
            }
        }
    }

    /// <summary>
    /// 获取当前用户的相关信息
    /// </summary>
    /// <param name="userId"></param>
    private void _getUserInfo_(int userId, bool isLogon = false, string sessionId = "")
    {
        // Refills m_oUserInfo in place through RulePubFunc.f_getUserInfo on m_oDba.
        RulePubFunc.f_getUserInfo(ref m_oUserInfo, m_oDba, userId, isLogon, sessionId);
    }

    /// <summary>
    /// Strips the first and last character when the first is "{", whatever the last one is. "{abc}"
    /// gives "abc", "abc" is unchanged, and null or empty gives "".
    /// </summary>
    private string _removeBrace_(string p)
    {
        if (string.IsNullOrEmpty(p))
        {
            return "";
        }
        string ret = p;
        if (ret.Substring(0, 1) == "{")
        {
            ret = ret.Substring(1, ret.Length - 2);
        }
        return ret;
    }

    /// <summary>
    /// Collects the cached local values of every field named by a field-symbol parameter. Field
    /// definitions (table id, base type, length, decimals, encryption flag) come from ES_v_Rtfs in
    /// the local database. One local table object is built per table id, named "T"+RttId, with an
    /// "F"+RtfId column per field. That table's row for the current kk is then read, and each F
    /// column's value and type is stored in paramsWithIds under its column name.
    /// </summary>
    private void _applySpecParam_(XmlElement paramsElem, ref Dictionary<string, cRuleAgent.ParamWithId> paramsWithIds)
    {
        // Selects only children whose paramsymbol equals the field symbol; if there are none,
        // paramsWithIds stays empty.
        XmlNodeList symParamElems = paramsElem.SelectNodes(string.Format("*[@paramsymbol={0}]", (int)Enum_ParamType.esParamRtfId));
        if (symParamElems.Count == 0)
        {
            return;
        }
        Enum_ParamType pt = Enum_ParamType.esParamRtfId;
        Enum_ExpDataType edt = Enum_ExpDataType.esDTypeNone;
        string paramName = "";
        string desc = "";

        BOTable rtfs = new BOTable();
        rtfs.ConnectLocal(m_sLocalDbKey);
        rtfs.SetTableName("ES_v_Rtfs");
        rtfs.AddField("RttId", ESDataTypes.dci_int);
        rtfs.AddField("RtfId", ESDataTypes.dci_int);
        rtfs.AddField("BaseType", ESDataTypes.dci_int);
        rtfs.AddField("D", ESDataTypes.dci_int);
        rtfs.AddField("L", ESDataTypes.dci_int);
        rtfs.AddField("DataEncrypt", ESDataTypes.dci_int);

        bool first = true;
        int rtfId = 0;
        foreach (XmlElement paramElem in symParamElems)
        {
            _pszGetParamInfo(paramElem, ref pt, ref edt, ref paramName, ref desc);
            // The id sits after two leading characters and before one trailing character: {F12}
            // gives Substring(2, 2) = "12". Any other shape fails in int.Parse or Substring.
            rtfId = int.Parse(paramName.Substring(2, paramName.Length - 3));
            // The first id creates an "in" filter on RtfId and later ids are added to it, so a
            // single read covers all referenced fields.
            if (first)
            {
                rtfs.SetFilter("RtfId", rtfId, "in");
                first = false;
            }
            else
            {
                rtfs.AddValue2Filter("RtfId", rtfId);
            }
        }
        // The loop below starts a new table whenever RttId differs from the previous row, so rows
        // of one table are expected to be adjacent. RttId is the column passed here.
        if (!rtfs.GetList(true, "", "RttId"))
        {
            throw new ESProgException(rtfs.ErrDescription);
        }

        string rtt = "";
        string t = "";
        string rtf = "";
        cRuleAgent.ParamWithId oParam = new ParamWithId();
        BOTable tb = null;
        for (int i = 0; i < rtfs.RecordNum; i++)
        {
            // When RttId changes, the finished table for the previous id is read for the current
            // kk and its F columns are harvested before the next table is created.
            rtt = "T" + rtfs.GetFldText("RttId", i);
            if (rtt != t)
            {
                if (tb != null)
                {
                    tb.SetFilter("kk", m_tUserProps.m_sKk);
                    tb.GetOne();
                    foreach (BOFld fld in tb.Flds.Values)
                    {
                        // Only F columns become parameters; other columns of the local table, such
                        // as kk, are skipped.
                        if (fld.FldName.Substring(0, 1) != "F")
                        {
                            continue;
                        }
                        oParam = new ParamWithId();
                        // "F12" gives m_iRtfId 12. The column name itself is the dictionary key
                        // that _pszGetParams rebuilds from the parameter name.
                        oParam.m_iRtfId = int.Parse(fld.FldName.Substring(1));
                        oParam.m_edt = fld.DataType;
                        // Columns flagged as encrypted are passed through DBHelper.DataEncryptSM4
                        // before binding; others are bound as read.
                        oParam.m_oParamVal = fld.Encrypted ? DBHelper.DataEncryptSM4(fld.Value()) : fld.Value();
                        // Dictionary.Add throws ArgumentException if the same F column is seen
                        // twice.
                        paramsWithIds.Add(fld.FldName, oParam);
                    }
                }
                // The table object starts with every column of the local table, read by
                // CreateLocalDt. The F columns from ES_v_Rtfs are then added, typed from base
                // type, length and decimals.
                tb = CreateLocalDt(rtt);
                t = rtt;
            }
            rtf = "F" + rtfs.GetFldText("RtfId", i);
            tb.AddField(rtf, DBHelper.BaseType2DataType((CESEnum_BaseType)rtfs.GetFldValue<int>("BaseType", i)
                , rtfs.GetFldValue<int>("L", i), rtfs.GetFldValue<int>("D", i))
                , encrypted: rtfs.GetFldValue<int>("DataEncrypt", i) == 1);
        }
        // The last table has no following RttId change, so it is read here. This path checks
        // GetList and throws ESProgException with the table's message.
        if (tb != null)
        {
            tb.SetFilter("kk", m_tUserProps.m_sKk);
            if (!tb.GetList(false))
            {
                throw new ESProgException("_getSimpleFldsV: " + tb.ErrDescription);
            }
            foreach (BOFld fld in tb.Flds.Values)
            {
                if (fld.FldName.Substring(0, 1) != "F")
                {
                    continue;
                }
                oParam = new ParamWithId();
                oParam.m_iRtfId = int.Parse(fld.FldName.Substring(1));
                oParam.m_edt = fld.DataType;
                oParam.m_oParamVal = fld.Encrypted ? DBHelper.DataEncryptSM4(fld.Value()) : fld.Value();
                paramsWithIds.Add(fld.FldName, oParam);
            }
        }
    }

    /// <summary>
    /// 将形如{s,type}的参数拆分为s和type
    /// </summary>
    /// <param name="paramElem"></param>
    /// <param name="pt"></param>
    /// <param name="edt"></param>
    /// <param name="paramName"></param>
    /// <param name="desc"></param>
    private void _pszGetParamInfo(XmlElement paramElem, ref Enum_ParamType pt,
        ref Enum_ExpDataType edt, ref string paramName, ref string desc)
    {
        // Missing attributes give -1 for the two enum casts and empty strings for the two texts.
        pt = (Enum_ParamType)Pubfunc.getNodeAttr(paramElem, "paramsymbol", -1);
        edt = (Enum_ExpDataType)Pubfunc.getNodeAttr(paramElem, "basetype", -1);
        paramName = Pubfunc.getNodeAttr(paramElem, "paramname", "");
        desc = Pubfunc.getNodeAttr(paramElem, "desc", "");
    }

    /// <summary>
    /// Maps expression types to column types: number → float, date → datetime, everything else
    /// (string, NText, unknown) → string.
    /// </summary>
    private ESDataTypes _getmSql_DataType(Enum_ExpDataType edt)
    {
        ESDataTypes ret = ESDataTypes.dci_string;

        switch (edt)
        {
            case Enum_ExpDataType.esDTypeNum:
                ret = ESDataTypes.dci_float;
                break;
            case Enum_ExpDataType.esDTypeString:
            case Enum_ExpDataType.esDTypeNText:
                ret = ESDataTypes.dci_string;
                break;
            case Enum_ExpDataType.esDTypeDate:
                ret = ESDataTypes.dci_datetime;
                break;
            default:
                ret = ESDataTypes.dci_string;
                break;
        }
        return ret;
    }

    /// <summary>
    /// 解析相关xml为Xmldoc对象
    /// </summary>
    /// <param name="specXml"></param>
    /// <param name="useDb"></param>
    private XmlElement _xGetRuleElement(string specXml, bool useDb = true)
    {
        // A root named "specs" (any case) holds alternative <spec> children told apart by usedb.
        // useDb true selects usedb=0, false selects usedb=1, and no match returns null. Any other
        // root is returned as the spec itself. Parse errors become ESUserInputException with the
        // nested Error.spec_error code and the parser's message.
        try
        {
            m_xmlDoc.LoadXml(specXml);
            XmlElement elem = m_xmlDoc.DocumentElement;
            if (elem.Name.ToLower() == "specs")
            {
                int iUseDb = useDb ? 0 : 1;
                XmlNode specNode = elem.SelectSingleNode(string.Format("spec[@usedb={0}]", iUseDb));
                return (XmlElement)specNode;
            }
            return elem;
        }
        catch (Exception ex)
        {
            throw new ESUserInputException((int)Error.spec_error, new string[] { ex.Message });
        }
    }

    /// <summary>
    /// 逐个查询规则中的表，创建一个本地表 
    /// </summary>
    /// <param name="destDba"></param>
    /// <param name="specXml"></param>
    /// <param name="dsName"></param>
    /// <returns></returns>
    private bool _f_getInfoFrmLocalDb(IDBAccessor destDba, string specXml, string dsName)
    {
        // Copies CAX tables into destDba for a query. For each <t> under /spec/cax it builds a
        // table object with the <f> columns named there, typed and given real names from the CAX
        // data dictionary of the node's docType. It then reads the rows from the local source
        // dsName, joins destDba's transaction, creates the table and inserts the rows. Without a
        // <cax> node it returns true; any failure records the error and returns false.
        try
        {
            //解析specXml
            XmlDocument d = new XmlDocument();
            XmlElement cax;
            d.LoadXml(specXml);
            cax = (XmlElement)d.SelectSingleNode("/spec/cax");
            if (cax == null)
            {
                //不存在cax节点，直接返回
                return true;
            }
            int caxDocType = Pubfunc.getNodeAttr(cax, "docType", 0);
            string dd = CaxFunc.GetCaxDD(caxDocType);
            d.LoadXml(dd);
            XmlElement dds = d.DocumentElement;
            XmlNodeList tabs = cax.SelectNodes("t");
            XmlNodeList flds = null;
            string tabName = "", fldName = "", tabRealName = "";
            int strLen = 0;
            ESDataTypes dciType = ESDataTypes.dci_string;
            BOTable t = null;

            foreach (XmlElement tab in tabs)
            {//遍历出所有表与字段，依次创建
                tabName = Pubfunc.getNodeAttr(tab, "name", "");
                t = new BOTable();
                t.SetTableName(CaxFunc.getCaxTabName_DB(tabName), CaxFunc.getLocCaxTabName(tabName, caxDocType.ToString()));
                flds = tab.SelectNodes("f");
                foreach (XmlElement fld in flds)
                {
                    fldName = Pubfunc.getNodeAttr(fld, "name", "");
                    CaxFunc.getFieldInfo(tabName, fldName, ref dciType, ref tabRealName, ref strLen, dds, 0);
                    t.AddField(fldName, dciType
                        , realName: tabRealName);
                }
                // The rows are read from the source named dsName before the table object joins
                // destDba's transaction.
                t.ConnectLocal(dsName, dsName);
                if (!t.GetList(false))
                {
                    SetErr(t.ErrInfo);
                    return false;
                }
                t.JoinTrans(destDba);
                t.Create();
                if (!t.Add2DB())
                {
                    SetErr(t.ErrInfo);
                    return false;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleAgent.makeCaxTab_: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// On the first call the five local tables are fetched from m_oLocalDB and kept. Every call
    /// then clears their values and filters, so rows staged by an earlier ApplyQry are not written
    /// again.
    /// </summary>
    private void _initTmpTabs()
    {
        if (m_tDestTables.Count == 0)
        {
            string t = "";
            t = "case_dd";
            m_tDestTables.Add(t, m_oLocalDB.GetLocalTable(t));
            t = "case_dd_rf";
            m_tDestTables.Add(t, m_oLocalDB.GetLocalTable(t));
            t = "case_dd_v";
            m_tDestTables.Add(t, m_oLocalDB.GetLocalTable(t));
            t = "case_pic";
            m_tDestTables.Add(t, m_oLocalDB.GetLocalTable(t));
            t = "case_link";
            m_tDestTables.Add(t, m_oLocalDB.GetLocalTable(t));
        }
        foreach (BOTable tb in m_tDestTables.Values)
        {
            tb.ClearValuesAndFilter();
        }
    }

    /// <summary>The client's local database of key (its cached form data).</summary>
    private IDBAccessor GetLocalDba(string key) => DBHelper.CreateDba2Local(key);

    /// <summary>A table of the client's local database (a form table's cached values, "T" + RttId) with all its columns.</summary>
    private BOTable CreateLocalDt(string name)
    {
        BOTable t = new BOTable();
        t.SetTableName(name);
        IDBAccessor dba = _getLocalAssit();
        t.Connect(dba);
        // "where 1=0" returns no rows but the full column list, so each column is copied with its
        // type. A null recordset throws ESDBException with the accessor's message.
        using (IESRecordset rs = dba.ExecQuery("select * from " + name + " where 1=0"))
        {
            if (rs == null) throw new ESDBException(dba.errDescription);
            for (int i = 0; i < rs.fieldCount; i++)
                t.AddField(rs.get_fieldName(i), rs.get_fieldType(i));
        }
        return t;
    }

    /// <summary>
    /// Created on first use from the current m_sLocalDbKey and kept; a later change of the key does
    /// not replace it.
    /// </summary>
    private IDBAccessor _getLocalAssit()
    {
        if (m_oAssistDba == null)
        {
            m_oAssistDba = GetLocalDba(m_sLocalDbKey);
        }
        return m_oAssistDba;
    }

    public bool ApplyQry(bool hasMatchRng, ref bool needFill,
        ref bool bFillNotMatched, ref string insBatch,
        ref bool expanded, ref int totalNo, bool expandThenReturn = false
        , int blankRowsCount = 0, string caxLocalDb = "",
        object caxCaller = null, int pageSize = 0, int pageNo = 0, bool getLinkFile = false)
    {
        // Returns false with SetErr on failure and true otherwise; needFill reports whether local
        // tables were written. Order of work: pre-steps for web-API readers and procedure queries,
        // run the spec, stop early on no rows, and open a transaction on the assist accessor
        // unless one is open. Then stage and write rows by fill mode, fetch picture and link files
        // per source site, and commit only if this call opened the transaction.
        try
        {
            // Outputs are reset so an early return never leaves values from a previous call.
            needFill = false;
            bFillNotMatched = false;
            insBatch = "";
            // Only CAX queries copy tables from a local file, so other rules ignore caxLocalDb.
            if (m_oRuleQry.RuleType != Enum_RuleType.eRuleCaxQry)
            {
                caxLocalDb = "";
            }

            // A web-API reader first runs its optional sync spec on a fresh accessor and passes
            // the rows to cESM.m_insertDatas with the rule id, rcId and eDataInLocalDB. Without a
            // sync spec rs stays null, and C# accepts using(null).
            if (m_oRuleQry.RuleType == Enum_RuleType.eRuleWebApiReader)
            {
                IESRecordset rs = null;
                if (!string.IsNullOrEmpty(m_oRuleQry.RuleSpec_sync))
                {
                    string syncSql = "";
                    cESParams syncPs = new cESParams();
                    IDBAccessor syncDba = DBHelper.CreateDba(m_oConnState);
                    _pszParseSpec_(m_oRuleQry.RuleSpec_sync, ref syncSql, ref syncPs, false,
                        false, m_oRuleQry.DistinctFromSelf, syncDba, m_oRuleQry.RuleType);
                    syncSql = SqlHelper.MakeSql(syncSql, syncPs, m_oConnState.dbmsType, "");
                    rs = syncDba.CommitQuery(syncSql);
                }
                cESM oESM = new cESM();
                oESM.Connect(m_oConnState, "", m_sLocalDbKey);
                using (rs)
                {
                    oESM.m_insertDatas(rs, m_oRuleQry.RuleId, true, m_tUserProps.m_sRcId, Enum_DataIn.eDataInLocalDB);
                }
            }
            else if (m_oRuleQry.RuleType == Enum_RuleType.eRuleProcedureQry)
            {
                // A procedure query whose parameter query returns no row ends here as a success
                // with nothing to fill.
                if (!_f_getProcParams_(m_oRuleQry.RuleSpec_proc, m_oRuleQry.RuleId))
                {
                    needFill = false;
                    return true;
                }
            }

            IESRecordset rsApply = null;
            int rows = 0;
            // Match fills are ordered by rn with both order flags, which puts rn before the spec's
            // own ordering. Rows with equal rn then arrive adjacent, as the renumbering in
            // _pszProcessFill_ requires.
            if (_containsWinRn())
            {
                rsApply = _getRecordset_(m_oRuleQry.RuleSpec, ref rows, pageSize, pageNo, ordBy: "rn",
                    dsName: caxLocalDb, showRnInTitles: true, forMatching: true, distinctFromSelf: true);
            }
            else
            {
                rsApply = _getRecordset_(m_oRuleQry.RuleSpec, ref rows, pageSize, pageNo, dsName: caxLocalDb,
                    distinctFromSelf: true);
            }
            totalNo = rows;
            if (rsApply.rowCount == 0)
            {
                needFill = false;
                return true;
            }

            // exists records whether a transaction was already open, so this call commits or rolls
            // back only a transaction it began itself.
            _getLocalAssit();
            bool exists = false;
            exists = m_oAssistDba.inTrans;
            if (!exists)
            {
                m_oAssistDba.BeginTrans();
            }

            //3，准备默认表
            _initTmpTabs();
            // Must follow _initTmpTabs and needs m_oRtts loaded, since _prepareFillTable throws
            // when the destination table definition is missing.
            m_oLocalCT = _prepareFillTable();
            string ordFields = "";
            string outStrFmt = "";
            // Option fill ops write the case_dd tables, simple destination tables get one updated
            // row, and every other style gets rows inserted.
            if ((m_oRuleQry.FillOp == Enum_RuleFillOp.esFillOpSetOption)
                || (m_oRuleQry.FillOp == Enum_RuleFillOp.esFillOpEditOption))
            {
                _pszProcOption_(rsApply);
            }
            else if (m_oRuleQry.FillManner.DestTabStyle == CESEnum_TabStyle.simple)
            {
                _pszProcessFill_Simple(rsApply, ref ordFields, ref outStrFmt);
            }
            else
            {//非简单表
                // Without match ops, more result rows than blankRowsCount sets expanded; 12 rows
                // against 10 blank rows, for example. With expandThenReturn the call then commits
                // its own transaction and returns before filling anything, leaving needFill false.
                if ((!m_oRuleQry.FillManner.HasMatchOp)
                    && (rsApply.rowCount > blankRowsCount))
                {
                    expanded = true;
                }
                if (expandThenReturn)
                {
                    if (expanded)
                    {
                        if ((!exists) && m_oAssistDba.inTrans)
                        {
                            m_oAssistDba.CommitTrans();
                        }
                        return true;
                    }
                }

                // Match-mode fills may also set expanded and add "row:count" entries to insBatch
                // for rows with a repeated rn.
                _pszProcessFill_(rsApply, ref expanded, ref ordFields, ref outStrFmt, ref insBatch, ref bFillNotMatched);
            }
            // ordFields and outStrFmt hold the picture and link entries that _processPicLink_
            // wrote during the fill; _parsePaths_ groups their names by source site.
            if ((!string.IsNullOrEmpty(ordFields)) || (!string.IsNullOrEmpty(outStrFmt)))
            {
                Dictionary<string, string> rootPaths, linkRootPaths;
                rootPaths = new Dictionary<string, string>();
                linkRootPaths = new Dictionary<string, string>();

                if (!string.IsNullOrEmpty(ordFields))
                {
                    _parsePaths_(ordFields, ref rootPaths);
                }
                if (!string.IsNullOrEmpty(outStrFmt))
                {
                    _parsePaths_(outStrFmt, ref linkRootPaths);
                }
                string serverName = "", dbName = "";
                // Each key is "server&db". The current connection is used when it matches.
                // Otherwise a state is built from the current one with the server replaced, where
                // a name starting with .\ or equal to dbServer becomes the current server name.
                // That state is used only if the site has an ES_CasePic table.
                foreach (string picPath in rootPaths.Keys)
                {
                    ESCasePic oPic = new ESCasePic();
                    // Index 0 is the server and index 1 the database of "server&db".
                    string[] strAry = picPath.Split(new char[] { '&' });
                    serverName = strAry[0];
                    dbName = strAry[1];
                    if ((serverName == m_oConnState.server) && (dbName == m_oConnState.db))
                    {
                        oPic.Connect(m_oConnState);
                    }
                    else
                    {
                        CESTypeConnState st = new CESTypeConnState();
                        if (serverName.StartsWith(".\\"))
                        {
                            serverName = m_oConnState.server;
                        }
                        if (serverName == m_oConnState.dbServer)
                        {
                            serverName = m_oConnState.server;
                        }
                        st.server = serverName;
                        st.db = dbName;
                        st.assigned = m_oConnState.assigned;
                        st.port = m_oConnState.port;
                        st.loginInfo = m_oConnState.loginInfo;
                        st.token = m_oConnState.token;
                        IDBAccessor caxpicDba = DBHelper.CreateDba(st);
                        if (DBHelper.TableExists(caxpicDba, "ES_CasePic"))
                        {
                            oPic.Connect(st);
                        }
                        else
                        {
                            oPic.Connect(m_oConnState);
                        }
                    }

                    // bws receives the assist accessor, kk and the site's name list. On failure
                    // the error is copied, the transaction is rolled back if this call began it,
                    // and false is returned without processing later sites.
                    if (!oPic.bws(m_oAssistDba, m_tUserProps.m_sKk, rootPaths[picPath], true, false))
                    {
                        SetErr(oPic.ErrInfo);
                        if ((!exists) && m_oAssistDba.inTrans)
                        {
                            m_oAssistDba.RollbackTrans();
                        }
                        return false;
                    }
                }

                // Links follow the same site logic with ES_CaseLink. Once any remote site has that
                // table, getLinkFile stays true for later link sites too.
                foreach (string linkStr in linkRootPaths.Keys)
                {
                    ESCasePic oLink = new ESCasePic();
                    string[] strAry = linkStr.Split(new char[] { '&' });
                    serverName = strAry[0];
                    dbName = strAry[1];
                    if ((serverName == m_oConnState.server) && (dbName == m_oConnState.db))
                    {
                        oLink.Connect(m_oConnState);
                    }
                    else
                    {
                        CESTypeConnState st = new CESTypeConnState();
                        if (serverName.StartsWith(".\\"))
                        {
                            serverName = m_oConnState.server;
                        }
                        if (serverName == m_oConnState.dbServer)
                        {
                            serverName = m_oConnState.server;
                        }
                        st.server = serverName;
                        st.db = dbName;
                        st.assigned = m_oConnState.assigned;
                        st.port = m_oConnState.port;
                        st.loginInfo = m_oConnState.loginInfo;
                        st.token = m_oConnState.token;
                        IDBAccessor caxpicDba = DBHelper.CreateDba(st);
                        if (DBHelper.TableExists(caxpicDba, "ES_CaseLink"))
                        {
                            getLinkFile = true;
                            oLink.Connect(st);
                        }
                        else
                        {
                            oLink.Connect(m_oConnState);
                        }
                    }

                    if (!oLink.bws(m_oAssistDba, m_tUserProps.m_sKk, linkRootPaths[linkStr], false,
                        getLinkFile))
                    {
                        SetErr(oLink.ErrInfo);
                        if ((!exists) && m_oAssistDba.inTrans)
                        {
                            m_oAssistDba.RollbackTrans();
                        }
                        return false;
                    }
                }
            }

            bool bl = true;
            // needFill is set true even when the commit fails; the commit result is what the
            // method returns.
            if ((!exists) && m_oAssistDba.inTrans)
            {
                bl = m_oAssistDba.CommitTrans();
            }
            needFill = true;
            return bl;
        }
        catch (ESUserInputException ex)
        {
            // User-input errors keep only their message; other errors add the stack trace.
            SetErr("Error in cRuleAgent.ApplyQry: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleAgent.ApplyQry: " + ex.Message + "\n  StackTrace:  " + ex.StackTrace, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Runs the procedure's parameter query and turns its first row into m_sProcParams through the
    /// cached procedure definition. An empty spec returns true with no parameters. A query with no
    /// rows returns false, which callers treat as nothing to do. Definitions are cached in
    /// m_oRuleProcs after the first load from the local repository.
    /// </summary>
    private bool _f_getProcParams_(string spec, string ccId)
    {
        IESRecordset record = null;
        // Cleared first, so an empty spec or empty result never leaves a previous rule's
        // parameters for _pszGetParams to bind.
        m_tUserProps.m_sProcParams = "";
        //先执行
        if (!string.IsNullOrEmpty(spec))
        {
            string sql = "";
            cESParams ps = new cESParams();

            IDBAccessor dsDba = DBHelper.CreateDba(m_oConnState);
            _pszParseSpec_(spec, ref sql, ref ps, false, false, true, dsDba, Enum_RuleType.eRuleQry);

            sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
            record = dsDba.CommitQuery(sql);

            if (record.eof)
            {
                return false;
            }
            // Values are passed through DataDecryptSM4_rs before GetParams reads them.
            DBHelper.DataDecryptSM4_rs(record);
            cRuleProcedure p;
            // The cache is filled under p.RuleId and looked up by ccId, so the two must be the
            // same id for later calls to hit it.
            if (m_oRuleProcs.ContainsKey(ccId))
            {
                p = m_oRuleProcs.Item(ccId);
            }
            else
            {
                var repo = new cRuleProceduresRepo();
                repo.ConnectLocal(m_sLocalDbKey);
                p = repo.GetOne(ccId);
                m_oRuleProcs.Add(p.RuleId, p);
            }

            // record is disposed once GetParams has read it.
            using (record)
            {
                m_tUserProps.m_sProcParams = p.GetParams(record);
            }
        }
        return true;
    }

    /// <summary>
    /// The input is "site|name" entries joined by "*+-=", and an empty site becomes the current
    /// "server&amp;db". Names for the same site are merged with f_appItemToList. For example,
    /// "|a*+-=s&amp;d|b*+-=|c" maps the current site to a and c, and "s&amp;d" to b. An entry
    /// without "|" throws IndexOutOfRangeException.
    /// </summary>
    private void _parsePaths_(string stringWithSite, ref Dictionary<string, string> rootPaths)
    {
        string[] strAry = stringWithSite.Split(new string[] { "*+-=" }, StringSplitOptions.None);
        string value = "", site = "";
        for (int i = 0; i < strAry.Length; i++)
        {
            site = strAry[i].Split(new char[] { '|' })[0];
            value = strAry[i].Split(new char[] { '|' })[1];
            if (string.IsNullOrEmpty(site))
            {
                site = m_oConnState.server + "&" + m_oConnState.db;
            }
            if (rootPaths.ContainsKey(site))
            {
                string paths = rootPaths[site];
                Pubfunc.f_appItemToList(value, ref paths);
                rootPaths[site] = paths;
            }
            else
            {
                rootPaths.Add(site, value);
            }
        }
    }

    /// <summary>
    /// rn字段要比其他输出字段更靠前，再附加上用于排序的字段
    /// </summary>
    /// <returns></returns>
    private bool _containsWinRn()
    {
        // Match ordering is needed only when the fill has match ops, and not for cross tables
        // where auw() returns 0.
        if (!m_oRuleQry.FillManner.HasMatchOp)
        {
            return false;
        }

        if (m_oRuleQry.FillManner.DestTabStyle == CESEnum_TabStyle.cross
            && m_oRuleQry.FillManner.auw() == 0)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Replaces the destination rows of this kk with the result rows. Each result column except
    /// _rowNum and ord_* becomes a column parameter after kk, with mark last; ord_* names go to
    /// tmpOrdFlds instead. Without match ops or picture/link fields the recordset is saved
    /// directly. Otherwise each row is bound by type, pictures and links go through
    /// _processPicLink_, rn is renumbered, and one InsertTable call writes the rows. Pictures and
    /// links staged meanwhile are written afterwards.
    /// </summary>
    private void _pszProcessFill_(IESRecordset rsApply, ref bool expanded, ref string ordFields, ref string outStrFmt, ref string insBatch, ref bool bFillNotMatched)
    {
        m_oLocalCT.JoinTrans(m_oAssistDba);
        m_oLocalCT.ClearFilter();
        m_oLocalCT.SetFilter("kk", m_tUserProps.m_sKk);
        // Deleting by kk first means a rerun replaces this kk's rows instead of adding to them.
        if (!m_oLocalCT.Delete())
        {
            throw new ESProgException(m_oLocalCT.ErrDescription);
        }
        BOTable case_pic = m_tDestTables["case_pic"];
        case_pic.JoinTrans(m_oAssistDba);
        BOTable case_link = m_tDestTables["case_link"];
        case_link.JoinTrans(m_oAssistDba);

        string fldName = "";
        int sh = 0;
        int ri = 0;
        object fldValue = null;

        int newRow = 0;

        // rn bookkeeping: prt_rn is the current row's rn and prt_rnn the previous one. t_num1
        // counts all repeated rn values so far, t_num2 those in the current run, and t_num4 is the
        // renumbered row where the current run starts.
        int prt_rn = 0;
        int prt_rnn = 0; //记录上一个rn
        int t_num1 = 0;
        int t_num2 = 0;
        int t_num4 = 0;
        // This is the same test ApplyQry used to order by rn, so the repeated-rn bookkeeping runs
        // only when the rows were fetched in rn order.
        bool needsSortByV = _containsWinRn();
        bool isBlankRow = false;
        int blankRowsCount = 0;

        cESParams ps = new cESParams();

        // Only a transaction opened here is committed or rolled back below; when ApplyQry already
        // opened one, exists is true.
        bool exists = m_oAssistDba.inTrans;
        if (!exists)
        {
            m_oAssistDba.BeginTrans();
        }

        int seq = 0;
        int fldsCount = rsApply.fieldCount;
        List<ESRuleQry_FillItem> fillItems = new List<ESRuleQry_FillItem>();
        List<ESDataTypes> dataTypes = new List<ESDataTypes>();
        List<string> rsFlds = new List<string>();

        // Slot 0 is kk. The null entry and string type added with it keep fillItems and dataTypes
        // indexed by the same seq as the parameters.
        ps.InitParam(0, "kk", ESDataTypes.dci_string, rsApply.rowCount);
        fillItems.Add(null);
        dataTypes.Add(ESDataTypes.dci_string);

        ESRuleQry_FillItem oItem;
        CESEnum_BaseType baseType;
        ESDataTypes dataType;

        string tmpOrdFlds = "";
        try
        {
            bool needFindRef = false;
            for (int i = 0; i < fldsCount; i++)
            {
                fldName = rsApply.get_fieldName(i);
                rsFlds.Add(fldName);
                if (fldName == "_rowNum")
                {
                    continue;
                }

                // ord_* columns only steer ordering; they are listed for SaveIntoLocalDB and not
                // bound as parameters.
                if (fldName.StartsWith("ord_"))
                {
                    Pubfunc.f_appItemToList(fldName, ref tmpOrdFlds);
                    continue;
                }
                seq++;
                // A binary column is declared as string, since _processPicLink_ returns a
                // picture's file name, or null for a binary link, in its place.
                ps.InitParam(seq, rsApply.get_fieldName(i),
                    rsApply.get_fieldType(i) == ESDataTypes.dci_binary
                    ? ESDataTypes.dci_string : rsApply.get_fieldType(i), rsApply.rowCount);
                // fillItems holds null for result columns without a fill item; such columns are
                // bound by type only.
                oItem = m_oRuleQry.FillManner.Item(fldName);
                fillItems.Add(oItem);
                dataTypes.Add(rsApply.get_fieldType(i));
                if (oItem != null)
                {
                    baseType = oItem.BaseType;
                    if (baseType == CESEnum_BaseType.esBaseTypeLink
                        || baseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        needFindRef = true;
                    }
                }
            }

            // Fast path: no per-row work is needed, so the recordset is decrypted and saved in one
            // call. The method returns before any picture or link rows are written.
            if ((!m_oRuleQry.FillManner.HasMatchOp)
                && !needFindRef)
            {
                DBHelper.DataDecryptSM4_rs(rsApply);
                if (!m_oAssistDba.SaveIntoLocalDB(rsApply,
                    m_oLocalCT.TableName, m_tUserProps.m_sKk, tmpOrdFlds))
                {
                    throw new Exception(m_oAssistDba.errDescription);
                }
                if (!exists)
                {
                    m_oAssistDba.CommitTrans();
                }
                return;
            }

            // mark is the last parameter, after all data columns.
            seq++;
            ps.InitParam(seq, "mark", ESDataTypes.dci_int, rsApply.rowCount);
            while (!rsApply.eof)
            {
                // seq restarts for every row. The skip tests here match those of the header loop,
                // so seq indexes the same parameter slots.
                seq = 0;
                ps.SetText(seq, "kk", m_tUserProps.m_sKk);
                for (int i = 0; i < fldsCount; i++)
                {
                    fldName = rsFlds[i];
                    if (fldName == "_rowNum")
                    {
                        continue;
                    }

                    if (fldName.StartsWith("ord_"))
                    {
                        continue;
                    }
                    seq++;
                    // Rows that share an rn are renumbered and stored as rn + t_num1 -
                    // blankRowsCount. With rn values 1,2,2,2,3 the stored values are 1,2,3,4,5.
                    // When the run of 2s ends, insBatch receives "2:2": the run starts at
                    // renumbered row 2 and adds 2 rows. Without needsSortByV, t_num1 stays 0 and
                    // only blank rows shift the numbers.
                    if (fldName == "rn")
                    {
                        prt_rn = rsApply.get_fieldsInt("rn");

                        // rn 0 marks a result row that matched nothing. Such rows are counted for
                        // the shift and later decide expanded and bFillNotMatched.
                        if (prt_rn == 0)
                        {
                            //非匹配行
                            isBlankRow = true;
                            blankRowsCount++;
                        }

                        if (needsSortByV)
                        {
                            if (prt_rn == prt_rnn)
                            {
                                t_num1++;
                                t_num2++;
                            }
                            else
                            {
                                if ((t_num4 != 0) && (t_num2 > 0))
                                {
                                    Pubfunc.f_appItemToList(
                                        t_num4.ToString() + ":" + t_num2.ToString(), ref insBatch);
                                }
                                t_num2 = 0;
                                t_num4 = prt_rn + t_num1 - blankRowsCount;
                            }
                            prt_rnn = prt_rn;
                        }
                        // rn is stored already renumbered, as an int.
                        DBHelper.SetCol(ref ps, "rn", prt_rn + t_num1 - blankRowsCount, ESDataTypes.dci_int, false, null, false, seq);
                    }
                    else
                    {
                        dataType = dataTypes[seq];
                        // Null values keep the column's type. Dates, doubles and integers use
                        // typed setters, and everything else is bound as text.
                        if (rsApply.get_fieldIsNull(i))
                        {
                            ps.SetNull(seq,
                                fldName,
                                dataType);
                        }
                        else if (dataType == ESDataTypes.dci_datetime)
                        {
                            ps.SetDate(seq, fldName, rsApply.get_fieldsDate(i));
                        }
                        else if (dataType == ESDataTypes.dci_float)
                        {
                            ps.SetDouble(seq, fldName, rsApply.get_fieldsDouble(i));
                        }
                        else if (dataType == ESDataTypes.dci_int)
                        {
                            ps.SetInt(seq, fldName, rsApply.get_fieldsInt(i));
                        }
                        else
                        {
                            // Text columns are bound as decrypted text. Picture and link columns
                            // are replaced by the name _processPicLink_ returns, which stages
                            // their pic or link rows along the way.
                            bool bl = false;
                            if (fillItems[seq] != null)
                            {
                                baseType = fillItems[seq].BaseType;
                                if (baseType == CESEnum_BaseType.esBaseTypePic
                                    || baseType == CESEnum_BaseType.esBaseTypeLink)
                                {
                                    bl = true;
                                }
                            }

                            if (!bl)
                            {
                                fldValue = rsApply.get_fieldsText(i);
                                // Only columns the recordset reports as string are decrypted;
                                // other text-like types are bound as read.
                                if (rsApply.get_fieldType(i) == ESDataTypes.dci_string)
                                {
                                    fldValue = DBHelper.DataDecryptSM4(fldValue);
                                }
                                ps.SetText(seq, fldName, fldValue.ToString());
                            }
                            else
                            {
                                fldValue = _processPicLink_(rsApply, i, ref sh, ref ri
                                    , ref ordFields, ref outStrFmt);
                                DBHelper.SetColObject(ref ps, fldName
                                    , fldValue
                                    , dataType, false, null, false, seq);
                            }
                        }
                    }

                }
                // mark is 1 only for matched rows (rn above 0 with match ops) and 0 for every
                // other row.
                seq++;
                ps.SetInt(seq, "mark", (m_oRuleQry.FillManner.HasMatchOp
                    && (prt_rn > 0)) ? 1 : 0);

                rsApply.MoveNext();
                newRow++;
            }
            // The last run of repeated rn values has no following change, so it is flushed here.
            if ((t_num4 != 0) && (t_num2 > 0))
            {
                Pubfunc.f_appItemToList(t_num4.ToString() + ":" + t_num2.ToString(), ref insBatch);
            }
            // InitParam received rowCount for every column, and the rows bound above go to the
            // table in this single call.
            m_oAssistDba.InsertTable(m_oLocalCT.TableName, ps, "", "", 1);
            if (!exists)
            {
                m_oAssistDba.CommitTrans();
            }
        }
        catch (Exception ex)
        {
            // Only a transaction begun here is rolled back. The error is rethrown as
            // ESProgException carrying only the caught exception's message.
            if ((!exists) && m_oAssistDba.inTrans)
            {
                m_oAssistDba.RollbackTrans();
            }
            throw new ESProgException(ex.Message);
        }

        Pubfunc.debug_log("after m_oDestLocalTable.Add2DB", "");

        // Picture and link rows staged by _fAddPicInfo and _addLinkInfo are written after the main
        // insert, outside the try and after its commit.
        if (!case_pic.Add2DB(-1, "", true))
        {
            throw new ESProgException(case_pic.ErrDescription);
        }
        if (!case_link.Add2DB(-1, "", true))
        {
            throw new ESProgException(case_link.ErrDescription);
        }

        // expanded is reported when repeated rn values added rows, or when FillIfNotMatch is set
        // and an unmatched row was seen. bFillNotMatched tells the caller about the second case.
        if ((needsSortByV && (t_num1 > 0))
            || (m_oRuleQry.FillManner.FillIfNotMatch && (isBlankRow != false)))
        {
            expanded = true;
        }
        if (m_oRuleQry.FillManner.FillIfNotMatch)
        {
            if (isBlankRow)
            {
                bFillNotMatched = true;
            }
        }
    }

    /// <summary>
    /// Row-by-row form of the same fill. Values are staged in m_oLocalCT with SetFldValue and
    /// written by one Add2DB. Every column except _rowNum and rn goes through _processPicLink_,
    /// ord_* columns included. mark is set only for matched rows, and no transaction of its own is
    /// opened. rn renumbering and insBatch follow the same rules as in _pszProcessFill_.
    /// </summary>
    private void _pszProcessFill_now(IESRecordset rsApply, ref bool expanded, ref string ordFields, ref string outStrFmt, ref string insBatch, ref bool bFillNotMatched)
    {
        m_oLocalCT.JoinTrans(m_oAssistDba);
        m_oLocalCT.ClearFilter();
        m_oLocalCT.SetFilter("kk", m_tUserProps.m_sKk);
        if (!m_oLocalCT.Delete())
        {
            throw new ESProgException(m_oLocalCT.ErrDescription);
        }
        BOTable case_pic = m_tDestTables["case_pic"];
        case_pic.JoinTrans(m_oAssistDba);
        BOTable case_link = m_tDestTables["case_link"];
        case_link.JoinTrans(m_oAssistDba);

        string fldName = "";
        int sh = 0;
        int ri = 0;
        object fldValue = null;

        int newRow = 0;

        int prt_rn = 0;
        int prt_rnn = 0; //记录上一个rn
        int t_num1 = 0;
        int t_num2 = 0;
        int t_num4 = 0;
        bool needsSortByV = _containsWinRn();
        bool isBlankRow = false;
        int blankRowsCount = 0;
        while (!rsApply.eof)
        {
            m_oLocalCT.SetFldValue("kk", m_tUserProps.m_sKk, newRow);

            for (int i = 0; i < rsApply.fieldCount; i++)
            {
                fldName = rsApply.get_fieldName(i);
                if (fldName == "_rowNum")
                {
                    continue;
                }

                if (fldName == "rn")
                {
                    prt_rn = rsApply.get_fieldsInt("rn");

                    if (prt_rn == 0)
                    {
                        //非匹配行
                        isBlankRow = true;
                        blankRowsCount++;
                    }

                    if (needsSortByV)
                    {
                        if (prt_rn == prt_rnn)
                        {
                            t_num1++;
                            t_num2++;
                        }
                        else
                        {
                            if ((t_num4 != 0) && (t_num2 > 0))
                            {
                                Pubfunc.f_appItemToList(
                                    t_num4.ToString() + ":" + t_num2.ToString(), ref insBatch);
                            }
                            t_num2 = 0;
                            t_num4 = prt_rn + t_num1 - blankRowsCount;
                        }
                        prt_rnn = prt_rn;
                    }
                    m_oLocalCT.SetFldValue("rn", prt_rn + t_num1 - blankRowsCount, newRow);
                    // Only matched rows get mark set; unmatched rows leave it unset.
                    if (m_oRuleQry.FillManner.HasMatchOp && (prt_rn > 0))
                    {
                        m_oLocalCT.SetFldValue("mark", 1, newRow);
                    }
                }
                else
                {
                    fldValue = _processPicLink_(rsApply, i, ref sh, ref ri
                        , ref ordFields, ref outStrFmt);
                    m_oLocalCT.SetFldValue(fldName, fldValue, newRow);
                }
            }

            rsApply.MoveNext();
            newRow++;
        }
        if ((t_num4 != 0) && (t_num2 > 0))
        {
            Pubfunc.f_appItemToList(t_num4.ToString() + ":" + t_num2.ToString(), ref insBatch);
        }
        Pubfunc.debug_log("before m_oDestLocalTable.Add2DB", "");
        if (!m_oLocalCT.Add2DB())
        {
            throw new ESProgException(m_oLocalCT.ErrDescription);
        }
        Pubfunc.debug_log("after m_oDestLocalTable.Add2DB", "");

        if (!case_pic.Add2DB(-1, "", true))
        {
            throw new ESProgException(case_pic.ErrDescription);
        }
        if (!case_link.Add2DB(-1, "", true))
        {
            throw new ESProgException(case_link.ErrDescription);
        }

        if ((needsSortByV && (t_num1 > 0))
            || (m_oRuleQry.FillManner.FillIfNotMatch && (isBlankRow != false)))
        {
            expanded = true;
        }
        if (m_oRuleQry.FillManner.FillIfNotMatch)
        {
            if (isBlankRow)
            {
                bFillNotMatched = true;
            }
        }
    }

    /// <summary>
    /// Rebuilds option lists for one destination field: the first fill item whose Op is not
    /// MatchWith. The first time a list name cboName is seen, its old rows in case_dd, case_dd_rf
    /// and case_dd_v are deleted for this kk, and one case_dd and one case_dd_rf row are staged.
    /// Every result row then adds one case_dd_v value row. All three tables are written at the end.
    /// </summary>
    private void _pszProcOption_(IESRecordset rsApply)
    {
        int rtfId = 0;
        string cName = "";
        CESEnum_SpecialBaseType spBaseType = CESEnum_SpecialBaseType.none;
        CESEnum_BaseType eBaseType = CESEnum_BaseType.esBaseTypeNum;
        BOTable dt = m_tDestTables["case_dd"];
        BOTable dd_rf = m_tDestTables["case_dd_rf"];
        BOTable dd_v = m_tDestTables["case_dd_v"];
        dt.JoinTrans(m_oAssistDba);
        dd_rf.JoinTrans(m_oAssistDba);
        dd_v.JoinTrans(m_oAssistDba);
        // Only the first qualifying item is used; the loop breaks after it.
        foreach (ESRuleQry_FillItem item in m_oRuleQry.FillManner)
        {
            if (item.Op == Enum_RuleFillOp.esFillOpMatchWith)
            {
                continue;
            }
            rtfId = item.RtfIdDest;
            eBaseType = item.BaseType;
            cName = item.FldName;
            spBaseType = item.SpecialBaseType;
            break;
        }
        Dictionary<string, string> _tMaxDds = new Dictionary<string, string>();
        string cboName = "";
        string rtName = "";
        // For example, DtNameDest "orders" and FldName "F7" give r_orders_F7. With match ops, rn 3
        // gives r_orders_F7_3, and in single-field cross mode cn 2 gives r_orders_F7_3_2. Without
        // match ops every row shares one list.
        rtName = string.Format("r_{0}_{1}", m_oRuleQry.FillManner.DtNameDest, cName);
        cboName = rtName;
        bool singleRcFieldOnly = false;
        bool _r = m_oRuleQry.FillManner.HasMatchOp;
        if (_r
            && (m_oRuleQry.FillManner.DestTabStyle == CESEnum_TabStyle.cross)
            && (m_oRuleQry.FillManner.auw() == 0))
        {
            singleRcFieldOnly = true;
        }

        // rn and cn stay 0 unless match ops (for rn) or single-field cross mode (for cn) read them
        // from the row; the zeros are stored in case_dd_rf.
        int rn = 0;
        int cn = 0;
        int insertRow = 0;
        int insertRow_dd_v = 0;
        string cStr = "";
        while (!rsApply.eof)
        {
            if (_r)
            {
                rn = rsApply.get_fieldsInt("rn");
                cboName = rtName + "_" + rn;
                if (singleRcFieldOnly)
                {//此时每回只能操作一个字段
                    cn = rsApply.get_fieldsInt("cn");
                    cboName += "_" + cn;
                }
            }

            // A list's old rows are deleted only the first time its name is seen, so rows staged
            // for it in this call are not removed again.
            if (!_tMaxDds.ContainsKey(cboName))
            {
                _tMaxDds.Add(cboName, cboName);
                dd_rf.SetFilter("kk", m_tUserProps.m_sKk);
                dd_rf.SetFilter("rtfId", rtfId);
                if (_r)
                {
                    dd_rf.SetFilter("rn", rn);
                    dd_rf.SetFilter("cn", cn);
                }

                if (!dd_rf.Delete())
                {
                    throw new ESProgException(dd_rf.ErrDescription);
                }
                dt.SetFilter("kk", m_tUserProps.m_sKk);
                dt.SetFilter("cboName", cboName);
                if (!dt.Delete())
                {
                    throw new ESProgException(dt.ErrDescription);
                }

                dd_v.SetFilter("kk", m_tUserProps.m_sKk);
                dd_v.SetFilter("cboName", cboName);
                if (!dd_v.Delete())
                {
                    throw new ESProgException(dd_v.ErrDescription);
                }

                // insertRow counts distinct list names, not result rows, so case_dd and case_dd_rf
                // get one row per list.
                dt.SetFldValue("kk", m_tUserProps.m_sKk, insertRow);
                dt.SetFldValue("cboName", cboName, insertRow);
                dt.SetFldValue("colOnSheet", 0, insertRow);
                dt.SetFldValue("ddType", 1, insertRow);
                dt.SetFldValue("canEdit"
                    , (m_oRuleQry.FillOp == Enum_RuleFillOp.esFillOpEditOption) ? 1 : 0, insertRow);
                dt.SetFldValue("baseType", (int)eBaseType, insertRow);
                dt.SetFldValue("waiting", 1, insertRow);
                dt.SetFldValue("SpecialBaseType", (int)spBaseType, insertRow);

                dd_rf.SetFldValue("kk", m_tUserProps.m_sKk, insertRow);
                dd_rf.SetFldValue("cboName", cboName, insertRow);
                dd_rf.SetFldValue("rtfId", rtfId, insertRow);
                dd_rf.SetFldValue("rttId", m_oRuleQry.FillManner.RttIdDest, insertRow);
                dd_rf.SetFldValue("rn", rn, insertRow);
                dd_rf.SetFldValue("cn", cn, insertRow);

                insertRow++;
            }

            dd_v.SetFldValue("kk", m_tUserProps.m_sKk, insertRow_dd_v);
            dd_v.SetFldValue("cboName", cboName, insertRow_dd_v);
            // Date lists keep the text before the first space and time lists the text after it, so
            // "A B" gives "A" or "B". A time value without a space makes Split(' ')[1] throw
            // IndexOutOfRangeException.
            if ((spBaseType == CESEnum_SpecialBaseType.date)
                || (spBaseType == CESEnum_SpecialBaseType.time))
            {
                cStr = rsApply.get_fields("F" + rtfId) == null
                    ? "" : rsApply.get_fields("F" + rtfId).ToString();
                if ((spBaseType == CESEnum_SpecialBaseType.date) && (!string.IsNullOrEmpty(cStr)))
                {
                    cStr = cStr.Split(' ')[0];
                }
                else if ((spBaseType == CESEnum_SpecialBaseType.time) && (!string.IsNullOrEmpty(cStr)))
                {
                    cStr = cStr.Split(' ')[1];
                }
                dd_v.SetFldValue("v", cStr, insertRow_dd_v);
            }
            else
            {
                cStr = rsApply.get_fields("F" + rtfId) == null
                    ? "" : rsApply.get_fields("F" + rtfId).ToString();
                // Other types take the value's text; string columns are decrypted first.
                if (rsApply.get_fieldType("F" + rtfId) == ESDataTypes.dci_string)
                {
                    cStr = DBHelper.DataDecryptSM4(cStr);
                }
                dd_v.SetFldValue("v", cStr, insertRow_dd_v);
            }
            insertRow_dd_v++;

            rsApply.MoveNext();
        }

        if (!dt.Add2DB(-1, "", true))
        {
            throw new ESProgException(dt.ErrDescription);
        }
        if (!dd_rf.Add2DB(-1, "", true))
        {
            throw new ESProgException(dd_rf.ErrDescription);
        }
        if (!dd_v.Add2DB(-1, "", true))
        {
            throw new ESProgException(dd_v.ErrDescription);
        }
    }

    /// <summary>
    /// Writes the first result row into the single row of a simple destination table. Only columns
    /// in the fill set are copied, through _processPicLink_, so pictures and links are staged.
    /// Update2DB keyed by kk then updates just those columns. Remaining result rows are not read.
    /// </summary>
    private void _pszProcessFill_Simple(IESRecordset rsApply, ref string ordFields, ref string outStrFmt)
    {
        m_oLocalCT.JoinTrans(m_oAssistDba);
        // kk is set before the field loop because Update2DB below is keyed on it.
        m_oLocalCT.SetFldValue("kk", m_tUserProps.m_sKk, (object)m_tUserProps.m_sKk);

        BOTable case_pic = m_tDestTables["case_pic"];
        case_pic.JoinTrans(m_oAssistDba);
        BOTable case_link = m_tDestTables["case_link"];
        case_link.JoinTrans(m_oAssistDba);

        string fldName = "";
        int sh = 0, ri = 0;
        string updFlds = "";
        object fldValue = null;
        ESRuleQry_FillSet fm = m_oRuleQry.FillManner;
        // A procedure query with no fill items uses the parameter set of the procedure cached by
        // _f_getProcParams_, which ApplyQry runs before filling.
        if (m_oRuleQry.RuleType == Enum_RuleType.eRuleProcedureQry
            && m_oRuleQry.FillManner.Count == 0)
        {
            fm = m_oRuleProcs.Item(m_oRuleQry.RuleId).ParamSet.atf();
        }
        for (int i = 0; i < rsApply.fieldCount; i++)
        {
            fldName = rsApply.get_fieldName(i);
            if (!fm.ContainsKey(fldName))
            {
                continue;
            }
            fldValue = _processPicLink_(rsApply, i, ref sh, ref ri
                , ref ordFields, ref outStrFmt);
            Pubfunc.f_appItemToList(fldName, ref updFlds);
            m_oLocalCT.SetFldValue(fldName, fldValue, 0);
        }
        // Only the fields collected in updFlds are updated, for the row matching kk; the values
        // sit in staged row 0.
        if (!m_oLocalCT.Update2DB(-1, "kk", updFlds))
        {
            throw new ESProgException(m_oLocalCT.ErrDescription);
        }

        if (!case_pic.Add2DB(-1, "", true))
        {
            throw new ESProgException(case_pic.ErrDescription);
        }
        if (!case_link.Add2DB(-1, "", true))
        {
            throw new ESProgException(case_link.ErrDescription);
        }
    }

    /// <summary>
    /// Stages one case_pic row at index ri_start and advances it; an empty name stages nothing. For
    /// simple destination tables, the existing picture rows of this kk and field are deleted first.
    /// The r and c columns are written as 0 and state as 1.
    /// </summary>
    private void _fAddPicInfo(ref int ri_start, string picName, string picPath, string picType
        , int picRtfId, int sh, int r, int c)
    {
        if (string.IsNullOrEmpty(picName))
        {
            return;
        }
        BOTable case_pic = m_tDestTables["case_pic"];

        if (m_oRuleQry.FillManner.DestTabStyle == CESEnum_TabStyle.simple)
        {
            case_pic.SetFilter("kk", m_tUserProps.m_sKk);
            case_pic.SetFilter("rtfId", picRtfId);
            if (!case_pic.Delete())
            {
                throw new ESProgException(case_pic.ErrDescription);
            }
        }

        int row = ri_start;
        case_pic.SetFldValue("kk", m_tUserProps.m_sKk, row);
        case_pic.SetFldValue("no", "", row);
        case_pic.SetFldValue("state", 1, row);
        case_pic.SetFldValue("name", picName, row);
        case_pic.SetFldValue("type", picType, row);
        case_pic.SetFldValue("path", picPath, row);
        case_pic.SetFldValue("rtfId", picRtfId, row);
        case_pic.SetFldValue("sh", sh, row);
        case_pic.SetFldValue("r", 0, row);
        case_pic.SetFldValue("c", 0, row);
        ri_start++;
    }

    /// <summary>
    /// Same staging for case_link, with path left empty; an empty link name stages nothing.
    /// </summary>
    private void _addLinkInfo(ref int ri_start, string linkName, int linkRtfId
        , int sh, int r, int c)
    {
        if (string.IsNullOrEmpty(linkName))
        {
            return;
        }

        BOTable case_link = m_tDestTables["case_link"];

        if (m_oRuleQry.FillManner.DestTabStyle == CESEnum_TabStyle.simple)
        {
            case_link.SetFilter("kk", m_tUserProps.m_sKk);
            case_link.SetFilter("rtfId", linkRtfId);
            if (!case_link.Delete())
            {
                throw new ESProgException(case_link.ErrDescription);
            }
        }

        int row = ri_start;
        case_link.SetFldValue("kk", m_tUserProps.m_sKk, row);
        case_link.SetFldValue("no", "", row);
        case_link.SetFldValue("state", 1, row);
        case_link.SetFldValue("name", linkName, row);
        case_link.SetFldValue("rtfId", linkRtfId, row);
        case_link.SetFldValue("sh", sh, row);
        case_link.SetFldValue("r", 0, row);
        case_link.SetFldValue("c", 0, row);
        case_link.SetFldValue("path", "", row);
        ri_start++;
    }

    /// <summary>
    /// Returns the value to store for column i, staging picture or link rows when the fill item
    /// says so. String values are decrypted first. Columns outside the fill set, or not of picture
    /// or link type, return the value unchanged. Pictures return the resolved name; links return
    /// their text, "" for empty text, and null for binary columns. Non-binary pictures and links
    /// also append "realDb|name" to picPaths or linkPaths for ApplyQry's per-site calls.
    /// </summary>
    private object _processPicLink_(IESRecordset rs, int i, ref int picRow, ref int linkRow,
        ref string picPaths, ref string linkPaths)
    {
        string picRealDb = "";
        string fldName = rs.get_fieldName(i);
        object fldValue = null;
        fldValue = rs.get_fields(i);
        if (rs.get_fieldType(i) == ESDataTypes.dci_string)
        {
            fldValue = DBHelper.DataDecryptSM4(fldValue);
        }

        ESRuleQry_FillSet fm = m_oRuleQry.FillManner;
        if (m_oRuleQry.RuleType == Enum_RuleType.eRuleProcedureQry
            && m_oRuleQry.FillManner.Count == 0)
        {
            fm = m_oRuleProcs.Item(m_oRuleQry.RuleId).ParamSet.atf();
        }
        if (!fm.ContainsKey(fldName))
        {
            return fldValue;
        }
        ESRuleQry_FillItem oItem = fm.Item(fldName);

        CESEnum_BaseType baseType = oItem.BaseType;
        if (baseType != CESEnum_BaseType.esBaseTypePic
            && baseType != CESEnum_BaseType.esBaseTypeLink)
        {
            return fldValue;
        }
        if (baseType == CESEnum_BaseType.esBaseTypePic)
        {
            // picType starts as the fill item's PicType, which _getPicsInfo may replace.
            string picName = "", picPath = "", picType = oItem.PicType;

            _getPicsInfo(rs, i, ref picType, ref picName, ref picPath);
            _fAddPicInfo(ref picRow, picName, picPath, picType
                , oItem.RtfIdDest, oItem.SheetId, 0, 0);

            // Binary pictures were already written to disk by _getPicsInfo, so only stored names
            // are queued for the per-site bws calls in ApplyQry.
            if (rs.get_fieldType(i) != ESDataTypes.dci_binary)
            {
                _getRealDb(oItem, ref picRealDb);
                Pubfunc.f_appItemToList(picRealDb + "|" + picName, ref picPaths, "*+-=");
            }

            return picName;
        }

        if (baseType == CESEnum_BaseType.esBaseTypeLink)
        {
            if (rs.get_fieldType(i) == ESDataTypes.dci_binary)
            {
                return null;
            }
            string linkName = rs.get_fieldsText(i);

            if (linkName == "")
            {
                return linkName;
            }
            _addLinkInfo(ref linkRow, linkName, oItem.RtfIdDest, oItem.SheetId, 0, 0);

            _getRealDb(oItem, ref picRealDb);
            Pubfunc.f_appItemToList(picRealDb + "|" + linkName, ref linkPaths, "*+-=");
            return linkName;
        }
        return null;
    }

    /// <summary>
    /// Finds the source site of a picture or link field from the first part of its Expr ("Pics.F3"
    /// gives "Pics"). An Expr with more than two dot-separated parts gives "". Each folder is
    /// looked up once per agent: a table with a non-zero DsId gives "DataSrc&amp;Catalog", and
    /// anything else gives "". Errors are recorded with SetErr.
    /// </summary>
    private void _getRealDb(ESRuleQry_FillItem oItem, ref string picRealDb)
    {
        try
        {
            string expr = oItem.Expr;
            string folderName;
            string[] strAry = expr.Split(new char[] { '.' });
            // "A.B" and a plain "A" both give folder A.
            if (strAry.Length > 2)
            {
                picRealDb = "";
                return;
            }
            else
            {
                folderName = strAry[0];
            }
            if (m_tPicOrLinkRealDB.TryGetValue(folderName, out picRealDb))
            {
                return;
            }
            ESDBTableRepo repo = new ESDBTableRepo();
            repo.Connect(m_oConnState);
            ESDBTable dt = repo.GetOne(folderName, true, false, false);
            // DsId 0 or no table gives "", which _parsePaths_ maps to the current server and
            // database.
            if (dt != null && dt.DsId != 0)
            {
                picRealDb = dt.DataSrc + "&" + dt.Catalog;
            }
            else
            {
                picRealDb = "";
            }
            // Cached even when empty, so a folder is looked up at most once per agent.
            m_tPicOrLinkRealDB.Add(folderName, picRealDb);
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleAgent.GetPicOrLinkRealDB: " + ex.Message, CESEnum_ErrType.Customed);
        }
    }

    /// <summary>
    /// Resolves a picture's name and file path. CAX queries use the text as both and take the type
    /// from its extension ("a.png" gives ".png"). Binary values are written to a new file with a
    /// random name. Text names not starting with "P" are looked up in case_pic and, if their file
    /// still exists, copied. picPath ends as the written or copied file, or "" when neither
    /// happened.
    /// </summary>
    private void _getPicsInfo(IESRecordset rs, int i, ref string picType,
        ref string picName, ref string picPath)
    {
        string name = "";
        string proceRealPath = "";
        if ((m_oRuleQry != null)
            && (m_oRuleQry.RuleType == Enum_RuleType.eRuleCaxQry))
        {
            name = rs.get_fieldsText(i, "");
            picName = name;
            picPath = name;
            if (!string.IsNullOrEmpty(name))
            {
                picType = Path.GetExtension(name);
            }
            return;
        }
        bool bans;
        string picDir;
        int endSegment;
        cESParams ps;
        IESRecordset picRs;
        long tickId;
        string fileName, trgl, srcPath;
        if (rs.get_fieldType(i) == ESDataTypes.dci_binary)
        {
            bans = false;
            if (string.IsNullOrEmpty(picType))
            {
                // An unset PicType gives ".bmp"; a set one gets a leading dot, so "png" becomes
                // ".png".
                picType = ".bmp";
            }
            else
            {
                picType = "." + picType;
            }
            name = Pubfunc.RandomNo();

            // Files go to the kk work directory, or under the application's chart folder on the
            // web; the collision probe below makes the same choice.
            picDir = DBHelper.GetKKWkDir(m_oConnState, m_tUserProps.m_sKk) + "\\";

            proceRealPath = picDir + name + picType;
            if (st.isWeb)
            {
                proceRealPath = AppDomain.CurrentDomain.BaseDirectory + "chart\\" + name + picType;
            }
            // If the file already exists, a counter is appended until a free name is found (name,
            // name1, name2 ...), and the chosen suffix is added to name as well.
            endSegment = 0;
            while (File.Exists(proceRealPath))
            {
                endSegment++;
                proceRealPath = picDir + name + endSegment.ToString() + picType;
                if (st.isWeb)
                {
                    proceRealPath = AppDomain.CurrentDomain.BaseDirectory + "chart\\" + name + endSegment.ToString() + picType;
                }
            }
            if (endSegment > 0)
            {
                name += endSegment.ToString();
            }
            // bans true means the blob was not written, so both name and path are cleared.
            rs.ReadBlobToFile(i, proceRealPath, ref bans);
            if (bans)
            {
                name = "";
                proceRealPath = "";
            }
        }
        else
        {
            name = rs.get_fieldsText(i);
            if (!string.IsNullOrEmpty(name)
                && !name.StartsWith("P"))
            {
                ps = new cESParams();
                ps.SetText(0, "name", name);
                // Names starting with "P" skip this lookup and keep an empty path.
                picRs = m_oAssistDba.ExecQuery("select path,type from case_pic where name=?", ps);
                using (picRs)
                {
                    if (!picRs.eof)
                    {
                        srcPath = picRs.get_fieldsText("path");
                        picPath = srcPath;
                        // A case_pic row whose file is gone keeps the name but leaves the path "".
                        if (!string.IsNullOrEmpty(srcPath) && File.Exists(srcPath))
                        {
                            picType = picRs.get_fieldsText("type");
                            tickId = DateTime.Now.Ticks;
                            // The new file name keeps the source file name's tail from its last
                            // "_", so "123_a.png" copied with ticks T becomes "T_a.png" in the
                            // same folder. Names without "_" are kept whole after the ticks. Ticks
                            // are increased until the target is free, and the ticks text becomes
                            // the new name.
                            fileName = System.IO.Path.GetFileName(srcPath);
                            if (fileName.IndexOf("_") > -1)
                            {
                                fileName = fileName.Substring(fileName.LastIndexOf("_"));
                            }
                            trgl = System.IO.Path.GetDirectoryName(srcPath) + "\\" + tickId.ToString() + fileName;
                            while (File.Exists(trgl))
                            {
                                tickId++;
                                trgl = System.IO.Path.GetDirectoryName(srcPath) + "\\" + tickId.ToString() + fileName;
                            }
                            System.IO.File.Copy(srcPath, trgl);
                            proceRealPath = trgl;
                            name = tickId.ToString();
                        }
                    }
                }
            }
        }
        picName = name;
        picPath = proceRealPath;
    }

    /// <summary>
    /// Takes the first queued rule and removes it; m_oRuleQry follows the popped rule and is null
    /// for non-query rules. With rule cycling off, every popped rule except web-API readers goes to
    /// the recycle bin, so AppendRuleObj will not queue it again.
    /// </summary>
    public void Pop(ref cRuleBase rule)
    {
        if (m_oRuleDeque.Count == 0)
        {
            rule = null;
            return;
        }
        if (m_oRuleDeque.Item(0) is cRuleQry)
        {
            m_oRuleQry = (cRuleQry)m_oRuleDeque.Item(0);
            rule = m_oRuleQry;
        }
        else
        {
            m_oRuleQry = null;
            rule = m_oRuleDeque.Item(0);
        }
        // Removal is by RuleId.
        m_oRuleDeque.Remove(rule.RuleId);

        // Web-API readers never enter the recycle bin, so they can be queued again even without
        // rule cycling.
        if (!m_tUserProps.m_bRuleCycle && rule.RuleType != Enum_RuleType.eRuleWebApiReader)
        {
            m_tRecycleBin.Add(rule.RuleId, rule);
        }
    }

    /// <summary>
    /// 追加规则对象，按照application order升序排列
    /// </summary>
    public void AppendRuleObj(cRuleBase rule, bool useAppOrder = true)
    {
        // Duplicates are ignored: a rule already queued, or already run and sitting in the recycle
        // bin, is not added.
        if (m_tRecycleBin.ContainsKey(rule.RuleId))
        {
            return;
        }

        if (m_oRuleDeque.ContainsKey(rule.RuleId))
        {
            return;
        }

        int appendPos = -1;
        int maxIndex = m_oRuleDeque.Count - 1;
        bool append = false;
        // Appends at the end when the queue is empty, rule cycling is on, or useAppOrder is false;
        // otherwise keeps the queue sorted by AppOrder.
        if ((m_oRuleDeque.Count == 0)
            || m_tUserProps.m_bRuleCycle
            || !useAppOrder)
        {
            append = true;
        }
        else if (rule.AppOrder >= m_oRuleDeque.Item(maxIndex).AppOrder)
        {
            append = true;
        }
        else if (rule.AppOrder < m_oRuleDeque.Item(0).AppOrder)
        {
            appendPos = 0;
        }
        else
        {
            // Inserts before the first rule with a larger AppOrder, so equal values stay in
            // arrival order. With orders 1,3,3,5, a new 3 goes in at index 3, before 5.
            appendPos = 0;
            for (int i = 0; i < m_oRuleDeque.Count; i++)
            {
                if (rule.AppOrder < m_oRuleDeque.Item(i).AppOrder)
                {
                    appendPos = i;
                    break;
                }
            }
        }
        if (append)
            m_oRuleDeque.Add(rule.RuleId, rule);
        if (appendPos >= 0)
            m_oRuleDeque.Insert(appendPos, rule, rule.RuleId);
    }

    /// <summary>
    /// 追加一个或多个规则对象
    /// </summary>
    /// <param name="idsOrNames"></param>
    /// <param name="para1IsName"></param>
    /// <param name="withCaxReader"></param>
    /// <param name="wftId"></param>
    /// <param name="useAppOrder"></param>
    public void AppendRules(string idsOrNames
        , bool para1IsName = false
        , bool withCaxReader = false
        , int wftId = 0
        , bool useAppOrder = true)
    {
        // Empty input does nothing. Without preloaded rules, the rules are read from the local
        // repository by ids or names, plus wftId when non-zero; otherwise they are picked from
        // m_tUserProps.m_oRules.
        if (string.IsNullOrEmpty(idsOrNames))
        {
            return;
        }
        if ((m_tUserProps.m_oRules == null)
            || (m_tUserProps.m_oRules.Count == 0))
        {
            CESType_FilterRule filter = new CESType_FilterRule();
            if (para1IsName)
            {
                filter.Names = idsOrNames;
            }
            else
            {
                filter.Ids = idsOrNames;
            }
            if (wftId != 0)
            {
                filter.wftId = wftId;
            }
            cRuleQryRepo ruleRepo = new cRuleQryRepo();
            ruleRepo.ConnectLocal(m_sLocalDbKey);
            cRuleQrys ruleQrys = ruleRepo.GetAll(filter);
            // The same filter is reused with SuperRuleType 2 for the second read, so both reads
            // match the same ids or names.
            filter.SuperRuleType = 2;
            cRuleBaseRepo bsRuleRepo = new cRuleBaseRepo();
            bsRuleRepo.ConnectLocal(m_sLocalDbKey);
            cRules rules = bsRuleRepo.GetAll(filter);
            List<cRuleBase> ruleArr = new List<cRuleBase>();
            ruleArr.AddRange(ruleQrys);
            ruleArr.AddRange(rules);
            // List.Sort is not stable, so rules with equal AppOrder may come out in either order;
            // AppendRuleObj then places each one again.
            if (useAppOrder)
            {
                ruleArr.Sort(cRuleAgent.CompareRuleObj);
            }
            else
            {
                // Without AppOrder, rules follow their position in the comma list; a rule not
                // found there gets IndexOf -1 and sorts first.
                List<string> ids = new List<string>(idsOrNames.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                ruleArr.Sort(
                    delegate (cRuleBase v1, cRuleBase v2)
                    {
                        if (!para1IsName)
                        {
                            return ids.IndexOf(v1.RuleId) - ids.IndexOf(v2.RuleId);
                        }
                        else
                        {
                            return ids.IndexOf(v1.RuleName) - ids.IndexOf(v2.RuleName);
                        }
                    }
                );
            }
            // CAX query and writer rules are skipped unless withCaxReader is set.
            for (int j = 0; j < ruleArr.Count; j++)
            {
                if ((!withCaxReader) &&
                    ((ruleArr[j].RuleType == Enum_RuleType.eRuleCaxQry)
                    || (ruleArr[j].RuleType == Enum_RuleType.eRuleCaxWriter)))
                {
                    continue;
                }
                AppendRuleObj(ruleArr[j], useAppOrder);
            }
        }
        else
        {
            // Preloaded rules are matched by name with a linear scan, or by id through Item.
            // Entries with no match are skipped, and no CAX filtering is applied on this path.
            string[] nameOrIdAry = idsOrNames.Split(new char[] { ',' });
            cRuleBase rule = null;
            for (int i = 0; i < nameOrIdAry.Length; i++)
            {
                if (para1IsName)
                {
                    for (int j = 0; j < m_tUserProps.m_oRules.Count; j++)
                    {
                        rule = m_tUserProps.m_oRules[j];
                        if (rule.RuleName == nameOrIdAry[i])
                        {
                            break;
                        }
                        else
                        {
                            rule = null;
                        }
                    }
                }
                else
                {
                    rule = m_tUserProps.m_oRules.Item(nameOrIdAry[i]);
                }
                if (rule != null)
                {
                    AppendRuleObj(rule, useAppOrder);
                }
            }
        }
    }
    #endregion 解析规则

    #region 报表变量
    /// <summary>
    /// Collects the tables and fields a report spec refers to into one &lt;rtts&gt; element. For a
    /// "specs" root, the &lt;rtts&gt; of specReq, spec and specParam are merged in that order, the
    /// first found serving as the base. Field-symbol parameters that name a known table add one
    /// extra &lt;t&gt; listing their ids, names and "id|F" pairs. Returns the element's XML, or ""
    /// when it is empty or on any error.
    /// </summary>
    public string getRepVar(string spec)
    {
        try
        {
            string iptId = "";
            string iptName = "";
            string refFldId = "";

            m_xmlDoc.LoadXml(spec);
            XmlElement elem = m_xmlDoc.DocumentElement;
            XmlElement specNode = null;
            if (elem.Name.ToLower() == "specs")
            {
                XmlNode specNode1 = null, specNode2 = null;
                XmlElement specElem1 = null, specElem2 = null;
                XmlNode specParamNode = null;
                XmlElement paramsSpecElem = null;
                specParamNode = elem.SelectSingleNode("specParam");
                if (specParamNode != null)
                {
                    paramsSpecElem = Pubfunc.getNode((XmlElement)specParamNode, "rtts");
                    _pszGetVarRtt((XmlElement)specParamNode, ref iptId, ref iptName, ref refFldId);
                }
                specNode2 = elem.SelectSingleNode("specReq");
                if (specNode2 != null)
                {
                    specElem2 = Pubfunc.getNode((XmlElement)specNode2, "rtts");
                    _pszGetVarRtt((XmlElement)specNode2, ref iptId, ref iptName, ref refFldId);
                }
                specNode1 = elem.SelectSingleNode("spec");
                if (specNode1 != null)
                {
                    specElem1 = Pubfunc.getNode((XmlElement)specNode1, "rtts");
                    _pszGetVarRtt((XmlElement)specNode1, ref iptId, ref iptName, ref refFldId);
                }

                // Order matters: the first element in specL is the one the others are merged into.
                List<XmlElement> specL = new List<XmlElement>();
                if (specElem2 != null)
                {
                    specL.Add(specElem2);
                }
                if (specElem1 != null)
                {
                    specL.Add(specElem1);
                }
                if (paramsSpecElem != null)
                {
                    specL.Add(paramsSpecElem);
                }

                // May return null when none of the three children exists; the check below then
                // creates an empty <rtts>.
                specNode = _pszMergeXmlNode_(specL);
            }
            else
            {
                _pszGetVarRtt(elem, ref iptId, ref iptName, ref refFldId);
                specNode = Pubfunc.getNode(elem, "rtts");
            }
            if (specNode == null)
            {
                specNode = m_xmlDoc.CreateElement("rtts");
            }

            if (!string.IsNullOrEmpty(iptId))
            {
                XmlElement rttNode = m_xmlDoc.CreateElement("t");
                rttNode.SetAttribute("id", iptId);
                rttNode.SetAttribute("name", iptName);
                rttNode.SetAttribute("fid", refFldId);
                specNode.AppendChild(rttNode);
            }

            // A spec without tables or input fields returns "" instead of an empty element.
            if (specNode.ChildNodes.Count > 0)
            {
                return specNode.OuterXml;
            }
            else
            {
                return "";
            }
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleAgent.getRepVar: " + ex.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }

    /// <summary>
    /// 合并rtts中的t节点和f节点
    /// </summary>
    /// <param name="specTList"></param>
    /// <returns></returns>
    private XmlElement _pszMergeXmlNode_(List<XmlElement> specTList)
    {
        // Merges <t>/<f> trees into the first element. A <t> whose id is absent there is cloned
        // whole; for an existing id, only <f> children with new ids are cloned in. For example,
        // base t5{f1} and other t5{f1,f2}, t6 give t5{f1,f2}, t6. The first element and the list
        // itself are both modified.
        if ((specTList == null) || (specTList.Count == 0))
        {
            return null;
        }

        if (specTList.Count == 1)
        {
            return specTList[0];
        }

        XmlElement resElem = specTList[0];
        specTList.RemoveAt(0);

        string rttId = "", rtfId = "";
        XmlElement elem1 = null;
        foreach (XmlElement elem in specTList)
        {
            foreach (XmlElement node in elem.ChildNodes)
            {
                //取得规则t节点的全局变量id
                rttId = node.GetAttribute("id");
                //到主报表节点中查找该节点
                elem1 = (XmlElement)resElem.SelectSingleNode(string.Format("t[@id={0}]", rttId));
                if (elem1 == null)
                {
                    elem1 = (XmlElement)node.Clone();
                    resElem.AppendChild(elem1);
                    continue;
                }
                foreach (XmlElement node2 in node.ChildNodes)
                {
                    rtfId = node2.GetAttribute("id");
                    if (elem1.SelectSingleNode(string.Format("f[@id={0}]", rtfId)) == null)
                    {
                        elem1.AppendChild(node2.Clone());
                    }
                }
            }
        }
        return resElem;
    }

    /// <summary>
    /// 面向当前服务端的中央数据库
    /// </summary>
    /// <param name="rules"></param>
    /// <param name="iDataIn"></param>
    /// <returns></returns>
    public string GetRepVarInRules(cRules rules, Enum_DataIn iDataIn)
    {
        // A single rule goes straight through getRepVar: procedure-exec rules with their full
        // spec, others with the spec child chosen by data location. For several rules,
        // _pszGetRtts_ merges their <rtts>, and one extra <t> lists the input fields of all rules,
        // procedure specParam sections included.
        XmlElement specNode = null;
        string specXml = "";//spec节点
        if (rules.Count == 1)
        {
            cRuleBase rule = rules.Item(0);
            if (rule.RuleType == Enum_RuleType.eRuleProcedureExec)
            {
                specXml = getRepVar(rule.RuleSpec);
            }
            else
            {
                specNode = _getSpecNodeInBatch_(rule.RuleSpec, rule.RuleType, iDataIn);
                specXml = getRepVar(specNode.OuterXml);
            }
            return specXml;//单条规则时，直接返回
        }

        //多条规则的场景，初始化specTList
        XmlElement specTList = m_xmlDoc.CreateElement("rtts");
        // ignoreCUD false keeps new-case and delete-case rules in this merge.
        _pszGetRtts_(ref specTList, rules, iDataIn, false);

        string iptId = "";
        string iptName = "";
        string refFldId = "";
        XmlNode paramsNode = null;
        XmlDocument p = new XmlDocument();
        foreach (cRuleBase o in rules)
        {//逐条解析
            specNode = _getSpecNodeInBatch_(o.RuleSpec, o.RuleType, iDataIn);

            _pszGetVarRtt(specNode, ref iptId, ref iptName, ref refFldId);
            // Procedure-exec rules also contribute the input fields of their specParam section,
            // read from the full spec.
            if (o.RuleType == Enum_RuleType.eRuleProcedureExec)
            {
                p.LoadXml(o.RuleSpec);
                paramsNode = p.DocumentElement.SelectSingleNode("specParam");
                if (paramsNode != null)
                {
                    _pszGetVarRtt((XmlElement)paramsNode, ref iptId, ref iptName, ref refFldId);
                }
            }
        }
        if (!string.IsNullOrEmpty(iptId))
        {
            XmlElement iptNode = m_xmlDoc.CreateElement("t");
            specTList.AppendChild(iptNode);
            iptNode.SetAttribute("id", iptId);
            iptNode.SetAttribute("name", iptName);
            iptNode.SetAttribute("fid", refFldId);
        }
        specXml = specTList.OuterXml;

        return specXml;
    }

    private XmlElement _getSpecNodeInBatch_(string specXml, Enum_RuleType ruleType,
        Enum_DataIn iDataIn = Enum_DataIn.eDataInLocalDB)
    {
        // Backup SQL is used whenever the data is not in the local database; command-list runs of
        // new-case, delete-case and mail rules keep the normal SQL. The useDb passed on is !isBak.
        bool isBak = iDataIn != Enum_DataIn.eDataInLocalDB;
        if (iDataIn == Enum_DataIn.eDataInCommandList)
        {
            //因为还在前端，不能确定发送目的地，
            //并且前端公式的参数本身就不是适用于服务端数据库的参数，
            //所以只能暂定为非bak。
            if ((ruleType == Enum_RuleType.eRuleNewCase)
                || (ruleType == Enum_RuleType.eRuleDelCase)
                || (ruleType == Enum_RuleType.eRuleMail))
            {
                isBak = false;
            }
        }

        XmlElement specNode = this._xGetRuleElement(specXml, !isBak);

        return specNode;
    }

    private void _pszGetVarRtt(XmlElement specNode, ref string iptId,
        ref string iptName, ref string refFldId)
    {
        // For each field-symbol parameter, desc "A.B" names table B and a paramName like {F3}
        // names the field. If B is a known table with id 12, then "12", "B" and "12|F3" are
        // appended to the three lists. A desc without a dot throws IndexOutOfRangeException.
        XmlElement paramsNode = Pubfunc.getNode(specNode, "params");
        if (paramsNode == null)
        {
            return;
        }

        XmlNodeList symParamElems = paramsNode.SelectNodes(
            string.Format("*[@paramsymbol='{0}']", (int)Enum_ParamType.esParamRtfId));

        string paramName = "";
        string desc = "";
        string tbDotFld_Name = "";
        string tbDotFld_Expr = "";
        int rttId = 0;
        foreach (XmlElement symParam in symParamElems)
        {
            paramName = Pubfunc.getNodeAttr(symParam, "paramname", "");
            desc = Pubfunc.getNodeAttr(symParam, "desc", "");

            tbDotFld_Expr = desc.Split(new char[] { '.' })[1];
            tbDotFld_Name = paramName.Substring(1, paramName.Length - 2);

            if (m_tUserProps.m_oRtts.ContainsKey(tbDotFld_Expr))
            {
                rttId = m_tUserProps.m_oRtts.Item(tbDotFld_Expr).Id;
                Pubfunc.f_appItemToList(rttId.ToString()
                    , ref iptId);
                Pubfunc.f_appItemToList(tbDotFld_Expr
                    , ref iptName);
                Pubfunc.f_appItemToList(rttId.ToString() + "|" + tbDotFld_Name
                    , ref refFldId);
            }
        }
    }

    public bool AnswerIsTrue(string logicSpecXml, string rtId = "", string rcId = "", string kk = "", string wftName = "")
    {
        // userId 0 keeps the previous user. The answer is true only when at least one row exists
        // and its first column is positive.
        InitForApp(rtId, 0, rcId, kk, wftName);
        int rowCount = 0;
        bool ret = false;
        IESRecordset rs = _getRecordset_(logicSpecXml, ref rowCount);
        if (rowCount > 0)
        {
            ret = rs.get_fieldsInt(0) > 0;
        }
        return ret;
    }

    /// <summary>
    /// Lists the input-variable parameters of a spec as "desc:basetype" entries joined with
    /// f_appItemToList, always from the usedb=0 variant. When ps is given, each pair is also added
    /// to it. A repeated desc throws there; the error is recorded and "" returned.
    /// </summary>
    public string getInputVar(string specXml, Dictionary<string, string> ps = null)
    {
        try
        {
            XmlElement elem = _xGetRuleElement(specXml, true);
            XmlElement paramsElem = Pubfunc.getNode(elem, "params");
            if (paramsElem == null)
            {
                return "";
            }
            XmlNodeList inputElems = paramsElem.SelectNodes(
                string.Format("*[@paramsymbol='{0}']", (int)Enum_ParamType.esParamInputVar));
            string desc = "";
            string ret = "";
            string baseType = "";
            foreach (XmlElement inputElem in inputElems)
            {
                desc = Pubfunc.getNodeAttr(inputElem, "desc", "");
                baseType = Pubfunc.getNodeAttr(inputElem, "basetype", "");
                Pubfunc.f_appItemToList(desc + ":" + baseType, ref ret);
                if (ps != null)
                {
                    ps.Add(desc, baseType);
                }
            }
            return ret;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleAgent.getInputVar: " + ex.Message, CESEnum_ErrType.Customed);
            return "";
        }
    }
    #endregion 报表变量

    /// <summary>
    /// Builds the local table object the query fill writes to, named DestTabLocalName. It holds kk,
    /// rn, cn where needed, mark, rowid and one F column per fill item. Column types come from the
    /// destination field definition.
    /// </summary>
    private BOTable _prepareFillTable()
    {
        ESRtTable rt = m_tUserProps.m_oRtts.ItemById(m_oRuleQry.FillManner.RttIdDest);
        if (rt == null)
        {
            throw new ESProgException(string.Format("Can not find table definition of {0} in m_tCaseInfo.estables", m_oRuleQry.FillManner.RttIdDest));
        }
        BOTable table = new BOTable();

        table.SetTableName(m_oRuleQry.DestTabLocalName);
        table.AddField("kk", ESDataTypes.dci_string, "", "", 0, true);
        table.AddField("rn", ESDataTypes.dci_int);
        bool needWinWinOrCol = m_oRuleQry.FillManner.DestTabStyle == CESEnum_TabStyle.cross
            && m_oRuleQry.FillManner.auw() == 0;

        // Every style except cross gets cn; cross tables get it only in single-field mode, where
        // auw() returns 0.
        if (m_oRuleQry.FillManner.DestTabStyle != CESEnum_TabStyle.cross || needWinWinOrCol)
        {
            table.AddField("cn", ESDataTypes.dci_int);
        }
        table.AddField("mark", ESDataTypes.dci_int);
        table.AddField("rowid", ESDataTypes.dci_int, "", "", 0, false, CESEnum_SysId.none, true);

        int fldId = 0;
        ESRtField fld = null;
        ESDataTypes dt = ESDataTypes.dci_string;
        ESRuleQry_FillSet fm = m_oRuleQry.FillManner;
        if (m_oRuleQry.RuleType == Enum_RuleType.eRuleProcedureQry
            && m_oRuleQry.FillManner.Count == 0)
        {
            fm = m_oRuleProcs.Item(m_oRuleQry.RuleId).ParamSet.atf();
        }
        foreach (ESRuleQry_FillItem item in fm)
        {
            fldId = item.RtfIdDest;
            fld = rt.Fields.ItemById(fldId);
            // In single-field cross mode, fields with a non-zero HeadMark get no column.
            if (needWinWinOrCol && fld.HeadMark != 0) continue;
            // Formula fills are stored as text, whatever the field's base type.
            if (item.Op == Enum_RuleFillOp.esFillOpSetFormula)
            {
                dt = ESDataTypes.dci_string;
            }
            else
            {
                dt = DBHelper.BaseType2DataType(fld.BaseType, fld.L, fld.D);
            }
            table.AddField("F" + fldId, dt);
        }

        return table;
    }

    /// <summary>
    /// Clears the queue, recycle bin, current query and error state; the user context, caches and
    /// input variables stay.
    /// </summary>
    public void Reset()
    {
        m_tRecycleBin.Clear();
        m_oRuleDeque.Clear();
        m_oRuleQry = null;
        ErrInfo.Reset();
    }

    /// <summary>
    /// Returns the fully bound SQL of a spec without running it. When m_oDba is present, its DBMS
    /// type replaces that of the connection state.
    /// </summary>
    public string getFinalSql_(string spec, string rtId = "", int userId = 0, string rcId = "")
    {
        string sql = "";
        cESParams ps = new cESParams();
        InitForApp(rtId, userId, rcId);
        _pszParseSpec_(spec, ref sql, ref ps, false, false, true, null, Enum_RuleType.eRuleQry);
        DBMSTypes dbmsType = m_oConnState.dbmsType;
        if (m_oDba != null)
        {
            dbmsType = m_oDba.DBMSType;
        }
        sql = SqlHelper.MakeSql(sql, ps, dbmsType, "");
        return sql;
    }

    #region 规则执行
    /// <summary>
    /// Merges the &lt;rtts&gt; of all rules except new-case and delete-case ones, then runs the
    /// per-table check once with checkRtInConfig set. A failing table throws ESUserInputException.
    /// </summary>
    internal void CheckRulesRtts(cRules rules, Enum_DataIn iDataIn)
    {
        XmlElement rttsNode = m_xmlDoc.CreateElement("rtts");
        _pszGetRtts_(ref rttsNode, rules, iDataIn, true);
        XmlElement specNode = m_xmlDoc.CreateElement("spec");
        specNode.AppendChild(rttsNode);
        _pszGetRtts(specNode, Enum_RuleType.eRuleQry, false, null, true);
    }

    /// <summary>
    /// Each rule is read in its normal or backup variant, as in ApplyRule_; new-case, delete-case,
    /// mail, new-word and procedure-exec rules always use the normal one. &lt;t&gt; elements are
    /// merged by id and &lt;f&gt; elements by id. A rule with UseTrans 0 adds useTrans="0" to a
    /// merged &lt;t&gt; that has none yet, so any such rule marks a shared table.
    /// </summary>
    private void _pszGetRtts_(ref XmlElement rttsNode, cRules rules,
        Enum_DataIn iDataIn, bool ignoreCUD = false)
    {
        XmlElement specNode = null;
        XmlElement t1 = null;
        XmlNode t2 = null;
        bool isBak = false;

        string attrValue = "";

        foreach (cRuleBase rule in rules)
        {
            if (ignoreCUD && ((rule.RuleType == Enum_RuleType.eRuleNewCase)
                || (rule.RuleType == Enum_RuleType.eRuleDelCase)))
            {
                continue;
            }

            isBak = iDataIn != Enum_DataIn.eDataInLocalDB;
            if (rule.RuleType == Enum_RuleType.eRuleNewCase
                || rule.RuleType == Enum_RuleType.eRuleDelCase
                || rule.RuleType == Enum_RuleType.eRuleMail
                || rule.RuleType == Enum_RuleType.eRuleNewWord
                || (rule.RuleType == Enum_RuleType.eRuleProcedureExec))
            {
                isBak = false;
            }

            specNode = _xGetRuleElement(rule.RuleSpec, !isBak);

            t2 = specNode.SelectSingleNode("rtts");
            if (t2 == null)
            {
                continue;
            }
            foreach (XmlElement rtt in t2.ChildNodes)
            {
                attrValue = rtt.GetAttribute("id");
                t1 = (XmlElement)rttsNode.SelectSingleNode(string.Format("t[@id={0}]", attrValue));
                if (t1 == null)
                {
                    t1 = (XmlElement)rtt.Clone();
                    if (rule.UseTrans == 0)
                    {
                        t1.SetAttribute("useTrans", rule.UseTrans.ToString());
                    }
                    rttsNode.AppendChild(t1);
                    continue;
                }
                if (!t1.HasAttribute("useTrans")
                    && rule.UseTrans == 0)
                {
                    t1.SetAttribute("useTrans", rule.UseTrans.ToString());
                }

                foreach (XmlElement fld in rtt.ChildNodes)
                {
                    attrValue = fld.GetAttribute("id");
                    if (t1.SelectSingleNode(string.Format("f[@id={0}]", attrValue)) == null)
                    {
                        t1.AppendChild(fld.Clone());
                    }
                }
            }
        }
    }

    /// <summary>
    /// 在受理规则时已经判断了数据来源
    /// </summary>
    /// <param name="rule"></param>
    /// <param name="iDataIn"></param>
    /// <param name="recordSet"></param>
    /// <param name="rootBackupSpec"></param>
    /// <returns></returns>
    internal bool ApplyRule_(cRuleBase rule, Enum_DataIn iDataIn,
        ref IESRecordset recordSet,
        ref string rootBackupSpec, bool isInTrans = false, bool isUsedForWr = false)
    {
        // Runs one non-query rule. The SQL variant follows the data location; the accessor is
        // m_oDba or a fresh one from the connection state, depending on rule type. The switch
        // picks the statements per type. Any exception, including those raised by ThrowError
        // inside, gives false with SetErr.
        try
        {
            if (string.IsNullOrEmpty(rule.RuleSpec))
            {
                ThrowError(37205, new string[] { rule.RuleName + "(" + rule.RuleId + ")" });
            }
            bool isBak = false;
            isBak = iDataIn != Enum_DataIn.eDataInLocalDB;

            IDBAccessor execDba = m_oDba;
            if (iDataIn == Enum_DataIn.eDataInCommandList)
            {
                //因为还在客户端，不能确定发送目的地，
                //并且公式的参数不能确定为适用于发送目的地的参数，
                //所以处理为非备份。
                if (rule.RuleType == Enum_RuleType.eRuleNewCase
                    || rule.RuleType == Enum_RuleType.eRuleDelCase
                    || rule.RuleType == Enum_RuleType.eRuleMail
                    || rule.RuleType == Enum_RuleType.eRuleWebApiWriter
                    || rule.RuleType == Enum_RuleType.eRuleNewWord
                    || rule.RuleType == Enum_RuleType.eRuleUser
                    || (rule.RuleType == Enum_RuleType.eRuleProcedureExec))
                {
                    isBak = false;
                }
            }

            // useTrans is 1 for rules without their own data source. Otherwise the rule's value is
            // used, with 0 turned into -1 when the caller is already in a transaction: DsId 3,
            // UseTrans 0 and isInTrans true give -1.
            int useTrans = 1;
            if (rule.DsId > 0)
            {
                useTrans = rule.UseTrans;
                if (useTrans == 0)
                {
                    if (isInTrans)
                    {
                        useTrans = -1;
                    }
                }
            }
            string sql = "";
            cESParams ps = new cESParams();

            oBaseSql oBSql = new oBaseSql();
            switch (rule.RuleType)
            {
                // Creation-type rules run on a fresh accessor; results of new-word and
                // web-API-writer rules are decrypted.
                case Enum_RuleType.eRuleNewCase:
                case Enum_RuleType.eRuleNewWord:
                case Enum_RuleType.eRuleWebApiWriter:
                    execDba = DBHelper.CreateDba(m_oConnState);
                    _pszParseSpec_(rule.RuleSpec, ref sql, ref ps, false, isBak
                        , rule.DistinctFromSelf, execDba, rule.RuleType);
                    sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                    recordSet = execDba.CommitQuery(sql);
                    if (recordSet != null)
                    {
                        if (rule.RuleType == Enum_RuleType.eRuleNewWord
                            || rule.RuleType == Enum_RuleType.eRuleWebApiWriter)
                        {
                            DBHelper.DataDecryptSM4_rs(recordSet);
                        }
                    }
                    break;
                // If the delete query returns nothing, BackupSql runs, but only when the
                // destination has a workflow.
                case Enum_RuleType.eRuleDelCase:
                    execDba = DBHelper.CreateDba(m_oConnState);
                    _pszParseSpec_(rule.RuleSpec, ref oBSql, ref ps, false, isBak, true, execDba);
                    sql = oBSql.m_sSql;
                    sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                    // Runs with ps; whether rows come back decides the backup step below.
                    recordSet = execDba.CommitQuery(sql, ps, null, true, false, true);

                    if (recordSet.eof)
                    {//此时执行删除历史数据的语句
                        sql = oBSql.BackupSql;
                        if (!string.IsNullOrEmpty(sql))
                        {
                            cWorkflowRepo repo = new cWorkflowRepo();
                            repo.Connect(execDba);
                            if (repo.HasWorkflow(rule.RtIdDest))
                            {
                                sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                                recordSet = execDba.CommitQuery(sql, ps);
                            }
                        }
                    }
                    break;
                case Enum_RuleType.eRuleDelDetail:
                    // isRequest true skips the table checks. The backup, picture and link
                    // statements run before the main statement, and then _updateTmpCase repeats
                    // the change on the _wi table.
                    _pszParseSpec_(rule.RuleSpec, ref oBSql, ref ps, true, isBak, true);
                    sql = oBSql.BackupSql;
                    if (!string.IsNullOrEmpty(sql))
                    {
                        sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                        execDba.ExecSql(ref sql, ps, null, true, useTrans);
                    }
                    sql = oBSql.DetailPicSql;
                    if (!string.IsNullOrEmpty(sql))
                    {
                        sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                        execDba.ExecSql(ref sql, ps, null, true, useTrans);
                    }
                    sql = oBSql.DetailLinkSql;
                    if (!string.IsNullOrEmpty(sql))
                    {
                        sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                        execDba.ExecSql(ref sql, ps, null, true, useTrans);
                    }
                    sql = oBSql.m_sSql;
                    sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                    execDba.ExecSql(ref sql, ps, null, true, useTrans);

                    if (!_updateTmpCase(rule, sql, ps, useTrans, execDba))
                    {
                        return false;
                    }
                    break;
                case Enum_RuleType.eRuleUpd:
                case Enum_RuleType.eRuleInsDetail:
                    _pszParseSpec_(rule.RuleSpec, ref oBSql, ref ps, true, isBak, true);
                    sql = oBSql.m_sSql;
                    // When the rule does not update the change column, ",ExcelServerCHG=1" is
                    // removed from updates, and inserted detail rows get 0 instead of 1.
                    if (!string.IsNullOrEmpty(sql))
                    {
                        sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                        //非规则编辑操作时，不要向案卷数据表写入excelserverchg
                        if (!rule.UpdExcelServerChgCol && sql.Contains(",ExcelServerCHG=1")
                            && rule.RuleType == Enum_RuleType.eRuleUpd)
                        {
                            sql = sql.Replace(",ExcelServerCHG=1", "");
                        }
                        if (!rule.UpdExcelServerChgCol && sql.Contains(",1 as ExcelServerCHG")
                            && rule.RuleType == Enum_RuleType.eRuleInsDetail)
                        {
                            sql = sql.Replace(",1 as ExcelServerCHG", ",0 as ExcelServerCHG");
                        }
                        // A failed update throws with the accessor's message, which the catch
                        // turns into a false result.
                        if (!execDba.ExecSql(ref sql, ps, null, false, useTrans)) ThrowError(execDba.errDescription);
                        if (!_updateTmpCase(rule, sql, ps, useTrans, execDba))
                        {
                            return false;
                        }
                    }

                    // The select and resave statements are parsed again from the spec inside their
                    // helpers.
                    if (!string.IsNullOrEmpty(oBSql.SelectSql))
                    {
                        _execSelectSql_(rule, ref recordSet, isBak);
                    }
                    if (!string.IsNullOrEmpty(oBSql.ResaveSql))
                    {
                        _execResaveSql_(rule, ref rootBackupSpec, isBak);
                    }
                    break;
                case Enum_RuleType.eRuleMail:
                case Enum_RuleType.eRuleUser://复制用户或规则，返回需要的信息给服务端
                    execDba = DBHelper.CreateDba(m_oConnState);
                    _pszParseSpec_(rule.RuleSpec, ref sql, ref ps, false, isBak, true, execDba, Enum_RuleType.eRuleQry);
                    sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                    recordSet = execDba.CommitQuery(sql);
                    break;
                // No parameter row means there is nothing to run, and the rule still counts as
                // done.
                case Enum_RuleType.eRuleProcedureExec:
                    if (!_f_getProcParams_(rule.RuleSpec_proc, rule.RuleId))
                    {
                        return true;
                    }
                    _pszParseSpec_(rule.RuleSpec, ref sql, ref ps, false, isBak, true, null, Enum_RuleType.eRuleQry);
                    sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                    execDba.ExecSql(ref sql, null, null, true, useTrans);
                    break;
                default:
                    _pszParseSpec_(rule.RuleSpec, ref sql, ref ps, false, isBak, true, null, Enum_RuleType.eRuleQry);
                    sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
                    // A message rule without a Target column gets State, Target, SendTime and
                    // FromDisp added after the first "sourceid" of the column list and the first
                    // "as sourceid" of the select list. The statement is then repeated with "1 as
                    // Target", giving two inserts. Positions come from the lowercased text but are
                    // applied to the unlowered text, which has the same length.
                    if (rule.RuleType == Enum_RuleType.eRuleMessage && !sql.Contains("Target"))
                    {
                        int i = sql.ToLower().IndexOf("sourceid");
                        if (i > -1)
                        {
                            sql = sql.Insert(i + 8, ",State,Target,SendTime,FromDisp");
                        }
                        i = sql.ToLower().IndexOf("as sourceid");
                        if (i > -1)
                        {
                            sql = sql.Insert(i + 11, ",0 as State,0 as Target,getdate() as SendTime,'system' as FromDisp");
                        }
                        sql = sql + ";" + sql.Replace("0 as Target", "1 as Target");
                    }
                    // Default rules run with no parameter list, since MakeSql has already merged
                    // the values into the text.
                    execDba.ExecSql(ref sql, null, null, true, useTrans);
                    break;
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleAgent.Exec: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    private bool _updateTmpCase(cRuleBase rule, string sql, cESParams ps
        , int useTrans, IDBAccessor execDba)
    {
        // Repeats an update or detail change on the destination's _wi copy. It runs only for rules
        // flagged UpdTmpCase or UpdWfHisData that have no data source of their own, and only when
        // <DtNameDest>_wi exists. Bracketed table names are renamed to their _wi form, and
        // ES_WorkItem is joined on WiId = ExcelServerWIID. With UpdTmpCase alone, only work items
        // with state1 1, or with state1 0 and IsFirst 1, are touched.
        if ((!rule.UpdTmpCase) && (!rule.UpdWfHisData))
        {
            return true;
        }
        if (rule.DsId != 0)
        {
            //只有本地库可能更新工作任务表
            return true;
        }

        // The existence check lets destinations without a _wi table return success with nothing
        // run.
        string subTabName = rule.DtNameDest + "_wi";
        if (!DBHelper.CheckTableExists(execDba, subTabName))
        {
            return true;
        }
        string tExecExpr = "";
        int fromPos;
        try
        {
            ESRtTableRepo tRepo = new ESRtTableRepo();
            tRepo.Connect(execDba);
            var tabs = tRepo.GetAll(rule.RtIdDest, false, true, false, false);
            switch (rule.RuleType)
            {
                case Enum_RuleType.eRuleUpd:
                    tExecExpr = sql;
                    foreach (ESRtTable eT in tabs)
                    {
                        tExecExpr = tExecExpr.Replace("[" + eT.Name + "]", "[" + eT.Name + "_wi]");
                    }
                    // "update [t] set ... from [t]" becomes "update [t_wi] set ... from
                    // ES_WorkItem,[t_wi] where 1=1 and ES_WorkItem.WiId = [t_wi].ExcelServerWIID";
                    // the +5 skips "from" and one space. Updates use the last "from" and deletes
                    // the first.
                    fromPos = tExecExpr.LastIndexOf("from");

                    tExecExpr = tExecExpr.Insert(fromPos + 5, "ES_WorkItem,");
                    if (tExecExpr.ToLower().IndexOf("where") == -1)
                    {
                        tExecExpr = tExecExpr + " where 1=1";
                    }
                    tExecExpr = tExecExpr + " and ES_WorkItem.WiId = " + SqlHelper.AddSquareBrackets(subTabName)
                        + ".ExcelServerWIID";
                    if (rule.UpdTmpCase && !rule.UpdWfHisData)
                    {
                        tExecExpr = tExecExpr + " and (ES_WorkItem.state1 = 1";
                        tExecExpr = tExecExpr + " or ES_WorkItem.state1 = 0 and ES_WorkItem.IsFirst = 1)";
                    }
                    break;
                case Enum_RuleType.eRuleDelDetail:
                    tExecExpr = sql;
                    foreach (ESRtTable eT in tabs)
                    {
                        tExecExpr = tExecExpr.Replace("[" + eT.Name + "]", "[" + eT.Name + "_wi]");
                    }
                    fromPos = tExecExpr.IndexOf("from");

                    tExecExpr = tExecExpr.Insert(fromPos + 5, "ES_WorkItem,");
                    if (tExecExpr.ToLower().IndexOf("where") == -1)
                    {
                        tExecExpr = tExecExpr + " where 1=1";
                    }
                    tExecExpr = tExecExpr + " and ES_WorkItem.WiId = " + SqlHelper.AddSquareBrackets(subTabName)
                        + ".ExcelServerWIID";
                    if (rule.UpdTmpCase && !rule.UpdWfHisData)
                    {
                        tExecExpr = tExecExpr + " and (ES_WorkItem.state1 = 1";
                        tExecExpr = tExecExpr + " or ES_WorkItem.state1 = 0 and ES_WorkItem.IsFirst = 1)";
                    }
                    break;
                // Detail inserts are split at "insert into". The part before it, which builds
                // #t_ru, gets renamed tables, an ExcelServerWIID column and a per-work-item
                // ROW_NUMBER in place of the identity column. The part after it is retargeted to
                // the _wi table, given the WIID column and joined to ES_WorkItem.
                case Enum_RuleType.eRuleInsDetail:
                    string tabSql2 = "";
                    fromPos = sql.IndexOf("insert into");
                    tExecExpr = sql.Substring(0, fromPos);
                    string simpleFstTabName = "";
                    foreach (ESRtTable eT in tabs)
                    {
                        if (string.IsNullOrEmpty(simpleFstTabName)
                            && eT.Style == CESEnum_TabStyle.simple)
                        {
                            simpleFstTabName = eT.Name;
                        }
                        tExecExpr = tExecExpr.Replace("[" + eT.Name + "]", "[" + eT.Name + "_wi]");
                    }

                    // With no simple table among the destination's tables, the first table's name
                    // is used.
                    if (string.IsNullOrEmpty(simpleFstTabName))
                    {//表数组中没有简单表时，取第一个表的表名
                        simpleFstTabName = tabs.Item(0).Name;
                    }
                    fromPos = tExecExpr.IndexOf("into #t_ru", StringComparison.OrdinalIgnoreCase);
                    if (!string.IsNullOrEmpty(simpleFstTabName))
                    {
                        tExecExpr = tExecExpr.Insert(fromPos - 1, ",[" + simpleFstTabName + "_wi].ExcelServerWIID as ExcelServerWIID");
                    }
                    else
                    {
                        tExecExpr = tExecExpr.Insert(fromPos - 1, ",N'' as ExcelServerWIID");
                    }

                    // Row numbers restart for each work item, ordered by the _wi table's
                    // ExcelServerRN, instead of one identity sequence over all rows.
                    tExecExpr = tExecExpr.Replace("identity(int,1,1) as ExcelServerRN"
                        , "ROW_NUMBER() over (partition by [" + simpleFstTabName + "_wi].ExcelServerWIID"
                        + " order by [" + simpleFstTabName + "_wi].ExcelServerRN"
                        + ") as ExcelServerRN");

                    fromPos = sql.IndexOf("insert into");
                    tabSql2 = sql.Substring(fromPos);
                    tabSql2 = tabSql2.Replace(rule.DtNameDest, subTabName);
                    // ",ExcelServerWIID" is inserted before the first ")", which closes the
                    // insert's column list.
                    fromPos = tabSql2.IndexOf(")");
                    tabSql2 = tabSql2.Insert(fromPos, ",ExcelServerWIID");
                    fromPos = tabSql2.IndexOf("from #t_ru", StringComparison.OrdinalIgnoreCase);
                    tabSql2 = tabSql2.Insert(fromPos - 1, ",_a.ExcelServerWIID");
                    fromPos = tabSql2.IndexOf("from #t_ru", StringComparison.OrdinalIgnoreCase);
                    tabSql2 = tabSql2.Insert(fromPos + 5, "ES_WorkItem,");
                    string tExecExpr2 = " where ES_WorkItem.WiId = _a.ExcelServerWIID";
                    if (rule.UpdTmpCase && !rule.UpdWfHisData)
                    {
                        tExecExpr2 = tExecExpr2 + " and (ES_WorkItem.state1 = 1";
                        tExecExpr2 = tExecExpr2 + " or ES_WorkItem.state1 = 0 and ES_WorkItem.IsFirst = 1)";
                    }
                    fromPos = tabSql2.IndexOf("drop table");
                    tabSql2 = tabSql2.Insert(fromPos - 2, tExecExpr2);
                    tExecExpr = tExecExpr + tabSql2;
                    break;
                default:
                    return true;
            }
            // The rewritten text runs with the same ps and useTrans as the rule's statement.
            execDba.ExecSql(ref tExecExpr, ps, null, false, useTrans);
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleAgent.UpdTmpCase: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Runs the rule's SelectSql on a fresh accessor. Text with exactly one ";" is two statements:
    /// the first is executed and the second queried. Any other count queries the whole text.
    /// retRecord receives the result.
    /// </summary>
    private void _execSelectSql_(cRuleBase rule, ref IESRecordset retRecord, bool bak = false)
    {
        IDBAccessor tDba = DBHelper.CreateDba(m_oConnState);
        oBaseSql oBSql = new oBaseSql();
        cESParams eParams = new cESParams();
        _pszParseSpec_(rule.RuleSpec, ref oBSql, ref eParams, false, bak, true, tDba);

        string sql = oBSql.SelectSql;
        if (string.IsNullOrEmpty(sql))
        {
            return;
        }
        string[] sqlAry = sql.Split(new char[] { ';' });
        string preSql = "";
        if (sqlAry.Length == 2)
        {
            preSql = SqlHelper.MakeSql(sqlAry[0], eParams, m_oConnState.dbmsType, "");
            tDba.ExecSql(ref preSql, eParams, null, false, null);
            sql = sqlAry[1];
        }
        sql = SqlHelper.MakeSql(sql, eParams, m_oConnState.dbmsType, "");
        retRecord = tDba.CommitQuery(sql, eParams);
    }

    /// <summary>
    /// Same split rule for ResaveSql; the first column of every result row is appended to
    /// resultSpec with f_appItemToList.
    /// </summary>
    private void _execResaveSql_(cRuleBase rule, ref string resultSpec, bool bak = false)
    {
        IDBAccessor tDba = DBHelper.CreateDba(m_oConnState);
        oBaseSql oSql = new oBaseSql();
        cESParams eParams = new cESParams();
        _pszParseSpec_(rule.RuleSpec, ref oSql, ref eParams, false, bak, true, tDba);
        string tSql = oSql.ResaveSql;
        if (string.IsNullOrEmpty(tSql))
        {
            return;
        }
        string[] sqlAry = tSql.Split(new char[] { ';' });
        string preSql = "";
        IESRecordset rs;
        if (sqlAry.Length == 2)
        {
            preSql = SqlHelper.MakeSql(sqlAry[0], eParams, m_oConnState.dbmsType, "");
            tDba.ExecSql(ref preSql, eParams, null, false, null);
            tSql = sqlAry[1];
        }
        tSql = SqlHelper.MakeSql(tSql, eParams, m_oConnState.dbmsType, "");
        rs = tDba.CommitQuery(tSql);
        using (rs)
        {
            while (!rs.eof)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsText(0, ""), ref resultSpec);
                rs.MoveNext();
            }
        }
    }

    /// <summary>
    /// Counts destination rows whose sysChanged system field is 1. If there are any, it loads the
    /// destination table with the repository's cor call and hands its fields to the field
    /// repository's clk call with the ByUpdRule trigger. It then commits on dba, rolling back and
    /// throwing when the commit fails.
    /// </summary>
    private void _reEncryptChangedData_(cRuleBase rule)
    {
        string sql = string.Format("select count(1) from {0} where {1}=1",
            SqlHelper.AddSquareBrackets(rule.DtNameDest), SqlHelper.SysFldName(CESEnum_SysFld.sysChanged));
        IESRecordset rs = dba.CommitQuery(sql);
        int count;
        ESRtTableRepo tRepo;
        ESRtTable rt;
        ESRtFieldRepo fRepo;
        using (rs)
        {
            count = rs.get_fieldsInt(0);
            if (count > 0)
            {
                tRepo = new ESRtTableRepo();
                tRepo.Connect(dba);
                rt = tRepo.cor(rule.RtIdDest, rule.DtNameDest);
                if (rt == null)
                {
                    ThrowError(tRepo.ErrInfo);
                }
                fRepo = new ESRtFieldRepo();
                fRepo.Connect(dba);
                fRepo.clk(rule.DtNameDest, rt.Fields, Enum_DataEncrypt_TriggerType.ByUpdRule, false, false, "", false, "");
                if (!dba.CommitTrans())
                {
                    dba.RollbackTrans();
                    ThrowError(dba.errDescription);
                }
            }
        }
    }

    /// <summary>
    /// Same split-and-run rule as _execSelectSql_, on a given accessor with given parameters.
    /// </summary>
    private IESRecordset _execSplitQuery_(IDBAccessor execDba, string sql, ref cESParams ps)
    {
        string[] sqlAry = sql.Split(new char[] { ';' });
        string preSql = "";
        IESRecordset rs;
        if (sqlAry.Length == 2)
        {
            preSql = SqlHelper.MakeSql(sqlAry[0], ps, m_oConnState.dbmsType, "");
            execDba.ExecSql(ref preSql, ps, null, false, null);
            sql = sqlAry[1];
        }
        sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
        rs = execDba.CommitQuery(sql, ps);
        return rs;
    }

    /// <summary>
    /// Runs the spec's rollbacksql for record rcId; an empty attribute does nothing. A statement
    /// without the Rc1 system variable is refused with an error before anything runs.
    /// </summary>
    internal void ExecRollbackSql(IDBAccessor execDba, string specXml, string rcId, bool bak = true)
    {
        XmlElement elem = _xGetRuleElement(specXml, !bak);
        string sql = Pubfunc.getNodeAttr(elem, "rollbacksql", "");
        if (string.IsNullOrEmpty(sql))
        {
            return;
        }
        if (sql.IndexOf(RulePubFunc.cst_SysVar_Rc1) < 0)
        {
            ThrowError("No 'ExcelServerRc1' appeared in the rollback sql: " + sql);
        }
        cESParams ps = new cESParams();
        DBHelper.SetCol(ref ps, RulePubFunc.cst_SysVar_Rc1, rcId);
        sql = SqlHelper.MakeSql(sql, ps, m_oConnState.dbmsType, "");
        execDba.ExecSql(ref sql, ps, null, true, null);
    }

    /// <summary>
    /// Fills a text template: &lt;{...}&gt; tokens take system variable values and
    /// &lt;T&lt;n&gt;.F&lt;m&gt;&gt; tokens take field values of the current record. For example,
    /// "No &lt;T5.F2&gt; by &lt;{U}&gt;" lists {U} as a system variable and field 2 of table 5.
    /// Tokens of any other shape stay as written. Any exception is rethrown through ThrowError with
    /// errTag.
    /// </summary>
    internal string GetIndexSpec_(string spec, string errTag)
    {
        try
        {
            if (string.IsNullOrEmpty(spec))
            {
                return "";
            }
            List<string> sysVars = new List<string>();
            Dictionary<int, string> rtfIdsOfRtt = new Dictionary<int, string>();
            string tPart = "";
            string fPart = "";
            int rttId = 0;
            int rtfId = 0;
            int dotPos = 0;
            string rest = spec;
            int ltPos = 0;
            int gtPos = 0;
            string token = "";
            // Each pass takes the text between the next "<" and ">" and cuts rest after the ">"; a
            // "<" without a later ">" ends the scan.
            ltPos = rest.IndexOf('<');
            while (ltPos >= 0)
            {
                gtPos = rest.IndexOf('>', ltPos + 1);
                if (gtPos < 0)
                {
                    break;
                }
                token = rest.Substring(ltPos + 1, gtPos - ltPos - 1);
                if (token.StartsWith("{"))
                {
                    sysVars.Add(token);
                }
                else
                {
                    dotPos = token.IndexOf('.');
                    // Only the exact T<digits>.F<digits> shape counts, and field ids are grouped
                    // per table, for example as "2,4".
                    if (dotPos > -1 && Regex.IsMatch(token, "^T\\d+.F\\d+$"))
                    {
                        tPart = token.Substring(0, dotPos);
                        rttId = int.Parse(tPart.Substring(1));
                        fPart = token.Substring(dotPos + 1);
                        rtfId = int.Parse(fPart.Substring(1));
                        if (!rtfIdsOfRtt.ContainsKey(rttId))
                        {
                            rtfIdsOfRtt.Add(rttId, rtfId.ToString());
                        }
                        else
                        {
                            rtfIdsOfRtt[rttId] = rtfIdsOfRtt[rttId] + "," + rtfId.ToString();
                        }
                    }
                }
                rest = rest.Substring(gtPos + 1);
                ltPos = rest.IndexOf('<');
            }

            string result = spec;
            string val = "";
            foreach (string sysVar in sysVars)
            {
                val = "";
                // Values in m_oUserInfoForUty win. Otherwise user info is reloaded when the
                // variable is missing or is the current date or date-time, so those two are always
                // fresh. An empty value leaves the token in place.
                if (m_oUserInfoForUty.ContainsKey(sysVar))
                {
                    val = m_oUserInfoForUty[sysVar].ToString();
                }
                else
                {
                    if (!m_oUserInfo.ContainsKey(sysVar)
                        || sysVar == RulePubFunc.cst_SysVar_currentDate
                        || sysVar == RulePubFunc.cst_SysVar_currentDateTime)
                    {
                        _getUserInfo_(m_tUserProps.m_iUserId, true, m_oConnState.loginInfo.sesId);
                    }
                    if (m_oUserInfo.ContainsKey(sysVar))
                    {
                        val = m_oUserInfo[sysVar].ToString();
                    }
                }
                if (!string.IsNullOrEmpty(val))
                {
                    result = result.Replace("<" + sysVar + ">", val);
                }
            }
            if (rtfIdsOfRtt.Count == 0)
            {
                return result;
            }

            string sql = "";
            string fields = "";
            IESRecordset rs = null;
            cESParams ps = new cESParams();
            Dictionary<string, object> values = new Dictionary<string, object>();
            // Field values come from the local cache when both kk and a local key are known,
            // otherwise from the server tables of rcId.
            bool useLocal = !string.IsNullOrEmpty(m_tUserProps.m_sKk) && !string.IsNullOrEmpty(m_sLocalDbKey);
            if (useLocal)
            {
                _getLocalAssit();
                ESRtTableRepo repo = new ESRtTableRepo();
                foreach (int id in rtfIdsOfRtt.Keys)
                {
                    repo.cpo(m_tUserProps.m_oRtts.ItemById(id), rtfIdsOfRtt[id], m_tUserProps.m_sKk, ref values, true, m_oAssistDba);
                }
            }
            else
            {
                string[] rtfIds = null;
                ESRtTables rtts = m_tUserProps.m_oRtts;
                ESRtTable rtt = null;
                ESRtField rtf = null;
                foreach (int id in rtfIdsOfRtt.Keys)
                {
                    rtt = rtts.ItemById(id);
                    rtfIds = rtfIdsOfRtt[id].Split(new char[] { ',' });
                    fields = "";
                    for (int j = 0; j < rtfIds.Length; j++)
                    {
                        rtf = rtt.Fields.ItemById(int.Parse(rtfIds[j]));
                        Pubfunc.f_appItemToList(string.Format("{0}.{1} as F{2}", rtt.RefName, rtf.RealName, rtf.Id), ref fields);
                    }
                    // One query per table selects the fields as F<id> for the record whose
                    // ExcelServerRcId equals rcId, with quotes doubled. A table with no such
                    // record returns the template with only system variables filled.
                    sql = string.Format("select {0} from {1} where {1}.ExcelServerRcId='{2}'", fields, rtt.RefName, m_tUserProps.m_sRcId.Replace("'", "''"));
                    rs = m_oDba.ExecQuery(sql, ps);
                    if (rs.eof)
                    {
                        return result;
                    }
                    for (int k = 0; k < rs.fieldCount; k++)
                    {
                        // Keys such as "T5.F2" match the template tokens built from the same ids.
                        values.Add(string.Format("T{0}.{1}", id, rs.get_fieldName(k)), rs.get_fields(k).ToString());
                    }
                }
            }

            if (values.Count > 0)
            {
                object v = "";
                foreach (string key in values.Keys)
                {
                    v = values[key];
                    result = result.Replace("<" + key + ">", v == null ? "" : v.ToString());
                }
            }
            return result;
        }
        catch (Exception)
        {
            ThrowError("Error in cESM.GetIndexSpec_: " + errTag);
            return "";
        }
    }

    /// <summary>Runs a CAX writer rule over the document's database file dsName (see ExecuteCaxWriter), as its repository calls it.</summary>
    internal string Execute(cRuleCadWriter rule, string dsName = "", object caller = null) => ExecuteCaxWriter(rule, dsName, caller);
    /// <summary>
    /// Writes a CAX writer rule's result into a new local database file
    /// &lt;workDir&gt;\&lt;TargetDt&gt;.db. The query runs with dsName, and the table definition
    /// comes from the CAX data dictionary. Any existing file is deleted, then the table is created
    /// and every row inserted in one transaction. Returns the file path, or "" when there are no
    /// rows, no table definition or an error (recorded with SetErr). The recordset is disposed and
    /// the local connection closed in every case.
    /// </summary>
    internal string ExecuteCaxWriter(cRuleCadWriter rule, string dsName = "", object caller = null)
    {
        IDBAccessor localDba = null;
        IESRecordset rs = null;
        try
        {
            int rowCount = 0;
            rs = _getRecordset_(rule.RuleSpec, ref rowCount, 0, 1, "", "", dsName);
            if (rs == null)
            {
                return "";
            }
            if (rs.eof)
            {
                return "";
            }
            string tabDef = _getCaxTabDef_(rule.CaxDocType, rule.TargetDt);
            if (string.IsNullOrEmpty(tabDef))
            {
                return "";
            }
            // The path is fixed per target table, so each run replaces the file of the previous
            // one.
            string dbFile = m_oConnState.loginInfo.workDir + "\\" + rule.TargetDt + ".db";
            if (File.Exists(dbFile))
            {
                File.Delete(dbFile);
            }
            cESParams ps = new cESParams();
            localDba = DBHelper.CreateDba2Local(dbFile, dbFile);
            localDba.BeginTrans();
            string tabName = CaxFunc.getLocCaxTabName(rule.TargetDt, rule.CaxDocType);
            string sql = string.Format("create table {0}({1})", tabName, tabDef);
            localDba.ExecSql(ref sql, ps, null, false, null);
            string fldName = "";
            object fldValue = null;
            while (!rs.eof)
            {
                ps.Clear();
                for (int i = 0; i < rs.fieldCount; i++)
                {
                    fldName = rs.get_fieldName(i);
                    fldValue = rs.get_fields(i);
                    // Each row reuses ps after Clear, binding every column with the recordset's
                    // type and the null flag for null values.
                    DBHelper.SetColObject(ref ps, fldName, fldValue, rs.get_fieldType(i), fldValue == null);
                }
                localDba.InsertTable(tabName, ps, null, null, 0);
                rs.MoveNext();
            }
            localDba.CommitTrans();
            return dbFile;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleAgent.ExecuteCaxWriter: " + ex.Message, CESEnum_ErrType.Customed);
            return "";
        }
        finally
        {
            if (rs != null)
            {
                rs.Dispose();
            }
            if (localDba != null)
            {
                localDba.CloseConn();
            }
        }
    }

    /// <summary>
    /// Builds the column list of CAX table tabName from the data dictionary of docType: one "name
    /// type" entry per &lt;fld&gt;, joined with f_appItemToList. String length is 256 unless dt is
    /// 5 or 7, where the strLen attribute (default 256) is used. A missing &lt;tabs&gt; or table
    /// returns "", which ExecuteCaxWriter treats as nothing to write.
    /// </summary>
    private string _getCaxTabDef_(CESEnum_CaxDocType docType, string tabName)
    {
        string dd = CaxFunc.GetCaxDD((int)docType);
        m_xmlDoc.LoadXml(dd);
        XmlElement root = m_xmlDoc.DocumentElement;
        XmlElement tabsElem = (XmlElement)root.SelectSingleNode("/dd/tabs");
        if (tabsElem == null)
        {
            return "";
        }
        XmlElement tabElem = (XmlElement)tabsElem.SelectSingleNode(string.Format(".//tab[@name='{0}']", tabName));
        if (tabElem == null)
        {
            return "";
        }
        XmlNodeList flds = tabElem.SelectNodes("flds/fld");
        string tabDef = "";
        int strLen = 0;
        int dataType = 0;
        string colDef = "";
        foreach (XmlElement fld in flds)
        {
            strLen = 256;
            dataType = Pubfunc.getNodeAttr(fld, "dt", 0);
            if (dataType == 5 || dataType == 7)
            {
                strLen = Pubfunc.getNodeAttr(fld, "strLen", 256);
            }
            colDef = Pubfunc.getNodeAttr(fld, "name", "") + " " + CaxFunc.GetSqlDataType_(dataType, strLen);
            Pubfunc.f_appItemToList(colDef, ref tabDef);
        }
        // CAXS_Flag is always the last column.
        tabDef += ",CAXS_Flag numeric";
        return tabDef;
    }

    /// <summary>
    /// Ascending AppOrder, used by the sort in AppendRules.
    /// </summary>
    private static int CompareRuleObj(cRuleBase v1, cRuleBase v2)
    {
        return v1.AppOrder - v2.AppOrder;
    }
    #endregion 规则执行

    #region 内部类
    /// <summary>
    /// Per-agent context shared by all steps; string fields start empty and m_iUserId starts at 0.
    /// </summary>
    private class UserProps
    {
        public int m_iUserId;
        /// <summary>
        /// When true, Pop does not recycle rules and AppendRuleObj appends at the end, so a rule
        /// may be queued and run again.
        /// </summary>
        public bool m_bRuleCycle;
        public string m_sCurRtId = "";
        public string m_sRcId = "";
        /// <summary>
        /// Used as the kk filter of local reads and writes; when empty, spec parsing sets useDb to
        /// false.
        /// </summary>
        public string m_sKk = "";
        public string m_sTaskName = "";
        public ESRtTables m_oRtts = new ESRtTables();
        public cRules m_oRules = new cRules();
        public string m_sProcParams = "";
    }

    /// <summary>
    /// One field-symbol parameter as read by _applySpecParam_: its value, the type of its local
    /// column, and the field id. _pszGetParams binds it by the F column name.
    /// </summary>
    private class ParamWithId
    {
        public bool m_bIsNull;
        public object m_oParamVal;
        public int m_iRtfId;
        public ESDataTypes m_edt = ESDataTypes.dci_int;
    }

    /// <summary>
    /// SQL variants and options of one spec, filled from its attributes by ParseSpec. Absent
    /// attributes give "" or 0, and hasMatchOp must equal 1 to set MarkMatchOnly.
    /// </summary>
    private class oBaseSql
    {
        public DBMSTypes DbmsType;
        public bool MarkMatchOnly;
        public string DsName = "";
        public string m_sSql = "";
        public string BackupSql = "";
        public string SelectSql = "";
        public string ResaveSql = "";
        public string DetailPicSql = "";
        public string DetailLinkSql = "";
        public string TempTabName = "";
        public string MatchRtfIds = "";

        /// <summary>
        /// Parses with its own XmlDocument, so the agent's m_xmlDoc is untouched. The usedb choice
        /// is the same as in _xGetRuleElement, but useDb defaults to false.
        /// </summary>
        public void ParseSpec(string specXml, bool useDb = false)
        {
            XmlElement elem = GetRuleElement(specXml, useDb);
            ParseSpec(elem);
        }

        public void ParseSpec(XmlElement elem)
        {
            m_sSql = Pubfunc.getNodeAttr(elem, "sql", "");
            BackupSql = Pubfunc.getNodeAttr(elem, "baksql", "");
            SelectSql = Pubfunc.getNodeAttr(elem, "sqlForSelect", "");
            ResaveSql = Pubfunc.getNodeAttr(elem, "sqlResave", "");
            DetailPicSql = Pubfunc.getNodeAttr(elem, "sqlForPic", "");
            DetailLinkSql = Pubfunc.getNodeAttr(elem, "sqlForLink", "");
            BackupSql = Pubfunc.getNodeAttr(elem, "baksql", "");
            DbmsType = (DBMSTypes)Pubfunc.getNodeAttr(elem, "DBType", 0);
            DsName = Pubfunc.getNodeAttr(elem, "dsName", "");
            MarkMatchOnly = Pubfunc.getNodeAttr(elem, "hasMatchOp", 0) == 1;
            TempTabName = Pubfunc.getNodeAttr(elem, "tempTabName", "");
            MatchRtfIds = Pubfunc.getNodeAttr(elem, "matchRtfIds", "");
        }

        /// <summary>
        /// Same selection rules and error as _xGetRuleElement, on a private document.
        /// </summary>
        private XmlElement GetRuleElement(string specXml, bool useDb = true)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(specXml);
                XmlElement elem = doc.DocumentElement;
                if (elem.Name.ToLower() == "specs")
                {
                    int iUseDb = useDb ? 0 : 1;
                    XmlNode specNode = elem.SelectSingleNode(string.Format("spec[@usedb={0}]", iUseDb));
                    return (XmlElement)specNode;
                }
                return elem;
            }
            catch (Exception ex)
            {
                throw new ESUserInputException((int)Error.spec_error, new string[] { ex.Message });
            }
        }
    }

    /// <summary>
    /// Rule list used through Item(index), Insert, Add and Remove by RuleId, and ContainsKey.
    /// </summary>
    private class RuleList : BOList<cRuleBase>
    {
    }

    /// <summary>
    /// Codes for errors raised by the spec parsers; spec_error is the one _xGetRuleElement and
    /// oBaseSql use.
    /// </summary>
    private enum Error : int
    {
        spec_error = 37201,
        Undefined = -1,
    }
    #endregion 内部类
}
