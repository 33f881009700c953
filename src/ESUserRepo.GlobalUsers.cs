/*
 * Saves platform-level user records, IM contact groups and contacts, and spreads user changes to
 * application databases. Most write methods follow one pattern: BeginTrans(ref rv), stage field
 * values by record index on MainTable or a named SubTable, push them with Add2DB or Update2DB,
 * then CommitTrans(ref rv), with EndTrans(rv) in finally on every exit path. MainTable keeps
 * staged values and filters between calls, so methods clear it with ClearValues or
 * ClearValuesAndFilter before staging. New user ids come from DBHelper.GetSysId, one at a time in
 * SaveGlobalUser or as a consecutive block in ImportGlobalUsers. Some steps skip the table objects
 * and run parameterized SQL directly on m_oDba or on a separately created accessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;

using Newtonsoft.Json;

using ObraVan;
using System.IO;

public partial class ESUserRepo : BOSet
{
    #region 方法

    /// <summary>
    /// 客户端修改群组名称
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="contactIds"></param>
    /// <param name="newGrp"></param>
    /// <returns></returns>
    public bool UpdateContactGrp(int userId, string contactIds, string newGrp)
    {
        // rv carries the transaction state through BeginTrans, CommitTrans and the EndTrans call
        // in finally, so every return path, early ones included, reaches EndTrans with it.
        bool rv = false;
        try
        {
            BeginTrans(ref rv);

            var contacts = SubTable("ES_ImUserContact");
            contacts.SetFilter("UserId", userId);
            // Only the listed contacts of this user are loaded, using the comma-separated
            // contactIds string as an IN-style filter.
            contacts.SetFilterIn("contactId", contactIds, false, ',');
            if (!contacts.GetList())
            {
                ThrowError(contacts.ErrDescription);
            }

            // No matching rows returns false without setting an error, so callers see no error
            // text for this case.
            if (contacts.RecordNum == 0)
            {
                return false;
            }

            var ids = contactIds.Split(',');
            // The number of loaded rows must equal the number of ids. For example, "5,7,9" with
            // only two matching rows returns false without writing anything, and so does "5,5"
            // because it matches one row but splits into two ids.
            if (contacts.RecordNum != ids.Length)
            {
                return false;
            }

            // The loop pairs the i-th loaded record with the i-th id in the string. It passes the
            // same id as both value arguments, so the key stays unchanged. A non-numeric id makes
            // int.Parse throw, which is caught below.
            for (int i = 0; i < contacts.RecordNum; i++)
            {
                contacts.SetFldValue("contactId", int.Parse(ids[i]), int.Parse(ids[i]), i);
                contacts.SetFldValue("grpName", newGrp, i, false);
            }

            // Rows are matched on UserId and contactId, and grpName is the only column written
            // back.
            if (!contacts.Update2DB(-1, "UserId,contactId", "grpName"))
            {
                SetErr(contacts.ErrInfo);
                return false;
            }

            return CommitTrans(ref rv);
        }
        catch (Exception ex)
        {
            // Exceptions are turned into a custom error message, so callers read the failure from
            // the error state and not from a thrown exception.
            SetErr("Error in User.UpdateContactGrp: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(rv);
        }
    }

    /// <summary>
    /// 添加一个分组
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="grpName"></param>
    /// <returns></returns>
    public bool AddContactGrp(int userId, string grpName)
    {
        bool rv = false;
        try
        {
            BeginTrans(ref rv);

            // One group row is staged at index 0 of the sub-table.
            BOTable grps = SubTable("ES_ImContactGrp");
            grps.SetFldValue("UserId", userId, 0);
            grps.SetFldValue("grpName", grpName, 0);
            if (!grps.Add2DB(-1, "UserId,grpName"))
            {
                // The sub-table's error number and description are copied into this repository's
                // error state before returning.
                SetErr(grps.ErrNumber, grps.ErrDescription);
                return false;
            }

            return CommitTrans(ref rv);
        }
        catch (Exception ex)
        {
            SetErr("Error in User.AddContactGrp: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(rv);
        }
    }

    public bool AddImContact(ImUserContacts contacts)
    {
        bool rv = false;

        try
        {
            BeginTrans(ref rv);

            // Each contact is staged as row i, so the whole list goes to the database in a single
            // Add2DB call inside one transaction.
            BOTable t = SubTable("ES_ImUserContact");
            for (int i = 0; i < contacts.Count; i++)
            {
                t.SetFldValue("UserId", contacts.Item(i).UserId, i);
                t.SetFldValue("contactId", contacts.Item(i).ContactId, i);
                t.SetFldValue("alias", contacts.Item(i).Alias, i);
            }

            if (!t.Add2DB())
            {
                SetErr(t.ErrNumber, t.ErrDescription);
                return false;
            }

            return CommitTrans(ref rv);
        }
        catch (Exception ex)
        {
            SetErr("Error in User.AddImContact: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(rv);
        }
    }

    /// <summary>
    /// 获取用户ID（删除会用到）
    /// </summary>
    /// <param name="userNames"></param>
    /// <returns></returns>
    public string GetUserIds(string userNames)
    {
        // Empty or null input returns an empty string, while a query failure returns null, so
        // callers can tell the two apart.
        if (string.IsNullOrEmpty(userNames))
        {
            return "";
        }

        // Filters and values left on MainTable by an earlier call would otherwise narrow this
        // query.
        ClearValuesAndFilter();
        var arr = userNames.Split(',');
        // The first name opens an "in" filter and the rest are appended, so "a,b,c" becomes
        // UserName in (a, b, c).
        MainTable.SetFilter("UserName", arr[0], "in");
        for (int i = 1; i < arr.Length; i++)
        {
            MainTable.AddValue2Filter("UserName", arr[i]);
        }

        // The list is requested with the UserId column.
        if (!MainTable.GetList(true, "UserId"))
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        string rv = "";
        for (int j = 0; j < MainTable.RecordNum; j++)
        {
            // Each found id is appended with a comma separator, so rows for ids 3 and 8 give
            // "3,8". Names with no matching row add nothing, so the result can hold fewer ids than
            // the input names.
            Pubfunc.f_appItemToList(MainTable.GetFldValue<int>("UserId", j).ToString(), ref rv, ",", false);
        }

        return rv;
    }

    /// <summary>
    /// 由ID获取用户属性值记录
    /// </summary>
    /// <param name="userIds"></param>
    /// <returns></returns>
    public Dictionary<int, CESType_UserAddProp> GetUsersAddProp(string userIds, ESAddPropSettings settings)
    {
        string sql = "";
        // eab returns the table to query and fills sql through ref. sql is later split on commas
        // into column names, and if it comes back empty the result is an empty dictionary.
        var t = eab(settings, ref sql);
        // The null result for empty ids differs from the empty dictionary returned when no columns
        // are configured.
        if (string.IsNullOrEmpty(userIds))
        {
            return null;
        }

        var ids = userIds.Split(',');
        // The first id sets the UserId filter and each later id is added to it.
        t.SetFilter("UserId", ids[0]);
        for (int i = 1; i < ids.Length; i++)
        {
            t.AddValue2Filter("UserId", ids[i]);
        }

        t.GetList();

        Dictionary<int, CESType_UserAddProp> rv = new Dictionary<int, CESType_UserAddProp>();
        if (!string.IsNullOrEmpty(sql))
        {
            var flds = sql.Split(',');
            ESCasePic casePicLoader = new ESCasePic();
            casePicLoader.Connect(m_oDba);
            for (int j = 0; j < t.RecordNum; j++)
            {
                var rec = new CESType_UserAddProp();
                rec.UserId = t.GetFldValue<int>("UserId", j);
                for (int k = 0; k < flds.Length; k++)
                {
                    // The updtime column is skipped by a case-insensitive match.
                    if (flds[k].ToLower() == "updtime")
                    {
                        continue;
                    }

                    // Settings are looked up by the bracketed column name, so column Age is found
                    // as "[Age]". The value is stored under the setting's Name, not under the
                    // column name.
                    var p = settings.FindByRealName("[" + flds[k] + "]");
                    // For picture-typed properties, a non-empty stored token is replaced by what
                    // GetPicFile returns for it. An empty token is stored unchanged.
                    if (p.BaseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        var picToken = t.GetFldValue<string>(flds[k], j);
                        if (!string.IsNullOrEmpty(picToken))
                        {
                            picToken = casePicLoader.GetPicFile(picToken);
                        }

                        rec.List.Add(p.Name, picToken);
                    }
                    else
                    {
                        rec.List.Add(p.Name, t.GetFldValue<object>(flds[k], j));
                    }
                }

                // Dictionary.Add throws if two loaded rows carry the same UserId.
                rv.Add(rec.UserId, rec);
            }
        }

        return rv;
    }

    /// <summary>
    /// 批量更新用户状态
    /// </summary>
    /// <param name="userIds"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    public bool UpdateUserState(string userIds, CESEnum_UserState userState)
    {
        bool rv = false;
        try
        {
            BeginTrans(ref rv);
            // Leftover filters and staged values are cleared so that only this batch is written.
            ClearValuesAndFilter();

            // An empty id list counts as success with nothing written. EndTrans still runs in
            // finally.
            if (string.IsNullOrEmpty(userIds))
            {
                return true;
            }

            var ids = userIds.Split(',');
            for (int i = 0; i < ids.Length; i++)
            {
                // Each id becomes one staged row. For example, "4,9" with userState Locked stages
                // row 0 with UserId 4 and row 1 with UserId 9, both with AccState set to the
                // enum's integer value.
                MainTable.SetFldValue("UserId", ids[i], ids[i], i);
                MainTable.SetFldValue("AccState", (int)userState, i, false);
            }

            // Rows are matched on UserId and only AccState is written.
            if (!MainTable.Update2DB(-1, "UserId", "AccState"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return CommitTrans(ref rv);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(rv);
        }
    }

    /// <summary>
    /// 同步全局用户表信息
    /// </summary>
    /// <param name="user"></param>
    /// <param name="errMsg"></param>
    /// <returns></returns>
    public bool SyncGlobalUser(ESUser user, ref string errMsg)
    {
        // Runs directly on m_oDba without BeginTrans and reports failures through errMsg instead
        // of SetErr.
        IESRecordset rs = null;
        try
        {
            cESParams userIdPara = new cESParams();
            userIdPara.SetInt(0, "UserId", user.Id);

            // When the user has no ES_UserAddProp row, a banner row with BannerId 0 and an empty
            // property row are inserted and then committed. If rs is null, nothing is inserted and
            // the method still returns true.
            rs = m_oDba.ExecQuery("select top 1 UserId from ES_UserAddProp where UserId=?", userIdPara);
            if (rs != null && rs.rowCount == 0)
            {
                m_oDba.ExecQuery("insert into ES_UserBanner (UserId, BannerId) values (?, 0)", userIdPara);
                m_oDba.ExecQuery("insert into ES_UserAddProp (UserId) values (?)", userIdPara);
                m_oDba.CommitTrans();
            }

            return true;
        }
        catch (Exception ex)
        {
            errMsg = ex.Message;
            return false;
        }
        finally
        {
            // The recordset is closed on both the success and the exception path.
            if (rs != null)
            {
                rs.Close();
            }
        }
    }

    public bool DeleteGlobalUser(int userId)
    {
        bool rv = false;
        try
        {
            BeginTrans(ref rv);

            cESParams userIdPara = new cESParams();
            userIdPara.SetInt(0, "UserId", userId);

            // Both tables are deleted with the same UserId parameter inside one transaction. An
            // exception in either delete skips the commit.
            m_oDba.DeleteTable("ES_User", userIdPara);
            m_oDba.DeleteTable("ES_UserRegInfo", userIdPara);

            return CommitTrans(ref rv);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(rv);
        }
    }

    // 创建用户记录集
    private void FillUserRecord(ESUser sUser, bool chgRegInfo = false, bool chgOutInfo = false, int recIdx = 0, bool fullOptions = false, bool chgPwdInfoOnly = false)
    {
        // ImId combines the login with the connected database name, so login "user1" on database
        // "ESSystem" gives "user1@ESSystem".
        string dbIndexedName = sUser.Login + "@" + m_oConnState.db;

        // Boolean flags below are stored as 1 or 0. recIdx selects the staged row, which lets a
        // batch import fill several rows in turn.
        MainTable.SetFldValue("UserId", sUser.Id, sUser.gwe, recIdx);
        MainTable.SetFldValue("UType", sUser.UType, recIdx, false);
        MainTable.SetFldValue("BuiltIn", sUser.BuiltIn ? 1 : 0, recIdx, false);
        MainTable.SetFldValue("DeptId", sUser.DeptId, recIdx, false);
        MainTable.SetFldValue("FirstName", sUser.FirstName, recIdx, false);
        MainTable.SetFldValue("LastName", sUser.LastName, recIdx, false);
        MainTable.SetFldValue("UserName", sUser.Name, sUser.gwf, recIdx);
        MainTable.SetFldValue("DispName", sUser.DispName, recIdx, false);
        MainTable.SetFldValue("UserLogin", sUser.Login, sUser.gwg, recIdx);
        MainTable.SetFldValue("UserPwd", sUser.gwk, recIdx, false);
        MainTable.SetFldValue("PwdType", sUser.gwh, recIdx, false);
        MainTable.SetFldValue("P2", sUser.gwj, recIdx, false);
        MainTable.SetFldValue("MobilePhone", sUser.MobilePhone, recIdx, false);
        MainTable.SetFldValue("Email", sUser.Email, recIdx, false);
        MainTable.SetFldValue("AccState", sUser.AccState, recIdx, false);
        MainTable.SetFldValue("RegState", sUser.RegState, recIdx, false);
        MainTable.SetFldValue("Domain", sUser.Domain, recIdx, false);
        MainTable.SetFldValue("LdDn", sUser.LdDn, recIdx, false);
        MainTable.SetFldValue("IpList", sUser.IpList, recIdx, false);
        MainTable.SetFldValue("SynLogin", sUser.SynLogin ? 1 : 0, recIdx, false);
        MainTable.SetFldValue("ExitOnNewLogin", sUser.ExitOnNewLogin ? 1 : 0, recIdx, false);
        MainTable.SetFldValue("IsOuter", sUser.IsOuter ? 1 : 0, recIdx, false);
        MainTable.SetFldValue("OCompany", sUser.OuterInfo.Company, recIdx, false);
        MainTable.SetFldValue("OAddress", sUser.OuterInfo.Address, recIdx, false);
        MainTable.SetFldValue("OZipcode", sUser.OuterInfo.Zipcode, recIdx, false);
        MainTable.SetFldValue("OTelephone", sUser.OuterInfo.Telephone, recIdx, false);
        MainTable.SetFldValue("PwdNoChange", sUser.PwdNoChange ? 1 : 0, recIdx, false);
        MainTable.SetFldValue("UseOtpAuth", sUser.UseOtpAuth ? 1 : 0, recIdx, false);
        MainTable.SetFldValue("OtpTokenId", sUser.OtpTokenId, recIdx, false);
        MainTable.SetFldValue("NoAgent", sUser.NoAgent ? 1 : 0, recIdx, false);
        MainTable.SetFldValue("ImId", dbIndexedName, recIdx, false);
        MainTable.SetFldValue("RoleNames", sUser.RoleNames, recIdx, false);
        MainTable.SetFldValue("LoginCheckType", dzf(sUser), recIdx, false);
        MainTable.SetFldValue("SmsVerify", sUser.SmsVerify ? 1 : 0, recIdx, false);
        MainTable.SetFldValue("SmsVCode", sUser.SmsVCode, recIdx, false);

        MainTable.SetFldValue("WxAccount", sUser.WxAccount, recIdx, false);
        MainTable.SetFldValue("OrdNum", sUser.OrdNum, recIdx, false);
        MainTable.SetFldValue("WxUserId", sUser.WxUserId, recIdx, false);
        MainTable.SetFldValue("DingUserId", sUser.DingUserId, recIdx, false);
        MainTable.SetFldValue("OpenId", sUser.OpenId, recIdx, false);
        MainTable.SetFldValue("LinkId", sUser.LinkId, recIdx, false);
        MainTable.SetFldValue("MailAccount", sUser.MailAccount, recIdx, false);
        MainTable.SetFldValue("MailAccountPwd", sUser.MailAccountPwd, recIdx, false);

        // The access token is kept only while the account is in the normal state. Any other state
        // stores an empty token.
        if (sUser.AccState == (int)CESEnum_UserState.esUserStateNormal)
        {
            MainTable.SetFldValue("AccessToken", sUser.AccessToken, recIdx, false);
        }
        else
        {
            MainTable.SetFldValue("AccessToken", "", recIdx, false);
        }

        // With fullOptions, lock date, SMS-code time and last-login time are stored as NULL and
        // PwdDate is set to the current time. Otherwise the user's stored values are copied.
        if (fullOptions)
        {
            MainTable.SetFldValue("LockDate", null, recIdx, false, null, Enum_FldValueState.isNull);
            MainTable.SetFldValue("SmsVCodeTime", null, recIdx, false, null, Enum_FldValueState.isNull);
            MainTable.SetFldValue("LstLoginTime", null, recIdx, false, null, Enum_FldValueState.isNull);
            MainTable.SetFldValueCurrentTime("PwdDate", recIdx);

            // Registration info is staged only when both fullOptions and chgRegInfo are true. It
            // is staged at the same recIdx as the main row.
            if (chgRegInfo)
            {
                BOTable regInfo = SubTable("ES_UserRegInfo");
                regInfo.SetFldValue("UserId", sUser.Id, sUser.gwe, recIdx);
                regInfo.SetFldValue("RegState", sUser.RegState, recIdx, false);
                regInfo.SetFldValue("IsOuter", sUser.IsOuter ? 1 : 0, recIdx, false);
                // RegTime is written as plain text holding a database function, so the database
                // server's own date-time fills it.
                regInfo.SetFldValue("RegTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), recIdx, false, null, Enum_FldValueState.plainText);
                regInfo.SetFldValue("UserName", sUser.Name, recIdx, false);
                regInfo.SetFldValue("UserLogin", sUser.Login, recIdx, false);
                regInfo.SetFldValue("UserPwd", sUser.gwk, recIdx, false);
                regInfo.SetFldValue("PwdType", sUser.gwh, recIdx, false);
                regInfo.SetFldValue("P2", sUser.gwj, recIdx, false);
                regInfo.SetFldValue("DeptName", sUser.DeptName, recIdx, false);
                regInfo.SetFldValue("MobilePhone", sUser.MobilePhone, recIdx, false);
                regInfo.SetFldValue("Email", sUser.Email, recIdx, false);
                regInfo.SetFldValue("UserDesc", sUser.UserDesc, recIdx, false);
            }
        }
        else
        {
            MainTable.SetFldValue("PwdDate", sUser.dub, recIdx, false);

            // 1899-12-30 is DateTime.FromOADate(0). Here it is treated as "no date" and written as
            // NULL rather than as a real date.
            if (sUser.LstLoginTime == new DateTime(1899, 12, 30))
            {
                MainTable.SetFldValue("LstLoginTime", null, recIdx, false, null, Enum_FldValueState.isNull);
            }
            else
            {
                MainTable.SetFldValue("LstLoginTime", sUser.LstLoginTime, recIdx, false);
            }

            if (sUser.SmsVCodeTime == new DateTime(1899, 12, 30))
            {
                MainTable.SetFldValue("SmsVCodeTime", null, recIdx, false, null, Enum_FldValueState.isNull);
            }
            else
            {
                MainTable.SetFldValue("SmsVCodeTime", sUser.SmsVCodeTime, recIdx, false);
            }

            if (sUser.LockDate == new DateTime(1899, 12, 30))
            {
                MainTable.SetFldValue("LockDate", null, recIdx, false, null, Enum_FldValueState.isNull);
            }
            else
            {
                MainTable.SetFldValue("LockDate", sUser.LockDate, recIdx, false);
            }
        }
    }

    /// <summary>
    /// 更新PublicPlatform用户记录
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool ChgGlobalUserPwd(ESUser x, string oldPwd, string newPwd)
    {
        bool rv = false;
        try
        {
            BeginTrans(ref rv);
            ClearValues();
            // The old password is checked before anything is staged. A mismatch sets error 1129
            // and writes nothing.
            if (!x.VerifyPwd(oldPwd))
            {
                SetErr(1129);
                return false;
            }

            // Setting Pwd is done first because the columns written below are read from x's gwk,
            // gwh and gwj after that assignment.
            x.Pwd = newPwd;

            MainTable.ClearValues();
            // The row is matched by UserId. The empty key list passed to Update2DB below leaves
            // the match to the staged key, and only the five listed columns are written.
            MainTable.SetFldValue("UserId", x.Id, x.Id, 0);
            MainTable.SetFldValue("UserPwd", x.gwk, 0, false);
            MainTable.SetFldValue("PwdType", x.gwh, 0, false);
            MainTable.SetFldValue("P2", x.gwj, 0, false);
            // PwdDate is written as plain text holding a database function, so the server time is
            // stored.
            MainTable.SetFldValue("PwdDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), 0, false, null, Enum_FldValueState.plainText);

            MainTable.SetFldValue("AccessToken", "", 0, false); //改密码强制退出

            if (!MainTable.Update2DB(-1, "", "UserPwd,PwdType,P2,PwdDate,AccessToken"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return CommitTrans(ref rv);
        }
        catch (System.Exception ex)
        {
            SetErr(ex);
            SetErr("Error in ESUserRepo.ChgGlobalUserPwd: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(rv);
        }
    }

    /// <summary>
    /// 保存平台用户
    /// </summary>
    /// <param name="x"></param>
    /// <param name="dba"></param>
    /// <param name="synchronousUser"></param>
    /// <param name="withRegInfo">注册信息表是否已有记录</param>
    /// <returns></returns>
    public bool SaveGlobalUser(ref ESUser x, IDBAccessor dba = null, bool synchronousUser = true, bool withRegInfo = false)
    {
        // With an outside accessor, this save joins that transaction instead of running on its
        // own.
        if (dba != null)
        {
            JoinTrans(dba);
        }

        bool rv = false;
        try
        {
            BeginTrans(ref rv);
            // When x.dua is set, dzp must succeed before anything is staged, or the save stops
            // with false.
            if (x.dua)
            {
                if (!dzp(x.gwl, x.Id))
                {
                    return false;
                }
            }

            // A user is new when Id is 0 or no record exists. A new user with Id 0 gets a fresh
            // system id, for example 120, used for Id, LinkId and OrdNum. A user with Id 55 and no
            // record keeps Id 55 and gets OrdNum 0.
            bool isNewUser = (x.Id == 0 || !x.ExistsInDB);
            int st_needSaveOrdNum = 0;
            if (isNewUser)
            {
                if (x.Id == 0)
                {
                    st_needSaveOrdNum = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdUserId, 1);

                    x.Id = st_needSaveOrdNum;
                    x.LinkId = st_needSaveOrdNum;
                }
                x.OrdNum = st_needSaveOrdNum;

                // A missing department is filled by dzl according to whether the user is outer.
                if (x.DeptId == 0)
                {
                    x.DeptId = dzl(x.IsOuter);
                }

                // Both external user ids start as the login name when the user is created.
                x.WxUserId = x.Login;  //默认值先设置
                x.DingUserId = x.Login; //默认值先设置
            }

            this.dyq = x;

            ClearValues();
            // fullOptions follows isNewUser, so new users get NULL lock and login times and the
            // current PwdDate, while existing users keep their stored dates.
            FillUserRecord(x, withRegInfo, false, 0, isNewUser);

            bool st_dataSaveRst = false;
            if (isNewUser)
            {
                st_dataSaveRst = MainTable.Add2DB();
                if (withRegInfo)
                {
                    st_dataSaveRst = st_dataSaveRst && SubTable("ES_UserRegInfo").Add2DB();
                }

                // For new users the log entry is written before the save result is checked. For
                // updates it is written only after a successful save.
                ESSysLogRepo sysLog = new ESSysLogRepo();
                sysLog.Connect(st);
                sysLog.Add(new ESLogItem(GetErrMsg(1103), GetErrMsg(1137, x.Name), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation));

                if (!st_dataSaveRst)
                {
                    return false;
                }
            }
            else
            {
                st_dataSaveRst = MainTable.Update2DB();
                if (withRegInfo)
                {
                    st_dataSaveRst = st_dataSaveRst && SubTable("ES_UserRegInfo").Add2DB();
                }

                if (!st_dataSaveRst)
                {
                    return false;
                }

                ESSysLogRepo sysLog = new ESSysLogRepo();
                sysLog.Connect(st);
                sysLog.Add(new ESLogItem(GetErrMsg(1103), GetErrMsg(1137, x.Name), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation));
            }

            // eao runs inside the same transaction, before the commit.
            if (synchronousUser)
            {
                eao(x, isNewUser, true, false);
            }

            // The return value becomes the commit result, and x's post-save call runs only when
            // the commit succeeded.
            st_dataSaveRst = CommitTrans(ref rv);
            if (st_dataSaveRst)
            {
                x.__n517a53d11601961337305597();
            }

            //同步域邮箱用户
            if (string.IsNullOrEmpty(x.MailAccount) && x.AccState == (int)CESEnum_UserState.esUserStateNormal && dzm())
            {
                // dzn fills the mail account and password through ref. On success they go to row 0
                // of MainTable in a second transaction after the main commit and are copied onto
                // x. On failure the method returns false even though the user row is already
                // committed.
                string st_account = "";
                string st_pwd = "";
                bool tmpCreateRst = dzn(x.Id, ref st_account, ref st_pwd);
                if (tmpCreateRst)
                {
                    MainTable.SetFldValue("MailAccount", st_account, 0, false);
                    MainTable.SetFldValue("MailAccountPwd", st_pwd, 0, false);
                    BeginTrans(ref rv);
                    MainTable.Update2DB();
                    CommitTrans(ref rv);
                    x.MailAccount = st_account;
                    x.MailAccountPwd = st_pwd;
                }
                else
                {
                    return false;
                }
            }

            return st_dataSaveRst;
        }
        catch (System.Exception ex)
        {
            SetErr(ex);
            SetErr("Error in ESUserRepo.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(rv);
        }
    }

    /// <summary>
    /// 用户批量导入
    /// </summary>
    /// <param name="us"></param>
    /// <returns></returns>
    public bool ImportGlobalUsers(ESUsers us)
    {
        // Users with Id 0 are inserted. Every other user goes to the update batch keyed by its Id.
        ESUsers addedUsers = new ESUsers();
        ESUsers modifyUsers = new ESUsers();

        foreach (ESUser user in us)
        {
            if (user.Id == 0)
            {
                addedUsers.Add(user.Name, user, 0);
            }
            else
            {
                modifyUsers.Add(user.Name, user, user.Id);                    //这里有个潜规则*处理*不存在的ID进来的问题
            }
        }

        //API层模拟循环调用，但Service层还是批量操作
        int st_firstId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdUserId, addedUsers.Count);
        // GetSysId reserves one block of ids for the whole batch before the transaction starts.
        // For example, first id 500 and three new users give 500, 501 and 502 for Id, OrdNum,
        // AddProp.UserId and LinkId.
        for (int i = 0; i < addedUsers.Count; i++)
        {
            addedUsers.Item(i).Id = st_firstId + i;
            addedUsers.Item(i).OrdNum = st_firstId + i;
            addedUsers.Item(i).AddProp.UserId = st_firstId + i;
            addedUsers.Item(i).LinkId = st_firstId + i;
        }

        bool rv = false;
        try
        {
            BeginTrans(ref rv);
            ClearValuesAndFilter();

            for (int i = 0; i < addedUsers.Count; i++)
            {
                // New users are staged one row per index with the fifth argument true, and
                // modified users below with false.
                dzg(addedUsers.Item(i), false, false, i, true, false);
            }

            // Add2DB runs only when there are new users, so an import of updates alone skips the
            // insert.
            if (addedUsers.Count > 0 && !MainTable.Add2DB())
            {
                return false;
            }

            // Clearing values here makes the update batch start at index 0 with no leftover insert
            // rows.
            ClearValues();
            for (int i = 0; i < modifyUsers.Count; i++)
            {
                dzg(modifyUsers.Item(i), false, false, i, false, false);
            }

            if (modifyUsers.Count > 0 && !MainTable.Update2DB())
            {
                return false;
            }

            // Only newly added users are pushed to the applications, each with its own DeptId,
            // before the single commit.
            for (int i = 0; i < addedUsers.Count; i++)
            {
                SyncGlobalUserToApp(addedUsers.Item(i), addedUsers.Item(i).DeptId, false);
            }

            return CommitTrans(ref rv);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESUser.ImportGlobalUsers: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(rv);
        }
    }

    /// <summary>
    /// 获取所有应用的所有用户
    /// </summary>
    /// <returns></returns>
    public List<ESUser> GetAllUsersInApps()
    {
        IESRecordset rs = null;
        List<ESUser> rv = new List<ESUser>();

        try
        {
            // The query starts from the platform ES_User table and adds a UNION branch for each
            // application database using SQL Server db..table naming. UNION drops identical rows,
            // so a user with the same four values in several databases appears once.
            string sql = "select UserName, UserLogin, MobilePhone, Email from ES_User";

            ESApplicationRepo appRepo = new ESApplicationRepo();
            appRepo.Connect(m_oConnState, "ESSystem");
            cESApplications allApp = appRepo.GetAll();

            foreach (cESApplication app in allApp)
            {
                sql += " union select UserName, UserLogin, MobilePhone, Email from " + app.Db + "..ES_User";
            }

            rs = m_oDba.ExecQuery(sql, new cESParams());
            // Rows are read until eof, one ESUser per row, holding only name, login, phone and
            // email.
            while (rs.eof == false)
            {
                rv.Add(new ESUser()
                {
                    Name = rs.get_fieldsText("UserName"),
                    Login = rs.get_fieldsText("UserLogin"),
                    MobilePhone = rs.get_fieldsText("MobilePhone"),
                    Email = rs.get_fieldsText("Email")
                });
                rs.MoveNext();
            }
        }
        catch (Exception ex)
        {
            // The exception is rethrown so the caller handles it, and finally still closes the
            // recordset.
            throw ex;
        }
        finally
        {
            if (rs != null)
            {
                rs.Close();
            }
        }

        return rv;
    }

    /// <summary>
    /// 将原删除用户同步处理方式改为应用修改,暂使用linkId=0来处理分类条件
    /// </summary>
    /// <param name="m_oUser"></param>
    public void SyncGlobalUserDel(ESUser m_oUser)
    {
        ESDeptRepo deptRepo = new ESDeptRepo();
        deptRepo.Connect(st, "ESSystem");
        // The user's department is read from the ESSystem database so that its Path can be
        // compared with each application's departments.
        ESDept dept = deptRepo.GetOne(m_oUser.DeptId, false);

        //找到当前处分组相同的应用
        ESApplicationRepo appRepo = new ESApplicationRepo();
        appRepo.Connect(st, "ESSystem");
        var allApp = appRepo.GetAll();

        List<cESApplication> chkApps = new List<cESApplication>();
        foreach (cESApplication tmpApp in allApp)
        {
            // An application is chosen when any of its department ids appears in the user's
            // department Path. For example, Path ".1.4.12." trims to "1.4.12" and splits into 1, 4
            // and 12, so an application holding department 4 matches.
            var deptIds = deptRepo.GetDeptAppList(tmpApp.AppId);
            foreach (int tmpDeptId in deptIds)
            {
                if (dept.Path.Trim('.').Split('.').Contains(tmpDeptId.ToString()))
                {
                    chkApps.Add(tmpApp);
                }
            }
        }

        //update应用数据库的数据,已经删除用户的linkid=0
        foreach (var tmpChkApp in chkApps)
        {
            // This repository is reconnected to each chosen application database, and the update
            // runs on a new accessor created from st.
            Connect(st, tmpChkApp.Db);
            var tmppDba = DBHelper.CreateDba(st);
            cESParams linkIdPara = new cESParams();
            linkIdPara.SetInt(0, "LinkId", m_oUser.LinkId);
            // Rows are not deleted. Every row carrying the user's LinkId has LinkId set to 0, and
            // each database's change is committed separately.
            string updsql = "update ES_User set LinkId = 0 where LinkId = ?";
            tmppDba.ExecSql(ref updsql, linkIdPara);
            tmppDba.CommitTrans();
        }
    }
    #endregion
}
