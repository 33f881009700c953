/*
 * Handles per-user data beyond the main user row: recent-use lists, management scope, login and
 * additional password checks and changes, department and role reassignment, option settings,
 * unlocking, registration notices and password expiry. Most write methods follow one pattern. They
 * stage field values on MainTable or a SubTable, call BeginTrans with a local flag, write with
 * Update2DB, Add2DB or Delete, then call CommitTrans, and call EndTrans with the same flag in
 * finally. MainTable is shared state that several methods clear, re-filter or reuse, so a call may
 * see values left by an earlier one. ChgPwd can switch the connection to the "ESSystem" database
 * for linked users and reconnects to the starting database when it finishes.
 */
using ObraVan;using System;using System.Collections.Generic;using System.Collections;
public partial class ESUserRepo:BOSet{
/// <summary>
/// 保存最近使用记录。
/// </summary>
/// <param name="userId"></param>
/// <param name="recType"></param>
/// <param name="pk1"></param>
/// <param name="recentUseNum"></param>
/// <returns></returns>
public bool SaveURecent(int userId, Enum_URecType recType, string pk1, int recentUseNum = 10)
{
// The four values fill the four ? placeholders in the stored-procedure call by position, so the
// SetCol order must match the procedure's parameter order. recType goes in as its integer value
// written as text.
cESParams p = new cESParams();
DBHelper.SetCol(ref p, "userId", userId, ESDataTypes.ftInt, false);   //int
DBHelper.SetCol(ref p, "recType", ((int)recType).ToString(), ESDataTypes.ftNvarchar);
DBHelper.SetCol(ref p, "pk1", pk1, ESDataTypes.ftNvarchar);
DBHelper.SetCol(ref p, "recentUseNum", recentUseNum, ESDataTypes.ftInt, false);   //int
string sql = "exec ES_p_SaveURecent ?,?,?,? ";
// The commit goes straight to the repository's accessor with no BeginTrans here, and the method
// returns true after the commit without inspecting either call.
m_oDba.ExecSql(ref sql, p);
m_oDba.CommitTrans();
return true;
}
/// <summary>
/// 获取最近使用记录。
/// </summary>
/// <param name="userId"></param>
/// <param name="recType"></param>
/// <returns></returns>
public string GetURecent(int userId, Enum_URecType recType)
{
    // Builds a comma-separated list of Pk1 values, newest RecNo first. For example, rows with Pk1
    // "5" (RecNo 2) and "9" (RecNo 1) give "5,9". A failed query (with the error set) and an empty
    // result both return "".
    string r = "";
string tblName = "ES_URecent";
BOTable t = SubTable(tblName);
t.ClearValuesAndFilter();
// RecType is filtered on the text form of the enum's integer, which is the same form SaveURecent
// sends.
t.SetFilter("RecType", ((int)recType).ToString());
t.SetFilter("UserId", userId);
if (!t.GetList(false, "Pk1", "RecNo desc"))
{
SetErr(t.ErrInfo);
return "";
}
if (t.RecordNum == 0)
{
return "";
}
for (int i = 0; i < t.RecordNum; i++)
{
if (i > 0) r += ",";
r += t.GetFldText("Pk1", i);
}
return r;
}
/// <summary>
/// 管报设计者获取其可管理范围。
/// </summary>
/// <param name="u"></param>
/// <returns></returns>
public bool GetManager(ref ESUser u)
{
try
{
    // Reads the user's single ES_UserMgr row. A failed read reports error 1157. A successful read
    // with zero rows means no scope is configured and reports 1112.
    BOTable t1=this.SubTable("ES_UserMgr");
    t1.SetFilter("UserId",u.Id);
    if(!t1.GetOne())
    {
        SetErr(1157);
        return false;
    }
    //没有管理范围设置。
    if(t1.RecordNum==0)
    {
        SetErr(1112);
        return false;
    }
    // Values are copied into the UserMgr object held by u, so the caller sees them through the
    // same ESUser.
    u.UserMgr.MgrType = (CESEnum_MgrType)t1.GetFldValue<int>("MgrType");
    u.UserMgr.RoleId= t1.GetFldValue<int>("RoleId");
    u.UserMgr.DeptId = t1.GetFldValue<int>("DeptId");
    u.UserMgr.MgrId = t1.GetFldValue<int>("MgrId");
    return true;
}
catch(Exception e)
{
SetErr("Error in User.GetManager: "+e.Message, CESEnum_ErrType.Customed, "");
return false;
}
} //end of func
/// <summary>
/// 管报设计者设置其可管理范围。
///此方法应单独调用。即不能在事务内部或者不能支持本方法对当前事务的调用。
///因为本方法内部可以开启事务，也可以结束事务或中止事务。
/// </summary>
/// <param name="u"></param>
/// <param name="dba"></param>
/// <returns></returns>
public bool SetManager(ESUser u, ObraVan.IDBAccessor dba=null)
{
    bool isBeginTrans = false;
    try
    {
    // specificRD requires non-zero RoleId and DeptId, and specificUser requires non-zero MgrId.
    // Any other MgrType skips validation. A thrown ESUserInputException is caught below and turned
    // into an error with a false result.
    switch (u.UserMgr.MgrType)
    {
       case CESEnum_MgrType.specificRD:
                               if (u.UserMgr.RoleId == 0)
                                   throw new ESUserInputException(1114);
                               if (u.UserMgr.DeptId == 0)
                                   throw new ESUserInputException(1115);
         break;
       case CESEnum_MgrType.specificUser:
                               if (u.UserMgr.MgrId == 0)
                                   throw new ESUserInputException(1116);
         break;
    }
    // Only JoinTrans depends on dba. BeginTrans runs in both cases and receives the isBeginTrans
    // flag, which CommitTrans and EndTrans later read, so all three calls must share this one
    // local.
    if(dba!=null)
        //若非顶层调用。
       this.JoinTrans(dba);
       this.BeginTrans(ref isBeginTrans);
        BOTable t1=this.SubTable("ES_UserMgr");
        t1.SetFldValue("UserId", u.Id, 0, false, null, Enum_FldValueState.normal, true, false, true);
        t1.SetFldValue("MgrType", u.UserMgr.MgrType, 0, false, null, Enum_FldValueState.normal, true, false, true);
        t1.SetFldValue("RoleId", u.UserMgr.RoleId, 0, false, null, Enum_FldValueState.normal, true, false, true);
        t1.SetFldValue("DeptId", u.UserMgr.DeptId, 0, false, null, Enum_FldValueState.normal, true, false, true);
        t1.SetFldValue("MgrId", u.UserMgr.MgrId, 0, false, null, Enum_FldValueState.normal, true, false, true);
        // Writes the staged row 0 to ES_UserMgr. On failure the method returns early, and the
        // finally block still calls EndTrans.
        if (!t1.Update2DB())
        {
        SetErr(t1.ErrInfo);
        return false;
        }
    if(dba==null)
    { //若为顶层调用。
                       // Each non-zero id adds a comma plus its message, and the leading comma is
                       // then stripped. For example, RoleId 3, DeptId 0 and MgrId 7 give
                       // "msg1118(3),msg1120(7)". If all three ids are zero, the log text stays
                       // empty.
                       string msg1 = "";
                      //添加日志记录
                      if (u.UserMgr.RoleId != 0)
                          msg1 += "," + GetErrMsg(1118, u.UserMgr.RoleId.ToString());
                      if (u.UserMgr.DeptId != 0)
                          msg1 += "," + GetErrMsg(1119, u.UserMgr.DeptId.ToString());
                      if (u.UserMgr.MgrId != 0)
                          msg1 += "," + GetErrMsg(1120, u.UserMgr.MgrId.ToString());
                      if (msg1 != "")
                          msg1 = msg1.Substring(1);
                      ESLogItem log = new ESLogItem(GetErrMsg(1117), msg1, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                      DBHelper.LogAction(log, this.m_oDba, this.m_oConnState);
       
    }
    // The commit result becomes the method result. EndTrans in finally runs on this path as well
    // as on the early-return and exception paths.
    bool r=this.CommitTrans(ref isBeginTrans);
    return r;
    }
    catch(Exception e)
    {
    SetErr(e);
    return false;
    }
    finally
    {
     this.EndTrans(isBeginTrans); 
    }
}//end of func
/// <summary>
/// 检验登录密码。支持SM3和MD5.
/// </summary>
/// <param name="userLogin"></param>
/// <param name="pwdMd5"></param>
/// <returns></returns>
public bool CheckPwdMd5(string userLogin, string pwdMd5)
    {
        // Clears values and filters first, so only the UserLogin filter applies to the
        // three-column read below.
        this.ClearValuesAndFilter();
        this.MainTable. SetFilter("UserLogin",userLogin);
        if (!MainTable.GetOne("UserPwd,PwdType,P2"))
        {
            SetErr(1131);
            return false;
        }
        string pwdMd5_get = this.MainTable.GetFldText("UserPwd", 0);
        CESEnum_PwdType pwdType = (CESEnum_PwdType)this.MainTable.GetFldValue<int>("PwdType", 0);
// An empty stored password is treated as the MD5 of an empty string. A caller that sends that hash
// therefore matches an account whose password has been cleared, for example by ClearPwd.
if (pwdMd5_get == "")
        {
            pwdMd5_get = Pubfunc.MD5_Str("");
        }
        else
        {
                       // For the IsSM3SM4 type the comparison value comes from P2 instead of
                       // UserPwd. Either value then passes through DecryptSM4 and must equal
                       // pwdMd5 exactly, including case.
                       if(pwdType==CESEnum_PwdType.IsSM3SM4)
                       {
                       pwdMd5_get = this.MainTable.GetFldText("P2", 0);
                       }
                       pwdMd5_get = DBHelper.DecryptSM4(pwdMd5_get);
        }
        return pwdMd5 == pwdMd5_get;
    }

    /// <summary>
    /// Reads the stored UserPwd and its PwdType and leaves the actual comparison to
    /// ESUser1.ComparePwd. Error 1131 is reported only when the read itself fails.
    /// </summary>
    public bool CheckPwd1(string userLogin, string pwd)
    {
    this.ClearValuesAndFilter();
    MainTable.SetFilter("UserLogin",userLogin);
        if (!MainTable.GetOne("UserPwd,PwdType"))
        {
            SetErr(1131);
            return false;
        }
        string pwd_org = MainTable.GetFldText("UserPwd", 0);
        CESEnum_PwdType pwdType = (CESEnum_PwdType)this.MainTable.GetFldValue<int>("PwdType", 0);
        return ESUser1.ComparePwd(pwd, pwd_org, pwdType);
    }

    /// <summary>
    /// null is turned into "" before the comparison. Unlike the two checks above, this one filters
    /// MainTable without clearing earlier values or filters first.
    /// </summary>
    public bool CheckAddPwd(string userLogin, string pwd)
    {
    if (pwd == null) pwd = "";
    MainTable.SetFilter("UserLogin",userLogin);
        if (!MainTable.GetOne("AddPwd,AddPwdType"))
        {
            SetErr(1131);
            return false;
        }
        string pwd_org = MainTable.GetFldText("AddPwd", 0);
        CESEnum_PwdType pwdType = (CESEnum_PwdType)this.MainTable.GetFldValue<int>("AddPwdType", 0);
 return ESUser1.ComparePwd(pwd, pwd_org, pwdType);
    }
    /// <summary>
    /// Stores the SM3 digest of pwd encrypted with SM4 and marks AddPwdType as IsSM3SM4.
    /// CheckAddPwd then passes that type to ComparePwd.
    /// </summary>
    public bool SetAddPwd(int userId, string pwd)
    {
    bool b=false;
    try {
    MainTable.ClearValues();
    MainTable.SetFldValue("UserId", userId, userId, 0, null, Enum_FldValueState.normal, true, false);
                   MainTable.SetFldValue("AddPwd", DBHelper.EncryptSM4(DBHelper.SM3_Str(pwd), "SM4_KEY_PLACEHOLDER"), 0, false, null, Enum_FldValueState.normal, true, false, true);
                   MainTable.SetFldValue("AddPwdType", (int)CESEnum_PwdType.IsSM3SM4, 0, false, null, Enum_FldValueState.normal, true, false, true);
                   this.BeginTrans(ref b);
// Only AddPwd and AddPwdType are named in the update, so other columns staged on MainTable are not
// listed for writing. Exceptions are reported under error 1177 with the exception message
// attached.
if(!MainTable.Update2DB(-1,"","AddPwd,AddPwdType"))
{
SetErr(MainTable.ErrInfo);
return false;
}
  return this.CommitTrans(ref b);
    } catch(Exception e)
    {
    SetErr(1177, CESEnum_ErrType.Customed, e.Message);
    return false;
    }
    finally{
    this.EndTrans(b);
    }
}//end of func
/// <summary>
/// userIds is a comma-separated list of integers, and each one becomes row i with UserId as key and
/// DeptId set to newDeptId. For example, "4,9" stages rows 0 and 1, and one Update2DB then writes
/// DeptId for both. Parsing happens before the try, so a non-numeric, empty or trailing item throws
/// out of the method.
/// </summary>
public bool ChgDept(int newDeptId, string userIds)
{
this.MainTable.ClearValues();
string[] sArr = userIds.Split(',');
int id = 0;
for (int i = 0; i < sArr.Length; i++)
{
id = Int32.Parse(sArr[i]);
this.MainTable.SetFldValue("UserId", id, id, i, null, Enum_FldValueState.normal, true, false);
this.MainTable.SetFldValue("DeptId", newDeptId, i, false, null, Enum_FldValueState.normal, true, false, true);
}                    
bool isBeginTrans=false;
 try
   {
                    this.BeginTrans(ref isBeginTrans);
if(!this.MainTable.Update2DB(-1,"","DeptId"))
{
SetErr(this.MainTable.ErrInfo);
// Rolls back explicitly before returning, and EndTrans still runs in finally with the same flag.
this.RollbackTrans();
return false;
}
if(!this.CommitTrans(ref isBeginTrans))
{
SetErr(this.MainTable.ErrInfo); 
return false;
}
return true;
   }//end of try
   finally{
   this. EndTrans(isBeginTrans);
  }//end of finally
}
public void RoleDeptScope(string userIds, int deptId, ref string roleNames, ref string roleIds)
{
// userIds must hold at least one integer, because the first id starts the "in" filter and later
// ids are added to it. Empty input throws from Int32.Parse.
string[] sArr = userIds.Split(',');
BOTable t = SubTable("ES_v_UserDeptShouldBe");
t.ClearFilter();
t.SetFilter("UserId", Int32.Parse(sArr[0]), "in");
for (int i = 1; i < sArr.Length; i++)
{
t.AddValue2Filter("UserId", Int32.Parse(sArr[i]));
}
// Rows are ordered by RoleId so that every role's rows are adjacent. The loop below treats a
// change of RoleId as the end of a group, so that order is required.
bool b=t.GetList(false,"","RoleId",false);
if (!b)
{
SetErr(t.ErrInfo);
return;
}
// When the query fails or returns no rows, roleNames and roleIds are left as the caller passed
// them.
if (t.RecordNum == 0)
{
return;
}
bool isRdInFilter = false;
int reId = 0;             
int reId_last = 0;
string reName = "";
string reName_last = "";
int rdId = 0;
// Collects each role for which none of the listed users' rows has UserDeptIdShouldBe equal to
// deptId. For example, with rows (role 2, dept 5), (role 2, dept 8) and (role 3, dept 5) and
// deptId 8, role 2 is in scope and only "3" is returned.
for (int i = 0; i < t.RecordNum; i++)
{
reId = t.GetFldValue<int>("RoleId",i);
reName = t.GetFldValue<string>("RoleName",i);
if (reId != reId_last)
{//roleId不同
// When a new RoleId begins, the previous role is appended if none of its rows matched. reId_last >
// 0 skips this on the first row, when no previous role exists.
if (!isRdInFilter && reId_last > 0)
{
roleIds += "," + reId_last.ToString();
roleNames += "," + reName_last;
}
isRdInFilter = false;
reId_last = reId;
reName_last = reName;
}
else
{
// Once a role is known to be in scope, its remaining rows cannot change the outcome and are
// skipped.
if (isRdInFilter) continue;
}
rdId = t.GetFldValue<int>("UserDeptIdShouldBe",i);
if (rdId == deptId) isRdInFilter = true;
}
// Flushes the last group, which the loop never closes itself.
if (!isRdInFilter && reId_last > 0)
{
roleIds += "," + reId_last.ToString();
roleNames += "," + reName_last;
}
// Each entry was appended with a leading comma, so dropping the first character assumes both
// strings started empty.
if (roleIds != "") roleIds = roleIds.Substring(1);
if (roleNames != "") roleNames = roleNames.Substring(1);
} //end of func
public bool DelRole(string sRoleIds, string sUserIds)
{
bool b=false;
try {
// Both id lists must be non-empty integer lists. Element 0 starts each filter and the rest are
// added through AddValue2Filter.
string[] reIds = sRoleIds.Split(',');
string[] userIds = sUserIds.Split(',');
BOTable t1 = this.SubTable("ES_UserRole");
t1.ClearFilter();
t1.SetFilter("RoleId", Int32.Parse(reIds[0]), "in");
for (int i = 1; i < reIds.Length; i++)
{
t1.AddValue2Filter("RoleId", Int32.Parse(reIds[i]));
}
t1.SetFilter("UserId", Int32.Parse(userIds[0]));
for (int i = 1; i < userIds.Length; i++)
{
t1.AddValue2Filter("UserId", Int32.Parse(userIds[i]));
}

// ES_UserRole_Dept gets the same role and user filters as ES_UserRole, so the matching rows in
// both tables are removed together.
BOTable t2 = this.SubTable("ES_UserRole_Dept");
t2.ClearFilter();
t2.SetFilter("RoleId", Int32.Parse(reIds[0]), "in");
for (int i = 1; i < reIds.Length; i++)
{
t2.AddValue2Filter("RoleId", Int32.Parse(reIds[i]));
}
t2.SetFilter("UserId", Int32.Parse(userIds[0]));
for (int i = 1; i < userIds.Length; i++)
{
t2.AddValue2Filter("UserId", Int32.Parse(userIds[i]));
}
this.BeginTrans(ref b);
// Both deletes run inside one transaction. The || short-circuits, so a failed first delete skips
// the second, and the error reported always comes from t1 even when t2 failed.
if (!t1.Delete(true) || !t2.Delete(true))
{//支持批量删除。
SetErr(t1.ErrInfo);
return false;
}
else
return this.CommitTrans(ref b);
}
catch(Exception e)
{
SetErr(e); return false; }
finally{
this.EndTrans(b);
}
} //end of func

    /// <summary>
    /// 修改密码。
    /// </summary>
    /// <param name="oldPwd"></param>
    /// <param name="newPwd"></param>
    /// <param name="userLogin"></param>
    /// <param name="dba"></param>
    /// <param name="reset">可以是重置密码，若是，则不用校验原始密码</param>
    /// <returns></returns>
public bool ChgPwd(string oldPwd, string newPwd, string userLogin, ObraVan.IDBAccessor dba=null,  bool reset=false)
{
bool b = false;
   // db1 keeps the current database name so that finally can reconnect to it after a switch to
   // "ESSystem".
   string db1 = this.st.db;    //暂时保留发起调用时的数据库。
   int linkId=0;
   try
   {
   this.ClearValues();
   MainTable.SetFilter ("UserLogin", userLogin);
   
    // Looks the user up by login. A missing user returns false without calling SetErr here. With
    // reset true, the old password is never checked.
    ESUser u = this.GetOne(userLogin, CESEnum_KeyName.esByNo);  
    if(u==null) return false;
    if(!reset)
    {
    bool r=u.VerifyPwd( oldPwd);
    if (!r)
    {
    SetErr(1129);
    return false;
    }
    }
    linkId=u.LinkId;
    // A positive LinkId means the account's data is held in "ESSystem". The method reconnects
    // there and reloads the user so that the new-password check and the writes use that record.
    if(u.LinkId>0)
    { //更改源数据
        this.Connect(this.st, "ESSystem","");
       u= this.GetOne(userLogin, CESEnum_KeyName.esByNo);   
    }
    // CheckPwdValid1 validates newPwd against the rules for this user id and returns false on any
    // violation, before a transaction is opened.
    bool isValid = this.CheckPwdValid1(newPwd,u.Id);
    if(!isValid) return false;
    linkId=u.LinkId;
    if(u.LinkId>0)
    {
        this.Connect(this.st, "ESSystem","");
    }
   this.BeginTrans(ref b);
   // Pwd must be set before EncPwd, PwdType and P2 are read, because the stored values are taken
   // from u after the assignment.
   u.Pwd = newPwd; 
   MainTable.SetFldValue("UserPwd", u.EncPwd, 0, false, null, Enum_FldValueState.normal, true, false, true);
   MainTable.SetFldValue("PwdType", u.PwdType, 0, false, null, Enum_FldValueState.normal, true, false, true);
   MainTable.SetFldValue("P2", u.P2, 0, false, null, Enum_FldValueState.normal, true, false, true);
   // PwdDate is written with plainText state, so the database function text is sent as an
   // expression and the server's time is stored. GetPwExpireDay later counts from this date.
   // AccessToken is emptied at the same time.
   MainTable.SetFldValue("PwdDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), 0, false, null, Enum_FldValueState.plainText, true, false, true);
MainTable.SetFldValue("AccessToken", "", 0, false, null, Enum_FldValueState.normal, true, false, true);
   
   // Every change also adds a row to ES_UserPwdHis. CheckPwdOriginal tests whether a user has any
   // such row.
   BOTable t = this.SubTable("ES_UserPwdHis");
   t.SetFldValue("UserId", u.Id, 0, false, null, Enum_FldValueState.normal, true, false, true);
   t.SetFldValue("Pwd", u.EncPwd, 0, false, null, Enum_FldValueState.normal, true, false, true);
   t.SetFldValue("PwdType", u.PwdType, 0, false, null, Enum_FldValueState.normal, true, false, true);
   // A failed write throws ESDBException, which is caught below. That path sets the error, returns
   // false and still runs EndTrans and the reconnect in finally.
   if (!MainTable.Update2DB(-1,"","UserPwd,PwdType,P2,PwdDate,AccessToken"))
   {
   throw new ESDBException(MainTable.ErrDescription);
   }
   if (!t.Add2DB(-1,"UserId,Pwd,PwdType",false))
   {
   throw new ESDBException(t.ErrDescription);
   }
   
   // Linked users are logged through a separate ESSysLogRepo connected to "ESSystem" and then
   // synced with SyncGlobalUserToApp. Other users have their ES_ImUser row for the current AppId
   // updated, are logged in this database and are synced with SyncUserData.
   if(u.LinkId>0)
   {
var se = new ESSysLogRepo();se.Connect(this.st, "ESSystem", "");
se.Add(new ESLogItem(GetErrMsg(1130), db1+": "+GetErrMsg(1130)+"["+userLogin+"]", CESEnum_AppNo.SysConsole, CESEnum_LogType.UserOperation, ""));
this.SyncGlobalUserToApp(u);     
   }
   else
   {
   t=this.SubTable("ES_ImUser");
t.ClearValues();
t.SetFldValue("ESUserId", u.Id, u.Id, 0, null, Enum_FldValueState.normal, true, false);
t.SetFldValue("AppId", m_oConnState.loginInfo.appId, m_oConnState.loginInfo.appId, 0, null, Enum_FldValueState.normal, true, false);
t.SetFldValue("Pwd", u.EncPwd, 0, false, null, Enum_FldValueState.normal, true, false, true);
t.SetFldValue("PwdType", u.PwdType, 0, false, null, Enum_FldValueState.normal, true, false, true);
// ES_ImUser is matched on the ESUserId and AppId key pair, and only Pwd and PwdType are written.
if (!t.Update2DB(-1, "ESUserId,AppId", "Pwd,PwdType"))
{
throw new ESDBException(t.ErrDescription);
}
if (m_oConnState.loginInfo.userId == 0)
{//若原登录账户信息中账户ID为0，则用当前账户做修改密码的账户。
m_oConnState.loginInfo.userId = u.Id;
m_oConnState.loginInfo.userLogin = u.Login;
m_oConnState.loginInfo.userName = u.Name;
}
{
ESLogItem log = new ESLogItem(GetErrMsg(1130), GetErrMsg(1130), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
DBHelper.LogAction(log, this.m_oDba, this.m_oConnState);//使用修改密码者的账户信息做日志记录。
}
this.SyncUserData(u, false, true, true);
   }
    return this.CommitTrans(ref b);
   }
   catch(Exception e)
   {
   SetErr(e);
   return false;
   }
  finally{
this.EndTrans(b);
if(linkId>0)
//回到原数据库连接，否则后续操作将在基础数据库中进行。
this.Connect(this.st, db1, "");
  }
}
/// <summary>
/// 获取用户设置信息。
/// </summary>
/// <param name="userId"></param>
/// <returns></returns>
public CESType_UserOption GetOption(int userId)
{
// Loads the ES_UserOption row keyed by UserId and returns null if the read fails. Otherwise the
// row-0 overload fills a new ESUser, and only its Options are returned.
ClearErr();
ClearValuesAndFilter();
string tblName = "ES_UserOption";
this.MainTable.SetFilter("UserId",userId);
bool r = this.GetOne(true, tblName, "UserId");
if (r == false)
{
return null;
}
ESUser u = new ESUser();
this.GetOption(ref u,0);
return u.Options;
}
public bool SetOption(CESType_UserOption uo, int userId)
{
bool b = false;
try {
    // The three-argument overload stages the option values on row 0 before the transaction starts,
    // and Update2DB then writes the ES_UserOption sub-table.
    SetOption(uo, userId,0);
    this.BeginTrans(ref b);
BOTable t = this.SubTable("ES_UserOption");
bool r=t.Update2DB();
if (!r)
{
SetErr(t.ErrInfo);
return false;
}
return this.CommitTrans(ref b);
}
catch(Exception e)
{
SetErr("Error in User.SetOption: "+e.Message, CESEnum_ErrType.Customed, "");
return false;
}
finally{
this.EndTrans(b);
}
} //end of func

/// <summary>
/// 设置用户对常用报表的选用。
/// </summary>
/// <param name="rtIds"></param>
/// <param name="userId"></param>
/// <returns></returns>
public bool SetShortcuts(string rtIds, int userId)
{
bool b = false;
try {
// FillShortcuts stages the entries for ES_NewRepBar from rtIds. If UpdateSubTable fails, the
// method returns false without setting an error of its own and without logging.
this.FillShortcuts(rtIds, userId);
this.BeginTrans(ref b);
bool r1=this.UpdateSubTable("ES_NewRepBar");
if (!r1) return false;
    ESLogItem log = new ESLogItem(GetErrMsg(1152), GetErrMsg(1153, userId.ToString()), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
    DBHelper.LogAction(log, this.m_oDba, this.m_oConnState);
return this.CommitTrans(ref b);
}
catch(Exception e)
{
SetErr("Error in User.SetShortCut: "+e.Message, CESEnum_ErrType.Customed, "");
return false;
}
finally{
this.EndTrans(b);
}
} //end of func     

/// <summary>
/// 设置按时报送类型、滚动周期、滚动方向
/// </summary>
/// <param name="userId"></param>
/// <param name="colName"></param>
/// <param name="colValue"></param>
/// <returns></returns>
public bool SetOnTime(int userId, string colName, int colValue)
{
bool b = false;
try {
// colName serves as both the field name and the update column list, so it must name an existing
// ES_UserOption column. Only that column is written for the given UserId.
BOTable t = this.SubTable("ES_UserOption");
t.ClearValues();
t.SetFldValue("UserId", userId, userId, 0, null, Enum_FldValueState.normal, true, false);
t.SetFldValue((colName), colValue, 0, false, null, Enum_FldValueState.normal, true, false, true);
this.BeginTrans(ref b);
if (!t.Update2DB(-1,"",colName))
{
SetErr(t.ErrInfo);
return false;
}
return this.CommitTrans(ref b);
}
catch(Exception e)
{
SetErr("Error in User.SetOnTime: "+e.Message, CESEnum_ErrType.Customed, "");
return false;
}
finally{
this.EndTrans(b);
}
}
#region 身份相关操作
/// <summary>
/// 将主表定位到指定用户，若主表当前已是该用户则不作处理。
/// </summary>
/// <param name="userId"></param>
/// <param name="asKey">是否以主键方式设置用户ID</param>
private void SetUserKey(int userId, bool asKey = true)
{
    // Leaves MainTable untouched when it already holds exactly one row for this user, so values
    // staged on that row are kept. Otherwise it clears the values and sets UserId, either as the
    // key or as an ordinary field when asKey is false.
    if (MainTable.RecordNum == 1 && MainTable.GetFldValue<int>("UserId", 0) == userId)
    {
        return;
    }
    MainTable.ClearValues();
    if (asKey)
    {
        MainTable.SetFldValue("UserId", userId, userId, 0, null, Enum_FldValueState.normal, true, false);
        return;
    }
    MainTable.SetFldValue("UserId", userId, 0, false, null, Enum_FldValueState.normal, true, false, true);
}
/// <summary>
/// 解锁用户。
/// </summary>
/// <param name="userId"></param>
/// <param name="userName">该参数用来作日志记录，若不传该参数则使用userId作日志描述</param>
/// <returns></returns>
        public bool UnlockUser(int userId, string userName="")
        {
            bool b = false;
            try
            {
            SetUserKey(userId);
            // LockDate is written with isNull state, so the column is set to NULL instead of the
            // text "null".
            MainTable.SetFldValue("AccState", (int)CESEnum_UserState.Normal, 0, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("LockDate", "null", 0, false, null, Enum_FldValueState.isNull, true, false, true);
            this.BeginTrans(ref b);
            // On a failed update, or a failed LogAction below, the method returns false without
            // committing. EndTrans in finally then closes the transaction.
            if (!MainTable.Update2DB(-1, "", "AccState,LockDate"))
            {
                return false;
            }
            // When userName is empty, the log text uses the user id instead.
            if(!this.LogAction(1146, GetErrMsg(1146, userName==""? userId.ToString():userName), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation, "", "", "", false))
            {
            return false;
            }
            return this.CommitTrans(ref b);
            }
            catch (Exception e)
            {
                SetErr("Error in User.UnlockUser: " + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
            this.EndTrans(b);
            }
        }
/// <summary>
/// 清除密码。
/// </summary>
/// <param name="userId"></param>
/// <returns></returns>
public bool ClearPwd(int userId, string userName="")
{
   bool b = false;
   try
   {
    SetUserKey(userId);
   // UserPwd, LstLoginTime and P2 are set to NULL on the user row. After this, CheckPwdMd5 treats
   // the empty stored password as the MD5 of an empty string.
   MainTable.SetFldValue("UserPwd", "null", 0, false, null, Enum_FldValueState.isNull, true, false, true);
   MainTable.SetFldValue("LstLoginTime", "null", 0, false, null, Enum_FldValueState.isNull, true, false, true);
 MainTable.SetFldValue("P2", null, 0, false, null, Enum_FldValueState.isNull, true, false, true);
   
   this.BeginTrans(ref b);
   if (!MainTable.Update2DB(-1,"","UserPwd,LstLoginTime,P2"))
   {
    throw new ESDBException(MainTable.ErrDescription);
   }

// Also clears Pwd in this user's ES_ImUser row for the current AppId, inside the same transaction.
var t = this.SubTable("ES_ImUser");   
t.ClearValues();
     t.SetFldValue("ESUserId", userId, userId, 0, null, Enum_FldValueState.normal, true, false);
     t.SetFldValue("AppId", m_oConnState.loginInfo.appId, m_oConnState.loginInfo.appId, 0, null, Enum_FldValueState.normal, true, false);
    t.SetFldValue("Pwd", null, 0, false, null, Enum_FldValueState.isNull, true, false, true);
    if (!t.Update2DB(-1, "ESUserId,AppId", "Pwd"))
    {
        throw new ESDBException(t.ErrDescription);
    }
   if(!this.LogAction(1148, GetErrMsg(1149, userName==""? userId.ToString():userName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false))
   {
   return false;
   }
    // Reloads the user and sets Pwd to "" so that SyncUserData receives the cleared password
    // before the commit.
    var u=this.GetOne(userId);
    u.Pwd = "";
    SyncUserData(u, false, true, true);
   return this.CommitTrans(ref b);
}
catch(Exception e){
    SetErr("Error in User.ClearPwd: " + e.Message, CESEnum_ErrType.Customed, "");
    return false;
}
finally{
    this.EndTrans(b);
}
}
/// <summary>
/// 设置用户信息页面中显示那些字段。
/// </summary>
/// <param name="userId"></param>
/// <param name="showField"></param>
/// <returns></returns>
public bool SetShowField(int userId, string showField, string userName="")
{
bool b = false;
try {
// Same single-column pattern as SetOnTime, fixed to the ShowField column of ES_UserOption.
BOTable t = this.SubTable("ES_UserOption");
t.ClearValues();
t.SetFldValue("UserId", userId, userId, 0, null, Enum_FldValueState.normal, true, false);
t.SetFldValue("ShowField", showField, 0, false, null, Enum_FldValueState.normal, true, false, true);
this.BeginTrans(ref b);
if (!t.Update2DB(-1,"","ShowField"))
{
SetErr(t.ErrInfo);
return false;
}
return this.CommitTrans(ref b);
}
catch(Exception e)
{
SetErr("Error in User.SetShowField: "+e.Message, CESEnum_ErrType.Customed, "");
return false;
}
finally{
this.EndTrans(b);
}
}//end of func
#endregion 身份相关操作

/// <summary>
/// 检验用户数据是否满足唯一性要求。
/// </summary>
/// <param name="u"></param>
/// <param name="msg">不唯一时的错误描述</param>
/// <returns></returns>
public bool CheckUnique(ESUser u, ref string msg)
{
this.ClearValues();
// Stages u on MainTable, then checks row 0 for uniqueness. On a conflict, msg receives MainTable's
// error description.
this.FillUserValues(u, false,false);
bool r = this.MainTable.CheckUnique(0,true);
if (r == false) { msg = this.MainTable.ErrDescription; }
return r;
} //end of func
/// <summary>
/// 用户注册，注册状态为待审批，管理员可看到待审批用户列表中有新用户。
/// </summary>
/// <param name="u"></param>
/// <returns></returns>
public bool Reg(ref ESUser u)
{
// Registration always starts in the waiting state with AccState 2, whatever the caller supplied.
// SynLogin and ExitOnNewLogin are copied from the home UI options before saving.
u.RegState = CESEnum_UserRegState.waiting;
u.AccState = 2;
var sr = new ESAddPropSettingRepo();
sr.Connect(this.st);
int c=0;
var addPropSettings=sr.GetAll(ref c,true);
//账户设置
ESHomeRepo hr = new ESHomeRepo();
hr.Connect(this.st);
ESHome home = hr.GetOne(true);
u.SynLogin = home.UiOption.SynLogin;
u.ExitOnNewLogin= home.UiOption.ExitOnNewLogin;
// Saves with the additional-property settings loaded above. The result of LogAction is not
// checked, and the IM notice is sent after a successful save.
if (!this.Save(ref u, false, true, false, null, addPropSettings))
{
    return false;
}
this.LogAction(21200, GetErrMsg(21201,u.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "",  "",  "", true);            
SendImToManager(u);
return true;
}//end of func

 /// <summary>
 /// 向系统管理员及用户所在部门的部门管理员发送新用户注册的IM通知。
 /// </summary>
 /// <param name="u"></param>
 private void SendImToManager(ESUser u)
    {
        //向管理员发送通知
        ESSysSettingRepo ssr = new ESSysSettingRepo();
        ssr.Connect(this.st);
        var ss = ssr.GetOne();
        // Notices go out only when the system setting UseIm is on. User id 1 is always a
        // recipient, and if that user cannot be loaded, no notices are sent.
        if (ss.UseIm)
        //当系统开启IM功能时，才对管理员进行IM通知
        {
            ESUsers us = new ESUsers();
            var u1 = this.GetOne(1);
            if (u1 == null) return;
            us.Add(u1.Login, u1, u1.Id);
            // Recipients come from ES_v_UserRole for the "Administrators" role and for "Dept
            // Admin" in the new user's DeptId.
            BOTable t = this.SubTable("ES_v_UserRole");
            t.ClearValuesAndFilter();
            t.SetFilter("RoleName", "Administrators");
            t.GetList(true, "UserId,UserName,UserLogin", "");
            t.ClearFilter();
            t.SetFilter("RoleName", "Dept Admin");
           t.SetFilter("DeptId", u.DeptId);
            
                t.GetList(true, "UserId,UserName,UserLogin", "",true);
            ESUser ur;
            if (t.RecordNum > 0)
            {
                
                for (int i = 0; i < t.RecordNum; i++)
                {   //加入具有部门管理权限的用户
                    // us is keyed by login, so a user found more than once receives one message.
                    if (!us.ContainsKey(t.GetFldValue<string>("UserLogin", i)))
                    {
                        ur = new ESUser();
                        ur.Id = t.GetFldValue<int>("UserId", i);
                        ur.Name = t.GetFldValue<string>("UserName", i);
                        ur.Login = t.GetFldValue<string>("UserLogin", i);
                        us.Add(ur.Login, ur, ur.Id);
                    }
                }
            }
            ESImQ imq = new ESImQ();
            imq.Connect(this.st);
            var imBody = GetErrMsg(21222, u.Name);
            // All messages share one timestamp, used for both CreTime and SendTime.
            var creTime = DateTime.Now;
            foreach (ESUser uu in us)
            {
                var im1 = new CESType_Im();
                im1.AppId = this.st.loginInfo.appId;
                im1.ImBody = imBody;
                im1.TaskId = 0;
                im1.UserId = uu.Id;
                im1.UserName = uu.Name;
                im1.UserLogin = uu.Login;
                im1.CreTime = creTime;
                im1.SendTime = creTime;
                im1.SourceType = CESEnum_ImQSourceType.regAudit;
                im1.Target = CESEnum_ImQTarget.client;
                im1.FromDisp = "system";
                imq.Push(im1, true, true);
            }
        }
    }//end of func

/// <summary>
/// 获取用户的角色列表
/// </summary>
/// <param name="userId"></param>
/// <returns></returns>
public ESUserRoles GetRoles(int userId)
{
// Returns the repository result as is. Unlike the ref overload below, it sets no error on this
// repository.
ESUserRoleRepo rr=new ESUserRoleRepo();
rr.Connect(this.m_oConnState);
return rr.GetList(userId,true);
}
/// <summary>
/// 获取用户的角色列表
/// </summary>
/// <param name="u"></param>
/// <returns></returns>
public bool GetRoles(ref ESUser u)
{
ESUserRoleRepo rr = new ESUserRoleRepo();
rr.Connect(this.m_oConnState);
var l = rr.GetList(u.Id, true);
// A null list is treated as failure, and the role repository's error is copied here.
if (l == null)
{
this.SetErr(rr.ErrInfo);
return false;
}
u.Roles = l;
return true;
}

/// <summary>
/// 检验用户是否缺少重置密码的历史记录，
/// 因为曾经历史中存在重置密码历史中无记录的情况。
/// </summary>
/// <param name="userId"></param>
/// <returns></returns>
public bool CheckPwdOriginal(int userId)
{
// Returns true only when the query succeeds and the user has no ES_UserPwdHis rows. A failed query
// (with the error set) and existing history both return false.
var t=this.SubTable("ES_UserPwdHis");
t.ClearFilter();
t.SetFilter("UserId", userId);
var r=t.GetOne();
if(!r)
{
SetErr(t.ErrInfo);
return false;
}
if (t.RecordNum == 0) return true;
return false;
}

/// <summary>
/// 获取密码剩余有效期。
/// </summary>
/// <param name="userId"></param>
/// <param name="promptDays"></param>
/// <returns></returns>
public int GetPwExpireDay(int userId, int promptDays = 7)
{
// Throws when the login rule cannot be loaded. A PwdMaxDay of zero or less means no expiry and
// returns -1.
CESType_LoginRule lr;
var sr=new ESGlobalSafeRepo();sr.Connect(this.st);
lr = sr.GetLoginRule();
if(lr ==null)
{
throw new Exception(sr.ErrDescription);
}
if (lr.PwdMaxDay > 0)
{
ESUser u = this.GetOne(userId);
// Days left is PwdDate + PwdMaxDay − now, and TimeSpan.Days truncates toward zero. For example,
// PwdMaxDay 90 with PwdDate 85.5 days ago leaves 4.5 days, so Days is 4, which is within 7 and
// returned. With 20 days left the result is -1, and an expired password returns its negative day
// count.
TimeSpan ts = u.PwdDate.AddDays(lr.PwdMaxDay) - DateTime.Now;
if (ts.Days <= promptDays)
{return ts.Days;}
return -1;
}
else return -1;
}
}
