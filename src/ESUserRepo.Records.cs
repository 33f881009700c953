/*
 * Loads, saves and deletes user records through this BOSet's main table and its sub tables (roles,
 * role departments, options, the new-report bar and recent-use views). Save runs everything in one
 * transaction: it checks the new password, assigns an id and defaults for a new user, refills the
 * object from the user stored in m_curUser, writes through Add or Update, logs the action and
 * commits. After the commit it can create a mail account over HTTP and store it in a second
 * transaction. Deletion filters out ids that RestrictDeleteKeys reports, works in batches, and
 * strips deleted ids from comma lists in ES_WftAuthScope. Every loader first resets the filter,
 * then reads one main row and builds an ESUser from row 0.
 */
using ObraVan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

public partial class ESUserRepo : BOSet
{
    /// <summary>
    /// Appends one ES_UserRole row per role of the user, after any rows the role table already
    /// holds. Role department rows are added only for roles whose DeptScope is 1.
    /// </summary>
    private void FillUserRoles(ESUser user)
    {
        BOTable roleTable = base.SubTable("ES_UserRole");
        BOTable roleDeptTable = base.SubTable("ES_UserRole_Dept");
        // New rows start at the current record count, so earlier rows in the table are kept and
        // role i goes to row startRow + i.
        int startRow = roleTable.RecordNum;
        ESUserRole item = null;

        for (int i = 0; i < user.Roles.Count; i++)
        {
            item = user.Roles.Item(i);
            roleTable.SetFldValue("UserId", user.Id, startRow + i, false, null, Enum_FldValueState.normal, true, false, true);
            roleTable.SetFldValue("RoleId", item.RoleId.ToString(), startRow + i, false, null, Enum_FldValueState.normal, true, false, true);
            roleTable.SetFldValue("DeptScope", item.DeptScope, startRow + i, false, null, Enum_FldValueState.normal, true, false, true);
            roleTable.SetFldValue("DeptIds", item.DeptIds, startRow + i, false, null, Enum_FldValueState.normal, true, false, true);
            // DeptIds is a comma list. Each whole number in it becomes its own ES_UserRole_Dept
            // row, so a role with scope 1 and "3,,x,7" gets rows for departments 3 and 7. The
            // empty entry is dropped by RemoveEmptyEntries, and "x" fails TryParse and is skipped.
            if ((item.DeptScope == 1) && !string.IsNullOrEmpty(item.DeptIds))
            {
                char[] separator = new char[] { ',' };
                foreach (string str in item.DeptIds.Split(separator, StringSplitOptions.RemoveEmptyEntries))
                {
                    int num4;
                    if (int.TryParse(str, out num4))
                    {
                        // The department table is not indexed from a start row. Each row comes
                        // from AddNewRecord, and its returned index is used for the four fields.
                        int num2 = roleDeptTable.AddNewRecord(1);
                        roleDeptTable.SetFldValue("UserId", user.Id, num2, false, null, Enum_FldValueState.normal, true, false, true);
                        roleDeptTable.SetFldValue("RoleId", item.RoleId, num2, false, null, Enum_FldValueState.normal, true, false, true);
                        roleDeptTable.SetFldValue("DeptScope", item.DeptScope, num2, false, null, Enum_FldValueState.normal, true, false, true);
                        roleDeptTable.SetFldValue("DeptId", num4, num2, false, null, Enum_FldValueState.normal, true, false, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Replaces the ES_NewRepBar rows with one row per entry of rtIds, each tied to the user. With
    /// newUserId 0 the user is taken from main row 0. Otherwise that id is written to the main row
    /// first.
    /// </summary>
    private void FillNewRepBar(string rtIds, int newUserId = 0)
    {
        int userId = newUserId;
        int blntFldValue = newUserId;
        // When an explicit id is given, the main table is cleared and reseeded only if it is empty
        // or holds a different UserId. A row that already carries this id is left as it is.
        if (userId != 0)
        {
            base.GetMainFldValue<int>("UserId");
            if ((base.MainTable.RecordNum == 0) || (base.MainTable.GetFldValue<int>("UserId", 0, false) != userId))
            {
                this.ClearValues();
                base.MainTable.SetFldValue("UserId", userId, blntFldValue, 0, null, Enum_FldValueState.normal, true, false);
            }
        }
        else
        {
            // UserId is read twice from row 0, once with each value of the last flag, and both
            // results are passed to SetFldValue below as the two UserId values.
            userId = base.MainTable.GetFldValue<int>("UserId", 0, false);
            blntFldValue = base.MainTable.GetFldValue<int>("UserId", 0, true);
        }
        BOTable table = base.SubTable("ES_NewRepBar");
        table.ClearValues();
        char[] separator = new char[] { ',' };
        // Split here keeps empty entries, so "4,9" gives rows 0 and 1, while "" still gives a
        // single row with an empty RtId.
        string[] strArray = rtIds.Split(separator);
        for (int i = 0; i < strArray.Length; i++)
        {
            table.SetFldValue("RtId", strArray[i], i, false, null, Enum_FldValueState.normal, true, false, true);
            table.SetFldValue("UserId", userId, blntFldValue, i, null, Enum_FldValueState.normal, true, false);
        }
    }

    /// <summary>
    /// Writes every option field of one ES_UserOption row at the given row index. The user id comes
    /// from newUserId or, when that is 0, from main row 0.
    /// </summary>
    private void FillUserOption(CESType_UserOption option, int newUserId = 0, int row = 0)
    {
        int userId = newUserId;
        int blntFldValue = newUserId;
        if (userId == 0)
        {
            userId = base.MainTable.GetFldValue<int>("UserId", 0, false);
            blntFldValue = base.MainTable.GetFldValue<int>("UserId", 0, true);
        }
        BOTable table = base.SubTable("ES_UserOption");
        // UserId is set with two values, like in FillNewRepBar. Both are newUserId when one is
        // given, and both are read from main row 0 otherwise.
        table.SetFldValue("UserId", userId, blntFldValue, row, null, Enum_FldValueState.normal, true, false);
        table.SetFldValue("DftRtId", option.DftRtId, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("DftWin", option.DftWin, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("MoveDirect", option.MoveDirect, row, false, null, Enum_FldValueState.normal, true, false, true);
        // Boolean options are stored as 1 or 0. ShowDoneWi is stored as the integer value of its
        // enum.
        table.SetFldValue("UseDateObj", option.UseDateObj ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("UseTreeObj", option.UseTreeObj ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("UsePicObj", option.UsePicObj ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("TimeOnWork", option.TimeOnWork ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("TimeOnReport", option.TimeOnReport ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("ShowField", option.ShowField, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("QryAutoFill", option.QryAutoFill ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("WaQuicken", option.WaQuicken ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("ShowDoneWi", (int)option.ShowDoneWi, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("WiDateUnit", option.WiDateUnit, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("WiDateNum", option.WiDateNum, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("MultiPage", option.MultiPage ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("PageSize", option.PageSize, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("DftBanner", option.DftBanner, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("DisplayHomePage", option.DisplayHomePage ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("DisplayTitleBar", option.DisplayTitleBar ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("PrimaryTitle", option.PrimaryTitle, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("PrimaryContentType", option.PrimaryContentType, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("PrimaryContent", option.PrimaryContent, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("DisplayAssistant", option.DisplayAssistant ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("AssistantTitle", option.AssistantTitle, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("AssistantContentType", option.AssistantContentType, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("AssistantContent", option.AssistantContent, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("TodoOrderBy", option.TodoOrderBy, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("TodoOrd", option.TodoOrd, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("DataOption", option.DataOption, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("ShowSubDirFile", option.ShowSubDirFile ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("ShowRecentUse", option.ShowRecentUse ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("RecentUseNum", option.RecentUseNum, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("ShowTodo", option.ShowTodo ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("ShowDoing", option.ShowDoing ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("ShowOffLineFillIn", option.ShowOffLineFillIn ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("ShowQuickFillInWeb", option.ShowQuickFillInWeb ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("MbFirstPage", option.MbFirstPage, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("NoticeByMail", option.NoticeByMail, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("NoticeBySm", option.NoticeBySm, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("NoticeByIm", option.NoticeByIm, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("GridStyle", option.GridStyle, row, false, null, Enum_FldValueState.normal, true, false, true);
        table.SetFldValue("CloseBookAutoRefresh", option.CloseBookAutoRefresh ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
    }

    /// <summary>
    /// Refills the table values from m_curUser with every optional flag off and row 0. Before Save
    /// first runs, m_curUser is the empty ESUser created with the field.
    /// </summary>
    protected override void SetBO_()
    {
        this.dzg(this.m_curUser, false, false, 0, false, false);
    }
    /// <summary>
    /// Holds the user that Save is writing. SetBO_ reads this field, so Save assigns it before
    /// filling the tables.
    /// </summary>
    private ESUser m_curUser = new ESUser();

    public ESUserRepo()
    {
        this.Init_();
    }

    /// <summary>
    /// Looks up the default department by key: "_out" for outer users and "_root" for others. In a
    /// database whose name is "essystem" in any letter case, "_groot" is used instead of "_root".
    /// The lookup runs in this repo's transaction, and 0 is returned when no department has that
    /// key.
    /// </summary>
    private int GetDefaultDeptId(bool isOuter = false)
    {
        string str = isOuter ? "_out" : "_root";
        if ((str == "_root") && (base.m_oDba.db.ToLower() == "essystem"))
        {
            str = "_groot";
        }
        ESDeptRepo repo = new ESDeptRepo();
        repo.JoinTrans(base.m_oDba);
        ESDept one = repo.GetOne(str, false);
        if (one == null)
        {
            return 0;
        }
        return one.Id;
    }

    /// <summary>
    /// Sets OpenId on every main row whose UserLogin equals loginName, using a filtered update that
    /// writes only the OpenId field. The value is staged on row 0 and read from there by
    /// UpdateByFilter.
    /// </summary>
    public bool SaveOpenId(string loginName, string openId)
    {
        base.ClearErr();
        base.ClearValuesAndFilter();
        base.MainTable.SetFldValue("OpenId", openId, 0, false, null, Enum_FldValueState.normal, true, false, true);
        base.MainTable.SetFilter("UserLogin", loginName, "=", null);
        // On failure the main table's error is copied to this repo so that callers can read it
        // from ErrInfo.
        if (!base.MainTable.UpdateByFilter("OpenId", -1))
        {
            this.SetErr(base.MainTable.ErrInfo);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Works like SaveOpenId but for the WxUserId field. It writes to every row whose UserLogin
    /// matches loginName.
    /// </summary>
    public bool SaveWxUserId(string loginName, string WxUserId)
    {
        base.ClearErr();
        base.ClearValuesAndFilter();
        base.MainTable.SetFldValue("WxUserId", WxUserId, 0, false, null, Enum_FldValueState.normal, true, false, true);
        base.MainTable.SetFilter("UserLogin", loginName, "=", null);
        if (!base.MainTable.UpdateByFilter("WxUserId", -1))
        {
            this.SetErr(base.MainTable.ErrInfo);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Adds or updates one user inside a transaction, joining dba's transaction when one is given.
    /// A user is new when Id is 0 or ExistsInDB is false. Optional flags choose which sub tables
    /// are written: roles and reg info for both paths, and the manager table only on update. Any
    /// exception sets an error and returns false. EndTrans always runs in the finally block.
    /// </summary>
    public bool Save(ref ESUser x, bool withMgr = false, bool withRegInfo = false, bool withRoles = false, IDBAccessor dba = null, ESAddPropSettings addPropSettings = null, bool synchronousUser = true)
    {
        ESSysLogRepo repo;
        ESLogItem item;
        string str;
        string str2;
        bool flag;
        if (dba != null)
        {
            base.JoinTrans(dba);
        }
        bool b = false;
        try
        {
            this.BeginTrans(ref b);
            // The new password is checked before a new id is assigned. For a new user the id 0 is
            // passed, so CheckNewPassword applies the login rules but skips the history check.
            if (x.dua && !this.CheckNewPassword(x.gwl, ((x.Id == 0) || !x.ExistsInDB) ? 0 : x.Id))
            {
                return false;
            }
            // The same new-user test as in the password check. It is kept in flag3 and reused
            // below for the fill, the add-prop save, the choice between Add and Update, and the
            // sync call.
            bool flag3 = (x.Id == 0) || !x.ExistsInDB;
            if (flag3)
            {
                if (x.Id == 0)
                {
                    // An existing Id is kept even when the row is not yet in the database. Only Id
                    // 0 draws a fresh number from the user id sequence.
                    x.Id = DBHelper.GetSysId(base.m_oDba, CESEnum_SysId.SysIdUserId, 1);
                }
                // A new user sorts by its id. For example, the user given id 120 gets OrdNum 120.
                x.OrdNum = x.Id;
                if (x.DeptId == 0)
                {
                    x.DeptId = this.GetDefaultDeptId(x.IsOuter);
                }
                // Empty WxUserId and DingUserId default to the login name.
                if (string.IsNullOrEmpty(x.WxUserId))
                {
                    x.WxUserId = x.Login;
                }
                if (string.IsNullOrEmpty(x.DingUserId))
                {
                    x.DingUserId = x.Login;
                }
                // New users always start with mail, SMS and IM notices on, whatever the caller set
                // in Options.
                x.Options.NoticeByMail = true;
                x.Options.NoticeBySm = true;
                x.Options.NoticeByIm = true;
            }
            // The password check above loads a stored user into this same object through GetOne.
            // So m_curUser is set and the values are cleared only after it, right before dzg
            // writes the new user's values.
            this.m_curUser = x;
            this.ClearValues();
            this.dzg(x, withRegInfo, withMgr, 0, flag3, false);
            // Extra properties are saved before the main record. If that fails, Save returns
            // false, and EndTrans in the finally block then runs without a commit.
            if (addPropSettings != null)
            {
                flag = this.ead(x.AddProp, x.Id, addPropSettings, flag3, dba);
                if (!flag)
                {
                    return false;
                }
            }
            // bsTables is a comma list of sub tables for Add or Update to write. For example, an
            // update with withMgr and withRoles gives "ES_UserMgr,ES_UserRole,ES_UserRole_Dept".
            string bsTables = "";
            if (flag3)
            {
                bsTables = withRegInfo ? "ES_UserRegInfo" : "";
                if (withRoles)
                {
                    Pubfunc.f_appItemToList("ES_UserRole", ref bsTables, ",", false);
                }
                if (withRoles)
                {
                    Pubfunc.f_appItemToList("ES_UserRole_Dept", ref bsTables, ",", false);
                }
                // The add action is logged whether or not Add succeeded, and only then is the
                // result checked.
                flag = this.Add(false, bsTables, true);
                string[] args = new string[] { x.Name };
                item = new ESLogItem(this.GetErrMsg(0x44f, new string[0]), this.GetErrMsg(0x471, args), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                DBHelper.LogAction(item, base.m_oDba, base.m_oConnState);
                if (!flag)
                {
                    return false;
                }
            }
            else
            {
                // Here the list is built by hand. The manager table is included only on this
                // update path.
                bsTables = withMgr ? "ES_UserMgr" : "";
                if (withRegInfo)
                {
                    if (bsTables != "")
                    {
                        bsTables = bsTables + ",";
                    }
                    bsTables = bsTables + "ES_UserRegInfo";
                }
                if (withRoles)
                {
                    Pubfunc.f_appItemToList("ES_UserRole", ref bsTables, ",", false);
                }
                if (withRoles)
                {
                    Pubfunc.f_appItemToList("ES_UserRole_Dept", ref bsTables, ",", false);
                }
                flag = this.Update(false, bsTables, false, "");
                if (!flag)
                {
                    return false;
                }
                // This name test is case-sensitive, unlike the one in GetDefaultDeptId. When it
                // matches, the log entry goes through a separate ESSysLogRepo connected with
                // this.st rather than through LogAction on the current accessor.
                if (base.m_oDba.db == "ESSystem")
                {
                    repo = new ESSysLogRepo();
                    repo.Connect(this.st, "", "");
                    string[] textArray2 = new string[] { x.Name };
                    repo.Add(new ESLogItem(this.GetErrMsg(0x451, new string[0]), this.GetErrMsg(0x472, textArray2), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, ""));
                }
                else
                {
                    string[] textArray3 = new string[] { x.Name };
                    item = new ESLogItem(this.GetErrMsg(0x451, new string[0]), this.GetErrMsg(0x472, textArray3), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                    DBHelper.LogAction(item, base.m_oDba, base.m_oConnState);
                }
            }
            // eao runs inside the transaction, before the commit, so it is part of the same unit
            // of work as the save.
            if (synchronousUser)
            {
                this.eao(x, flag3, true, false);
            }
            flag = this.CommitTrans(ref b);
            if (flag)
            {
                x.__n517a53d11601961337305597();
            }
            // Only active users (AccState 0) with no mail account are given one, and only when the
            // mail config file is present. The user is already committed at this point, so a false
            // return here leaves the saved user in place.
            if (string.IsNullOrEmpty(x.MailAccount) && (x.AccState == 0) && this.MailConfigExists())
            {
                str = "";
                str2 = "";
                bool flag4 = this.CreateMailAccount(x.Id, ref str, ref str2);
                if (flag4)
                {
                    base.MainTable.SetFldValue("MailAccount", str, 0, false, null, Enum_FldValueState.normal, true, false, true);
                    base.MainTable.SetFldValue("MailAccountPwd", str2, 0, false, null, Enum_FldValueState.normal, true, false, true);
                    // The new account and password are written to main row 0 in a second short
                    // transaction. The same values are then copied back to x.
                    this.BeginTrans(ref b);
                    base.MainTable.Update2DB(-1, "", "");
                    this.CommitTrans(ref b);
                    x.MailAccount = str;
                    x.MailAccountPwd = str2;
                }
                else
                {
                    return false;
                }
            }
            return flag;
        }
        catch (Exception exception)
        {
            this.SetErr(exception);
            this.SetErr("Error in ESUserRepo.Save: " + exception.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(b);
        }
    }

    /// <summary>
    /// The mail config counts as present when ServerIni returns non-empty text for the config file.
    /// </summary>
    private bool MailConfigExists()
    {
        string str = ServerIni._GetIniFile("huaweiConfig.xml");
        return !string.IsNullOrEmpty(str);
    }

    /// <summary>
    /// Builds the account name and a password, then asks a remote mail service to create the
    /// account. The results go back through the two ref parameters.
    /// </summary>
    private bool CreateMailAccount(int userId, ref string mailAccount, ref string mailAccountPwd)
    {
        string clientSecret = Pubfunc.MD5_Str1("<CLIENT_SECRET>");
        string timeStamp = Pubfunc.GetTimeStamp();
        // The account name is the lowercased database name, an underscore and the user id. For
        // example, database "Sales" and user 42 give "sales_42" before the domain suffix.
        mailAccount = (base.m_oConnState.db.ToString() + "_" + userId.ToString()).ToLower() + "@mail.example";
        // The password ends with ten digits from a cryptographic random generator, so it cannot
        // be worked out from the time the user was created.
        byte[] rnd = new byte[8];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
        mailAccountPwd = "<PASSWORD_PREFIX>" + (BitConverter.ToUInt64(rnd, 0) % 10000000000UL).ToString("D10");
        // The request is signed by hashing the query text with the timestamp and the hashed client
        // secret appended. The same timestamp is then sent in the URL.
        string signature = string.Format("action=createUser&appid=<APP_ID>&email={0}&time={1}{2}", mailAccount, timeStamp, clientSecret);
        signature = Pubfunc.MD5_Str1(signature);
        string acturl = string.Format("https://www.cndnsapi.com/email/clientmanagement?action=createUser&appid=<APP_ID>&sign={0}&time={1}", signature, timeStamp);
        // The JSON body is built by string concatenation, so the account and password go into it
        // unescaped.
        string parms = "{\"domain\":\"mail.example\",\"email\":\"" + mailAccount + "\",\"password\":\"" + mailAccountPwd + "\",\"size\":\"0\"}";
        string posturl = "";

        // The return value of PostJson is not used. The outcome is judged only from the response
        // text.
        PostJson(acturl, parms, ref posturl, "post");
        bool flag = false;
        // An empty response is treated as success. A non-empty one is parsed as JSON, and
        // "success" must read "true", or else "message" becomes error -1775 and false is returned.
        if (!string.IsNullOrEmpty(posturl))
        {
            JObject obj2 = (JObject)JsonConvert.DeserializeObject(posturl);
            flag = obj2["success"].ToString() == "true";
            if (!flag)
            {
                this.SetErr(obj2["message"].ToString(), -1775, CESEnum_ErrType.Customed);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Sends pStr as a UTF-8 JSON body to strURL and reads the whole reply as UTF-8 into returnStr.
    /// On an exception, returnStr holds the exception message instead.
    /// </summary>
    private static bool PostJson(string strURL, string pStr, ref string returnStr, string Method = "post")
    {
        try
        {
            returnStr = "";
            Encoding encoding = Encoding.UTF8;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strURL);
            request.Accept = "text/html,application/xhtml+xml,application/json,*/*";
            request.ContentType = "application/json";
            // The method name is sent in upper case, so the default "post" goes out as POST.
            request.Method = Method.ToUpper().ToString();
            byte[] bytes = encoding.GetBytes(pStr);
            // ContentLength has to be set before the request stream is written, and it counts
            // bytes, not characters.
            request.ContentLength = bytes.Length;
            request.GetRequestStream().Write(bytes, 0, bytes.Length);
            using (StreamReader reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), Encoding.UTF8))
            {
                returnStr = reader.ReadToEnd();
            }
            // The result is true only when the reply is empty. Callers in this class read
            // returnStr instead.
            return string.IsNullOrEmpty(returnStr);
        }
        catch (Exception exception)
        {
            returnStr = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks a new password against the login rule and, for an existing user, against that user's
    /// recent password history. loginUserId 0 skips the history check. A missing user, a missing
    /// rule, a rule failure or a history match sets an error and returns false.
    /// </summary>
    private bool CheckNewPassword(string pwd, int loginUserId)
    {
        bool flag = false;
        ESGlobalSafeRepo repo = new ESGlobalSafeRepo();
        // For a new user, the rule repo joins this repo's transaction. For an existing user, the
        // user is loaded first, and that load replaces this object's values and filter.
        if (loginUserId == 0)
        {
            repo.JoinTrans(base.m_oDba);
        }
        else
        {
            ESUser one = this.GetOne(loginUserId, null, false, false, false, false, null);
            if (one == null)
            {
                return false;
            }
            // A user with LinkId above 0 has its login rule and password history read from the
            // ESSystem database through a separate connection.
            if (one.LinkId > 0)
            {
                flag = true;
                repo.Connect(base.m_oConnState, "ESSystem", "");
            }
            else
            {
                repo.JoinTrans(base.m_oDba);
            }
        }
        CESType_LoginRule loginRule = repo.GetLoginRule();
        if (loginRule == null)
        {
            this.SetErr(repo.ErrInfo);
            return false;
        }
        if (!loginRule.CheckLoginPwd(pwd))
        {
            this.SetErr(loginRule.ErrInfo);
            return false;
        }
        string oldPwd = "";
        // PwdCycle 0 turns the history check off. Otherwise, only the newest PwdCycle entries are
        // compared.
        if ((loginRule.PwdCycle != 0) && (loginUserId != 0))
        {
            BOTable table = base.SubTable("ES_UserPwdHis");
            if (flag)
            {
                table.Connect(this.st, "ESSystem", "", "");
            }
            table.ClearValuesAndFilter();
            table.SetFilter("UserId", loginUserId, "=", null);
            // Rows come newest first by CreTime. With PwdCycle 3 and five stored passwords, only
            // the three most recent are compared, each by its own stored PwdType.
            IESRecordset rs = table.GetRs(false, "", "CreTime desc", 0, false, false, false);
            int rowCount = rs.rowCount;
            if (rowCount > loginRule.PwdCycle)
            {
                rowCount = loginRule.PwdCycle;
            }
            if (rowCount > 0)
            {
                for (int i = 0; i < rowCount; i++)
                {
                    CESEnum_PwdType pwdType = (CESEnum_PwdType)rs.get_fieldsInt("PwdType", 0);
                    oldPwd = rs.get_fieldsText("Pwd", "");
                    if (ESUser1.edj(pwd, oldPwd, pwdType))
                    {
                        this.SetErr(this.GetErrMsg(0x467, new string[0]), CESEnum_ErrType.Customed, "");
                        return false;
                    }
                    rs.MoveNext();
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Deletes the users in a comma list of ids, in batches of at most 2000 (0x7d0). Ids blocked by
    /// RestrictDeleteKeys are skipped, and their names go to failNames. Deleted ids are appended to
    /// IdsDeleted, and at the end they are removed from auth scope lists.
    /// </summary>
    public bool Delete_n(string IdsToDelete, ref string IdsDeleted, ref string failNames, bool synchronousUser = true)
    {
        if (IdsToDelete == "")
        {
            return true;
        }
        // An empty string returns true at once. Other input is split without dropping empty
        // entries, and DeleteBatch skips the empty ones.
        string[] strArray = IdsToDelete.Split(new char[] { ',' });
        string[] ids = new string[0x7d0];
        int num = 0;
        for (int i = 0; i < strArray.Length; i++)
        {
            ids[num] = strArray[i];
            // A batch is sent when slot 1999 is filled or the last id is reached. For 4500 ids,
            // that happens at indexes 1999, 3999 and 4499, giving batches of 2000, 2000 and 500.
            if ((num == 0x7cf) || (i == (strArray.Length - 1)))
            {
                if (!this.DeleteBatch(ids, ref IdsDeleted, ref failNames, synchronousUser))
                {
                    return false;
                }
                // num is set to -1 so the increment below makes it 0 for the next batch. The array
                // is cleared so leftover ids from the last batch read as empty slots.
                num = -1;
                Array.Clear(ids, 0, ids.Length);
            }
            num++;
        }
        // IdsDeleted holds every batch's ids plus anything the caller passed in, so auth scope
        // cleanup runs once over the full list.
        this.RemoveUsersFromAuthScope(IdsDeleted);
        return true;
    }

    /// <summary>
    /// Deletes one batch of ids. Empty slots in the array are ignored. A batch whose first slot is
    /// empty returns true without deleting anything.
    /// </summary>
    private bool DeleteBatch(string[] ids, ref string IdsDeleted, ref string failNames, bool synchronousUser = true)
    {
        try
        {
            base.ClearFilter();
            if (string.IsNullOrEmpty(ids[0]))
            {
                return true;
            }
            base.MainTable.SetFilter("UserId", int.Parse(ids[0]), "in", null);
            for (int i = 1; i < ids.Length; i++)
            {
                if (!string.IsNullOrEmpty(ids[i]))
                {
                    base.MainTable.AddValue2Filter("UserId", int.Parse(ids[i]));
                }
            }
            // RestrictDeleteKeys runs against an "in" filter of every id in the batch. It returns
            // the keys that must not be deleted and adds their UserName values to failNames.
            string mainKeys = base.RestrictDeleteKeys(ref failNames, "UserName", ",");
            base.ClearFilter();
            bool flag = true;
            for (int j = 0; j < ids.Length; j++)
            {
                // Ids are compared with commas around both sides, so id 2 does not match inside
                // "12". With mainKeys "5,12", the test looks for ",2," in ",5,12," and finds
                // nothing, so user 2 is deleted.
                if (!string.IsNullOrEmpty(ids[j]) && (("," + mainKeys + ",").IndexOf("," + ids[j] + ",") < 0))
                {
                    if (flag)
                    {
                        base.MainTable.SetFilter("UserId", int.Parse(ids[j]), "in", null);
                        flag = false;
                    }
                    else
                    {
                        base.MainTable.AddValue2Filter("UserId", int.Parse(ids[j]));
                    }
                    if (IdsDeleted != "")
                    {
                        IdsDeleted = IdsDeleted + ",";
                    }
                    IdsDeleted = IdsDeleted + ids[j].ToString();
                }
            }
            // ean gets the whole IdsDeleted text, which includes ids from earlier batches.
            if (synchronousUser)
            {
                this.ean(IdsDeleted);
            }
            // The delete runs on the second "in" filter, which holds only the ids that passed the
            // restriction check.
            return this.Delete(true, true, false);
        }
        catch (Exception exception)
        {
            this.SetErr(exception);
            return false;
        }
    }

    /// <summary>
    /// Deletes one user by id in its own transaction, together with the ean call, auth scope
    /// cleanup and a log entry. A user that is not found returns true. A failed read or delete
    /// returns false.
    /// </summary>
    public bool Delete(int id, IDBAccessor dba = null)
    {
        ESLogItem item;
        bool b = false;
        try
        {
            base.MainTable.SetFilter("UserId", id, "=", null);
            // Besides the basic main fields, only UserName is read. It is needed for the log
            // message after the row is gone.
            if (!base.MainTable.GetOne(this.BasicFldsOfMain() + ",UserName", false))
            {
                return false;
            }
            // An id with no row is not an error. The method returns true before any transaction
            // starts.
            if (base.MainTable.RecordNum == 0)
            {
                return true;
            }
            string fldText = base.MainTable.GetFldText("UserName", 0);
            this.BeginTrans(ref b);
            if (!this.Delete(false, false, true))
            {
                return false;
            }
            this.ean(id.ToString());
            this.RemoveUsersFromAuthScope(id.ToString());
            string[] args = new string[] { fldText };
            item = new ESLogItem(this.GetErrMsg(0x454, new string[0]), this.GetErrMsg(0x473, args), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
            DBHelper.LogAction(item, base.m_oDba, base.m_oConnState);
            return this.CommitTrans(ref b);
        }
        catch (Exception exception)
        {
            this.SetErr(exception);
            return false;
        }
        finally
        {
            this.EndTrans(b);
        }
    }

    /// <summary>
    /// Removes the given comma-separated user ids from the UserIds list of every ES_WftAuthScope
    /// row with ScopeType 3. A row whose list becomes empty is deleted. Other rows get the shorter
    /// list and a new UpdTime. Any exception is passed on through ThrowError.
    /// </summary>
    private void RemoveUsersFromAuthScope(string ids)
    {
        bool b = false;
        try
        {
            this.BeginTrans(ref b);
            string cmdText = string.Format("select tId,UserIds from ES_WftAuthScope Where ScopeType = {0}", 3.ToString());
            IESRecordset rs = base.m_oDba.ExecQuery(cmdText, null, null);
            for (int i = 0; i < rs.rowCount; i++)
            {
                if (!string.IsNullOrEmpty(rs.get_fieldsText(1, null)))
                {
                    bool flag = false;
                    char[] separator = new char[] { ',' };
                    string[] strArray = ids.Split(separator);
                    // The stored list is wrapped in commas so each id can be matched as a whole
                    // entry. For example, "4,9,15" becomes ",4,9,15," before the ids are replaced.
                    string str2 = "," + rs.get_fieldsText(1, null) + ",";
                    for (int j = 0; j < strArray.Length; j++)
                    {
                        if (str2.Contains("," + strArray[j] + ","))
                        {
                            // Each match collapses to a single comma. Removing 9 turns ",4,9,15,"
                            // into ",4,15,", and trimming then gives "4,15".
                            str2 = str2.Replace("," + strArray[j] + ",", ",");
                            flag = true;
                        }
                    }
                    if (flag)
                    {
                        char[] trimChars = new char[] { ',' };
                        string userIds = str2.Trim(trimChars);
                        int num3 = rs.get_fieldsInt(0, 0);
                        string cmdTexts = "";
                        // If only commas are left, for example ",9," becomes "," after removing 9,
                        // the trim gives "" and the row is deleted. InsertData2_d_ is called with
                        // the same row condition before that delete runs.
                        if (string.IsNullOrEmpty(userIds))
                        {
                            cmdTexts = string.Format("delete ES_WftAuthScope where tId ={0} and ScopeType = '{1}' ", num3, 3.ToString());
                            DBHelper.InsertData2_d_(base.m_oDba, this.st, "", "ES_WftAuthScope", "ES_WftAuthScope", string.Format("tId ={0} and ScopeType = {1}", num3, 3.ToString()), null);
                        }
                        else
                        {
                            // Single quotes in the list are doubled because the value is placed
                            // inside a quoted SQL literal.
                            cmdTexts = string.Format("update ES_WftAuthScope set UserIds = '{0}', UpdTime=getdate() where tId = {1} and ScopeType = {2}", userIds.Replace("'", "''"), num3, 3.ToString());
                        }
                        base.m_oDba.ExecSql(ref cmdTexts, null, null, false, null);
                    }
                }
                rs.MoveNext();
            }
            this.CommitTrans(ref b);
        }
        catch (Exception exception)
        {
            base.ThrowError(exception.Message);
        }
        finally
        {
            this.EndTrans(b);
        }
    }

    /// <summary>
    /// Reads one main record with the current filter. ES_v_DeptOrg is always joined, and the
    /// sysrole, dept-admin and option tables are added by flag. Zero rows count as failure: error
    /// 0x455 is set with the base error text and number, such as "timeout(5)", or 0x46b when the
    /// base error text is empty.
    /// </summary>
    private bool LoadMainRecord(IDBAccessor dba = null, bool readFlag = false, bool withSysRole = false, bool withChargeDept = false, bool withOption = false, string mainFlds = "")
    {
        try
        {
            if (dba != null)
            {
                base.JoinTrans(dba);
            }
            string strMainFlds = "ES_v_DeptOrg";
            if (withSysRole)
            {
                strMainFlds = strMainFlds + ",ES_v_UserSysRole";
            }
            if (withChargeDept)
            {
                strMainFlds = strMainFlds + ",ES_v_DeptAdmin";
            }
            if (withOption)
            {
                strMainFlds = strMainFlds + ",ES_UserOption";
            }
            if (!base.GetOne(readFlag, strMainFlds, mainFlds, true, false))
            {
                return false;
            }
            if (base.MainTable.RecordNum == 0)
            {
                if (base.ErrInfo.ErrDescription != "")
                {
                    this.SetErr(0x455, new string[] { base.ErrInfo.ErrDescription + "(" + base.ErrInfo.ErrNumber + ")" });
                }
                else
                {
                    this.SetErr(0x46b, new string[0]);
                }
                return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            this.SetErr(exception);
            return false;
        }
    }

    /// <summary>
    /// Loads the main record, builds an ESUser from row 0 with dyw, then optionally adds the UI
    /// lists and extra properties. It returns null on any failure, with the error set.
    /// </summary>
    private ESUser LoadUser(IDBAccessor dba = null, bool readFlag = false, bool withSysRole = false, bool withUiCustom = false, bool withChargeDept = false, bool withOption = false, string mainFlds = "", ESAddPropSettings addPropSettings = null)
    {
        try
        {
            if (!this.LoadMainRecord(dba, readFlag, withSysRole, withChargeDept, withOption, mainFlds))
            {
                return null;
            }
            ESUser u = new ESUser();
            u = this.dyw(0, withSysRole, false, withChargeDept, withOption);
            if (withUiCustom)
            {
                this.RefreshUiCustom(ref u);
            }
            if (addPropSettings != null)
            {
                u.AddProp = this.GetAddProp(u.Id, addPropSettings);
            }
            return u;
        }
        catch (Exception exception)
        {
            this.SetErr(exception);
            return null;
        }
    }

    /// <summary>
    /// Finds a user by numeric id after clearing both values and filter.
    /// </summary>
    public ESUser GetOne(int userId, IDBAccessor dba = null, bool withSysRole = false, bool withUiCustom = false, bool withChargeDept = false, bool withOption = false, ESAddPropSettings addPropSettings = null)
    {
        base.ClearValuesAndFilter();
        base.MainTable.SetFilter("UserId", userId, "=", null);
        return this.LoadUser(dba, false, withSysRole, withUiCustom, withChargeDept, withOption, "", addPropSettings);
    }

    /// <summary>
    /// Finds a user by UserName (esbyname) or UserLogin (esByNo). Any other keyName sets no filter,
    /// so the load runs on the cleared filter.
    /// </summary>
    public ESUser GetOne(string nameOrLogin, CESEnum_KeyName keyName, IDBAccessor dba = null, bool withSysRole = false, bool withUiCustom = false, bool withChargeDept = false, bool withOption = false, string mainFlds = "")
    {
        base.ClearValuesAndFilter();
        switch (keyName)
        {
            case CESEnum_KeyName.esbyname:
                base.MainTable.SetFilter("UserName", nameOrLogin, "=", null);
                break;

            case CESEnum_KeyName.esByNo:
                base.MainTable.SetFilter("UserLogin", nameOrLogin, "=", null);
                break;
        }
        return this.LoadUser(dba, false, withSysRole, withUiCustom, withChargeDept, withOption, mainFlds, null);
    }

    /// <summary>
    /// Finds a user by a chosen field. Unlisted filter types fall back to UserLogin. Only the
    /// filter is cleared, not the values. Unlike the other overloads, this one calls the base
    /// GetOne directly, so the zero-row error of LoadMainRecord is not applied.
    /// </summary>
    public ESUser GetOne(string info, CESEnum_UserFilterType type)
    {
        base.ClearFilter();
        string fldname = "UserLogin";
        switch (type)
        {
            case CESEnum_UserFilterType.userName:
                fldname = "UserName";
                break;

            case CESEnum_UserFilterType.mobilePhone:
                fldname = "MobilePhone";
                break;

            case CESEnum_UserFilterType.email:
                fldname = "Email";
                break;

            case CESEnum_UserFilterType.openId:
                fldname = "OpenId";
                break;
        }
        base.MainTable.SetFilter(fldname, info, "=", null);
        if (base.GetOne(false, "", "", true, false))
        {
            return this.dyw(0, false, false, false, false);
        }
        return null;
    }

    /// <summary>
    /// Returns the user's most recent new cases as an XML string, newest RecNo first, optionally
    /// only web-fillable ones. UserId is first written to main row 0 for user uId before the sub
    /// table is read. A failed read throws ESProgException.
    /// </summary>
    public string GetRecentNewCase(int uId, int recentUseNum, bool onlyWebFillable)
    {
        base.ClearErr();
        base.MainTable.SetFldValue("UserId", uId, uId, 0, null, Enum_FldValueState.normal, true, false);
        BOTable table = base.SubTable("ES_v_RecentNewCase");
        table.ClearValuesAndFilter();
        table.SetFilter("UserId", uId, "=", null);
        if (onlyWebFillable)
        {
            table.SetFilter("WebFillable", 1, "=", null);
        }
        // A recentUseNum of 0 or less falls back to 10 rows.
        if (!table.GetList(false, "", "RecNo desc", false, (recentUseNum <= 0) ? 10 : recentUseNum, false))
        {
            throw new ESProgException(table.ErrDescription);
        }
        string xmlStr = "";
        this.dzb(ref xmlStr, 0);
        return xmlStr;
    }

    /// <summary>
    /// Refreshes three UI lists on u, reading each through its own sub table filtered by u.Id. The
    /// lists are the 10 most recently opened templates, the recent new cases limited by
    /// RecentUseNum (or 10 when that is 0 or less), and the new-report bar ordered by RtNo.
    /// </summary>
    public bool RefreshUiCustom(ref ESUser u)
    {
        try
        {
            base.MainTable.SetFldValue("UserId", u.Id, u.Id, 0, null, Enum_FldValueState.normal, true, false);
            BOTable table = base.SubTable("ES_v_RecentOpenTmp");
            table.ClearValuesAndFilter();
            table.SetFilter("UserId", u.Id, "=", null);
            // A failed read in any of the three steps throws. The exception is caught below and
            // turned into an error with a false result, and steps already applied to u are kept.
            if (!table.GetList(false, "", "RecNo desc", false, 10, false))
            {
                throw new ESProgException(table.ErrDescription);
            }
            this.dza(ref u, 0);
            table = base.SubTable("ES_v_RecentNewCase");
            table.ClearValuesAndFilter();
            table.SetFilter("UserId", u.Id, "=", null);
            if (!table.GetList(false, "", "RecNo desc", false, (u.Options.RecentUseNum <= 0) ? 10 : u.Options.RecentUseNum, false))
            {
                throw new ESProgException(table.ErrDescription);
            }
            this.dzb(ref u, 0);
            table = base.SubTable("ES_NewRepBar");
            table.ClearValuesAndFilter();
            table.SetFilter("UserId", u.Id, "=", null);
            // A limit of 0 is passed here, unlike the fixed or option-based limits of the two
            // lists above.
            if (!table.GetList(false, "", "RtNo", false, 0, false))
            {
                throw new ESProgException(table.ErrDescription);
            }
            this.dzc(ref u, 0);
            return true;
        }
        catch (Exception exception)
        {
            this.SetErr(exception);
            return false;
        }
    }
}
