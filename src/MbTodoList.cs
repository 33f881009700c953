/*
 * Reads the to-do view ES_v_Todo for the mobile side. The constructor registers the view's
 * columns. GetPage then returns pages of twenty rows for one task and user, ordered on CreDate.
 * When a search text is given, GetPage passes to GetPageByKey instead, which builds its own SQL
 * over the view joined with ES_RepCase. For templates whose IndexSpec contains "<T", that SQL also
 * joins a per-template "_wi" table, and the result list is filled through the base class.
 * GetPageByKey opens its own repositories with the connection kept in pmConnState, so searching
 * needs the connecting constructor. GetOne loads a single item by WiId, and GetDoingList
 * separately queries ES_v_MbDoing.
 */
using System;
using System.Linq;
using ObraVan;

/// <summary>
/// 待办(2015-03-21)，无编辑
/// </summary>
public class MbTodoList:DBQry
{
    /// <summary>
    /// Kept so GetPageByKey can connect its template and field repositories; only the second
    /// constructor sets it, so it stays null after the parameterless one.
    /// </summary>
    CESTypeConnState pmConnState;
    /// <summary>
    /// Task id of the latest GetPage call, exposed through TaskId; zero until GetPage runs.
    /// </summary>
    private int pmTaskId;
    /// <summary>
    /// Every column is declared with ES_v_Todo as its table, and the same field list is reused by
    /// GetPageByKey when it builds its own query.
    /// </summary>
    private void SetQueryTable_()
    {
        SetTableName("ES_v_Todo", "", "");

        AddField("RcId", "", ESDataTypes.Text, "", "ES_v_Todo");
        AddField("WiId", "", ESDataTypes.Text, "", "ES_v_Todo");
        AddField("PiId", "", ESDataTypes.Text, "", "ES_v_Todo");
        AddField("TaskId", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("WiType", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("WiDesc", "", ESDataTypes.Text, "", "ES_v_Todo");
        AddField("State", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("DlDate", "", ESDataTypes.DateTime, "", "ES_v_Todo");
        AddField("UserId", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("RtId", "", ESDataTypes.Text, "", "ES_v_Todo");
        AddField("CreDate", "", ESDataTypes.DateTime, "", "ES_v_Todo");
        AddField("UserLogin", "", ESDataTypes.Text, "", "ES_v_Todo");
        AddField("UserName", "", ESDataTypes.Text, "", "ES_v_Todo");
        AddField("PrevWiId", "", ESDataTypes.Text, "", "ES_v_Todo");
        AddField("RtName", "", ESDataTypes.Text, "", "ES_v_Todo");
        AddField("TaskName", "", ESDataTypes.Text, "", "ES_v_Todo");
        AddField("ifReadOnly", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("CanReturn", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("IsFirst", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("State1", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("_del", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("CanWatchWfProc", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("SaveRetData", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        AddField("_read", "", ESDataTypes.UnSigned, "", "ES_v_Todo");
        return;
    }
    public MbTodoList() 
    {
        SetQueryTable_();
    }
    /// <summary>
    /// Chains to the parameterless constructor, so the columns are registered before Connect runs.
    /// </summary>
    public MbTodoList(CESTypeConnState oConnState)
        : this()
    { 
        Connect(oConnState, "", "");
        pmConnState = oConnState;
    }
    public int TaskId
    {
        get { return pmTaskId; }
    }
    /// <summary>
    /// 获取待办列表
    /// </summary>
    /// <param name="taskId"></param>
    /// <param name="userId"></param>
    /// <param name="pageNo"></param>
    /// <returns></returns>
    public bool GetPage(int taskId, int userId, int pageNo,string filter, string rtId)
    {
        // Stored first, so TaskId reflects this call whichever branch below is taken.
        pmTaskId = taskId;
        // Paging restarts and the page size is fixed at 20 on every call. The task and user
        // filters set here serve the plain path; the keyword path writes the same ids into its own
        // condition string.
        ReSetPageNo();
        this.PageSize = 20;
        SetOrderFld("CreDate", true);
        SetFilter("TaskId", taskId, "=");
        SetFilter("UserId", userId, "=");
        // Only an exactly empty filter gives a plain page; any other text, even a single space,
        // goes through the keyword search.
        if (filter != "")
        {
            return GetPageByKey(taskId, userId, rtId, filter, pageNo);
        }
        return GetPage(pageNo);
    }
    public bool GetOne(string wiId)
    {
        // Filters left by GetPage are cleared so only the WiId condition applies.
        ClearFilter();
        SetFilter("WiId", wiId,"=");
        GetOne(false, "", "", true, false);
        // Zero rows means the item no longer exists; a custom error naming the WiId is set, so
        // callers read ErrInfo for the message.
        if (RecordNum == 0)
        {//不存在则提示。
            SetErr(string.Format("待办事项 {0} 不存在，可能它已经被其他人办理过了。", wiId), CESEnum_ErrType.Customed);
           return false;
        }
        return true;
    }
    /// <summary>
    /// 关于表单高速表达式的过滤：由于指标数据是存储在相应表单的交叉表中，因此不能通知根据ES_RepFldValRef中的文字进行过滤。
    ///    因此这里解决方案是，首先需要知道ES_RepCase中解析的表达式指标从哪个交叉表拼合而来，然后通知解析该交叉表。
    /// </summary>
    /// <param name="taskId"></param>
    /// <param name="userId"></param>
    /// <param name="filter"></param>
    /// <param name="pageNo"></param>
    /// <returns></returns>
    private bool GetPageByKey(int taskId, int userId, string rtId,string filter, int pageNo)
    {
        // Single quotes are doubled so the keyword fits inside the N'...' literals built below,
        // e.g. O'Neil becomes O''Neil.
        filter = filter.Replace("'", "''");
        cTmpRepo tmpRepo = new cTmpRepo();
        tmpRepo.Connect(pmConnState);
        // Loads the template named by rtId; its IndexSpec and IndexDesc decide whether
        // detail-table fields are searched too.
        cTmp oTmp = tmpRepo.GetOne(rtId, CESEnum_KeyName.esById, false, false);
        string fldList = FldNames(EnumFldPrefix.tableName);
        string tableList = "ES_v_Todo,ES_RepCase";
        //根据Excel定义格式构建表达式解释字符串
        string dtName = "";
        string repediCond = "";
        string condJoin = "";
        // Only templates whose IndexSpec contains "<T" get the field scan and the extra join;
        // otherwise the search covers ES_RepCase.rcDesc alone.
        if (oTmp.IndexSpec.IndexOf("<T") > -1)
        {
            ESRtFieldRepo fldRepo = new ESRtFieldRepo();
            fldRepo.Connect(pmConnState);
            ESRtFields oFlds = fldRepo.GetAllFldsInTmp(rtId);
            string fldName = "";
            // Each template field whose "DtName.field" text appears in IndexDesc adds like
            // conditions on the matching "_wi" table column, joined to earlier ones with or;
            // dtName ends as the table of the last matched field.
            foreach (ESRtField rtFld in oFlds)
            {//去掉字段名两端的[]符号。
                // Brackets are removed only when the name both starts with [ and ends with ], e.g.
                // [Amount] becomes Amount.
                if (rtFld.RealName.IndexOf("[") == 0 && rtFld.RealName.IndexOf("]") == rtFld.RealName.Length-1)
                {
                    fldName = rtFld.RealName.Substring(1, rtFld.RealName.Length-2);
                }
                else
                {
                    fldName = rtFld.RealName;
                }
                if (oTmp.IndexDesc.IndexOf(rtFld.DtName + "." + fldName) > -1)
                {
                    dtName = rtFld.DtName;
                    // Quoted text loses all spaces and double quotes, so "red car" becomes redcar
                    // and is matched as one keyword instead of being split below.
                    if (filter.Contains("\""))
                    {
                        filter = filter.Replace(" ", "").Replace("\"", "");
                    }
                    // Each space-separated word gets its own condition, e.g. red car on field F of
                    // table D gives D_wi.F like N'%red%' or D_wi.F like N'%car%'; empty pieces
                    // from repeated spaces are skipped.
                    if (filter.Contains(" "))
                    { //如果有空格则用or连接多个条件
                        foreach (string oneKey in filter.Split(' '))
                        {
                            if (oneKey.Trim() != "")
                            {
                                if (repediCond == "")
                                {
                                    repediCond = dtName + "_wi." + fldName + " like N'%" + oneKey.Trim() + "%' ";
                                }
                                else
                                {
                                    repediCond = repediCond + "or " + dtName + "_wi." + fldName + " like N'%" + oneKey.Trim() + "%' ";
                                }
                            }
                        }
                    }
                    else
                    {
                        if (repediCond == "")
                        {
                            repediCond = dtName + "_wi." + fldName + " like N'%" + filter + "%' ";
                        }
                        else
                        {
                            repediCond = repediCond + "or " + dtName + "_wi." + fldName + " like N'%" + filter + "%' ";
                        }
                    }
                }
            }
            //拼合SQL条件
            tableList = tableList + "," + dtName + "_wi";
            // The "_wi" table for dtName joins the to-do row through its ExcelServerRcId column.
            condJoin = " and ES_v_Todo.RcId = " + dtName + "_wi.ExcelServerRcId";
        }
        //从待办列表中选取文件
        if (repediCond != "")
        {//如果发生了动态表扩充，则根据批注和动态表的指标进行双重检索。
            repediCond = repediCond + "or ES_RepCase.rcDesc like N'%" + filter + "%' ";
        }
        else
        {//如果没有动态扩充，则只根据文件批注进行搜索。
            repediCond = repediCond + "ES_RepCase.rcDesc like N'%" + filter + "%'";
        }
        // Keyword conditions are wrapped in parentheses so their ors stay inside the ands. E.g.
        // taskId 5, userId 9, no detail table, filter abc gives: TaskId =5 and UserId =9 and
        // ES_v_Todo.RcId = ES_RepCase.RcId and (ES_RepCase.rcDesc like N'%abc%').
        string tableCond = "TaskId =" + taskId + " and UserId =" + userId + condJoin + " and ES_v_Todo.RcId = ES_RepCase.RcId and (" + repediCond + ")";
        string orderFld = "CreDate";
        ObraVan.cESParams oParams = new ObraVan.cESParams();
        try
        {
            ReSetPageNo();
            ObraVan.IESRecordset oRs = GetRs(fldList, tableList, tableCond, oParams, orderFld, pageNo);
            // A non-empty ErrInfo description after GetRs counts as failure before any rows are
            // converted.
            if (ErrInfo.ErrDescription != "")
            {
                return false;
            }
            //转化为List对象
            _GetListFromRs(oRs, false, 0, false);
            return true;
        }
        catch (System.Exception er)
        {
            SetErr(er);
            return false;
        }
    }
    /// <summary>
    /// 获取个人正在办理的文件
    /// </summary>
    /// <returns></returns>
    public ObraVan.IESRecordset GetDoingList(int userId)
    {
        ObraVan.IESRecordset oRs;
        ObraVan.cESParams oParams = new ObraVan.cESParams();
        // Only rows whose CheckoutBy equals userId are returned, as a raw recordset rather than
        // through the list.
        string cond = "CheckoutBy = " + userId;
        try
        {
            oRs = GetRs("TName, WiDesc, RtId, TId, rtName, CheckoutBy, IconProp, WiDesc ", "ES_v_MbDoing", cond, oParams, "", 0);
            return oRs;
        }
        catch (System.Exception er)
        {
            // On an exception the caller gets null and the message is left in ErrInfo.
            SetErr("Error in cWorkItemRepo.GetDoingList: " + er.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
}
