/*
 * Builds the paged list queries behind a mobile form list and proposes the next function number.
 * GetRepcases wraps the search text in % and calls GetRepcasesPage, then turns the total row count
 * into a page count. GetRepcasesPage asks GetColsSqlAndTablesSqlAndWhereSql to collect columns,
 * tab tables and search conditions, with one AppendFldWhereSql or AppendSysVarWhereSql call per
 * configured item. It then builds either a query over live records joined to a per-user subquery
 * or a union of two work-item queries, and hands it to a SqlHelper paging call. The filterWhereSql
 * field is shared state that the collector resets and the per-field calls fill, so it is only
 * valid within one collection pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObraVan;

public class ESMbCore20 : ObraVan.BOSet
{
    private string reportStatisticsTable;
    private MbFuncInfoRepository mbFuncInfoRepository;
    private MbInventoryListRepository mbInventoryListRepository;
    /// <summary>
    /// Holds the AND-joined conditions built from filterList across the AppendFldWhereSql calls of
    /// one pass; GetColsSqlAndTablesSqlAndWhereSql clears it first and then merges it into
    /// whereSql_Local.
    /// </summary>
    private string filterWhereSql = "";

    public ESMbCore20()
    {
    }

    public ESMbCore20(CESTypeConnState connState, string reportStatisticsTable)
        : this()
    {
        // The connection is opened before the repositories are built, and both repositories get
        // the same connState as this object.
        this.Connect(connState,"","");
        this.reportStatisticsTable = reportStatisticsTable;
        this.mbFuncInfoRepository = new MbFuncInfoRepository(connState);
        this.mbInventoryListRepository = new MbInventoryListRepository(connState);
    }

    #region 对上移动端功能 获取表单资料

    /// <summary>
    /// 返回建议的功能编号
    /// </summary>
    public string RecommandNo()
    {
        // Default returned when the query yields no row, when the stored maximum is empty, when it
        // does not end in a digit, or when an exception is caught before the result is rebuilt.
        string result = "FN001";

        try
        {
            m_err.Reset();

            cESParams theESParams = new cESParams();

            // The maximum is compared as text, so the next number follows the greatest code in
            // string order.
            string strSql = "select max(FuncNo) from ES_MbFunc";

            IESRecordset rs = m_oDba.ExecQuery(strSql, theESParams, null);
            if (rs.eof)
            {
                return result;
            }

            // Only the first column of the first row is read, because max() returns one row.
            string s = rs.get_fieldsText(0, "");
            if (string.IsNullOrEmpty(s))
            {
                return result;
            }

            //从最后累加数字字串
            int i;
            // Scans backwards while each character parses as a digit; i stops on the last
            // non-digit, or at -1 when every character is a digit. For "FN009", i stops at 1 on
            // 'N'.
            int len = s.Length;
            int iNum = 0;
            for (i = len - 1; i >= 0; i--)
            {
                if (!int.TryParse(s.Substring(i, 1), out iNum))
                {
                    break;
                }
            }
            // When the last character is not a digit, i stays at len - 1, so there is no numeric
            // tail to increment and the default is returned.
            if (i >= len - 1)
            {
                return result;
            }

            string snum = s.Substring(i + 1);
            int.TryParse(snum, out iNum);
            iNum++;

            // Keeps the old width so leading zeros survive, but lets the number grow when it
            // overflows that width: "FN009" gives 10 padded to "010", so "FN010"; "FN999" gives
            // 1000 with width max(3,4) = 4, so "FN1000".
            int iLen = Math.Max(snum.Length, iNum.ToString().Length);

            snum = iNum.ToString();
            snum = snum.PadLeft(iLen, '0');

            result = "";
            // When the whole code was digits, i is -1 and there is no prefix, so "123" becomes
            // "124".
            if (i >= 0)
            {
                result = s.Substring(0, i + 1);
            }
            result += snum;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            // COM errors keep their own error details; every other exception is stored under the
            // custom code 20903 with its message.
            m_err.SetError(ex, -1, CESEnum_ErrType.Undefined);
        }
        catch (Exception ex)
        {
            m_err.SetError(20903, ex.Message, "", CESEnum_ErrType.Customed);
        }
        return result;
    }

    /// <summary>
    /// 获取资料
    /// </summary>
    /// <param name="oFormList">功能表单配置</param>
    /// <param name="st">CESTypeConnState</param>
    /// <param name="filter">搜索条件</param>
    /// <param name="rsSysFldNum">0为精简报表，6为全字段</param>
    /// <param name="totalPage">返回有多少页面</param>
    /// <param name="rowCount">返回总记录数</param>
    /// <param name="kMbPageSize">每页多少条记录</param>
    /// <returns></returns>
    public IESRecordset GetRepcases(MbInventoryList oFormList, CESTypeConnState st, string rtId, ESRtTables rttabs, ref int page,
        string filter, bool showTodoWi, ref int rsSysFldNum, ref int totalPage, ref int rowCount, int kMbPageSize = 20,
        List<FilterModel> filterList = null)
    {
        // Pages are counted from 1, so zero or negative requests are moved to the first page
        // before querying.
        if (page < 1)
        {
            page = 1;
        }

        //求记录总数
        int iCount = 0;
        //获取总页数
        string _filter = filter;
        // The search text is sent as a contains-pattern, e.g. "abc" becomes "%abc%"; later steps
        // strip or split on these % marks.
        if (!string.IsNullOrEmpty(_filter))
        {
            _filter = "%" + _filter + "%";
        }

        // opbyUserId is passed as 0, so GetRepcasesPage uses the logged-in user's id for the
        // per-user conditions.
        IESRecordset result = GetRepcasesPage(oFormList, st, rtId, rttabs, page, kMbPageSize, _filter, showTodoWi, ref iCount, ref rsSysFldNum, 0, filterList);

        // Any error recorded while building or running the query makes the whole call return null
        // and leaves the ref outputs unchanged.
        if (this.ErrInfo.ErrNumber != 0)
        {
            return null;
        }

        // Rounds up: 45 rows with 20 per page gives 2 + 1 = 3 pages. With 0 rows iPageCount is 0,
        // so the clamp below sets page to 0 and totalPage to 0.
        int iPageCount = iCount / kMbPageSize + (iCount % kMbPageSize > 0 ? 1 : 0);
        int i = page;
        if (i < 1)
        {
            i = 1;
        }
        // The page passed to the paging helper may be past the end; here it is pulled back to the
        // last page for the caller.
        if (i > iPageCount)
        {
            i = iPageCount;
        }
        page = i;
        totalPage = iPageCount;
        rowCount = iCount;
        return result;
    }

    /// <summary>
    /// 根据页码，收集资料
    /// </summary>
    /// <param name="oFormList">表单页面配置</param>
    /// <param name="st">数据库连接</param>
    /// <param name="rtId">资料类型</param>
    /// <param name="rttabs">表单页签明细</param>
    /// <param name="page">要返回的页码</param>
    /// <param name="kMbPageSize">一页多少条</param>
    /// <param name="filter">搜索条件</param>
    /// <param name="RcCount">记录总数</param>
    /// <param name="RsSysFldNum">0表示精简的报表，6表示带系统字段</param>
    /// <returns></returns>
    private IESRecordset GetRepcasesPage(MbInventoryList oFormList, CESTypeConnState st, string rtId, ESRtTables rttabs,
        int page,
        int kMbPageSize,
        string filter, bool showTodoWi, ref int RcCount, ref int RsSysFldNum,
        int opbyUserId = 0, List<FilterModel> filterList = null)
    {
        try
        {
            m_err.Reset();

            //0表示精简的报表，6表示带系统字段
            RsSysFldNum = 6;

            // A non-zero opbyUserId replaces the login user in the _del and _undo flags and in
            // both work-item queries.
            int loginUserId = opbyUserId;
            if (loginUserId == 0)
            {
                loginUserId = m_oConnState.loginInfo.userId;
            }

            string rtName = rtId;

            // With no tabs there is nothing to select from, so null is returned without recording
            // an error.
            ESRtTables rttabs_Local = rttabs;
            if (rttabs_Local.Count == 0)
            {
                return null;
            }

            ESRtTable rttab_Local = null;
            string colsSql = "";
            string tablesSql = "";
            string tablesSqlBeforeScan = "";
            string tablesSqlWi = "";
            string wiWhereSql = "";
            string tblsNameList = "";
            string whereSql_Local = "";
            string fldIdList = "";
            // Fills colsSql, the OR-joined search text in whereSql_Local, the comma list of tab
            // aliases in tblsNameList, the tab tables for live records and for work items, and the
            // field id list.
            bool b1 = GetColsSqlAndTablesSqlAndWhereSql(oFormList, rtId, filter, showTodoWi, rttabs_Local, ref colsSql,
                ref whereSql_Local, ref tblsNameList, ref tablesSqlBeforeScan, ref tablesSqlWi,
                ref fldIdList, ref rttab_Local, filterList);
            if (b1 == false)
            {
                return null;
            }

            tablesSql = "ES_RepCase rep";
            string whereSql = "";
            // Live records need rep.state = 1; the to-do view instead joins ES_WorkItem and keeps
            // only items in the waiting state.
            if (!showTodoWi)
            {
                whereSql = " rep.state = 1";
            }
            else
            {
                tablesSql += ", ES_WorkItem wi";
                whereSql = " wi.rcId = rep.rcId";
                whereSql += " AND wi.state = " + (int)CESEnum_wiState.wiState_Wait;
                whereSql += " AND wi.wiType <= 2"; //值为2表示会签的工作项流程也允许。
            }

            // Each tab alias used by a column is tied to the main record through its system record
            // id column, and in the to-do view also through its system work-item id column, which
            // goes into wiWhereSql.
            if (!string.IsNullOrEmpty(tblsNameList))
            {
                string[] tbs = tblsNameList.Split(',');
                foreach (string tb in tbs)
                {
                    Pubfunc.f_appItemToList(tb + "." + DBPub.GetSysFldName(CESEnum_SysFld.sysRcId) + "=rep.rcId",
                        ref whereSql, " AND ");

                    if (showTodoWi)
                    {
                        Pubfunc.f_appItemToList(tb + "." + DBPub.GetSysFldName(CESEnum_SysFld.sysWiId) + "=wi.wiId",
                            ref wiWhereSql, " AND ");
                    }
                }
            }
            else
            {
                //只有一个Tab
                rttab_Local = rttabs_Local.Item(0);
            }

            // Single quotes in the type id are doubled so the value stays inside the SQL string
            // literal.
            if (!string.IsNullOrEmpty(rtName))
            {
                Pubfunc.f_appItemToList("rep.rtId='" + rtName.Replace("'", "''") + "'", ref whereSql, " AND ");
            }

            // The collected search text is already wrapped in parentheses, so its OR terms stay
            // grouped under this AND.
            if (!string.IsNullOrEmpty(whereSql_Local))
            {
                whereSql = whereSql + " AND " + whereSql_Local.Replace("_replaceWi", "");
            }

            // Every query, in both views, excludes rows whose HidState is not 0.
            Pubfunc.f_appItemToList("rep.HidState=0", ref whereSql, " AND ");

            string sSql = "";
            string orderbySql = "";
            StringBuilder sysColsSql = new StringBuilder();
            bool simple = false;
            string largeColsSql = "";
            string hostTableSqlBeforeSacn = "";
            string largeWhereSql = "";
            string tablesSqlForQry = "";
            string sWhereSql = "";

            // Live-record path: builds a subquery named #t that lists the record ids this user may
            // see, joins it, and derives the per-row action flags from it.
            if (!showTodoWi)
            {
                ESRtTable firstTab = rttabs_Local.Item(0);
                string WEBvar3Sql = "";

                // For logWxMp logins that have an openId, the subquery is built inline: all live
                // records of this type whose OpenId equals the login's openId, each with constant
                // flag columns.
                if (m_oConnState.loginInfo.loginType == CESEnum_LoginType.logWxMp
                    && m_oConnState.loginInfo.openId != null)
                {
                    //var3特值，是资料Id
                    WEBvar3Sql =
                        "select RcId, 1 as u, 1 as d, 1 as e, 1 as p, 0 as lock, 0 as unlock, 1 as wfProc from ES_RepCase where RtId = N'"
                        + (rtName ?? "").Replace("'", "''") +
                        "' and State = 1 AND OpenId = '" +
                        m_oConnState.loginInfo.openId.Replace("'", "''") + "'";
                }
                else
                {
                    // Otherwise cGetData builds the subquery from the tabs and the user, and fills
                    // sWhereSql with a condition that the simple-tab branch below may reuse.
                    simple = firstTab.Style == CESEnum_TabStyle.simple;//如果是单页签

                    cGetData oGetData = new cGetData();
                    oGetData.Connect(st, "", "");
                    tablesSqlForQry = oGetData.GetWhereForAllrcIdByUser_(rttabs_Local, firstTab.Name,
                        st.loginInfo.userId, ref sWhereSql, simple);

                    WEBvar3Sql = tablesSqlForQry;
                }

                // An empty subquery means no visible rows can be listed, so null is returned
                // without recording an error.
                if (string.IsNullOrEmpty(WEBvar3Sql))
                {
                    return null;
                }

                //字段处理
                sysColsSql.Append("rep.rcId as _rcId, ");
                sysColsSql.Append("rep.wiId as _wiId ");
                // Record id and work-item id go into the visible columns now; the flag columns are
                // built separately because they reference #t, which is only added to the FROM list
                // further down.
                Pubfunc.f_appItemToList(sysColsSql.ToString(), ref colsSql, ",");

                sysColsSql.Clear();
                sysColsSql.Append(@"case when #t.u=1 and rep.wiId='' and rep.lockState in (0,3,4) then 1 else 0 end as _upd, ");
                // The delete flag is also granted when the record has a work item whose IsFirst is
                // 2 and whose last filler is this user; lock states 0, 3 and 4 are the only ones
                // that allow update, delete or undo.
                sysColsSql.Append(
                    @"case when #t.d=1 and (rep.wiId='' or (rep.wiId<>'' and wi.IsFirst=2 and rep.lstFiller=" +
                    loginUserId +
                    ")) and rep.lockState in (0,3,4) and rep.lockDeleteState in (0,3,4) then 1 else 0 end as _del, ");
                sysColsSql.Append(@"case when rep.wiId<>'' and rep.lstfiller=" + loginUserId +
                           " and rep.lockState in (0,3,4) then 1 else 0 end as _undo, ");
                sysColsSql.Append(@"#t.wfProc as _canWatchWfProc");

                // The left join keeps records with no work item while still providing wi.IsFirst
                // for the delete flag.
                tablesSql = tablesSql + " left join es_workItem wi" + " on rep.wiId=wi.wiId";

                int maxFldCount = 0;
                // cne appends the first tab's columns to colsSql, returns the order-by text and
                // reports a field count through maxFldCount.
                orderbySql = firstTab.cne("dt" + firstTab.Id, ref colsSql, ref maxFldCount);

                // The returned number of system columns starts at 6 and grows by the count cne
                // reports.
                RsSysFldNum = RsSysFldNum + maxFldCount;

                //原来的全文搜索取消
                if (!string.IsNullOrEmpty(orderbySql))
                {
                    orderbySql += ",";

                    // A non-empty order text needs the first tab's dt alias in the query, so the
                    // table and its record-id link are added when not already present.
                    if (!tablesSqlBeforeScan.Contains(firstTab.RefName + " as dt" + firstTab.Id))
                    {
                        Pubfunc.f_appItemToList(firstTab.RefName + " as " + "dt" + firstTab.Id + " ",
                            ref tablesSqlBeforeScan, ",", true);

                        Pubfunc.f_appItemToList("" + "dt" + firstTab.Id + "." + DBPub.GetSysFldName(CESEnum_SysFld.sysRcId) + "=rep.rcId",
                            ref whereSql, " AND ", true);
                    }
                }

                // Newest records come last in the sort keys as a tie-breaker, in descending record
                // id.
                orderbySql += " _rcId desc";

                // Turns each non-simple detail tab from a comma-joined table with a WHERE link
                // into a left join on the record id, so a record with no detail rows is still
                // listed.
                if (tablesSql.StartsWith("ES_RepCase rep"))
                {
                    string str_hostTableSqlBeforeScan5As = "";

                    string[] det_stbs = tablesSqlBeforeScan.Split(',');
                    foreach (string det_tb1 in det_stbs)
                    {
                        // Entries end in "as dt<id>" with a trailing space, which is why each is
                        // trimmed before matching; the captured id selects the tab.
                        System.Text.RegularExpressions.Match ma =
                            System.Text.RegularExpressions.Regex.Match(det_tb1.Trim(), "as dt(\\d+)$");
                        if (ma.Success)
                        {
                            int tid = int.Parse(ma.Result("$1"));
                            ESRtTable det = rttabs_Local.ItemById(tid);
                            if (det != null && det.Style != CESEnum_TabStyle.simple)
                            {
                                string str_onDet =
                                    "dt" + tid
                                    + "." + DBPub.GetSysFldName(CESEnum_SysFld.sysRcId)
                                    + "=rep.rcId";

                                // The untrimmed entry text is used both for the join and for
                                // removing it from the comma list, so the removal matches what was
                                // appended.
                                str_hostTableSqlBeforeScan5As += " left join " + det_tb1 + " on " + str_onDet +
                                                                " ";

                                Pubfunc.f_removeItemFromList(str_onDet, ref whereSql, " AND ");
                                Pubfunc.f_removeItemFromList(det_tb1, ref tablesSqlBeforeScan, ",");
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(str_hostTableSqlBeforeScan5As))
                    {
                        // The left joins are placed right after "ES_RepCase rep" and before the
                        // existing work-item join and any comma tables. For example "ES_RepCase
                        // rep left join es_workItem wi on …" becomes "ES_RepCase rep left join T
                        // as dt5 on dt5.<rcId>=rep.rcId  left join es_workItem wi on …".
                        tablesSql = "ES_RepCase rep"
                                    + str_hostTableSqlBeforeScan5As + tablesSql.Substring("ES_RepCase rep".Length);
                    }
                }

                // Tabs left in the list are simple ones (or ones the regex did not match) and stay
                // comma-joined, linked through the WHERE conditions added earlier.
                if (!string.IsNullOrEmpty(tablesSqlBeforeScan))
                {
                    tablesSql = tablesSql + "," + tablesSqlBeforeScan;
                }

                // Simple first tab: the full column list with the flags and the #t join are kept
                // apart in largeColsSql, hostTableSqlBeforeSacn and largeWhereSql, while colsSql,
                // tablesSql and whereSql narrow the record ids without #t.
                if (simple == true)
                {
                    largeColsSql = colsSql + "," + sysColsSql.ToString();
                    hostTableSqlBeforeSacn = tablesSql + ",(" + tablesSqlForQry + ") as #t";
                    largeWhereSql = whereSql;
                    Pubfunc.f_appItemToList("rep.RcId=#t.RcId", ref largeWhereSql, " and ");

                    // A condition without " or " is reused directly after its ES_RepCase
                    // references are renamed to the rep alias; otherwise the subquery itself is
                    // joined as #t_SubQryRcId.
                    if (!string.IsNullOrEmpty(sWhereSql) && !sWhereSql.Contains(" or "))
                    {
                        sWhereSql = sWhereSql.Replace("=ES_RepCase.", "=rep.");
                        whereSql = whereSql + " and (" + sWhereSql + ")";
                    }
                    else
                    {
                        // The placeholder join text is removed from the subquery so it can run on
                        // its own.
                        string subQry = tablesSqlForQry;
                        subQry = subQry.Replace(", (<<sql>>) as #onepagedt1", "");
                        subQry = subQry.Replace("and ES_RepCase.RcId=#onepagedt1._rcId", "");
                        // When the select list contains ",max(a.u)", everything before " from ("
                        // is replaced so the subquery returns only a.RcId.
                        if (subQry.Contains(",max(a.u)"))
                        {
                            int pos = subQry.IndexOf(" from (");
                            if (pos > 0)
                            {
                                subQry = "select a.RcId " + subQry.Substring(pos);
                            }
                        }
                        tablesSql = tablesSql + ",(" + subQry + ") as #t_SubQryRcId";
                        Pubfunc.f_appItemToList("rep.RcId=#t_SubQryRcId.RcId", ref whereSql, " and ");
                    }
                }
                else
                {
                    // Non-simple first tab: #t is joined directly and the flag columns are added
                    // to the one column list.
                    tablesSql = tablesSql + ",(" + WEBvar3Sql + ") AS #t";
                    whereSql += " AND rep.rcId=#t.rcId";
                    colsSql = colsSql + "," + sysColsSql.ToString();
                }

                // This text is not sent as is; the paging calls below receive the pieces
                // separately.
                sSql = "SELECT " + colsSql + " FROM " + tablesSql + " WHERE " + whereSql + " ORDER BY " + orderbySql;
            }
            else
            {
                // To-do path: the same six system columns, with all action flags fixed at 0.
                sysColsSql.Append("wi.rcId as _rcId, ");
                sysColsSql.Append("wi.wiId as _wiId, ");
                sysColsSql.Append("0 as _upd, ");
                sysColsSql.Append("0 as _del, ");
                sysColsSql.Append("0 as _undo, ");
                sysColsSql.Append("0 as _canWatchWfProc");
                Pubfunc.f_appItemToList(sysColsSql.ToString(), ref colsSql, ",");

                //sql未开始
                string sql4Wait = ("select " + colsSql + " from " + tablesSql);
                // The waiting query reads the tabs' "_wi" tables under the same dt aliases, so
                // column and search text built for those aliases apply unchanged.
                if (!string.IsNullOrEmpty(tablesSqlWi))
                {
                    sql4Wait = sql4Wait + "," + tablesSqlWi;
                }

                sql4Wait = sql4Wait + " where " + whereSql.Replace("_replaceWi", "_wi");
                if (!string.IsNullOrEmpty(wiWhereSql))
                {
                    sql4Wait = sql4Wait + " and " + wiWhereSql;
                }
                // Waiting items need state1 = 1 and ComBy equal to the user; the started query
                // below needs state1 <> 1 and an ES_WiTodo row for the user.
                sql4Wait = sql4Wait + " and wi.state1 = " + 1;
                sql4Wait = sql4Wait + " and wi.ComBy = " + loginUserId;//完成人要等于当前人才是。

                //sql已开始
                string sql4Started = ("select " + colsSql + " from " + tablesSql);
                // Started items read the normal tab tables rather than the "_wi" ones.
                if (!string.IsNullOrEmpty(tablesSqlBeforeScan))
                {
                    sql4Started = sql4Started + "," + tablesSqlBeforeScan;
                }

                sql4Started = sql4Started + " where " + whereSql.Replace("_replaceWi", "");
                sql4Started = sql4Started + " and wi.state1 <> " + 1;
                sql4Started = sql4Started + " and exists (select 1 from ES_WiTodo a where a.wiId = wi.wiId and a.userId = " + loginUserId + ")";

                // The two row sets are stacked with union all; both use the same colsSql, so their
                // columns line up.
                sSql = "SELECT * FROM ( (" + sql4Wait + ") union all " + "(" + sql4Started + ") ) as dt";

                orderbySql = " _wiId desc";

                //order by
                sSql = sSql + " ORDER BY " + orderbySql;

                // The union becomes a derived table named dt, so paging selects * from it with no
                // extra condition.
                colsSql = "*";

                tablesSql = " ( (" + sql4Wait + ") union all " + "(" + sql4Started + ") ) as dt ";

                whereSql = "";
            }

            int tmp = 0;

            //修改读取页码资料的方式
            IESRecordset rs;
            // largeColsSql is filled only in the simple-tab, live-record branch, so only that case
            // uses the large-record paging helper with the full ordered query in groupbysql.
            if (!string.IsNullOrEmpty(largeColsSql))
            {
                string groupbysql = "select " + largeColsSql + " from " + hostTableSqlBeforeSacn;
                if (largeWhereSql != "")
                {
                    groupbysql = groupbysql + " where " + largeWhereSql;
                }
                groupbysql = groupbysql + " order by " + orderbySql;

                // The helper is passed page, the total count RcCount and a second count into a
                // scratch variable by reference, along with the pieces built above.
                rs = SqlHelper.GetOnePageForLargeRc(m_oDba, kMbPageSize, ref page, ref tmp, ref RcCount,
                    colsSql,
                    tablesSql,
                    whereSql,
                    orderbySql,
                    null,
                    false,
                    st.dbMajorVersion,
                    groupbysql);
            }
            else
            {
                // All other cases, including the to-do union, use GetOnePage with the same pieces.
                rs = SqlHelper.GetOnePage(m_oDba, kMbPageSize, ref page, ref tmp, ref RcCount,
                    colsSql,
                    tablesSql,
                    whereSql,
                    orderbySql,
                    null,
                    st.dbMajorVersion,
                    false,
                    false);
            }
            return rs;
        }
        catch (Exception ex)
        {
            // Every exception, including an unsupported system variable from AppendSysVarWhereSql,
            // is recorded here and the method returns null.
            ErrInfo.SetError(ex.Message, CESEnum_ErrType.Customed);
        }

        return null;

    }


    /// <summary>
    /// 对系统变量的特殊处理
    /// </summary>
    /// <param name="sysVarTalbe">键是系统变量名，值是系统Sql的字段，如sysVar.SysRcDesc：rep.RcDesc as SysRcDesc</param>
    /// <param name="sysVarName">系统变量名称</param>
    private void AppendSysVarWhereSql(string filter, string sysVarName, ref Hashtable sysVarTalbe, ref string colsSql,
        ref string whereSql_Local)
    {
        // Only the three names loaded into the table by GetColsSqlAndTablesSqlAndWhereSql are
        // accepted; any other name throws.
        if (!sysVarTalbe.ContainsKey(sysVarName))
        {
            throw new Exception(m_err.GetErrMsg("不支持的系统变量 @", sysVarName));
        }

        // The table value is the ready-made column text, e.g. "rep.RcDesc as SysRcDesc ".
        Pubfunc.f_appItemToList(sysVarTalbe[sysVarName].ToString(), ref colsSql, ",");

        // Of the three system variables, only the record description takes part in the search; its
        // LIKE condition is OR-joined with the field conditions.
        if (!string.IsNullOrEmpty(filter) && sysVarName == "sysVar.SysRcDesc")
        {
            string whereVar = SqlHelper.MakeFldLike("rep.RcDesc", filter, this.m_oConnState.dbmsType);
            if (!string.IsNullOrEmpty(whereVar))
            {
                Pubfunc.f_appItemToList(whereVar, ref whereSql_Local, " OR ");
            }
        }
    }

    private void AppendFldWhereSql(int tabId, int fldId, string filter, bool showTodoWi,
        ESRtTables rttabs, ref string colsSql,
        ref string whereSql_Local, ref string tblsNameList, ref string tablesSqlBeforeScan, ref string tablesSqlWi,
        ref string fldIdList, ref ESRtTable rttab, List<FilterModel> filterList)
    {
        // The column alias is "F" plus the field id, e.g. F12; the digits are recovered below for
        // fldIdList.
        string colAls = "F" + fldId;
        ESRtField rtfld = null;

        // An unknown tab or field adds nothing and returns quietly. rttab is shared by ref across
        // calls and is reset here before each lookup.
        GetRTfieldByTabAndFld(rttabs, tabId, fldId, ref rttab, ref rtfld);
        if (rtfld == null)
        {
            return;
        }

        string alsDtTab = "dt" + rttab.Id;

        // The column is read through the tab alias "dt" plus the tab id, with date and time fields
        // turned into text.
        Pubfunc.f_appItemToList(MakeSubFld(alsDtTab, rtfld.RealName, colAls, rtfld.SpecialBaseType), ref colsSql, ",");

        // Every field adds its tab's table entry, so a tab with several fields appears several
        // times here.
        Pubfunc.f_appItemToList(rttab.RefName + " as " + alsDtTab + " ", ref tablesSqlBeforeScan, ",");

        // The to-do view also needs the tab's "_wi" table under the same alias for the
        // waiting-items query.
        if (showTodoWi)
        {
            Pubfunc.f_appItemToList(rttab.Name + "_wi" + " as " + alsDtTab + " ", ref tablesSqlWi, ",");
        }

        //筛选tables
        if (!Pubfunc.ItemExists(alsDtTab, tblsNameList, ","))
        {
            if (!string.IsNullOrEmpty(filter))
            {
                // Search text containing a double quote loses all spaces and quotes, so "%\"red
                // car\"%" becomes "%redcar%" and is searched as one term.
                if (filter.Contains("\""))
                {
                    filter = filter.Replace(" ", "").Replace("\"", "");
                }

                // Text with spaces is split into words after the % marks are trimmed; each word is
                // wrapped back in % and OR-joined, so "%red car%" matches rows containing either
                // word.
                if (filter.Contains(" "))
                {
                    string[] strs = filter.Trim('%').Split(' ');
                    foreach (string f in strs)
                    {
                        if (f.Trim() != "")
                        {
                            string whereFld = MkSqlCondWhereFld(rttab, "%" + f.Trim() + "%", alsDtTab);
                            Pubfunc.f_appItemToList(whereFld, ref whereSql_Local, " OR ");
                        }
                    }
                }
                else
                {
                    string whereFld = MkSqlCondWhereFld(rttab, filter, alsDtTab);
                    Pubfunc.f_appItemToList(whereFld, ref whereSql_Local, " OR ");
                }
            }

            // Only items with a non-blank fid produce conditions, and they are collected in
            // filterWhereSql, separate from the OR-joined search text.
            if (filterList != null)
            {
                if (filterList.Where(x => !string.IsNullOrWhiteSpace(x.fid)).Count() > 0)
                {
                    string whereFld = MkSqlCondWhereFld(rttab, filterList, alsDtTab);
                    Pubfunc.f_appItemToList(whereFld, ref filterWhereSql, " AND ");
                }
            }
        }

        //为tables增加dt{i}的引用
        Pubfunc.f_appItemToList(alsDtTab, ref tblsNameList, ",");

        // Removing the leading "F" from the alias leaves the field id, e.g. "F12" adds "12".
        Pubfunc.f_appItemToList(colAls.Substring(1), ref fldIdList, ",");
    }

    //将收集的条件组合成where条件字串
    private string MkSqlCondWhereFld(ESRtTable rttab, string inval, string asDtTab)
    {
        // A leading "=" asks for an exact match; otherwise surrounding % marks are removed before
        // the value is examined.
        if (string.IsNullOrEmpty(inval))
        {
            return "";
        }

        string result = "";
        string sWhereFld = inval;
        bool bMatch = true;
        if (sWhereFld.StartsWith("="))
        {
            bMatch = false;
            sWhereFld = sWhereFld.Substring(1);
        }
        if (bMatch == true)
        {
            sWhereFld = sWhereFld.Trim('%');
        }
        bool bIsYinHaoWhereVal = false;
        // A value wrapped in double quotes is kept as one phrase even if it contains spaces.
        if (sWhereFld.StartsWith("\"") && sWhereFld.EndsWith("\""))
        {
            bIsYinHaoWhereVal = true;
            sWhereFld = sWhereFld.Trim('"');
        }
        sWhereFld = sWhereFld.Trim();
        if (string.IsNullOrEmpty(sWhereFld))
        {
            return "";
        }

        string[] vals = sWhereFld.Split(' ');

        // One phrase is rewrapped as "%value%" or "=value" and matched across all search fields of
        // the tab.
        if (bIsYinHaoWhereVal == true || vals.Length == 1)
        {
            if (bMatch == true)
            {
                sWhereFld = "%" + sWhereFld + "%";
            }
            else
            {
                sWhereFld = "=" + sWhereFld;
            }

            result = MkOnlyOneValCondWhere(rttab, sWhereFld, asDtTab);
        }
        else
        {
            //多个关传连起来的空格的情况
            for (int i = 0; i < vals.Length; i++)
            {
                string sv = vals[i].Trim();
                if (!string.IsNullOrEmpty(sv))
                {
                    if (bMatch == true)
                    {
                        sv = "%" + sv + "%";
                    }
                    else
                    {
                        sv = "=" + sv;
                    }

                    // For contains-matching, every word must match, so the parts are AND-joined;
                    // for exact matching, any word may match, so they are OR-joined.
                    if (bMatch == true)
                    {
                        Pubfunc.f_appItemToList(MkOnlyOneValCondWhere(rttab, sv, asDtTab), ref result, " and ");
                    }
                    else
                    {
                        Pubfunc.f_appItemToList(MkOnlyOneValCondWhere(rttab, sv, asDtTab), ref result, " or ");
                    }
                }
            }
            // Parentheses keep the multi-word group intact when the caller joins it to other
            // conditions with OR.
            if (!string.IsNullOrEmpty(result))
            {
                result = "(" + result + ")";
            }
        }

        return result;
    }
    private string MkOnlyOneValCondWhere(ESRtTable rttab, string v, string asDtTab)
    {
        if (string.IsNullOrEmpty(v))
        {
            return "";
        }
        // 1设定查询条件
        cESParams oESParams = new cESParams();
        string sFullFldName = "";
        string sValueName = "";
        string sWhere = "";
        int iValueNameSubx = 0;
        string sTrueVal = "";
        // Drops the first and last character of the wrapped value, e.g. "%12%" gives "12", which
        // is then tested as a date and as a number.
        sTrueVal = v.Substring(1, v.Length - 2);

        //条件检测
        bool bDate = Pubfunc.IsDate(sTrueVal);
        bool iNum = Pubfunc.IsNumeric(sTrueVal);

        // Every field flagged IsFindFld gets a numbered placeholder, and the field tests are
        // OR-joined. For example, with text field Name and numeric field Qty, "%12%" gives
        // "dt3.[Name] like <@COND_1> or dt3.[Qty] = <@COND_2>".
        foreach (ESRtField fld in rttab.Fields)
        {
            if (fld.IsFindFld == true)
            {
                iValueNameSubx++;
                sValueName = string.Format("<@COND_{0}>", iValueNameSubx);

                sFullFldName = asDtTab + ".[" + fld.Name + "]";

                if (!string.IsNullOrEmpty(sWhere))
                {
                    sWhere += " or ";
                }

                // Date and number fields are compared with equality only when the value parses as
                // that type; otherwise the field falls back to LIKE with the %-wrapped value.
                if (fld.BaseType == CESEnum_BaseType.esBaseTypeDate
                    && bDate == true)
                {
                    sWhere += string.Format("{0} = {1}", sFullFldName,
                        sValueName);
                    DBHelper.SetCol(ref oESParams, sValueName, sTrueVal, ESDataTypes.esDTDate, false, null, false);
                    //必须转成DateTime
                }
                else if (fld.BaseType == CESEnum_BaseType.esBaseTypeNum
                         && iNum == true)
                {
                    sWhere += string.Format("{0} = {1}", sFullFldName,
                        sValueName);
                    DBHelper.SetCol(ref oESParams, sValueName, sTrueVal, ESDataTypes.esDTInt);
                    //必须转成Int
                }
                else
                {
                    sWhere += string.Format("{0} like {1}", sFullFldName,
                        sValueName);//must add [] to each fldname

                    DBHelper.SetCol(ref oESParams, sValueName, v, ESDataTypes.esDTString);
                }
            }
        }

        if (!string.IsNullOrEmpty(sWhere))
        {
            // MakeSql merges the placeholders with their typed values; a tab without search fields
            // gives an empty string.
            sWhere = "(" + SqlHelper.MakeSql(sWhere, oESParams) + ")";
        }
        return sWhere;
    }

    //将收集的条件组合成where条件字串
    private string MkSqlCondWhereFld(ESRtTable rttab, List<FilterModel> filterList, string asDtTab)
    {
        // 1设定查询条件
        cESParams oESParams = new cESParams();
        string sFullFldName = "";
        string sValueName = "";
        string sWhere = "";
        int iValueNameSubx = 0;
        string sTrueVal = "";

        // Unlike the free-text version, each list item targets one field, and its placeholder
        // values are typed in the same way.
        foreach (FilterModel item in filterList)
        {
            if (string.IsNullOrWhiteSpace(item.fid))
            {
                continue;
            }
            sTrueVal = item.v;
            //条件检测
            bool bDate = Pubfunc.IsDate(sTrueVal);
            bool iNum = Pubfunc.IsNumeric(sTrueVal);

            // fid holds dot-separated parts whose second part is the field id, e.g. "3.15" selects
            // field 15 of this tab; items for fields outside the tab or without IsFindFld are
            // skipped.
            ESRtField fld = rttab.Fields.FirstOrDefault(x => x.Id == Convert.ToInt32(item.fid.Split('.')[1]));
            if (fld != null)
            {
                if (fld.IsFindFld == true)
                {
                    iValueNameSubx++;
                    sValueName = string.Format("<@COND_{0}>", iValueNameSubx);

                    sFullFldName = asDtTab + ".[" + fld.Name + "]";

                    if (!string.IsNullOrEmpty(sWhere))
                    {
                        sWhere += " or ";
                    }
                    // LIKE puts the value inline as a contains pattern with single quotes doubled,
                    // and uses no placeholder.
                    if (item.op.ToLower() == "like")
                    {
                        sWhere += string.Format("{0} like '%{1}%'", sFullFldName, (item.v ?? "").Replace("'", "''"));
                    }
                    else
                    {
                        string op = item.op.Trim();
                        // Any operator outside this list is replaced by "=", so only known
                        // comparison text reaches the SQL.
                        if (!new[] { "=", "<>", "!=", ">", ">=", "<", "<=", "not like" }.Contains(op.ToLower()))
                        {
                            op = "=";
                        }
                        sWhere += string.Format("{0} " + op + " {1}", sFullFldName,
                       sValueName);
                        // The bound value is typed as date or integer only when both the field
                        // type and the value agree; otherwise it is bound as a string.
                        if (fld.BaseType == CESEnum_BaseType.esBaseTypeDate
                        && bDate == true)
                        {
                            DBHelper.SetCol(ref oESParams, sValueName, sTrueVal, ESDataTypes.esDTDate, false, null, false);
                            //必须转成DateTime
                        }
                        else if (fld.BaseType == CESEnum_BaseType.esBaseTypeNum
                                 && iNum == true)
                        {
                            DBHelper.SetCol(ref oESParams, sValueName, sTrueVal, ESDataTypes.esDTInt);
                            //必须转成Int
                        }
                        else
                        {
                            DBHelper.SetCol(ref oESParams, sValueName, item.v, ESDataTypes.esDTString);
                        }
                    }


                }
            }
        }

        // Conditions from several list items are OR-joined inside one pair of parentheses; the
        // caller AND-joins this group with the groups of other tabs.
        if (!string.IsNullOrEmpty(sWhere))
        {
            sWhere = "(" + SqlHelper.MakeSql(sWhere, oESParams) + ")";
        }
        return sWhere;
    }

    private void GetRTfieldByTabAndFld(ESRtTables rttabs, int tabId, int fldId, ref ESRtTable t, ref ESRtField f)
    {
        // Both outputs are cleared first, so a missing tab or field never leaves a result from an
        // earlier call.
        t = null;
        f = null;

        t = rttabs.ItemById(tabId);

        if (t == null)
        {
            return;
        }

        f = t.Fields.ItemById(fldId);
    }


    /// <summary>
    /// Builds a bracketed column reference with an optional alias: ("dt5", "Amount", "F12") gives
    /// "[dt5].[Amount] as F12". Names already starting with "[" are left as they are.
    /// </summary>
    private string MakeSubFld(string tabAls, string fName, string fAls = "", CESEnum_SpecialBaseType sbt = CESEnum_SpecialBaseType.str)
    {
        string result = "";
        if (!string.IsNullOrEmpty(tabAls))
        {
            result = tabAls;
            if (!result.StartsWith("["))
            {
                result = "[" + result + "]";
            }
            result += ".";
        }
        if (!fName.StartsWith("["))
        {
            result += "[" + fName + "]";
        }
        else
        {
            result += fName;
        }

        // SQL Server CONVERT style 111 gives yyyy/mm/dd and style 108 gives hh:mi:ss, so date and
        // time fields come back as text.
        if (sbt == CESEnum_SpecialBaseType.date)
        {
            result = string.Format("Convert(varchar(12),{0},111)", result);
        }
        else if (sbt == CESEnum_SpecialBaseType.time)
        {
            result = string.Format("Convert(varchar(12),{0},108)", result);
        }

        if (!string.IsNullOrEmpty(fAls))
        {
            result = result + " as " + fAls;
        }
        return result;
    }

    #endregion


    /// <summary>
    /// These overrides do no work, so nothing is loaded into or saved from this object through
    /// these steps.
    /// </summary>
    protected override void Init_()
    {
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    #region 对上移动端功能 获取表单资料
        /// <summary>
        /// 获取查询条件
        /// </summary>
        /// <param name="oFormList">功能表单配置</param>
        private bool GetColsSqlAndTablesSqlAndWhereSql(MbInventoryList oFormList, string rtId, string filter,
            bool showTodoWi,
            ESRtTables rttabs_Local,
            ref string colsSql, ref string whereSql_Local, ref string tblsNameList, ref string tablesSqlBeforeScan,
            ref string tablesSqlWi, ref string fldIdList, ref ESRtTable rttab_Local, List<FilterModel> filterList = null)
        {
            Hashtable hs = new Hashtable();
            // filterWhereSql is an instance field filled during this pass, so it is cleared before
            // any field is processed.
            filterWhereSql = "";
            // The two arrays are paired by index: each system variable name maps to the column
            // text at the same position.
            string[] sysVars = new string[] { "sysVar.SysRcDesc", "sysVar.SysFillTime", "sysVar.SysFillDay" };
            string[] sysVarOfList = new string[]{"rep.RcDesc as SysRcDesc ",
                "rep.FillDate as SysFillTime",
                "convert(nvarchar(10), FillDate, 120) as SysFillDay"};

            for (int i = 0; i <= sysVars.Length - 1; i++)
            {
                hs.Add(sysVars[i], sysVarOfList[i]);
            }

            // The advanced layout uses ItemAdvs, and system variables take the system-variable
            // path before any field check; items that are neither are ignored.
            if (oFormList.ShowType == Enum_MbInventoryShowType.Adv)
            {
                foreach (MbInventoryItemAdv item in oFormList.ItemAdvs)
                {
                    if (item.SysVar.StartsWith("sysVar."))
                    {
                        this.AppendSysVarWhereSql(filter, item.SysVar, ref hs, ref colsSql, ref whereSql_Local);
                        continue;
                    }
                    if (item.ShowType == Enum_MbInventoryItemAdvShowType.isField)
                    {
                        AppendFldWhereSql(item.TabId, item.FldId, filter, showTodoWi, rttabs_Local, ref colsSql, ref whereSql_Local,
                            ref tblsNameList, ref tablesSqlBeforeScan, ref tablesSqlWi, ref fldIdList, ref rttab_Local, filterList);
                    }
                }
                // The OR-joined search terms are grouped first so the AND-joined filterList
                // conditions apply to the whole group.
                if (!string.IsNullOrEmpty(whereSql_Local))
                {
                    whereSql_Local = "(" + whereSql_Local + ")";
                }
                if (!string.IsNullOrEmpty(filterWhereSql))
                {
                    Pubfunc.f_appItemToList(filterWhereSql, ref whereSql_Local, " AND ");
                }

                return true;
            }

            // The standard layout adds each configured field, and then the title, icon and
            // location fields.
            foreach (MbInventoryItem item in oFormList.Items)
            {
                AppendFldWhereSql(item.TabId, item.FldId, filter, showTodoWi, rttabs_Local, ref colsSql, ref whereSql_Local,
                    ref tblsNameList, ref tablesSqlBeforeScan, ref tablesSqlWi, ref fldIdList, ref rttab_Local, filterList);
            }

            // The title, icon and location fields are always looked up in the first tab whose
            // style is simple; without such a tab they are not added.
            ESRtTable tab_FirstTitleIcon = rttabs_Local.FirstOrDefault(x => x.Style == CESEnum_TabStyle.simple);
            //标题，图标，获取方式

            if (oFormList.TitleFldId > 0 && tab_FirstTitleIcon != null)
            {
                this.AppendFldWhereSql(tab_FirstTitleIcon.Id, oFormList.TitleFldId, filter, showTodoWi, rttabs_Local, ref colsSql, ref whereSql_Local, ref tblsNameList, ref tablesSqlBeforeScan, ref tablesSqlWi, ref fldIdList, ref rttab_Local, filterList);
            }
            if (oFormList.IconFldId > 0 && tab_FirstTitleIcon != null)
            {
                this.AppendFldWhereSql(tab_FirstTitleIcon.Id, oFormList.IconFldId, filter, showTodoWi, rttabs_Local, ref colsSql, ref whereSql_Local, ref tblsNameList, ref tablesSqlBeforeScan, ref tablesSqlWi, ref fldIdList, ref rttab_Local, filterList);
            }
            if (oFormList.LocFldId > 0 && tab_FirstTitleIcon != null)
            {
                this.AppendFldWhereSql(tab_FirstTitleIcon.Id, oFormList.LocFldId, filter, showTodoWi, rttabs_Local, ref colsSql, ref whereSql_Local, ref tblsNameList, ref tablesSqlBeforeScan, ref tablesSqlWi, ref fldIdList, ref rttab_Local, filterList);
            }

            // This uses the same grouping as the advanced layout: the OR group comes first, then
            // the AND-joined list filters.
            if (!string.IsNullOrEmpty(whereSql_Local))
            {
                whereSql_Local = "(" + whereSql_Local + ")";
            }

            if (!string.IsNullOrEmpty(filterWhereSql))
            {
                Pubfunc.f_appItemToList(filterWhereSql, ref whereSql_Local, " AND ");
            }

            // Both layouts return true, so the caller's false check does not stop the query here;
            // empty results are caught by the checks that follow.
            return true;

        }

    #endregion
}
