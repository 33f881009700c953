/*
 * Gathers work items due for automatic commit, releases single work items, sends deadline
 * reminders and stops business cases, all through tables and SQL run on the shared accessor
 * m_oDba. GetAutoCommitItems reads one of three views, chosen by the commit mode, and groups the
 * rows into a dictionary keyed by RtId. ReleaseWorkItem runs its updates inside one transaction
 * that it begins and ends itself. ProcessDeadlineRemind expands each task's deadline notice with
 * rule-engine variables, sends it through gjl and calls UpdateRmdTime to clear or advance the next
 * reminder. StopProc calls RestoreCabinetData for every to-do work item of each case before it
 * closes the open work items and marks the workflow cases as stopped.
 */
using ObraVan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 业务实例仓库
/// </summary>
public partial class cProcInstRepo : BOSet1
{
    /// <summary>
    /// 取需要进行自动提交的工作项的表单编号和工作项编号列表
    /// </summary>
    /// <param name="uid">操作用户编号</param>
    /// <param name="actT">自动提交模式</param>
    /// <returns> key为表单编号; value为工作项编号列表</returns>
    internal Dictionary<string, string> GetAutoCommitItems(int uid, Enum_AutoCommitType actT)
    {
        // tbl holds the rows of the view chosen by actT; each of the three branches assigns it
        // before the grouping loop reads it.
        BOTable tbl;
        string sql;
        if (actT == Enum_AutoCommitType.SenderInStepUser)
        {
            tbl = SubTable("ES_v_WiAutoCommit");
            if (!tbl.GetList(false, "", "RtId, WiId, OrdNum", false, 0, false))
            {
                ThrowError(tbl.ErrInfo);
            }
        }
        else if (actT == Enum_AutoCommitType.SenderIsSelf)
        {//发起人是自己自动提交
            tbl = SubTable("ES_v_WiSenderIsSelfAutoCommit");
            if (!tbl.GetList(false, "", "RtId, WiId", false, 0, false))
            {
                ThrowError(tbl.ErrInfo);
            }
        }
        else
        {//按规则自动提交
            tbl = SubTable("ES_v_WiCommitByURule");
            if (!tbl.GetList(false, "", "RtId, WiId", false, 0, false))
            {
                ThrowError(tbl.ErrInfo);
            }
            //去掉自动提交标志

            sql = "update ES_RepCase set CommitByDataWriter = 0 where CommitByDataWriter = 1";
            // These resets run only in the rule mode and only after the view has been read into
            // tbl, and each one is committed at once, apart from the work done later on the
            // returned items.
            m_oDba.ExecSql(ref sql, null, null, false, null);
            m_oDba.CommitTrans();

            sql = "update ES_RepCase set CommitByDataWriter = 0 where CommitByDataWriter = 2";
            m_oDba.ExecSql(ref sql, null, null, false, null);
            m_oDba.CommitTrans();
        }

        //根据数据集tbl整理相关需要自动提交的结果，并放到Dictionary中
        //<表单编号, ##@@拼成的字符串>
        //其中字符串格式: 表单实例编号@|#$工作项编号@|#$任务编号@|#$任务名称
        //                  @|#$处理人@|#$待办事项主题@|#$是否执行规则检查(1: 是 0: 否)
        Dictionary<string, string> result = new Dictionary<string, string>(); 
        // An empty view gives an empty dictionary, so the grouping code below never runs with
        // lastRtId still "".
        if (tbl.RecordNum == 0)
        {
            return result;
        }
        string lastRtId = "";
        string rtId = "";
        string wiId = "";
        string rcId = "";
        string tId = "";
        string tName = "";
        string items = "";
        string userId = "";
        string wiDesc = "";
        bool execRuleQry = false;
        // added holds the WiIds already emitted, so each work item adds one entry even when the
        // view returns several rows for it, as it can in the rule mode with one row per UserId.
        Dictionary<string, int> added = new Dictionary<string, int>();
        for (int row = 0; row < tbl.RecordNum; row++)
        {
            rtId = tbl.GetFldText("RtId", row);
            wiId = tbl.GetFldText("WiId", row);
            if (added.ContainsKey(wiId) == false)
            {
                added.Add(wiId, 0);
                // Reset for every new work item so that a handler or subject from the previous
                // item does not carry over; wiDesc stays "" in the rule mode.
                userId = ""; wiDesc = ""; execRuleQry = false;
                if (actT == Enum_AutoCommitType.SenderInStepUser)
                {
                    userId = tbl.GetFldText("UserId", row);
                    wiDesc = tbl.GetFldText("WiDesc", row);
                    execRuleQry = tbl.GetFldValue<int>("AutoCommitExecRuleQry", row, false) != 0;
                }
                else if (actT == Enum_AutoCommitType.SenderIsSelf)
                {
                    userId = tbl.GetFldText("UserId", row);
                    wiDesc = tbl.GetFldText("WiDesc", row);
                }
                else
                {
                    // Rule mode picks the handler by scanning every row with the same WiId: a row
                    // with State1 = 1 gives its ComBy and stops; a row whose UserId equals uid
                    // gives uid and stops; otherwise the first UserId seen is kept. Example: rows
                    // with UserId 5 then 7, uid 7 and State1 0 give "5" at first, then "7".
                    for (int row2 = 0; row2 < tbl.RecordNum; row2++)
                    {
                        if (tbl.GetFldText("WiId", row2) == wiId)
                        {
                            execRuleQry = tbl.GetFldValue<int>(
                                "CommitByDataExecRuleQry", row, false) != 0;
                            if (tbl.GetFldValue<int>("State1", row2, false) == 1)
                            {
                                userId = tbl.GetFldText("ComBy", row2);
                                break;
                            }
                            if (tbl.GetFldText("UserId", row2) == uid.ToString())
                            {
                                userId = uid.ToString();
                                break;
                            }
                            if (string.IsNullOrEmpty(userId))
                            {
                                userId = tbl.GetFldText("UserId", row2);
                            }
                        }
                    }//END for (int row2 = 0; row2 < tbl.RecordNum; row2++)//检查该工作项是否能执行
                }

                rcId = tbl.GetFldText("RcId", row);
                tId = tbl.GetFldText("TId", row);
                tName = tbl.GetFldText("TName", row);
                // Rows are grouped by runs of equal RtId: when RtId changes, the finished items
                // string goes into result under the previous RtId. Rows sharing an RtId must
                // therefore be adjacent, since a second run for the same RtId would make
                // result.Add throw on the duplicate key. Example: (R1,W1),(R1,W2),(R2,W3) gives
                // {R1: "e1##@@e2", R2: "e3"}.
                if (rtId != lastRtId)
                {
                    // lastRtId is "" only before the first group, so nothing is stored for that
                    // empty start.
                    if (lastRtId != "")
                    {
                        result.Add(lastRtId, items);
                    }
                    items = "";
                    lastRtId = rtId;
                }
                Pubfunc.f_appItemToList(String.Format("{0}@|#${1}@|#${2}@|#${3}@|#${4}@|#${5}@|#${6}", rcId, wiId, tId, tName, userId, wiDesc, execRuleQry ? "1" : "0"), ref items, "##@@", false);
            }
        }
        // The last group has no later RtId change to close it, so it is stored here.
        if (items != "")
        {
            result.Add(lastRtId, items);
        }
        return result;
    }

    /// <summary>
    /// 取待办工作项
    /// </summary>
    /// <param name="wiId"></param>
    /// <returns></returns>
    internal cWorkItem GetWorkItem(string wiId)
    {
        return this.ghg.gru(wiId);
    }

    /// <summary>
    /// 释放工作项
    /// </summary>
    /// <returns></returns>
    internal bool ReleaseWorkItem(string wiId)
    {
        // inTrans is passed by ref to BeginTrans, CommitTrans and RollbackTrans, so the finally
        // block can end whatever transaction the try began, whether it succeeded or failed.
        bool inTrans = false;
        try
        {
            //取该工作项信息
            cWorkItem wi = GetWorkItem(wiId);
            //取该工作项所在业务表
            #region 更新数据
            ESRtTables rts = gim(wi.RtId);
            // The transaction starts after the work item and its tables are read, so every write
            // from git through gir, and the log entry, runs inside it.
            BeginTrans(ref inTrans);
            foreach (ESRtTable rt in rts)
            {
                // git runs only for tables whose Created flag is set, each time with the item's
                // RcId and WiId.
                if (rt.Created)
                {
                    git(rt, wi.RcId, wi.WiId);
                }
            }
            // Only the row whose WiId matches is updated: State1 and the four ComBy columns are
            // reset to 0 or "", and UpdateByFilter writes just the columns it names.
            BOTable tbl = SubTable("ES_WorkItem");
            tbl.ClearValuesAndFilter();
            tbl.SetFilter("WiId", wi.WiId, "=", null);
            tbl.SetFldValue("State1", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("ComBy", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("ComByName", "", 0, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("ComBy_A", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
            tbl.SetFldValue("ComByName_A", "", 0, false, null, Enum_FldValueState.normal, true, false, true);
            if (!tbl.UpdateByFilter("State1,ComBy,ComByName,ComBy_A,ComByName_A", -1))
            {
                ThrowError(tbl.ErrInfo);
            }

            //放弃锁
            gir(wi.RcId, wi.WiId);
            #endregion
            // The action is logged through the same m_oDba and connection state before the commit.
            DBHelper.LogAction(this.m_oDba, this.m_oConnState,
    GetErrMsg(35535), GetErrMsg(35536, wiId), "", "", wiId, CESEnum_LogType.UserOperation);

            return CommitTrans(ref inTrans);
        }
        catch (Exception ex)
        {
            // Any exception becomes an error text set through SetErr, followed by a rollback and a
            // false return, so callers learn of failure from the bool rather than from an
            // exception.
            this.SetErr("Error in cProcInstRepo.ReleaseWorkitem: " + ex.Message, CESEnum_ErrType.Customed, "");
            this.RollbackTrans(ref inTrans);
            return false;
        }
        finally
        {
            // EndTrans runs on both paths with the value that BeginTrans and CommitTrans or
            // RollbackTrans left in inTrans.
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// 处理工作项催办提醒
    /// </summary>
    /// <param name="wis"></param>
    /// <returns></returns>
    internal bool ProcessDeadlineRemind(cWorkItems wis)
    {
        // The TIds of all items are joined with commas so that every task is fetched in one
        // GetTasksByTids call.
        string tids = "";
        foreach (cWorkItem item in wis)
        {
            Pubfunc.f_appItemToList(item.TId.ToString(), ref tids, ",", false);
        }
        cWorkflowRepo wfRepo = new cWorkflowRepo();
        wfRepo.Connect(st, "");
        cWfTasks wfTasks = wfRepo.GetTasksByTids(tids);

        cTmpRepo tmpRepo = new cTmpRepo();
        tmpRepo.Connect(st, "");
        // All templates are loaded once, and tmps.Item(rtId) below gives the template name for
        // each item.
        cTmps tmps = tmpRepo.GetAll();

        ESRtTableRepo rtRepo = new ESRtTableRepo();
        rtRepo.Connect(st, "");
        ESRtTables rts;

        cRuleAgent agent = new cRuleAgent();
        agent.Connect(m_oConnState, "");
        string rtId;
        string rcId;
        cWfTask wft;
        string subj = "";
        string body = "";
        string subj1;
        string body1;
        foreach (cWorkItem wi in wis)
        {
            // Items without MailTo are skipped entirely, so no mail is sent and their RmdTime is
            // not advanced.
            if (string.IsNullOrEmpty(wi.MailTo))
            {
                continue;
            }
            wft = wfTasks.ItemById(wi.TId);
            rtId = wft.RtId;
            rcId = wi.RcId;
            rts = rtRepo.GetRtTablesOnRt(rtId);
            // The agent is set up again for each item with its RtId, creator, case and tables, and
            // its system variables are then cleared and refilled so that no value from the
            // previous item remains.
            agent.InitForApp(rtId, wi.CreBy, rcId, "", wft.TName, rts, null, false);
            #region 初始化规则引擎系统变量
            agent.ahu.Clear();
            agent.ahu.Add(RulePubFunc.cst_SysVar_tmpName, tmps.Item(rtId).RtName);
            agent.ahu.Add(RulePubFunc.cst_SysVar_currentTask, wft.TName);
            agent.ahu.Add(RulePubFunc.cst_SysVar_caseDesc, wi.Desc);
            agent.ahu.Add(RulePubFunc.cst_SysVar_CreBy, wi.CreByName);
            // A deadline not after 1900-01-01 counts as unset and is replaced by the text from
            // GetErrMsg(35543).
            agent.ahu.Add(RulePubFunc.cst_SysVar_DlDate, wi.DlDate > new DateTime(1900, 1, 1) ? wi.DlDate.ToString() : GetErrMsg(35543));
            agent.ahu.Add(RulePubFunc.cst_SysVar_userTodo, wi.gqr);

            #endregion
            // subj and body are filled by ref with the task's deadLine notice, and agent.aka then
            // expands each one with the variables set above, together with a text built from the
            // task name.
            wft.Notices.gmf(CESEnum_wftNoticeType.deadLine, ref subj, ref body);
            body1 = agent.aka(body, em.gbz(35556, new string[] { wft.TName }));
            subj1 = agent.aka(subj, em.gbz(35557, new string[] { wft.TName }));
            // The next reminder time is set only after gjl has been called for this item.
            gjl(wi.WiId, wi.MailTo, subj1, body1, wi.RcId);
            UpdateRmdTime(wi, wft);
        }
        // Commits what the loop wrote through m_oDba; the method reaches true only here, and
        // exceptions from the loop propagate to the caller.
        m_oDba.CommitTrans();
        return true;
    }

    /// <summary>
    /// A "once" reminder clears RmdTime to NULL, and a "repeatedly" reminder moves it forward by
    /// the repeat interval. For any other manner no value is set before UpdateByFilter runs.
    /// </summary>
    void UpdateRmdTime(cWorkItem wi, cWfTask task)
    {
        BOTable tbl = SubTable("ES_WorkItem");
        tbl.ClearValuesAndFilter();
        tbl.SetFilter("WiId", wi.WiId, "=", null);
        if (task.DLType.IfRemind == CESEnum_wfrmdManner.once)
        {
            tbl.SetFldValue("RmdTime", null, 0, false, null, Enum_FldValueState.isNull, true, false, true);
        }
        else if (task.DLType.IfRemind == CESEnum_wfrmdManner.repeatedly)
        {
            // The next time is counted from the stored last reminder time, not from now; every
            // known unit overwrites the DateTime.Now start value. Example: last 10:00, unit hour,
            // ReNum 2 gives 12:00.
            DateTime lastTime = wi.RmdTime;
            DateTime nextTime = DateTime.Now;
            switch (task.DLType.ReUnit)
            {
                case CESEnum_wftimeUnit.tuMinute:
                    nextTime = lastTime.AddMinutes(task.DLType.ReNum);
                    break;
                case CESEnum_wftimeUnit.tuHour:
                    nextTime = lastTime.AddHours(task.DLType.ReNum);
                    break;
                case CESEnum_wftimeUnit.tuDay:
                    nextTime = lastTime.AddDays(task.DLType.ReNum);
                    break;
                case CESEnum_wftimeUnit.tuWeek:
                    // Weeks are turned into days, so ReNum 2 adds 14 days.
                    nextTime = lastTime.AddDays(task.DLType.ReNum * 7);
                    break;
                case CESEnum_wftimeUnit.tuMonth:
                    nextTime = lastTime.AddMonths(task.DLType.ReNum);
                    break;
                default:
                    // An unknown unit stops the update through ThrowError, with the unit's numeric
                    // value in the text.
                    ThrowError("unknown ReUnit " + ((int)task.DLType.ReUnit).ToString());
                    break;
            }
            DateTime fromTime;
            DateTime endTime;
            // With a reminder window, fromTime and endTime are the start and end clock times on
            // nextTime's day. A time before the window moves to its start that day, and a time
            // after it moves to the start of the next day. Example: window 08:00–18:00, 06:00
            // becomes 08:00 and 19:30 becomes 08:00 the next day.
            if (task.DLType.IfRmdTime)
            {
                fromTime = new DateTime(nextTime.Year, nextTime.Month, nextTime.Day,
                    task.DLType.RmdStartTime.Hour, task.DLType.RmdStartTime.Minute,
                    task.DLType.RmdStartTime.Second);
                endTime = new DateTime(nextTime.Year, nextTime.Month, nextTime.Day,
                    task.DLType.RmdEndTime.Hour, task.DLType.RmdEndTime.Minute,
                    task.DLType.RmdEndTime.Second);
                if (nextTime.CompareTo(fromTime) < 0)
                {
                    nextTime = fromTime;
                }
                else if (nextTime.CompareTo(endTime) > 0)
                {
                    nextTime = fromTime.AddDays(1);
                }
            }
            tbl.SetFldValue("RmdTime", nextTime, 0, false, null, Enum_FldValueState.normal, true, false, true);
        }
        if (!tbl.UpdateByFilter("RmdTime", -1))
        {
            ThrowError(tbl.ErrInfo);
        }
    }

    /// <summary>
    /// 中止业务流程
    /// </summary>
    /// <returns></returns>
    /// <param name="rcIds">中止的业务实例编号</param>
    /// <param name="wiIds">被中止的工作项编号</param>
    public bool StopProc(string rcIds, ref string wiIds)
    {
        // One parameter set is shared by all statements; it is cleared before each statement that
        // binds "?" values, and statements without placeholders receive it anyway.
        cESParams pars = new cESParams();
        string sql = "";
        //1 删除消息队列中待处理的工作项
        string s = "'" + rcIds.Replace("'", "''").Replace(",", "','") + "'";
        // Removes queued ES_ImQ messages whose SourceId is a work item of these cases, for the
        // current AppId only.
        sql = "delete from ESSystem..ES_ImQ";
        sql += " where exists(select 1 from ES_WorkItem where ESSystem..ES_ImQ.SourceId = ES_WorkItem.wiId";
        sql += " and rcId in (" + s + "))";
        sql += " and AppId=" + st.loginInfo.appId;
        m_oDba.ExecSql(ref sql, pars, null, false, null);
        cRepCase caseObj;
        string rtId;
        string curWiId;
        string[] wiIdArr;
        // Cases that ghh.GetOne does not find are skipped. For the others, each to-do WiId in the
        // comma list from GetTodoWiId has its cabinet data restored, and the case row records the
        // current user and the last WiId of that list.
        foreach (string rcId in rcIds.Split(','))
        {
            caseObj = ghh.GetOne(rcId);
            if (caseObj == null)
            {
                continue;
            }
            rtId = caseObj.RtId;
            curWiId = ghg.GetTodoWiId(rcId);
            if (string.IsNullOrEmpty(curWiId) == false)
            {
                wiIdArr = curWiId.Split(',');
                foreach (string id in wiIdArr)
                {
                    RestoreCabinetData(rtId, id);
                }
                //自动锁定业务实例
                sql = "update ES_RepCase set lstFiller=?, lstFillerName=?, lstFillDate=?, WiId=? where rcId='{0}'";
                sql = string.Format(sql, rcId.Replace("'", "''"));
                pars.Clear();
                DBHelper.SetCol(ref pars, "lstFiller", m_oConnState.loginInfo.userId, ESDataTypes.ttInt);
                DBHelper.SetCol(ref pars, "lstFillerName", m_oConnState.loginInfo.userName, ESDataTypes.ttText);
                DBHelper.SetCol(ref pars, "lstFillDate", DateTime.Now, ESDataTypes.ttTime);
                DBHelper.SetCol(ref pars, "WiId", wiIdArr[wiIdArr.Length - 1], ESDataTypes.ttText);
                m_oDba.ExecSql(ref sql, pars, null, false, null);

                // wiIds collects the to-do WiIds of all stopped cases and reaches the caller
                // through ref.
                Pubfunc.f_appItemToList(curWiId, ref wiIds, ",", false);
            }
        }

        //2 关闭打开的工作项
        sql = "insert into ES_Witodo_Done (WiId,UserId) select WiId,UserId " +
           " from ES_Witodo where exists(select 1 from ES_WorkItem" +
           " where ES_Witodo.wiId = ES_WorkItem.wiId" +
           " and rcId in (" + s + ") and state between 0 and 1)";
        m_oDba.ExecSql(ref sql, pars, null, false, null);
        //上面的语句需要在下面的语句之前执行
        sql = "delete from ES_Witodo where exists(select 1 from ES_WorkItem" +
            " where ES_Witodo.wiId = ES_WorkItem.wiId" +
            " and rcId in (" + s + ") and state between 0 and 1)";
        m_oDba.ExecSql(ref sql, pars, null, false, null);

        //update ES_WorkItem
        sql = "update ES_WorkItem set state=2, state1=0, ComBy=?, ComByName=?, ComDate=?" +
            " where rcId in (" + s + ") and state between 0 and 1";
        pars.Clear();
        DBHelper.SetCol(ref pars, "ComBy", m_oConnState.loginInfo.userId, ESDataTypes.ttInt);
        DBHelper.SetCol(ref pars, "ComByName", m_oConnState.loginInfo.userName + "(" + em.gcb(35549) + ")", ESDataTypes.ttText);
        DBHelper.SetCol(ref pars, "ComDate", DateTime.Now, ESDataTypes.ttTime);
        m_oDba.ExecSql(ref sql, pars, null, false, null);
        // Virtual work items whose work item has the root virtual-task type are set to state 2,
        // with SubWiComp made equal to SubWiNum.
        sql = "update ES_VirtualWi set state=2, SubWiComp=SubWiNum from ES_WorkItem " +
           "where rcId in (" + s + ") and ES_VirtualWi.wiId = ES_WorkItem.wiId " +
           " and ES_WorkItem.wiType=" + ((int)(CESEnum_wfTaskType.rootVtTasks)).ToString();
        m_oDba.ExecSql(ref sql, pars, null, false, null);
        //3 更新流程实例状态为中止
        sql = "update ES_WfCase set State=2 where State=0 and exists(select 1" +
        " from ES_WorkItem where PiId=ES_WfCase.PiId and rcId in (" + s + "))";
        m_oDba.ExecSql(ref sql, pars, null, false, null);
        return true;
    }

    /// <summary>
    /// Finds the latest completed work item (by ComDate) of the same case as wiId; if there is
    /// none, nothing is restored. Otherwise, for each created table, the rows of that item in the
    /// table's "_wi" copy are inserted again under wiId, unless rows for wiId already exist, so
    /// repeated calls do not duplicate them.
    /// </summary>
    void RestoreCabinetData(string rtId, string wiId)
    {
        ESRtTables rts = gim(rtId);
        string lastWiId;
        cESParams pars = new cESParams();
        IESRecordset rs;
        #region 根据工作项已完成节点，恢复文件柜数据
        string sql = "";
        sql = "select top 1 a.wiId from ES_WorkItem a, ES_WorkItem b";
        sql += " where a.RcId = b.RcId and b.WiId = '{0}' and a.state = {1}";
        sql += " order by a.ComDate desc";
        sql = string.Format(sql, wiId, (int)(CESEnum_wftState.wtsComplete));
        rs = m_oDba.ExecQuery(sql, pars);
        using (rs)
        {
            if (rs.eof)
            {
                return;
            }
            lastWiId = rs.get_fieldsText("wiId", null);
        }
        string cols;
        foreach (ESRtTable rt in rts)
        {
            if (rt.Created == false)
            {
                continue;
            }
            // cols is used as the column list on both sides of the insert-select, next to the
            // ExcelServer bookkeeping columns.
            cols = rt.cno(true);
            string tableName = SqlHelper.AddSquareBrackets(rt.RealName + "_wi", DBMSTypes.SQLServer);
            //检查是否存在文件柜工作项数据
            sql = string.Format("select 1 from {0} where ExcelServerWiId='{1}'", tableName, wiId);
            rs = m_oDba.ExecQuery(sql, pars);
            using (rs)
            {
                if (rs.eof == false)
                {
                    continue;
                }
            }
            sql = "insert into {0}({1},ExcelServerRtId,ExcelServerRcId,ExcelServerWiId,ExcelServerRn,ExcelServerCn) select {1},ExcelServerRtId,ExcelServerRcId,'{2}',ExcelServerRn,ExcelServerCn from {0} where ExcelServerWiId='{3}'";
            sql = string.Format(sql, tableName, cols, wiId, lastWiId);
            m_oDba.ExecSql(ref sql, pars, null, false, null);
        }
        #endregion
    }

    /// <summary>
    /// 是否启用了微信或钉钉平台功能
    /// </summary>
    /// <returns></returns>
    bool IsImAppEnabled()
    {
        // A feature level below 3 returns false without caching. Otherwise the result per appId is
        // kept in ghp, and ding apps are queried only when there are no wx apps.
        if (st.loginInfo.feature < 3)
        {
            return false;
        }
        int appId = st.loginInfo.appId;
        if (ghp.ContainsKey(appId))
        {
            return ghp[appId];
        }
        List<WxApp_> wxApps = null;
        List<DingApp_> dingApps = null;
        wxApps = ghn.GetAll(appId);
        if (wxApps.Count == 0)
        {
            dingApps = gho.GetAll(appId);
        }
        ghp.Add(appId, (wxApps != null && wxApps.Count > 0) ||
          (dingApps != null && dingApps.Count > 0));
        return ghp[appId];
    }

    #region internal class
    /// <summary>
    /// GetAutoCommitItems的GroupBy查询类
    /// </summary>
    class AutoCommitGroup
    {
        public int Num;
        public string RtId = "";        
        public string WiId = "";        
        public string RcId = "";        
        public string TId = "";        
        public string TName = "";
    }
    /// <summary>
    /// GetAutoCommitItems的一次查询结果
    /// </summary>
    class AutoCommitRow
    {
        public string RtId = "";
        public string WiId = "";
        public string RcId = "";
        public string TId = "";
        public string TName = "";
    }
    /// <summary>
    /// wfcase的GroupBy查询类
    /// </summary>
    internal class WfCaseGroup
    {
        public int Num;
        public string PiId = "";
        public string RcId = "";
    }
    #endregion

}
