/*
 * Pushes a platform user into the application databases linked to any department on that user's
 * department path, creating or updating the user's copy in each and clearing the links of copies
 * reached through a previous department; GetUserIdsInApp maps platform link ids back to local user
 * ids. Display-only user and role items (UserSimple) and their list, with comma-joined ids, names
 * and roles, sit alongside. ESUser1 keeps a user's password as SM4-encrypted MD5 and SM3 hashes,
 * and CheckPwd compares a candidate with a stored value by password type. SyncGlobalUserToApp
 * first reads ESSystem, then reconnects its repositories to each application's Db in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Data;

using ObraVan;

using Newtonsoft.Json;

public partial class ESUserRepo : BOSet
{
    /// <summary>
    /// 同步ES_User.IsBuilt=1 的用户到所有应用
    /// </summary>
    /// <param name="user"></param>
    /// <param name="oldDeptId">＞0表示编辑，可反映出组织是否改变。</param>
    /// <param name="newUser">True表示新建用户</param>

    public void SyncGlobalUserToApp(ESUser user, int oldDeptId, bool newUser)
    {
        // tradeRepo and appRepo start on ESSystem to read the platform's departments and
        // applications; tradeRepo is reconnected to each application's Db in the loops below.
        ESDeptRepo tradeRepo = new ESDeptRepo();
        tradeRepo.Connect(m_oConnState.GetDesignerConn(), "ESSystem", "");
        ESApplicationRepo appRepo = new ESApplicationRepo();
        appRepo.Connect(m_oConnState.GetDesignerConn(), "ESSystem", "");
        // userRepo is connected only inside the loops, once per application.
        ESUserRepo userRepo = new ESUserRepo();
        List<cESApplication> clientApps = new List<cESApplication>();
        List<cESApplication> clientApps1 = new List<cESApplication>();
        // user.DeptId must name a platform department, because parentDept's Id and Path are read
        // with no null check.
        ESDept parentDept = tradeRepo.GetOne(user.DeptId);
        ESDept parentDept1 = null;
        // The previous department is read only when editing (oldDeptId > 0) and the department
        // changed; a new user passes 0 and skips it.
        if(parentDept.Id != oldDeptId && oldDeptId>0)
        {
            parentDept1 = tradeRepo.GetOne(oldDeptId);
        }
        // 查找该用户应用对应的客户端
        cESApplications apps = appRepo.GetAll();
        // An app qualifies when a department linked to it is any id on parentDept.Path: ".1.5.12."
        // trims to "1.5.12" and splits into 1, 5 and 12, so an app linked to department 5 matches.
        foreach (cESApplication app in apps)
        {
            List<int> deptIds = tradeRepo.GetDeptAppList(app.AppId);
            foreach (int deptId in deptIds)
            {
                string []strAppdeptIds = parentDept.Path.Trim(new char[] { '.' }).Split(new char[] { '.' });
                // An app linked to several departments on the path is added once per match, so
                // clientApps can list it more than once and the loops below visit it that many
                // times.
                if (strAppdeptIds.Contains(deptId.ToString()))
                    clientApps.Add(app);
                // The same test runs against the previous department's path to collect the apps it
                // reached.
                if (parentDept.Id != oldDeptId && oldDeptId > 0 && parentDept1 != null && !string.IsNullOrWhiteSpace(parentDept1.Path))
                {
                    string[] strAppdeptIds1 = parentDept1.Path.Trim(new char[] { '.' }).Split(new char[] { '.' });
                    if (strAppdeptIds1.Contains(deptId.ToString()))
                        clientApps1.Add(app);
                }
            }
        }

        // sPwd is passed by ref to every SyncGlobalUser call below, so a value one call leaves in
        // it reaches the next.
        string sPwd = "";
        if (newUser)
        {
            foreach (cESApplication app in clientApps)
            {
                // Application departments are found by LinkId equal to the platform department's
                // Id, except platform department 1, which maps to the application department whose
                // Id is 2.
                tradeRepo.Connect(m_oConnState.GetDesignerConn(), app.Db, "");
                userRepo.Connect(m_oConnState.GetDesignerConn(), app.Db, "");
                ESDepts deptsll = tradeRepo.GetList();
                ESDept deptApp=null;
                if(parentDept.Id != 1)
                    deptApp = deptsll.FirstOrDefault(o => o.LinkId == parentDept.Id);
                else
                    deptApp = deptsll.FirstOrDefault(o => o.Id == 2);
                // With no matching department the application is skipped here, whereas the edit
                // branch falls back to the root department.
                if (deptApp != null)
                {
                    // 兼容老客户端
                    user.Id = 0;
                    // The caller's user object is reused for every application: its Id is cleared
                    // and DeptId overwritten each time and it goes to Save by ref, so afterwards
                    // it holds the last application's values.
                    user.DeptId = deptApp.Id;
                    userRepo.Save(ref user);
                    userRepo.SyncGlobalUser(user, ref sPwd);
                }
            }
        }
        else
        {
            // Runs only when an edit moved the user to another department.
            if(oldDeptId != user.DeptId && oldDeptId > 0)
            {
                // 原组织所在应用中的用户解除关联
                foreach (cESApplication app in clientApps1)
                {
                    // This repository itself, not userRepo, is reconnected to the application; the
                    // update goes through a separate accessor built from the designer connection,
                    // setting LinkId to 0 on rows carrying the user's LinkId, then committed.
                    Connect(m_oConnState.GetDesignerConn(), app.Db, "");
                    IDBAccessor dba = DBHelper.CreateDba(m_oConnState.GetDesignerConn(), "");
                    string sql = "update ES_User set LinkId = 0 where LinkId = " + user.LinkId;
                    dba.ExecSql(ref sql, null, null, false, null);
                    dba.CommitTrans();
                }
            }
            // Edit branch: in each qualifying application the existing copy is looked up by login
            // and created when missing.
            foreach (cESApplication app in clientApps)
            {
                // Reset for each application so that only a copy created in this pass triggers
                // SyncGlobalUser.
                newUser = false;
                ESUser appUser = null;
                userRepo.Connect(m_oConnState.GetDesignerConn(), app.Db, "");
                // 取得所有，包括删除的。设计器中的管理员删除后也需要再创建
                ESUsers users = userRepo.GetList("", 0, -1, "", false, "", false, 0, false, true);  // 管理员删除后也需要恢复创建
                // 更新用户所在组织、姓名、口令、IP等可能已被更改的信息
                foreach (ESUser uI in users)
                {
                    // Login is compared with ==, an ordinal, case-sensitive match; the first match
                    // wins.
                    if (uI.Login == user.Login)
                    {
                        appUser = uI;
                        break;
                    }
                }

                // 兼容老客户端
                tradeRepo.Connect(m_oConnState.GetDesignerConn(), app.Db, "");
                // The root department is the fallback when no application department maps to the
                // user's department.
                ESDept rootTrade = tradeRepo.GetOne("_root");
                ESDepts deptsll = tradeRepo.GetList();
                ESDept deptApp = null;
                // Same mapping as for new users, but keyed on user.DeptId.
                if (user.DeptId != 1)
                    deptApp = deptsll.FirstOrDefault(o => o.LinkId == user.DeptId);
                else
                    deptApp = deptsll.FirstOrDefault(o => o.Id == 2);
                // A missing copy starts with Id 0 and a fixed initial last-login time.
                if (appUser == null) // 未找到进行新建
                {
                    appUser = new ESUser();
                    appUser.Id = 0;
                    appUser.LstLoginTime = new DateTime(1899, 12, 30);
                    newUser = true;
                }

                // rootTrade must exist whenever deptApp is null, since its Id is read without a
                // check.
                appUser.DeptId = deptApp != null ? deptApp.Id : rootTrade.Id;
                appUser.LinkId = user.LinkId;
                appUser.Name = user.Name;
                appUser.Email = user.Email;
                appUser.FirstName = user.FirstName;
                appUser.WxAccount = user.WxAccount;
                appUser.LastName = user.LastName;
                appUser.Name = user.Name;
                appUser.DispName = user.DispName;
                appUser.IpList = user.IpList;
                appUser.Login = user.Login;
                appUser.UUmId = user.UUmId;
                appUser.gwh = user.gwh;
                appUser.gwj = user.gwj;
                appUser.AccState = user.AccState;
                appUser.MobilePhone = user.MobilePhone;
                appUser.SynLogin = user.SynLogin;
                appUser.PwdNoChange = user.PwdNoChange;
                appUser.ExitOnNewLogin = user.ExitOnNewLogin;
                appUser.NoAgent = user.NoAgent;
                appUser.SmsVerify = user.SmsVerify;
                // The WeChat and DingTalk ids are copied only when the login's feature level is at
                // least 3; otherwise the copy keeps its own.
                if(m_oConnState.loginInfo.feature >= 3)
                {
                    appUser.WxUserId = user.WxUserId;
                    appUser.DingUserId = user.DingUserId;
                }

                // 一定不要改口令！否则客户端打开一个数据库后会回刷其它数据库的用户口令
                appUser.SaveOnLogin = false;
                // Pwd is never assigned on appUser, so an existing copy keeps its stored password
                // through this save.
                userRepo.Save(ref appUser);
                if (newUser)
                {
                    // SyncGlobalUser runs only for copies created in this pass.
                    userRepo.SyncGlobalUser(appUser, ref sPwd);
                }
            }
        }
    }
    /// <summary>
    /// Returns the local UserIds of the rows whose LinkId is in the comma list linkIds, joined by
    /// commas, e.g. "3,7" giving "12,15"; a failed read throws via ThrowError, and no match gives
    /// "".
    /// </summary>
    public string GetUserIdsInApp(string linkIds)
    {
        ClearValuesAndFilter();
        MainTable.SetFilterIn("LinkId", linkIds, false);
        // Only the listed columns are read, enough for the item built below.
        if (!MainTable.GetList(false, "UserId,UserName,DeptId,DeptName,UserLogin,RoleNames,DeptNo", "")) ThrowError(MainTable.ErrInfo);
        ESUsers users = new ESUsers();
        ESUser user = null;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            // Builds each user without roles, recent items or charged departments.
            user = __GetItemWithoutPara(i,false,false,false);
            users.Add(user.Name, user, user.Id);
        }
        return string.Join(",", users.Select(o=>o.Id));
    }
    enum ErrorCode : int { user_not_found = 1131, user_found_error = 1109, can_not_delete_super_of_other_user = 1107, can_not_delete_logon_user = 1185, Undefined = -1 };
}
/// <summary>
/// 仅供显示
/// </summary>
public class UserSimple : BOItem
{
    /// <summary>
    /// Left empty: unlike ESUser1 below, which records its id, name and login as loaded here,
    /// UserSimple keeps no loaded values.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
    }
    /// <summary>
    /// 用户Id
    /// </summary>
    int userId;
    /// <summary>
    /// 用户Id
    /// </summary>
    public int UserId { get { return userId; } set { userId = value; } }
    /// <summary>
    /// 用户姓名
    /// </summary>
    string userName;
    /// <summary>
    /// 用户姓名
    /// </summary>
    public string UserName { get { return userName; } set { userName = value; } }
    /// <summary>
    /// 用户登录名
    /// </summary>
    string userLogin;
    /// <summary>
    /// 用户登录名
    /// </summary>
    public string UserLogin { get { return userLogin; } set { userLogin = value; } }
    /// <summary>
    /// 组织Id
    /// </summary>
    int deptId;
    /// <summary>
    /// 组织Id
    /// </summary>
    public int DeptId { get { return deptId; } set { deptId = value; } }
    /// <summary>
    /// 组织名
    /// </summary>
    string deptName;
    /// <summary>
    /// 组织名
    /// </summary>
    public string DeptName { get { return deptName; } set { deptName = value; } }
    /// <summary>
    /// 角色Id
    /// </summary>
    int roleId;
    /// <summary>
    /// 角色Id
    /// </summary>
    public int RoleId { get { return roleId; } set { roleId = value; } }
    /// <summary>
    /// 角色名
    /// </summary>
    string roleName;
    /// <summary>
    /// 角色名
    /// </summary>
    public string RoleName { get { return roleName; } set { roleName = value; } }
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="id">用户编码</param>
    /// <param name="name">用户姓名</param>

    public UserSimple(int id,string name ,string login,int deptId,string depName)
    {
        // A user item leaves RoleId at 0 and RoleName null.
        this.UserId = id;
        this.UserName = name;
        this.UserLogin = login;
        this.DeptId = deptId;
        this.DeptName = depName;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="RoleId">角色编码</param>
    /// <param name="RoleName">角色名称</param>

    public UserSimple(int RoleId, String RoleName)
    {
        // A role item leaves the user fields at 0 or null, so joins over it give empty slots.
        this.RoleId = RoleId;
        this.RoleName = RoleName;
    }
}
/// <summary>
/// 用户基本信息
/// </summary>
public class UserSimples : BOList<UserSimple>
{
    /// <summary>
    /// 用户编码中间用逗号隔开并组合成一个字符串
    /// </summary>
    public string UserIds
    {
        get
        {
            // Ids are joined in list order, e.g. items 3 and 8 give "3,8".
            if (Count == 0) return "";
            else return string.Join(",", this.Select(o => o.UserId));
        }
    }
    /// <summary>
    /// 用户姓名中间用逗号隔开并组合成一个字符串
    /// </summary>
    public string UserNames
    {
        get
        {
            // A null name, as on role items, joins as an empty slot: "A,,B".
            if (Count == 0) return "";
            else return string.Join(",", this.Select(o => o.UserName));
        }
    }
    /// <summary>
    /// 角色名称式中间用逗号隔开并组合成一个字符
    /// </summary>
    public string RoleNames
    {
        get
        {
            // User items carry a null RoleName, which joins as an empty slot.
            if (Count == 0) return "";
            else return string.Join(",", this.Select(o => o.RoleName));
        }
    }
    /// <summary>
    /// 判断字典人员项或角色项是否包含某个Key值，并返回其Name值
    /// </summary>
    /// <param name="key"></param>
    /// <param name="type">0,角色项；1，人员项</param>
    /// <returns></returns>
    public string GetName(string key, int type)
    {
        // A missing key gives "" whatever type is; type 0 reads the role name and any other value
        // the user name.
        if (!ContainsKey(key)) return "";
        UserSimple item = this.Item(key);
        if (type == 0) return item.RoleName;
        else return item.UserName;
    }
}
/// <summary>
/// A user record whose password exists only in hashed, SM4-encrypted forms, with the id, name and
/// login as loaded kept apart from the current ones.
/// </summary>
public class ESUser1 : BOItem
{
    /// <summary>
    /// After a committed save the current id, name and login become the loaded ones, so later edits
    /// can be compared against them.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
        ExistsInDB = true;
        OldId = Id;
        OldName = Name;
        OldLogin = Login;
    }
    /// <summary>
    /// Key passed to DBHelper.EncryptSM4 for both stored password forms.
    /// </summary>
    internal const string PwdKey = "<SM4_KEY>";
    /// <summary>
    /// plainPwd keeps in memory the text given to Pwd, readable through PlainPwd.
    /// </summary>
    string plainPwd = "", pwdSM4 = "", pwdMd5SM4 = "";
    /// <summary>
    /// Only the Pwd setter sets this flag in this class.
    /// </summary>
    internal bool pwdChanged = false;

    internal System.DateTime timeStamp = new System.DateTime();
    /// <summary>
    /// 系统统一编码，保持全网唯一。
    /// </summary>
    int id = 0; public int Id { get { return id; } set { id = value; } }
    /// <summary>
    /// 兼容老客户端
    /// </summary>
    int oldId = 0; internal int OldId { get { return oldId; } set { oldId = value; } }
    /// <summary>
    /// 用户的类型。1，普通用户；2，内置用户（CLNET内置用户，Java使用过，无实际用途）。
    /// </summary>

    CESEnum_UserType userType = CESEnum_UserType.General; public CESEnum_UserType UType { get { return userType; } set { userType = value; } }
    /// <summary>
    ///内置标识
    /// </summary>

    bool builtIn = false; public bool BuiltIn { get { return builtIn; } internal set { builtIn = value; } }
    /// <summary>
    /// 名字
    /// </summary>

    string firstName = ""; public string FirstName { get { return firstName; } set { firstName = value; } }
    /// <summary>
    /// 姓氏
    /// </summary>

    string lastName = ""; public string LastName { get { return lastName; } set { lastName = value; } }
    /// <summary>
    /// LastName+FirstName 全名
    /// </summary>

    string name = ""; public string Name { get { return name; } set { name = value; } }
    /// <summary>
    /// 兼容老客户端
    /// </summary>
    string oldName = ""; internal string OldName { get { return oldName; } set { oldName = value; } }
    /// <summary>
    /// 显示名
    /// </summary>

    string dispName = ""; public string DispName { get { return dispName; } set { dispName = value; } }
    /// <summary>
    /// 登录名
    /// </summary>

    string login = ""; public string Login { get { return login; } set { login = value; } }
    /// <summary>
    /// 兼容老客户端
    /// </summary>
    string oldLogin = ""; internal string OldLogin { get { return oldLogin; } set { oldLogin = value; } }
    /// <summary>
    /// 口令类型
    /// </summary>

    CESEnum_PwdType pwdType; internal CESEnum_PwdType PwdType { get { return pwdType; } set { pwdType = value; } }
    /// <summary>
    /// 必须为Md5编码
    /// </summary>

    public string Pwd
    {
        // Write-only: one value yields two stored forms, SM4 over MD5 and SM4 over SM3, and always
        // sets PwdType to IsSM3SM4.
        set
        {
            /* 任何时候口令都保存为;密码类型为SM3/SM4 */
            plainPwd = value; pwdMd5SM4 = DBHelper.EncryptSM4(Pubfunc.MD5_Str(plainPwd), PwdKey); pwdSM4 = DBHelper.EncryptSM4(DBHelper.SM3_Str(plainPwd), PwdKey); PwdType = CESEnum_PwdType.IsSM3SM4; pwdChanged = true;
        }
    }
    /// <summary>
    /// MD5编码口令并SM4加密的结果。
    /// </summary>

    public string PwdMd5SM4 { get { return pwdMd5SM4; } set { pwdMd5SM4 = value; } }
    /// <summary>
    /// 根据PwdType加密后的口令。
    /// </summary>

    internal string PwdSM4 { get { return pwdSM4; } set { pwdSM4 = value; } }
    /// <summary>
    /// 设置的原始口令
    /// </summary>

    internal string PlainPwd { get { return plainPwd; } }
    /// <summary>
    /// 手机号码。
    /// </summary>

    string mobilePhone = ""; public string MobilePhone { get { return mobilePhone; } set { mobilePhone = value; } }
    /// <summary>
    /// 帐户状态
    /// </summary>

    int accState = 0; public int AccState { get { return accState; } set { accState = value; } }
    /// <summary>
    /// 用户类型。0，内置，不能删除。1，管理员添加，业主可删除。2，安卓用户自助注册；3，苹果
    /// </summary>

    int regState = 0; public int RegState { get { return regState; } set { regState = value; } }
    /// <summary>
    /// 域名（域外为空）
    /// </summary>

    string domain = ""; public string Domain { get { return domain; } set { domain = value; } }
    /// <summary>
    /// AD域专用，用户登录名
    /// </summary>

    string ldDn = ""; public string LdDn { get { return ldDn; } set { ldDn = value; } }
    /// <summary>
    /// 新登录后该用户在别的地方是否退出
    /// </summary>

    bool exitOnNewLogin = false; public bool ExitOnNewLogin { get { return exitOnNewLogin; } set { exitOnNewLogin = value; } }
    /// <summary>
    /// 允许的IP地址范围,如192.168.1.0/16,172.1.1.1/24,
    /// 任何IP都可接入，如空或都为0
    /// </summary>

    string ipList = ""; public string IpList { get { return ipList; } set { ipList = value; } }
    /// <summary>
    /// 是否同步登录信息，让Java、Monitor等服务端也可访问
    /// </summary>

    bool synLogin = true; public bool SynLogin { get { return synLogin; } set { synLogin = value; } }
    /// <summary>
    /// true表示使用手机验证码方式登录
    /// </summary>

    bool smsVerify = false; public bool SmsVerify { get { return smsVerify; } set { smsVerify = value; } }
    /// <summary>
    /// （预留）true表示使用动态口令登录
    /// </summary>

    bool useOtpAuth = false; public bool UseOtpAuth { get { return useOtpAuth; } set { useOtpAuth = value; } }
    /// <summary>
    /// （预留）硬件令牌使用此编码，软件令牌方式不使用令牌
    /// </summary>

    string otpTokenId = ""; public string OtpTokenId { get { return otpTokenId; } set { otpTokenId = value; } }
    /// <summary>
    /// 保留，休眠时间（分钟）
    /// </summary>

    int sleepMn = 0; public int SleepMn { get { return sleepMn; } set { sleepMn = value; } }
    /// <summary>
    /// id
    /// </summary>

    int linkId = 0; public int LinkId { get { return linkId; } set { linkId = value; } }

    /// <summary>
    /// Restates the field initialisers; RegState, SleepMn and PwdType are left at their defaults.
    /// </summary>
    public ESUser1()
    {
        Id = 0;
        OldId = 0;
        UType = CESEnum_UserType.General;
        BuiltIn = false;
        FirstName = "";
        LastName = "";
        Name = "";
        OldName = "";
        DispName = "";
        Login = "";
        OldLogin = "";
        MobilePhone = "";
        AccState = 0;
        Domain = "";
        LdDn = "";
        IpList = "";
        SynLogin = true;
        ExitOnNewLogin = false;
        SmsVerify = false;
        UseOtpAuth = false;
        OtpTokenId = "";
    }
    /// <summary>
    /// An empty stored value accepts only an empty candidate. IsMd5 compares the MD5 of pwd with
    /// stored directly; IsMd5SM4 and IsSM3SM4 decrypt stored and compare it with the MD5 or SM3 of
    /// pwd; any other type fails.
    /// </summary>
    internal static bool CheckPwd(string pwd, string stored, CESEnum_PwdType type)
    {
        /* 口令改为SM3，但兼容MD5 */
        bool vSMd5 = false; if (stored == "") { return pwd == ""; }
        if (type == CESEnum_PwdType.IsMd5) { if (Pubfunc.MD5_Str(pwd) == stored) { vSMd5 = true; } } /* 口令用MD5 */
        else if (type == CESEnum_PwdType.IsMd5SM4) { if (Pubfunc.MD5_Str(pwd) == DBHelper.DecryptSM4(stored)) { vSMd5 = true; } } /* 口令用MD5 SM4 */
        else if (type == CESEnum_PwdType.IsSM3SM4) { if (DBHelper.SM3_Str(pwd) == DBHelper.DecryptSM4(stored)) { vSMd5 = true; } }
        return vSMd5;
    }
    /// <summary>
    /// 密码认证，需要时fp_DOBroker.es4PageLogin会调用此方法。注意此方法需要保证线程安全。
    /// </summary>
    /// <param name="pwd">md5编码后的密码</param>
    /// <returns></returns>

    public bool VerifyPwd(string pwd)
    {
        // CheckPwd hashes pwd itself, so under IsSM3SM4 pwd must equal the exact text once given
        // to Pwd.
        return CheckPwd(pwd, pwdSM4, PwdType);
    }
    // The forms the repositories use for the members above: the stored password and its type, the
    // password date, the id, name and login as loaded, and the password check.
    internal string gwq { get { return PwdSM4; } set { PwdSM4 = value; } }
    /// <summary>
    /// Aliases of PwdType and, below, of the loaded id, name and login.
    /// </summary>
    internal CESEnum_PwdType gwp { get { return PwdType; } set { PwdType = value; } }
    /// <summary>
    /// An independent auto-property, not tied to timeStamp.
    /// </summary>
    internal System.DateTime ebx { get; set; }
    internal int gwm { get { return OldId; } set { OldId = value; } }
    internal string gwn { get { return OldName; } set { OldName = value; } }
    internal string gwo { get { return OldLogin; } set { OldLogin = value; } }
    /// <summary>
    /// Three aliases of CheckPwd with identical results.
    /// </summary>
    internal static bool edj(string pwd, string stored, CESEnum_PwdType type) => CheckPwd(pwd, stored, type);
    internal static bool ComparePwd(string pwd, string stored, CESEnum_PwdType type) => CheckPwd(pwd, stored, type);
    internal static bool ValidatePwd(string pwd, string stored, CESEnum_PwdType type) => CheckPwd(pwd, stored, type);
}
