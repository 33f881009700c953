using System;
using System.Collections.Generic;
using ObraVan;

/// <summary>
/// The facade's helpers that its parts call under two names: the short (obfuscated) names of the
/// compiled parts and the readable names of the rewritten parts (cESM.CaseOpenDelete, cESM.CaseCommit, cESM.BarcodesAndPictures). Each one
/// is the member of the other parts that does the work, matched by its arguments and its place in
/// the calling sequence.
/// </summary>
public partial class cESM
{
    #region session state
    /// <summary>Forgets the rules, tables, users, rule trees, message state and deleted ids of the last call (abo).</summary>
    private void PubClean() => abo();
    private void _CheckDba() => abo();

    /// <summary>Forgets the rule-new-case, workflow and sender caches (abp).</summary>
    private void PubCleanA() => abp();
    private void _ParseOp() => abp();

    /// <summary>Starts the picture-file transaction; true when this call started it (abn).</summary>
    private bool CheckLoginProc() => abn();

    /// <summary>The rule agent of this facade, made on first use.</summary>
    private void aai() => EnsureRuleAgent();
    #endregion

    #region template tables and rules
    /// <summary>The tables of the template (cached, see ESGetTable).</summary>
    private ESRtTables aam(string rtId) => ESGetTable(rtId);
    private ESRtTables GetTables(string rtId) => ESGetTable(rtId);
    private ESRtTables GetTabsInfo(string rtId) => ESGetTable(rtId);
    private ESRtTables GetLocalRtTabDefo(string rtId) => ESGetTable(rtId);
    private ESRtTables Pub_GetRelativeRts(string rtId) => ESGetTable(rtId);
    // CaseDelete_Word's: a Word template (ES_TmpWord, no ES_Tmp row) is loaded by the Word loader.
    private ESRtTables Pub_GetRelativeRtsAll(string rtId) => ESGetWordTable(rtId);

    private cRules f_GetRules(string rtId, string op, int wftId = 0) => GetRules(rtId, op, wftId);

    /// <summary>The auto-number items of the template's fields (see GetListOfAutoId).</summary>
    private List<cm> aac(string rtId, string flds, bool includeClosed = false) => GetListOfAutoId(rtId, flds, includeClosed);
    private List<cm> _getRtByCfg(string rtId, string flds, bool includeClosed = false) => GetListOfAutoId(rtId, flds, includeClosed);

    private cRuleQrys acp(string rtId, int tId) => _GetRuleQrys(rtId, tId);
    private void acq(cRuleQrys qrys, string rtId, string rcId, string tName, int userId, string wiId, cRuleAgent agent) =>
        _RunParseRules(qrys, rtId, rcId, tName, userId, wiId, agent);
    #endregion

    #region case spec and operators
    /// <summary>Works out and stores the fields the user may fill at the task (see PrepareCaseSpec).</summary>
    private void zq(string rtId, int userId, int tId = 0, bool loadBarcodeFlds = false) => PrepareCaseSpec(rtId, userId, tId, loadBarcodeFlds);
    private void m_SetProcPara(string rtId, int userId, int tId = 0, bool loadBarcodeFlds = false) => PrepareCaseSpec(rtId, userId, tId, loadBarcodeFlds);
    private void _GetPermission(string rtId, int userId, int tId = 0, bool loadBarcodeFlds = false) => PrepareCaseSpec(rtId, userId, tId, loadBarcodeFlds);
    private void setRtAclUser(string rtId, int userId, int tId = 0, bool loadBarcodeFlds = false) => PrepareCaseSpec(rtId, userId, tId, loadBarcodeFlds);

    /// <summary>Loads the stored spec of template and task (see LoadCaseSpec).</summary>
    private void zw(string rtId, int tId) => LoadCaseSpec(rtId, tId);
    private void SetTempCase(string rtId, int tId) => LoadCaseSpec(rtId, tId);
    private void LoadAutoIdDirect(string rtId, int tId) => LoadCaseSpec(rtId, tId);

    /// <summary>Stores the current spec (see SaveCaseSpec).</summary>
    private void zv() => SaveCaseSpec();
    private void m_SetReadOnlyProcPara() => SaveCaseSpec();

    private string f_LockDataFields(string rtId, string fldsHasAuth) => GetLockFlds(rtId, fldsHasAuth);
    private string m_GetLockedFldsClause(string rtId, string fldIds) => GetBase64Flds(rtId, fldIds);
    private string m_GetHideFlds(string rtId, int userId, int tId, bool onlyShowCompletedFlds = false, string wiId = "", bool mergeTaskHidden = false, bool useGiven = false, string givenFlds = "") =>
        GetHiddenFlds(rtId, userId, tId, onlyShowCompletedFlds, wiId, mergeTaskHidden, useGiven, givenFlds);
    private string zz(int tId, bool onlyShowCompletedFlds = false) => GetHiddenFldsOfTask(tId, onlyShowCompletedFlds);

    /// <summary>The operator of user userId (the session's own when 0).</summary>
    private CESType_Operator zl(int userId) => GetOperator(userId);
    private CESType_Operator _getUserInfo(int userId) => GetOperator(userId);
    #endregion

    #region case data
    /// <summary>Fills the auto numbers and default values of the user's fields in the work data kk (see FillAutoId).</summary>
    private void aab(string rtId, string kk, int userId, string fldsHasAuth, string sesId, string rcId, ref string changedFlds, string wiId = "", List<cm> flds = null) =>
        FillAutoId(rtId, kk, userId, fldsHasAuth, sesId, rcId, ref changedFlds, wiId, flds);

    private void f_recordChanges(string rtId, string kk, int userId, string fldsHasAuth, string sesId, string rcId, ref string changedFlds, string wiId = "") =>
        MergeToCase(rtId, kk, userId, fldsHasAuth, sesId, rcId, ref changedFlds, wiId);

    /// <summary>
    /// Numbers, under the saving user, the fields of a case saved outside a workflow that were still
    /// without their number (the user's fillable fields of the spec).
    /// </summary>
    private void aaj(string rtId, string rcId, string kk, int userId)
    {
        if (string.IsNullOrEmpty(xe.adw)) return;
        string changed = "";
        FillAutoId(rtId, kk, userId, xe.adw, m_oConnState.loginInfo.sesId, rcId, ref changed);
    }

    /// <summary>Writes the dropdown value lists of the fields into the work data kk (see CleanTim).</summary>
    private void aad(string rtId, string kk, string rtfIds) => CleanTim(rtId, kk, rtfIds);

    /// <summary>Writes the form-control rows of the template into the work data kk (see CleanControl).</summary>
    private void aaf(string rtId, string kk) => CleanControl(rtId, kk);
    private void f_WriteCtrlFile(string rtId, string kk) => CleanControl(rtId, kk);

    /// <summary>Copies the stored rows of the case (of the work item when given) into the work data kk (see abx).</summary>
    private void f_UpdateRepCaseOutputFilename(string kk, string rtId, string rcId, string wiId = "") => abx(kk, rtId, rcId, wiId);
    private void insertRepCaseTran(string kk, string rtId, string rcId, string wiId = "", bool skipAutoFields = false, bool useSourceRowNo = false) =>
        abx(kk, rtId, rcId, wiId, skipAutoFields, useSourceRowNo);

    /// <summary>Saves one table of the work data into the case's rows (see _CaseSave_SaveTab).</summary>
    private void acm(ESRtTable table, string kk, string rcId, bool isNewCase = false, string wiId = "", bool bModel = false, string exceptIds = "") =>
        _CaseSave_SaveTab(table, kk, rcId, isNewCase, wiId, bModel, exceptIds);

    /// <summary>Saves the case from its work data (see _CaseSave).</summary>
    private bool ack(string kk, string rtId, string rcId, ref cSaveResult result, bool isNewCase = false, string wiId = "", int tId = 0, string tName = "",
        bool isSimple = false, int userId = 0, string opTag = "", bool onlyAutoId = false, bool savePicOrLinks = false, bool saveRels = false,
        bool saveSubCases = false, bool checkCaseCondition = false, string kindIds = "", string relOpTag = "", bool isImport = false)
    {
        if (result == null) result = new cSaveResult();
        return _CaseSave(kk, rtId, rcId, ref result, isNewCase, wiId, tId, tName, isSimple, userId, opTag, onlyAutoId, savePicOrLinks, saveRels,
            saveSubCases, checkCaseCondition, kindIds, relOpTag, isImport);
    }

    /// <summary>Writes the ES_RepCase row of the case (see SaveRepCase).</summary>
    private void zp(string rtId, ref string rcId, ref CESType_Operator op, string desc = "", bool isNew = true, string wiId = "", int state = -1, bool loadMainPkey = false) =>
        SaveRepCase(rtId, ref rcId, ref op, desc, isNew, wiId, state, loadMainPkey);
    private void UpdateData_RtTable(string rtId, ref string rcId, ref CESType_Operator op, string desc = "", bool isNew = true, string wiId = "", int state = -1, bool loadMainPkey = false) =>
        SaveRepCase(rtId, ref rcId, ref op, desc, isNew, wiId, state, loadMainPkey);

    /// <summary>Gives a field new standard ids (see NewStdIdsForField).</summary>
    private bool save(string kk, string rtId, string idScope, string idSubKey, ESRtTable table, ESRtField fld, ESRtTables tables, bool onlyEmpty = false, int idStart = 0, Dictionary<string, object> userInfo = null) =>
        NewStdIdsForField(kk, rtId, idScope, idSubKey, table, fld, tables, onlyEmpty, idStart, userInfo);
    private bool _RelativeCopy(string kk, string rtId, string idScope, string idSubKey, ESRtTable table, ESRtField fld, ESRtTables tables, bool onlyEmpty = false, int idStart = 0, Dictionary<string, object> userInfo = null) =>
        NewStdIdsForField(kk, rtId, idScope, idSubKey, table, fld, tables, onlyEmpty, idStart, userInfo);

    private bool _IfFill(string kk, string rcId, string wiId, cm item) => acr(kk, rcId, wiId, item);
    private void _ManualSave(string[] rcIds, string[] wiIds, string rtId, int userId, Dictionary<int, string> manualFlds = null, List<cm> items = null, bool saveDirectly = false) =>
        acu(rcIds, wiIds, rtId, userId, manualFlds, items, saveDirectly);

    /// <summary>The sheet cell of a row (rn) and column (cn) of a table field (see abj).</summary>
    private void getRCFromRRCC(CESEnum_TabStyle style, ESRtField field, int rn, int cn, ref int row, ref int col) => abj(style, field, rn, cn, ref row, ref col);

    /// <summary>
    /// Starts the workflow of each new case of rcIds: wiIds and piIds get their first work items
    /// and process instances in the order of rcIds; tId and tName the first task.
    /// </summary>
    private void zo(string rtId, string rcIds, ref string wiIds, ref string piIds, ref int tId, ref string tName, cRcOperators ops)
    {
        var wis = new List<string>(); var pis = new List<string>();
        foreach (string rcId in rcIds.Split(','))
        {
            string wiId = "", piId = "";
            var one = new cRcOperators();
            if (ops != null && ops.ContainsKey(rcId)) one.Add(ops.Item(rcId));
            StartProcess(rtId, rcId, ref wiId, ref piId, ref tId, ref tName, one);
            wis.Add(wiId); pis.Add(piId);
        }
        wiIds = string.Join(",", wis); piIds = string.Join(",", pis);
    }
    #endregion

    #region rules, attachments, work items
    /// <summary>Runs the rules for the case (see ESExecRules).</summary>
    private void f_AttachSave(ref cSaveResult fo, cRules rules, string rtId, string rcId, ref string errStr, string kk = "", int userId = 0, int wftId = 0,
        string wfName = "", bool onlyCollectXmlData = false, bool commitInWI = false, Enum_DataIn from = Enum_DataIn.eDataInLocalDB, string fileName = "", bool reexecWebApiSucc = false) =>
        ESExecRules(ref fo, rules, rtId, rcId, ref errStr, kk, userId, wftId, wfName, onlyCollectXmlData, commitInWI, from, fileName, reexecWebApiSucc);
    private void f_AttachSave(cRules rules, string rtId, string rcId, ref string errStr, ref cSaveResult fo, string kk = "", int userId = 0, int wftId = 0,
        string wfName = "", bool onlyCollectXmlData = false, bool commitInWI = false, Enum_DataIn from = Enum_DataIn.eDataInLocalDB, string fileName = "") =>
        ESExecRules(rules, rtId, rcId, ref errStr, ref fo, kk, userId, wftId, wfName, onlyCollectXmlData, commitInWI, from, fileName);
    private void _CaseSave_RelatedLogic(ref cSaveResult fo, string rtId, string rcId, string kk = "", int userId = 0, int wftId = 0, string wfName = "",
        bool withRules = false, bool fromCommandList = false, bool commitInWI = false, bool includeOp0 = false, cRules rules = null, string fileName = "") =>
        ESExecRules(ref fo, rtId, rcId, kk, userId, wftId, wfName, withRules, fromCommandList, commitInWI, includeOp0, rules, fileName);

    /// <summary>An update or insert-detail rule's result: the picture and link fields it fills are written (see UpdatePicAndLinkFields).</summary>
    private void aaq(IESRecordset rs, cRuleBase rule, bool commitInWI, string rcId, string kk, bool onlyCollectXmlData)
    {
        if (onlyCollectXmlData || rs == null || rs.eof) return;
        UpdatePicAndLinkFields(rs, rule, true, kk, DBHelper.GetKKWkDir(m_oConnState, kk));
    }

    /// <summary>A mail rule's result goes to the mail queue (see AddMailQueue).</summary>
    private void aas(IESRecordset rs, cRuleBase rule, string rcId, string kk, string attFileName = "") => AddMailQueue(rs, rule, rcId, kk, attFileName);

    /// <summary>A user rule's result makes or updates users (see ImportUsers).</summary>
    private void aav(IESRecordset rs, cRuleBase rule, string rcId, string kk) => ImportUsers(rs, rule, rcId, kk);

    /// <summary>Removes what the deleting rules left locked (see f_attachDelete_fromRules).</summary>
    private void abr(Dictionary<string, cRules> rules) => f_attachDelete_fromRules(rules);
    private void clearRuleTree_(Dictionary<string, cRules> rules) => f_attachDelete_fromRules(rules);

    /// <summary>Removes the rows rules wrote for the case before it is saved again (see f_attachDelete_fromRuleId).</summary>
    private void abs(string rtId, string rcId, int tId = 0, bool bRuleCol = false) => f_attachDelete_fromRuleId(rtId, rcId, tId, bRuleCol);

    /// <summary>Runs the change-flag SQL of a rule on its table and the table's _wi and _bak copies (see ExecSqlWithCopies).</summary>
    private void m_f_clearchangeflag(string sql, string table) => ExecSqlWithCopies(sql, table);

    /// <summary>Takes one work item back (see f_OneStepWorkItem_Checkin_Undo).</summary>
    private void abt(string wiId, ref string delWiIds, ref string delRcIds, ref cWorkItems wiSet, ref cSaveResult saveResult, bool checkout = false,
        bool onlyCheckInDataFile = true, bool bOpen = false, string taskTitle = "") =>
        f_OneStepWorkItem_Checkin_Undo(wiId, ref delWiIds, ref delRcIds, ref wiSet, ref saveResult, checkout, onlyCheckInDataFile, bOpen, taskTitle);
    private void _CasePhySendBack(string wiId, ref string delWiIds, ref string delRcIds, ref cWorkItems wiSet, ref cSaveResult saveResult, bool checkout = false,
        bool onlyCheckInDataFile = true) =>
        f_OneStepWorkItem_Checkin_Undo(wiId, ref delWiIds, ref delRcIds, ref wiSet, ref saveResult, checkout, onlyCheckInDataFile);

    /// <summary>Drops the queued messages and mails of deleted work items (see f_DelSqSend_DelImqByWiIds).</summary>
    private void abv(string wiIds, IDBAccessor dba) => f_DelSqSend_DelImqByWiIds(wiIds, dba);
    private void _Create_MyRuleTrees_Parent_Child(string wiIds, IDBAccessor dba) => f_DelSqSend_DelImqByWiIds(wiIds, dba);

    /// <summary>Repairs a work item that was not the first one of its case (see _Repear_Case).</summary>
    private void aco(cWorkItem wi, ref string delWiIds) => _Repear_Case(wi, ref delWiIds);

    /// <summary>The open check of the case (see acc).</summary>
    private bool m_bOpenCheckByCloud(ref DateTime openTime, string rcId, bool enableShareDoc, string wiId = "", string rtId = "", bool ignoreOpenState = false) =>
        acc(ref openTime, rcId, enableShareDoc, wiId, rtId, ignoreOpenState);
    #endregion

    #region queues and notices
    /// <summary>Queues a case operation for synchronisation (see AddToSyncQueueForRepCase).</summary>
    private void adj(CESEnum_SyncQueueOp op, string db, string rtId, string rcId = "", string wiId = "", string backData = "", string nextWfts = "", bool undoNext = false, int wftId = 0, string address = "") =>
        AddToSyncQueueForRepCase(op, db, rtId, rcId, wiId, backData, nextWfts, undoNext, wftId, address);
    private void f_AddSyncQueue(CESEnum_SyncQueueOp op, string db, string rtId, string rcId = "", string wiId = "", string backData = "", string nextWfts = "", bool undoNext = false, int wftId = 0, string address = "") =>
        AddToSyncQueueForRepCase(op, db, rtId, rcId, wiId, backData, nextWfts, undoNext, wftId, address);
    private void _AcceptToSyncQueue(CESEnum_SyncQueueOp op, string db, string rtId, string rcId = "", string wiId = "", string backData = "", string nextWfts = "", bool undoNext = false, int wftId = 0, string address = "") =>
        AddToSyncQueueForRepCase(op, db, rtId, rcId, wiId, backData, nextWfts, undoNext, wftId, address);

    /// <summary>Queues the to-do changes of work items for the external to-do portal (see doDeleteFW).</summary>
    private void adm(string wiIds, string deleteWis) => doDeleteFW(wiIds, deleteWis);
    private void adm(string todoWis, string doneWis, string deleteWis) => doDeleteFW(todoWis, doneWis, deleteWis);
    private void NotifyCltsToSync(string wiIds, string deleteWis) => doDeleteFW(wiIds, deleteWis);

    /// <summary>Whether the to-do portal is to be told (see acg).</summary>
    private bool NeedNotify() => acg();

    /// <summary>Tells the message server that work items were taken back (wiIds: the deleted ones and wiId).</summary>
    private void sendMsgToRulesAgent(string wiId, string rcId, string wiIds)
    {
        cSendMessage.Init(m_oConnState.server, m_oConnState.port, m_oConnState.proxy, m_oConnState.db);
        cSendMessage.SendESMsg(CESEnum_IMesop.esopUntreadWi, "", "", rcId, wiIds, wiId);
    }
    #endregion

    #region pictures
    /// <summary>The picture a fill expression names: the file as a full path (relative names lie under labelPath).</summary>
    private string GetRtfo(string labelPath, string expr)
    {
        string f = (expr ?? "").Trim().Trim('"');
        return System.IO.Path.IsPathRooted(f) || string.IsNullOrEmpty(labelPath) ? f : System.IO.Path.Combine(labelPath, f);
    }

    /// <summary>Stores the picture or link the expression gives for the case and returns its number in fld (see ESCasePic.bxz).</summary>
    private void GetAndInsertPicAndInitRes(CESEnum_PicOrLink type, string expr, ref string fld, string rtId, string rcId, string labelPath, string s7,
        int left, int page, int top, int width, bool inTrans, string kk) =>
        ya.bxz(type, ref fld, expr, rtId, kk, labelPath, inTrans, rcId, left, page, top, width, 1);
    #endregion
}

public partial class cESM
{
    /// <summary>Keeps a table just written by the save in the facade's table cache under its name (see abk).</summary>
    private void SetBOTable(BOTable t) => xu[t.TableName] = t;
}

public partial class cESM
{
    /// <summary>
    /// A facade of the server's own (a static connection) connected with no local key gets a local database all
    /// the same ("IsInLocalDbMode=True also connects LocalDB", see Connect): the server's duties commit and save
    /// records through one as a client does (e.g. AutoCommit's facade of each application, keyed by it).
    /// </summary>
    public static bool IsInLocalDbMode { get; set; }

    public new void Connect(CESTypeConnState st, string otherDB, string localDbKey, string s4) =>
        base.Connect(st, otherDB, string.IsNullOrEmpty(localDbKey) && IsInLocalDbMode && IsStaticConn(st) ? st.db + "_" + cstStaticConnSesId : localDbKey, s4);
}
