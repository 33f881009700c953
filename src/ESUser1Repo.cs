/*
 * Maps the ES_User table and its ES_UserPwdHis password-history child table onto the BOSet base
 * class, and turns rows into ESUser1 objects. Lookups clear MainTable's filters and values, set
 * one filter, then go through GetUser, LoadOne and ReadUser, which copies row 0 into a new
 * ESUser1. Writes (password change, lock, unlock, SMS code) put the key and new values on
 * MainTable, open a transaction with BeginTrans, write with Update2DB or Add2DB, commit with
 * CommitTrans, and call EndTrans in a finally block. The global lock and unlock methods first work
 * in the ESSystem database, then reconnect this same object to each Db listed in ES_Application,
 * and finally reconnect to the database they started on. All methods share MainTable's filters,
 * values and connection, so calls on one instance must not overlap.
 */
using System;
using System.Security.Cryptography;
using ObraVan;
/// <summary>
/// Table setup and database access come from BOSet. The constructor runs Init_, so every field and
/// sub table used by the methods below is registered before any call.
/// </summary>
public class ESUser1Repo:BOSet
{
    const int BaseErrNo = 1100;

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    public ESUser1Repo():base()
    {
        Init_();
    }

    protected override void Init_()
    {
        // ES_User is the main table's first name and ES_v_User its second. The four empty strings
        // leave the other settings blank.
        base.SetMainTable("ES_User", "ES_v_User", "", "", "", "");

        //基本
        AddFldInMain("UserId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("UType", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_User_UType), "", 0, false);
        AddFldInMain("BuiltIn", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_User_BuiltIn), "", 0, false);
        AddFldInMain("DeptId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("DeptNo", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DeptName", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_User_DeptName), "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DeptFullName", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Path", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FirstName", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
        AddFldInMain("LastName", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
        AddFldInMain("UserName", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_User_UserName), "", 300, false, CESEnum_SysId.none, false, "", "", 0, true, true);
        AddFldInMain("DispName", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_User_DispName), "", 300, false);
        AddFldInMain("UserLogin", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_User_UserLogin), "", 50, false);
        // UserPwd is read into gwq by ReadUser and written from gwq by ChgPwd. The
        // password-history Pwd column takes the same value.
        AddFldInMain("UserPwd", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
        AddFldInMain("MobilePhone", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_User_MobilePhone), "", 200, false);
        AddFldInMain("Email", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_User_Email), "", 50, false);
        AddFldInMain("PwdDate", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("AccState", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_User_AccState), "", 0, false);
        AddFldInMain("RegState", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("LockDate", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("Domain", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
        AddFldInMain("LdDn", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false);
        AddFldInMain("IpList", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
        AddFldInMain("SynLogin", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("ExitOnNewLogin", ESDataTypes.Int32);
        AddFldInMain("IsOuter", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("OCompany", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
        AddFldInMain("OAddress", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
        AddFldInMain("OZipcode", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInMain("OTelephone", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("PwdNoChange", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UseOtpAuth", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("OtpTokenId", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInMain("NoAgent", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ImId", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("ImSignature", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("AddPwd", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("RoleNames", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_User_RoleNames), "", 2000, false);
        AddFldInMain("LoginCheckType", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10);
        AddFldInMain("FpEnabled", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_User_FpEnabled), "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FpGathered", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_User_FpGathered));
        AddFldInMain("SmsVerify", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("SmsVCode", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
        AddFldInMain("SmsVCodeTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("WxAccount", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_User_WxAccount), "", 100, false);
        AddFldInMain("LstLoginTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("OrdNum", ESDataTypes.Int32);
        AddFldInMain("WxUserId", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 30);
        AddFldInMain("DingUserId", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 30);
        AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("FpTemplate1", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", true, false);
        AddFldInMain("FpTemplate2", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", true, false);
        AddFldInMain("SleepMn", ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("LinkId", ESDataTypes.Int32);
        AddFldInMain("AddPwdType", ESDataTypes.Int32);
        AddFldInMain("PwdType", ESDataTypes.Int32);
        // P2 is read into PwdMd5SM4 and written back from it in ChgPwd, next to UserPwd and
        // PwdType.
        AddFldInMain("P2", ESDataTypes.Varchar);


        // UserLogin and UserName are registered with AddAk. GetOne(string, ...) filters on these
        // columns and reads only row 0, so each value should match at most one user.
        base.MainTable.AddAk("UserLogin", 0);
        base.MainTable.AddAk("UserName", 0);

        //UserPwdHis
        AddSubTable("ES_UserPwdHis", "");
        // This sub table holds one row per password change. ChgPwd adds to it, and CheckNewPwd
        // reads it newest first.
        AddFldInSub("ES_UserPwdHis", "UserId", ESDataTypes.Int32);
        AddFldInSub("ES_UserPwdHis", "CreTime", ESDataTypes.DateTime);
        AddFldInSub("ES_UserPwdHis", "Pwd", ESDataTypes.Varchar);
        AddFldInSub("ES_UserPwdHis", "PwdType", ESDataTypes.Int32);
        AddFldInSub("ES_UserPwdHis", "UpdTime", ESDataTypes.DateTime);
        // Links ES_UserPwdHis.UserId to the main UserId with the cascade delete action, so a
        // user's history rows go with the user.
        AddFk("ES_UserPwdHis", "UserId", "UserId", Enum_DelAction.cascade);
    }
    /// <summary>
    /// Both filters and values are cleared first, so a filter left by an earlier lookup cannot
    /// narrow this one. The result is null when no row matches or an error occurs, and the error is
    /// then set on this object.
    /// </summary>
    public ESUser1 GetOne(int userId, IDBAccessor dba = null)
    {
        ClearFilter();
        ClearValues();
        MainTable.SetFilter("UserId", userId, "=");
        return GetUser(dba);
    }
    /// <summary>
    /// keyName picks the column to match. Any other key falls back to UserId = 0, which matches
    /// only a row whose UserId is 0. mainFlds is passed through to the base read to limit which
    /// fields are fetched.
    /// </summary>
    public ESUser1 GetOne(string nameOrLogin, CESEnum_KeyName keyName, IDBAccessor dba = null, string mainFlds = "")
    {
        ClearFilter();
        ClearValues();

        switch (keyName)
        {
            case CESEnum_KeyName.esbyname:
                MainTable.SetFilter("UserName", nameOrLogin, "=");
                break;
            case CESEnum_KeyName.esByNo:
                MainTable.SetFilter("UserLogin", nameOrLogin, "=");
                break;
            case CESEnum_KeyName.esByDingUserId:
                MainTable.SetFilter("DingUserId", nameOrLogin, "=");
                break;
            case CESEnum_KeyName.esByWxUserId:
                MainTable.SetFilter("WxUserId", nameOrLogin, "=");
                break;
			case CESEnum_KeyName.esByWxMiniOpenId:
                MainTable.SetFilter("OpenId", nameOrLogin, "=");
                break;				
            default:
                MainTable.SetFilter("UserId", 0, "=");
                break;
        }
        
        return GetUser(dba, false, mainFlds);
    }
    /// <summary>
    /// Exceptions are stored with SetErr and turned into null, so callers test for null rather than
    /// catch.
    /// </summary>
    ESUser1 GetUser(IDBAccessor dba = null, bool getList = false, string mainFlds = "")
    {
        try
        {
            if (!LoadOne(dba, getList, mainFlds))
            {
                return null;
            }
            ESUser1 esuser1 = new ESUser1();
            esuser1 = ReadUser(0);
            return esuser1;
        }
        catch(Exception exc)
        {
            SetErr(exc);
            return null;
        }
        
    }
    /// <summary>
    /// Reads row k of MainTable into a new object marked ExistsInDB. Integer flags become true only
    /// when they equal 1. For example, SynLogin = 2 or 0 both give false. gwm, gwn and gwo take
    /// copies of Id, Name and Login as they were read.
    /// </summary>
    ESUser1 ReadUser(int k = 0)
    {
        ESUser1 esuser1 = new ESUser1();
        esuser1.ExistsInDB = true;
        esuser1.Id = MainTable.GetFldValue<int>("UserId", k, false);
        esuser1.UType = (CESEnum_UserType)MainTable.GetFldValue<int>("UType", k, false);
        esuser1.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", k, false) == 1;
        esuser1.FirstName = MainTable.GetFldValue<string>("FirstName", k, false);
        esuser1.LastName = MainTable.GetFldValue<string>("LastName", k, false);
        esuser1.Name = MainTable.GetFldValue<string>("UserName", k, false);
        esuser1.DispName = MainTable.GetFldValue<string>("DispName", k, false);
        esuser1.Login = MainTable.GetFldValue<string>("UserLogin", k,false);
        esuser1.gwq = MainTable.GetFldValue<string>("UserPwd", k, false);
        esuser1.gwp = (CESEnum_PwdType)MainTable.GetFldValue<int>("PwdType", k, false);
        esuser1.PwdMd5SM4 = MainTable.GetFldValue<string>("P2", k, false);
        esuser1.MobilePhone = MainTable.GetFldValue<string>("MobilePhone", k, false);
        esuser1.ebx = base.MainTable.GetFldValue<DateTime>("PwdDate", k, false);
        esuser1.AccState = MainTable.GetFldValue<int>("AccState", k, false);
        esuser1.RegState = MainTable.GetFldValue<int>("RegState", k, false);
        esuser1.Domain = MainTable.GetFldValue<string>("Domain", k, false);
        esuser1.LdDn = MainTable.GetFldValue<string>("LdDn", k, false);
        esuser1.IpList = MainTable.GetFldValue<string>("IpList", k, false);
        esuser1.SynLogin = MainTable.GetFldValue<int>("SynLogin", k, false) == 1;
        esuser1.SleepMn = MainTable.GetFldValue<int>("SleepMn", k, false);
        esuser1.UseOtpAuth = MainTable.GetFldValue<int>("UseOtpAuth", k, false) == 1;
        esuser1.OtpTokenId = MainTable.GetFldValue<string>("OtpTokenId", k, false);
        string st = base.MainTable.GetFldValue<string>("LoginCheckType", k, false);
        esuser1.SmsVerify = base.MainTable.GetFldValue<int>("SmsVerify", k, false) == 1;
        esuser1.ExitOnNewLogin = base.MainTable.GetFldValue<int>("ExitOnNewLogin", k, false) == 1;
        esuser1.gwm = esuser1.Id;
        esuser1.gwn = esuser1.Name;
        esuser1.gwo = esuser1.Login;
        // LinkId decides, in CheckNewPwd, which database the password rules come from.
        esuser1.LinkId = MainTable.GetFldValue<int>("LinkId", k);
        return esuser1;
    }
    /// <summary>
    /// When dba is given, JoinTrans is called with it before the read. getList and mainFlds go
    /// unchanged to the base GetOne overload.
    /// </summary>
    bool LoadOne(IDBAccessor dba = null, bool getList = false, string mainFlds = "")
    {
        try
        {
            if (dba != null)
            {
                this.JoinTrans(dba);
            }
            bool suc = GetOne(getList, "", mainFlds);
            if (!suc)
            {
                return false;
            }
            // A successful query that returns no rows is still a failure. If the base already
            // holds an error, it is wrapped as 1109 with its number appended, e.g. description "x"
            // and number 5 give "x(5)". Otherwise 1131 is set. These numbers are user_found_error
            // and user_not_found in ErrCode below.
            if (MainTable.RecordNum == 0)
            {
                if (base.ErrInfo.ErrDescription != "")
                {
                    base.SetErr(1109, new string[] { base.ErrInfo.ErrDescription + "(" + base.ErrInfo.ErrNumber + ")" });
                }
                else
                {
                    base.SetErr(1131, new string[0]);
                }
                return false;
            }
            return true;
        }
        catch (Exception exc)
        {
            SetErr(exc);
            return false;
        }
    }

    public bool ChgPwd(string oldPwd, string newPwd, string userLogin, IDBAccessor dba = null, bool reset = false)
    {
        bool ret=false;
        try
        {
            ClearValues();
            MainTable.SetFilter("UserLogin", userLogin, "=");
            // Only the fields needed to check the old password and write the new one are fetched.
            // A null result ends the method with the error GetOne already set.
            ESUser1 esUser=GetOne(userLogin,CESEnum_KeyName.esByNo,mainFlds:"UserId,UserPwd,UserName,UserLogin,PwdType,P2");
            if(esUser==null)
            {
                return false;
            }
            // With reset true, oldPwd is ignored and only the new password's rules are checked.
            if (!reset)
            {
                if (!esUser.VerifyPwd(oldPwd))
                {
                    SetErr(1129);
                    return false;
                }
            }
            
            // CheckNewPwd calls GetOne(userId), which reloads this same user into MainTable. The
            // update below therefore still targets that row. It runs before BeginTrans, so a
            // rejected password never opens a transaction.
            if (!CheckNewPwd(newPwd,esUser.Id))
            {
                return false;
            }
            // ret goes by ref to BeginTrans and CommitTrans and then to EndTrans in finally, so
            // the transaction is closed on every return, early exit and exception.
            BeginTrans(ref ret);
            // The values written next are read from esUser's gwq, gwp and PwdMd5SM4 after Pwd is
            // assigned, so they are whatever ESUser1 holds for newPwd.
            esUser.Pwd = newPwd;
            MainTable.SetFldValue("UserPwd", esUser.gwq);
            MainTable.SetFldValue("PwdType", esUser.gwp);
            MainTable.SetFldValue("P2", esUser.PwdMd5SM4);
            // PwdDate gets the database's own date-time expression, passed as plain text so the
            // database evaluates it instead of storing the text.
            MainTable.SetFldValue("PwdDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), isPlainText: Enum_FldValueState.plainText);

            // The history row takes the same stored password and type as the main row. CreTime and
            // UpdTime are left out of the insert's field list, and Add2DB is told not to change
            // UpdTime.
            BOTable pwdHisTable = SubTable("ES_UserPwdHis");
            pwdHisTable.SetFldValue("UserId",esUser.Id);
            pwdHisTable.SetFldValue("Pwd",esUser.gwq);
            pwdHisTable.SetFldValue("PwdType", esUser.gwp);
            // The update is limited to four columns, so the user's other columns are untouched.
            // Either write failing throws, so the catch records the error and CommitTrans is not
            // reached.
            if (!MainTable.Update2DB(flds: "UserPwd,PwdDate,PwdType,P2"))
                throw new ESDBException(MainTable.ErrDescription);
            if (!pwdHisTable.Add2DB(changeUpdTime: false, flds: "UserId,Pwd,PwdType"))
                throw new ESDBException(pwdHisTable.ErrDescription);
            // When the connection has no logged-in user yet, it is filled from this user before
            // the log entry is written with m_oConnState.
            if (m_oConnState.loginInfo.userId == 0)
            {
                m_oConnState.loginInfo.userId = esUser.Id;
                m_oConnState.loginInfo.userLogin = esUser.Login;
                m_oConnState.loginInfo.userName = esUser.Name;
            }
            // Message 1130 is used for both text arguments of the log entry.
            ESLogItem logItem = new ESLogItem(GetErrMsg(1130),GetErrMsg(1130),CESEnum_AppNo.ExcelClient,CESEnum_LogType.UserOperation);
            
            DBHelper.LogAction(logItem,dba:m_oDba,oConnState:m_oConnState);

            return CommitTrans(ref ret);
        }
        catch(Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(ret);
        }
    }

    /// <summary>
    /// Checks, in order, that the user exists, that the password passes the login rule, and that it
    /// matches none of the most recent history entries. Each failure sets an error and returns
    /// false.
    /// </summary>
    bool CheckNewPwd(string password,int userId)
    {
        ESGlobalSafeRepo globalSafeRepo = new ESGlobalSafeRepo();
        ESUser1 user=GetOne(userId);
        if(user==null)
        {
            return false;
        }
        // Users with LinkId above 0 take their rules from the ESSystem database. All others take
        // them from the current connection's database.
        if(user.LinkId>0)
        {
           globalSafeRepo.Connect(m_oConnState,"ESSystem");
        }
        else
        {
            globalSafeRepo.Connect(m_oConnState);
        }
        CESType_LoginRule loginRule = globalSafeRepo.GetLoginRule();
        // A null rule means the rules could not be read, so the repository's error is copied here.
        if (loginRule == null)
        {
            SetErr(globalSafeRepo.ErrInfo);
            return false;
        }
        bool istrue = loginRule.CheckLoginPwd(password);
        if (!istrue)
        {
            SetErr(loginRule.ErrInfo);
            return false;
        }
        string hisPwd = "";
        CESEnum_PwdType pwdType;
        bool isSame = false;
        // A PwdCycle of 0 turns off the history check.
        if (loginRule.PwdCycle != 0)
        {
            BOTable hisTable = SubTable("ES_UserPwdHis");
            hisTable.ClearValuesAndFilter();
            hisTable.SetFilter("UserId", userId, "=");
            // Rows come newest first, and at most PwdCycle of them are compared. For example,
            // PwdCycle 3 with 5 stored rows checks only the 3 newest.
            IESRecordset hisRS = hisTable.GetRs(false, "", "CreTime desc");
            int num = hisRS.rowCount;
            if (num > loginRule.PwdCycle)
            {
                num = loginRule.PwdCycle;
            }
            if (num > 0)
            {
                for (int i = 0; i < num; i++)
                {
                    pwdType = (CESEnum_PwdType)hisRS.get_fieldsInt("PwdType");
                    hisPwd = hisRS.get_fieldsText("Pwd", "");
                    // Each row is compared with its own stored PwdType, so rows saved under
                    // different password types can still be matched.
                    isSame = ESUser1.edj(password, hisPwd, pwdType);
                    if (isSame)
                    {
                        SetErr(GetErrMsg(1127), CESEnum_ErrType.Customed, "");
                        return false;
                    }
                    hisRS.MoveNext();
                }
            }
        }
        

        return true;
    }

    //锁定用户
    internal bool LockUser(string userLogin)
    {
        // Locking sets AccState to 1 and LockDate to the database time. The login is given twice
        // to SetFldValue, and "UserLogin" is passed to Update2DB, so the row is chosen by login,
        // not UserId.
        bool ret = false;
        try
        {
            MainTable.ClearValues();
            MainTable.SetFldValue("AccState", 1);
            MainTable.SetFldValue("LockDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), isPlainText: Enum_FldValueState.plainText);
            MainTable.SetFldValue("UserLogin", userLogin, userLogin);
            BeginTrans(ref ret);
            if (!MainTable.Update2DB(-1, "UserLogin", "AccState,LockDate"))
            {
                return false;
            }
            // The log entry is part of the same transaction. If logging fails, the method returns
            // before CommitTrans.
            if (!LogAction(1123, GetErrMsg(1141, new string[] { userLogin }), CESEnum_AppNo.Service, CESEnum_LogType.UserOperation))
            {
                return false;
            }
            return CommitTrans(ref ret);
        }
        catch (Exception exc)
        {
            // Exceptions become an error message prefixed with the method name. The transaction is
            // still ended in finally.
            SetErr("Error in User.LockUser: " + exc.Message);
            return false;
        }
        finally
        {
            EndTrans(ret);
        }
    }

    /// <summary>
    /// 验证手机验证码
    /// </summary>
    /// <param name="userLogin"></param>
    /// <param name="verCode"></param>
    /// <param name="errorInfo"></param>
    /// <returns></returns>
    public bool VerifyCode(string userLogin, string verCode, ref CESEnum_LoginErrResult errorInfo)
    {
        // Only the filter is cleared; values are left as they are. A row is found only when both
        // the login and the code match under the database's own string comparison.
        MainTable.ClearFilter();
        MainTable.SetFilter("UserLogin", userLogin, "=");
        MainTable.SetFilter("SmsVCode", verCode, "=");
        // Only the two code fields are fetched. A failed query copies MainTable's error and leaves
        // errorInfo unchanged.
        if (!MainTable.GetOne("SmsVCode,SmsVCodeTime"))
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }
        if (MainTable.RecordNum > 0)
        {
            //对应：查看SystemSetting系统基本设置参数库中SmsVerifyType；是否忽略大小写
            ESSysSettingRepo essysSettingRepo = new ESSysSettingRepo();
            essysSettingRepo.Connect(m_oConnState);
            cESSysSetting systemSettingEsys=essysSettingRepo.GetOption(false);
            // When SmsVerifyType is non-zero and case is not ignored, the stored code is compared
            // again with case, so a database match that differs only in case is rejected with
            // 21212.
            if(systemSettingEsys.SmsVerifyType!=0&& !systemSettingEsys.SmsVerifyIgnoreCase)
            {
                 if(string.Compare(MainTable.GetFldText("SmsVCode",0),verCode,ignoreCase:false)!=0)
                {
                    errorInfo = CESEnum_LoginErrResult.kloginVerCodeErr;
                    SetErr(21212);
                    return false;
                }
            }
            // The code is valid only while its stored SmsVCodeTime is later than this process's
            // DateTime.Now. An equal time counts as expired.
            if (DateTime.Compare(Convert.ToDateTime(MainTable.GetFldText("SmsVCodeTime",0)), System.DateTime.Now) > 0)
            {
                return true;
            }
            errorInfo = CESEnum_LoginErrResult.kloginVerCodeExpireTime;
            //验证码已失效
            SetErr(21215);
        }  //验证码输入错误
        else
        {
            // No row for this login and code pair means a wrong code, reported as 21212.
            errorInfo = CESEnum_LoginErrResult.kloginVerCodeErr;
            SetErr(21212);
        }        
        return false;
    }

    void SetKeyUserId(int userId, bool setToPrimary = true)
    {
        // If MainTable already holds exactly one row with this UserId, its values are kept and the
        // key is left as it is. For example, after GetOne(5), SetKeyUserId(5) changes nothing.
        if (MainTable.RecordNum == 1 && MainTable.GetFldValue<int>("UserId", 0, false) == userId)
        {
            return;
        }
        MainTable.ClearValues();
        if (setToPrimary)
        {
            // Passing userId a second time marks it as the key used by Update2DB, in the same way
            // as the login in the lock methods.
            MainTable.SetFldValue("UserId", userId, userId);
        }
        else
        {
            MainTable.SetFldValue("UserId", userId);
        }
    }

    public bool UnlockUser(int userId,string userName="")
    {
        bool ret = false;
        try
        {
            SetKeyUserId(userId);
            
            // AccState goes back to 0, and LockDate is written as SQL NULL through the isNull
            // state, not as the text "null".
            MainTable.SetFldValue("AccState", 0);
            MainTable.SetFldValue("LockDate", "null", isPlainText: Enum_FldValueState.isNull);
            BeginTrans(ref ret);
            if (!MainTable.Update2DB(flds: "AccState,LockDate"))
            {
                return false;
            }
            // The log names the user by userName, or by the numeric id when userName is empty.
            if (!LogAction(1146, GetErrMsg(1146, new string[] { userName == "" ? userId.ToString() : userName }), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation))
            {
                return false;
            }
            return CommitTrans(ref ret);
        }
        catch (Exception exc)
        {
            SetErr("Error in User.UnlockUser: " + exc.Message);
            return false;
        }
        finally
        {
            EndTrans(ret);
        }
    }

    public bool SetVerCode(string userLogin, int validPeriod, ref string verCode)
    {
        bool ret = false;
        try
        {
            // verCode is set before any write and returned through ref, even when the update then
            // fails.
            verCode = Pubfunc.RandomNumber(6);
            string sysDateTime = dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime);
            MainTable.ClearValues();
            MainTable.SetFldValue("UserLogin", userLogin, userLogin);
            MainTable.SetFldValue("SmsVCode", verCode);
            // The expiry is worked out in SQL from the database time. For example, validPeriod 5
            // gives DATEADD(MINUTE, 5, <database time>), five minutes after it. VerifyCode later
            // compares this value with the local clock.
            MainTable.SetFldValue("SmsVCodeTime", "DATEADD(MINUTE, " + validPeriod + ", " + sysDateTime + ")", isPlainText: Enum_FldValueState.plainText);
            BeginTrans(ref ret);
            // The row is chosen by UserLogin. There is no catch block, so exceptions reach the
            // caller after EndTrans has run.
            if (!MainTable.Update2DB(-1, "UserLogin", "SmsVCode,SmsVCodeTime"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            if (!CommitTrans(ref ret))
            {
                return false;
            }
            return true;
        }
        finally
        {
            EndTrans(ret);
        }
    }

    public bool LockGlobalUser(string userLogin)
    {
        bool ret = false;
        // The current db of st is saved so that finally can reconnect there, whatever path the
        // method takes.
        string oldDb = this.st.db;
        try
        {
            // The first lock is written in the ESSystem database and committed there before any
            // application database is touched.
            Connect(st,"ESSystem");
            MainTable.ClearValues();
            MainTable.SetFldValue("AccState", 1);
            MainTable.SetFldValue("LockDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), isPlainText: Enum_FldValueState.plainText);
            MainTable.SetFldValue("UserLogin", userLogin, userLogin);
            BeginTrans(ref ret);
            if (!MainTable.Update2DB(-1, "UserLogin", "AccState,LockDate"))
            {
                return false;
            }
            
            ESSysLogRepo syslog = new ESSysLogRepo();
            syslog.Connect(st, "ESSystem");
            // The log title is message 1141 built with an empty argument, with any "[]" left in it
            // removed. The detail is prefixed with the starting database name.
            syslog.Add(new ESLogItem(GetErrMsg(1141, new string[] { "" }).Replace("[]", ""),
                oldDb + ": " + GetErrMsg(1141, new string[] { userLogin }), 
                CESEnum_AppNo.SysConsole, CESEnum_LogType.UserOperation));

            // Only this commit decides the return value. Each later LockUser runs its own
            // transaction, and its result is not checked.
            bool committed = CommitTrans(ref ret);
            BOTable applicationBO = new BOTable();
            applicationBO.Connect(st, "ESSystem");
            applicationBO.SetTableName("ES_Application");
            applicationBO.AddField("Db", ESDataTypes.Varchar);
            if (!applicationBO.GetList())
            {
                // ThrowError sends control to the catch below, which reports the error and returns
                // false.
                ThrowError(applicationBO.ErrInfo);
            }
            if(applicationBO.RecordNum == 0)
            {
                return true;
            }
            string dbName = "";
            for (int i = 0; i < applicationBO.RecordNum; i++)
            {
                dbName = applicationBO.GetFldText("Db", i);
                // The database the method started on is skipped. Every other listed Db gets this
                // connection and a LockUser by login.
                if (string.CompareOrdinal(dbName, oldDb) == 0)
                {
                    continue;
                }
                Connect(st, dbName);
                LockUser(userLogin);
            }
            return committed;
        }
        catch (Exception exc)
        {
            SetErr("Error in User.LockGlobalUser: " + exc.Message);
            return false;
        }
        finally
        {
            // Ending the transaction comes before reconnecting to oldDb, so this object is left on
            // the database it started with.
            EndTrans(ret);
            Connect(st,oldDb);
        }
    }

    public bool UnlockGlobalUser(int userId, string userName = "")
    {
        bool ret = false;
        string oldDb = st.db;
        try
        {
            Connect(st, "ESSystem");
            // The UserId is the ESSystem one. SetKeyUserId keeps an already loaded row for it, or
            // clears values and sets the key.
            SetKeyUserId(userId);
            MainTable.SetFldValue("AccState", 0);
            MainTable.SetFldValue("LockDate", "null", isPlainText: Enum_FldValueState.isNull);
            BeginTrans(ref ret);
            if (!MainTable.Update2DB(flds: "AccState,LockDate"))
            {
                return false;
            }
            ESSysLogRepo syslog = new ESSysLogRepo();
            syslog.Connect(st, "ESSystem");
            syslog.Add(new ESLogItem(GetErrMsg(1146, new string[] { "" }).Replace("[]", ""), 
                oldDb + ": "+ GetErrMsg(1146, new string[] { "" }) + " [" + 
                (userName == "" ? userId.ToString() : userName) + "]", CESEnum_AppNo.SysConsole, CESEnum_LogType.UserOperation));

            // The user's copy in each application, which LockGlobalUser locks, is unlocked by
            // UnlockUser in its own transaction, found by the login.
            bool committed = CommitTrans(ref ret);
            // The login is read from ESSystem after the commit. If that user cannot be read, the
            // access throws and the catch reports it.
            string userLogin = GetOne(userId).Login;
            BOTable applicationBO = new BOTable();
            applicationBO.Connect(st, "ESSystem");
            applicationBO.SetTableName("ES_Application");
            applicationBO.AddField("Db", ESDataTypes.Varchar);
            if (!applicationBO.GetList())
            {
                ThrowError(applicationBO.ErrInfo);
            }
            // Unlike LockGlobalUser, this loop does not skip the starting database.
            for (int i = 0; i < applicationBO.RecordNum; i++)
            {
                Connect(st, applicationBO.GetFldText("Db", i));
                ESUser1 appUser = GetOne(userLogin, CESEnum_KeyName.esByNo);
                // Users that are missing or have Id 0 in an application database are passed over.
                if (appUser != null && appUser.Id > 0) UnlockUser(appUser.Id, userName);
            }
            return committed;
  
        }
        catch (Exception exc)
        {
            SetErr("Error in User.UnlockGlobalUser: " + exc.Message);
            return false;
        }
        finally
        {
            EndTrans(ret);
            Connect(st, oldDb);
        }
        
    }
    //错误码
    enum ErrCode
    {
        /// <summary>
        /// These values are the numbers LoadOne passes to SetErr when a lookup finds no row.
        /// </summary>
        user_not_found = 1131,
        user_found_error = 1109,
        can_not_delete_super_of_other_user = 1107,
        can_not_delete_logon_user = 1185,//当前用户不能注销
        Undefined = -1

    }
}
