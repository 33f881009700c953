/*
 * Converts user records between the repository's main table row and an ESUser object, in both
 * directions. feeItem reads the row at pos, always attaches organisation info, and its flags
 * choose which other per-user data are pulled from named sub tables. Those helpers use
 * LocateInSubTable, whose result the code treats as a comma-separated list of sub-table row
 * indexes, with "" meaning no rows. setOneUser writes a user back into the main row and into the
 * ES_UserMgr and ES_ImUser sub tables, and into ES_UserRegInfo when asked. For key fields it
 * passes the user's remembered original id, name and login next to the current values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class ESUserRepo : BOSet
{
	/// <summary>
	/// Home settings, null until the first new user is saved through setOneUser; feeUserDftSetting
	/// then loads them once and reuses them for later calls on this repo instance.
	/// </summary>
	private ESHome unitHome;
    /// <summary>
    /// Fills a new ESUser from main-table row pos and marks it as existing in the database.
    /// Organisation info is always loaded. role adds the admin flags, recent adds recent templates
    /// and shortcuts, chargeDept adds managed departments, and opt adds the option record. GetBO_
    /// passes all false.
    /// </summary>
    private ESUser feeItem(int pos = 0, bool role = false, bool recent = false, bool chargeDept = false, bool opt = false)
    {
        ESUser item = new ESUser();
        item.ExistsInDB = true;
        item.Id = MainTable.GetFldValue<int>("UserId", pos);
        item.UType = (CESEnum_UserType)MainTable.GetFldValue<int>("UType", pos);
        item.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", pos) == 1;
        item.DeptId = MainTable.GetFldValue<int>("DeptId", pos);
        item.DeptName = MainTable.GetFldValue<string>("DeptName", pos);
        item.DeptNo = MainTable.GetFldValue<string>("DeptNo", pos);
        item.DeptFullName = MainTable.GetFldValue<string>("DeptFullName", pos);
        item.DeptPath = MainTable.GetFldValue<string>("Path", pos);
        item.FirstName = MainTable.GetFldValue<string>("FirstName", pos);
        item.LastName = MainTable.GetFldValue<string>("LastName", pos);
        item.Name = MainTable.GetFldValue<string>("UserName", pos);
        item.DispName = MainTable.GetFldValue<string>("DispName", pos);
        item.Login = MainTable.GetFldValue<string>("UserLogin", pos);
        item.UserPwd = MainTable.GetFldValue<string>("UserPwd", pos);
        item.PwdType = (CESEnum_PwdType)MainTable.GetFldValue<int>("PwdType", pos);
        item.P2 = MainTable.GetFldValue<string>("P2", pos);
        item.MobilePhone = MainTable.GetFldValue<string>("MobilePhone", pos);
        item.Email = MainTable.GetFldValue<string>("Email", pos);
        item.PwdDate = MainTable.GetFldValue<DateTime>("PwdDate", pos);
        item.AccState = MainTable.GetFldValue<int>("AccState", pos);
        item.RegState = (CESEnum_UserRegState)MainTable.GetFldValue<int>("RegState", pos);
        item.Domain = MainTable.GetFldValue<string>("Domain", pos);
        item.LdDn = MainTable.GetFldValue<string>("LdDn", pos);
        item.IpList = MainTable.GetFldValue<string>("IpList", pos);
        item.SynLogin = MainTable.GetFldValue<int>("SynLogin", pos) == 1;
        item.IsOuter = MainTable.GetFldValue<int>("IsOuter", pos) == 1;
        item.SleepMn = MainTable.GetFldValue<int>("SleepMn", pos);
        item.MailAccount = MainTable.GetFldValue<string>("MailAccount", pos);
        item.MailAccountPwd = MainTable.GetFldValue<string>("MailAccountPwd", pos);
        item.AccessToken = MainTable.GetFldValue<string>("AccessToken", pos);
        item.OuterInfo.Company = MainTable.GetFldValue<string>("OCompany", pos);
        item.OuterInfo.Address = MainTable.GetFldValue<string>("OAddress", pos);
        item.OuterInfo.Zipcode = MainTable.GetFldValue<string>("OZipcode", pos);
        item.OuterInfo.Telephone = MainTable.GetFldValue<string>("OTelephone", pos);
        item.PwdNoChange = MainTable.GetFldValue<int>("PwdNoChange", pos) == 1;
        item.UseOtpAuth = MainTable.GetFldValue<int>("UseOtpAuth", pos) == 1;
        item.OtpTokenId = MainTable.GetFldValue<string>("OtpTokenId", pos);
        item.NoAgent = MainTable.GetFldValue<int>("NoAgent", pos) == 1;
        item.RoleNames = MainTable.GetFldValue<string>("RoleNames", pos);
        // LoginCheckType holds digit codes, and each flag checks whether its digit appears
        // anywhere in the text. For example "0,2" sets CheckGeneral and CheckFpOnly and clears
        // CheckLoginFp, while "" clears all three. setLoginCheckType builds the same text back.
        string type = MainTable.GetFldValue<string>("LoginCheckType", pos);
        item.CheckGeneral = type.IndexOf("0") >= 0;
        item.CheckLoginFp = type.IndexOf("1") >= 0;
        item.CheckFpOnly = type.IndexOf("2") >= 0;
        item.FpGathered = MainTable.GetFldValue<int>("FpGathered", pos) == 1;
        item.SmsVerify = MainTable.GetFldValue<int>("SmsVerify", pos) == 1;
        item.SmsVCode = MainTable.GetFldValue<string>("SmsVCode", pos);
        item.SmsVCodeTime = MainTable.GetFldValue<DateTime>("SmsVCodeTime", pos);
        item.LstLoginTime = MainTable.GetFldValue<DateTime>("LstLoginTime", pos);
        item.LockDate = MainTable.GetFldValue<DateTime>("LockDate", pos);
        item.WxAccount = MainTable.GetFldValue<string>("WxAccount", pos);
        item.ExitOnNewLogin = MainTable.GetFldValue<int>("ExitOnNewLogin", pos) == 1;
        item.OrdNum = MainTable.GetFldValue<int>("OrdNum", pos);
        item.WxUserId = MainTable.GetFldValue<string>("WxUserId", pos);
        item.DingUserId = MainTable.GetFldValue<string>("DingUserId", pos);
        item.OpenId = MainTable.GetFldValue<string>("OpenId", pos);

        // Keep the loaded id, name and login. setOneUser passes these as a second value beside the
        // current ones for UserId, UserName and UserLogin, and builds the previous ImId from
        // orgLogin.
        item.orgId = item.Id;
        item.orgName = item.Name;
        item.orgLogin = item.Login;
        item.LinkId = MainTable.GetFldValue<int>("LinkId", pos);
        // The org lookup runs for every user. The blocks below add more sub-table data only when
        // their flag is set.
        this.feeOrgInfo(ref item, pos);
        if (role)
        {
            this.feeUserNFSAdmin(ref item, pos);
        }
        if (recent)
        {
            this.feeUserRecentUsed(ref item, pos);
            this.feeUserRecentOpened(ref item, pos);
            this.feeUserShortCuts(ref item, pos);
        }
        if (chargeDept)
        {
            this.feeUserChargeDepts(ref item, pos);
        }
        if (opt)
        {
            this.feeUserOption(ref item, pos);
        }
        return item;

    }

    /// <summary>
    /// Appends one UserAuth for every row of the ES_v_BoAclUser_0 sub table. pos is ignored and
    /// rows are not filtered by user, so every row lands in this user's AuthList whatever its
    /// UserId column holds. A second call appends the same entries again.
    /// </summary>
    private void feeAuthInfo(ref ESUser pUser, int pos)
    {
        

        BOTable tmpTable = SubTable("ES_v_BoAclUser_0");
        
        for (int i = 0; i < tmpTable.RecordNum; i++)
        {
            UserAuth vo = new UserAuth();
            vo.C = tmpTable.GetFldValue<int>("C", i) == 1;
            vo.U = tmpTable.GetFldValue<int>("U", i) == 1;
            vo.D = tmpTable.GetFldValue<int>("D", i) == 1;
            vo.R = tmpTable.GetFldValue<int>("R", i) == 1;
            vo.Prt = tmpTable.GetFldValue<int>("Prt", i) == 1;
            vo.SaveLocal = tmpTable.GetFldValue<int>("SaveLocal", i) == 1;
            vo.Export = tmpTable.GetFldValue<int>("Export", i) == 1;
            vo.CreateWord = tmpTable.GetFldValue<int>("CreateWord", i) == 1;
            vo.CanLock = tmpTable.GetFldValue<int>("Lock", i) == 1;
            vo.CanUnlock = tmpTable.GetFldValue<int>("Unlock", i) == 1;
            vo.CanWatchWfProc = tmpTable.GetFldValue<int>("CanWatchWfProc", i) == 1;
            vo.ObjName = tmpTable.GetFldValue<string>("ObjName", i);
            vo.ObjType = (CESEnum_objType)tmpTable.GetFldValue<int>("ObjType", i);
            vo.UserId = tmpTable.GetFldValue<int>("UserId", i);

            pUser.AuthList.Add(vo);
        }
    }

    /// <summary>
    /// Picks one organisation among the sub-table rows located for this user. The rows are sorted
    /// by OrgPath and the one sorting last is kept. If no rows are located, the Org fields keep
    /// whatever the new ESUser held.
    /// </summary>
    private void feeOrgInfo(ref ESUser pUser, int pos)
    {
        string lookTable = "ES_v_DeptOrg";
        string str = LocateInSubTable(lookTable, pos);
        if (str == "")
        {
            return;
        }

        int idx = 0;
        BOTable tmpTable = SubTable(lookTable);
        List<Tuple<int, string, int>> paths = new List<Tuple<int, string, int>>();
        foreach (string p in str.Split(','))
        {
            // Each located entry must parse as an int row index, or Int32.Parse throws.
            idx = Int32.Parse(p);
            paths.Add(new Tuple<int, string, int>(tmpTable.GetFldValue<int>("OrgId", idx)
                                                 , tmpTable.GetFldValue<string>("OrgPath", idx)
                                                 , idx));
        }
        // String comparison puts a prefix before its extensions. For paths "001" and "001002", the
        // row with "001002" sorts last and is chosen.
        paths.Sort((a, b) => { return a.Item2.CompareTo(b.Item2); });
        // paths is never empty here, because str is not "" and Split always yields at least one
        // element.
        idx = paths.Last().Item3;

        pUser.OrgId = tmpTable.GetFldValue<int>("OrgId", idx);
        pUser.OrgNo = tmpTable.GetFldValue<string>("OrgNo", idx);
        pUser.OrgName = tmpTable.GetFldValue<string>("OrgName", idx);
        pUser.OrgFullName = tmpTable.GetFldValue<string>("OrgFullName", idx);
    }

    /// <summary>
    /// Sets the system-role flags. The located rows only decide whether to go on. The flags
    /// themselves come from re-querying the ES_v_UserSysRole sub table filtered on this user's Id
    /// and reading its first row.
    /// </summary>
    private void feeUserNFSAdmin(ref ESUser pUser, int pos = 0)
    {
        string LookTable = "ES_v_UserSysRole";

        string str = this.LocateInSubTable(LookTable, pos);
        if (str == "")
        {
            return;
        }

        int idx = Int32.Parse(str.Split(',')[0]);
        BOTable tmpTable = this.SubTable(LookTable);
        tmpTable.SetFilter("UserId", pUser.Id, "=");
        // If the filtered query fails or returns no rows, every role flag keeps its prior value.
        if (!tmpTable.GetList())
        {
            return;
        }
        if (tmpTable.RecordNum == 0)
        {
            return;
        }
        idx = 0;
        pUser.IsAdministrator = tmpTable.GetFldValue<int>("IsAdmin", idx) == 1;
        // IsAdmin implies each role below. For an administrator every flag is true whatever its
        // own column holds.
        pUser.IsDesigner = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsDesigner", idx) == 1;
        pUser.IsOwner = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsOwner", 0) == 1;
        pUser.IsDeptAdmin = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsDeptAdmin", idx) == 1;
        pUser.IsProcAdmin = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsProcAdmin", idx) == 1;
        pUser.IsNoticeAdmin = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsNoticeAdmin", idx) == 1;
        pUser.IsAuthAdmin = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsAuthAdmin", idx) == 1;
        pUser.IsDocAdmin = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsDocAdmin", idx) == 1;
        pUser.IsDocUser = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsDocUser", idx) == 1;
        pUser.IsDBAdmin = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsDBAdmin", idx) == 1;
        pUser.IsLogAdmin = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsLogAdmin", idx) == 1;
        pUser.IsNfsAdmin = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsNFSAdmin", idx) == 1;
        pUser.IsDeptNfsAdmin = pUser.IsAdministrator || tmpTable.GetFldValue<int>("IsDeptNFSAdmin", idx) == 1;
    }

    /// <summary>
    /// Stores recent design templates as the RtId values and the RtName values of the located rows,
    /// joined by "|", or "" when none are located. feeUserRecentUsed and feeUserShortCuts use the
    /// same format.
    /// </summary>
    private void feeUserRecentOpened(ref ESUser pUser, int pos = 0)
    {
        string LookTable = "ES_v_RecentOpenTmp";
        string str = this.LocateInSubTable(LookTable, pos);
        if (str == "")
        {
            pUser.RecentDgnTmps = "";
            return;
        }

        BOTable tmpTable = this.SubTable(LookTable);
        pUser.RecentDgnTmps = tmpTable.LinkFldValue("RtId", str, ",") + "|" + tmpTable.LinkFldValue("RtName", str, ",");
    }

    /// <summary>
    /// Wrapper that routes the ESUser's RecentFillTmps through the string overload below.
    /// </summary>
    private void feeUserRecentUsed(ref ESUser pUser, int pos = 0)
    {
        string newTmps = "";
        this.feeUserRecentUsed(ref newTmps, pos);
        pUser.RecentFillTmps = newTmps;
    }

    /// <summary>
    /// Reads ES_v_RecentNewCase rows for pos into recentTmps, as RtId values and RtName values
    /// joined by "|". When no rows are located, recentTmps is reset to "".
    /// </summary>
    private void feeUserRecentUsed(ref String recentTmps, int pos = 0)
    {
        string LookTable = "ES_v_RecentNewCase";
        string str = this.LocateInSubTable(LookTable, pos);
        if (str == "")
        {
            recentTmps = "";
            return;
        }

        BOTable tmpTable = this.SubTable(LookTable);
        recentTmps = tmpTable.LinkFldValue("RtId", str, ",") + "|" + tmpTable.LinkFldValue("RtName", str, ",");
    }

    /// <summary>
    /// Same "ids|names" format as the recent lists, taken from the ES_NewRepBar sub table.
    /// </summary>
    private void feeUserShortCuts(ref ESUser pUser, int pos = 0)
    {
        string LookTable = "ES_NewRepBar";
        string str = this.LocateInSubTable(LookTable, pos);
        if (str == "")
        {
            pUser.ShortCuts = "";
            return;
        }

        BOTable tmpTable = this.SubTable(LookTable);
        pUser.ShortCuts = tmpTable.LinkFldValue("RtId", str, ",") + "|" + tmpTable.LinkFldValue("RtName", str, ",");
    }

    /// <summary>
    /// Only DeptId values are linked here, so ChargeDeptIds has no "|" part. It is "" when nothing
    /// is located.
    /// </summary>
    private void feeUserChargeDepts(ref ESUser pUser, int pos = 0)
    {
        string lookTable = "ES_v_DeptAdmin";
        string str = LocateInSubTable(lookTable, pos);
        if (str == "")
        {
            pUser.ChargeDeptIds = "";
            return;
        }

        BOTable tmpTable = SubTable(lookTable);
        pUser.ChargeDeptIds = tmpTable.LinkFldValue("DeptId", str, ",");
    }

    /// <summary>
    /// Builds the option record from the first located ES_UserOption row. If none is located,
    /// pUser.Options is left untouched. Otherwise it is replaced by a new object, so no earlier
    /// option values carry over.
    /// </summary>
    private void feeUserOption(ref ESUser pUser, int pos)
    {
        string lookTable = "ES_UserOption";

        string str = this.LocateInSubTable(lookTable, pos);
        if (str == "")
        {
            return;
        }

        int idx = Int32.Parse(str.Split(',')[0]);
        BOTable tmpTable = this.SubTable(lookTable);
        CESType_UserOption opt = new CESType_UserOption();
        opt.DftRtId = tmpTable.GetFldValue<string>("DftRtId", idx);
        opt.DftWin = tmpTable.GetFldValue<int>("DftWin", idx);
        opt.MoveDirect = tmpTable.GetFldValue<int>("MoveDirect", idx);
        opt.UseDateObj = tmpTable.GetFldValue<int>("UseDateObj", idx) == 1;
        opt.UseTreeObj = tmpTable.GetFldValue<int>("UseTreeObj", idx) == 1;
        opt.UsePicObj = tmpTable.GetFldValue<int>("UsePicObj", idx) == 1;
        opt.TimeOnWork = tmpTable.GetFldValue<int>("TimeOnWork", idx) == 1;
        opt.TimeOnReport = tmpTable.GetFldValue<int>("TimeOnReport", idx) == 1;
        opt.ShowField = tmpTable.GetFldValue<string>("ShowField", idx);
        opt.QryAutoFill = tmpTable.GetFldValue<int>("QryAutoFill", idx) == 1;
        opt.WaQuicken = tmpTable.GetFldValue<int>("WaQuicken", idx) == 1;
        opt.ShowDoneWi = (CESEnum_ShowDoneWi)tmpTable.GetFldValue<int>("ShowDoneWi", idx);
        opt.WiDateUnit = (CESEnum_TimeUnit)tmpTable.GetFldValue<int>("WiDateUnit", idx);
        opt.WiDateNum = tmpTable.GetFldValue<int>("WiDateNum", idx);
        opt.MultiPage = tmpTable.GetFldValue<int>("MultiPage", idx) == 1;
        opt.PageSize = tmpTable.GetFldValue<int>("PageSize", idx);
        opt.DftBanner = tmpTable.GetFldValue<int>("DftBanner", idx);
        opt.DisplayHomePage = tmpTable.GetFldValue<int>("DisplayHomePage", idx) == 1;
        opt.DisplayTitleBar = tmpTable.GetFldValue<int>("DisplayTitleBar", idx) == 1;
        opt.PrimaryTitle = tmpTable.GetFldValue<string>("PrimaryTitle", idx);
        opt.PrimaryContentType = (CESEnum_UserContentType)tmpTable.GetFldValue<int>("PrimaryContentType", idx);
        opt.PrimaryContent = tmpTable.GetFldValue<int>("PrimaryContent", idx);
        opt.DisplayAssistant = tmpTable.GetFldValue<int>("DisplayAssistant", idx) == 1;
        opt.AssistantTitle = tmpTable.GetFldValue<string>("AssistantTitle", idx);
        opt.AssistantContentType = (CESEnum_UserContentType)tmpTable.GetFldValue<int>("AssistantContentType", idx);
        opt.AssistantContent = tmpTable.GetFldValue<int>("AssistantContent", idx);
        opt.TodoOrderBy = tmpTable.GetFldValue<int>("TodoOrderBy", idx);
        opt.TodoOrd = tmpTable.GetFldValue<int>("TodoOrd", idx);
        opt.DataOption = tmpTable.GetFldValue<string>("DataOption", idx);
        opt.ShowSubDirFile = tmpTable.GetFldValue<int>("ShowSubDirFile", idx) == 1;
        opt.ShowRecentUse = tmpTable.GetFldValue<int>("ShowRecentUse", idx) == 1;
        opt.RecentUseNum = tmpTable.GetFldValue<int>("RecentUseNum", idx);
        opt.ShowTodo = tmpTable.GetFldValue<int>("ShowTodo", idx) == 1;
        opt.ShowDoing = tmpTable.GetFldValue<int>("ShowDoing", idx) == 1;
        opt.ShowOffLineFillIn = tmpTable.GetFldValue<int>("ShowOffLineFillIn", idx) == 1;
        opt.ShowQuickFillInWeb = tmpTable.GetFldValue<int>("ShowQuickFillInWeb", idx) == 1;
        opt.MbFirstPage = (CESEnum_MbFirstPage)tmpTable.GetFldValue<int>("MbFirstPage", idx);
        opt.NoticeByMail = tmpTable.GetFldValue<int>("NoticeByMail", idx) == 1;
        opt.NoticeBySm = tmpTable.GetFldValue<int>("NoticeBySm", idx) == 1;
        opt.NoticeByIm = tmpTable.GetFldValue<int>("NoticeByIm", idx) == 1;
        opt.GridStyle = tmpTable.GetFldValue<string>("GridStyle", idx);
        opt.CloseBookAutoRefresh = tmpTable.GetFldValue<int>("CloseBookAutoRefresh", idx) == 1;
        pUser.Options = opt;

    }

    /// <summary>
    /// Loads the single business object from row 0 with only the always-on organisation lookup.
    /// </summary>
    protected override void GetBO_()
    {
        this.dyq = this.feeItem(0, false, false, false, false);
    }

    /// <summary>
    /// Rebuilds the LoginCheckType text that feeItem parses. For example, CheckGeneral and
    /// CheckFpOnly give "0,2". With no flag set it returns "0", so such a user reloads with
    /// CheckGeneral true.
    /// </summary>
    private string setLoginCheckType(ESUser pUser)
    {
        string pwdType = "";
        if (pUser.CheckGeneral)
        {
            pwdType = "0";
        }
        if (pUser.CheckLoginFp)
        {
            if (pwdType != "")
            {
                pwdType += ",";
            }
            pwdType += "1";
        }
        if (pUser.CheckFpOnly)
        {
            if (pwdType != "")
            {
                pwdType += ",";
            }
            pwdType += "2";
        }
        if (pwdType == "")
        {
            pwdType = "0";
        }
        return pwdType;
    }
    /// <summary>
    /// Writes one user into main-table row pos and its matching sub-table rows. nfs adds the
    /// registration row, mgr adds manager fields, isNew applies default settings and clears date
    /// fields, and saveOpt writes options for an existing user.
    /// </summary>
    private void setOneUser(ESUser pUser, bool nfs = false, bool mgr = false, int pos = 0, bool isNew = false, bool saveOpt = false)
    {
        // The IM id is login@database name, for example "u1" on database "db1" gives "u1@db1".
        // olImId uses the login as originally loaded, so a renamed login still yields its old id.
        string imId = pUser.Login + "@" + m_oConnState.db;
        string olImId = pUser.orgLogin + "@" + m_oConnState.db;
        // The second value is the id kept from loading.
        MainTable.SetFldValue("UserId", pUser.Id, pUser.orgId, pos);
        MainTable.SetFldValue("UType", pUser.UType, pos);
        MainTable.SetFldValue("BuiltIn", (pUser.BuiltIn ? 1 : 0), pos);
        MainTable.SetFldValue("DeptId", pUser.DeptId, pos);
        MainTable.SetFldValue("FirstName", pUser.FirstName, pos);
        MainTable.SetFldValue("LastName", pUser.LastName, pos);
        MainTable.SetFldValue("UserName", pUser.Name, pUser.orgName, pos);
        MainTable.SetFldValue("DispName", pUser.DispName, pos);
        MainTable.SetFldValue("UserLogin", pUser.Login, pUser.orgLogin, pos);
        // A copy saved on a login in another database (SaveOnLogin false) keeps its stored password.
        if (pUser.SaveOnLogin) MainTable.SetFldValue("UserPwd", pUser.UserPwd, pos);
        MainTable.SetFldValue("PwdType", pUser.PwdType, pos);
        MainTable.SetFldValue("P2", pUser.P2, pos);
        MainTable.SetFldValue("MobilePhone", pUser.MobilePhone, pos);
        MainTable.SetFldValue("Email", pUser.Email, pos);
        MainTable.SetFldValue("AccState", pUser.AccState, pos);
        MainTable.SetFldValue("RegState", pUser.RegState, pos);
        MainTable.SetFldValue("Domain", pUser.Domain, pos);
        MainTable.SetFldValue("LdDn", pUser.LdDn, pos);
        MainTable.SetFldValue("IpList", pUser.IpList, pos);
        MainTable.SetFldValue("SynLogin", (pUser.SynLogin ? 1 : 0), pos);
        MainTable.SetFldValue("ExitOnNewLogin", (pUser.ExitOnNewLogin ? 1 : 0), pos);
        MainTable.SetFldValue("IsOuter", (pUser.IsOuter ? 1 : 0), pos);
        MainTable.SetFldValue("OCompany", pUser.OuterInfo.Company, pos);
        MainTable.SetFldValue("OAddress", pUser.OuterInfo.Address, pos);
        MainTable.SetFldValue("OZipcode", pUser.OuterInfo.Zipcode, pos);
        MainTable.SetFldValue("OTelephone", pUser.OuterInfo.Telephone, pos);
        MainTable.SetFldValue("PwdNoChange", (pUser.PwdNoChange ? 1 : 0), pos);
        MainTable.SetFldValue("UseOtpAuth", (pUser.UseOtpAuth ? 1 : 0), pos);
        MainTable.SetFldValue("OtpTokenId", pUser.OtpTokenId, pos);
        MainTable.SetFldValue("NoAgent", (pUser.NoAgent ? 1 : 0), pos);
        MainTable.SetFldValue("ImId", imId, pos);
        MainTable.SetFldValue("RoleNames", pUser.RoleNames, pos);
        MainTable.SetFldValue("LoginCheckType", this.setLoginCheckType(pUser), pos);
        MainTable.SetFldValue("SmsVerify", (pUser.SmsVerify ? 1 : 0), pos);
        MainTable.SetFldValue("SmsVCode", pUser.SmsVCode, pos);
        MainTable.SetFldValue("WxAccount", pUser.WxAccount, pos);
        MainTable.SetFldValue("OrdNum", pUser.OrdNum, pos);
        MainTable.SetFldValue("WxUserId", pUser.WxUserId, pos);
        MainTable.SetFldValue("DingUserId", pUser.DingUserId, pos);
        MainTable.SetFldValue("OpenId", pUser.OpenId, pos);



        MainTable.SetFldValue("LinkId", pUser.LinkId, pos);


        MainTable.SetFldValue("MailAccount", pUser.MailAccount, pos);
        MainTable.SetFldValue("MailAccountPwd", pUser.MailAccountPwd, pos);
        MainTable.SetFldValue("FpGathered", (pUser.FpGathered ? 1 : 0), pos);

        // An empty or null token is skipped, so this call never sets AccessToken to blank.
        if (!String.IsNullOrEmpty(pUser.AccessToken))
        {
            MainTable.SetFldValue("AccessToken", pUser.AccessToken, pos);
        }

        // A new user starts with no lock, SMS-code or last-login time, and its password date is
        // set to the current time.
        if (isNew)
        {
            MainTable.SetFldValue("LockDate", null, pos, false, null, Enum_FldValueState.isNull);
            MainTable.SetFldValue("SmsVCodeTime", null, pos, false, null, Enum_FldValueState.isNull);
            MainTable.SetFldValue("LstLoginTime", null, pos, false, null, Enum_FldValueState.isNull);
            MainTable.SetFldValueCurrentTime("PwdDate", pos);
        }
        else
        {
            MainTable.SetFldValue("PwdDate", pUser.PwdDate, pos);
            // 1899-12-30 is treated as "no date" for each of these three fields and stored as
            // null. Any other value is written as given.
            if (pUser.LstLoginTime == new DateTime(1899, 12, 30))
            {
                MainTable.SetFldValue("LstLoginTime", null, pos, false, null, Enum_FldValueState.isNull);
            }
            else
            {
                MainTable.SetFldValue("LstLoginTime", pUser.LstLoginTime, pos);
            }
            if (pUser.SmsVCodeTime == new DateTime(1899, 12, 30))
            {
                MainTable.SetFldValue("SmsVCodeTime", null, pos, false, null, Enum_FldValueState.isNull);
            }
            else
            {
                MainTable.SetFldValue("SmsVCodeTime", pUser.SmsVCodeTime, pos);
            }
            if (pUser.LockDate == new DateTime(1899, 12, 30))
            {
                MainTable.SetFldValue("LockDate", null, pos, false, null, Enum_FldValueState.isNull);
            }
            else
            {
                MainTable.SetFldValue("LockDate", pUser.LockDate, pos);
            }
        }
        // Defaults must be copied into pUser.Options before the option write below, or a new user
        // would save the options it arrived with.
        if (isNew)
        {
            this.feeUserDftSetting(ref pUser);
        }
        if (isNew || saveOpt)
        {
            this.setUserOption(pUser.Options, pUser.Id, pos);
        }

        // The ES_UserMgr row always gets the user id. Its manager fields are written only when mgr
        // is set.
        BOTable subTable = SubTable("ES_UserMgr");
        subTable.SetFldValue("UserId", pUser.Id, pUser.orgId, pos);

        if (mgr)
        {
            subTable.SetFldValue("MgrType", pUser.UserMgr.MgrType, pos);
            subTable.SetFldValue("RoleId", pUser.UserMgr.RoleId, pos);
            subTable.SetFldValue("DeptId", pUser.UserMgr.DeptId, pos);
            subTable.SetFldValue("MgrId", pUser.UserMgr.MgrId, pos);
        }

        // Unlike the main row, whose UserPwd depends on SaveOnLogin, this row always receives the
        // password. AppId is given the same login app id as both values.
        subTable = SubTable("ES_ImUser");
        subTable.SetFldValue("ImId", imId, olImId, pos);
        subTable.SetFldValue("ESUserId", pUser.Id, pUser.orgId, pos);
        subTable.SetFldValue("Pwd", pUser.UserPwd, pos);
        subTable.SetFldValue("PwdType", pUser.PwdType, pos);
        subTable.SetFldValue("AppId", this.m_oConnState.loginInfo.appId, this.m_oConnState.loginInfo.appId, pos);

        // Registration row. RegTime is given the database's current-time function text from
        // dbFuncSpec, marked plainText, rather than a local timestamp.
        if (nfs)
        {
            subTable = SubTable("ES_UserRegInfo");
            subTable.SetFldValue("UserId", pUser.Id, pUser.orgId, pos);
            subTable.SetFldValue("RegState", pUser.RegState, pos);
            subTable.SetFldValue("IsOuter", (pUser.IsOuter ? 1 : 0), pos);
            subTable.SetFldValue("RegTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), pos, false, null, Enum_FldValueState.plainText);
            subTable.SetFldValue("UserName", pUser.Name, pos);
            subTable.SetFldValue("UserLogin", pUser.Login, pos);
            subTable.SetFldValue("UserPwd", pUser.UserPwd, pos);
            subTable.SetFldValue("PwdType", pUser.PwdType, pos);
            subTable.SetFldValue("P2", pUser.P2, pos);
            subTable.SetFldValue("DeptName", pUser.DeptName, pos);
            subTable.SetFldValue("MobilePhone", pUser.MobilePhone, pos);
            subTable.SetFldValue("Email", pUser.Email, pos);
            subTable.SetFldValue("UserDesc", pUser.UserDesc, pos);
        }
        // Group membership is written last, for every save.
        this.setUserGrp(pUser);
    }

    /// <summary>
    /// Copies unit-wide UI defaults into a new user's options. On first use it opens a home
    /// repository on this repo's connection state and caches its home settings in unitHome. Fields
    /// not listed keep their existing values.
    /// </summary>
    private void feeUserDftSetting(ref ESUser pUser)
    {
        if (unitHome == null)
        {
            ESHomeRepo homeRepo = new ESHomeRepo();
            homeRepo.Connect(m_oConnState, "", "");
            unitHome = homeRepo.GetOne(true, false);
        }
        pUser.Options.TodoOrd = unitHome.UiOption.TodoOrd;
        pUser.Options.TodoOrderBy = unitHome.UiOption.TodoOrderBy;
        pUser.Options.MultiPage = unitHome.UiOption.MultiPage;
        pUser.Options.PageSize = unitHome.UiOption.PageSize;
        pUser.Options.ShowDoneWi = unitHome.UiOption.ShowDoneWi;
        pUser.Options.WiDateUnit = unitHome.UiOption.WiDateUnit;
        pUser.Options.WiDateNum = unitHome.UiOption.WiDateNum;
        pUser.Options.ShowRecentUse = unitHome.UiOption.ShowRecentUse;
        pUser.Options.RecentUseNum = unitHome.UiOption.RecentUseNum;
        // The home stores this as an int, and only 1 counts as true.
        pUser.Options.ShowOffLineFillIn = unitHome.UiOption.ShowOffLineFillIn == 1;
        pUser.Options.MbFirstPage = unitHome.UiOption.MbFirstPage;
        pUser.Options.UseDateObj = unitHome.UiOption.UseDateObj;
        pUser.Options.UseTreeObj = unitHome.UiOption.UseTreeObj;
        pUser.Options.UsePicObj = unitHome.UiOption.UsePicObj;
        pUser.Options.CloseBookAutoRefresh = unitHome.UiOption.CloseBookAutoRefresh;
        pUser.Options.DftBanner = unitHome.UiOption.DftBanner;
        pUser.Options.DftRtId = unitHome.UiOption.DftRtId;
    }
}
