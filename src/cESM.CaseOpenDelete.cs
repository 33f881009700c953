/*
 * Deletes cases, undoes workflow steps and opens cases for editing or reading, with the work of
 * each public method done inside a transaction started by BeginTrans and finished by CommitTrans
 * and EndTrans. CaseDelete and CaseDelete_Word split a comma-separated id list, check each case's
 * state, delete its rows from every created related table and record the id in xz.aed so repeated
 * ids are skipped. CaseDelete also saves attachments and runs table rules per case, then runs lock
 * cleanup once through f_attachDelete_fromRules. Undo rolls back one work item, or walks a case's
 * whole chain, then frees auto-ids and purges pending queue rows. CaseOpen checks state and
 * permission, prepares a randomly named work file and field lists, and records the open.
 */
using System;
using System.IO;
using System.Linq;
using ObraVan;
using Newtonsoft.Json.Linq;
using System.Reflection;using System.Collections.Generic;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;

/*!\file cESM.cs

 * \brief ES主用例模块类

 */

public partial class cESM : BaseDBOperator

{
    #region 用例删除

    /// <summary>

    /// 删除用例

    /// </summary>

    /// <param name="rcIds">用例RCID</param>

    /// <param name="rtId">表类型ID</param>

    /// <param name="ruleName">触发的规则名称</param>

    /// <returns>删除用例是否成功</returns>

    public bool CaseDelete(string rcIds, string rtId, ref cSaveResult result, bool inTrans = false, string ruleName = "", bool ignoreLock = false, bool needDecrypt = true)
    {
        // A null or empty list returns success at once, before any login check, transaction or log
        // entry.
        if (string.IsNullOrEmpty(rcIds))
        {
            return true;
        }
        // When inTrans is false, per-call state is reset and the login is checked. When it is true
        // these steps are skipped, and so are the ya calls after the loop and in the finally
        // block.
        if (!inTrans)
        {
            PubClean();
            PubCleanA();
            CheckLoginProc();
        }
        // The related tables are resolved once for the whole batch. Each case later loses its rows
        // in every one of them that has been created.
        ESRtTables rts = Pub_GetRelativeRts(rtId);
        ESRtTableRepo rtr = new ESRtTableRepo();

        // Rules are loaded once, with type "2" and workflow id 0. The same cRules object is passed
        // to f_AttachSave for every case and later to the lock cleanup after the loop.
        cRules rules = f_GetRules(rtId, 2.ToString(), 0);
        ESStdAutoIdRepo stdIdrepo = new ESStdAutoIdRepo();
        // This repository is connected through m_oConnState, but FreeUsed_ below is handed this
        // object's m_oDba explicitly.
        stdIdrepo.Connect(m_oConnState, "", "");

        string userName = "";
        // These locals are filled by CheckState for each case and are reused across loop passes.
        bool hasWi = false, insertNew = false, locked = false, Error = false;
        int kk = 0;
        string sWiId = "", sUserName = "";
        cRepCaseRepo repCaseRepo = new cRepCaseRepo();
        // Joining this object's transaction makes the repository's deletes commit or fail together
        // with the rest of the batch.
        repCaseRepo.JoinTrans(this);
        bool blnTrans = false;
        ClearErr();
        try
        {
            // BeginTrans sets blnTrans, which is then handed to CommitTrans and to EndTrans in the
            // finally block.
            BeginTrans(ref blnTrans);
            //校验锁定失效
            cSaveResult saveResult = new cSaveResult();
            // The split does no trimming. "7,8" yields the ids "7" and "8", and "7, 8" yields "7"
            // and " 8".
            string[] rcIdArr = rcIds.Split(',');
            string rcId = "";
            // The lock-expression pass runs on its own accessor, oDbTmp. It is committed through
            // oDbTmp at the end of that pass, separately from the transaction begun above and
            // before any case is deleted.
            IDBAccessor oDbTmp = DBHelper.CreateDba(m_oConnState, "");
            cTmpRepo tmprepoTmp = new cTmpRepo();
            tmprepoTmp.Connect(oDbTmp);
            // The table template properties for rtId are required. A null result raises an error,
            // which the catch block turns into a false return.
            var tmpProp = tmprepoTmp.GetOne(rtId, CESEnum_KeyName.esById, false, false);
            if (tmpProp == null)
            {
                ThrowError(tmprepoTmp.ErrInfo);
            }
            // For every id in the list, bar is called with the LockExp settings and 0 when
            // IfLockByExp is set, and with the LockDeleteExp settings and 1 when IfLockDeleteByExp
            // is set.
            for (int j = 0; j < rcIdArr.Length; j++)
            {
                rcId = rcIdArr[j];
                if (tmpProp.IfLockByExp)
                {
                    tmprepoTmp.bar(rtId, tmpProp.LockExpSpec, tmpProp.LockExpDependDate, 0, 8, rcId, "");
                }
                if (tmpProp.IfLockDeleteByExp)
                {
                    tmprepoTmp.bar(rtId, tmpProp.LockDeleteExpSpec, tmpProp.LockDeleteExpDependDate, 1, 8, rcId, "");
                }
            }
            // If this separate commit fails, the error ends the method before the main deletion
            // loop starts.
            if (!oDbTmp.CommitTrans())
            {
                ThrowError(oDbTmp.errDescription);
            }

            // Ids already listed in xz.aed are skipped. Because each processed id is appended
            // there, a list such as "5,5" deletes case 5 only once.
            for (int i = 0; i < rcIdArr.Length; i++)
            {
                rcId = rcIdArr[i];
                if(!Pubfunc.f_itemExists(rcId,xz.aed,","))
                {
                    //Check whether the rc is deleted by others
                    repCaseRepo.CheckState(rcId, ref userName, ref userName, ref hasWi, ref sWiId, ref sUserName, ref locked, ref insertNew, ref Error, ref kk);

                    // A case that is not locked, or whose state check reported an error, stops the
                    // whole batch unless ignoreLock is true. With ignoreLock the case is deleted
                    // anyway.
                    if (!locked || Error)
                    {
                        if (!ignoreLock)
                        {
                            ThrowError(53109);
                        }

                    }

                    //check wi
                    if (hasWi)
                    {
                        // A case tied to a work item always stops the batch, even when ignoreLock
                        // is set, and the work item id is reported in the error.
                        ThrowError(24302, sWiId);
                    }

                    // The id is recorded before attachments and rules run, so later entries of
                    // this list that repeat it are skipped.
                    Pubfunc.f_appItemToList(rcId, ref xz.aed, ",");

                    //保存附件
                    cRules rulesL = rules;
                    // Copies are taken into locals for the call below. The final argument, (i >
                    // 0), is false only for the entry at index 0 of the list.
                    string _rtId = rtId;
                    string _rcId= rcId;
                    string _wiId = "";
                    Enum_DataIn _inWho= Enum_DataIn.eDataInServerDB;
                    // Server-side data is requested through eDataInServerDB, and !inTrans is
                    // passed on so the save follows the same ownership as this call.
                    f_AttachSave(ref saveResult, rulesL, _rtId, _rcId, ref userName, _wiId, xb.UserId, 0, "", false, !inTrans,_inWho, "",(i>0));

                    // The ids that each attachment save asks to re-save are merged into the
                    // caller's result, which accumulates them across the whole batch.
                    Pubfunc.f_appItemToList(saveResult.ReSaveRcIds, ref result.ReSaveRcIds, ",");

                    //run rules
                    f_attachDelete_fromRuleId(rtId, rcId, 0, false, null, true);

                    //del case
                    repCaseRepo.qr(rcId);
                    // Related tables that have not been created are skipped. Rows are removed only
                    // from tables whose Created flag is set.
                    foreach (ESRtTable rt in rts)
                    {
                        if (rt.Created)
                        {
                            // rtr.cow runs on m_oDba, so these deletes belong to the same
                            // transaction as the case deletion.
                            rtr.cow(rt, m_oDba, rcId, false);
                        }
                    }

                    //free stdAutoID
                    if (!stdIdrepo.FreeUsed_(this.m_oDba, rcId, ""))
                    {
                        // If auto-ids cannot be freed, the remaining cases are not processed, and
                        // the catch block reports the failure.
                        ThrowError(stdIdrepo.ErrInfo);
                    }

                    //log action

                    if (string.IsNullOrEmpty(ruleName))
                    {
                        // Without a rule name, the log text is message 53134 followed by the user
                        // name returned by CheckState.
                        DBHelper.LogAction(m_oDba, m_oConnState, ComTool.GetErrMsg(53134), ComTool.GetErrMsg(53134) + ":" + sUserName, rtId, rcId, "", CESEnum_LogType.UserOperation);
                    }
                    else
                    {
                        // When a rule triggered the delete, message 53142 built with ruleName is
                        // appended in parentheses, for example "<53134 text>(<53142 text with
                        // ruleName>)".
                        DBHelper.LogAction(m_oDba, m_oConnState, ComTool.GetErrMsg(53134) + string.Format("({0})", ComTool.GetErrMsg(53142, ruleName)), ComTool.GetErrMsg(53134) + ": " + sUserName, rtId, rcId, "", CESEnum_LogType.UserOperation);
                    }
                    // A Del entry is queued for each case that was actually deleted.
                    f_AddSyncQueue(CESEnum_SyncQueueOp.Del, st.db, rtId, rcId);
                }
            }
            // After the loop, lock cleanup for all loaded rules runs once for the batch. ya.bxa is
            // then given the full original list, including ids that were skipped.
            if (!inTrans)
            {
                // The rules here are the ones loaded at the start of the method, not a per-case
                // set.
                f_attachDelete_fromRules(rules);
                ya.bxa(rcIds);
            }
            // The commit result becomes the return value. ya.byi and ya.bxd run only after a
            // successful commit, and only when inTrans is false.
            bool blnReturn = CommitTrans(ref blnTrans);
            if (!inTrans)
            {
                if (blnReturn)
                {
                    
                    // These two calls are made in this order and never run after a failed commit.
                    ya.byi();
                    ya.bxd();
                }
            }
            // Returns true only when the commit succeeded.
            return blnReturn;
        }
        catch (Exception ex)
        {
            // Every exception, including those raised through ThrowError, ends here. It is wrapped
            // with code 53104 and the method returns false.
            SetErr(53104, ex.Message);
            return false;
        }
        finally
        {
            // EndTrans runs on every path. ya.bxe also runs on every path when inTrans is false,
            // whether the commit succeeded or not.
            EndTrans(blnTrans);
            if (!inTrans)
            {
                // This runs after success as well as after failure, unlike ya.byi and ya.bxd.
                ya.bxe();
            }
        }
    }


    /// <summary>
    /// 删除表中存储的带附件的WORD
    /// </summary>
    /// <returns></returns>
    public bool CaseDelete_Word(string rcIds, string rtId, bool inTrans = false)
    {
        //不调用f_AttachSave()

        if (string.IsNullOrEmpty(rcIds))
        {
            // A null or empty list returns success without a login check or a transaction.
            return true;
        }
        if (!inTrans)
        {
            // Only the login check depends on inTrans here; unlike CaseDelete, PubClean and
            // PubCleanA are not called.
            CheckLoginProc();
        }
        // The list is split as in CaseDelete, with no trimming of the ids.
        string[] rcIdArr = rcIds.Split(',');

        // This method uses Pub_GetRelativeRtsAll, whereas CaseDelete uses Pub_GetRelativeRts.
        ESRtTables rts = Pub_GetRelativeRtsAll(rtId);
        ESRtTableRepo rtr = new ESRtTableRepo();

        // The same locked variable is passed for two ref slots of CheckState below, and its value
        // is never tested in this method.
        string userName = "";
        bool hasWi = false, locked = false;
        int kk = 0;
        string sWiId = "", sUserName = "";
        cRepCaseRepo repCaseRepo = new cRepCaseRepo();
        // The repository joins this object's transaction, so its deletes commit together with the
        // rest.
        repCaseRepo.JoinTrans(this);

        bool blnTrans = false;
        ClearErr();
        try
        {
            // The transaction is begun before the loop, and blnTrans is handed to CommitTrans and
            // EndTrans.
            BeginTrans(ref blnTrans);
            // saveResult is created but not passed on, since this method does not call
            // f_AttachSave.
            cSaveResult saveResult = new cSaveResult();
            string rcId = "";
            for (int i = 0; i < rcIdArr.Length; i++)
            {
                rcId = rcIdArr[i];
                // Only ids missing from xz.aed are handled. Compared with CaseDelete, there is no
                // lock check, no attachment save, no rule run, no auto-id release and no
                // sync-queue entry.
                if (!Pubfunc.f_itemExists(rcId, xz.aed, ","))
                {
                    //Check whether the rc is deleted by others
                    repCaseRepo.CheckState(rcId, ref userName, ref userName, ref hasWi, ref sWiId, ref sUserName, ref locked, ref locked, ref kk);

                    //check wi
                    if (hasWi)
                    {
                        // A case tied to a work item stops the whole batch.
                        ThrowError(24302, sWiId);
                    }

                    //del case
                    repCaseRepo.qr(rcId);
                    // As in CaseDelete, rows are removed only from related tables that have been
                    // created.
                    foreach (ESRtTable rt in rts)
                    {
                        if (rt.Created)
                        {
                            // rtr.cow runs on m_oDba, inside this method's transaction.
                            rtr.cow(rt, m_oDba, rcId, false);
                        }
                    }
                    
                    //log action
                    DBHelper.LogAction(m_oDba, m_oConnState, ComTool.GetErrMsg(53134), ComTool.GetErrMsg(53134) + ":" + sUserName, rtId, rcId, "", CESEnum_LogType.UserOperation);
                    // The id is recorded only after the deletion and the log entry, whereas
                    // CaseDelete records it before its per-case work.
                    Pubfunc.f_appItemToList(rcId, ref xz.aed, ",");
                }
            }
            if (!inTrans)
            {
                // ya.bxa receives the full original list, including ids that were skipped.
                ya.bxa(rcIds);
            }
            // ya.byi and ya.bxd below run only after a successful commit, and only when inTrans is
            // false.
            bool blnReturn = CommitTrans(ref blnTrans);
            if (!inTrans)
            {
                if (blnReturn)
                {
                    
                    ya.byi();
                    ya.bxd();
                }
            }
            // Returns true only when the commit succeeded.
            return blnReturn;
        }
        catch (Exception ex)
        {
            // Any exception is wrapped with code 53104 and turns into a false return.
            SetErr(53104, ex.Message);
            return false;
        }
        finally
        {
            // EndTrans always runs, and ya.bxe runs on every path when inTrans is false.
            EndTrans(blnTrans);
            if (!inTrans)
            {
                ya.bxe();
            }
        }
    }

    /// <summary>

    /// 调用删除附件的规则

    /// </summary>

    /// <param name="delRules"></param>

    void f_attachDelete_fromRules(Dictionary<string, cRules> delRules)
    {
        // An empty dictionary does nothing.
        if(delRules.Count==0)
        {
            return;
        }
        // A single rule set is passed straight to the cRules overload, with no copy made.
        if(delRules.Count==1)
        {
            f_attachDelete_fromRules(delRules.First().Value);

            return;
        }
        // Several sets are merged into one cRules keyed by RuleId, keeping the first occurrence of
        // each id. For example, sets {A, B} and {B, C} give A, B, C, so a shared rule's cleanup
        // runs once.
        cRules tmp_ = new cRules();

        foreach (cRules v in delRules.Values)
        {
            foreach (cRuleBase rule in v)
            {
                if (!tmp_.ContainsKey(rule.RuleId))
                {
                    tmp_.Add(rule.RuleId, rule, 0);
                }
            }
        }
        // tmp_ is a cRules, so this call resolves to the cRules overload, not back to this method.
        f_attachDelete_fromRules(tmp_);

    }
    /// <summary>
    /// 调用删除附件的规则
    /// </summary>
    /// <param name="delRules"></param>
    void f_attachDelete_fromRules(cRules delRules)
    {
        // A null or empty rule collection does nothing.
        if (delRules == null)
        {
            return;
        }
        if (delRules.Count == 0)
        {
            return;
        }
        // These lists accumulate across all qualifying rules and are used after the loop.
        // sql_fordellock, sql_forClearChgFlag and rc_ids are rebuilt for each rule.
        string rule_id_del = "";
        string sql_fordellock = "", sql_forClearChgFlag = "";          
        cESParams parAll = new cESParams();
        string sql_fordellock1 = "";
        string t_id_del = "";
        string rule_id_inw="";
        string dataInForExp = "";
        string dataInw = "";
        string rc_ids = "";
        foreach(cRuleBase r in delRules)
        {
            // Only eRuleUpd and eRuleInsDetail rules are considered, and only those with guk set
            // run SQL or contribute to the lists.
            if((r.RuleType== Enum_RuleType.eRuleUpd)||(r.RuleType==Enum_RuleType.eRuleInsDetail))
            {
                Pubfunc.f_appItemToList(r.RuleId, ref rule_id_del, ",");

                if (r.guk)
                {
                    // f_mergeSet adds each rule's comma lists into the running lists handed to
                    // tmpR and tmpnr after the loop.
                    Pubfunc.f_mergeSet(r.alt, ref sql_fordellock1, ',');
                    Pubfunc.f_mergeSet(r.alu, ref t_id_del, ',');
                    Pubfunc.f_mergeSet(r.alv, ref rule_id_inw, ',');
                    Pubfunc.f_mergeSet(r.als, ref dataInForExp, ',');
                    Pubfunc.f_mergeSet(r.alw, ref dataInw, ',');


                    // rc_ids for this rule starts from alt, and then alu, alv, als and alw are
                    // merged into it.
                    rc_ids = r.alt;
                    Pubfunc.f_mergeSet(r.alu, ref rc_ids, ',');
                    Pubfunc.f_mergeSet(r.alv, ref rc_ids, ',');
                    Pubfunc.f_mergeSet(r.als, ref rc_ids, ',');
                    Pubfunc.f_mergeSet(r.alw, ref rc_ids, ',');


                    // Each id is wrapped in single quotes. "a,b" becomes "'a','b'" and "a" becomes
                    // "'a'".
                    rc_ids = "'" + rc_ids.Replace(",", "','") + "'";

                    // Both SQL templates come from attributes of the rule spec, and each is empty
                    // when its attribute is absent.
                    sql_fordellock = Pubfunc.getNodeAttr(r.RuleSpec, "sqlForLock", "");
                    sql_forClearChgFlag = Pubfunc.getNodeAttr(r.RuleSpec, "sqlClearChg", "");

                    // With more than one quoted id, "=" directly followed by the rtId variable is
                    // rewritten to " in (" plus the variable plus ")". The substitution below then
                    // gives "in ('a','b')", while a single id keeps "='a'".
                    if (rc_ids.IndexOf(',') > 0)
                    {
                        sql_fordellock = sql_fordellock.Replace(string.Format("={0}", RulePubFunc.cst_SysVar_RtId), string.Format(" in ({0})", RulePubFunc.cst_SysVar_RtId));
                    }
              
                    // The rtId system variable is replaced with the quoted list.
                    sql_fordellock = sql_fordellock.Replace(RulePubFunc.cst_SysVar_RtId, rc_ids);


                    // The "<destrtid>" placeholder gets the same quoted list.
                    sql_fordellock = sql_fordellock.Replace("<destrtid>", rc_ids);

                    // The statement runs on m_oDba with an empty parameter set, inside the
                    // caller's transaction.
                    m_oDba.ExecSql(ref sql_fordellock, parAll);


                    // The clear-change SQL gets the same substitution but no "=" to "in" rewrite.
                    // It is run through m_f_clearchangeflag with the rule's destination table
                    // name.
                    sql_forClearChgFlag= sql_forClearChgFlag.Replace(RulePubFunc.cst_SysVar_RtId, rc_ids);
                    m_f_clearchangeflag(sql_forClearChgFlag,r.DtNameDest);


                }
            }

        }

        {
            // After all rules are processed, the merged lists go to a cTmpRepo joined to this
            // transaction. Each call is made only when its list is non-empty.
            cTmpRepo tmpR = new cTmpRepo();
            tmpR.JoinTrans(this);
            if (!string.IsNullOrEmpty(sql_fordellock1))
            {
                tmpR.bbg(sql_fordellock1);
            }
            if (!string.IsNullOrEmpty(t_id_del))
            {
                tmpR.bbl(t_id_del);
            }
            if (!string.IsNullOrEmpty(dataInw))
            {
                tmpR.bbk(dataInw);
            }

            if (!string.IsNullOrEmpty(rule_id_inw))
            {
                // The rule_id_inw list goes to a separate notice repository, also joined to this
                // transaction.
                ESTmpNoticeRepo tmpnr = new ESTmpNoticeRepo();
                tmpnr.JoinTrans(this);
                tmpnr.cxg(rule_id_inw);
            }

        }

    }

    /// <summary>

    /// 执行表上的规则

    /// </summary>

    /// <param name="tRId">表类型ID</param>

    /// <param name="rcId">case ID</param>

    /// <param name="dType">规则类型</param>

    void f_attachDelete_fromRuleId(string tRId, string rcId, int dType = 0, bool bRuleCol = false, cRules ruleColA = null, bool bOpenByRules = true)
    {
        // A supplied rule collection is used as is. Otherwise rules are loaded for the table id,
        // dType and bRuleCol on a separate connection, and a null load raises an error. CaseDelete
        // passes dType 0, and the undo path passes the workflow id.
        cRules rColT = ruleColA;
        if (rColT == null)
        {
            cRuleBaseRepo ra = new cRuleBaseRepo();
            ra.Connect(m_oConnState, "", "");
            rColT = ra.aos(tRId, dType, bRuleCol);
            if (rColT == null)
            {
                ThrowError(ra.ErrInfo);
            }
        }

        // With no rules, the method returns before any agent is created.
        if (rColT.Count == 0)
        {
            return;
        }

        // The existing xg agent is reused when set. Otherwise a new one is connected with
        // m_sLocalDbKey.
        cRuleAgent agent = xg;
        if (agent == null)
        {
            agent = new cRuleAgent();
            agent.Connect(m_oConnState, "", m_sLocalDbKey);
        }

        // Each rule spec runs against m_oDba for the given case, in collection order, with
        // bOpenByRules passed through.
        foreach (cRuleBase rule in rColT)
        {
            agent.ajz(this.m_oDba, rule.RuleSpec, rcId,bOpenByRules);
        }
    }
    #endregion

    #region Undo
    /// <summary>

    /// 撤消（不支持“恢复”）

    /// </summary>

    /// <param name="wiId">工作项ID</param>

    /// <param name="delWiIds">被删除的工作项ids</param>

    /// <param name="delRcIds">被删除的案例rcIds</param>

    /// <param name="wiSet">工作项集合</param>

    /// <param name="saveResult">保存结果集</param>

    /// <param name="undoAllNextSteps">是否撤销所有后续工作项</param>

    /// <returns>是否撤销成功</returns>

    public bool Undo(string wiId, ref string delWiIds, ref string delRcIds, ref cSaveResult saveResult, bool undoAllNextSteps = false, cWorkItems wiSet = null)
    {
        // hasLock keeps the result of CheckLoginProc. It decides whether ya.byi and ya.bxd run
        // after the commit and whether ya.bxe runs on failure.
        bool blnTrans = false;
        bool hasLock = false;

        ClearErr();
        try
        {
            // xj is cleared before any undo work, so the lock cleanup at the end sees only entries
            // added during this call.
            xl.gin();
            this.xj.Clear();
            PubCleanA();
            hasLock= CheckLoginProc();
            BeginTrans(ref blnTrans);
            // With undoAllNextSteps, the whole chain of the work item's case is undone. Otherwise
            // only this work item is checked back in.
            if (undoAllNextSteps)
            {
                undoAllNextSteps_(wiId, ref delWiIds, ref delRcIds, ref wiSet, ref saveResult);
            }
            else
            {
                f_OneStepWorkItem_Checkin_Undo(wiId, ref delWiIds, ref delRcIds, ref wiSet, ref saveResult, true, true, false, "");
            }

            //write log
            cWorkItem wi = wiSet.Item(wiId);

            // The work item is looked up in the wiSet left by the undo step. Its table id goes
            // into an Undo sync entry together with the undoAllNextSteps flag.
            f_AddSyncQueue(CESEnum_SyncQueueOp.Undo, st.db, wi.RtId, "", wiId, "", "", undoAllNextSteps);

            // Messages 35527 and 35528 build the log text, the second combining wiId and the work
            // item description.
            DBHelper.LogAction(m_oDba, m_oConnState,
                GetErrMsg(35527)
                , GetErrMsg(35528, wiId + ":" + wi.Desc)
                , wi.RtId, wi.RcId, wiId, CESEnum_LogType.UserOperation);

            //del wis

            if (!string.IsNullOrEmpty(delWiIds))
            {
                // Only when work items were removed are their auto-ids freed, with an empty case
                // id, and their queued message rows purged.
                ESStdAutoIdRepo stdIdrepo = new ESStdAutoIdRepo();
                stdIdrepo.JoinTrans(this);
                stdIdrepo.FreeUsed_(this.m_oDba, "", delWiIds);
                f_DelSqSend_DelImqByWiIds(delWiIds, m_oDba);
            }

            //clean lock
            f_attachDelete_fromRules(xj);

            //save
            ya.bxa(delRcIds);
            // The steps that follow run only when the commit succeeded.
            bool blnReturn = CommitTrans(ref blnTrans);

            if (blnReturn)
            {
                // ya.byi and ya.bxd run only when the login check reported a lock.
                if (hasLock)
                {
                    
                    ya.byi();
                    ya.bxd();
                }
                
                // A delete-work-item notification is sent only after a successful commit.
                cIMA.SendMsgNotify(st, CESEnum_IMesop.esopDelWi);

                // The rules agent receives wiId alone when nothing was deleted. Otherwise it
                // receives the deleted ids plus wiId, for example "12,13" and "10" give
                // "12,13,10".
                sendMsgToRulesAgent(wiId, "", string.IsNullOrEmpty(delWiIds) ? wiId : delWiIds + "," + wiId);
            }
            return blnReturn;
        }
        catch (Exception e)
        {
            // The message is prefixed with "Error in cESM.Undo: ". ya.bxe runs only when hasLock
            // is set, and the transaction is rolled back explicitly before EndTrans runs in
            // finally.
            SetErr("Error in cESM.Undo: " + e.Message, CESEnum_ErrType.Customed);
            if (hasLock)
            {
                ya.bxe();
            }
            RollbackTrans(ref blnTrans);
            
            return false;
        }
        finally
        {
            EndTrans(blnTrans);
        }
    }

    /// <summary>
    /// When no work item set is supplied, one is loaded by xl.gif. A failed load raises an error
    /// only when onlyCheckInDataFile is true; otherwise the method continues with whatever the set
    /// holds. The chain walk calls this with false.
    /// </summary>
    void f_OneStepWorkItem_Checkin_Undo(string wiId, ref string delWiIds, ref string delRcIds,
        ref cWorkItems wiSet, ref cSaveResult saveResult, bool checkout = false, bool onlyCheckInDataFile = true, bool bOpen = false,string taskTitle="")
    {
        bool wiSetSupplied;

        if (wiSet == null)
        {
            wiSet = new cWorkItems();
            wiSetSupplied = xl.gif(wiId, ref wiSet);

            if (onlyCheckInDataFile && !wiSetSupplied)
            {
                ThrowError(xl.ErrInfo);
            }
        }

        // The work item must be in wiSet. It supplies the table id, case id, workflow task id and
        // task name used below.
        cWorkItem wi_del = wiSet.Item(wiId);
        string rtId = wi_del.RtId;
        string rcId = wi_del.RcId;
        int wfId = wi_del.TId;
        string wfName = wi_del.TName;

        // Rules with type "2" are loaded for this workflow id. Attachments are saved and table
        // rules are run with the same id before the work item is removed.
        cRules rulesL = f_GetRules(rtId, 2.ToString(), wfId);
        f_AttachSave(rulesL, rtId, rcId, ref delWiIds, ref saveResult, taskTitle, xb.UserId, wfId, wfName, false, true, Enum_DataIn.eDataInServerDB, "");
        f_attachDelete_fromRuleId(rtId, rcId, wfId, false, null, true);

        // xl.gij removes the work item and fills the deleted work item and case lists. A false
        // result raises its error.
        if (!xl.gij(wi_del, ref wiSet, ref delWiIds, ref delRcIds, bOpen))
        {
            ThrowError(xl.ErrInfo);
        }
    }

    /// <summary>

    /// 对于中间断开型表，以工作流发起人的所有工作项为撤消对象

    /// </summary>

    /// <param name="wiId">工作项ID</param>

    /// <param name="wiIdsDel">被删除的工作项</param>

    /// <param name="delRcIds">被删除的案例rcIds</param>

    /// <param name="wiSet">工作项集合</param>

    /// <param name="saveResult">保存结果集</param>

    void undoAllNextSteps_(string wiId, ref string wiIdsDel, ref string delRcIds, ref cWorkItems wiSet, ref cSaveResult saveResult)
    {
        // The case of the requested work item seeds wiIdTmp, which grs fills with a comma list
        // that the loop compares against that case id.
        string rcId = xl.gki(wiId).RcId;
        string wiIdTmp = "";
        string wiIdsOut = "";
        cWorkItemRepo wis = new cWorkItemRepo();
        wis.JoinTrans(this);

        wiIdTmp = rcId;
        wis.grs(rcId, ref wiIdTmp);
        string[] wItArr = wiIdTmp.Split(',');
        // The list is walked from last to first. Each entry's work items are loaded into a fresh
        // wiSet, and entries with none are skipped.
        for (int i = wItArr.Length - 1; i >= 0; i--)
        {
            wiSet = new cWorkItems();
            wis.grr(wItArr[i], ref wiIdsOut, ref wiSet);
            if (wiSet.Count == 0)
            {
                continue;
            }

            // Entries other than the starting case are deleted through DeleteProc and added to
            // delRcIds as case ids.
            if (wItArr[i] != rcId)
            {
                DeleteProc(wItArr[i], ref wiIdsDel, ref saveResult, true);
                Pubfunc.f_appItemToList(wItArr[i], ref delRcIds, ",");
            }
            else
            {
                // For the starting case, all of its work item ids are gathered into a comma list,
                // in the set's order.
                string iwId = "";
                for (int k = 0; k < wiSet.Count; k++)
                {
                    Pubfunc.f_appItemToList(wiSet.Item(k).WiId, ref iwId, ",");
                }
                string[] wiIds = iwId.Split(',');
                cWorkItem swi = null;
                for (int j = 0; j < wiIds.Length; ++j)
                {
                    // Work items already deleted earlier in this walk are skipped.
                    if (!Pubfunc.f_itemExists(wiIds[j], wiIdsDel, ","))
                    {
                        if (wiSet.ContainsKey(wiIds[j]))
                        {
                            swi = wiSet.Item(wiIds[j]);
                            // Work items that are not completed only have State1 reset to Normal.
                            // Completed ones are undone one step at a time against the same wiSet.
                            if (swi.State != CESEnum_wiState.wiState_Com)
                            {
                                swi.State1 = CESEnum_wiState1.wiState_Normal;
                            }
                            else
                            {
                                f_OneStepWorkItem_Checkin_Undo(swi.WiId, ref wiIdsDel, ref delRcIds, ref wiSet, ref saveResult, true, false);

                                //跳过已作为根wi加入到wiSet下的工作项
                                if (swi.WiId == wiId)
                                {
                                    // The walk over the starting case ends as soon as the
                                    // requested wiId itself has been undone.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    #endregion

    #region 附属方法

    /// <summary>
    /// Returns whatever xl.gig reports for the work item, with no login check or transaction here.
    /// </summary>
    public bool NextStepsHasCom(string wiId)
    {
        // Delegates directly to xl.gig.
        return xl.gig(wiId);
    }

    /// <summary>
    /// Removes pending rows tied to the given ids from three queue tables: SMS by RelaId, mail by
    /// WiId and IM by SourceId. Each is limited to the current app id.
    /// </summary>
    void f_DelSqSend_DelImqByWiIds(string oneKindOfIds,IDBAccessor dba)
    {
        //处理ES_SmQSend和ES_MailQ（短信队列和邮件队列）
        string[] ids = oneKindOfIds.Split(',');
        // One BOTable is reused for all three tables and joined to this transaction, so the
        // removals commit together with the Undo.
        BOTable smsendBo = new BOTable();
        smsendBo.JoinTrans(this);
        smsendBo.SetTableName("ES_SmQSend", "", "", "", "ESSystem");
        smsendBo.AddField("AppId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        smsendBo.AddField("SmType", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        smsendBo.AddField("State", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        smsendBo.AddField("RelaId", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        // SMS rows must match the login's app id, SmType 1 and State 1.
        smsendBo.SetFilter("AppId", m_oConnState.loginInfo.appId);
        smsendBo.SetFilter("SmType", 1);
        smsendBo.SetFilter("State", 1);
        int num = 0;
        // j is used only by the third loop.
        int j = 0;
        // Ids are deleted in batches. The first id of a batch replaces the RelaId filter with an
        // "in" list, the following ones are appended, and a delete runs at 2000 ids or at the last
        // id. For example, 4500 ids give deletes of 2000, 2000 and 500.
        for (int i = 0; i < ids.Length; i++)
        {
            if (num == 0)
            {
                smsendBo.SetFilter("RelaId", ids[i], "in");
            }
            else
            {
                smsendBo.AddValue2Filter("RelaId", ids[i]);
            }
            num++;
            if (num == 2000 || i == ids.Length - 1)
            {
                // A failed batch delete raises an error, which the calling Undo catches.
                if (!smsendBo.Delete(true, 0, -1))
                {
                    ThrowError(smsendBo.ErrInfo);
                }
                // Resetting num makes the next id start a new "in" filter instead of extending the
                // old one.
                num = 0;
            }
        }
        // Mail rows are matched by WiId, with EmType 1 and State 0, using the same batching.
        smsendBo.SetTableName("ES_MailQ", "", "", "", "ESSystem");
        smsendBo.AddField("AppId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        smsendBo.AddField("EmType", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        smsendBo.AddField("State", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        smsendBo.AddField("WiId", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        smsendBo.SetFilter("AppId", m_oConnState.loginInfo.appId);
        smsendBo.SetFilter("EmType", 1);
        smsendBo.SetFilter("State", 0);
        num = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            if (num == 0)
            {
                smsendBo.SetFilter("WiId", ids[i], "in");
            }
            else
            {
                smsendBo.AddValue2Filter("WiId", ids[i]);
            }
            num++;
            if (num == 2000 || i == ids.Length - 1)
            {
                if (!smsendBo.Delete(true, 0, -1))
                {
                    ThrowError(smsendBo.ErrInfo);
                }
                num = 0;
            }
        }

        //处理ES_ImQ
        smsendBo.SetTableName("ES_ImQ", "", "", "", "ESSystem");
        // IM rows are matched by SourceId with State 0 only, using the same batching.
        smsendBo.AddField("AppId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        smsendBo.AddField("State", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        smsendBo.AddField("SourceId", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        smsendBo.SetFilter("AppId", m_oConnState.loginInfo.appId);
        smsendBo.SetFilter("State", 0);
        num = 0;
        for (j = 0; j < ids.Length; j++)
        {
            if (num == 0)
            {
                smsendBo.SetFilter("SourceId", ids[j], "in");
            }
            else
            {
                smsendBo.AddValue2Filter("SourceId", ids[j]);
            }
            num++;
            if (num == 2000 || j == ids.Length - 1)
            {
                if (!smsendBo.Delete(true, 0, -1))
                {
                    ThrowError(smsendBo.ErrInfo);
                }
                num = 0;
            }
        }
    }

    #endregion

    #region 案例打开
    /// <summary>

    /// 案例打开， 如果wiId不为空，则表示并行发起时后续工作项打开

    /// </summary>

    /// <param name="rcId">案例ID</param>

    /// <param name="readOnly">是否只读打开</param>

    /// <param name="wiId">工作项ID</param>

    /// <param name="noCheckAuth">是否校验权限</param>

    /// <returns></returns>

    public bool CaseOpen(ref cOpenResult result, string rcId, bool readOnly, string wiId = "", bool noCheckAuth = false, bool noError = false, bool getFile = false, string localPath = "", bool onlyShowCompletedFlds = false, bool IgnoreNfsErr = false, bool enableShareDoc = false, bool forExport = false)
    {
        // Error and state are reset on every call. When auth checks are on, a user id of 0 is
        // rejected.
        ClearErr();
        PubClean(); PubCleanA();
        if (!noCheckAuth && xb.UserId == 0)
        {
            ThrowError(53168);
        }

        #region c1

        // A non-empty wiId means a follow-up work item is being opened rather than the case
        // itself.
        bool isNextStep = !string.IsNullOrEmpty(wiId);

        #endregion

        cRepCaseRepo repCaseRepo = new cRepCaseRepo();
        repCaseRepo.JoinTrans(this);

        cRepCase repCase = null;
        cWorkItemRepo wis = null;
        cWorkItem wi = null;

        // The case state is loaded first, and its table id is stored in result at once so that
        // el.gba in finally has it.
        repCaseRepo.CheckState(rcId, ref repCase);

        result.rtId = repCase.RtId;
        result.locked = repCase.Locked;

        // Opening for edit without wiId is refused when the case is already bound to a work item.
        if (!string.IsNullOrEmpty(repCase.WiId) && !isNextStep && !readOnly)
        {
            ThrowError(53112 + (readOnly ? 0 : 1));
        }

        bool wiIsTempSaved = false;
        bool useNfsServer = false;

        string rangeStr = "";
        // For a follow-up item, gse checks that the user may open wiId in this mode and returns
        // the item. With noCheckAuth, gru loads it directly.
        if (isNextStep)
        {
            wis = new cWorkItemRepo();
            wis.JoinTrans(this);

            if (!noCheckAuth)
            {

                if (!wis.gse(wiId, xb.UserId, readOnly, ref wi))
                {
                    ThrowError(53114 + (readOnly ? 0 : 1));
                }
            }
            else
            {
                wi = wis.gru(wiId);
            }

            // Work item settings are copied into the result for the caller.
            result.piId = wi.PiId;
            result.wftId = wi.TId;
            result.wftName = wi.TName;
            result.isFirst = wi.First;
            result.logoutAfterCommit = wi.LogoutAfterCommit;
            result.saveRetData = wi.SaveRetData;
            result.taskReadOnly = wi.IfReadOnly;

            // The item counts as temp-saved when it is completed, or new and saved, or new and
            // sent back with First > 0, or new and normal with First == 1. For example, New, Back
            // and First 0 gives false.
            wiIsTempSaved = wi.State == CESEnum_wiState.wiState_Com
                || (wi.State == CESEnum_wiState.wiState_New && wi.State1 == CESEnum_wiState1.wiState_Save)
                || (wi.State == CESEnum_wiState.wiState_New && wi.State1 == CESEnum_wiState1.wiState_Back && wi.First > 0)
                || (wi.State == CESEnum_wiState.wiState_New && wi.State1 == CESEnum_wiState1.wiState_Normal && wi.First == 1);

            // A temp-saved item is confirmed only if a created simple-style related table has a
            // row for wiId in its "_wi" table.
            if (wiIsTempSaved)
            {
                ESRtTables trts = Pub_GetRelativeRts(repCase.RtId);
                string caseFid = "";
                foreach (ESRtTable rt in trts)
                {
                    if (rt.Style == CESEnum_TabStyle.simple && rt.Created)
                    {
                        // Each segment is added with fresh {0} and {1} placeholders and the whole
                        // string is formatted again. Earlier segments keep their filled values, so
                        // two tables T1 and T2 give a query over [T1_wi] union all [T2_wi].
                        if (caseFid == "")
                            caseFid = "select ExcelServerRCID from [{0}_wi] where ExcelServerWiId='{1}'";
                        else
                            caseFid += " union all select ExcelServerRCID from [{0}_wi] where ExcelServerWiId='{1}'";
                        // Single quotes in wiId are doubled before it goes into the SQL text.
                        caseFid = string.Format(caseFid, rt.Name, wiId.Replace("'", "''"));
                    }
                }
                // With no qualifying table, the state-based value stands. Otherwise the flag is
                // true only if the query returned a row.
                if (!string.IsNullOrEmpty(caseFid))
                {
                    cESParams backTrac = new cESParams();
                    IESRecordset srTrac = m_oDba.ExecQuery(caseFid, backTrac);
                    wiIsTempSaved = !srTrac.eof;
                }
            }

            // A read-only open always reports the item as not temp-saved.
            result.wiIsTempSaved = readOnly?false: wiIsTempSaved;
        }
        else if (!noCheckAuth)
        {
            // Without wiId and with auth checks on, cACMgr.ol checks access and fills rangeStr.
            // useNfsServer is set only on this path, and both values go to m_GetHideFlds.
            cACMgr acm = new cACMgr();
            acm.Connect(st, "", m_sLocalDbKey, "");
            useNfsServer = true;
            

            if (!acm.ol(ref rangeStr, repCase.RtId, rcId, xb.UserId, readOnly, null))
            {
                ThrowError(53112 + (readOnly ? 0 : 1));
            }
        }

        // An edit open of a case opened by another user raises an error. The exceptions are a
        // follow-up task that is read-only, or sharing enabled with qe other than 1.
        if (!readOnly && repCase.Opened && repCase.qd != xb.UserId)
        {
            if (!isNextStep || (isNextStep && !wi.IfReadOnly))
            {
                if (!enableShareDoc || (enableShareDoc&&repCase.qe==1))
                {
                    ThrowError(53108, repCase.OpenByName);
                }
            }
        }

        // yb is kept in a field so that el.gba in finally receives the same value.
        yb = el.gaz(ref m_oConnState, m_oConnState.db, "", xb.UserId);
        bool blnTrans = false;
        try
        {
            // For edits, m_bOpenCheckByCloud runs when sharing is on, the case is not opened, or
            // it is opened for a follow-up item. Its false result returns false before any
            // transaction starts.
            if (!readOnly)
            {
                if(enableShareDoc || (! repCase.Opened)||(repCase.Opened&& isNextStep))
                {
                    if (!m_bOpenCheckByCloud(ref result.openTime,rcId, enableShareDoc, wiId, repCase.RtId, false))
                    {
                        return false;
                    } 
                }
            }

            // The transaction starts only after all the permission checks have passed.
            BeginTrans(ref blnTrans);

            string rtId = repCase.RtId;

            // The random name becomes result.kk and names both the work directory and the output
            // file.
            string outputFileName = Pubfunc.GetRndName();

            result.kk = outputFileName;

            // The work directory is derived from the connection state and the random name.
            string wkdir = DBHelper.GetKKWkDir( m_oConnState, outputFileName);

            string filePath = "";
            string fileName = "";
            string sFileExt = "";

            cTmpRepo tmprepo = new cTmpRepo();
            tmprepo.Connect(m_oConnState, "", "");

            // bbe fills in the template's file path, name and extension for this table, and xf.dcd
            // follows it.
            tmprepo.bbe(xf, rtId, ref filePath, ref fileName, ref sFileExt, xlFileFormat, false);
            xf.dcd();

            // Edits set process parameters and compute locked fields from xe.adw. Read-only opens
            // set xe.adv and xe.aec using "*".
            if (!readOnly)
            {
                
                m_SetProcPara(rtId, xb.UserId, result.wftId, true);

                result.lockFlds = f_LockDataFields(rtId, xe.adw);
                
            }
            else
            {
                xe.adv = rtId;
                xe.aec = m_GetLockedFldsClause(rtId,"*");
                m_SetReadOnlyProcPara();
            }
           


            // The hidden fields depend on the task, the read-only flag and the access range
            // gathered above.
            result.hideFlds = m_GetHideFlds(rtId, xb.UserId, result.wftId, onlyShowCompletedFlds, wiId, result.taskReadOnly, useNfsServer, rangeStr);

            // Only when a download file is needed: if a saved file exists, its possibly changed
            // name is used and withFile is true. Otherwise the template is copied in as
            // "<random>.<ext>".
            if (DBHelper.NeedDownLoadXlsFile(m_oConnState))
            {
                string cesFileName = outputFileName + "." + sFileExt;
                string sFileName = wkdir + "\\" + cesFileName;
                if (f_ifExistValue2Check(rtId, rcId, ref cesFileName, wkdir))
                {
                    sFileName = wkdir + "\\" + cesFileName;
                    result.withFile = true;
                }
                else
                {
                    result.withFile = false;
                    // File.Copy throws if the target file already exists.
                    File.Copy(filePath, sFileName);
                }
                result.fileName = sFileName;
            }

                /*其他条件通过时才生成输出文件名（否则杂务文件生成在客户端，占用空间），需要兼容并行*/
                f_UpdateRepCaseOutputFilename(outputFileName, rtId, rcId, wiIsTempSaved ? wiId : "");

            // Changes are recorded only for edits with a non-empty xe.adw.
            if (!readOnly && !string.IsNullOrEmpty(xe.adw))
            {
                f_recordChanges(rtId, outputFileName, xb.UserId, xe.adw, m_oConnState.loginInfo.sesId, rcId, ref result.changedFlds, wiId);
            }

            // The control file is written with the table id and the random name.
            f_WriteCtrlFile(result.rtId, result.kk);

            // Picture and link transfers that fail set nfsErr. The failure is raised as an error
            // unless IgnoreNfsErr is true. forExport is passed only to the picture call.
            try
            {
                //图片表和链接表
                ya.Db2Local_(CESEnum_PicOrLink.ePic, outputFileName, rcId, localPath, "", getFile, result.withFile, false, forExport);

                ya.Db2Local_(CESEnum_PicOrLink.eLink, outputFileName, rcId, localPath, "", getFile, result.withFile, false, false);
   
            }
            catch (Exception ex1)
            {
                result.nfsErr = true;
                if (!IgnoreNfsErr)
                {
                    ThrowError(ex1.Message);
                }
            }

            //更新阅读资料
            if (m_oConnState.loginInfo.appNo == 2 && m_oConnState.loginInfo.loginType == CESEnum_LoginType.logESWeb)
            {
                // This is called only for appNo 2 with a web login.
                tmprepo.bbd(rtId);
            }

            // The case is updated with the new output file name.
            repCaseRepo.qu(outputFileName, rcId);

            // yc is committed separately, before the main commit, and a failure raises an error.
            if (!yc.CommitTrans())
            {
                ThrowError(yc.errDescription);
            }

            // For a follow-up item, gsp is called with the user id, and a false result raises an
            // error.
            if (isNextStep)
            {
                wis.JoinTrans(this);
                if (!wis.gsp(wiId, xb.UserId))
                {
                    ThrowError(wis.ErrDescription);
                }
            }

            string sLogName = "";
            string sLogNameChs = "";

            sLogNameChs = GetErrMsg(53125);

            // The log text is message 53125, the case description, and message 53152 or 53153
            // depending on readOnly.
            sLogName = sLogNameChs + ", " + repCase.Desc + "," + (readOnly ? GetErrMsg(53152) : GetErrMsg(53153));
            DBHelper.LogAction(m_oDba, m_oConnState, sLogNameChs, sLogName, rtId, rcId, wiId, CESEnum_LogType.UserOperation);

            // Returns true only when the commit succeeded.
            bool blnReturn = CommitTrans(ref blnTrans);
            return blnReturn;
        }
        catch (Exception ex)
        {
            // The error text is prefixed with "Error in cESM.CaseOpen: ".
            SetErr("Error in cESM.CaseOpen: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            // EndTrans and el.gba run on every path, including the early false return from the
            // open check.
            EndTrans(blnTrans);

            // Runs even on failure.
            el.gba(ref m_oConnState, m_oConnState.db, yb, "", result.rtId);
        }
    }

    /// <summary>
    /// Returns false when no ES_TmpProp row for rtId has SaveFile 1 and IgnoreFile 0. Otherwise it
    /// returns ya.bxs, which may rewrite cesFileName.
    /// </summary>
    private bool f_ifExistValue2Check(string rtId, string rcId, ref string cesFileName, string wkPath)
    {
        BOTable checkTmpProp = new BOTable();
        // The lookup runs on yc.
        checkTmpProp.Connect(yc);
        checkTmpProp.SetTableName("ES_TmpProp", "", "", "", "");
        checkTmpProp.AddField("RtId", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        checkTmpProp.AddField("SaveFile", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        checkTmpProp.AddField("IgnoreFile", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        checkTmpProp.SetFilter("RtId", rtId);
        checkTmpProp.SetFilter("SaveFile", 1);
        checkTmpProp.SetFilter("IgnoreFile", 0);
        // A failed lookup raises an error rather than returning false.
        if (!checkTmpProp.GetOne("SaveFile", false))
        {
            ThrowError(checkTmpProp.ErrInfo);
        }
        // No matching row means the table keeps no saved file, so the template copy is used
        // instead.
        if (checkTmpProp.RecordNum == 0)
        {
            return false;
        }
        // The caller rebuilds its path from cesFileName after this call.
        return ya.bxs(rcId, ref cesFileName, wkPath);
    }


    #endregion

}
