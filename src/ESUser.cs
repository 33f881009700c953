using System;
using ObraVan;

/// <summary>
/// A user of an application (a row of ES_User with its options, manager, roles, signatures,
/// additional properties and rights) as ESUserRepo reads and writes it. The stored password is
/// UserPwd (by PwdType) with P2 beside it; setting Pwd to a plain password makes both anew.
/// orgId/orgName/orgLogin keep the key values as loaded, so a save finds the stored row when they
/// change.
/// </summary>
public class ESUser : BOItem
{
    internal const string PwdKey = "<SM4_KEY>";

    public int Id { get; set; }
    public CESEnum_UserType UType { get; set; } = CESEnum_UserType.General;
    public bool BuiltIn { get; set; }
    public int DeptId { get; set; }
    public string DeptName { get; set; } = "";
    public string DeptNo { get; set; } = "";
    public string DeptFullName { get; set; } = "";
    public string DeptPath { get; set; } = "";
    public int OrgId { get; set; }
    public string OrgNo { get; set; } = "";
    public string OrgName { get; set; } = "";
    public string OrgFullName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Name { get; set; } = "";
    public string DispName { get; set; } = "";
    public string Login { get; set; } = "";
    public string MobilePhone { get; set; } = "";
    public string Email { get; set; } = "";
    public int AccState { get; set; }
    public CESEnum_UserRegState RegState { get; set; }
    public string Domain { get; set; } = "";
    public string LdDn { get; set; } = "";
    /// <summary>The addresses the user may log in from, e.g. "192.168.1.0/16"; empty allows any.</summary>
    public string IpList { get; set; } = "";
    public bool SynLogin { get; set; } = true;
    public bool ExitOnNewLogin { get; set; }
    public bool IsOuter { get; set; }
    public CESType_UserOuterInfo OuterInfo { get; set; } = new CESType_UserOuterInfo();
    public bool PwdNoChange { get; set; }
    public bool UseOtpAuth { get; set; }
    public string OtpTokenId { get; set; } = "";
    public bool NoAgent { get; set; }
    public string RoleNames { get; set; } = "";
    /// <summary>The login checks (ES_User.LoginCheckType "0,1,2"): password, password and fingerprint, fingerprint only.</summary>
    public bool CheckGeneral { get; set; } = true;
    public bool CheckLoginFp { get; set; }
    public bool CheckFpOnly { get; set; }
    public bool FpGathered { get; set; }
    public bool SmsVerify { get; set; }
    public string SmsVCode { get; set; } = "";
    public DateTime SmsVCodeTime { get; set; }
    public DateTime LstLoginTime { get; set; }
    public DateTime LockDate { get; set; }
    public DateTime PwdDate { get; set; }
    public int SleepMn { get; set; }
    public string WxAccount { get; set; } = "";
    public string WxUserId { get; set; } = "";
    public string DingUserId { get; set; } = "";
    public string OpenId { get; set; } = "";
    public string UUmId { get; set; } = "";
    public int OrdNum { get; set; }
    public int LinkId { get; set; }
    public string MailAccount { get; set; } = "";
    public string MailAccountPwd { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string UserDesc { get; set; } = "";
    /// <summary>False keeps the password as stored when the user is saved on a login in another database.</summary>
    public bool SaveOnLogin { get; set; } = true;

    public bool IsAdministrator { get; set; }
    public bool IsDesigner { get; set; }
    public bool IsOwner { get; set; }
    public bool IsDeptAdmin { get; set; }
    public bool IsProcAdmin { get; set; }
    public bool IsNoticeAdmin { get; set; }
    public bool IsAuthAdmin { get; set; }
    public bool IsDocAdmin { get; set; }
    public bool IsDocUser { get; set; }
    public bool IsDBAdmin { get; set; }
    public bool IsLogAdmin { get; set; }
    public bool IsNfsAdmin { get; set; }
    public bool IsDeptNfsAdmin { get; set; }

    /// <summary>"RtId,RtId|RtName,RtName" lists of the templates recently designed, filled, and on the shortcut bar.</summary>
    public string RecentDgnTmps { get; set; } = "";
    public string RecentFillTmps { get; set; } = "";
    public string ShortCuts { get; set; } = "";
    /// <summary>The departments the user manages, a comma list of ids.</summary>
    public string ChargeDeptIds { get; set; } = "";
    public CESType_UserOption Options { get; set; } = new CESType_UserOption();
    public CESType_UserManager UserMgr { get; set; } = new CESType_UserManager();
    public CESType_UserAddProp AddProp { get; set; } = new CESType_UserAddProp();
    public UserAuths AuthList { get; set; } = new UserAuths();
    public ESUserRoles Roles { get; set; } = new ESUserRoles();
    public ESSignatures Signatures { get; set; } = new ESSignatures();

    #region keys as loaded
    public int orgId;
    public string orgName = "";
    public string orgLogin = "";
    internal int OldId { get => orgId; set => orgId = value; }
    internal string OldName { get => orgName; set => orgName = value; }
    internal int gwe { get => orgId; set => orgId = value; }
    internal string gwf { get => orgName; set => orgName = value; }
    internal string gwg { get => orgLogin; set => orgLogin = value; }

    /// <summary>Marks the user stored: the current keys become the loaded ones and the password counts as unchanged.</summary>
    internal override void __n517a53d11601961337305597()
    {
        ExistsInDB = true;
        orgId = Id;
        orgName = Name;
        orgLogin = Login;
        dua = false;
        gwl = "";
    }
    #endregion

    #region password
    /// <summary>The stored password: the SM4 of its SM3 (IsSM3SM4), or an older form named by PwdType.</summary>
    public string UserPwd { get; set; } = "";
    public CESEnum_PwdType PwdType { get; set; }
    /// <summary>The SM4 of the password's MD5, kept for clients that check MD5.</summary>
    public string P2 { get; set; } = "";
    /// <summary>True once a new password was set (Pwd); the save then checks it against the rules and history.</summary>
    internal bool dua { get; set; }
    /// <summary>The plain password last set, for the rule checks; empty when none was set.</summary>
    internal string gwl { get; set; } = "";
    internal string gwk { get => UserPwd; set => UserPwd = value; }
    internal CESEnum_PwdType gwh { get => PwdType; set => PwdType = value; }
    internal string gwj { get => P2; set => P2 = value; }
    /// <summary>The stored (encrypted) password to write.</summary>
    public string EncPwd => UserPwd;
    /// <summary>The same stored password under the name the platform users use, to copy it between users.</summary>
    public string Password { get => UserPwd; set => UserPwd = value ?? ""; }
    /// <summary>The stored MD5 form (P2), copied together with Password.</summary>
    public string PwdSalt { get => P2; set => P2 = value ?? ""; }
    /// <summary>The password date to write: now after a new password, else the stored one.</summary>
    internal DateTime dub => dua ? DateTime.Now : PwdDate;

    /// <summary>
    /// A new plain password: it is stored as the SM4 of its SM3 (type IsSM3SM4) with P2 the SM4 of
    /// its MD5. Reading gives the plain password set, or null when none was set, so copying Pwd
    /// from a user read from the database changes nothing.
    /// </summary>
    public string Pwd
    {
        get => dua ? gwl : null;
        set
        {
            if (value == null) return;
            gwl = value;
            P2 = DBHelper.EncryptSM4(Pubfunc.MD5_Str(value), PwdKey);
            UserPwd = DBHelper.EncryptSM4(DBHelper.SM3_Str(value), PwdKey);
            PwdType = CESEnum_PwdType.IsSM3SM4;
            dua = true;
        }
    }

    /// <summary>Whether pwd is the user's password, by the form PwdType names; an empty stored password takes only an empty one.</summary>
    public bool VerifyPwd(string pwd)
    {
        pwd = pwd ?? "";
        if (UserPwd == "") return pwd == "";
        switch (PwdType)
        {
            case CESEnum_PwdType.IsMd5: return Pubfunc.MD5_Str(pwd) == UserPwd;
            case CESEnum_PwdType.IsMd5SM4: return Pubfunc.MD5_Str(pwd) == DBHelper.DecryptSM4(UserPwd, PwdKey);
            case CESEnum_PwdType.IsSM3: return DBHelper.SM3_Str(pwd) == UserPwd;
            case CESEnum_PwdType.IsSM3SM4: return DBHelper.SM3_Str(pwd) == DBHelper.DecryptSM4(UserPwd, PwdKey);
            default: return false;
        }
    }
    #endregion
}
