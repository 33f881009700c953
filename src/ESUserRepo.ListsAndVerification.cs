/*
 * Handles user verification codes, from generating them with an expiry time and storing them to
 * emailing them, queueing them as SMS and checking them. It also covers fingerprint templates,
 * login time, hidden banners and one user option, and it builds user lists and recordsets filtered
 * by department, role, manager, ACL rules or registration state. The methods share this
 * repository's MainTable, its sub tables, its pending field values and filters, and its connection
 * state st. Methods that look up a user by login connect the repository to ESSystem when that
 * user's LinkId is positive, and then reconnect to the database captured beforehand. A code stored
 * by SetVerCode is what VerifyCode later matches, together with its SmsVCodeTime expiry.
 */
using System;
using System.Linq;
using System.IO;
using System.Web;
using ObraVan;

    public partial class ESUserRepo : BOSet
    {
        /// <summary>
        /// Emails a verification code the caller supplies; it does not generate or store the code.
        /// It returns false with an error set when the login is unknown, has no email, SMTP is off
        /// or queueing fails, and true once the mail is handed to ESMailQ.
        /// </summary>
        public bool SendVerCodeByEmail(string userLogin, string verCode, bool checkFeature = true)
        {
            // curDb is captured before any switch so the finally block can reconnect to it.
            string curDb = this.st.db;
            int appBd = 0;
            try
            {
                ESUser user = this.GetOne(userLogin, CESEnum_KeyName.esByNo, null, false, false, false, false, "UserId,UserPwd,UserName,LinkId");
                if (user == null)
                {
                    return false;
                }
                else
                {
                    // appBd records LinkId so the finally block knows whether a switch to ESSystem
                    // happened and needs undoing.
                    appBd = user.LinkId;
                    if (user.LinkId > 0)
                    {
                        this.Connect(this.st, "ESSystem", "");
                    }

                    this.ClearFilter();
                    // The email is re-read by login after the possible switch, so for a user with
                    // a positive LinkId it comes from the ESSystem user table.
                    this.MainTable.SetFilter("UserLogin", userLogin, "=");
                    if (!this.MainTable.GetOne("UserId,Email", false))
                    {
                        this.SetErr(this.MainTable.ErrInfo);
                        return false;
                    }
                    else
                    {
                        // A successful query with zero rows means the login is missing from the
                        // table now connected, which is reported as a distinct error.
                        if (0 == this.MainTable.RecordNum)
                        {
                            this.SetErr((int)ES.SEC.EnumErrorCode.USR_UserLoginNotExist, CESEnum_ErrType.PropMsg, userLogin);
                            return false;
                        }
                        else
                        {
                            // An empty Email field is rejected before any settings are loaded or
                            // mail is queued.
                            if ("" == this.MainTable.GetFldText("Email"))
                            {
                                this.SetErr((int)ES.SEC.EnumErrorCode.USR_UserNoEmail, CESEnum_ErrType.PropMsg, userLogin);
                                return false;
                            }

                            string mailTo = this.MainTable.GetFldText("Email");
                            ESHomeRepo homeR = new ESHomeRepo();
                            // ESHomeRepo is connected to curDb, the database captured at entry,
                            // not to ESSystem, so the SMTP switch is read from the caller's
                            // database.
                            homeR.Connect(this.m_oConnState, curDb, "");
                            ESHome home = homeR.GetOne(checkFeature, false);                            
                            // Without UseSmtp no mail is queued and the method fails with the
                            // not-set-SMTP error.
                            if (!home.UseSmtp)
                            {
                                this.SetErr((int)EnumErrorCode2.ESS_NotSetSmtp, new string[0]);
                                return false;
                            }

                            ESSysSettingRepo esSysSettingR = new ESSysSettingRepo();
                            esSysSettingR.Connect(this.st, "", "");
                            cESSysSetting esSysSetting = esSysSettingR.GetOption(false);
                            // The subject is a localized sentence with the login as its single
                            // argument.
                            string mailSub = this.GetErrMsg((int)EnumSentenceCode.GC_UnameResetPwdInfo, new string[] { userLogin });
                            // The body sentence takes three arguments in order: the login title,
                            // or a localized default when LoginTitle is null or empty, then the
                            // code, then the literal "5".
                            string mailBody = this.GetErrMsg2((int)EnumSentenceCode2.ESS_EmailVerCode
                                                                ,
                                new string[]{
                        string.IsNullOrEmpty(esSysSetting.LoginTitle) ? em.gby("R21216","请输入手机验证码") : esSysSetting.LoginTitle
                        , verCode
                        , "5"}
                                                                );
                            ESMailQ eMailQ = new ESMailQ();
                            // The mail queue is always opened on ESSystem, whichever database the
                            // user belongs to.
                            eMailQ.Connect(this.m_oConnState, "ESSystem", "");
                            if (!eMailQ.SendOneEmail(mailTo, mailSub, mailBody))
                            {
                                this.SetErr(eMailQ.ErrInfo);
                                return false;
                            }

                            return true;
                        }
                    }
                }
            }
            finally
            {
                // The reconnection sits in finally so every return path, and any exception, leaves
                // the repository on curDb again.
                if (appBd > 0)
                {
                    this.Connect(this.st, curDb, "");
                }
            }
        }

        /// <summary>
        /// Generates a new code, stores it with an expiry time on the user row, and reports through
        /// sendSMS whether the login rules allow password reset by SMS. It returns false when the
        /// login is unknown or the update or commit fails.
        /// </summary>
        public bool SetVerCode(string userLogin, int validPeriod, ref string verCode,ref bool sendSMS)
        {
            bool trans = false;
            string curDb = this.st.db;
            int appDb = 0;
            try
            {
                ESUser user = this.GetOne(userLogin, CESEnum_KeyName.esByNo, null, false, false, false, false, "UserId,UserPwd,UserName,LinkId");
                if (user == null)
                {
                    return false;
                }
                else
                {
                    appDb = user.LinkId;
                    if (user.LinkId > 0)
                    {
                        this.Connect(this.st, "ESSystem", "");
                    }

                    ESSysSettingRepo esSysSettingR = new ESSysSettingRepo();
                    esSysSettingR.Connect(this.m_oConnState, "", "");
                    cESSysSetting esSysSetting = esSysSettingR.GetOption(false);
                    // The code style comes from SmsVerifyType: 1 uses RandomString, 2 uses
                    // RandomNumberStr, and any other value uses RandomNumber. Example: type 0 with
                    // SmsVerifyLength 0 falls back to RandomNumber(6).
                    if (esSysSetting.SmsVerifyType == 1)
                    {
                        verCode = Pubfunc.RandomString(esSysSetting.SmsVerifyLength);
                    }
                    else if (esSysSetting.SmsVerifyType == 2)
                    {
                        verCode = Pubfunc.RandomNumberStr(esSysSetting.SmsVerifyLength);
                    }
                    else
                    {
                        if (esSysSetting.SmsVerifyLength > 0)
                        {
                            verCode = Pubfunc.RandomNumber(esSysSetting.SmsVerifyLength);
                        }
                        else
                        {
                            verCode = Pubfunc.RandomNumber(6);
                        }
                    }
                    // Now holds the database's own system date-time expression, not a value
                    // computed in .NET.
                    string Now = this.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime);
                    this.MainTable.ClearValues();
                    this.MainTable.SetFldValue("UserLogin", userLogin);
                    this.MainTable.SetFldValue("SmsVCode", verCode);
                    // Stored as plain text, so the database evaluates it. With validPeriod 5 the
                    // value becomes DATEADD(MINUTE, 5, <Now expression>), which is the moment
                    // VerifyCode treats as the expiry.
                    this.MainTable.SetFldValue("SmsVCodeTime"
                                                , "DATEADD(MINUTE, " + validPeriod + ", " + Now + ")"
                                                , 0, false, null, Enum_FldValueState.plainText
                                                );

                    // Field values are staged before the transaction starts, so only the update
                    // itself runs inside it.
                    this.BeginTrans(ref trans);
                    // The row is located by UserLogin, and only SmsVCode and SmsVCodeTime are
                    // written.
                    if (!this.MainTable.Update2DB(-1, "UserLogin", "SmsVCode,SmsVCodeTime"))
                    {
                        this.SetErr(this.MainTable.ErrInfo);
                        return false;
                    }
                    if (!this.CommitTrans(ref trans))
                    {
                        return false;
                    }

                    ESGlobalSafeRepo globalSafeR = new ESGlobalSafeRepo();
                    // The user is read again after commit; its LinkId decides whether the login
                    // rule is read from ESSystem or from the default connection.
                    ESUser resetUser = this.GetOne(userLogin, CESEnum_KeyName.esByNo, null, false, false, false, false, "");
                    appDb = resetUser.LinkId;
                    if (resetUser.LinkId > 0)
                    {
                        globalSafeR.Connect(this.m_oConnState, "ESSystem", "");
                    }
                    else
                    {
                        globalSafeR.Connect(this.m_oConnState, "", "");
                    }
                    CESType_LoginRule loginRule = globalSafeR.GetLoginRule();
                    // sendSMS is written only on this success path, so on any false return it
                    // keeps the caller's value.
                    sendSMS = loginRule.ResetPwdBySMS;
                    return true;
                }
            }
            finally
            {
                // EndTrans gets the trans flag on every exit, including the early returns after
                // BeginTrans and any exception, before the database is switched back.
                this.EndTrans(trans);
                if (appDb > 0)
                {
                    this.Connect(this.st, curDb, "");
                }
            }
        }

        /// <summary>
        /// Reports only whether the login rules allow password reset by SMS. It returns false for
        /// an unknown login. After a switch to ESSystem the repository is reconnected to the
        /// caller's database.
        /// </summary>
        public bool GetResetPwdBySMS(string userLogin)
        {
            ESUser user = this.GetOne(userLogin, CESEnum_KeyName.esByNo, null, false, false, false, false, "UserId,UserPwd,UserName,LinkId");

            if (user == null)
            {
                return false;
            }
            int appDb = user.LinkId;
            string curDb = this.st.db;
            if (user.LinkId > 0)
            {
                this.Connect(this.st, "ESSystem", "");
            }
            ESGlobalSafeRepo globalSafeR = new ESGlobalSafeRepo();
            // appDb mirrors LinkId, so linked users get their login rule from ESSystem and all
            // others from the default connection.
            if (appDb > 0)
            {
                globalSafeR.Connect(this.m_oConnState, "ESSystem", "");
            }
            else
            {
                globalSafeR.Connect(this.m_oConnState, "", "");
            } 
            CESType_LoginRule loginRule = globalSafeR.GetLoginRule();
            // The switch back happens after GetLoginRule has run; the returned value is read
            // afterwards from the rule object.
            if (appDb > 0)
            {
                this.Connect(this.st, curDb, "");
            }
            return loginRule.ResetPwdBySMS;
        }

        /// <summary>
        /// Builds a verification SMS from the template and queues it for the given phone. Failures
        /// are not returned: an empty message text raises through ThrowError, and a failed push
        /// only records an error with SetErr.
        /// </summary>
        public void SendVerCode(string userName, int userId, string mobilePhone, string verCode, int validPeriod)
        {
            CESType_SmSend send = new CESType_SmSend();
            ESSmsQ q = new ESSmsQ();
            // newState, with db set to ESSystem, is used for the SMS queue, the system settings
            // and the SMS template repository alike.
            CESTypeConnState newState = this.m_oConnState;
            newState.db = "ESSystem";
            q.Connect(newState, "", "");
            ESSysSettingRepo esSysR = new ESSysSettingRepo();
            esSysR.Connect(newState, "", "");
            cESSysSetting esSys = esSysR.GetOption(false);
            string loginTitle = esSys.LoginTitle;

            ESSmsSettingRepo smssetR = new ESSmsSettingRepo();
            smssetR.Connect(newState, "", "");
            // MakeSmsTxt gets template 0, the login title or a localized default when LoginTitle
            // is empty, the code, validPeriod and the app name from the login info.
            string msg = smssetR.MakeSmsTxt(0
                , loginTitle == "" ? em.gby("R21216", "") : loginTitle
                , verCode, validPeriod, newState.loginInfo.appName);
            // An empty message means the template could not be built, so the template repository's
            // error is thrown instead of an empty SMS being queued.
            if (string.IsNullOrEmpty(msg))
            {
                this.ThrowError(smssetR.ErrInfo);
            }

            // The queued item carries the app id, priority 6, the verify type and the wait state,
            // with CreTime stamped from the local clock.
            send.AppId = this.m_oConnState.loginInfo.appId;
            send.MobilePhone = mobilePhone;
            send.Pri = 6;
            send.UserId = userId;
            send.SmText = msg;
            send.SmType = CESEnum_SmType.smVerify;
            send.State = CESEnum_SmState.smwait;
            send.UserName = userName;
            send.CreTime = DateTime.Now;
            if (!q.Push(send))
            {
                this.SetErr(q.ErrInfo);
            }
        }

        /// <summary>
        /// Checks a code against the one stored by SetVerCode. It returns true only when a row
        /// matches both login and code and its SmsVCodeTime is later than now. errorInfo is set
        /// only for a wrong or expired code.
        /// </summary>
        public bool VerifyCode(string userLogin, string verCode , ref CESEnum_LoginErrResult errorInfo)
        {
            string curDb = this.st.db;
            int appBd = 0;
            try
            {
                ESUser user = this.GetOne(userLogin, CESEnum_KeyName.esByNo, null, false, false, false, false, "UserId,UserPwd,UserName,LinkId");
                if (user == null)
                {
                    return false;
                }
                else
                {
                    appBd = user.LinkId;
                    if (user.LinkId > 0)
                    {
                        this.Connect(this.st, "ESSystem", "");
                    }

                    this.MainTable.ClearFilter();
                    this.MainTable.SetFilter("UserLogin", userLogin, "=");
                    // Both filters together mean a wrong code and a wrong login look alike: either
                    // gives zero rows.
                    this.MainTable.SetFilter("SmsVCode", verCode, "=");
                    if (!this.MainTable.GetOne("SmsVCodeTime", false))
                    {
                        this.SetErr(this.MainTable.ErrInfo);
                        return false;
                    }
                    else
                    {
                        if (this.MainTable.RecordNum > 0)
                        {
                            // CompareTo greater than zero means the stored time is later than
                            // DateTime.Now. Example: stored 10:05 and now 10:03 returns true; now
                            // 10:06 goes to the expired branch.
                            if (Convert.ToDateTime(MainTable.GetFldText("SmsVCodeTime", 0)).CompareTo(DateTime.Now) > 0)
                            {
                                return true;
                            }
                            else
                            {
                                // Expiry is reported separately from a wrong code so the caller
                                // can tell the two apart through errorInfo.
                                errorInfo = CESEnum_LoginErrResult.kloginVerCodeExpireTime;
                                this.SetErr((int)EnumSentenceCode2.ESS_VerCodeExpire, new string[0]);
                                return false;
                            }
                        }
                        else
                        {
                            // Zero matching rows means no stored code equals verCode for this
                            // login.
                            errorInfo = CESEnum_LoginErrResult.kloginVerCodeErr;
                            this.SetErr((int)EnumSentenceCode.GC_VerCodeErrMsg, new string[0]);
                            return false;
                        }
                    }
                }
            }
            finally
            {
                if (appBd > 0)
                {
                    this.Connect(this.st, curDb, "");
                }
            }
        }

        /// <summary>
        /// Marks the user as fingerprint-gathered and saves the main and additional templates in
        /// ES_UserOption. Both updates, plus a log entry, run in one transaction; any failure or
        /// exception returns false with an error set.
        /// </summary>
        public bool SetFpTmp(int userId,string userName, string mainFp, string addFp)
        {
            this.ClearValues();
            bool trans = false;
            try
            {
                this.MainTable.SetFldValue("UserId", userId);
                this.MainTable.SetFldValue("FpGathered", 1);
                BOTable optionTbl = this.SubTable("ES_UserOption");
                optionTbl.ClearValues();
                optionTbl.SetFldValue("UserId", userId);
                optionTbl.SetFldValue("FpTemplate1", mainFp);
                optionTbl.SetFldValue("FpTemplate2", addFp);

                // Both tables are fully staged before the transaction begins.
                this.BeginTrans(ref trans);

                // Only FpGathered is written on the main row and only the two template columns on
                // the option row.
                if (!this.MainTable.Update2DB(-1, "", "FpGathered"))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
                if (!optionTbl.Update2DB(-1, "", "FpTemplate1,FpTemplate2"))
                {
                    this.SetErr(optionTbl.ErrInfo);
                    return false;
                }
                // The log entry is written before commit, inside the same transaction as the two
                // updates.
                this.LogAction((int)EnumSentenceCode.GC_UpdateUserSFPTempSucc,
                    this.GetErrMsg((int)EnumSentenceCode.GC_UpdateUseSFPTempInfo, new string[] { userName }),
                    CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "");

                return this.CommitTrans(ref trans);
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a custom error and a false return; finally still
                // hands the transaction flag to EndTrans.
                this.SetErr("Error in User.SetFpTmp: " +
                    ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }
        }

        /// <summary>
        /// Runs the database function fCheckRoles with deptId and roleNames as bound parameters and
        /// returns its first column. It returns "" when the query yields no row.
        /// </summary>
        public string getRoleDeptScope(int deptId, string roleNames)
        {
            string strSql = @"select dbo.fCheckRoles(?, ?) as roleNames";

            ObraVan.cESParams parms = new cESParams();
            DBHelper.SetCol(ref parms, "deptId", deptId, ESDataTypes.ESInt);
            DBHelper.SetCol(ref parms, "roleNames", roleNames, ESDataTypes.ESVarChar);
            using (IESRecordset ret = this.m_oDba.ExecQuery(strSql, parms))
            {
                string roleDeptNames = "";
                if (!ret.eof)
                {
                    roleDeptNames = ret.get_fieldsText(0);
                }
                return roleDeptNames;
            }
        }

        /// <summary>
        /// Decides whether the user must change the password and writes the answer into mustChg. It
        /// returns false, leaving mustChg unchanged, when the user is not found or the view query
        /// fails.
        /// </summary>
        public bool CheckMustChgPwd(int userId, ref bool mustChg)
        {
            ESUser user = this.GetOne(userId);
            if (user == null)
            {
                return false;
            }

            if (user.LinkId > 0)//在业务应用中
            {
                // For a user with a positive LinkId, a row comes back when the user's UType is 0
                // or 2 and either first-login change is required and LstLoginTime is null, or a
                // password rule is set (PwdMinLen above 0 or PwdCharset other than '000') and
                // UserPwd is null. The rules are read from ES_GlobalSafe in ESSYSTEM.
                using (IESRecordset ret = this.m_oDba.ExecQuery("select u.UserId,UserLogin,LstLoginTime,ChgPwdAtFstLogin from ES_User u, ESSYSTEM..ES_GlobalSafe s" +
                    " where ((s.ChgPwdAtFstLogin=1 and u.LstLoginTime is null) or ((s.PwdMinLen>0 or s.PwdCharset!='000') and u.UserPwd is null))" +
                                                                " and (u.UType=0 or u.UType=2) and userid=" + userId))
                {
                    // Any returned row sets mustChg to true; an empty result sets it to false.
                    mustChg = !ret.eof;
                }
            }
            else
            {
                // Other users are checked through the ES_v_UserMustChgPwd view instead, where any
                // matching row means a change is required.
                BOTable v_UserMustChgPwd = this.SubTable("ES_v_UserMustChgPwd");
                v_UserMustChgPwd.SetFilter("UserId", userId);
                if (!v_UserMustChgPwd.GetOne(""))
                {
                    this.SetErr(v_UserMustChgPwd.ErrInfo);
                    return false;
                }
                mustChg = v_UserMustChgPwd.RecordNum > 0;
            }
            return true;
        }

        /// <summary>
        /// Stamps LstLoginTime for the user in its own transaction and returns the commit result,
        /// or false with the table error when the update fails.
        /// </summary>
        public bool SetLoginTime(int userId)
        {
            bool trans = false;
            try
            {
                this.ClearValues();
                this.MainTable.SetFldValue("UserId", userId);
                // The value is the database system date-time expression passed as plain text, so
                // the database's clock supplies the time.
                this.MainTable.SetFldValue("LstLoginTime", this.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), 0, false, null, Enum_FldValueState.plainText);
                this.BeginTrans(ref trans);
                if (!this.MainTable.Update2DB(-1, "", "LstLoginTime"))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }

                return this.CommitTrans(ref trans);
            }
            finally
            {
                this.EndTrans(trans);
            }
        }

        /// <summary>
        /// Writes the user's hidden banner list as ES_UserBanner rows, one per id in the comma
        /// list. Example: "3,7" stages row 0 as (userId, 3) and row 1 as (userId, 7).
        /// </summary>
        public bool SetHiddenBanners(int userId, string bannerIds)
        {
            try
            {
                this.ClearValues();
                this.MainTable.SetFldValue("UserId", userId);
                // For an empty string no rows are staged, but UpdateSubTable is still called for
                // ES_UserBanner.
                if (bannerIds != "")
                {
                    string[] bannerIdArr = bannerIds.Split(',');
                    BOTable userBannerTbl = this.SubTable("ES_UserBanner");
                    for (int i = 0; i < bannerIdArr.Length; i++)
                    {
                        userBannerTbl.SetFldValue("UserId", userId, i);
                        // int.Parse throws on an item that is not an integer, such as the empty
                        // item in "3,,7"; the catch turns that into a false return.
                        userBannerTbl.SetFldValue("BannerId", int.Parse(bannerIdArr[i]), i);
                    }
                }

                return this.UpdateSubTable("ES_UserBanner", true);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in User.SetHiddenBanners: " +
                    ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Reads the user's ES_UserBanner rows back into a comma list. A user with no rows gets ""
        /// and true.
        /// </summary>
        public bool GetHiddenBanners(int userId, ref string bannerIds)
        {
            try
            {
                bannerIds = "";
                BOTable userBannerTbl = this.SubTable("ES_UserBanner");
                userBannerTbl.ClearFilter();
                userBannerTbl.SetFilter("UserId", userId);
                if (!userBannerTbl.GetList(false, ""))
                {
                    this.SetErr(userBannerTbl.ErrInfo);
                    return false;
                }
                if (userBannerTbl.RecordNum == 0)
                {
                    return true;
                }
                string ret =  "";
                // Each id is prefixed with a comma and the first character is then dropped.
                // Example: rows 3 and 7 build ",3,7", which becomes "3,7".
                for (int i = 0; i < userBannerTbl.RecordNum; i++)
                {
                    ret += "," + userBannerTbl.GetFldText("BannerId", i);
                }
                bannerIds = ret.Substring(1);
                return true;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in User.GetHiddenBanners: " +
                    ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        //是否显示该用户下级目录中的文件，1 显示，0 不显示
        public bool SetOptionShowSubDirFile(int userId, bool selected)
        {
            bool trans = false;
            try
            {

                BOTable _userOptionTbl = this.SubTable("ES_UserOption");
                _userOptionTbl.ClearValues();
                _userOptionTbl.SetFldValue("UserId", userId);
                // The flag is stored as 1 or 0 in ES_UserOption.ShowSubDirFile.
                _userOptionTbl.SetFldValue("ShowSubDirFile", selected ? 1 : 0);
                this.BeginTrans(ref trans);

                _userOptionTbl.Update2DB(-1, "", "ShowSubDirFile");

                // The return value comes from CommitTrans; exceptions give false with a custom
                // error, and finally hands the flag to EndTrans.
                return this.CommitTrans(ref trans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in User.SetOptionShowSubDirFile: " +
                    ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(trans);
            }

        }

        /// <summary>
        /// 获取人员列表
        /// </summary>
        /// <param name="roleName">角色名（支持逗号分隔的多个角色名）</param>
        /// <param name="roleId">角色Id</param>
        /// <param name="uType">账号类型,-1代表不限定</param>
        /// <param name="deptIds">部门Id，为""代表不限制部门</param>
        /// <param name="withSubDept">是否包含子部门</param>
        /// <param name="inUserIds">人员Ids，为""代表不限制人员</param>
        /// <param name="validOnly">只返回有效的账户</param>
        /// <param name="mgrId">只显示该领导下的人员，0代表人人</param>
        /// <param name="needRoleNames">是否需要roleName</param>
        public ESUsers GetList(string roleName = "", int roleId = 0, int uType = -1, string deptIds = "", bool withSubDept = false
                , string inUserIds = "", bool validOnly = false, int mgrId = 0, bool withPwd = false, bool needRoleNames = true)
        {
            ESUsers users = new ESUsers();
            // Values and filters left by earlier calls are cleared, so only the arguments of this
            // call restrict the list.
            this.ClearValuesAndFilter();

            if (uType >= 0)
            {
                this.MainTable.SetFilter("UType", uType);
            }
            if (validOnly)
            {
                // validOnly keeps AccState below 2 and drops the WxUser login.
                this.MainTable.SetFilter("AccState", 2, "<");
                this.MainTable.SetFilter("UserLogin", "WxUser", "<>");
            }

            if (inUserIds != "")
            {
                string[] arrS = inUserIds.Split(',');
                // The first id opens an "in" filter and each later id is added to it. Example:
                // "4,9" gives UserId in 4 and 9. A non-numeric id throws from int.Parse.
                this.MainTable.SetFilter("UserId", int.Parse(arrS[0]), "in");
                for (int i = 1; i < arrS.Length; i++)
                {
                    this.MainTable.AddValue2Filter("UserId", int.Parse(arrS[i]));
                }
            }
            if (deptIds != "")
            {
                string[] arrs = deptIds.Split(',');
                if (withSubDept)
                {
                    // With sub-departments, each id is matched against Path as a like pattern of
                    // the form ".id."; without them, DeptId must be in the list.
                    this.MainTable.SetFilter("Path", @"." + arrs[0] + @".", "like");
                    for (int i = 1; i < arrs.Length; i++)
                    {
                        this.MainTable.AddValue2Filter("Path", @"." + arrs[i] + @".");
                    }
                }
                else
                {
                    this.MainTable.SetFilter("DeptId", int.Parse(arrs[0]), "in");
                    for (int i = 1; i < arrs.Length; i++)
                    {
                        this.MainTable.AddValue2Filter("DeptId", int.Parse(arrs[i]));
                    }
                }
            }

            // Role and manager filters live on the ES_v_UserRole and ES_v_UserMgr sub tables, not
            // on MainTable.
            bool needSubTable = roleName != "" || roleId != 0 ;
            if (needSubTable)
            {
                BOTable subTable = this.SubTable("ES_v_UserRole");
                if (roleName != "")
                {
                    subTable.SetFilter("RoleName", roleName);
                }
                if (roleId != 0)
                {
                    subTable.SetFilter("RoleId", roleId);
                }
            }
            if (mgrId != 0)
            {
                BOTable subTable = this.SubTable("ES_v_UserMgr");
                subTable.SetFilter("MgrId", mgrId);
            }

            // RoleNames and the Domain, LDAP and password columns are added only when
            // needRoleNames, the uType or withPwd ask for them.
            string selFlds = @"UserId,UserLogin,UserName,DeptNo,DeptId,DeptName,DeptFullName,BuiltIn,AccState,Path,OrdNum,Email";
            if (needRoleNames)
            {
                selFlds += @",RoleNames";
            }
            selFlds += @",MobilePhone,WxUserId,DingUserId";
            if (uType == (int)CESEnum_UserType.utAD)
            {
                selFlds += @",Domain";
            }
            if (uType == (int)CESEnum_UserType.utLdap)
            {
                selFlds += @",LdDn,MobilePhone";
            }
            if (withPwd)
            {
                selFlds += @",UserPwd,PwdType,P2";
            }
            selFlds += @",DispName,FirstName,LastName";
            selFlds += ",SynLogin";
            selFlds += ",LinkId";
            selFlds += ",IpList,ExitOnNewLogin,PwdNoChange,NoAgent,SmsVerify";
            string orderBy = "OrdNum,UserId";
            // The first argument is true only when neither the role view nor the manager view
            // received a filter. A failed query returns null rather than an empty collection.
            if (!this.GetList(!needSubTable && mgrId==0, false, orderBy, true, selFlds))
            {
                return null;
            }
            fillUsers(ref users);

            return users;
        }
        /// <summary>
        /// Loads every MainTable row without any filter. Users are keyed by lower-cased login, so
        /// logins differing only in case share one key.
        /// </summary>
        public ESUsers GetAll()
        {
            ESUsers users = new ESUsers();
            this.ClearValuesAndFilter();

            if (!MainTable.GetList(false))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                ESUser user = GetESUser(i, false, false, false, false);
                users.Add(user.Login.ToLower(), user, user.Id);
            }

            return users;
        }

        /// <summary>
        /// 获取设计器人员
        /// </summary>
        /// <param name="myUserId">人员id，若为0则采用最大范围的方式查询，否则还需根据权限规则查询</param>
        public ESUsers GetAllDesigner(int myUserId, int myDeptId, int myOrgId)
        {
            // Returns the users allowed as designers according to the ACL rule. The result can
            // combine built-in admins and designers, merged by user name.
            ESUsers users = new ESUsers();
            string ssSelFlds = @"UserId,UserLogin,UserName,DeptId,DeptNo,DeptName,DeptFullName,BuiltIn,Path";

            this.ClearValuesAndFilter();
            BOTable v_UserSysRole = this.SubTable("ES_v_UserSysRole");

            ESGlobalSafeRepo globalSafeR = new ESGlobalSafeRepo();
            // myUserId 0 reads the ACL rule from the default connection; otherwise the current
            // user's LinkId chooses between ESSystem and the default.
            if (myUserId == 0)//如果是最大范围方式
            {
                globalSafeR.Connect(this.m_oConnState, "", "");
            }
            else
            {
                ESUser curUser = this.GetOne(myUserId);
                if (curUser.LinkId > 0)
                {
                    globalSafeR.Connect(this.m_oConnState, "ESSystem", "");
                }
                else
                {
                    globalSafeR.Connect(this.m_oConnState, "", "");
                }
            }
            
            CESType_AclRule aclRule = globalSafeR.GetAclRule();

            // DgnScope 1 returns only users with IsAdmin = 1 and skips the designer query
            // entirely.
            if (aclRule.DgnScope == 1)//组织结构中的内置管理员角色
            {
                this.ClearValuesAndFilter();
                v_UserSysRole.SetFilter("IsAdmin", 1);
                if (!this.GetList(false, false, "", true, ssSelFlds))
                {
                    return null;
                }
                fillUsers(ref users);

                return users;
            }
            else
            {
                // When ExcludeAdmin is set, users with IsAdmin = 1 are loaded into the collection
                // first, and the designer query below adds to it.
                if (aclRule.ExcludeAdmin)//不包含内置管理员角色
                {
                    this.ClearValuesAndFilter();
                    v_UserSysRole.SetFilter("IsAdmin", 1);
                    if (!this.GetList(false, false, "", true, ssSelFlds))
                    {
                        return null;
                    }
                    fillUsers(ref users);
                }
            }
            // Filters are cleared again before the designer query so the IsAdmin filter from the
            // earlier pass does not carry over.
            this.ClearValuesAndFilter();
            v_UserSysRole.SetFilter("IsDesigner", 1);
            // Only DgnScope 2 narrows designers further: DgnDeptSet 1 matches Path against
            // ".myDeptId.", 2 filters ES_v_DeptOrg by myOrgId, and other values add no
            // restriction.
            if (aclRule.DgnScope == 2)//文档管理员角色的人员
            {
                switch (aclRule.DgnDeptSet)
                {
                    case 0:
                        //不设置范围
                        break;
                    case 1:
                        this.MainTable.SetFilter("Path", @"." + myDeptId.ToString() + @".", "like");
                        break;
                    case 2:
                        BOTable v_DeptOrg = this.SubTable("ES_v_DeptOrg");
                        v_DeptOrg.SetFilter("orgId", myOrgId);
                        break;
                    default:
                        break;
                }
            }
            if (!this.GetList(false, false, "", true, ssSelFlds))
            {
                return null;
            }
            fillUsers(ref users);
            return users;
        }

        /// <summary>
        /// Turns every current MainTable row into an ESUser and adds it keyed by UserName. A name
        /// that is already present is skipped, so the first row with a given name wins; this is
        /// also how GetAllDesigner merges its two passes.
        /// </summary>
        private void fillUsers(ref ESUsers users)
        {
            string userName = "";
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                userName = this.MainTable.GetFldText("UserName", i);
                if (!users.ContainsKey(userName))
                {
                    ESUser user = GetESUser(i, false, false, false, false);
                    users.Add(userName, user, user.Id);
                }
            }
        }

        /// <param name="deptIds">部门Id，有多个则以逗号分隔</param>
        public ESUsers GetAllInDepts(string deptIds, bool withSubDept = false)
        {
            // Delegates to GetList with only the department filters, so validOnly stays false and
            // RoleNames is included.
            return this.GetList("", 0, -1, deptIds, withSubDept);
        }

        /// <summary>
        /// Returns a recordset of users from the ES_v_UserRs view whose Path matches the ".deptId."
        /// pattern, ordered by OrdNum and then UserId. It returns null with the table error set on
        /// failure.
        /// </summary>
        public IESRecordset GetRs(int deptId)
        {
            BOTable tmpT = this.SubTable("ES_v_UserRs");
            tmpT.ClearFilter();
            tmpT.SetFilter("Path", @"." + deptId.ToString() + @".", "like");

            IESRecordset rs = tmpT.GetRs(false, "UserId,UserName,UserLogin,DeptName,RoleNames,BuiltInDesc,AccStateDesc,MobilePhone,Email,WxAccount,FpEnabledDesc,FpGatheredDesc"
                                                                   + ",FpEnabled,FpGathered,UTypeDesc,LinkIdDesc"//LinkIdDesc显示业务系统Id
                                             , "OrdNum,UserId", 0, true, false, false);
            if (rs == null) this.SetErr(tmpT.ErrInfo);
            return rs;
        }

        /// <summary>
        /// 按多个部门获取 rs
        /// </summary>
        /// <param name="deptIds">多个部门id之间逗号分隔</param>
        public IESRecordset GetRsInDepts(string deptIds, ref string addpropCols)
        {
            // A null or empty department list is rejected up front, because it would leave the
            // where clause empty.
            if (string.IsNullOrEmpty(deptIds))
            {
                this.SetErr((int)EnumSentenceCode.GC_ParamEmpty, new string[0]);
                return null;
            }
            string strSql, strPart2;

            BOTable tmpT = this.SubTable("ES_v_UserRs");
            // The column list comes from the view's field definitions for the named fields; any
            // additional property columns are appended after it.
            string csCols = tmpT.FldNames(EnumFldPrefix.noPrefix,
                        true
                        , false
                        , false
                        , false
                        , "UserId,UserName,UserLogin,DispName,DeptName,RoleNames,BuiltInDesc,AccStateDesc,MobilePhone,Email,WxAccount,FpEnabledDesc,FpGatheredDesc"
                                                                   + ",FpEnabled,FpGathered,UTypeDesc,LinkIdDesc,LinkId"
                        , true, false, false, true, false, true);

            string addFldColsTemp1, addFldColsTemp2;
            addFldColsTemp1 = "";
            addFldColsTemp2 = "";
            // This fills the extra select columns and the join, and writes the extra property
            // names into addpropCols for the caller.
            this.GetAddFldTables(ref addFldColsTemp1, ref addFldColsTemp2, ref addpropCols);
            if (!string.IsNullOrEmpty(addFldColsTemp1))
            {
                csCols += "," + addFldColsTemp1;
            }

            strSql = "select " + csCols;
            strSql += " from ES_v_UserRs";
            if (!string.IsNullOrEmpty(addFldColsTemp2))
            {
                strSql = strSql + " " + addFldColsTemp2;
            }
            strPart2 = "";
            string[] deptAryPart2 = deptIds.Split(',');
            for (int i = 0; i < deptAryPart2.Length; i++)
            {
                // Each id becomes a Path like '%.id.%' item added to strPart2 with the " or "
                // separator, with quotes doubled. Example: "3,8" matches users under department 3
                // or department 8.
                Pubfunc.f_appItemToList("Path like '%." + deptAryPart2[i].Replace("'", "''") + ".%'", ref strPart2, " or ", true);
            }

            strSql = strSql + " where " + strPart2;
            strSql += " order by OrdNum,UserId";
            // The recordset is returned as is, without an error being set when the query fails.
            IESRecordset rs = this.m_oDba.ExecQuery(strSql);
            return rs;
        }

        /// <summary>
        /// 按多个部门获取 rs
        /// </summary>
        /// <param name="deptIds">多个部门id之间逗号分隔</param>
        /// <param name="filter">附加过滤条件</param>
        /// <param name="rowCount">过滤条件满足的总行数</param>
        /// <param name="addpropCols">附加属性列名</param>
        /// <param name="pageSize">每页记录数，送0代表全部</param>
        /// <param name="pageNo">当前页号，从0开始，如果传送的页号大于最大页号，则返回最大页号</param>
        /// <param name="sortName">排序列名，为空代表按照OrdNum,UserId</param>
        /// <param name="sortType">第一关键字的排序，0代表没有关键字，1代表asc，2代表desc</param>
        public IESRecordset GetRs(string deptIds, string filter, ref int rowCount, ref string addpropCols, int pageSize = 0, int pageNo = 0, string sortName = "", int sortType = 0, bool dispNameAsAlias=true)
        {
            if (string.IsNullOrEmpty(deptIds))
            {
                this.SetErr((int)EnumSentenceCode.GC_ParamEmpty, new string[0]);
                return null;
            }

            // Builds a possibly paged user recordset from ES_v_UserRs. Department and text
            // conditions go into sqlWhere, and any additional property join extends sqlTable.
            BOTable tmpT = this.SubTable("ES_v_UserRs");
            string csCols = tmpT.FldNames(EnumFldPrefix.noPrefix,
                                true
                                , false
                                , false
                                , false
                                , "UserId,UserName,UserLogin,DispName,DeptName,RoleNames,BuiltInDesc,AccStateDesc,MobilePhone,Email,WxAccount,FpEnabledDesc,FpGatheredDesc"
                                                                           + ",FpEnabled,FpGathered,OrdNum,UTypeDesc,DeptId,LinkIdDesc,LinkId"
                                                , dispNameAsAlias, false, false, true, false, true);

            string sqlTable = "ES_v_UserRs";

            string sqlWhere = "";
            string[] deptAry = deptIds.Split(',');
            for (int i = 0; i < deptAry.Length; i++)
            {
                // The department conditions are the same Path like '%.id.%' items joined with or,
                // as in GetRsInDepts.
                Pubfunc.f_appItemToList("Path like '%." + deptAry[i].Replace("'", "''") + ".%'", ref sqlWhere, " or ", true);
            }
            if (!string.IsNullOrEmpty(filter))
            {
                // The filter is placed inside like '...' unchanged apart from doubled quotes, so
                // the caller supplies any wildcards. Example: "%li%" matches any of the eight
                // columns containing "li".
                filter = filter.Replace("'", "''");
                string filter2 = "";
                Pubfunc.f_appItemToList("UserName like '" + filter + "'", ref filter2, " or ", true);
                Pubfunc.f_appItemToList("UserLogin like '" + filter + "'", ref filter2, " or ", true);
                Pubfunc.f_appItemToList("DeptName like '" + filter + "'", ref filter2, " or ", true);
                Pubfunc.f_appItemToList("RoleNames like '" + filter + "'", ref filter2, " or ", true);
                Pubfunc.f_appItemToList("MobilePhone like '" + filter + "'", ref filter2, " or ", true);
                Pubfunc.f_appItemToList("Email like '" + filter + "'", ref filter2, " or ", true);
                Pubfunc.f_appItemToList("WxAccount like '" + filter + "'", ref filter2, " or ", true);
                Pubfunc.f_appItemToList("DispName like '" + filter + "'", ref filter2, " or ", true);

                // The department conditions are put in parentheses before the text conditions are
                // ANDed on, so the or chains of each part stay apart.
                sqlWhere = "(" + sqlWhere + ")";
                sqlWhere = sqlWhere + " and (" + filter2 + ")";
            }

            // With no sort name and no sort type, the order defaults to OrdNum,UserId ascending; a
            // given sort name is bracket-quoted first.
            if (string.IsNullOrEmpty(sortName) && sortType == 0)
            {
                sortName = "OrdNum,UserId";
                sortType = 1;
            }
            else if (!string.IsNullOrEmpty(sortName))
            {
                sortName = QuoteSortColumns(sortName);
            }
            string orderBy = sortName;
            // Only sortType 2 appends " desc". Example: sortName "UserName" with sortType 2 gives
            // "[UserName] desc".
            if (sortType == 2)
            {
                orderBy = orderBy + " desc";
            }
            int _pageIndex = 0;//PageIndex 返回的页索取标 索引0 为第一页
            //取出附加属性
            string addFldColsTemp1, addFldColsTemp2;
            addFldColsTemp1 = "";
            addFldColsTemp2 = "";
            // Additional property columns and the matching join are added only when at least one
            // property is set to show in the list.
            this.GetAddFldTables(ref addFldColsTemp1, ref addFldColsTemp2, ref addpropCols);
            if (!string.IsNullOrEmpty(addFldColsTemp1))
            {
                csCols = csCols + "," + addFldColsTemp1;
                sqlTable = sqlTable + " " + addFldColsTemp2;
            } 

            // GetOnePage receives the column list, table, where and order, and writes the total
            // row count into rowCount; pageNo is passed by reference.
            IESRecordset rs = SqlHelper.GetOnePage(this.m_oDba, pageSize, ref pageNo //接受页索引  一般0是第一页
                                   , ref _pageIndex //返回的页索取标
                                   , ref rowCount //总记录数
                                   , csCols,sqlTable
                                   , sqlWhere, orderBy
                                   , null, st.dbMajorVersion, false,false
                                   );
            // On a null result the error is taken from the view table's ErrInfo.
            if (rs == null) this.SetErr(tmpT.ErrInfo);
            return rs;

        }

        /// <summary>
        /// Wraps each comma-separated sort column in square brackets after trimming, and doubles
        /// any "]" inside. Example: "UserName, a]b" becomes "[UserName],[a]]b]".
        /// </summary>
        private static string QuoteSortColumns(string sortName)
        {
            string[] parts = sortName.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = "[" + parts[i].Trim().Replace("]", "]]") + "]";
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// Builds the select columns, the join and the name list for user properties marked
        /// ShowInList = 1. All three outputs are reset first, and they stay empty when the current
        /// database is ESSystem or no property is set.
        /// </summary>
        private void GetAddFldTables(ref string addFldCol, ref string addFldTables, ref string addFldNames)
        {
            addFldCol = "";
            addFldTables = "";
            addFldNames = "";
            // The comparison ignores case, so "ESSystem" and "essystem" both skip the lookup.
            if (this.st.db.ToLower() == "essystem")
            {
                return;
            }
            string strSql = "select FldName,RealName from ES_DataField where FldId in (select FldId from ES_UserAddPropSetting where ShowInList = 1) ";
            IESRecordset rs = m_oDba.ExecQuery(strSql);
            using (rs)
            {
                if (rs.eof)
                {
                    return;
                }

                string addFldColTemp = "";//附加字段映射的真实字段集合 多个用逗号分隔
                string addFldName;//某个附加字段的名称
                string addFldRealName;//某个附加字段映射的真实表的字段
                while (!rs.eof)
                {
                    addFldName = rs.get_fieldsText("FldName");
                    addFldRealName = rs.get_fieldsText("RealName");

                    // Each property adds "p.RealName as FldName" to the select list, its real
                    // column to the subquery list, and its name to addFldNames.
                    Pubfunc.f_appItemToList(string.Format("p.{0} as {1}", addFldRealName, addFldName), ref addFldCol, ",", false);
                    Pubfunc.f_appItemToList(addFldRealName, ref addFldColTemp, ",", false);
                    Pubfunc.f_appItemToList(addFldName, ref addFldNames, ",", false);

                    rs.MoveNext();
                }
                // Example: one property with FldName Title and RealName F1 gives the column "p.F1
                // as Title" and the join "left join (select userId as uId,F1 from ES_UserAddProp)
                // p on ES_v_UserRs.userId = p.uId".
                addFldTables = string.Format("left join (select userId as uId,{0} from ES_UserAddProp) p on ES_v_UserRs.userId = p.uId", addFldColTemp);
            }
        }


        /// <summary>
        /// 获取给定状态（regState）的用户记录
        /// </summary>
        public IESRecordset GetRs_reg(CESEnum_UserRegState regState, string deptIds="")
        {
            // Lists users in one registration state, with the columns that state needs, optionally
            // restricted to departments.
            BOTable tmpT = this.SubTable("ES_v_UserRs");
            string selFlds = @"UserId,UserName,UserLogin,MobilePhone,Email,DeptName,DeptId";
            // Any state other than waiting adds Approver and DealTime; waiting adds UserDesc
            // instead, and rejected also adds NoPassReason.
            if (regState != CESEnum_UserRegState.waiting)
            {
                selFlds += ",Approver,DealTime";
            }
            if (regState == CESEnum_UserRegState.waiting)
            {
                selFlds += ",UserDesc";
            }
            if (regState == CESEnum_UserRegState.rejected)
            {
                selFlds += ",NoPassReason";
            }

            string csCols = tmpT.FldNames(EnumFldPrefix.noPrefix,
                            true
                            , false
                            , false
                            , false
                            , selFlds
                            , true, false, false, true, false, true);
            string strSql = @"select " + csCols;
            strSql += @" from ES_v_UserRs";
            // The state is written into the SQL as its integer value.
            strSql += @" where RegState="+(int)regState;
            string strPart2 = "";
            // Department ids become Path like '%.id.%' items joined with or and wrapped in
            // parentheses, so the RegState condition applies to all of them.
            if (!string.IsNullOrEmpty(deptIds))
            {
                string[] deptAryPart2 = deptIds.Split(',');
                for (int i = 0; i < deptAryPart2.Length; i++)
                {
                    Pubfunc.f_appItemToList("Path like '%." + deptAryPart2[i].Replace("'", "''") + ".%'", ref strPart2, " or ", false);
                }
                strSql = strSql + @" and (" + strPart2 + ")";
            }
            strSql += @" order by OrdNum,UserId";
            IESRecordset rs = m_oDba.ExecQuery(strSql);
            if (rs == null) this.SetErr(tmpT.ErrInfo);
            return rs;
        }

        /// <summary>
        /// Deletes the ES_UserRegInfoHis rows whose UserId is in the comma-separated userIds list,
        /// inside a transaction, and returns the commit result.
        /// </summary>
        public bool DelAuditNoPass(string userIds)
        {
            bool trans = false;
            try
            {
                this.BeginTrans(ref trans);
                BOTable auditNoPassTbl = this.SubTable("ES_UserRegInfoHis");
                auditNoPassTbl.ClearValuesAndFilter();
                // userIds goes to SetFilterIn as one string; the list form is whatever that method
                // accepts.
                auditNoPassTbl.SetFilterIn("UserId", userIds);
                auditNoPassTbl.Delete();

                return this.CommitTrans(ref trans);
            }
            finally
            {
                this.EndTrans(trans);
            }
        }
    }
