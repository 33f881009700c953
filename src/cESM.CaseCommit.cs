/*
 * Copies a case's edited sheet data from per-session work data into its case tables and work-item
 * tables, and also undoes ("repears") a work item and batch-processes a set of work items.
 * _CaseSave runs formulas, creates auto IDs, and saves pictures, links and sub-cases. It then
 * calls _CaseSave_SaveTab for each created table, and that method uses _SaveDataTab1WiFromSQL when
 * a session work table exists. After the tables it runs the case-level rules, work-item updates,
 * lock/hide expressions, sync-queue entry and action log. DealWis applies supplied field values
 * and relative copies for every work item first, then calls _CaseSave once per item, each in its
 * own transaction. RepearWorkItem sends back a completed item if needed before _Repear_Case
 * deletes its data, all within one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObraVan;
using System.Xml;
using System.Diagnostics;

public partial class cESM : BaseDBOperator
{
    #region Save
    /// <summary>
    /// Saves one case and returns false only when auto-ID creation fails; other failures surface
    /// through ThrowError. It relies on xi already holding the table info for rtId, and it leaves
    /// xn set for the caller's notification step when a work item is involved.
    /// </summary>
    bool _CaseSave(string sId, string rtId, string rcId, ref cSaveResult saveResult, bool isNewCase = false, string wiId = "", int tId = 0, string tName = "", bool isSimple = false, int userId = 0,
        string opTag = "", bool onlyAutoId = false,
        bool ifSavePicOrLinks = false,
        bool ifSaveRels = false,
        bool ifSaveSubCases = false, bool checkCaseCondition = false, string kindIds = "", string relOpTag = "",
        bool isImport = false)
    {
        // A zero userId means the current user from xb.
        if (userId == 0)
        {
            userId = xb.UserId;
        }
        CESType_Operator userInfo = _getUserInfo(userId);
        cTmp tmp;
        cTmpRepo tmpRepo;
        aai();
        //公式
        xg.InitForApp(rtId, userId, rcId, sId, tName, xi, null, false);
        // Work-item first-state bookkeeping is touched only when both a template id and a
        // work-item id are given.
        if (tId != 0 && !string.IsNullOrEmpty(wiId))
        {
            var wiRepor = new cWorkItemRepo();
            wiRepor.Connect(m_oDba);
            wiRepor.Modify_WiFirst(tId, wiId);
        }

        // Simple saves and sync-queue imports skip auto-ID creation. A failure here returns before
        // any table is written.
        if (!isSimple && !SyncQueueImport && !CreAutoIdBeforeSave(sId, rtId, tId, rcId, wiId, ref saveResult.fldsHasAutoId, "", userId))
        {
            return false;
        }

        if (ifSavePicOrLinks)
        {
            tmpRepo = new cTmpRepo();
            tmpRepo.Connect(yc);
            bool hasExpPicOrLink = tmpRepo.IsTmpIdHasExp(rtId);

            ya.SavePicOrLinks(CESEnum_PicOrLink.ePic, sId, rtId, rcId, xe.adw, xi, isNewCase, hasExpPicOrLink, true);
        }

        if (ifSaveRels)
        {
            ya.SavePicOrLinks(CESEnum_PicOrLink.eLink, sId, rtId, rcId, xe.adw, xi, isNewCase, false, true);
        }

        if (ifSaveSubCases)
        {
            var repReposit = new cRepCaseRepo();
            repReposit.JoinTrans(this);
            repReposit.CreateSubCases(sId, rcId, isNewCase);
        }

        // isSimple is passed as bModel, so a simple save leaves the case table rows alone and only
        // refreshes work-item rows.
        foreach (var tb in xi)
        {
            if (tb.Created)
            {
                _CaseSave_SaveTab(tb, sId, rcId, isNewCase, wiId, isSimple, "");
            }
        }
        //事物级公式
        var op1 = xg.AnswerExecRuleAndGetString(xe.StdOpExec, em.gby(53135,"CaseSave"));
        // The interpreted case-level formula result is treated as failed if it contains "<T". The
        // error is raised before UpdateData_RtTable runs.
        if (op1.Contains("<T") )//解释后的结果有错
        {
            ThrowError("Error in cESM._CaseSave: "+em.gbz(53136));
        }
        // The flag passed is 0 only for a new simple save; every other combination passes 1.
        UpdateData_RtTable(rtId, ref rcId, ref userInfo, op1, checkCaseCondition, wiId, isNewCase && isSimple ? 0 : 1, false);
        // pCommitState changes only through Update_MyData, so without a work item the related
        // logic below is told "new" purely from isNewCase.
        var pCommitState = false;

        bool commitState;
        if (!string.IsNullOrEmpty(wiId))
        {
            commitState = false;
            xl.Update_MyData(userInfo, rcId, sId, wiId, ref commitState, ref pCommitState, ref saveResult.sPrompt, ref saveResult.OpenIds, ref saveResult.newNormalWiIds, isSimple, op1, false, false, false, opTag, kindIds, tId, rtId);
            // Recorded so DealWis sends a submit notification after committing.
            xn = CESEnum_IMesop.esopSubmitWi;
        }

        if (!isSimple)
        {
            _CaseSave_RelatedLogic(ref saveResult, rtId, rcId, sId, userId, tId, tName, false, true, false, isNewCase || pCommitState, null, relOpTag);
            // Reuses the cached template repository and template (ye, yd) when present and loads
            // them only otherwise.
            tmpRepo = ye;
            if (tmpRepo == null)
            {
                tmpRepo = new cTmpRepo();
                tmpRepo.JoinTrans(this);
            }
            tmp = yd;
            if (tmp == null)
            {
                tmp = tmpRepo.GetOne_Local(rtId, m_sLocalDbKey);
            }
            // Each expression flag triggers the same call with a different second argument: 0 for
            // lock, 1 for delete lock and 2 for hide.
            if (tmp.IfLockByExp)
            {
                tmpRepo.bar(rtId, 0, 5, rcId, wiId);
            }
            if (tmp.IfLockDeleteByExp)
            {
                tmpRepo.bar(rtId, 1, 5, rcId, wiId);
            }
            if (tmp.IfHidByExp)
            {
                tmpRepo.bar(rtId, 2, 5, rcId, wiId);
            }
            if (tmp.HasNoticeExp)
            {
                var noticeRepo = new ESTmpNoticeRepo();
                noticeRepo.JoinTrans(this);
                noticeRepo.cxg(rtId, rcId);
            }
        }

        CESEnum_SyncQueueOp op;
        // The sync operation depends on newness and work item: new with no wiId gives Add, new
        // with wiId gives FstDo, existing with no wiId gives Upd, and existing with wiId gives Do.
        // Simple saves queue nothing.
        if (!isSimple)
        {
            if (isNewCase)
            {
                if (string.IsNullOrEmpty(wiId))
                {
                    op = CESEnum_SyncQueueOp.Add;
                }
                else
                {
                    op = CESEnum_SyncQueueOp.FstDo;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(wiId))
                {
                    op = CESEnum_SyncQueueOp.Upd;
                }
                else
                {
                    op = CESEnum_SyncQueueOp.Do;
                }
            }
            _AcceptToSyncQueue(op, st.db, rtId, rcId, wiId, "", opTag, false, tId, sId);
        }

        string strLog1 = "", strLog2 = "";
        // Simple saves log message 53119, imports log 53141 and other saves log 53118. The detail
        // line adds the template name and work-item id only when tName is given.
        if (isSimple)
        {
            strLog1 = GetErrMsg(53119);
            strLog2 = strLog1 + ", " + op1;
        }
        else
        {
            strLog1 = GetErrMsg(53118);
            if (isImport) strLog1 = GetErrMsg(53141);
            if (string.IsNullOrEmpty(tName))
                strLog2 = strLog1 + ", " + op1;
            else
                strLog2 = strLog1 + ", " + tName + ", " + wiId + ", " + op1;
        }
        DBHelper.LogAction(m_oDba, m_oConnState, strLog1, strLog2, rtId, rcId, wiId);
        return true;
    }

    /// <summary>
    /// Doubles single quotes for embedding in a quoted SQL literal, so a'b becomes a''b. Null
    /// passes through as null.
    /// </summary>
    static string _SqlEsc(string value)
    {
        return value == null ? null : value.Replace("'", "''");
    }

    /// <summary>
    /// Writes one sheet table into its case table (cnn) and, when wiId is given, its work-item
    /// table (cnn1). It reads rows from the session work table through set-based SQL if that table
    /// exists, or from a memory recordset otherwise. bModel skips all writes to the case table.
    /// </summary>
    void _CaseSave_SaveTab(ESRtTable tb, string sId, string rcId, bool bNewCase = false,
        string wiId = "", bool bModel = false, string exceptIds = "")
    {
        bool iden = false;
        string tabName, trackTabName;

        // The session-scoped work table name, e.g. session 7 and table 12 give "S7_T12".
        tabName = "S" + m_oConnState.loginInfo.sesId + "_T" + tb.Id;

        // Simple-style tables never look for the work table, so they always take the recordset
        // path.
        if (tb.Style != CESEnum_TabStyle.simple)
        {
            trackTabName = "";
            // An object whose name equals the work table name marks the table as present. Its
            // presence switches the copy to set-based SQL instead of reading rows one by one.
            trackTabName = "select * from sysobjects where name = N'{0}'";
            trackTabName = string.Format(trackTabName, tabName);
            cESParams osPara = new cESParams();
            IESRecordset rs = m_oDba.ExecQuery(trackTabName, osPara);
            if ((!rs.eof))
            {
                iden = true;
            }
        }

        if (iden)
        {
            try
            {
                // Runs on its own connection and transaction, committed before the main copy
                // begins. A failed commit rolls back and raises the connection's error.
                using var emDba = DBHelper.CreateDba(st);
                var fldRepo = new ESRtFieldRepo();
                fldRepo.Connect(emDba);
                fldRepo.clk(tabName, tb.Fields,
                    Enum_DataEncrypt_TriggerType.ByCaseSave, true, tb.Style == CESEnum_TabStyle.cross, sId, true);
                if (!emDba.CommitTrans())
                {
                    emDba.RollbackTrans(); ThrowError(emDba.errDescription);
                }
            }
            catch (Exception e)
            {
                ThrowError(e.Message);
            }
        }

        string pRtId;
        bool isImport;
        BOTable cnn, cnn1;
        bool shouldAddRow;
        string fld;
        pRtId = tb.RtId;
        cnn = tb.cnn();
        cnn.JoinTrans(this);
        cnn1 = null;
        // isImport is true whenever a work-item id is given, whatever the save type.
        isImport = !string.IsNullOrEmpty(wiId);

        if (isImport)
        {
            cnn1 = tb.cnn("_wi");
            cnn1.JoinTrans(this);
        }

        bool ifDirectUpdate1 = tb.Style == CESEnum_TabStyle.simple && !bNewCase;
        // Existing work-item rows for wiId are removed before new ones are staged.
        if (isImport)
        {
            //先删除再接收替代.事物编辑时再加载到wi表,再修改保存时
            cnn1.SetFilter("ExcelServerWiId", wiId);
            if (!cnn1.Delete(true))
            {
                ThrowError(cnn1.ErrInfo);
            }
        }

        // A simple table on an existing case is updated in place only if a row for rcId already
        // exists. Otherwise it falls back to delete-and-insert.
        if (ifDirectUpdate1)
        {
            cnn.SetFilter("ExcelServerRcId",rcId);
            if (!cnn.GetOne("ExcelServerRn", false))
            {
                ThrowError(cnn.ErrInfo);
            }
            ifDirectUpdate1 = cnn.RecordNum > 0;
        }

        // Multi-row tables of an existing case lose their old rows here, so an early return below
        // leaves the case with no rows for this table.
        if (!bNewCase && !bModel && tb.Style != CESEnum_TabStyle.simple)
        {
            cnn.SetFilter("ExcelServerRcId", rcId);
            if (!cnn.Delete(true, 0, tb.cme))
            {
                ThrowError(cnn.ErrInfo);
            }
        }

        //再返回事物表
        string strFlds, strWiFlds, foreignKeys;
        strFlds = ""; foreignKeys = "";
        strWiFlds = "";


        bool ifOneRecAllEmpty = false;


        IESRecordset rstTab = null;
        try
        {
            if (!iden)
            {
                var cnMem = tb.cnk();
                cnMem.Connect(yc);
                cnMem.SetFilter("kk", sId);
                rstTab = cnMem.GetRs();
                if (rstTab == null)
                {
                    ThrowError(cnMem.ErrInfo);
                }

                if (tb.Style == CESEnum_TabStyle.simple)
                {
                    if (rstTab.eof)
                    {
                        ThrowError(em.gcb(53140));
                    }
                }
                else
                {
                    if (rstTab.eof)
                    {
                        return;
                    }
                }
            }

            // strFlds and foreignKeys take every non-virtual, non-identity field. strWiFlds also
            // keeps identity fields but drops ids listed in exceptIds.
            foreach (var r in tb.Fields)
            {
                shouldAddRow = string.IsNullOrEmpty(exceptIds) ||
                               !Pubfunc.f_itemExists(r.Id.ToString(), exceptIds);
                if (r.IsVirtual)
                {
                    continue;
                }
                if (!r.IsIdentity)
                {
                    Pubfunc.f_appItemToList(r.RealName, ref strFlds);
                    Pubfunc.f_appItemToList(r.RealName, ref foreignKeys);
                }
                if (shouldAddRow)
                {
                    Pubfunc.f_appItemToList(r.RealName, ref strWiFlds);
                }

            }
            // System columns are appended to both column lists, and every staged row sets them.
            fld = "ExcelServerRtId,ExcelServerRcId,ExcelServerRn,ExcelServerCn,ExcelServerWiId,ExcelServerCHG,ExcelServerRC1";
            Pubfunc.f_appItemToList(fld, ref strFlds);
            Pubfunc.f_appItemToList(fld, ref strWiFlds);

            bool ifAnyEmpty = false;
            ESRtField keyField = null;

            // For cross tables that skip empty values, the first normal column acts as the key.
            // Rows whose key is null or empty are not saved.
            if (tb.Style == CESEnum_TabStyle.cross && tb.NotSaveEmptyVal)
            {
                ifAnyEmpty = true;
                var rtfd = tb.Fields;
                keyField = rtfd.FirstOrDefault(field => field.IfNormalCol);
            }


            object td = null;
            int recordId = 0;
            int rn = 0, cn;
            bool needTmp = !iden && rstTab.rowCount > 1;
            // recordId counts only kept rows, so skipped empty rows leave no gaps in the staged
            // row indexes.
            while (!iden && (!rstTab.eof))
            {
                if (ifAnyEmpty)
                {
                    var vTest = rstTab.get_fields("F" + keyField.Id);
                    if (vTest == null || vTest.ToString() == "")
                    {
                        rstTab.MoveNext();
                        continue;
                    }
                }
                rn = rstTab.get_fieldsInt("rn", 0);
                // A missing row number falls back to the kept-row position, e.g. the third kept
                // row with rn 0 gets rn 3. cn falls back to 0.
                if (rn == 0)
                {
                    rn = recordId + 1;
                }
                cn = rstTab.get_fieldsInt("cn", 0);

                cnn.SetFldValue("ExcelServerRtId", pRtId, recordId);
                cnn.SetFldValue("ExcelServerRcId", rcId, recordId);
                cnn.SetFldValue("ExcelServerRn", rn, recordId);
                cnn.SetFldValue("ExcelServerCn", cn, recordId);
                cnn.SetFldValue("ExcelServerWiId", wiId, recordId);
                cnn.SetFldValue("ExcelServerCHG", 0, recordId);
                cnn.SetFldValue("ExcelServerRC1", "", recordId);
                if (isImport)
                {
                    cnn1.SetFldValue("ExcelServerRtId", pRtId, recordId);
                    cnn1.SetFldValue("ExcelServerRcId", rcId, recordId);
                    cnn1.SetFldValue("ExcelServerRn", rn, recordId);
                    cnn1.SetFldValue("ExcelServerCn", cn, recordId);
                    cnn1.SetFldValue("ExcelServerWiId", wiId, recordId);
                    cnn1.SetFldValue("ExcelServerCHG", 0, recordId);
                    cnn1.SetFldValue("ExcelServerRC1", "", recordId);
                }
                foreach (var r in tb.Fields)
                {
                    if (r.IsIdentity || r.IsVirtual)
                    {
                        continue;
                    }
                    bool needAdd = !Pubfunc.f_itemExists(r.Id.ToString(), exceptIds);
                    if (!needAdd)
                    {
                        continue;
                    }
                    td = rstTab.get_fields("F" + r.Id);
                    // Null string, picture and link values become empty strings. Other types stay
                    // null.
                    if (td == null)
                    {
                        if (r.BaseType == CESEnum_BaseType.esBaseTypeString
                                || r.BaseType == CESEnum_BaseType.esBaseTypePic
                                || r.BaseType == CESEnum_BaseType.esBaseTypeLink)
                        {
                            td = "";
                        }
                    }

                    // Pure-time values keep hour, minute and second but move to 1899-12-30,
                    // dropping milliseconds. Values already in year 1899 are left as they are.
                    if (r.BaseType == CESEnum_BaseType.esBaseTypeDate && r.TimeFmt == CESEnum_TimeFmt.pureTime && td != null)//过滤掉日期部分,改成1899-12-30
                    {
                        if (((DateTime)td).Year != 1899)
                        {
                            td = new DateTime(1899, 12, 30, ((DateTime)td).Hour, ((DateTime)td).Minute, ((DateTime)td).Second);
                        }
                    }
                    //以上单独处理时间,以上是系统必然做的事物
                    if (r.DataEncrypt)
                    {
                        if (r.BaseType == CESEnum_BaseType.esBaseTypeString ||
                            r.BaseType == CESEnum_BaseType.esBaseTypeNText)
                        {
                            if (td != null && td.ToString() != "")
                            {
                                td = DBHelper.DataEncryptSM4(td);
                            }
                        }
                    }

                    cnn.SetFldValue(r.RealName, td, recordId, false, null, Enum_FldValueState.normal, true, needTmp, false);
                    if (isImport)
                    {
                        cnn1.SetFldValue(r.RealName, td, recordId, false, null, Enum_FldValueState.normal, true, false,true);
                    }
                }
                rstTab.MoveNext();
                recordId++;

            }
        }
        catch (Exception e)
        {
            throw new ESProgException(e.Message);
        }
        finally
        {
            // A using block on a null reference disposes nothing, so this is harmless when the
            // recordset path was not taken.
            using (rstTab) { }
        }


        if (!bModel)
        {
            // An in-place update writes only foreignKeys, which leaves out identity and system
            // columns. All other cases delete the rcId rows and reinsert.
            if (tb.Style == CESEnum_TabStyle.simple && ifDirectUpdate1)
            {
                cnn.SetFilter("ExcelServerRcId", rcId);
                if (!cnn.UpdateByFilter(foreignKeys, tb.cme))
                {
                    ThrowError(cnn.ErrInfo);
                }
                SetBOTable(cnn);
            }
            else
            {
                cnn.SetFilter("ExcelServerRcId",rcId);
                if (!cnn.Delete(true, 0, tb.cme))
                {
                    ThrowError(cnn.ErrInfo);
                }

                if (iden)
                {
                    _SaveDataTab1WiFromSQL(tb, sId, rcId, wiId, strFlds, cnn.TableName);
                }
                else
                {
                    // Add2DB writes every row staged above into the columns in strFlds.
                    if (!cnn.Add2DB(-1, strFlds, false, tb.cme))
                    {
                        ThrowError(cnn.ErrInfo);
                    }
                    SetBOTable(cnn);
                }
            }
        }

        if (!isImport)
        {
            return;
        }

        // Clears the work-item rows again before inserting, so only this save's rows remain for
        // wiId.
        cnn1.SetFilter("ExcelServerWiId", wiId);
        cnn1.Delete(true);

        if (bModel || !ifOneRecAllEmpty)
        {
            if (iden)
            {
                _SaveDataTab1WiFromSQL(tb, sId, rcId, wiId, strWiFlds, cnn1.TableName);
            }
            else
            {
                if (!cnn1.Add2DB(-1, strWiFlds, true, -1))
                {
                    ThrowError(cnn1.ErrInfo);
                }
                SetBOTable(cnn1);
            }
        }
        else
        {
            cnn.FldNames(EnumFldPrefix.none);
            trackTabName = "";
            trackTabName = "insert into {0} ({1}) select {1} from {2} where ExcelServerRcId='{3}' and ExcelServerWiId='{4}'";
            trackTabName = string.Format(trackTabName, cnn1.TableName, strWiFlds, cnn.TableName, _SqlEsc(rcId), _SqlEsc(wiId));
            cESParams osPara = new cESParams();
            m_oDba.ExecSql(ref trackTabName, osPara);
        }
    }

    /// <summary>
    /// Builds a single INSERT ... SELECT from the session work table into realTableName for the
    /// rows whose kk equals sId. It maps each column in sflds to a source expression.
    /// </summary>
    void _SaveDataTab1WiFromSQL(ESRtTable tb, string sId, string rcId, string wiId,
        string sflds, string realTableName)
    {
        string oneTabName;
        string f;
        ESRtField drt;
        string[] fldsA;
        int i;
        cESParams osPara;

        oneTabName = "S" + m_oConnState.loginInfo.sesId + "_T" + tb.Id;
        f = "";
        string isql = "";
        isql = "insert into {0} ({1}) select {2} from {3} where kk='{4}'";

        string cndField = "";
        // The {0} placeholder is filled at once, so the appended filter leaves no braces for the
        // final Format.
        if ((tb.Style == CESEnum_TabStyle.cross) && (tb.NotSaveEmptyVal))
        {
            var rtfd = tb.Fields;
            drt = rtfd.FirstOrDefault(field => field.IfNormalCol);
            if (drt != null)
            {
                cndField = " and F{0} is not null";
                cndField = string.Format(cndField, drt.Id.ToString());
                isql += cndField;
            }
        }

        // Column order in sflds sets expression order in the SELECT, e.g. "Amount,ExcelServerRn"
        // with Amount as field 12 yields "F12,rn".
        fldsA = sflds.Split(',');
        for (i = 0; i < fldsA.Length; i++)
        {
            string fi = fldsA[i];
            switch (fi)
            {
                case "ExcelServerRtId":
                    Pubfunc.f_appItemToList("'" + _SqlEsc(tb.RtId) + "'", ref f);
                    break;
                case "ExcelServerRcId":
                    Pubfunc.f_appItemToList("'" + _SqlEsc(rcId) + "'", ref f);
                    break;
                case "ExcelServerRn":
                    Pubfunc.f_appItemToList("rn", ref f);
                    break;
                case "ExcelServerCn":
                    // Only cross tables keep a column number. Other styles store 0.
                    if (tb.Style == CESEnum_TabStyle.cross)
                    {
                        Pubfunc.f_appItemToList("cn", ref f);
                    }
                    else
                    {
                        Pubfunc.f_appItemToList("0", ref f);
                    }
                    break;
                case "ExcelServerWiId":
                    Pubfunc.f_appItemToList("'" + _SqlEsc(wiId) + "'", ref f);
                    break;
                case "ExcelServerRC1":
                    Pubfunc.f_appItemToList("''", ref f, ",", true);
                    break;
                case "ExcelServerCHG":
                    Pubfunc.f_appItemToList("0", ref f, ",", true);
                    break;
                default:
                    // User columns are matched by pure field name to a work-table column named F
                    // plus the field id.
                    foreach (ESRtField field in tb.Fields)
                    {
                        if (DBHelper._pureFldName(field.Name) ==
                            DBHelper._pureFldName(fldsA[i]))
                        {
                            Pubfunc.f_appItemToList("F" + field.Id, ref f);
                            break;
                        }
                    }
                    break;
            }
        }

        isql = string.Format(isql, realTableName, sflds, f, oneTabName, _SqlEsc(sId));
        osPara = new cESParams();
        m_oDba.ExecSql(ref isql, osPara);
    }

    #endregion
    #region RepearCase
    /// <summary>
    /// Undoes one work item inside a single transaction and returns the commit result. delWiIds
    /// collects the work items removed along the way, and pictures staged in the transaction are
    /// rolled back on failure.
    /// </summary>
    public bool RepearWorkItem(string wiId, ref string delWiIds, ref cSaveResult saveResult, bool checkUndo = true)
    {
        bool doStart = false;
        bool onTransTmp = false;
        ClearErr();
        try
        {
            _CheckDba();
            _ParseOp();
            BeginTrans(ref doStart);
            onTransTmp = abn();
            var wir = new cWorkItemRepo();
            wir.JoinTrans(this);
            var wi = wir.gru(wiId);
            if (wi == null)
            {
                ThrowError(wir.ErrInfo);
            }
            // Returns true at once for an item with First equal to 0. The finally block still ends
            // the transaction.
            if (wi.First == 0)
            {
                return true;
            }
            string sRcIds;
            sRcIds = "";
            // A completed item is sent back first. The returned copy replaces wi because
            // _Repear_Case ignores completed items.
            if (wi.State == CESEnum_wiState.wiState_Com)
            {
                cWorkItems undoWis;
                undoWis = null;
                _CasePhySendBack(wiId, ref delWiIds, ref sRcIds,
                    ref undoWis, ref saveResult,
                    true, checkUndo);
                wi = undoWis.Item(wiId);
            }

            _Repear_Case(wi, ref delWiIds);

            Pubfunc.f_appItemToList(wi.RcId, ref sRcIds);
            _AcceptToSyncQueue(CESEnum_SyncQueueOp.Repear, st.db, wi.RtId, "", wiId);

            DBHelper.LogAction(m_oDba, m_oConnState, GetErrMsg(35527), GetErrMsg(35528, new[] { wiId + ":" + wi.Desc }), wi.RtId, wi.RcId, wiId);

            // Auto IDs held by removed work items are freed and their rule trees rebuilt before
            // the commit.
            if (!string.IsNullOrEmpty(delWiIds))
            {
                var rpt = new ESStdAutoIdRepo();
                rpt.JoinTrans(this);
                rpt.FreeUsed_(m_oDba, "", delWiIds);
                _Create_MyRuleTrees_Parent_Child(delWiIds, m_oDba); 
            }

            clearRuleTree_(xj);

            ya.RmTmps(sRcIds);

            var hasPic = CommitTrans(ref doStart);
            // Picture flushing, client notification and sync requests happen only after a
            // successful commit.
            if (hasPic)
            {
                if (onTransTmp)
                {
                    ya.SaveFlushNo();
                    ya.bxd();
                }
                cIMA.SendMsgNotify(st, CESEnum_IMesop.esopDelWi);

                //其他终端锁定
                if (NeedNotify())
                {
                    NotifyCltsToSync("", delWiIds);
                }
            }
            return hasPic;
        }
        catch (Exception err)
        {
            SetErr("Error in cESM.RepearWorkItem: " + err.Message);
            if (onTransTmp)
            {
                ya.RollBPic();
            }

            return false;
        }
        finally
        {
            EndTrans(doStart);
        }
    }
    /// <summary>
    /// Deletes all data of the work item's case and resets its state. It does nothing for items
    /// with First equal to 0 or in completed state, so callers must send completed items back
    /// first.
    /// </summary>
    void _Repear_Case(cWorkItem wi, ref string delWiIds)
    {
        if (wi.First == 0)
        {
            return;
        }

        if (wi.State == CESEnum_wiState.wiState_Com)
        {
            return;
        }

        ESRtTableRepo tableRepo = new ESRtTableRepo();
        var tabsInfo = GetTabsInfo(wi.RtId);
        // Only tables that were actually created are cleared, by case id.
        foreach (var r in tabsInfo)
        {
            if (r.Created)
            {
                tableRepo._DelAllTabData(r, m_oDba, wi.RcId, true);
            }
        }

        // A saved-only sub-state reverts to normal.
        if (wi.State1 == CESEnum_wiState1.wiState_Save)
        {
            wi.State1 = CESEnum_wiState1.wiState_Normal;
        }

        var wiRepo = new cWorkItemRepo();
        wiRepo.JoinTrans(this);
        wiRepo.gsa(wi, ref delWiIds);
        var repRepo = new cRepCaseRepo();
        repRepo.JoinTrans(this);
        repRepo.qr(wi.RcId);
        // Auto IDs used by the case are released. A failure raises the repository's error.
        var autoIdRepo = new ESStdAutoIdRepo();
        if (!autoIdRepo.FreeUsed_(m_oDba, wi.RcId))
        {
            ThrowError(autoIdRepo.ErrInfo);
        }
    }
    #endregion



    #region 领取
    /// <summary>
    /// Handles a batch of work items of template rtId. wiIds and rcIds are parallel comma lists
    /// paired by index, so rcIds needs at least as many entries. datas is optional XML holding
    /// field values applied to every item.
    /// </summary>
    public bool DealWis(string rtId, string wiIds, string datas, string rcIds)
    {
        ClearErr();
        _CheckDba();
        _ParseOp();
        aai();
        cTmpRepo tmpRepo = new cTmpRepo();
        tmpRepo.Connect(m_oConnState);
        tmpRepo.bbe(xf, rtId);

        string[] wiIdsA, rcIdsA;
        cWorkItemRepo wiRepo;
        cWorkItem wi;
        wiIdsA = wiIds.Split(',');
        rcIdsA = rcIds.Split(',');
        wiRepo = new cWorkItemRepo();
        wiRepo.Connect(m_oDba);
        wi = wiRepo.gru(wiIdsA[0]);
        if (wi == null)
        {
            ThrowError(wiRepo.ErrInfo);
        }
        // The first work item alone decides the template id, name, permissions and whether saving
        // is direct.
        int iTid;
        iTid = wi.TId;
        string tName;
        tName = wi.TName;
        _GetPermission(rtId, xb.UserId, iTid, false);

        //是直接保存,还是事物

        var ifSaveDirectly = wi.State1 == CESEnum_wiState1.wiState_Save || wi.First == 1;

        xf.dcd();
        xi = GetTabsInfo(rtId);
        //临时数据源-------------------
        var intfs = _getRtByCfg(rtId, xe.adw, true);
        var hasManualSaveField = new Dictionary<int, string>();//有序集合
        // External resolution is disabled before parsing. Each child element gives a field Id and
        // value v, and only the first occurrence of an Id is kept.
        if (!string.IsNullOrEmpty(datas))
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            XmlElement root;
            xmlDoc.LoadXml(datas);
            root = xmlDoc.DocumentElement;
            int fieldId;
            string fieldValue;
            fieldId = 0;
            fieldValue = "";
            foreach (XmlElement grand in root.ChildNodes)
            {
                fieldId = Pubfunc.getNodeAttr(grand,"Id",0);
                if (!hasManualSaveField.ContainsKey(fieldId))
                {
                    fieldValue = Pubfunc.getNodeAttr(grand, "v", "");
                    hasManualSaveField.Add(fieldId, fieldValue);
                    // A supplied field value displaces the last configured relative-copy entry for
                    // that field, so it is not overwritten later.
                    for (int j = intfs.Count-1; j >=0; j--)
                    {
                        if (intfs[j].chz == fieldId)
                        {
                            intfs.RemoveAt(j);
                            break;
                        }
                    }
                }
            }
        }
        //工作事物级公式需要依赖事物级公式

        bool hasAutoIdFld;
        hasAutoIdFld = false;
        int iprm_intf;
        // Checked after the removals, so an auto-ID entry replaced by a supplied value does not
        // count.
        for (iprm_intf = 0; iprm_intf < intfs.Count; iprm_intf++)
        {
            if (intfs[iprm_intf].cia == CESEnum_StdType.stdAutoId)
            {
                hasAutoIdFld = true;
                break;
            }
        }
        var qrys = _GetRuleQrys(rtId, iTid);

        string rcId;
        rcId = "";
        string wiId2;
        wiId2 = "";
        string sId;
        sId = "";
        var osPara = new ObraVan.cESParams();

        // Supplied values are written first, then remaining relative copies and query rules run
        // per item in the session data.
        _ManualSave(rcIdsA, wiIdsA, rtId, xb.UserId, hasManualSaveField, intfs, ifSaveDirectly);

        //保存到事物级,实际上隐含着回写到规模表
        for (int i = 0; i < wiIdsA.Length; i++)
        {
            wiId2 = wiIdsA[i];
            sId = wiId2;
            rcId = rcIdsA[i];
            foreach (cm r in intfs)
            {
                var t = xi.ItemById(r.chy);
                var f = t.Fields.ItemById(r.chz);
                if (_IfFill(sId, rcId, wiId2, r))
                {
                    _RelativeCopy(sId, rtId, rcId, wiId2, t, f, xi, false, 0, null);
                }
            }
            _RunParseRules(qrys, rtId, rcId, wi.TName,
                xb.UserId, sId, xg);
        }

        //保存到规模表及联动逻辑
        bool doStart = false;
        bool commitOk = true;
        string doneWiIds = "";
        try
        {
            var saveResult = new cSaveResult();
            // Each work item is saved and committed in its own transaction, so items saved before
            // a failure stay committed.
            for (int i = 0; i < wiIdsA.Length; i++)
            {
                wiId2 = wiIdsA[i];
                sId = wiId2;
                rcId = rcIdsA[i];
                BeginTrans(ref doStart);
                if (!_CaseSave(sId, rtId, rcId, ref saveResult, false, wiId2, iTid, tName, false, xb.UserId))
                {
                    return false;
                }
                Pubfunc.f_appItemToList(wiId2, ref doneWiIds, ",", false);
                Pubfunc.f_appItemToList(saveResult.newNormalWiIds, ref doneWiIds);
                if (hasAutoIdFld)
                {
                    var autoIdRepo = new ESStdAutoIdRepo();
                    autoIdRepo.JoinTrans(this);
                    if (!autoIdRepo.MarkUsed(rcId, wiId2))
                    {
                        ThrowError(autoIdRepo.ErrInfo);
                    }
                }
                // commitOk becomes false if any commit fails, but the loop continues.
                commitOk &= CommitTrans(ref doStart);
            }

            BeginTrans(ref doStart);
            clearRuleTree_(xj);
            CommitTrans(ref doStart);

            // Also passed by ref, so wiIds may come back changed before the client sync below.
            commitOk &= CommitDataWriterWorkItems(ref wiIds);

            if (xn != 0)
            {
                cIMA.SendMsgNotify(st, xn);
            }

            //其他终端锁定
            if (NeedNotify())
            {
                NotifyCltsToSync(doneWiIds, wiIds);
            }

            return commitOk;
        }
        catch (Exception err2)
        {
            SetErr("Error in cESM.DealWis: " + err2.Message);
            CesDebug.UnitTest_DEBUG("Error in cESM.DealWis: " + err2.ToString() + "\r\n" + err2.StackTrace, "ces_cax_log.txt", true, "");
            RollbackTrans(ref doStart);
            return false;
        }
        finally
        {
            EndTrans(doStart);
            // The session memory tables T plus table id are always dropped, and any error there is
            // swallowed.
            try
            {
                osPara.Clear();
                foreach (var tb in xi)
                {
                    yc.DeleteTable("T" + tb.Id.ToString(), osPara, null, null, null);
                }
            }
            catch { }
        }

    }


    /// <summary>
    /// Loads query rules for the template and workflow id that are tagged for execution. A null
    /// result raises the repository's error.
    /// </summary>
    cRuleQrys _GetRuleQrys(string rtId, int wiTid)
    {
        var rtfn = new cRuleQryRepo();
        rtfn.Connect(m_oConnState);
        CESType_FilterRule rtFil = new CESType_FilterRule();
        rtFil.rtIds = rtId;
        rtFil.wftId = wiTid;
        rtFil.Op = ((int)CESEnum_FilterTag.filterExecT).ToString();
        rtFil.RuleType = ((int)CESEnum_BaseRule.baseRuleQry).ToString();
        var qrys = rtfn.GetAll(rtFil);
        if (qrys == null )
        {
            ThrowError(rtfn.ErrInfo );
        }
        return qrys;
    }


    /// <summary>
    /// Runs the query rules for one case. Each rule applies when its condition is empty or
    /// evaluates true. Results and error outputs are discarded.
    /// </summary>
    void _RunParseRules(cRuleQrys qrys, string rtId, string rcId, string tName, 
        int userId, string wiId, cRuleAgent m_oRuleAgent)
    {
        if (qrys == null)
        {
            return;
        }
        if (qrys.Count == 0)
        {
            return;
        }

        // The shared agent is reset before and after use, so its earlier formula state from
        // _CaseSave does not carry over.
        m_oRuleAgent.Reset();
        m_oRuleAgent.InitForApp(rtId, userId, rcId, wiId, tName, null, null, true);
        int i;
        for (i = 0; i < qrys.Count; i++)
        {
            m_oRuleAgent.AppendRuleObj(qrys.Item(i), true);
        }
        cRuleQry q;
        q = null;
        string errorMsg = "";
        int errorState = 0;
        bool ok;
        ok = false;
        // Pop drains the queued rules until the agent is empty, so each appended rule is evaluated
        // once.
        while (!m_oRuleAgent.IsEmpty)
        {
            cRuleBase _r = null;
            m_oRuleAgent.Pop(ref _r);
            q = (cRuleQry)_r;
            if ((q.ExecConSpec.Length <= 0)
                || m_oRuleAgent.AnswerIsTrue(q.ExecConSpec, rtId, rcId, wiId, tName))
            {
                m_oRuleAgent.ApplyQry( false, ref ok,ref ok, ref errorMsg,
                    ref ok, ref errorState,false);
            }
        }
        m_oRuleAgent.Reset();
    }
    #endregion
}
