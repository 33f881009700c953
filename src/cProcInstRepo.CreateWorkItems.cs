/*
 * Creates workflow work items for a process instance and queues the notices that go with them. The
 * two _CreateWi_ToMulti_* methods allocate work-item ids, build each item in memory with
 * _CreateWiObject, pass the list to _SmSend when any notice channel is enabled, and then hand the
 * whole list to ghg.InsertOnBatch. The parallel variant first gives each extra performer a copy of
 * the case: _CopyCaseFromP copies the ES_RepCase header and _CopyTable1_2_Table2 copies record
 * rows, pictures, links and formats. _CreateWi_ForJoint reuses or creates one item per joint task.
 * Its _FindPossibleSubOfJoint overloads match candidate items on key field values, and
 * _MergerInTransForm folds the matched cases into the current record case. The queue helpers
 * buffer rows in the shared SubTable instances for ES_SmQSend, ES_MailQ and ES_ImQ, and raise the
 * table's ErrInfo through ThrowError if a write fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.VisualBasic;
using System.DirectoryServices;

using ObraVan;



using BOs;



using ES;


    /**
    <summary>
    _wf流程实例集合类 。
    </summary>
    */
    public partial class cProcInstRepo : BOSet1
    {
        /// <summary>
        /// Queues the to-do notices for a batch of new work items. It does nothing when every
        /// channel flag is off or the list is empty. The loaded users only decide whether anything
        /// is sent; the notices themselves are produced per work item by _CreateWi_Notice through
        /// one shared rule agent.
        /// </summary>
        private void _SmSend(CESType_Operator oOperator, cWfTask oFromTask, ref cWorkItems oWiList
            , string sPId, string sTitle)
        {
            // All four channel flags are checked so that a task with none of them set costs no
            // user lookup.
            if (!oFromTask.IfSendSms && !oFromTask.IfSendEmail
                && !oFromTask.IfSendNews && !oFromTask.IfSendWxAndDing)
                return;

            if (oWiList.Count == 0)
                return;

            //合并执行者标识
            string sPerformerIds = "";
            // Every item's UpNewIds is merged into one comma-separated set, so a single FindByIds
            // call covers all performers of the batch.
            foreach (cWorkItem oWiTmp in oWiList)
                Pubfunc.f_mergeSet(oWiTmp.UpNewIds, ref sPerformerIds, ',');
                                    

            // Creator name, deadline and RcId come from the first item only and serve the whole
            // batch. In the parallel case later items carry other RcIds, but the agent is still
            // initialised with the first one.
            string sCreatorName = oWiList.Item(0).CreByName;
            DateTime dDlDate = oWiList.Item(0).DlDate;

            string sRcId = oWiList.Item(0).RcId;

            ESUserRepo oUserRepo = new ESUserRepo();
            oUserRepo.Connect(m_oDba);
            ESUsers oUsers = oUserRepo.FindByIds(sPerformerIds);
            // A null result means the lookup failed, which is different from an empty user list;
            // the repository's error text is raised.
            if (oUsers == null)
                ThrowError(oUserRepo.ErrInfo);

            // When none of the merged ids resolves to a user, no agent is set up and no notice is
            // created.
            if (oUsers.Count == 0)
                return;
                        
            
            cRuleAgent oAgent = new cRuleAgent();
            oAgent.Connect(m_oConnState, "", m_sLocalDbKey);
            // The agent is initialised with the template, the operator, the first item's record
            // case, the process id and the task name, before any variables are set.
            oAgent.InitForApp(oFromTask.RtId, oOperator.UserId, sRcId, sPId
                , oFromTask.TName, null, null, true);


            // The variables are cleared first so that only the six system values below are visible
            // to the notice templates.
            oAgent.m_oWfVars.Clear();
            oAgent.m_oWfVars.Add(RulePubFunc.cst_SysVar_tmpName, oFromTask.RtName);
            oAgent.m_oWfVars.Add(RulePubFunc.cst_SysVar_currentTask, oFromTask.TName);
            oAgent.m_oWfVars.Add(RulePubFunc.cst_SysVar_caseDesc, sTitle);
            oAgent.m_oWfVars.Add(RulePubFunc.cst_SysVar_CreBy, sCreatorName);

            // 使用GetErrMsg方法使日期做到多语言化 
            oAgent.m_oWfVars.Add(RulePubFunc.cst_SysVar_DlDate, dDlDate > new DateTime(1900, 1, 1) ? dDlDate.ToString() : GetErrMsg(35543));
            
            // userTodo is added once as empty so that the indexer inside the loop overwrites an
            // existing key instead of adding a duplicate.
            oAgent.m_oWfVars.Add(RulePubFunc.cst_SysVar_userTodo, "");

            cWorkItem oWiTmp1 = null; 
            for (int x = 0; x < oWiList.Count; x++)
            {
                oWiTmp1 = oWiList.Item(x);

                // Before each notice, the variable is set to that item's own performer ids, so
                // each message is addressed to the item's performers.
                oAgent.m_oWfVars[RulePubFunc.cst_SysVar_userTodo] = oWiTmp1.UpNewIds;

                _CreateWi_Notice(oOperator, oFromTask, ref oWiTmp1, sPId, sTitle, oAgent, null, null, null, CESEnum_ImQSourceType.wfTodo);
            }
        }


        /// <summary>
        /// Queues one SMS row per mobile number of each user. MobilePhone may hold several numbers
        /// separated by spaces: a user with two space-separated numbers yields two rows, and users
        /// with no number are skipped. nRow counts rows across all users.
        /// </summary>
        private void _CreateSmMsg_byUsersId(string sRelaId, ESUsers oUsers, string sMsg)
        {
            // SubTable returns a table object reused across calls, so values left from a previous
            // batch are cleared before rows are set.
            BOTable oSmQ = SubTable("ES_SmQSend");
            oSmQ.ClearValues();

            int nRow = 0;
            string[] aMobilePhone = null;
            for (int i = 0; i < oUsers.Count; i++)
            {
                if (string.IsNullOrEmpty(oUsers[i].MobilePhone))
                    continue;

                string mobile = oUsers[i].MobilePhone;
                aMobilePhone = mobile.Split(' ');
                for (int j = 0; j < aMobilePhone.Length; j++)
                {
                    oSmQ.SetFldValue("MobilePhone", aMobilePhone[j], nRow);

                    oSmQ.SetFldValue("AppId", m_oConnState.loginInfo.appId, nRow);
                    oSmQ.SetFldValue("SmType", CESEnum_SmType.smWi, nRow);
                    oSmQ.SetFldValueCurrentTime("CreTime", nRow);
                    oSmQ.SetFldValue("SmText", sMsg, nRow);

                    oSmQ.SetFldValue("RelaId", sRelaId, nRow);
                    oSmQ.SetFldValue("UserId", oUsers[i].Id, nRow);
                    oSmQ.SetFldValue("UserName", oUsers[i].Name, nRow);
                    oSmQ.SetFldValue("Pri", 1, nRow);
                    oSmQ.SetFldValue("state", 1, nRow);
                    nRow++;
                }
            }

            // If no user had a number, no write is attempted.
            if (nRow == 0)
                return;

            // The column list names exactly the fields set above; a failed insert raises the
            // table's error info.
            if (!oSmQ.Add2DB(-1, "AppId,SmType,CreTime,MobilePhone,SmText,RelaId,UserId,UserName,Pri,state",
                true, -1, false, true))
                ThrowError(oSmQ.ErrInfo);
        }

        
        /// <summary>
        /// Queues one ES_MailQ row per recipient in the comma-separated sMailTo. A title longer
        /// than 200 characters is rejected before any id is allocated.
        /// </summary>
        private void _CreateMailMsg(string sWiId, string sMailTo, string sTitle,
             string sMsg, string sRcId)
        {
            if (sTitle.Length > 200)
                throw new Exception(GetErrMsg(53174));

            string[] aMailTo = sMailTo.Split(',');
            int nMailToNum = aMailTo.Length;

            // Exactly as many email ids are requested as there are recipients, so aEmId[i] lines
            // up with aMailTo[i]. Two recipients, for example, give two ids and rows 0 and 1.
            string sId = DBHelper.GetSysId_s(m_oConnState, CESEnum_SysId.SysIdEmailId, nMailToNum, "ESSystem");
            string[] aEmId = sId.Split(',');

            BOTable oMailQ = SubTable("ES_MailQ");
            oMailQ.ClearValues();

            for (int i = 0; i < aMailTo.Length; i++)
            {
                oMailQ.SetFldValue("EmId", aEmId[i], i);   // 邮件编号
                oMailQ.SetFldValue("AppId", m_oConnState.loginInfo.appId, i);
                oMailQ.SetFldValueCurrentTime("CreTime", i);

                // Each row is tied to the work item through WiId and to the record case through
                // RcId, and starts in the waiting state.
                oMailQ.SetFldValue("EmType", CESEnum_mailType.emWi, i);   //  关联实例
                oMailQ.SetFldValue("MailTo", aMailTo[i], i);
                oMailQ.SetFldValue("EmSubject", sTitle, i);
                oMailQ.SetFldValue("EmBody", sMsg, i);
                oMailQ.SetFldValue("WiId", sWiId, i);
                oMailQ.SetFldValue("State", CESEnum_mailState.mailWait, i);
                oMailQ.SetFldValue("RcId", sRcId, i);
            }

            if (!oMailQ.Add2DB(-1, "EmId,AppId,CreTime,EmType,MailTo,EmSubject,EmBody,WiId,State,rcId", true, -1, false, true))
                ThrowError(oMailQ.ErrInfo);
        }


        /// <summary>
        /// Queues one ES_ImQ message per user for the client side (Target 0). It shares its body
        /// and send-time rules with _AddImQ_ToAdmin; the two differ only in the Target value.
        /// </summary>
        private void _AddImQ_ToAllStyle(cWorkItem oWI, ESUsers oUsers, CESEnum_ImQSourceType eImQType)
        {
            BOTable oImQ = SubTable("ES_ImQ");
            oImQ.ClearValues();

            DateTime dtNow = DateTime.Now;
            DateTime SendTime = dtNow;
            // The item's reminder text is the message body when present; otherwise the task name
            // is used.
            string sImBody = (string.IsNullOrEmpty(oWI.RemindText) ? oWI.TName : oWI.RemindText);

            if (eImQType == CESEnum_ImQSourceType.wfBack)
            {
                // For a send-back, a localised prefix is put in front of the body and the message
                // is sent at once.
                sImBody = GetErrMsg(53137) + sImBody;
            }
            else if (eImQType == CESEnum_ImQSourceType.wfDeadLine)
            {
                sImBody = GetErrMsg(53138, oWI.DlDate.ToString()) + sImBody;
                // For a deadline notice, the prefix includes the item's deadline, and SendTime
                // moves to the item's reminder time so the message waits until then. Every other
                // source type uses the current time.
                SendTime = oWI.RmdTime;
            }

            int row = 0;
            foreach (ESUser oTmp in oUsers)
            {
                // All rows of one batch share the same creation time dtNow, taken once before the
                // loop.
                oImQ.SetFldValue("CreTime", dtNow, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("UserId", oTmp.Id, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("TaskId", 0, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("AppId", this.m_oConnState.loginInfo.appId, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("ImBody", sImBody, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("UserName", oTmp.Name, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("UserLogin", oTmp.Login, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("SendTime", SendTime, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("SourceType", (int)eImQType, row, false, null, Enum_FldValueState.normal, true);
                // SourceType and SourceId let a queued message be traced back to its work item and
                // the kind of event.
                oImQ.SetFldValue("SourceId", oWI.WiId, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("State", 0, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("ErrDesc", "", row);
                oImQ.SetFldValue("Target", 0, row);     // 0或null: 用户端, 1: Admin端
                oImQ.SetFldValue("FromDisp", oWI.CreByName, row, false, null, Enum_FldValueState.normal, true);
                row++;
            }

            // An empty user collection leaves no rows, and the write is skipped.
            if (row == 0)
                return;

            if (!oImQ.Add2DB(-1, "", true, -1, false, true))
                ThrowError(oImQ.ErrInfo);
        }


        /// <summary>
        /// Same as _AddImQ_ToAllStyle, but every row is marked Target 1 for the admin side.
        /// </summary>
        private void _AddImQ_ToAdmin(cWorkItem oWI, ESUsers oUsers, CESEnum_ImQSourceType eImQType)
        {
            BOTable oImQ = SubTable("ES_ImQ");
            oImQ.ClearValues();

            DateTime dtNow = DateTime.Now;
            DateTime SendTime = dtNow;
            string sImBody = (string.IsNullOrEmpty(oWI.RemindText) ? oWI.TName : oWI.RemindText);

            if (eImQType == CESEnum_ImQSourceType.wfBack)
            {
                sImBody = GetErrMsg(53137) + sImBody;
            }
            else if (eImQType == CESEnum_ImQSourceType.wfDeadLine)
            {
                sImBody = GetErrMsg(53138, oWI.DlDate.ToString()) + sImBody;
                SendTime = oWI.RmdTime;
            }

            int row = 0;
            foreach (ESUser oTmp in oUsers)
            {
                oImQ.SetFldValue("CreTime", dtNow, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("UserId", oTmp.Id, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("TaskId", 0, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("AppId", this.m_oConnState.loginInfo.appId, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("ImBody", sImBody, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("UserName", oTmp.Name, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("UserLogin", oTmp.Login, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("SendTime", SendTime, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("SourceType", (int)eImQType, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("SourceId", oWI.WiId, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("State", 0, row, false, null, Enum_FldValueState.normal, true);
                oImQ.SetFldValue("ErrDesc", "", row);
                oImQ.SetFldValue("Target", 1, row);     // 0或null: 用户端, 1: Admin端
                oImQ.SetFldValue("FromDisp", oWI.CreByName, row, false, null, Enum_FldValueState.normal, true);
                row++;
            }

            if (row == 0)
                return;

            if (!oImQ.Add2DB(-1, "", true, -1, false, true))
                ThrowError(oImQ.ErrInfo);
        }


        /// <summary>
        /// Builds a work item in memory only; persisting it is left to the caller. A new item
        /// starts waiting and normal, and its description is the task name plus ": " plus the
        /// reminder text. sReceiveRt is stored as ReceiveRtId, sUpdatedIds as the performer ids,
        /// and sTransteeId as HandledIds.
        /// </summary>
        private cWorkItem _CreateWiObject(CESType_Operator oOperator, cWfTask oNewTask
            , string sWiId, string sPiId, string sNewRcId, string sReceiveRt, string sUpdatedIds = ""
            , DateTime dlDatetime = default(DateTime), DateTime dtRemind = default(DateTime)
            , string sRemindText = "", bool bIsSessionHost = false, string sTransteeId = "", bool bBegin = false)
        {
            cWorkItem oWi = new cWorkItem();

            oWi.WiId = sWiId;
            oWi.CreBy = oOperator.UserId;
            oWi.CreByName = oOperator.UserName;
            oWi.CreBy_A = oOperator.AgentId;
            oWi.CreByName_A = oOperator.AgentName;

            oWi.State = CESEnum_wiState.wiState_Wait;
            oWi.State1 = CESEnum_wiState1.wiState_Normal;

            oWi.DlDate = dlDatetime;
            oWi.RmdTime = dtRemind;
            oWi.Desc = oNewTask.TName + ": " + sRemindText;

            oWi.RtId = oNewTask.RtId;
            oWi.RtName = oNewTask.RtName;
            oWi.RcId = sNewRcId;

            oWi.PId = oNewTask.PId;
            oWi.TId = oNewTask.TId;
            oWi.TName = oNewTask.TName;
            oWi.PiId = sPiId;
            oWi.ReceiveRtId = sReceiveRt;
            oWi.UpNewIds = sUpdatedIds;
            oWi.HandledIds = sTransteeId;

            // Transfer and in-tasks complete on creation, with the operator (and agent) recorded
            // as completer.
            if (oNewTask.TType == CESEnum_wfTaskType.transTask
             || oNewTask.TType == CESEnum_wfTaskType.InTask)
            {
                oWi.State = CESEnum_wiState.wiState_Com;     // 转填任务节点，自动提交。 
                oWi.ComBy = oOperator.UserId;
                oWi.ComByName = oOperator.UserName;
                oWi.ComBy_A = oOperator.AgentId;
                oWi.ComByName_A = oOperator.AgentName;

                // UpNewIds is cleared, so _SmSend finds no performer ids from such items and
                // queues no to-do notice for them.
                oWi.UpNewIds = "";  // 不需要发送待办消息
            }

            // First is 1 only when the caller marks the item as the beginning of the flow.
            oWi.First = bBegin ? 1 : 0;

            oWi.WiType = CESEnum_wiType.NormalWi;
            // The item type follows the task type. A normal task with MultiFill gives MultiBeginWi
            // for the session host and SessionWi for members. A normal task with parallel gives
            // ParallelWi. Joint, transfer and in-tasks map to their own types. Any other
            // combination keeps NormalWi.
            switch (oNewTask.TType)
            {
                case CESEnum_wfTaskType.normalTask:
                    switch (oNewTask.Flag)
                    {
                        case CESEnum_wftaskCoManner.MultiFill:
                            oWi.WiType = bIsSessionHost ? CESEnum_wiType.MultiBeginWi : CESEnum_wiType.SessionWi;
                            break;
                        case CESEnum_wftaskCoManner.parallel:
                            oWi.WiType = CESEnum_wiType.ParallelWi;
                            break;
                    }
                    break;
                case CESEnum_wfTaskType.JointTask:
                    oWi.WiType = CESEnum_wiType.JointWi;
                    break;
                case CESEnum_wfTaskType.transTask:
                    oWi.WiType = CESEnum_wiType.TransWi;
                    break;
                case CESEnum_wfTaskType.InTask:
                    oWi.WiType = CESEnum_wiType.InWi;
                    break;
            }

            return oWi;
        }

        /** <summary>
        // 创建工作项，发送消息
        </summary>
        */
        private string _CreateWi_ToMulti_Parallel(cWfTask oNewTask, CESType_Operator oOperator
            , string sNextUserIds, string sPiId, string sWiId, string sRcId
            , string sPId = "", string sRemindText = ""
            , DateTime dlDatetime = default(DateTime), DateTime dtRemind = default(DateTime), bool bIsInFadeOut = false)
        {
            // Creates one work item per comma-separated performer, each with its own record case
            // unless the task is read-only. Returns the comma list of the new work-item ids.
            string[] aPerformers = sNextUserIds.Split(',');
            int nPerformerNum = aPerformers.Length;

            // One work-item id is allocated per performer, and aWiIds[i] belongs to
            // aPerformers[i].
            string sTmp = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId, nPerformerNum);
            string[] aWiIds = sTmp.Split(',');

            string sNewRcId = "";
            // New record-case ids are needed only for several performers or inside a fade-out.
            // Normally the first performer keeps sRcId, so one fewer is requested. Three
            // performers outside a fade-out get two new ids; inside a fade-out they get three.
            // Read-only tasks get none.
            if (nPerformerNum > 1 || bIsInFadeOut)
                if (!oNewTask.IfReadOnly)   // 任务创建会审工作项时, 不为只读任务创建新 Rc
                    sNewRcId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId, bIsInFadeOut ? nPerformerNum : nPerformerNum - 1);

            // When no ids were allocated, the split gives one empty element. It is never indexed,
            // because every performer then takes the branch that reuses sRcId.
            string[] aNewRcIds = sNewRcId.Split(',');
            cWorkItem oNewWi = null;
            cWorkItems oNewWiList = new cWorkItems();

            string sNewRcIdTmp = "";
            this._CreateObjectFromRServer();
            for (int i = 0; i < aPerformers.Length; i++)
            {
                // && binds tighter than ||, so this reads (first performer and not fade-out) or
                // read-only. Outside a fade-out, performer i takes aNewRcIds[i-1]; inside one,
                // aNewRcIds[i].
                if (i == 0 && !bIsInFadeOut || oNewTask.IfReadOnly)
                    sNewRcIdTmp = sRcId;    // 只读任务, 不创建新 rc, 使用 previous rc 更新
                else
                {
                    sNewRcIdTmp = aNewRcIds[bIsInFadeOut ? i : i - 1];
                    // The new record case gets a copy of the case header, then of every record
                    // table's rows, pictures, links and formats from sRcId. The header copy must
                    // exist before items refer to the new RcId.
                    this._CopyCaseFromP(sRcId, oNewTask.RtId, sWiId, sNewRcIdTmp, sRemindText);
                    this._CopyTable1_2_Table2(oNewTask.RtId, sNewRcIdTmp, sRcId, sPId);

                } // end if

                // The incoming item id sWiId is stored as the receiving id and the single
                // performer as the item's performer ids.
                oNewWi = _CreateWiObject(oOperator, oNewTask, aWiIds[i], sPiId, sNewRcIdTmp, sWiId, aPerformers[i]
                    , dlDatetime, dtRemind, sRemindText, false, "", false);

                oNewWiList.Add(oNewWi.WiId, oNewWi, 0);
            }

            // 发送工作板块消息
            if (oNewTask.IfSendSms || oNewTask.IfSendEmail
                || oNewTask.IfSendNews || oNewTask.IfSendWxAndDing)
                _SmSend(oOperator, oNewTask, ref oNewWiList, sPId, sRemindText);

            // 写文件
            ghg.InsertOnBatch(oNewWiList);
            // The comma list of new work-item ids, in performer order.
            return sTmp;     // 供会审时使用
        }


        // 复制 ES_RepCase 记录到新的 rc
        private string _CopyCaseFromP(string sRcId, string sRtId, string sWiId, string sNewRcId = "", string sRcDesc = "")
        {
            // Copies one ES_RepCase row to a new record case, allocating a new id when none is
            // given, and returns the id used.
            if (string.IsNullOrEmpty(sNewRcId))
                sNewRcId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRcId, 1);

            string sql = "";
            ObraVan.cESParams oArgs = new ObraVan.cESParams();
            string sFields = "fillDept,fillUser,fillDate,fillDeptName,fillUserName,lstFiller,lstFillerName,lstFillDate,replacerId_fill,replacerName_fill,replacerId_lstFill,replacerName_lstFill";

            // The field list is substituted twice, so the copied fill and replacer columns are
            // listed identically in the insert and the select.
            sql = "insert into ES_RepCase(RcId,RtId,State,WiId,RcDesc,{0}) select ?,?,?,?,?,{0} from ES_RepCase where RcId=?";
            sql = string.Format(sql, sFields);

            // Parameters are positional: the five select placeholders (new id, RtId, state 1,
            // WiId, description) come first, then the source RcId of the where clause. Their order
            // must match the statement.
            DBHelper.SetCol(ref oArgs, "NewRcId", sNewRcId, ObraVan.ESDataTypes.adChar, false, null, false);
            DBHelper.SetCol(ref oArgs, "RtId", sRtId, ObraVan.ESDataTypes.adChar, false, null, false);
            DBHelper.SetCol(ref oArgs, "State", 1, ObraVan.ESDataTypes.adInteger, false, null, false);
            DBHelper.SetCol(ref oArgs, "WiId", sWiId, ObraVan.ESDataTypes.adChar, false, null, false);
            DBHelper.SetCol(ref oArgs, "RcDesc", sRcDesc, ObraVan.ESDataTypes.adChar, false, null, false);
            DBHelper.SetCol(ref oArgs, "RcId", sRcId, ObraVan.ESDataTypes.adChar, false, null, false);

            m_oDba.ExecSql(ref sql, oArgs);
            return sNewRcId;
        }


        /** <summary>
        // 创建工作项，发送消息
        </summary>
        */
        private string _CreateWi_ToMulti_Session(cWfTask oNewTask, CESType_Operator oOperator
            , string sNextUserIds, string sPiId, string sWiId, string sRcId
            , string sPId = "", string sRemindText = ""
            , DateTime dlDatetime = default(DateTime), DateTime dtRemind = default(DateTime))
        {
            // Creates one member item per performer, all on the same record case sRcId, then a
            // host item for the session. Returns the comma list of member ids.
            string[] aPerformers = sNextUserIds.Split(',');
            int nPerformerNum = aPerformers.Length;

            string sTmp = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId, nPerformerNum);
            string[] aWiIds = sTmp.Split(',');

            cWorkItem oNewWi = null;
            cWorkItems oNewWiList = new cWorkItems();
            for (int i = 0; i < aPerformers.Length; i++)
            {
                oNewWi = _CreateWiObject(oOperator, oNewTask, aWiIds[i], sPiId, sRcId, sWiId, aPerformers[i]
                    , dlDatetime, dtRemind, sRemindText, false, "", false);

                oNewWiList.Add(oNewWi.WiId, oNewWi, 0);
            }

            // 发送工作板块消息
            if (oNewTask.IfSendSms || oNewTask.IfSendEmail
                || oNewTask.IfSendNews || oNewTask.IfSendWxAndDing)
                _SmSend(oOperator, oNewTask, ref oNewWiList, sPId, sRemindText);

            // 会审主持人工作项
            string sHostWiId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId, 1);
            // With bIsSessionHost true, a MultiFill normal task gets MultiBeginWi. Its ReceiveRtId
            // and HandledIds both hold the member id list, and its empty performer ids mean no
            // to-do notice.
            cWorkItem oHostWi = _CreateWiObject(oOperator, oNewTask, sHostWiId, sPiId, sRcId, sTmp, ""
                , new DateTime(), new DateTime(), "", true, sTmp, false);
            oNewWiList.Add(oHostWi.WiId, oHostWi, 0);

            // 写文件
            ghg.InsertOnBatch(oNewWiList);
            return sTmp;     // 供会审时使用
        }


        /// <summary>
        /// Returns the id of the single work item that gathers all branches arriving at a joint
        /// task, creating it on first arrival. Non-joint tasks return an empty string. In either
        /// case the circulation record is saved through ghg.SaveCircIds.
        /// </summary>
        private string _CreateWi_ForJoint(cWfTask oJointTask, CESType_Operator oOperator
            , string sPiId, string sUpNewIds, ref string sResultCode, ref cWorkflow oWorkflow
            , string sBeginRcId, string sUserId0 = "", string sRemindText = "", cWfTask pTask = null)
        {
            if (oJointTask.TType != CESEnum_wfTaskType.JointTask)
                return "";

            bool bExists = false;
            cWorkItem oCurWi = null;
            cWorkItems oWis = ghg.FindByTask(oJointTask, sPiId, ref bExists);
            // If nothing is stored yet for this task, items already created earlier in the same
            // pass (kept in ghr) are searched by task id, and the first match's counter is
            // incremented.
            if (oWis.Count == 0 && ghr.Exists(itemCreated => itemCreated.TId == oJointTask.TId))    // find by tid in current 'created items' session
            {
                oWis.AddRange(ghr.FindAll(delegate(cWorkItem itemCreated2)
                {
                    return itemCreated2.TId == oJointTask.TId;
                }));
                oWis[0].Bt_RelaReceiveRtId++;
            }

            if (!oJointTask.IfJointData)
            {
                // Without joint data, any existing item for the task is reused as it is.
                bExists = oWis.Count > 0;
                if (bExists)
                    oCurWi = oWis.Item(0);
            }
            else
            {
            string sResultRtIds = "";
            string sResultRcIds = "";

            // 找到一个，若 wi 已存在于列表中，则结束
            foreach (cWorkItem oWi in oWis)
            {
                // If the arriving performer ids are already in an item's handled ids, that item is
                // the one and the search stops.
                if (Pubfunc.f_itemExists(sUpNewIds, oWi.HandledIds, ","))
                {
                    bExists = true;
                    oCurWi = oWi;
                    break;
                }

                // The callee resets both result lists on each call, so a non-empty sResultRtIds
                // always refers to the current item. Its handled ids are the candidates whose data
                // is compared.
                _FindPossibleSubOfJoint(oJointTask, sUpNewIds, sBeginRcId, sUserId0, oWi.HandledIds,
                    ref sResultRtIds, ref sResultRcIds);

                if (!string.IsNullOrEmpty(sResultRtIds))
                {
                    // A data match merges the matched cases into the current record case before
                    // the item is reused.
                    _MergerInTransForm(oJointTask.RtId, sResultRcIds, sBeginRcId, sUpNewIds, pTask);

                    oCurWi = oWi;
                    bExists = true;
                    break;
                }
            } // end foreach
            }

            string sNewWiId = "";
            // 若没有符合条件的新 wi 被创建，则创建相关的 wi 并设置转发关系
            if (!bExists)
            {
                // With no reusable item, the candidate ids (already data-checked and merged when
                // joint data applies) start the handler list. The arriving ids are then appended.
                string sOldRcIds = _FindPossibleSubOfJoint(oJointTask, sPiId, sUpNewIds, sBeginRcId, sUserId0, pTask);
                Pubfunc.f_appItemToList(sUpNewIds, ref sOldRcIds, ",", false);

                // 创建工作项
                sNewWiId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdWiId, 1);

                // The candidate list is stored as the receiving id, and the item is placed on the
                // starting record case.
                oCurWi = _CreateWiObject(oOperator, oJointTask, sNewWiId, sPiId, sBeginRcId, sOldRcIds, "",
                    new DateTime(), new DateTime(), "", false, "", false);

                // HandledIds is overwritten here, because the constructor set it from its empty
                // sTransteeId argument.
                oCurWi.HandledIds = sOldRcIds;     // 该 wi 的处理人员 （包括数据已汇合的处理人员)
                ghg.InsertOnBatch(oCurWi);

                // Recording the item in ghr lets a later arrival in the same pass find it through
                // the task-id lookup above.
                ghr.Add(oCurWi);
            }
            else
            {
                sNewWiId = oCurWi.WiId;

                // An existing item only gains the arriving ids when they are not already among its
                // handled ids, so a repeated arrival changes nothing.
                if (!Pubfunc.f_itemExists(sUpNewIds, oCurWi.HandledIds, ","))
                    ghg.UpdateJoinerIds(ref oCurWi, sUpNewIds);
                // 不再发送待办提醒，因为消息池里头已经有记录了
            }

            // 写入转发信息
            ghg.SaveCircIds(oOperator, oJointTask, oCurWi, ref sResultCode, ref oWorkflow, sUserId0);
            return oCurWi.WiId;
        }

        /// <summary>
        // 可能的协同任务，返回符合条件的工作项编号，若不在数据范围内返回空字符串
        // 如果当前协同节点设置了汇合数据的条件，则必须有数据
        // para @sUpdatedIds : 当前已汇合者。
        /// </summary>    
        private string _FindPossibleSubOfJoint(cWfTask oJointTask, string sPiId, string sUpdatedIds, string currentRcId
            , string sUserId0, cWfTask pTask = null)
        {
            // Finds the open work items feeding a joint task and returns them as a comma list, or
            // an empty string when none qualify. When the task has joint-data conditions, a merge
            // point task is required, and only data-matched items are returned after their cases
            // are merged.
            if (oJointTask.IfJointData && pTask == null)
                ThrowError("Error on cProcInst._FindPossibleSubOfJoint: 在汇合点有数据汇合条件的情况下，必须指定接入点任务");

            string sConcatedParents = "";

            cWorkflowRepo oWfRepo = new cWorkflowRepo();
            oWfRepo.Connect(m_oDba2Local);
            // The fade-in parent task ids of the joint task come back through sConcatedParents;
            // without parents there is nothing to match.
            oWfRepo.GetTaskList_FromFadeIn(oJointTask.TId, ref sConcatedParents);

            if (string.IsNullOrEmpty(sConcatedParents))
                return "";

            BOTable oWiTable = SubTable("ES_WorkItem");
            // The shared ES_WorkItem subtable is cleared of both values and filters before new
            // filters are set.
            oWiTable.ClearValuesAndFilter();

            // Candidates are items of this process instance on a parent task with State below 2.
            oWiTable.SetFilter("PiId", sPiId, "=", null);
            oWiTable.SetFilterIn("TId", sConcatedParents, false);

            // 状态小于 2
            oWiTable.SetFilter("State", 2, "<", null);

            if (!oWiTable.GetList(false, "WiId,WiType", "", false, 0, false))
                ThrowError(oWiTable.ErrInfo);

            // 获取工作项id
            string sCandidates = "";
            for (int i = 0; i < oWiTable.RecordNum; i++)
            {
                // 会审工作项不能作为 joint 前项
                if (oWiTable.GetFldValue<int>("WiType", i) == (int)CESEnum_wiType.SessionWi)  // 排除 会签工作项
                    continue;

                Pubfunc.f_appItemToList(oWiTable.GetFldText("WiId", i), ref sCandidates, ",", false);
            }

            // 数据满足条件才返回正式的工作项编号，否则返回空
            if (!oJointTask.IfJointData || string.IsNullOrEmpty(sCandidates))
                return sCandidates;

            string sResultRtIds = "";

            // 如果有数据条件，则若没有数据，返回空
            string sResultRcIds = "";
            // The candidate item ids act as the already-joined ids whose _wi rows are compared
            // against the key.
            _FindPossibleSubOfJoint(oJointTask, sUpdatedIds, currentRcId, sUserId0, sCandidates,
                ref sResultRtIds, ref sResultRcIds);

            if (string.IsNullOrEmpty(sResultRtIds))
                return "";

            // Only after a match are the matched cases merged into currentRcId; the returned value
            // is the matched work-item ids.
            _MergerInTransForm(oJointTask.RtId, sResultRcIds, currentRcId, sUpdatedIds, pTask);
            return sResultRtIds;
        }


        /// <summary>
        /// Compares key field values across work items. For each joint condition, the field's table
        /// gets the alias "T" + table id and the field gets the alias "F" + field id. With two
        /// conditions on fields 5 and 7 of table 3, sFieldIds is "F5,F7" and the second query
        /// selects T3's work-item and record-case ids plus both fields. Both outputs are comma
        /// lists in row order.
        /// </summary>
        private void _FindPossibleSubOfJoint(cWfTask oJointTask, string sUpNewIds, string currentRcId
            , string sUserId0, string sJointedIds, // 已汇合 流程 ids
            ref string sResultWiIds_Rc, ref string sResultRcIds)
        {
            sResultWiIds_Rc = "";
            sResultRcIds = "";

            // Create table variables
            ESRtTables oTables = _ReadRtTable(oJointTask.RtId);
            // The instance created here is replaced on each loop pass by the looked-up table.
            ESRtTable oTable = new ESRtTable();
            ESRtField oField = null;

            string sFields = "";
            string sWhere = "";
            string sTables = "";
            string sFilter = "";
            string sTableName = "";
            string sExtFields = "";

            string sTableIds = "";
            string sFieldIds="";

            ObraVan.cESParams oKeyArgs = new ObraVan.cESParams();
            ObraVan.cESParams oWiArgs = new ObraVan.cESParams();

            List<string> aTables = new List<string>();
            // Combined sql statement: get candidates table, table join filter, other query result
            foreach (CESType_wftJointCond oCond in oJointTask.JointConds)
            {
                oField = oTables.FindFld(oCond.RtfId);
                oTable = oTables.ItemById(oField.RttId);
                sTableName = "T" + oField.RttId;

                Pubfunc.f_appItemToList("F" + oField.Id, ref sFieldIds, ",", false);

                if (!aTables.Contains(sTableName))
                {
                    Pubfunc.f_appItemToList(sTableName, ref sTableIds, ",", false);
                    // Each distinct table adds one "kk=?" filter and one matching sUserId0
                    // parameter, in the same order, so the placeholders line up.
                    Pubfunc.f_appItemToList(sTableName + ".kk=?", ref sFilter," and ",false );
                    DBHelper.SetCol(ref oKeyArgs, "kk", sUserId0, ObraVan.ESDataTypes.adChar, false, null, false);
                    Pubfunc.f_appItemToList(oTable.Name + "_wi as " + sTableName, ref sTables, ",", false);

                    // Only the first table carries the id columns and the IN list of joined item
                    // ids; later tables are tied to it by work-item id further down.
                    if (aTables.Count == 0)
                    {
                        sExtFields = sTableName + ".ExcelServerWiId," + sTableName + ".ExcelServerRcId";

                        string sWiMarks = "";
                        // One placeholder and one parameter are added per comma-separated joined
                        // id, so the IN list length follows sJointedIds.
                        foreach (string sJointedId in sJointedIds.Split(','))
                        {
                            sWiMarks += sWiMarks.Length == 0 ? "?" : ",?";
                            DBHelper.SetCol(ref oWiArgs, "wiId", sJointedId, ObraVan.ESDataTypes.adChar, false, null, false);
                        }
                        sWhere = sTableName + ".ExcelServerWiId in (" + sWiMarks + ")";
                    }

                    aTables.Add(sTableName);
                }


                Pubfunc.f_appItemToList("F" + oField.Id, ref sFields, ",", false);
                Pubfunc.f_appItemToList(sTableName + "." + oField.RealName + " as " + "F" + oField.Id, ref sExtFields, ",", false);

            } // end foreach


            // query from appx
            string sql = "select " + sFields + " from " + sTableIds + " where " + sFilter;

            // The first query runs on the local connection and reads the key fields for sUserId0.
            // Finding no row is an error, not an empty result.
            ObraVan.IESRecordset Rs = m_oDba2Local.ExecQuery(sql, oKeyArgs, null);

            string sStartKey = "";
            using (Rs)
            {
                if (Rs.eof)
                    ThrowError("Error in cProcIns._FindPossibleSubOfJoint: No data in Local DB, " + sql);

                // The start key is the DBHelper.RecAbstract of the F-aliased columns. Each
                // candidate row is later reduced the same way and compared as a string.
                sStartKey = DBHelper.RecAbstract(Rs, sFieldIds, true, ",");

            } // end using


            // other table  
            if (aTables.Count > 1)
            {
                // Every additional table is joined to the first on ExcelServerWiId, so one row
                // describes one work item.
                for (int i = 1; i < aTables.Count; i++)
                    sWhere += " and " + aTables[0] + ".ExcelServerWiId=" + aTables[i] + ".ExcelServerWiId";

            } // end if

            sql = "select " + sExtFields + " from " + sTables + " where " + sWhere;

            // This query runs on the main connection with one parameter per joined id.
            Rs = m_oDba.ExecQuery(sql, oWiArgs, null);
            
            if (Rs.eof)
                ThrowError("Error in cProcIns._FindPossibleSubOfJoint: 候选汇合子项在 _wi 表中无数据, " + sql);

            // Check data
            while (!Rs.eof)
            {
                // Rows whose key fields differ from the start key are skipped. Matching rows add
                // their work-item id and record-case id to the two result lists.
                if (DBHelper.RecAbstract(Rs, sFieldIds, true, ",") != sStartKey)
                {
                    Rs.MoveNext();
                    continue;
                }

                Pubfunc.f_appItemToList(Rs.get_fieldsText("ExcelServerWiId"), ref sResultWiIds_Rc, ",", false);
                Pubfunc.f_appItemToList(Rs.get_fieldsText("ExcelServerRcId"), ref sResultRcIds, ",", false);

                Rs.MoveNext();
            } // end while 
        }


        // 合并流程. 到 joint 中续处理
        private void _MergerInTransForm(string sRtId, string sResultRcIds, string sCurRcId, string sUpdatedIds, cWfTask pT)
        {
            // Merges the matched history cases into the current record case, leaving the current
            // case as the only one left. Nothing happens when no record-case ids were matched.
            if(String.IsNullOrEmpty(sResultRcIds))
                return;

            if (pT == null)
                ThrowError("Error in cProcInst._MergerInTransForm: 未给定接入点任务");

            cWorkflowRepo oWfRepo = new cWorkflowRepo();
            oWfRepo.Connect(m_oDba2Local);
            // Fields already carried by the transfer task that precedes the merge point are
            // excluded from the copy below.
            cWfTask oPreT = oWfRepo.FindPreTransTask(pT.TId);

            if (oPreT == null)
                ThrowError(string.Format("找不到转填到接入点 {0} 之前的转填任务.", pT.TName));

            // Only the first matched record case supplies the values copied into the current case.
            string sHisRcId = sResultRcIds.Split(',')[0];

            // 把现有的 his 数据设置给 current rc
            string sSql = "update t set {0} from {1} as t,{1} as t0 where t.ExcelServerRcId=? and t0.ExcelServerRcId=?";
            ObraVan.cESParams oArgs = new ObraVan.cESParams();
            DBHelper.SetCol(ref oArgs, "rcId", sCurRcId, ObraVan.ESDataTypes.adChar, false, null, false);
            DBHelper.SetCol(ref oArgs, "rcId0", sHisRcId, ObraVan.ESDataTypes.adChar, false, null, false);

            string sql = "";
            string sFields = "";

            ESRtTables oTables = _ReadRtTable(sRtId);

            foreach (ESRtTable oTable in oTables)
            {
                // Only created, simple-style tables are copied, and a table whose fields are all
                // excluded is skipped.
                if (!oTable.Created)
                    continue;

                if (oTable.Style != CESEnum_TabStyle.simple )
                    continue;

                oTable.LoadFields("", false);
                sFields = "";
                foreach (ESRtField oFld0 in oTable.Fields)
                {
                    // 转填任务数据流中已标记的字段不再处理
                    if (oPreT.DataTrans.ContainsId(oFld0.Id))
                        continue;                    

                    if (!string.IsNullOrEmpty(sFields))
                        sFields += ",";

                    // Both format arguments are the same column name, giving "col=t0.col" for
                    // every copied field.
                    sFields += string.Format("{0}=t0.{0}", oFld0.RealName, oFld0.RealName);
                }

                if (string.IsNullOrEmpty(sFields))
                    continue;

                sql = string.Format(sSql, sFields, oTable.RefName);
                m_oDba.ExecSql(ref sql, oArgs);
            } // end foreach


                // The parameters are rebuilt. The current case comes first, for the SET value or
                // the <> test, followed by one parameter per matched case. For matched cases r1,r2
                // this gives "?,?" and arguments [current, r1, r2].
                oArgs.Clear();
                DBHelper.SetCol(ref oArgs, "newRcId", sCurRcId, ObraVan.ESDataTypes.adChar, false, null, false);

                string[] aRcIds = sResultRcIds.Split(',');
                
                string sHisRcIds = "";
                for (int i = 0; i < aRcIds.Length; i++)
                {
                    if (i > 0)
                        sHisRcIds += ",";

                    sHisRcIds += "?";
                    DBHelper.SetCol(ref oArgs, "oldRcId", aRcIds[i], ObraVan.ESDataTypes.adChar, false, null, false);
                }

                // ES_WorkItem 表
                sql = "update ES_WorkItem set rcId=? where RcId in ({1})";
                sql = string.Format(sql, sCurRcId, sHisRcIds );
                m_oDba.ExecSql(ref sql, oArgs);


                foreach (ESRtTable oTable in oTables)
                {
                    if (!oTable.Created)
                        continue;

                    // tables_wi
                    sql = "update {0}_wi set ExcelServerRcId=? where ExcelServerRcId in ({2})";
                    sql = string.Format(sql, oTable.Name, sCurRcId, sHisRcIds );
                    m_oDba.ExecSql(ref sql, oArgs);

                    // 删除记录表，除了这次的
                    sql = "delete {0} where ExcelServerRcId<>? and ExcelServerRcId in ({1})";
                    sql = string.Format(sql, oTable.RecTable.RefName(true), sHisRcIds );
                    m_oDba.ExecSql(ref sql, oArgs);
                }

                // 删除 ES_RepCase 中，除了这次的
                sql = "delete from ES_RepCase where RcId<>? and RcId in ({0})";
                sql = string.Format(sql, sHisRcIds );
                m_oDba.ExecSql(ref sql, oArgs);
        }


        // 复制记录表数据、图片、链接及格式到新的 rc
        private void _CopyTable1_2_Table2(string sRtId, string sToRcId, string sFromRcId = "", string sPId = "")
        {
            // Copies every created record table's rows from sFromRcId to sToRcId, changing only
            // ExcelServerRcId. Pictures, links and cell formats follow when the template has such
            // fields.
            ESRtTables oTables = _ReadRtTable(sRtId);

            string sql = "";
            string sFields = "";
            ObraVan.cESParams oArgs = new ObraVan.cESParams();
            // Parameter order is target case then source case. That matches the select-list
            // placeholder followed by the where placeholder here and in the format insert below.
            DBHelper.SetCol(ref oArgs, "toRcId", sToRcId, ObraVan.ESDataTypes.adChar, false, null, false);
            DBHelper.SetCol(ref oArgs, "fromRcId", sFromRcId, ObraVan.ESDataTypes.adChar, false, null, false);

            foreach (ESRtTable oTable in oTables)
            {
                if (!oTable.Created)
                    continue;

                sFields = oTable.GetFldNames(true);
                sql = "insert into {0}({1},ExcelServerRtId,ExcelServerRcId,ExcelServerWiId,ExcelServerRn,ExcelServerCn) select {1},ExcelServerRtId,?,ExcelServerWiId,ExcelServerRn,ExcelServerCn from {0} where ExcelServerRcId=?";
                sql = string.Format(sql, oTable.RefName, sFields);
                m_oDba.ExecSql(ref sql, oArgs);
            }

            bool bHasPic = false;
            bool bHasLink = false;
            bool bHasFormat = false;
            bool bOther = false;
            string sOther = "";
            // Only the picture, link and format flags decide what else is copied; the other
            // outputs are not used.
            oTables.HasSpecialFld(ref bHasPic, ref bHasLink, ref bOther, ref sOther, ref bHasFormat, ref sOther, ref bOther);

            if (bHasPic)
                ghl.CopyCasePics(sFromRcId, sToRcId, sRtId, sPId, CESEnum_PicOrLink.ePic, "", 0);

            if (bHasLink)
                ghl.CopyCasePics(sFromRcId, sToRcId, sRtId, sPId, CESEnum_PicOrLink.eLink, "", 0);

            if (bHasFormat)
            {
                // Cell formats of the source case are copied to the target case with the
                // database's current time as the update time.
                sql = "insert into ES_CaseFormat(rcId,rtfId,r,c,sh,data,UpdTime) select ?,rtfId,r,c,sh,data,getdate() from ES_CaseFormat where rcId=?";
                m_oDba.ExecSql(ref sql, oArgs);
            }
        }
    
    }  // end class
