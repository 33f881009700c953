using System;
using System.Collections.Generic;

public partial class cProcInstRepo : BOSet1
{
    /// <summary>What one run of the engine has created so far: the next tasks' names (gkv), their performers as a comma list (gkw) and as a "|" list per task (gky), and "rcId:wiId" of the items to open at once (gkx).</summary>
    internal class er
    {
        public string gku = "";
        public string gkv = "";
        public string gkw = "";
        public string gkx = "";
        public string gky = "";
    }

    /// <summary>A record a transfer task created in a start or in-task of another workflow, kept under a random key (gko) until its next steps are routed: its work item (gkp), record (gkq), task (gkr), performers (gks) and the history items handed on (gkt).</summary>
    internal class eq
    {
        public string gko = "";
        public string gkp = "";
        public string gkq = "";
        public int gkr;
        public string gks = "";
        public string gkt = "";
    }

    /// <summary>The process as it is known while a task's performers are tested or worked out before the record is stored: the starter (gkz), every actor so far (gla) and the organisations a field names (glb).</summary>
    internal class es
    {
        public int gkz;
        public string gla = "";
        public string glb = "";
        public int UserId { get => gkz; set => gkz = value; }
        public string AllActor { get => gla; set => gla = value; }
        public string OrgIds { get => glb; set => glb = value; }
    }

    // The names the transfer code calls the routing steps by (cProcInstRepo.Routing.cs).
    private string gja(string data, string rtId, string rcId, int tId, cWorkflow wf, bool excludeCurUser = false) => GetNextTaskIds(data, rtId, rcId, tId, wf, excludeCurUser);
    private string gjc(CESType_Operator oAct, string rcId, string prevWiId, string piId, int nextTId, cWorkflow wf, string data = "", string nextUserInfo = "",
        string rcRtHistItems = "", cWfTask srcTask = null, bool notFirst = false) => CreateNextWorkItem(oAct, rcId, prevWiId, piId, nextTId, wf, data, nextUserInfo, rcRtHistItems, srcTask, notFirst);

    // The engine's state under the names the other files use (declared in cProcInstRepo.cs).
    private cWorkItemRepo ghg => workItemRepo;
    private cRepCaseRepo ghh => repCaseRepo;
    private Dictionary<string, ESRtTables> ghi => rtTablesCache;
    private ESStdAutoIdRepo ghj { get => autoIdRepo; set => autoIdRepo = value; }
    private ESStdAutoIds ghk => autoIds;
    private ESCasePic ghl { get => casePic; set => casePic = value; }
    private LocalDB ghm => localDb;
    private WxAppRepository ghn => wxAppRepo;
    private DingAppRepository gho => dingAppRepo;
    private Dictionary<int, bool> ghp => flagsById;
    internal List<cWorkItem> ghr => pendingWorkItems;

    // The steps of the engine under the names their callers use.
    internal bool gif(string wiId, ref cWorkItems wilist) => GetWiList(wiId, ref wilist);
    internal bool gij(cWorkItem containerWi, ref cWorkItems wiList, ref string rcIds, ref string wiIds, bool special = false) => UndoWorkitem(containerWi, ref wiList, ref rcIds, ref wiIds, special);
    internal bool gig(string wiId) => ResignStarter(wiId);
    private void gil(cWorkItem wi) => SyncRtTableWiId(wi);
    private ESRtTables gim(string rtId) => GetRtTables(rtId);
    private ESRtTables _ReadRtTable(string rtId) => GetRtTables(rtId);
    internal void gin() => ClearRtTablesCache();
    private void gio(string rtId, string wiId) => DeleteWiTableRows(rtId, wiId);
    private void gip(string rtId, string rcId = "", string wiId = "") => DeleteRtTableRows(rtId, rcId, wiId);
    private void giq(string rtId, int tId, string wiId) => ClearInheritedFields(rtId, tId, wiId);
    private void gir(string rcId, string wiId) => RefreshRepCase(rcId, wiId);
    private void gis(ESRtTable rtt, string rcId, string wiId, string wftIs) => SyncRtTableData(rtt, rcId, wiId, wftIs);
    private void git(ESRtTable rtt, string rcId, string wiId) => CopyRtTableToWi(rtt, rcId, wiId);
    internal bool giv(string wiId, CESEnum_wfTaskReturnType returnType, ref string outPrevWiId, ref cWorkItems oWIA, ref string multiFillWiIds, string retComWiIds)
        => CheckReturnToPrev(wiId, returnType, ref outPrevWiId, ref oWIA, ref multiFillWiIds, retComWiIds);
    internal void gja(string data, string rtId, string rcId, int tId, ref string nextTIds, ref cWorkflow wf, bool excludeCurUser = false) => GetNextTaskIds(data, rtId, rcId, tId, ref nextTIds, ref wf, excludeCurUser);
    internal string gjd(CESType_Operator opUser, string rcId, cWfTask en, string piId, ref string taskUsers, es foundContext = null) => GetTaskUsers(opUser, rcId, en, piId, ref taskUsers, foundContext);
    private string gjh(cWfTask en, CESType_Operator opUser, string ukValue, string rcId, string kk, string iDesc, string noticeKey = "", string dlu = "",
        DateTime dl = default(DateTime), DateTime gdl = default(DateTime)) => f_createWorkItemEx(en, opUser, ukValue, rcId, kk, iDesc, noticeKey, dlu, dl, gdl);
    private void gjl(string sWiId, string sMailTo, string sTitle, string sMsg, string sRcId) => _CreateMailMsg(sWiId, sMailTo, sTitle, sMsg, sRcId);
    private cWorkItem gjo(CESType_Operator oOperator, cWfTask oNewTask, string sWiId, string sPiId, string sNewRcId, string sReceiveRt, string sUpdatedIds = "",
        DateTime dlDatetime = default(DateTime), DateTime dtRemind = default(DateTime), string sRemindText = "", bool bIsSessionHost = false, string sTransteeId = "", bool bBegin = false)
        => _CreateWiObject(oOperator, oNewTask, sWiId, sPiId, sNewRcId, sReceiveRt, sUpdatedIds, dlDatetime, dtRemind, sRemindText, bIsSessionHost, sTransteeId, bBegin);
    /// <summary>
    /// The work item of f_createWorkItemEx, built as _CreateWiObject builds it and ready for the work item store's gsi and for
    /// _CreateWi_Notice: the item it came from as its previous item, its performers as its to-do users.
    /// </summary>
    private cWorkItem CreateWi(CESType_Operator oOperator, cWfTask oNewTask, string sWiId, string sPiId, string sNewRcId, string sReceiveRt, string sUpdatedIds = "",
        DateTime dlDatetime = default(DateTime), DateTime dtRemind = default(DateTime), string sRemindText = "", bool bIsSessionHost = false, string sTransteeId = "", bool bBegin = false)
    {
        cWorkItem wi = _CreateWiObject(oOperator, oNewTask, sWiId, sPiId, sNewRcId, sReceiveRt, sUpdatedIds, dlDatetime, dtRemind, sRemindText, bIsSessionHost, sTransteeId, bBegin);
        wi.PrevWiIds = wi.ReceiveRtId;
        wi.TodoUserIds = wi.UpNewIds;
        wi.UserIds = wi.UpNewIds;
        return wi;
    }
    private string gjp(cWfTask oNewTask, CESType_Operator oOperator, string sNextUserIds, string sPiId, string sWiId, string sRcId, string sPId = "", string sRemindText = "",
        DateTime dlDatetime = default(DateTime), DateTime dtRemind = default(DateTime), bool bIsInFadeOut = false)
        => _CreateWi_ToMulti_Parallel(oNewTask, oOperator, sNextUserIds, sPiId, sWiId, sRcId, sPId, sRemindText, dlDatetime, dtRemind, bIsInFadeOut);
    private string gjs(cWfTask oNewTask, CESType_Operator oOperator, string sNextUserIds, string sPiId, string sWiId, string sRcId, string sPId = "", string sRemindText = "",
        DateTime dlDatetime = default(DateTime), DateTime dtRemind = default(DateTime))
        => _CreateWi_ToMulti_Session(oNewTask, oOperator, sNextUserIds, sPiId, sWiId, sRcId, sPId, sRemindText, dlDatetime, dtRemind);
    private string gjt(cWfTask oJointTask, CESType_Operator oOperator, string sPiId, string sUpNewIds, ref string sResultCode, ref cWorkflow oWorkflow,
        string sBeginRcId, string sUserId0 = "", string sRemindText = "", cWfTask pTask = null)
        => _CreateWi_ForJoint(oJointTask, oOperator, sPiId, sUpNewIds, ref sResultCode, ref oWorkflow, sBeginRcId, sUserId0, sRemindText, pTask);
    internal void Update_MyData(CESType_Operator oAct, string rcId, string data, string wiId, ref bool reserved, ref bool wiUpdated, ref string savePrompt, ref string starterUN,
        ref string nextWiIds, bool isFake = false, string rcRtHistItems = "", bool saveFlag = false, bool reserved1 = false, bool reserved2 = false, string taskAssignedUsers = "",
        string startPiId = "", int startTId = 0, string startRtId = "")
        => CreateInitialWorkItems(oAct, rcId, data, wiId, ref reserved, ref wiUpdated, ref savePrompt, ref starterUN, ref nextWiIds, isFake, rcRtHistItems, saveFlag, reserved1, reserved2,
            taskAssignedUsers, startPiId, startTId, startRtId);
    internal Dictionary<string, string> gkh(int uid, Enum_AutoCommitType actT) => GetAutoCommitItems(uid, actT);
    internal cWorkItem gki(string wiId) => GetWorkItem(wiId);
    internal bool gkj(string wiId) => ReleaseWorkItem(wiId);
    internal bool gkk(cWorkItems wis) => ProcessDeadlineRemind(wis);

    // The notice and performer steps under the names cProcInstRepo_Agent.cs calls them by.
    private string f_getOpActor(string userIds) => gkd(userIds);
    private void f_sendSms(string wiId, ESUsers users, string msg) => _CreateSmMsg_byUsersId(wiId, users, msg);
    private void f_sendEmail(string wiId, string mailTo, string title, string msg, string rcId) => _CreateMailMsg(wiId, mailTo, title, msg, rcId);
    private void f_sendNew(cWorkItem wi, ESUsers users, CESEnum_ImQSourceType type) => _AddImQ_ToAllStyle(wi, users, type);
    private void f_newWechat(cWorkItem wi, ESUsers users, CESEnum_ImQSourceType type) => _AddImQ_ToAdmin(wi, users, type);
    private bool f_IfEnableDingChat() => IsImAppEnabled();
    private void _CreateObjectFromRServer() => gjz();
}
