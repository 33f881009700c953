/*
 * Tests the settings repositories (home, protection, system, application and global rules) against
 * the ESSystem, ESApp and per-application ESA_ databases. Each helper returns a newly connected
 * repo. Tests take a new one before a step whose ErrNumber or ErrDescription they read, so earlier
 * calls leave nothing behind. Several tests insert fixed ids and skip conflicting rows, or reset
 * columns afterwards, so reruns and other tests see the same start state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ESCore3;
using ObraVan;
using united;
using Xunit;

[Collection("db")]
public class SettingsAndApplicationTests
{
    /// <summary>
    /// Points the state at db and sets loginInfo.feature to 1 before Connect. The NFSEnable check
    /// below shows that GetOne's result depends on that feature.
    /// </summary>
    private static ESHomeRepo Home(string db = "ESApp")
    {
        var repo = new ESHomeRepo();
        CESTypeConnState st = Db.St;
        st.db = db;
        st.loginInfo.feature = 1;
        repo.Connect(st);
        return repo;
    }

    [Fact]
    public void HomeSettingsAreSavedAndRead()
    {
        ESHomeRepo repo = Home();
        ESHome h = repo.GetOne();
        // The message-taking Assert.True is used so that a null result shows ErrDescription.
        Assert.True(h != null, repo.ErrDescription);
        Assert.Equal(1, h.Id);
        Assert.NotEqual("", h.WebApiAppKey);
        h.AttLimit = "2K";
        h.DirectSql = true;
        h.NFSEnable = true;
        h.UiOption.PageSize = 40;
        h.UiOption.GridStyle = "g1";
        repo = Home();
        Assert.True(repo.Save(h), repo.ErrDescription);
        ESHome read = Home().GetOne();
        Assert.Equal("2K", read.AttLimit);
        Assert.Equal(40, read.UiOption.PageSize);
        Assert.Equal("g1", read.UiOption.GridStyle);
        Assert.True(read.DirectSql);
        Assert.True(read.NFSEnable);
        // A saved home setting leaves an ES_Log row with FuncName '55601'.
        Assert.False(Db.Query("select 1 from ES_Log where FuncName = '55601'").eof);

        var noFeature = new ESHomeRepo();
        noFeature.Connect(Db.St);
        // Without the feature set, GetOne reports NFSEnable as false even though it was saved as
        // true. GetOne(false) returns the stored value.
        Assert.False(noFeature.GetOne().NFSEnable);
        Assert.True(noFeature.GetOne(false).NFSEnable);
    }

    [Fact]
    public void WebApiKeysAreNewEachTimeAndTheTokenIsStored()
    {
        var h = new ESHome();
        string k1 = h.CreateAppKey(), k2 = h.CreateAppKey();
        // Each key has 32 characters and a new one is made on each call, as is each secret.
        Assert.Equal(32, k1.Length);
        Assert.NotEqual(k1, k2);
        Assert.NotEqual(h.CreateAppSecret(), h.CreateAppSecret());
        ESHomeRepo repo = Home();
        // UpdateToken writes only the token and its expiry, which GetOne returns afterwards.
        Assert.True(repo.UpdateToken("tok1", new DateTime(2030, 1, 1)), repo.ErrDescription);
        ESHome read = Home().GetOne();
        Assert.Equal("tok1", read.WebApiToken);
        Assert.Equal(new DateTime(2030, 1, 1), read.WebApiTokenExpDate);
    }

    [Fact]
    public void PlatformSettingsAreSavedAndCopiedToAnApplication()
    {
        // The platform settings live in ESSystem and are read with GetOne(false).
        ESHome g = Home("ESSystem").GetOne(false);
        Assert.NotNull(g);
        g.WebUrl = "http://group/";
        ESHomeRepo repo = Home("ESSystem");
        Assert.True(repo.SaveGlobal(g), repo.ErrDescription);
        Assert.Equal("http://group/", Home("ESSystem").GetOne(false).WebUrl);
        Assert.False(Db.Query("select 1 from ES_Log where FuncName = '55601'", "ESSystem").eof);
        Assert.True(Home("ESSystem").SyncGlobalToApp(g, "ESApp"));
    }

    [Fact]
    public void FileLimitsAndBiAddresses()
    {
        var h = new ESHome { AttLimit = "1K" };
        string f = Path.GetTempFileName();
        File.WriteAllBytes(f, new byte[1024]);
        // "1K" allows exactly 1024 bytes. The 1025-byte file below is refused with ErrNumber
        // 55604.
        Assert.True(h.CheckFileLimit(f, "Link", ""));
        File.WriteAllBytes(f, new byte[1025]);
        Assert.False(h.CheckFileLimit(f, "Link", ""));
        Assert.Equal(55604, h.ErrInfo.ErrNumber);
        // The same 1025-byte file passes for type Pic when the explicit limit argument is empty.
        Assert.True(h.CheckFileLimit(f, "Pic", ""));
        // This overload takes a size in bytes and a limit text. 2 MiB exceeds "1M", while 1024
        // bytes does not.
        Assert.False(h.CheckFileLimit(2 * 1024 * 1024, "Pic", "1M"));
        Assert.True(h.CheckFileLimit(1024, "Pic", "1M"));
        // A path with no file is refused.
        Assert.False(h.CheckFileLimit(Path.Combine(Path.GetTempPath(), "no-such-file"), "Pic", "1M"));

        // BIUrl is a JSON array. An entry whose LoginServer equals the argument wins. The entry
        // without LoginServer is used for any other server.
        h.BIUrl = "[{\"BIUrl\":\"http://bi/\"},{\"LoginServer\":\"10.1.1.1\",\"BIUrl\":\"http://bi2/\"}]";
        Assert.Equal("http://bi2/", h.GetBIUrl("10.1.1.1"));
        Assert.Equal("http://bi/", h.GetBIUrl("10.1.1.2"));
        h.BIUrl = "";
        // An empty BIUrl throws instead of returning "".
        Assert.ThrowsAny<Exception>(() => h.GetBIUrl("x"));
    }

    private static ESTmpSafeRepo Safe()
    {
        var repo = new ESTmpSafeRepo();
        repo.Connect(Db.St);
        return repo;
    }

    [Fact]
    public void GlobalProtectionSettingsAreSavedAndTheDeletePasswordChecked()
    {
        ESTmpSafeRepo repo = Safe();
        // The delete password is stored as the SM3 hash of "del", with the type IsSM3 to match.
        Assert.True(repo.Save(true, false, true, false, "", CESEnum_PwdType.IsSM3, DBHelper.SM3_Str("del")), repo.ErrDescription);
        ESTmpSafe s = Safe().GetOne();
        Assert.True(s.DelTmpNeedPwd && s.DelAppNeedPwd && !s.DelTmpDataNeedPwd);
        Assert.True(s.ChkDelPwd("del"));
        Assert.False(s.ChkDelPwd("other"));
        s.DelPwdType = CESEnum_PwdType.MD5;
        // ChkDelPwd hashes the input by DelPwdType. With MD5 chosen, the SM3 value no longer
        // matches, and the lowercase MD5 text of "del" does.
        Assert.False(s.ChkDelPwd("del"));
        s.DelPwd = Pubfunc.MD5_Str("del").ToLower();
        Assert.True(s.ChkDelPwd("del"));
        s.DelPwd = "";
        // An empty stored password accepts any input.
        Assert.True(s.ChkDelPwd("anything"));

        Db.Exec("insert into ES_Application(AppId, AppName, Alias, Db) values (900, 'App', 'app', 'ESApp') on conflict do nothing", "ESSystem");
        Db.Exec("delete from ES_SesLog where SesId = 'safe1'", "ESSystem");
        string pwd = "x";
        repo = Safe();
        // GetPwd fails while no ES_SesLog row exists for the session. The session reaches its
        // application through AppId 900, whose Db is ESApp.
        Assert.False(repo.GetPwd("safe1", ref pwd));
        Db.Exec("insert into ES_SesLog(SesId, AppId, UserId) values ('safe1', 900, 1)", "ESSystem");
        repo = Safe();
        Assert.True(repo.GetPwd("safe1", ref pwd), repo.ErrDescription);
    }

    private static ESSysSettingRepo Sys()
    {
        var repo = new ESSysSettingRepo();
        repo.Connect(Db.St);
        return repo;
    }

    [Fact]
    public void SystemOptionsAreSavedReadAndCachedToFile()
    {
        ESSysSettingRepo repo = Sys();
        cESSysSetting s = repo.GetOption();
        Assert.True(s != null, repo.ErrDescription);
        s.TimeOut = 30;
        s.LoginTitle = "t1";
        s.HasLoginTitle = true;
        s.Ads = "[{\"View\":0},{\"View\":1}]";
        // The message argument reads ErrDescription from repo, not from the new repo that
        // SetOption ran on.
        Assert.True(Sys().SetOption(s), repo.ErrDescription);
        Assert.Equal(30, Sys().GetTimeOut());
        Assert.True(Sys().SaveTimeOutExceptionUsers("<u>7</u>"));
        cESSysSetting read = Sys().GetOption(true);
        Assert.Equal("t1", read.LoginTitle);
        Assert.Equal("<u>7</u>", read.TimeOutExceptionUsers);
        Assert.True(read.HasLoginTitle);
        string file = File.ReadAllText(CustomSetting.UiFile);
        Assert.Contains("\"Title\":\"t1\"", file);
        // The stored Ads JSON is escaped inside a JSON string. Only the entry with View 0 is kept
        // in the file; the one with View 1 is dropped.
        Assert.Contains("\"Ads\":\"[{\\\"View\\\":0}]\"", file);
        Assert.Equal("t1", Sys().GetOne().LoginTitle);
    }

    [Fact]
    public void SmtpImAndShareDocSettingsRoundTrip()
    {
        var smtp = new ESSmtpSetting { UseSmtp = true, SmtpServer = "127.0.0.1", SmtpPort = 2525, UseSSL = true, EmailAddress = "a@b.c", EmailPassword = "p" };
        ESSysSettingRepo repo = Sys();
        Assert.True(repo.SetSmtp(smtp), repo.ErrDescription);
        ESSmtpSetting s = Sys().GetSmtp();
        Assert.Equal(2525, s.SmtpPort);
        Assert.True(s.UseSSL);
        Assert.Equal("a@b.c", s.EmailAddress);

        Assert.True(Sys().SetIm(new ESImSetting { UseIm = true, ImListenPort = 9000, ImConnIpPort = "127.0.0.1:9000", ImFileSend = true }));
        ESImSetting im = Sys().GetIm();
        // ImScreenShot was not set and reads back false.
        Assert.True(im.UseIm && im.ImFileSend && !im.ImScreenShot);
        Assert.Equal(9000, im.ImListenPort);

        Assert.True(Sys().SetShareDoc(new ESShareDocSetting { UseShareDoc = true, ShareDocSvrListenPort = 9100 }));
        Assert.Equal(9100, Sys().GetShareDocSetting().ShareDocSvrListenPort);
        // Saving a default ESShareDocSetting turns sharing off again.
        Assert.True(Sys().SetShareDoc(new ESShareDocSetting()));
        Assert.False(Sys().GetShareDocSetting().UseShareDoc);
        // Setting changes leave an ES_Log row with FuncName '36606' in ESSystem.
        Assert.False(Db.Query("select 1 from ES_Log where FuncName = '36606'", "ESSystem").eof);
    }

    [Fact]
    public void AdministratorPasswordIsCheckedChangedAndReset()
    {
        Db.Exec("update ES_SysInfo set SysPwd = null", "ESSystem");
        // With SysPwd null, the empty password is accepted.
        Assert.True(Sys().CheckPwd(""));
        ESSysSettingRepo repo = Sys();
        Assert.True(repo.SetPwd("", "s3cret"), repo.ErrDescription);
        Assert.True(Sys().CheckPwd("s3cret"));
        // With true as the second argument, CheckPwd takes the lowercase SM3 hash instead of the
        // plain password.
        Assert.True(Sys().CheckPwd(DBHelper.SM3_Str("s3cret").ToLower(), true));
        repo = Sys();
        Assert.False(repo.CheckPwd("wrong"));
        // A wrong password sets ErrNumber 30034.
        Assert.Equal(30034, repo.ErrNumber);
        repo = Sys();
        Assert.False(repo.SetPwd("wrong", "x"));
        // A wrong old password sets ErrNumber 36605. The check after it shows the password was not
        // changed.
        Assert.Equal(36605, repo.ErrNumber);
        Assert.True(Sys().CheckPwd("s3cret"));
        // ForgotPwd reads BaseDirectory + "server.ini"; under the test runner BaseDirectory has no trailing separator.
        string ini = AppDomain.CurrentDomain.BaseDirectory + "server.ini";
        if (!File.Exists(ini)) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini"), ini);
        repo = Sys();
        // ForgotPwd takes the database password from DBHelper.Settings instead of the old
        // administrator password.
        Assert.True(repo.ForgotPwd(DBHelper.Settings.dbPwd, "again"), repo.ErrDescription);
        Assert.True(Sys().CheckPwd("again"));
        Assert.True(Sys().ResetPwd(true));
        // ResetPwd(true) sets the flag that GetOne reports as ResetPwd.
        Assert.True(Sys().GetOne().ResetPwd);
    }

    [Fact]
    public void OperationIntervalsNeedAllSixOperations()
    {
        Assert.True(Sys().SaveSysOpInteval(new Dictionary<int, int> { { 1, 5 }, { 2, 7 } }));
        Dictionary<CESEnum_SysOpInterval, int> d = Sys().GetSysOpInteval();
        // Two ids were saved, yet six entries come back, one for each operation row.
        Assert.Equal(6, d.Count);
        Assert.Equal(7, d[(CESEnum_SysOpInterval)2]);
        Db.Exec("delete from ES_SysOpInterval where OpId = 6", "ESSystem");
        ESSysSettingRepo repo = Sys();
        // With one of the six rows gone, GetSysOpInteval returns null and sets ErrDescription.
        Assert.Null(repo.GetSysOpInteval());
        Assert.NotEqual("", repo.ErrDescription);
        // Putting OpId 6 back keeps the six rows for later runs.
        Db.Exec("insert into ES_SysOpInterval(OpId, Interval) values (6, 0)", "ESSystem");
        Db.Exec("update ES_SysInfo set FWUrl = 'http://127.0.0.1/fw', FWSyscode = 'c1'", "ESSystem");
        Assert.Equal("c1", Sys().GetFW().FWSyscode);
    }

    [Fact]
    public void MobileLoginOptionsAreWrittenForTheWebFolder()
    {
        // GetMbOption copies the login image into the web folder IESWeb and writes the mobile login settings; under the
        // test runner the program directory has no trailing separator, so the copy lands in "<dir>IESWeb".
        string web = AppDomain.CurrentDomain.BaseDirectory + "IESWeb/loginImage";
        // Removing an earlier copy makes the read at the end prove that GetMbOption wrote a new
        // one.
        File.Delete(web);
        Db.Exec("update ES_SysInfo set LoginTitle = 'mb', Version = '9.1', LoginImage = decode('696d67', 'hex')", "ESSystem");
        ESSysSettingRepo repo = Sys();
        Assert.True(repo.GetMbOption(), repo.ErrDescription);
        string json = File.ReadAllText(CustomSetting.MbUiFile);
        Assert.Contains("\"Title\":\"mb\"", json);
        Assert.Contains("\"Version\":\"9.1\"", json);
        // CustomNewsImg is true while LoginImage holds data and false once it is null, as checked
        // at the end.
        Assert.Contains("\"CustomNewsImg\":true", json);
        Assert.Equal("img", File.ReadAllText(web));
        Db.Exec("update ES_SysInfo set LoginImage = null", "ESSystem");
        repo = Sys();
        Assert.True(repo.GetMbOption(), repo.ErrDescription);
        Assert.Contains("\"CustomNewsImg\":false", File.ReadAllText(CustomSetting.MbUiFile));
    }

    private static ESApplicationRepo Apps()
    {
        var repo = new ESApplicationRepo();
        repo.Connect(Db.St);
        return repo;
    }

    /// <summary>
    /// The alias is the lowercased name, the database is "ESA_" plus the name, and files go to the
    /// temp folder.
    /// </summary>
    private static cESApplication NewApp(string name) => new cESApplication { AppName = name, Alias = name.ToLower(), Db = "ESA_" + name, DbPath = Path.GetTempPath() };

    [Fact]
    public void ApplicationsAreCreatedListedAndLookedUp()
    {
        ESApplicationRepo repo = Apps();
        cESApplication app = NewApp("Sales");
        Assert.True(repo.Create(app, false), repo.ErrDescription);
        Assert.True(app.ExistsInDB);
        // The schema name is checked in lowercase because PostgreSQL folds unquoted identifiers to
        // lowercase.
        Assert.False(Db.Query("select 1 from information_schema.schemata where schema_name = 'esa_sales'").eof);
        ESSchemaInstaller.CreateAppDb(app.Db);
        Assert.Equal("Sales", Apps().GetOne(app.AppId).AppName);
        Assert.Equal(app.AppId, Apps().GetOne(CESEnum_KeyName.esByAlias, "sales").AppId);
        Assert.Equal(app.AppId, Apps().GetOne(CESEnum_KeyName.esbyname, "Sales").AppId);
        // GetOne also looks up an application by its database name.
        Assert.Equal(app.AppId, Apps().GetOne("ESA_Sales").AppId);
        Assert.True(Apps().GetList().ContainsKey(app.AppId.ToString()));
        Assert.Contains("ESA_Sales", Apps().GetAllAppDb().Split(','));
        Assert.Contains(app.AppId.ToString(), Apps().GetAllAppIds().Split(','));
        Assert.Equal("ESA_Sales", Apps().GetDBNameByAppId(app.AppId));

        // An ImId is "<user>@<database>". GetContainUserDbs matches on the user part and returns
        // the databases, and GetContainUserAppNames returns the application names.
        Db.Exec("insert into ES_ImUser(ImId, AppId, UType, EsUserId) values ('carol@ESA_Sales', " + app.AppId + ", 0, 3) on conflict do nothing", "ESSystem");
        Assert.Equal("ESA_Sales", Apps().GetContainUserDbs("carol"));
        Assert.Equal("Sales", Apps().GetContainUserAppNames("carol"));
        Assert.Equal("", Apps().GetContainUserDbs("nobody"));

        string msg = "";
        // A name that is already taken fails CheckUnique and fills msg.
        Assert.False(Apps().CheckUnique(ref msg, NewApp("Sales")));
        Assert.NotEqual("", msg);
        Assert.True(Apps().CheckUnique(ref msg, NewApp("Other")));

        repo = Apps();
        Assert.False(repo.Create(new cESApplication { AppName = "NoAlias", Db = "ESA_x" }, false));
        // A missing alias is refused with ErrNumber 6601.
        Assert.Equal(6601, repo.ErrNumber);
    }

    [Fact]
    public void ANewApplicationDatabaseNeedsTheRegistration()
    {
        ESApplicationRepo repo = Apps();
        // With true as the second argument, Create fails with "not_registered" and leaves neither
        // an application row (AppId 0) nor a schema.
        Assert.False(repo.Create(NewApp("Reg"), true));
        Assert.Contains("not_registered", repo.ErrDescription);
        Assert.Equal(0, Apps().GetOne(CESEnum_KeyName.esbyname, "Reg").AppId);
        Assert.True(Db.Query("select 1 from information_schema.schemata where schema_name = 'esa_reg'").eof);   // nor its database
    }

    [Fact]
    public void AnExistingDatabaseIsAttachedUpgradedAndBoundToItsApplication()
    {
        Program.UseProgramDirectory();
        Db.Exec("drop schema if exists esa_old cascade; create schema esa_old", "ESSystem");
        ESApplicationRepo repo = Apps();
        cESApplication bad = NewApp("Old");
        // An empty schema cannot be attached; its error text contains 6642.
        Assert.False(repo.CreateWithDB(bad));
        Assert.Contains("6642", repo.ErrDescription);

        ESSchemaInstaller.CreateAppDb("ESA_Old");
        // Dropping ES_Token shows that CreateWithDB upgrades the schema, because the table exists
        // again afterwards.
        Db.Exec("drop table ES_Token", "ESA_Old");
        repo = Apps();
        cESApplication app = NewApp("Old");
        Assert.True(repo.CreateWithDB(app), repo.ErrDescription);
        // The attached database's ES_HomeInfo holds the new AppId.
        Assert.Equal(app.AppId, Db.Query("select AppId from ES_HomeInfo where Id = 1", "ESA_Old").get_fieldsInt(0));
        Assert.False(Db.Query("select 1 from information_schema.tables where table_schema = 'esa_old' and table_name = 'es_token'", "ESSystem").eof);
    }

    [Fact]
    public void ApplicationsAreRenamedUpdatedBackedUpAndRestored()
    {
        Program.UseProgramDirectory();
        ESApplicationRepo repo = Apps();
        cESApplication app = NewApp("Hr");
        Assert.True(repo.Create(app, false), repo.ErrDescription);
        ESSchemaInstaller.CreateAppDb(app.Db);
        Assert.True(Apps().ReName(app.AppId, "Human"));
        Assert.Equal("Human", Apps().GetOne(app.AppId).AppName);
        app = Apps().GetOne(app.AppId);
        app.AppName = "People";
        app.MultiPwd = true;
        app.Alias = "hum";
        Assert.True(Apps().Update(app));
        app = Apps().GetOne(app.AppId);
        Assert.True(app.MultiPwd);
        Assert.Equal("People", app.AppName);
        // Update writes AppName and MultiPwd but leaves Alias at its created value.
        Assert.Equal("hr", app.Alias);
        var apps = new cESApplications();
        app = Apps().GetOne(app.AppId);
        app.MaxUn = 9;
        apps.Add(app);
        Assert.True(Apps().SetAppMaxUn(apps));
        Assert.Equal(9, Apps().GetOne(app.AppId).MaxUn);

        string dir = Path.Combine(Path.GetTempPath(), "es_bak_test");
        Directory.CreateDirectory(dir);
        // Emptying the folder makes the first ESDBBak_ file below this run's backup.
        foreach (string f in Directory.GetFiles(dir)) File.Delete(f);
        Db.Exec("update ES_HomeInfo set CompanyName = 'before'", app.Db);
        // A task of the application with the number of one of ESApp's: the restore plans its run, ESApp's stays.
        var task = new ESAutoTask { Name = "hr" + app.AppId, TaskType = CESEnum_AutoTaskType.Qry, HasSche = true, Schedule = new ESSchedule { Cycle = CESEnum_TimeUnit.tuDay, TimesOneDay = 1, StartTime = DateTime.Today.AddHours(5) } };
        ESAutoTaskRepo tasks = Db.Repo<ESAutoTaskRepo>();
        Assert.True(tasks.Save(ref task), tasks.ErrDescription);
        // This SQL copies the new task row, with its TaskId, from ESApp into the application's own
        // schema, so both databases hold a task with the same number.
        Db.Exec($"insert into ES_AutoTask select * from ESApp..ES_AutoTask where TaskId = {task.Id}", app.Db);
        repo = Apps();
        Assert.True(repo.Backup(app.AppId, dir), repo.ErrDescription);
        string bak = Directory.GetFiles(dir, "ESDBBak_*")[0];
        Db.Exec("update ES_HomeInfo set CompanyName = 'after'", app.Db);
        repo = Apps();
        // Restore brings back the data from the backup time and plans a pending run (State 0) for
        // the task. It adds one row for ESA_Hr, while ESApp's row stays. Both carry the same
        // planned time.
        Assert.True(repo.Restore(app.AppId, bak), repo.ErrDescription);
        Assert.Equal("before", Db.Query("select CompanyName from ES_HomeInfo", app.Db).get_fieldsText(0));
        IESRecordset plans = Db.Query($"select Db, PTime from ES_TaskSche where TaskId = {task.Id} and State = 0 order by Db", "ESSystem");
        Assert.Equal(2, plans.rowCount);
        Assert.Equal("ESA_Hr", plans.get_fieldsText("Db"));
        DateTime hrRun = plans.get_fieldsDate("PTime");
        plans.MoveNext();
        Assert.Equal("ESApp", plans.get_fieldsText("Db"));
        Assert.Equal(plans.get_fieldsDate("PTime"), hrRun);
        Assert.True(Db.Repo<ESAutoTaskRepo>().Delete(task.Id));

    }

    [Fact]
    public void AnApplicationIsAttachedFromABackup()
    {
        ESApplicationRepo repo = Apps();
        Assert.False(repo.Attach(new cESApplication { AppName = "Att" }, ""));
        // An empty backup path fails with the description "6602".
        Assert.Equal("6602", repo.ErrDescription);

        cESApplication src = NewApp("Src");
        Assert.True(Apps().Create(src, false));
        ESSchemaInstaller.CreateAppDb(src.Db);
        Db.Exec("update ES_HomeInfo set CompanyName = 'src'", src.Db);
        string dir = Path.Combine(Path.GetTempPath(), "es_att_test");
        Directory.CreateDirectory(dir);
        foreach (string f in Directory.GetFiles(dir)) File.Delete(f);
        Assert.True(Apps().Backup(src.AppId, dir));

        repo = Apps();
        // Attach creates the new application's database from another application's backup, so it
        // holds that application's data.
        Assert.True(repo.Attach(NewApp("Att"), Directory.GetFiles(dir, "ESDBBak_*")[0]), repo.ErrDescription);
        Assert.Equal("ESA_Att", Apps().GetOne(CESEnum_KeyName.esbyname, "Att").Db);
        Assert.Equal("src", Db.Query("select CompanyName from ES_HomeInfo", "ESA_Att").get_fieldsText(0));
    }

    [Fact]
    public void HomeOptionsArePushedToEveryUser()
    {
        // Giving every user an option row lets the counts below cover all users.
        Db.Exec("insert into ES_UserOption(UserId) select UserId from ES_User where UserId not in (select UserId from ES_UserOption)");
        ESHome h = Home().GetOne();
        h.CompanyName = "Acme";
        h.UiOption.PrimaryTitle = "p1";
        h.UiOption.GridStyle = "gs";
        ESHomeRepo repo = Home();
        // Save renames the root department to the company name and writes the UI options to every
        // user's option row.
        Assert.True(repo.Save(h, true, true), repo.ErrDescription);
        Assert.Equal("Acme", Db.Query("select DeptName from ES_Dept where DeptNo = '_root'").get_fieldsText(0));
        Assert.Equal(0, Db.Query("select count(*) from ES_UserOption where PrimaryTitle <> 'p1' or GridStyle <> 'gs' or PrimaryTitle is null").get_fieldsInt(0));

        h.UiOption.PageSize = 25;
        h.UiOption.SynLogin = true;
        repo = Home();
        // SetBatchOption writes PageSize to the home settings and to every user's options, and
        // SynLogin to every user.
        Assert.True(repo.SetBatchOption(h), repo.ErrDescription);
        Assert.Equal(25, Home().GetOne().UiOption.PageSize);
        Assert.Equal(0, Db.Query("select count(*) from ES_UserOption where PageSize <> 25 or PageSize is null").get_fieldsInt(0));
        Assert.Equal(0, Db.Query("select count(*) from ES_User where SynLogin <> 1 or SynLogin is null").get_fieldsInt(0));
    }

    [Fact]
    public void DeletingAnApplicationRemovesItsRowsAndItsDatabaseUnlessKept()
    {
        cESApplication gone = NewApp("Gone"), kept = NewApp("Kept");
        Assert.True(Apps().Create(gone, false));
        Assert.True(Apps().Create(kept, false));
        // The session row shows that deleting an application also removes its sessions.
        Db.Exec("insert into ES_SesLog(SesId, AppId) values ('gone1', " + gone.AppId + ")", "ESSystem");
        ESApplicationRepo repo = Apps();
        Assert.True(repo.Delete(gone.AppId), repo.ErrDescription);
        // GetOne for a deleted id returns an object with AppId 0, not null.
        Assert.Equal(0, Apps().GetOne(gone.AppId).AppId);
        Assert.True(Db.Query("select 1 from ES_SesLog where SesId = 'gone1'", "ESSystem").eof);
        Assert.True(Db.Query("select 1 from information_schema.schemata where schema_name = 'esa_gone'", "ESSystem").eof);
        // With true as the second argument, Delete keeps the application's schema.
        Assert.True(Apps().Delete(kept.AppId, true));
        Assert.False(Db.Query("select 1 from information_schema.schemata where schema_name = 'esa_kept'", "ESSystem").eof);
    }

    [Fact]
    public void TheProtectionPasswordIsKeptEncryptedAndGivenToSessionsOfTheApplication()
    {
        ESTmpSafeRepo repo = Safe();
        // The protection password is stored in a form that does not contain the plain text.
        Assert.True(repo.Save(false, false, false, true, "guard", CESEnum_PwdType.IsSM3, "", true), repo.ErrDescription);
        string stored = Db.Query("select TmpProtectPwd from ES_GlobalSafe where Id = 1").get_fieldsText(0);
        Assert.NotEqual("", stored);
        Assert.DoesNotContain("guard", stored);
        Assert.True(Safe().GetOne().AllowUnprotect);
        Db.Exec("insert into ES_Application(AppId, AppName, Alias, Db) values (900, 'App', 'app', 'ESApp') on conflict do nothing", "ESSystem");
        Db.Exec("insert into ES_SesLog(SesId, AppId, UserId) values ('safe2', 900, 1) on conflict do nothing", "ESSystem");
        string pwd = "";
        repo = Safe();
        // GetPwd returns the plain protection password for a session of an application.
        Assert.True(repo.GetPwd("safe2", ref pwd), repo.ErrDescription);
        Assert.Equal("guard", pwd);
    }

    // ESGlobalSafeRepo: the password and rights rules of a database.
    [Fact]
    public void SecurityRulesAreReadFromTheDatabaseAndDefaultToNone()
    {
        var repo = new ESGlobalSafeRepo();
        repo.Connect(Db.St);
        // Unset rule columns read as 0 and false.
        CESType_AclRule none = repo.GetAclRule();
        Assert.Equal(0, none.DgnScope);
        Assert.False(none.ExcludeAdmin);
        Assert.False(repo.GetLoginRule().ChgPwdAtFstLogin);

        Db.Exec("update ES_GlobalSafe set ChgPwdAtFstLogin = 1, PwdCycle = 3, PwdMaxDay = 90, ResetPwdBySMS = 1, AssDgnScope = 2, AssDgnDeptSet = 1,"
            + " AssRWDeptSet = 2, AssRWRoleSet = 1, AssExcludeAdmin = 1 where Id = 1", "ESSystem");
        try
        {
            // The second argument connects to the named database, so the rules come from ESSystem.
            repo.Connect(Db.St, "ESSystem");
            CESType_AclRule r = repo.GetAclRule();
            Assert.Equal(2, r.DgnScope);
            Assert.Equal(1, r.DgnDeptSet);
            Assert.Equal(2, r.RWDeptSet);
            Assert.Equal(1, r.RWRoleSet);
            Assert.True(r.ExcludeAdmin);
            CESType_LoginRule lr = repo.GetLoginRule();
            Assert.True(lr.ChgPwdAtFstLogin);
            Assert.Equal(3, lr.PwdCycle);
            Assert.Equal(90, lr.PwdMaxDay);
            Assert.True(lr.ResetPwdBySMS);
        }
        finally
        {
            // Setting the columns back to null in finally restores the defaults for other tests,
            // even when an assertion fails.
            Db.Exec("update ES_GlobalSafe set ChgPwdAtFstLogin = null, PwdCycle = null, PwdMaxDay = null, ResetPwdBySMS = null, AssDgnScope = null,"
                + " AssDgnDeptSet = null, AssRWDeptSet = null, AssRWRoleSet = null, AssExcludeAdmin = null where Id = 1", "ESSystem");
        }
    }
}
