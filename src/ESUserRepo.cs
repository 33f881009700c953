/*
 * Describes the storage layout of a user record to its BOSet base. The Init_ override names
 * ES_User as the main table, lists its columns with type, label and length, and marks UserLogin
 * and UserName with AddAk. It then declares a run of sub tables, each as one block: AddSubTable,
 * that table's AddFldInSub columns and, for most, an AddFk or AddRestrictFk call that ties it back
 * to ES_User by UserId, DeptId or ImId. Apart from GetDisplayName label lookups every argument is
 * a literal, so the meaning lies in the names, the flags and the grouping of calls into blocks. A
 * few AddFk calls near the end name tables that get no AddSubTable block here, so only their link
 * to ES_User is stated.
 */
using System;
using ObraVan;

/// <summary>
///默认表:ES_User
/// </summary>
public partial class ESUserRepo : BOSet
{
    /// <summary>
    /// Each statement is one call on the base class with fixed arguments, and tables and columns
    /// are named by string, so a misspelt name still compiles. Every AddFldInSub and AddFk that
    /// names a sub table declared in this method comes after that table's AddSubTable call. A new
    /// column goes inside the block of the table it belongs to, so that this grouping holds.
    /// </summary>
    protected override void Init_()
    {
        // ES_User is passed first and ES_v_User second, with the four remaining strings empty.
        // AddSubTable shows the same pairing for ES_UserOption with ES_v_UserOption and for
        // ES_NewRepBar with ES_v_UserShortcut. The call comes before every column and sub-table
        // declaration.
        this.SetMainTable("ES_User", "ES_v_User", "", "", "", "");
        // UserId is the only main column passed true as the sixth argument. AddFldInSub carries
        // the same flag one place later, in its seventh argument, because it takes the table name
        // first. UserId is also the ES_User column named in every AddFk except those for
        // ES_v_DeptOrg and ES_ImUser, and in both AddRestrictFk calls, so renaming it affects all
        // of those links.
        this.AddFldInMain("UserId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // Int and DateTime columns pass 0 as the fifth argument, the length slot. VChar columns
        // pass sizes such as 20, 50, 200, 300, 500, 1024 or 2000, and a few of them, such as
        // DeptNo and P2, pass 0 as well.
        this.AddFldInMain("UType", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_User_UType), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("BuiltIn", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_User_BuiltIn), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // DeptId is the ES_User column the ES_v_DeptOrg block links on, so that sub table joins by
        // this value rather than by UserId. It is labelled with the Enum_DispName.ES_HomeInfo_Id
        // key, as UserId is.
        this.AddFldInMain("DeptId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // DeptNo, DeptName, DeptFullName and Path are passed true as the eighth argument, as are
        // FpEnabled, FpTemplate1, FpTemplate2 and SleepMn further down; every other main column
        // passes false there. DeptNo, DeptFullName and Path also pass an empty label string
        // instead of a GetDisplayName result.
        this.AddFldInMain("DeptNo", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DeptName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_DeptName), "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DeptFullName", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Path", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        // FirstName and LastName, like most columns below, take their label from
        // Enum_DispName.ES_HomeInfo_Id, the same key that UserId uses. The main columns given a
        // key of their own are UType, BuiltIn, DeptName, UserName, DispName, UserLogin,
        // MobilePhone, Email, AccState, RoleNames, FpEnabled, FpGathered and WxAccount.
        this.AddFldInMain("FirstName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("LastName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // UserName is the only main column passed true as the twelfth argument, and with UserLogin
        // it is handed to MainTable.AddAk below. Its length is 300, while ES_UserRegInfo and
        // ES_UserRegInfoHis declare their UserName with 50. A value from those tables therefore
        // always fits here, but a value from here can be longer than they allow.
        this.AddFldInMain("UserName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_UserName), "", 300, false, CESEnum_SysId.none, false, "", "", 0, true, true, "", false, false);
        // DispName has its own label key, ES_User_DispName, which the DispName column of
        // ES_v_UserRs also uses.
        this.AddFldInMain("DispName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_DispName), "", 300, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // UserLogin is declared with length 50, the same as the UserLogin column of ES_UserRegInfo
        // and ES_UserRegInfoHis, and it is the first column passed to MainTable.AddAk.
        this.AddFldInMain("UserLogin", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_UserLogin), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // UserPwd has length 200, the same as UserPwd in ES_UserRegInfo and ES_UserRegInfoHis. The
        // password columns of ES_ImUser and ES_UserPwdHis pass 0 instead.
        this.AddFldInMain("UserPwd", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // MobilePhone, at 200, and Email, at 50, have the same lengths as the columns of those
        // names in the two registration tables.
        this.AddFldInMain("MobilePhone", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_MobilePhone), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Email", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_Email), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // PwdDate, LockDate, SmsVCodeTime, LstLoginTime and UpdTime are the DateTime columns of
        // ES_User, and each passes length 0.
        this.AddFldInMain("PwdDate", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // The label key ES_User_AccState is used again by ES_v_UserRs for its AccStateDesc column.
        this.AddFldInMain("AccState", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_User_AccState), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // RegState is declared again, separately, in ES_UserRegInfo, ES_UserRegInfoHis and
        // ES_v_UserRs. Each AddFldInSub stands on its own, so changing the type here leaves those
        // declarations as they are.
        this.AddFldInMain("RegState", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("LockDate", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Domain", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("LdDn", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("IpList", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("SynLogin", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("ExitOnNewLogin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // IsOuter and the four columns after it match columns of ES_UserRegInfo. IsOuter pairs
        // with IsOuter, and OCompany, OAddress, OZipcode and OTelephone pair with Company,
        // Address, Zipcode and Telephone, at the same lengths of 256, 256, 20 and 50.
        this.AddFldInMain("IsOuter", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("OCompany", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("OAddress", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("OZipcode", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("OTelephone", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("PwdNoChange", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("UseOtpAuth", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("OtpTokenId", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("NoAgent", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // ImId, a VChar of length 50, is the ES_User column that the ES_ImUser block links on.
        // ES_ImUser declares its own ImId at the same length and flags it in the seventh argument.
        this.AddFldInMain("ImId", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("ImSignature", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("AddPwd", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // At 2000, RoleNames is, with ShowField in ES_UserOption, the longest explicit length in
        // the method. ES_v_UserRs declares a RoleNames column with the same label key and length
        // 0.
        this.AddFldInMain("RoleNames", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_RoleNames), "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("LoginCheckType", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // FpEnabled and FpGathered carry their own label keys, which ES_v_UserRs reuses for
        // FpEnabledDesc and FpGatheredDesc next to its own Int columns of the same two names. Of
        // the pair, only FpEnabled is passed true as the eighth argument.
        this.AddFldInMain("FpEnabled", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_User_FpEnabled), "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("FpGathered", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_User_FpGathered), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("SmsVerify", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("SmsVCode", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("SmsVCodeTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // WxAccount has length 100, the same as the WxAccount column of ES_UserRegInfoHis;
        // ES_UserRegInfo declares no WxAccount column.
        this.AddFldInMain("WxAccount", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_WxAccount), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("LstLoginTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // OrdNum passes an empty label, and ES_v_UserRs declares an OrdNum column of its own.
        this.AddFldInMain("OrdNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("WxUserId", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 30, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DingUserId", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 30, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("OpenId", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // UpdTime is also declared in ES_UserOption, ES_UserMgr, ES_ImUser, ES_UserBanner,
        // ES_UserPwdHis and ES_UserRole. Each table's column is a separate declaration.
        this.AddFldInMain("UpdTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // FpTemplate1 and FpTemplate2 are the only main columns passed true as the fifteenth
        // argument, and both are also true in the eighth. From here to P2 every column passes an
        // empty label. Here the two pass length 0, while ES_UserOption declares columns with the
        // same names at length 1000.
        this.AddFldInMain("FpTemplate1", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", true, false);
        this.AddFldInMain("FpTemplate2", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", true, false);
        // SleepMn is the one Int column passed true as the eighth argument apart from FpEnabled.
        this.AddFldInMain("SleepMn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("MailAccount", ESDataTypes.VChar, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("MailAccountPwd", ESDataTypes.VChar, "", "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("AccessToken", ESDataTypes.VChar, "", "", 1024, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // The main LinkId column passes an empty label. The key Enum_DispName.ES_User_LinkId
        // appears only on the LinkIdDesc column of ES_v_UserRs.
        this.AddFldInMain("LinkId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("AddPwdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // PwdType and P2 are also declared in ES_UserRegInfo and ES_UserRegInfoHis, and PwdType in
        // ES_ImUser and ES_UserPwdHis as well. Those are separate declarations, so a type change
        // here does not carry over to them.
        this.AddFldInMain("PwdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("P2", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // AddAk is called on MainTable once each for UserLogin and UserName, after all main
        // columns have been declared, so both names already exist as main columns when they are
        // passed.
        this.MainTable.AddAk("UserLogin");
        this.MainTable.AddAk("UserName");
        // ES_UserOption is one of three sub tables given a save action other than none: add here,
        // add for ES_UserMgr and add_upd for ES_ImUser. It is also one of four declared One2One,
        // together with ES_UserMgr, ES_ImUser and ES_UserRegInfo.
        this.AddSubTable("ES_UserOption", "ES_v_UserOption", "", "", false, BOSet.Enum_SaveAction.add, BOSet.Enum_RelaType.One2One, "", "");
        // UserId is the only ES_UserOption column flagged in the seventh argument, and it is the
        // column that the AddFk at the end of this block names.
        this.AddFldInSub("ES_UserOption", "UserId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "DftRtId", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "DftWin", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "MoveDirect", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "UseDateObj", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "UseTreeObj", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "UsePicObj", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "TimeOnWork", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "TimeOnReport", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // ShowField is the one VChar of length 2000 in this block; GridLayout and DataOption below
        // pass 0.
        this.AddFldInSub("ES_UserOption", "ShowField", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "QryAutoFill", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "WaQuicken", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "ShowDoneWi", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "WiDateUnit", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "WiDateNum", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "MultiPage", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "PageSize", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "DftBanner", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "DisplayHomePage", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "DisplayTitleBar", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "PrimaryTitle", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "PrimaryContentType", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "PrimaryContent", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "DisplayAssistant", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "AssistantTitle", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "AssistantContentType", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "AssistantContent", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "GridLayout", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // These two columns have the same names as FpTemplate1 and FpTemplate2 in ES_User but are
        // declared with length 1000 and false in every flag.
        this.AddFldInSub("ES_UserOption", "FpTemplate1", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "FpTemplate2", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "TodoOrderBy", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "TodoOrd", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "DataOption", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "ShowSubDirFile", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // From ShowRecentUse to CloseBookAutoRefresh the columns pass an empty label string, while
        // every column above them in this block uses the Enum_DispName.ES_HomeInfo_Id key.
        this.AddFldInSub("ES_UserOption", "ShowRecentUse", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "RecentUseNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "ShowTodo", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "ShowDoing", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "ShowOffLineFillIn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "ShowQuickFillInWeb", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "MbFirstPage", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "NoticeByMail", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "NoticeBySm", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "NoticeByIm", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "GridStyle", ESDataTypes.VChar, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserOption", "CloseBookAutoRefresh", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // The link names ES_User.UserId and ES_UserOption.UserId, with cascade in the fourth
        // argument and none in the fifth. Every link to a table whose name does not start with
        // ES_v_ uses this pair, except the one for ES_ImUser; every ES_v_ link passes none for
        // both.
        this.AddFk("ES_UserOption", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_UserMgr is the only sub table passed a label, Enum_DispName.ES_UserMgr, in its third
        // argument. It has no second name and, like ES_UserOption, is One2One with save action
        // add.
        this.AddSubTable("ES_UserMgr", "", base.GetDisplayName(Enum_DispName.ES_UserMgr), "", false, BOSet.Enum_SaveAction.add, BOSet.Enum_RelaType.One2One, "", "");
        // Only UserId is flagged in the seventh argument. MgrType, RoleId, DeptId and MgrId are
        // plain columns, and MgrId is the column that the AddRestrictFk below pairs with
        // ES_User.UserId.
        this.AddFldInSub("ES_UserMgr", "UserId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserMgr", "MgrType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserMgr", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserMgr", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserMgr", "MgrId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserMgr", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // This block ends with two links. The AddFk matches ES_User.UserId to ES_UserMgr.UserId
        // with cascade and none, and the AddRestrictFk matches ES_User.UserId to ES_UserMgr.MgrId,
        // so a user id can reach this table through either column.
        this.AddFk("ES_UserMgr", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // AddRestrictFk takes the sub table, a number (1107 here, 1185 for ES_v_SessionUser), then
        // an ES_User column and a sub-table column. These two calls are the only restrict links in
        // the method.
        this.AddRestrictFk("ES_UserMgr", 1107, "UserId", "MgrId");
        // ES_ImUser is the only sub table with save action add_upd. With ES_ImQ, it is one of two
        // passed ESSystem as the eighth argument.
        this.AddSubTable("ES_ImUser", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "ESSystem", "");
        // ImId is the flagged column here, not a UserId; its length of 50 matches ES_User.ImId.
        // ESUserId is an ordinary Int column, and no link in this method names it.
        this.AddFldInSub("ES_ImUser", "ImId", ESDataTypes.VChar, "", "", 50, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_ImUser", "AppId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_ImUser", "Pwd", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_ImUser", "PwdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_ImUser", "ESUserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_ImUser", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // This link joins on ImId rather than UserId, and it is the only one that passes cascade
        // as both the fourth and the fifth argument.
        this.AddFk("ES_ImUser", "ImId", "ImId", Enum_DelAction.cascade, Enum_DelAction.cascade);
        // ES_UserRegInfo is One2One with save action none. Its columns repeat many ES_User columns
        // under the same names, with Company, Address, Zipcode and Telephone in place of the
        // O-prefixed names.
        this.AddSubTable("ES_UserRegInfo", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One, "", "");
        // UserId is the one column in this block flagged in the seventh argument.
        this.AddFldInSub("ES_UserRegInfo", "UserId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "IsOuter", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "RegTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "UserName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "UserLogin", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "UserPwd", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "PwdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // P2 passes length 0 here, as it does in ES_User and in the history table.
        this.AddFldInSub("ES_UserRegInfo", "P2", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "DeptName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "MobilePhone", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "Email", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "Company", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "Address", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "Zipcode", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "Telephone", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // UserDesc, Approver, DealTime and NoPassReason have label keys of their own under
        // ES_UserRegInfo, which both ES_UserRegInfoHis and ES_v_UserRs reuse.
        this.AddFldInSub("ES_UserRegInfo", "UserDesc", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_UserDesc), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "RegState", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "Approver", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_Approver), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "DealTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_DealTime), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfo", "NoPassReason", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_NoPassReason), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // The link pairs ES_User.UserId with ES_UserRegInfo.UserId using cascade and none, the
        // same pair as ES_UserOption and ES_UserMgr.
        this.AddFk("ES_UserRegInfo", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_UserRegInfoHis is the only sub table with relation type None. No AddFk follows its
        // columns, as is also the case for ES_v_UserMustChgPwd, ES_v_UserDeptShouldBe and
        // ES_v_UserRs, so no call here ties its UserId to ES_User.
        this.AddSubTable("ES_UserRegInfoHis", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.None, "", "");
        // UserId is flagged in the seventh argument, as in ES_UserRegInfo, even though the block
        // has no link.
        this.AddFldInSub("ES_UserRegInfoHis", "UserId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "IsOuter", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "RegTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "UserName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "UserLogin", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "UserPwd", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "PwdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "P2", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "DeptName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "MobilePhone", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "Email", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "Company", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "Address", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "Zipcode", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "Telephone", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "UserDesc", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_UserDesc), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "RegState", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "Approver", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_Approver), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "DealTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_DealTime), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "NoPassReason", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_NoPassReason), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // FirstName, LastName and WxAccount are the three columns this table has beyond
        // ES_UserRegInfo's list. Their lengths of 50, 50 and 100 match the ES_User columns of the
        // same names.
        this.AddFldInSub("ES_UserRegInfoHis", "FirstName", ESDataTypes.VChar, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "LastName", ESDataTypes.VChar, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRegInfoHis", "WxAccount", ESDataTypes.VChar, "", "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // ES_v_DeptOrg is the only sub table passed true as the fifth argument, and the only one
        // linked on DeptId. None of its columns is flagged in the seventh argument.
        this.AddSubTable("ES_v_DeptOrg", "", "", "", true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_DeptOrg", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DeptOrg", "OrgId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DeptOrg", "OrgNo", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DeptOrg", "OrgName", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DeptOrg", "OrgFullName", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DeptOrg", "OrgPath", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // The link matches ES_User.DeptId to ES_v_DeptOrg.DeptId and passes none for both delete
        // arguments.
        this.AddFk("ES_v_DeptOrg", "DeptId", "DeptId", Enum_DelAction.none, Enum_DelAction.none);
        // ES_v_UserSysRole declares only Int columns, UserId and a series of Is-prefixed columns,
        // and none of them is flagged in the seventh argument.
        this.AddSubTable("ES_v_UserSysRole", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_UserSysRole", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsAdmin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsDesigner", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsDeptAdmin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsDBAdmin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsAuthAdmin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsProcAdmin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsNoticeAdmin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsDocAdmin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsDocUser", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsOwner", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsLogAdmin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsNFSAdmin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserSysRole", "IsDeptNFSAdmin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // Like every ES_v_ link in this method, this one passes none for both delete arguments.
        this.AddFk("ES_v_UserSysRole", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);
        // ES_v_RecentOpenTmp and ES_v_RecentNewCase declare the same UserId, RtId, RtName and
        // RecNo columns, and ES_v_RecentNewCase adds WebFillable. Each table has its own AddFk on
        // UserId.
        this.AddSubTable("ES_v_RecentOpenTmp", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_RecentOpenTmp", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_RecentOpenTmp", "RtId", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_RecentOpenTmp", "RtName", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_RecentOpenTmp", "RecNo", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_v_RecentOpenTmp", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);
        this.AddSubTable("ES_v_RecentNewCase", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_RecentNewCase", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_RecentNewCase", "RtId", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_RecentNewCase", "RtName", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_RecentNewCase", "RecNo", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_RecentNewCase", "WebFillable", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_v_RecentNewCase", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);
        // ES_NewRepBar is paired with the second name ES_v_UserShortcut and flags both UserId and
        // RtId in the seventh argument. Its RtNo and RtName are the only sub-table columns passed
        // true as the ninth argument.
        this.AddSubTable("ES_NewRepBar", "ES_v_UserShortcut", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_NewRepBar", "UserId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NewRepBar", "RtId", ESDataTypes.VChar, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NewRepBar", "RtNo", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_NewRepBar", "RtName", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        // Although the table is paired with an ES_v_ name, its own name does not start with ES_v_,
        // and its link passes cascade and none like the other ES_ tables.
        this.AddFk("ES_NewRepBar", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_UserBanner flags UserId and BannerId together in the seventh argument.
        this.AddSubTable("ES_UserBanner", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_UserBanner", "UserId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserBanner", "BannerId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserBanner", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_UserBanner", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_v_DeptAdmin carries a DeptId column, yet its link below uses UserId, and neither
        // column is flagged.
        this.AddSubTable("ES_v_DeptAdmin", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_DeptAdmin", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DeptAdmin", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_v_DeptAdmin", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);
        // ES_URecent flags three columns in the seventh argument, UserId, RecType and RecNo, the
        // most of any sub table here.
        this.AddSubTable("ES_URecent", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_URecent", "UserId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_URecent", "RecType", ESDataTypes.VChar, "", "", 50, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_URecent", "RecNo", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_URecent", "Pk1", ESDataTypes.VChar, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_URecent", "RecTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_URecent", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_ImUserContact uses lower-case names for contactId, alias and grpName, and they are
        // matched by these exact strings. It flags UserId and contactId together.
        this.AddSubTable("ES_ImUserContact", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_ImUserContact", "UserId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_ImUserContact", "contactId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_ImUserContact", "alias", ESDataTypes.VChar, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_ImUserContact", "grpName", ESDataTypes.VChar, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_ImUserContact", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_ImContactGrp flags UserId and grpName, and its grpName has the same length of 50 as
        // the grpName column of ES_ImUserContact.
        this.AddSubTable("ES_ImContactGrp", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_ImContactGrp", "UserId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_ImContactGrp", "grpName", ESDataTypes.VChar, "", "", 50, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_ImContactGrp", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_v_SessionUser has a single UserId column and no AddFk. Its only link is the
        // AddRestrictFk below, which matches ES_User.UserId to its own UserId.
        this.AddSubTable("ES_v_SessionUser", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_SessionUser", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddRestrictFk("ES_v_SessionUser", 1185, "UserId", "UserId");
        // This block and the next, ES_v_UserDeptShouldBe, end without any link call, so no column
        // pair here connects either table to ES_User.
        this.AddSubTable("ES_v_UserMustChgPwd", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_UserMustChgPwd", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserMustChgPwd", "UserLogin", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddSubTable("ES_v_UserDeptShouldBe", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_UserDeptShouldBe", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserDeptShouldBe", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserDeptShouldBe", "RoleName", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // UserDeptIdShouldBe is a separate Int column, and no call here relates it to
        // ES_User.DeptId.
        this.AddFldInSub("ES_v_UserDeptShouldBe", "UserDeptIdShouldBe", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // ES_v_UserRole declares UserId after RoleId and RoleName. Only UserName, UserLogin and
        // DeptName get labels, from the keys user_name, user_login and userRole_deptName, none of
        // which is used elsewhere in the method.
        this.AddSubTable("ES_v_UserRole", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_UserRole", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRole", "RoleName", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRole", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRole", "UserName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.user_name), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRole", "UserLogin", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.user_login), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // DeptScope also appears in ES_UserRole and ES_UserRole_Dept, each as its own Int
        // declaration.
        this.AddFldInSub("ES_v_UserRole", "DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRole", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRole", "DeptName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.userRole_deptName), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRole", "UserDeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRole", "RoleBuiltIn", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRole", "DeptNo", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRole", "DeptFullName", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_v_UserRole", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);
        // ES_v_UserRs reuses the label keys of ES_User and ES_UserRegInfo for columns with
        // matching names. It has no AddFk, so nothing here links its UserId to ES_User.
        this.AddSubTable("ES_v_UserRs", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_UserRs", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "UserName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_UserName), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "UserLogin", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_UserLogin), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "DeptName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_DeptName), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "Path", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "RoleNames", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_RoleNames), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "MobilePhone", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_MobilePhone), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "Email", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_Email), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // Each Desc column takes the label key of the ES_User column it is named after.
        // BuiltInDesc uses ES_User_BuiltIn, AccStateDesc uses ES_User_AccState, FpEnabledDesc and
        // FpGatheredDesc use the two Fp keys, UTypeDesc uses ES_User_UType and LinkIdDesc uses
        // ES_User_LinkId.
        this.AddFldInSub("ES_v_UserRs", "BuiltInDesc", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_BuiltIn), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "AccStateDesc", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_AccState), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "FpEnabledDesc", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_FpEnabled), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "FpGatheredDesc", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_FpGathered), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "FpEnabled", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "FpGathered", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "RegState", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "OrdNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "WxAccount", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_WxAccount), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "UserDesc", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_UserDesc), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "NoPassReason", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_NoPassReason), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "UTypeDesc", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_UType), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "LinkIdDesc", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_LinkId), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "Approver", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_Approver), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "DealTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_UserRegInfo_DealTime), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "DispName", ESDataTypes.VChar, base.GetDisplayName(Enum_DispName.ES_User_DispName), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserRs", "LinkId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // ES_v_UserMgr declares UserId and MgrId but links only on UserId, with none for both
        // arguments, and has no restrict link on MgrId as ES_UserMgr does.
        this.AddSubTable("ES_v_UserMgr", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_UserMgr", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_UserMgr", "MgrId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_v_UserMgr", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);
        // ES_v_BoAclUser_0 declares Int columns, some with single-letter names, plus ObjName,
        // ObjType and UserId. The names are passed exactly as written, and the block links on
        // UserId.
        this.AddSubTable("ES_v_BoAclUser_0", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_BoAclUser_0", "C", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "U", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "D", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "R", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "Prt", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "SaveLocal", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "Export", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "CreateWord", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "Lock", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "Unlock", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "CanWatchWfProc", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "ObjName", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "ObjType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_BoAclUser_0", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // The link passes none for both delete arguments, as every ES_v_ link here does.
        this.AddFk("ES_v_BoAclUser_0", "UserId", "UserId", Enum_DelAction.none, Enum_DelAction.none);
        // ES_UserPwdHis flags none of its columns in the seventh argument. Its Pwd column is a
        // VChar of length 0, and its PwdType shares its name with the PwdType columns of ES_User,
        // ES_ImUser and the registration tables.
        this.AddSubTable("ES_UserPwdHis", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_UserPwdHis", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserPwdHis", "CreTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserPwdHis", "Pwd", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserPwdHis", "PwdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserPwdHis", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_UserPwdHis", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_WiTodo declares WiId before UserId and links on UserId with cascade and none.
        this.AddSubTable("ES_WiTodo", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_WiTodo", "WiId", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_WiTodo", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_WiTodo", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // This link and the next three, for ES_NfsAuth, ES_DMMANAGE, ES_DMAUTH and ES_Acl, along
        // with the one for ES_UserAddProp, name tables that get no AddSubTable block or columns in
        // this method. Only the ES_User column, the other table's column and the cascade and none
        // pair are given.
        this.AddFk("ES_NfsAuth", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_DMMANAGE and ES_DMAUTH match ES_User.UserId to a column named USER_ID, making them
        // the only AddFk calls whose two column names differ.
        this.AddFk("ES_DMMANAGE", "UserId", "USER_ID", Enum_DelAction.cascade, Enum_DelAction.none);
        this.AddFk("ES_DMAUTH", "UserId", "USER_ID", Enum_DelAction.cascade, Enum_DelAction.none);
        this.AddFk("ES_Acl", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_UserRole flags RoleId and UserId together in the seventh argument and also holds
        // DeptScope and DeptIds. ES_UserRole_Dept below repeats UserId, RoleId and DeptScope with
        // a single DeptId and no flagged column.
        this.AddSubTable("ES_UserRole", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_UserRole", "RoleId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRole", "UserId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRole", "DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRole", "DeptIds", ESDataTypes.VChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRole", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_UserRole", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        this.AddSubTable("ES_UserRole_Dept", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_UserRole_Dept", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRole_Dept", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRole_Dept", "DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_UserRole_Dept", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // Both ES_UserRole and ES_UserRole_Dept link on UserId with cascade and none.
        this.AddFk("ES_UserRole_Dept", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        this.AddFk("ES_UserAddProp", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
        // ES_ImQ is declared with AddSubTable but receives no AddFldInSub call before it is linked
        // on UserId. Like ES_ImUser, it is passed ESSystem as the eighth argument.
        this.AddSubTable("ES_ImQ", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem", "");
        this.AddFk("ES_ImQ", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
    }
}
