/*
 * Runs the registration-approval workflow and bulk user import against this repository's main user
 * table and its subtables. A rejection copies the pending registration rows into a history table,
 * deletes the users and mails each applicant. An approval writes state, department and role rows,
 * then saves a mail account for each user in its own short transaction. A rollback rebuilds users
 * from the history rows and saves them again. An import splits users into inserts and updates and
 * saves their extra properties through a 50-column property table shaped by the property settings.
 * MainTable and the subtables are shared state, so steps reset them with ClearValues or
 * ClearValuesAndFilter before loading new rows.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using ObraVan;
using Newtonsoft.Json;


    public partial class ESUserRepo
    {
        /// <summary>
        /// 注册用户的审批 -- 拒绝
        /// </summary>
        /// <param name="userIds">注册用户id列表</param>       
        /// <param name="rejectReason">拒绝理由</param>
        /// <param name="global">是否是全局管理员审批</param>
        /// <returns>是否成功</returns>
        private bool _RegReject(string userIds, string rejectReason = "", int global = 0)
        {
            // Resets the shared table values so rows left by an earlier call don't join this
            // rejection batch.
            this.ClearValues();

            bool bTrans = false;
            // Maps each rejected login to its email. It feeds both the log text and the mails sent
            // after commit. A login appearing twice among the registration rows makes Add throw.
            Dictionary<string, string> removeAccountMap = new Dictionary<string, string>();
            try
            {
                // The history insert, the delete and the log entry all run inside this
                // transaction. EndTrans in the finally block runs on every exit, including the
                // early false returns.
                this.BeginTrans(ref bTrans);

                //删除ES_User                
                MainTable.ClearValuesAndFilter();
                // Only ids from the list whose registration is still waiting are loaded. Ids
                // already approved or rejected get no history row.
                MainTable.SetFilterIn("UserId", userIds, false, ',');
                MainTable.SetFilter("RegState", CESEnum_UserRegState.waiting, "=", null);//状态是待审批的
                if (MainTable.GetList(false, "", "", false, 0, false))
                {
                    // Maps UserId to its row index in MainTable, so each registration row can find
                    // its user's current names.
                    Dictionary<int, int> mainMap = new Dictionary<int, int>();

                    for (int j = 0; j < MainTable.RecordNum; j++)
                    {
                        mainMap.Add(MainTable.GetFldValue<int>("UserId", j, false), j);
                    }

                    // The loop below expects every loaded registration row to belong to a user
                    // loaded above. The mainMap lookup throws KeyNotFoundException for any UserId
                    // it doesn't hold.
                    this.GetSubTableByFilter("ES_UserRegInfo", false, false);

                    BOTable infoTable = SubTable("ES_UserRegInfo");
                    BOTable infoHTable = SubTable("ES_UserRegInfoHis");

                    // History row i is built from registration row i, so both tables keep the same
                    // row order.
                    for (int i = 0; i < infoTable.RecordNum; i++)
                    {
                        var mainRow = mainMap[infoTable.GetFldValue<int>("UserId", i, false)];
                        foreach (var item in infoTable.Flds.Values)
                        {
                            // Copies every field as text first. The lines below then overwrite the
                            // state, deal time, approver, reason and name fields.
                            infoHTable.SetFldValue(item.FldName, infoTable.GetFldText(item.FldName, i), i, false, null, Enum_FldValueState.normal, true, false, true);
                        }
                        //状态 已拒绝
                        infoHTable.SetFldValue("RegState", CESEnum_UserRegState.rejected, i, false, null, Enum_FldValueState.normal, true, false, true);
                        // The current time comes from the database function returned by
                        // dbFuncSpec. It is stored with the plainText state instead of normal,
                        // unlike the other fields.
                        infoHTable.SetFldValue("DealTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), i, false, null, Enum_FldValueState.plainText, true, false, true);
                        infoHTable.SetFldValue("Approver", this.st.loginInfo.userName, i, false, null, Enum_FldValueState.normal, true, false, true);
                        infoHTable.SetFldValue("NoPassReason", rejectReason, i, false, null, Enum_FldValueState.normal, true, false, true);
                        //万一有改过名字，就覆盖一下
                        infoHTable.SetFldValue("FirstName", MainTable.GetFldText("FirstName", mainRow), i, false, null, Enum_FldValueState.normal, true, false, true);
                        infoHTable.SetFldValue("LastName", MainTable.GetFldText("LastName", mainRow), i, false, null, Enum_FldValueState.normal, true, false, true);
                        infoHTable.SetFldValue("WxAccount", MainTable.GetFldText("WxAccount", mainRow), i, false, null, Enum_FldValueState.normal, true, false, true);

                        removeAccountMap.Add(infoTable.GetFldText("UserLogin", i), infoTable.GetFldText("Email", i));
                    }
                    // Inserts all history rows in one call. This is reached only when GetList
                    // above succeeded.
                    infoHTable.Add2DB(-1, "", true);
                }

                // With global == 1, each entry of the raw id list that parses as an int is deleted
                // through DeleteGlobalUser, not only the waiting users loaded above. Non-numeric
                // entries are skipped. The first failure returns false with the transaction still
                // uncommitted.
                if (global == 1)
                {
                    Int32 uid = 0;
                    foreach (string uId in userIds.Split(','))
                    {
                        if (!Int32.TryParse(uId, out uid))
                            continue;

                        if (!DeleteGlobalUser(uid))
                        {
                            return false;
                        }
                    }
                    DBHelper.LogSysAction(m_oDba, this.m_oConnState, GetErrMsg(21225), GetErrMsg(21226, this.st.loginInfo.userName, this._GetUserNames(userIds)));
                }
                else
                {
                    // The non-global path deletes through the repository's own Delete. It works on
                    // the rows loaded into MainTable above.
                    if (!this.Delete(false, true, true))
                    {
                        return false;
                    }

                    // The log detail lists the logins from removeAccountMap joined by commas, for
                    // example "alice,bob".
                    ESLogItem newLogItem = new ESLogItem(GetErrMsg(21225), GetErrMsg(21226, this.st.loginInfo.userName, String.Join(",", removeAccountMap.Keys), GetErrMsg(21230)), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                    DBHelper.LogAction(newLogItem, m_oDba, this.m_oConnState);
                }

                // Notification mails go out only after a successful commit, so a failed rejection
                // never emails anyone.
                bool success = CommitTrans(ref bTrans);

                if (success)
                {
                    //发邮件给申请人
                    try
                    {
                        ESSysSettingRepo setRepo = new ESSysSettingRepo();
                        setRepo.Connect(this.st, "", "");
                        cESSysSetting se = setRepo.GetOption();
                        // RegEmailNotify in the system settings switches every rejection mail on
                        // or off.
                        if (se.RegEmailNotify)
                        {
                            foreach (string a in removeAccountMap.Keys)
                            {
                                // Registrations with an empty email are skipped.
                                if (!String.IsNullOrEmpty(removeAccountMap[a]))
                                {
                                    string sub = GetErrMsg(21227, a);
                                    string con = GetErrMsg(21228, rejectReason);
                                    ESMailQ mail = new ESMailQ();
                                    mail.Connect(m_oConnState, "ESSystem", "");
                                    // A failed send records its error through SetErr, but the loop
                                    // continues and the method still returns the commit result.
                                    // The empty catch below also keeps any mail exception from
                                    // changing that result.
                                    if (!mail.SendOneEmail(removeAccountMap[a], sub, con))
                                    {
                                        this.SetErr(mail.ErrInfo);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return success;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 审批注册用户
        /// </summary>
        /// <param name="userIds">注册用户id列表</param>       
        /// <param name="passed">是否通过</param>
        /// <param name="deptId">分配到的部门</param>
        /// <param name="roleIds">分配到的角色id列表</param>
        /// <param name="rejectReason">拒绝理由</param>
        /// <param name="global">是否是全局管理员审批</param>
        /// <returns>是否成功</returns>
        public bool RegAudit(string userIds,
            bool passed,
            System.Int32 deptId = 0,
            string roleIds = "", string rejectReason = "", int global = 0)
        {
            // A rejection is handled entirely by _RegReject. Everything below this point handles
            // approval.
            if (!passed)
            {
                return _RegReject(userIds, rejectReason, global);
            }

            this.ClearValues();

            int userId = 0;
            // iRoleIds is the number of roles for each user. It sets the stride of the flat
            // ES_UserRole row index below.
            string[] strRoleIds = roleIds.Split(',');
            int iRoleIds = strRoleIds.Length;

            // Every entry must parse as an int. int.Parse throws FormatException on a bad id, and
            // this happens before the transaction is opened.
            string[] strIds = userIds.Split(',');

            bool bTrans = false;

            try
            {
                string roleNames = "";
                // Builds one comma-separated string from the names of the requested roles. Every
                // approved user gets that same string in RoleNames.
                if (!string.IsNullOrEmpty(roleIds))
                {
                    ESRoleRepo roleRepo = new ESRoleRepo();
                    roleRepo.Connect(this.m_oConnState, "", "");
                    ESRoles roles = roleRepo.GetList(roleIds);
                    foreach (var role in roles)
                    {
                        Pubfunc.f_appItemToList(role.Name, ref roleNames, ",", false);
                    }
                }
                //生成ES_User                
                for (int j = 0; j < strIds.Length; j++)
                {
                    // Row j of MainTable, the registration subtable and the role block all belong
                    // to the j-th id in the list.
                    userId = int.Parse(strIds[j]);
                    //主表
                    MainTable.SetFldValue("UserId", userId, userId, j, null, Enum_FldValueState.normal, true, false);
                    MainTable.SetFldValue("RegState", passed ? CESEnum_UserRegState.valid : CESEnum_UserRegState.rejected, j, false, null, Enum_FldValueState.normal, true, false, true);// 2:审核同意 3:不同意;
                    // AccState is written as 0 here. GetUserLists filters out users whose AccState
                    // is 2.
                    MainTable.SetFldValue("AccState", passed ? 0 : 2, j, false, null, Enum_FldValueState.normal, true, false, true);
                    MainTable.SetFldValue("DeptId", deptId, j, false, null, Enum_FldValueState.normal, true, false, true);
                    MainTable.SetFldValue("RoleNames", roleNames, j, false, null, Enum_FldValueState.normal, true, false, true);

                    //注册表
                    BOTable infoTable = this.SubTable("ES_UserRegInfo");
                    infoTable.SetFldValue("UserId", userId, userId, j, null, Enum_FldValueState.normal, true, false);
                    infoTable.SetFldValue("RegState", passed ? CESEnum_UserRegState.valid : CESEnum_UserRegState.rejected, j, false, null, Enum_FldValueState.normal, true, false, true);
                    infoTable.SetFldValue("DealTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), j, false, null, Enum_FldValueState.plainText, true, false, true);
                    infoTable.SetFldValue("Approver", this.st.loginInfo.userName, j, false, null, Enum_FldValueState.normal, true, false, true);
                    infoTable.SetFldValue("NoPassReason", passed ? "" : rejectReason, j, false, null, Enum_FldValueState.normal, true, false, true);

                    // Role rows are prepared for any global value other than 1. They are saved
                    // below only when global is exactly 0.
                    if (global != 1) //如果不是全局管理员审批
                    {
                        if (passed && roleIds != "")
                        {//分配角色 
                            BOTable userRoleTable = SubTable("ES_UserRole");
                            for (int i = 0; i < strRoleIds.Length; i++)
                            {

                                // The flat index is j * iRoleIds + i. For example, with two users
                                // and roles "5,7", user 0 fills rows 0 and 1 and user 1 fills rows
                                // 2 and 3.
                                userRoleTable.SetFldValue("UserId", userId, j * iRoleIds + i, false, null, Enum_FldValueState.normal, true, false, true);
                                userRoleTable.SetFldValue("RoleId", int.Parse(strRoleIds[i]), j * iRoleIds + i, false, null, Enum_FldValueState.normal, true, false, true);
                                //2:下属部门
                                userRoleTable.SetFldValue("DeptScope", 2, j * iRoleIds + i, false, null, Enum_FldValueState.normal, true, false, true);
                            }
                        }
                    }

                }

                // The transaction opens only after all rows are prepared in memory, so a parse
                // error above leaves nothing to end.
                this.BeginTrans(ref bTrans);

                // Only the four listed columns are written, so the user's other columns stay as
                // they are. On failure, MainTable's error is copied to the repository.
                if (!this.MainTable.Update2DB(-1, "", "RegState,AccState,DeptId,RoleNames"))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }

                // Only the listed columns of the registration rows are updated.
                if (!this.UpdateSubTable("ES_UserRegInfo", false, "", null, "RegState,DealTime,NoPassReason,Approver", ""))
                {
                    return false;
                }

                if (global == 0)
                {//不是全局管理
                    // Saves the role rows prepared above. If roleIds was empty, no rows were set.
                    if (!this.UpdateSubTable("ES_UserRole", false))
                    {
                        return false;
                    }
                }

                // A value of 0 logs a user operation. Any other global value is written with
                // LogSysAction.
                if (global == 0)
                {
                    ESLogItem newLogItem = new ESLogItem(GetErrMsg(21225), GetErrMsg(21226, this.st.loginInfo.userName, this._GetUserNames(userIds), GetErrMsg(21229)), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                    DBHelper.LogAction(newLogItem, m_oDba, this.m_oConnState);
                }
                else
                {
                    DBHelper.LogSysAction(m_oDba, this.m_oConnState, GetErrMsg(21225), GetErrMsg(21226, this.st.loginInfo.userName, this._GetUserNames(userIds), GetErrMsg(21229)));
                }

                bool result = this.CommitTrans(ref bTrans);
                if (result)
                {//提交成功后才往mail表添加记录
                    // Runs after the main commit. For each user, MainTable is cleared and reloaded
                    // at row 0 with just that user's id.
                    for (int j = 0; j < strIds.Length; j++)
                    {
                        this.ClearValues();
                        userId = int.Parse(strIds[j]);
                        this.MainTable.SetFldValue("UserId", userId, userId, 0, null, Enum_FldValueState.normal, true, false);
                        // Only users for whom checkMailAccountNeedSave returns true get a default
                        // mail account written.
                        if (this.checkMailAccountNeedSave())
                        {

                            string fromEmailAccount = "", fromEmailPwd = "";
                            // Fills the sender account and password through the ref arguments.
                            bool isSuccess = this.getDefaultMailAccountInner(userId, ref fromEmailAccount, ref fromEmailPwd);
                            if (isSuccess)
                            {
                                this.MainTable.SetFldValue("MailAccount", fromEmailAccount, 0, false, null, Enum_FldValueState.normal, true, false, true);
                                this.MainTable.SetFldValue("MailAccountPwd", fromEmailPwd, 0, false, null, Enum_FldValueState.normal, true, false, true);

                                //这里要非事务更新
                                this.BeginTrans(ref bTrans);
                                // Each user's mail account is written in its own transaction.
                                // Update2DB's result is not checked here.
                                this.MainTable.Update2DB(-1, "", "MailAccount,MailAccountPwd");
                                this.CommitTrans(ref bTrans);
                            }
                            else
                            {
                                // Returning false here leaves the approval already committed and
                                // the earlier users' accounts saved. The remaining users are
                                // skipped, and no notification mails are sent.
                                return false; //不成功
                            }
                        }
                    }

                    //发邮件给申请人
                    try
                    {
                        // Emails are reloaded by login from the registration subtable. A duplicate
                        // login throws in Add, which the empty catch swallows, so no approval mail
                        // is sent at all.
                        Dictionary<string, string> emails = new Dictionary<string, string>();
                        BOTable userTable = this.SubTable("ES_UserRegInfo");
                        userTable.ClearValuesAndFilter();
                        userTable.SetFilterIn("UserId", userIds, false, ',');
                        if (userTable.GetList(false, "", "", false, 0, false))
                        {
                            for (int i = 0; i < userTable.RecordNum; i++)
                            {
                                emails.Add(userTable.GetFldText("UserLogin", i), userTable.GetFldText("Email", i));
                            }
                        }
                        ESSysSettingRepo setRepo = new ESSysSettingRepo();
                        setRepo.Connect(this.st, "", "");
                        cESSysSetting se = setRepo.GetOption();
                        if (se.RegEmailNotify)
                        {
                            foreach (string a in emails.Keys)
                            {
                                if (!String.IsNullOrEmpty(emails[a]))
                                {
                                    string sub = GetErrMsg(21231, a);
                                    // The approval mail uses the same text for both subject and
                                    // body.
                                    string con = sub;
                                    ESMailQ mail = new ESMailQ();
                                    mail.Connect(m_oConnState, "ESSystem", "");
                                    if (!mail.SendOneEmail(emails[a], sub, con))
                                    {
                                        this.SetErr(mail.ErrInfo);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return result;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        #region==========辅助函数========
        /// <summary>
        /// Builds a ", "-separated list of user names for log text. Each id is trimmed, parsed and
        /// re-formatted, so only integers reach the SQL. For example, " 3, x,5" becomes "3,5".
        /// Names come back in query order, not input order. An empty or unparseable list returns ""
        /// without running a query. The recordset is closed in finally on every path.
        /// </summary>
        private string _GetUserNames(string userIds)
        {
            IESRecordset rsUserName = null;
            try
            {
                List<string> ids = new List<string>();
                foreach (string id in (userIds ?? "").Split(','))
                {
                    int n;
                    if (int.TryParse(id.Trim(), out n))
                    {
                        ids.Add(n.ToString());
                    }
                }
                if (ids.Count == 0)
                {
                    return "";
                }

                string userNameSql = "select UserName from ES_User where userId in (" + string.Join(",", ids) + ")";
                ESApplicationRepo appRepo = new ESApplicationRepo();
                List<String> userNames = new List<string>();
                rsUserName = m_oDba.ExecQuery(userNameSql, new cESParams(), null);
                while (!rsUserName.eof)
                {
                    userNames.Add(rsUserName.get_fieldsText("UserName", null));
                    rsUserName.MoveNext();
                }
                return string.Join(", ", userNames);

            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (rsUserName != null)
                {
                    rsUserName.Close();
                }

            }
        }
        #endregion

        /// <summary>
        /// 审批通过后回退
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        public bool RollbackRegUser(string userIds, int global = 0)
        {
            // A null or empty id list counts as success and does no work.
            if (string.IsNullOrEmpty(userIds))
            {
                return true;
            }

            bool bTrans = false;

            //查询新增用户时需要的属性
            ESHomeRepo repo = new ESHomeRepo();
            repo.Connect(this.st, "", "");
            ESHome home = repo.GetOne(true);

            List<ESUser> users = new List<ESUser>();
            BOTable hisTable = this.SubTable("ES_UserRegInfoHis");
            // The filter must be set before GetSubTableByFilter, which loads the history rows for
            // these ids.
            hisTable.SetFilterIn("UserId", userIds);
            this.GetSubTableByFilter("ES_UserRegInfoHis");
            for (int i = 0; i < hisTable.RecordNum; i++)
            {
                // Each history row becomes a waiting, auto-registered user with AccState 2 and no
                // department. That state keeps the user out of GetUserLists.
                ESUser u = new ESUser
                {
                    Email = hisTable.GetFldText("Email", i),
                    FirstName = hisTable.GetFldText("FirstName", i),
                    LastName = hisTable.GetFldText("LastName", i),
                    Name = hisTable.GetFldText("UserName", i),
                    Login = hisTable.GetFldText("UserLogin", i),
                    Pwd = hisTable.GetFldText("UserPwd", i),
                    PwdType = (CESEnum_PwdType)hisTable.GetFldValue<Int32>("PwdType", i),
                    P2 = hisTable.GetFldText("P2", i),
                    MobilePhone = hisTable.GetFldText("MobilePhone", i),
                    DeptName = hisTable.GetFldText("DeptName", i),
                    DeptId = 0, // 部门需要重新设置
                    UType = CESEnum_UserType.autoReg,//注册为 自动注册的用户
                    WxAccount = hisTable.GetFldText("WxAccount", i),//2018.6.5 新增微讯账号
                    UserDesc = hisTable.GetFldText("UserDesc", i),//2018.10.15 用户描述
                   
                    RegState = CESEnum_UserRegState.waiting,
                    AccState = 2,
                    //继承新增界面的属性（bug:33844）
                    SynLogin = home.UiOption.SynLogin,
                    ExitOnNewLogin = home.UiOption.ExitOnNewLogin,
                };
                users.Add(u);
            }
            // Uniqueness is checked for all users before anything is written. The first conflict
            // stops the rollback with its message, and no transaction is open at that point.
            foreach (ESUser u in users)
            {
                String msg = "";
                if (!this.CheckUnique(u, ref msg))
                {
                    SetErr(msg, CESEnum_ErrType.Customed);
                    return false;
                }
            }
            try
            {
                this.BeginTrans(ref bTrans);
                ESAddPropSettingRepo apTag = new ESAddPropSettingRepo();
                apTag.Connect(this.st, "", "");

                //需要前面设置的
                if (global == 1) //添加全局管理员
                {
                    // Global rollbacks save through SaveGlobalUser. The other path saves with the
                    // current property settings through Save.
                    foreach (var u in users)
                    {
                        ESUser user = u;
                        if (!this.SaveGlobalUser(ref user, null, true, true))
                        {

                            return false;
                        }
                    }
                }
                else
                { //用户管理员
                    int userCnt = 0;//注册用户的个数
                    // GetAll fills userCnt by ref. Only the settings it returns are used here.
                    ESAddPropSettings ap_settings = apTag.GetAll(ref userCnt, true);


                    foreach (var u in users)
                    {
                        ESUser user = u;
                        if (!this.Save(ref user, false, true, false, null, ap_settings, false))
                        {
                            return false;
                        }
                    }
                }

                // The loaded history rows are deleted inside the same transaction, after every
                // user has been saved.
                hisTable.Delete(true);//删除注册历史表的数据

                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ee)
            {
                // Any exception is turned into an error on the repository and a false result.
                this.SetErr(ee);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }


        /// <summary>
        /// 获取用户列表
        /// </summary>
        /// <param name="sameRolesUid">需要拥有与此用户相同角色的用户列表；=0，则用户拥有的角色无需与此用户相同</param>
        /// <param name="rootDeptIds">用户需要属于的根部门列表</param>
        /// <param name="exceptUserIds">需要排除的"用户Id"列表</param>
        /// <param name="needRoleNames">是否需要返回角色名称列表</param>
        /// <param name="excludeWxUser">是否排除微讯账号用户</param>
        /// <returns>用户列表</returns>
        public IESRecordset GetUserLists(int sameRolesUid = 0,
                                                   string rootDeptIds = "",
                                                   string exceptUserIds = "",
                                                   bool needRoleNames = true,
                                                   bool excludeWxUser = false)
        {
            // Builds all filters on MainTable and the role subtable, then fetches in one GetMainRs
            // call.
            this.ClearValuesAndFilter();

            if (excludeWxUser)
            {
                // Excludes only the login that is exactly "WxUser".
                MainTable.SetFilter("UserLogin", "WxUser", "<>", null);
            }

            this.MainTable.SetFilter("AccState", 2, "<>", null);//排除注册完成,但还未登录一次的注册用户

            // Loads the non-built-in role ids of sameRolesUid into the subtable, then reuses it as
            // a filter. The first id is set with "in" and the rest are appended, so roles 4 and 9
            // give RoleId in (4,9). A user with no such roles leaves the filter cleared.
            if (sameRolesUid > 0)
            {
                BOTable rTable = this.SubTable("ES_v_UserRole");
                rTable.SetFilter("UserId", sameRolesUid, "=");
                rTable.SetFilter("RoleBuiltIn", 0, "=");
                rTable.GetList(true, "RoleId", "");

                rTable.ClearFilter();
                if (rTable.RecordNum > 0)
                {
                    rTable.SetFilter("RoleId", rTable.GetFldValue<Int32>("RoleId", 0), "in");
                    for (int i = 1; i < rTable.RecordNum; i++)
                    {
                        rTable.AddValue2Filter("RoleId", rTable.GetFldValue<Int32>("RoleId", i));
                    }
                }
            }

            if (rootDeptIds != "")
            {//多根递归搜索
                // Each root department adds a Path pattern with the id between dots. For example,
                // "3,8" gives ".3." and ".8.".
                string[] sA = rootDeptIds.Split(',');
                this.MainTable.SetFilter("Path", "." + sA[0] + ".", "like");//相对路径
                for (int i = 1; i < sA.Length; i++)
                {
                    this.MainTable.AddValue2Filter("Path", "." + sA[i] + ".");//相对路径
                }
            }


            if (exceptUserIds != "")
            {

                // Every excluded id must parse as an int, or int.Parse throws. For example, "4,6"
                // gives UserId not in (4,6).
                string[] sA = exceptUserIds.Split(',');

                this.MainTable.SetFilter("UserId", int.Parse(sA[0]), "not in");
                for (int i = 1; i < sA.Length; i++)
                {
                    this.MainTable.AddValue2Filter("UserId", int.Parse(sA[i]));
                }
            }
            string fieldNames = "UserName,UserLogin,DeptName,UserId,DeptId,Path,OrdNum";
            if (needRoleNames)//需要返回角色名称列表
            {
                fieldNames += ",RoleNames";
            }

            // Results are ordered by OrdNum, then UserId.
            return this.GetMainRs((sameRolesUid == 0), false, "OrdNum,UserId", fieldNames, false, true, true);
        }
        /// <summary>
        /// 将多个角色的名称转成以","隔开的字符串
        /// </summary>
        /// <param name="u"></param>
        /// <param name="i"></param>
        private void _joinRoles(ESUser u, int i = 0, Dictionary<int, string> roles = null)
        {
            // With no role map, RoleNames is left unchanged.
            if (roles == null)
                return;
            // Roles marked remove are skipped, and the remaining ids are mapped to names. For
            // example, roles 1 and 3 with 3 marked remove give just the name of role 1. An id
            // missing from the map throws KeyNotFoundException.
            IEnumerable<string> rnames = u.Roles.Where((mr) => ((CESEnum_DataState)mr.State) != CESEnum_DataState.remove).Select((r) => roles[r.RoleId]);
            u.RoleNames = String.Join(",", rnames);
        }

        /// <summary>
        /// 导入用户
        /// </summary>
        /// <param name="us"></param>
        /// <returns></returns>
        public bool ImportUsers(ESUsers us)
        {
            ESUsers news = new ESUsers();
            ESUsers olds = new ESUsers();

            // Users with Id 0 become inserts. All others become updates of existing rows.
            foreach (ESUser u in us)
            {
                if (u.Id == 0)
                {
                    news.Add(u.Name, u);
                }
                else
                {
                    olds.Add(u.Name, u, u.Id);
                }
            }

            int sI = 0;

            // Asks for news.Count ids and uses the result as the first of a consecutive block.
            // This call runs even when there are no new users, and outside the transaction.
            sI = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdUserId, news.Count);

            for (int i = 0; i < news.Count; i++)
            {
                // Each new user's Id, OrdNum and property UserId get the same value. For example,
                // sI = 120 with three new users gives 120, 121 and 122.
                news.Item(i).Id = sI + i;
                news.Item(i).OrdNum = sI + i;
                //添加完成后需要处理下角色拥有的部门
                news.Item(i).AddProp.UserId = sI + i;
            }

            //事务控制
            bool bTrans = false;//为了支持嵌套事务
            try
            {
                ESRoleRepo roleRepo = new ESRoleRepo();
                roleRepo.Connect(this.m_oConnState, "", "");
                Dictionary<int, string> roleNames = roleRepo.GetRoleNameMap();

                //在不改变N层函数调用的情况下控制事务，外部调用的时候设置事务变量
                this.BeginTrans(ref bTrans);
                // Clears all values and filters so that MainTable row i is exactly news item i.
                ClearValuesAndFilter();

                for (int i = 0; i < news.Count; i++)
                {
                    this._joinRoles(news.Item(i), i, roleNames);//将角色名称拼成字符串
                    this.SetRUserProps(news.Item(i), false, false, i, true);
                }

                string subNames = "ES_UserRole,ES_UserRole_Dept";
                if (news.Count > 0)
                {
                    // Inserts the new users together with their ES_UserRole and ES_UserRole_Dept
                    // rows.
                    if (!this.Add(false, subNames, false))
                    {
                        return false;
                    }

                    //保存addProp
                    if (!this.SaveAddProp(news, true))
                    {
                        return false;
                    }

                    //保存addProp表
                    if (!this.SaveAddOrg(news))
                    {
                        return false;
                    }
                }
                //修改
                this.ClearValues();
                for (int i = 0; i < olds.Count; i++)
                {
                    _joinRoles(olds.Item(i), i, roleNames);//将角色名称拼成字符串
                    this.SetRUserProps(olds.Item(i), false, false, i, false);
                }

                if (olds.Count > 0)
                {
                    // Updates the existing users through the repository's Update. Their property
                    // rows are saved afterwards.
                    if (!this.Update(false, "", false, ""))
                    {
                        return false;
                    }

                    //保存addProp
                    if (!this.SaveAddProp(olds, false))
                    {
                        return false;
                    }

                    //保存addProp表
                    if (!this.SaveAddOrg(olds))
                    {
                        return false;
                    }

                }

                //重要!
                if (this.CheckLoginUserExist())
                {
                    foreach (ESUser u in news)
                    {
                        this._SetExcelProp(u);
                    }

                    foreach (ESUser u in olds)
                    {
                        this._SetExcelProp(u, false);
                    }
                }


                bool r = this.CommitTrans(ref bTrans);//支持嵌套事务

                return r;
            }
            catch (System.Exception e)
            {
                // Any exception is reported as a custom error prefixed with the method name.
                this.SetErr("Error in ESUser.ImportUsers: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 更新顺序号
        /// </summary>
        /// <param name="us"></param>
        /// <returns></returns>
        public bool UpdateOrderNum(ESUsers us)
        {
            bool bTrans = false;
            try
            {
                // Row i holds us item i. All rows are written in one update that touches only
                // OrdNum.
                this.BeginTrans(ref bTrans);

                this.ClearValues();
                ESUser u;
                for (int i = 0; i < us.Count; i++)
                {
                    u = us.Item(i);
                    this.MainTable.SetFldValue("UserId", u.Id, u.Id, i, null, Enum_FldValueState.normal, true, false);
                    this.MainTable.SetFldValue("OrdNum", u.OrdNum, i, false, null, Enum_FldValueState.normal, true, false, true);
                }

                // The update's result is not checked. An error is recorded only when the commit
                // fails, and it comes from MainTable's ErrInfo.
                this.MainTable.Update2DB(-1, "", "OrdNum");
                bool r = this.CommitTrans(ref bTrans);

                if (!r)
                {
                    this.SetErr(this.MainTable.ErrInfo);
                }

                return r;
            }
            catch (System.Exception e)
            {
                this.SetErr("Error in ESUser.UpdateOrderNum: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Describes the ES_UserAddProp table in memory with UserId, APF01 to APF50 and UpdTime.
        /// Configured APF columns and UpdTime are appended to adPropFldName, which keeps its
        /// starting value. For example, with [APF03] and [APF10] configured and "UserId" passed in,
        /// the list becomes UserId, APF03, APF10, UpdTime.
        /// </summary>
        internal BOTable _CreateUserAddPropTable(ESAddPropSettings addpropSettings, ref string adPropFldName)
        {
            BOTable uaTable = new BOTable();
            uaTable.Connect(this.m_oConnState);
            uaTable.SetTableName("ES_UserAddProp");

            //要额外的增加一个UserId字段
            uaTable.AddField("UserId", ObraVan.ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0);

            int i = 0;
            string fieldName = "";
            ESAddPropSetting apSetting = null;
            for (i = 1; i <= 50; i++)
            {

                // PadLeft gives two digits, so 3 becomes APF03 and 50 becomes APF50.
                fieldName = "APF" + i.ToString().PadLeft(2, '0');
                // Settings are looked up by the bracketed real name, such as "[APF03]".
                apSetting = addpropSettings.FindByRealName("[" + fieldName + "]");
                if (apSetting == null)
                {
                    // An unconfigured column is still declared, but it is not added to the field
                    // list, so saves never write it.
                    uaTable.AddField(fieldName, DBHelper.BaseType2DataType(CESEnum_BaseType.esBaseTypeString, 0, 0), "", "", 50, false, CESEnum_SysId.none);//默认建立一个50 长度的varchar,防止表名没有更新的情况
                }
                else
                {//根据设置来建立类型
                    // The column's type, length L and decimals D come from its setting.
                    uaTable.AddField(fieldName, DBHelper.BaseType2DataType(apSetting.BaseType, 0, apSetting.D), "", "", apSetting.L, false, CESEnum_SysId.none);

                    Pubfunc.f_appItemToList(fieldName, ref adPropFldName);
                }
            }


            uaTable.AddField("UpdTime", DBHelper.BaseType2DataType(CESEnum_BaseType.esBaseTypeDate, 0, 0), "", "", 0, false, CESEnum_SysId.none);
            Pubfunc.f_appItemToList("UpdTime", ref adPropFldName);

            return uaTable;
        }


        /// <summary>
        /// 获取用户的addprop 属性
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public CESType_UserAddProp GetAddProp(int userId, ESAddPropSettings settings)
        {
            // The field list built here is not used afterwards.
            string fieldName = "";
            BOTable addTable = _CreateUserAddPropTable(settings, ref fieldName);  //额外表	

            //之后获取所有对应v表字段的值
            addTable.SetFilter("UserId", userId, "=");
            // GetOne's result is not checked. The values are then read from row 0.
            addTable.GetOne("");
            int i = 0;

            string fld = "";
            CESType_UserAddProp userAddProp = new CESType_UserAddProp();

            userAddProp.UserId = (int)addTable.GetFldValue<int>("UserId", i);
            for (i = 1; i <= 50; i++)
            {
                fld = "APF" + i.ToString().PadLeft(2, '0');
                // All 50 columns are copied into the List keyed by field name, configured or not.
                // _SaveAddPropOne expects every one of these keys to be present.
                userAddProp.List.Add(fld, addTable.GetFldValue<object>(fld));


            }

            return userAddProp;
        }
        /// <summary>
        /// The picture-order writer is joined to this repository's database accessor before it
        /// writes.
        /// </summary>
        private bool _addPicOrder(List<CESType_PicOrLinkInfo> picsOrLinks)
        {
            //addprop的union pic存在casepic表
            ESCasePic upCaseOrder = new ESCasePic();
            upCaseOrder.Connect(this.m_oConnState);
            upCaseOrder.JoinTrans(m_oDba);
            upCaseOrder.SetCasePicTable();
            return upCaseOrder.AddCasePicOrders_UsingListStr(picsOrLinks);
        }

        /// <summary>
        /// Writes one user's property row. When a dba is given, the repository joins it first. An
        /// update request whose user has no row yet is switched to an insert, so passing isAdd =
        /// false is safe for users who never had properties saved.
        /// </summary>
        private bool _SaveAddPropOne(CESType_UserAddProp userAddProp, int userId, ESAddPropSettings addpropSettings, bool isAdd, ObraVan.IDBAccessor dba = null)
        {
            bool bTrans = false;
            try
            {
                if (dba != null)
                {
                    JoinTrans(dba);
                }
                this.BeginTrans(ref bTrans);

                int i = 0;
                string fieldName = "";
                string adPropFldName = "UserId";
                object value = null;
                ESAddPropSetting apSetting = null;

                List<CESType_PicOrLinkInfo> picsOrLinks = new List<CESType_PicOrLinkInfo>();

                CESType_PicOrLinkInfo picOrLink;


                string sourceFilePath = "";
                string fileName = "";
                bool isSaved = false;
                BOTable uaTable = _CreateUserAddPropTable(addpropSettings, ref adPropFldName);
                uaTable.JoinTrans(m_oDba);

                if (!isAdd)
                {

                    uaTable.SetFilter("UserId", userId, "=");
                    // This is only a probe for an existing row. A failed read throws and is
                    // reported by the catch below.
                    if (!uaTable.GetOne(""))
                    {
                        this.ThrowError(uaTable.ErrInfo);
                    }
                    isAdd = (uaTable.RecordNum == 0);

                    // Clears the probe's values and filter before the row to save is built.
                    uaTable.ClearValuesAndFilter();

                }

                // i is still 0 here, so the single row to save is row 0.
                uaTable.SetFldValue("UserId", userId, userId, i, null, Enum_FldValueState.normal, true, false);

                for (i = 1; i <= 50; i++)
                {

                    fieldName = "APF" + i.ToString().PadLeft(2, '0');
                    isSaved = true;


                    // Expects an entry for each of APF01 to APF50, as GetAddProp produces.
                    value = userAddProp.List[fieldName];


                    apSetting = addpropSettings.FindByRealName("[" + fieldName + "]");
                    if (apSetting != null)
                    {
                        // Picture columns hold a picture number. A null value saves an empty
                        // number. A path to a missing file leaves the value unchanged and adds no
                        // picture entry. An existing file gets a new number and a picture entry.
                        if (apSetting.BaseType == CESEnum_BaseType.esBaseTypePic)
                        {

                            picOrLink = new CESType_PicOrLinkInfo();
                            if (value == null)
                            {
                                picOrLink.no = "";
                            }
                            else if (!File.Exists(value.ToString()))
                            {
                                isSaved = false;
                            }
                            else
                            {
                                //对应到属性表的编号
                                picOrLink.no = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdPicNo, 1);

                                sourceFilePath = Pubfunc.GetPureFileName(value.ToString(), ref fileName);
                                picOrLink.fileName = sourceFilePath;
                                picOrLink.sourcePath = value.ToString();
                                picOrLink.fileType = Pubfunc.GetFileExtend(sourceFilePath, true, ".png");

                            }

                            if (isSaved)
                            {
                                // Links the picture to this user and column. For example, user 57
                                // and APF04 give "57_APF04".
                                picOrLink.rcId = userId + "_" + fieldName;
                                picOrLink.rtfId = apSetting.Id;
                                picOrLink.sh = 0;
                                picOrLink.r = 0;
                                picOrLink.c = 0;
                                picOrLink.useFor = CESEnum_CasePicUseFor.addProp;

                                picsOrLinks.Add(picOrLink);
                                // The column stores the picture number, not the file path.
                                value = picOrLink.no;//重要，将编号保存至人员表


                            }
                        }


                    }



                    uaTable.SetFldValue(fieldName, value, 0, false, null, Enum_FldValueState.normal, true, false, true);
                }



                //picOrLinks集合为空时也要执行
                this._addPicOrder(picsOrLinks);

                bool r;
                if (isAdd)
                {
                    // Both the insert and the update write only the columns in adPropFldName, with
                    // the update keyed on UserId.
                    r = uaTable.Add2DB(-1, adPropFldName, true, -1, false, true);
                }
                else
                {
                    r = uaTable.Update2DB(-1, "UserId", adPropFldName);
                }
                if (!r)
                {
                    this.SetErr(uaTable.ErrInfo);
                    return false;
                }

                return this.CommitTrans(ref bTrans);



            }
            catch (Exception ie)
            {
                this.SetErr("Error in User.SetAddProp: " + ie.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }


        }

        /// <summary>
        /// 保存用户属性
        /// </summary>
        /// <param name="us"></param>
        /// <returns></returns>
        private bool SaveAddProp(ESUsers us, bool isAdd)
        {
            // An empty list succeeds without loading any settings.
            if (us.Count == 0)
            {
                return true;
            }

            bool bTrans = false;

            int aUserCnt;//用户属性个数，在此未用
            ESAddPropSettings addpropSettings;
            ESAddPropSettingRepo apTag;

            try
            {
                aUserCnt = 0;
                apTag = new ESAddPropSettingRepo();
                apTag.Connect(m_oDba);

                // The settings are loaded once and shared by every user's save.
                addpropSettings = apTag.GetAll(ref aUserCnt, true);
                this.BeginTrans(ref bTrans);
                // For each user, the choice between add and update comes from u.OldId == 0.
                // _SaveAddPropOne can still turn an update into an insert when no row exists.
                foreach (var u in us)
                {
                    // A false result from one user stops the rest and skips the commit.
                    if (!this._SaveAddPropOne(u.AddProp, u.Id, addpropSettings, (u.OldId == 0)))
                    {
                        return false;
                    }
                }


                return this.CommitTrans(ref bTrans);



            }
            catch (Exception ie)
            {
                this.SetErr("Error in User.SaveAddProp: " + ie.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 递归删除id
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="s"></param>
        internal void RecursiverDeleteUserIds(string ids, ref string s)
        {
            // Collects all direct and indirect subordinates into s. For example, s = "1" and ids =
            // "1" with subordinates 2 and 3 gives s = "1,2,3". Recursing on "2,3" with subordinate
            // 4 gives "1,2,3,4", and the next step finds none. Removing ids already in s is what
            // stops cycles.
            string dirSubIds = this.GetSubUserIds(ids);
            Pubfunc.f_setMinus(ref dirSubIds, s);

            if (!string.IsNullOrEmpty(dirSubIds))
            {
                Pubfunc.f_mergeSet(dirSubIds, ref s);
                //递归删除
                RecursiverDeleteUserIds(dirSubIds, ref s);

            }

        }

        /// <summary>
        /// 查找下属Id，不递归，查找ManagerId
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        internal string GetSubUserIds(string s)
        {
            // Direct subordinates only: rows of the manager view whose MgrId is in s.
            BOTable tMgr = this.SubTable("ES_v_UserMgr");
            tMgr.ClearValuesAndFilter();
            tMgr.SetFilterIn("MgrId", s, false);

            if (!tMgr.GetList(false, "UserId", "", false, 0))
            {
                ThrowError(tMgr.ErrInfo);
            }

            string ss = tMgr.LinkFldValue("UserId");
            // Ids already in the input are removed, so a user listed as their own manager is not
            // returned.
            Pubfunc.f_setMinus(ref ss, s);
            return ss;
        }

        /// <summary>
        /// 以userid 作为条件，查询当前用户的上级
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        internal string GetMyMgrIds(string s)
        {
            // The reverse lookup returns the managers of the given users, with no removal or
            // recursion.
            BOTable tMgr = this.SubTable("ES_v_UserMgr");
            tMgr.ClearValuesAndFilter();
            tMgr.SetFilterIn("UserId", s, false);

            if (!tMgr.GetList(false, "MgrId", "", false, 0))
            {
                ThrowError(tMgr.ErrInfo);
            }

            string ss = tMgr.LinkFldValue("MgrId");
            return ss;
        }

        internal ESUsers _SelectUserInfos(string uids)
        {
            ESUsers su = new ESUsers();

            MainTable.ClearValuesAndFilter();
            MainTable.SetFilterIn("UserId", uids, false);
            // Only five columns are loaded, so the users built by _GetUser carry just these
            // fields.
            if (!MainTable.GetList(false, "UserId,UserName,Email,MobilePhone,UserLogin", "", false, 0))
            {
                ThrowError(MainTable.ErrInfo);
            }
            ESUser su1 = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                su1 = this._GetUser(i, false, false, false, false);
                su.Add(su1.Name, su1, 0);

            }
            return su;
        }
    }

