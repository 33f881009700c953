using System;
using System.Collections.Generic;
using ObraVan;

/// <summary>
/// The forms in which the other parts of ESUserRepo call its members (the names differ from the
/// ones the members are written under), and the few members they call that no part declares.
/// </summary>
public partial class ESUserRepo : BOSet
{
    /// <summary>The user the repository reads or writes (m_curUser).</summary>
    private ESUser dyq { get { return m_curUser; } set { m_curUser = value; } }

    private ESUser dyw(int pos = 0, bool role = false, bool recent = false, bool chargeDept = false, bool opt = false) => feeItem(pos, role, recent, chargeDept, opt);
    private ESUser GetESUser(int pos = 0, bool role = false, bool recent = false, bool chargeDept = false, bool opt = false) => feeItem(pos, role, recent, chargeDept, opt);
    private ESUser GetUserFromTable(int pos = 0, bool role = false, bool recent = false, bool chargeDept = false, bool opt = false) => feeItem(pos, role, recent, chargeDept, opt);
    private ESUser _GetUser(int pos = 0, bool role = false, bool recent = false, bool chargeDept = false, bool opt = false) => feeItem(pos, role, recent, chargeDept, opt);
    private ESUser __GetItemWithoutPara(int pos = 0, bool role = false, bool recent = false, bool chargeDept = false) => feeItem(pos, role, recent, chargeDept);
    private void dza(ref ESUser u, int pos = 0) => feeUserRecentOpened(ref u, pos);
    private void dzb(ref ESUser u, int pos = 0) => feeUserRecentUsed(ref u, pos);
    private void dzb(ref string recentTmps, int pos = 0) => feeUserRecentUsed(ref recentTmps, pos);
    private void dzc(ref ESUser u, int pos = 0) => feeUserShortCuts(ref u, pos);
    private void GetOption(ref ESUser u, int pos) => feeUserOption(ref u, pos);
    private void FillUserAuth(ref ESUser u, int pos) => feeAuthInfo(ref u, pos);

    private void dzg(ESUser u, bool regInfo = false, bool mgr = false, int pos = 0, bool isNew = false, bool saveOpt = false) => setOneUser(u, regInfo, mgr, pos, isNew, saveOpt);
    private void SetRUserProps(ESUser u, bool regInfo = false, bool mgr = false, int pos = 0, bool isNew = false, bool saveOpt = false) => setOneUser(u, regInfo, mgr, pos, isNew, saveOpt);
    private void FillUserValues(ESUser u, bool regInfo = false, bool mgr = false) => setOneUser(u, regInfo, mgr);
    private string dzf(ESUser u) => setLoginCheckType(u);
    private void setUserOption(CESType_UserOption option, int userId = 0, int row = 0) => FillUserOption(option, userId, row);
    private void SetOption(CESType_UserOption option, int userId = 0, int row = 0) => FillUserOption(option, userId, row);
    private void setUserGrp(ESUser u) => FillUserRoles(u);
    private void FillShortcuts(string rtIds, int userId = 0) => FillNewRepBar(rtIds, userId);

    private bool dzp(string pwd, int userId) => CheckNewPassword(pwd, userId);
    private bool CheckPwdValid1(string pwd, int userId) => CheckNewPassword(pwd, userId);
    private int dzl(bool isOuter = false) => GetDefaultDeptId(isOuter);
    private bool dzm() => MailConfigExists();
    private bool dzn(int userId, ref string mailAccount, ref string mailAccountPwd) => CreateMailAccount(userId, ref mailAccount, ref mailAccountPwd);
    private bool getDefaultMailAccountInner(int userId, ref string mailAccount, ref string mailAccountPwd) => CreateMailAccount(userId, ref mailAccount, ref mailAccountPwd);
    private bool ead(CESType_UserAddProp addProp, int userId, ESAddPropSettings settings, bool isAdd, IDBAccessor dba = null) => _SaveAddPropOne(addProp, userId, settings, isAdd, dba);
    private BOTable eab(ESAddPropSettings settings, ref string fldNames) => _CreateUserAddPropTable(settings, ref fldNames);
    private void eao(ESUser u, bool isBuiltin, bool checkOpt = true, bool byName = false) => SyncUserToOtherDbs(u, isBuiltin, checkOpt, byName);
    private void SyncUserData(ESUser u, bool isBuiltin, bool checkOpt = true, bool byName = false) => SyncUserToOtherDbs(u, isBuiltin, checkOpt, byName);
    private void ean(string userIds) => DeleteUsersFromOtherDbs(userIds);
    private bool SaveAddOrg(ESUsers users) => SaveSignatures(users);

    /// <summary>A platform user whose password changed: its copies in the applications are updated (department unchanged).</summary>
    public void SyncGlobalUserToApp(ESUser user) => SyncGlobalUserToApp(user, user.DeptId, false);

    /// <summary>
    /// Whether a mailbox still has to be made for the user staged in row 0: the hosted mail
    /// service is configured and the user is active and has no mailbox yet.
    /// </summary>
    private bool checkMailAccountNeedSave()
    {
        if (!MailConfigExists()) return false;
        var p = new cESParams();
        p.SetInt(0, "UserId", MainTable.GetFldValue<int>("UserId"));
        IESRecordset rs = m_oDba.ExecQuery("select MailAccount,AccState from ES_User where UserId=?", p);
        if (rs == null) ThrowError(m_oDba.errDescription);
        return !rs.eof && rs.get_fieldsText(0) == "" && rs.get_fieldsInt(1) == 0;
    }

    /// <summary>Whether the operator of this connection is a user of this database (imports are logged in that user's name).</summary>
    private bool CheckLoginUserExist()
    {
        if (m_oConnState.loginInfo.userId <= 0) return false;
        var p = new cESParams();
        p.SetInt(0, "UserId", m_oConnState.loginInfo.userId);
        IESRecordset rs = m_oDba.ExecQuery("select 1 from ES_User where UserId=?", p);
        if (rs == null) ThrowError(m_oDba.errDescription);
        return !rs.eof;
    }

    /// <summary>The operation log of one imported user (added or updated from the Excel client), inside the import's transaction.</summary>
    private void _SetExcelProp(ESUser u, bool isNew = true)
    {
        var item = new ESLogItem(GetErrMsg(isNew ? 0x44f : 0x451), GetErrMsg(isNew ? 0x471 : 0x472, u.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
        if (!DBHelper.LogAction(item, m_oDba, m_oConnState)) ThrowError(m_oDba.errDescription);
    }

    /// <summary>
    /// The users of a comma list of ids with all their fields, keyed by name and id (ids that are
    /// not users are skipped); null, with the error, when the read fails.
    /// </summary>
    public ESUsers GetByIds(string userIds)
    {
        var users = new ESUsers();
        try
        {
            if ((userIds ?? "").Trim(',', ' ') == "") return users;
            ClearValuesAndFilter();
            MainTable.SetFilterIn("UserId", userIds, false);
            if (!MainTable.GetList(false, "", "UserId", false, 0)) ThrowError(MainTable.ErrInfo);
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                ESUser u = feeItem(i);
                users.Add(u.Name, u, u.Id);
            }
            return users;
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }
    public ESUsers FindByIds(string userIds) => GetByIds(userIds);
    internal ESUsers eak(string userIds) => GetByIds(userIds);
    internal ESUsers eai(string userIds) => GetByIds(userIds);

    /// <summary>
    /// The users whose fingerprints may confirm a field (cESM.GetFpTmp): in a new case the to-do
    /// scope is the current user alone; v is the field's value the field-scope compares with.
    /// </summary>
    internal bool eaj(CESEnum_ScopeOfFpMatch scope, CESEnum_RtnTypeOnFpMatched rtnType, CESEnum_FldMeanForFpMatch fldMean, bool newCase, string wiId, string v, ref string userIds, ref string userTmps)
        => CheckFpDb(scope, rtnType, fldMean, newCase, wiId, v, "", ref userIds, ref userTmps);

    /// <summary>The direct managers (ES_v_UserMgr) of a comma list of users.</summary>
    public string f_getParent(string userIds) => GetMyMgrIds(userIds);

    /// <summary>All subordinates of a comma list of users, down every level of ES_v_UserMgr.</summary>
    public string f_getAll_subs(string userIds)
    {
        string s = "";
        RecursiverDeleteUserIds(userIds, ref s);
        return s;
    }

    /// <summary>
    /// Adds to found anyone on the management line of the users: they themselves, their managers
    /// up every level and their subordinates down every level.
    /// </summary>
    public void f_getAny(string userIds, ref string found)
    {
        string line = userIds ?? "", up = GetMyMgrIds(userIds);
        Pubfunc.f_setMinus(ref up, line);
        while (!string.IsNullOrEmpty(up))
        {
            Pubfunc.f_mergeSet(up, ref line);
            up = GetMyMgrIds(up);
            Pubfunc.f_setMinus(ref up, line);
        }
        Pubfunc.f_mergeSet(line, ref found, ',');
        Pubfunc.f_mergeSet(f_getAll_subs(userIds), ref found, ',');
    }

    /// <summary>Message texts by resource key; the texts are resources this tree does not hold, so the key stands for its text.</summary>
    private MsgResources ResMgr { get; } = new MsgResources();

    private sealed class MsgResources
    {
        public string GetString(string key, string dft = "") => em.gby(key, dft);
    }
}
