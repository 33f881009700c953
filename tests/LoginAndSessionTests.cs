/*
 * Tests that run against a live database cover the token, login log, login statistics and session
 * repositories, the local cache database, and the text format of login requests and session
 * replies. They also cover logins made through a TCP listener opened by Program.Listen.
 * Repositories are mostly built fresh and connected for each step, so what a test reads comes from
 * stored rows rather than from an object's memory. Some tests clear their tables first, because
 * rows left by earlier runs would change the counts they assert.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ObraVan;
using Xunit;

/// <summary>
/// xUnit runs the test classes of one collection one after another, not in parallel, which these
/// tests need because they share the same tables.
/// </summary>
[Collection("db")]
public class LoginAndSessionTests
{
    /// <summary>
    /// Each call gives a new, connected repository, so a read after a write goes through a
    /// different object and can only see what was stored.
    /// </summary>
    private static ESTokenRepo Tokens()
    {
        var repo = new ESTokenRepo();
        repo.Connect(Db.St);
        return repo;
    }

    [Fact]
    public void TokenIsCreatedReadChangedAndDeleted()
    {
        ESTokenRepo repo = Tokens();
        ESToken t = repo.Create("dev1");
        Assert.True(t != null, repo.ErrDescription);
        Assert.Equal(10, t.Token.Length);

        // Read through a fresh repository, so DevName and ExistsInDB show that the row reached the
        // database.
        ESToken read = Tokens().GetOne(t.Token);
        Assert.Equal("dev1", read.DevName);
        Assert.True(read.ExistsInDB);

        // After UpdState, DevName is still "dev1", so the update changes the login and state and
        // leaves the device name alone.
        Assert.True(Tokens().UpdState(t.Token, "alice", (ESEnum_TokenState)2));
        read = Tokens().GetOne(t.Token);
        Assert.Equal("alice", read.UserLogin);
        Assert.Equal(2, (int)read.State);
        Assert.Equal("dev1", read.DevName);

        Assert.True(Tokens().Delete(t.Token));
        ESTokenRepo after = Tokens();
        Assert.Equal("", after.GetOne(t.Token).Token); // no row read: an empty token (BOSet.GetOne finds none without failing)
    }

    [Fact]
    public void TokensOlderThanAnHourAreCleared()
    {
        ESToken old = Tokens().Create("old");
        ESToken fresh = Tokens().Create("fresh");
        // Only the "old" token is moved two hours into the past, so Clear must tell the two rows
        // apart by CreateTime alone.
        Db.Exec("update ES_Token set CreateTime = getdate() - interval '2 hours' where Token = '" + old.Token + "'");
        Assert.True(Tokens().Clear());
        Assert.Equal("", Tokens().GetOne(old.Token).Token);
        Assert.NotNull(Tokens().GetOne(fresh.Token));
    }

    [Fact]
    public void UpdatingAMissingTokenStoresNothing()
    {
        // GetOne of a missing token gives an empty one, whose update writes no row.
        Assert.True(Tokens().UpdState("nosuchtoken", "bob", (ESEnum_TokenState)1));
        Assert.Equal("", Tokens().GetOne("nosuchtoken").Token);
    }

    /// <summary>
    /// Same pattern as Tokens: one new, connected login log repository per call.
    /// </summary>
    private static ESLoginLogRepo Logs()
    {
        var repo = new ESLoginLogRepo();
        repo.Connect(Db.St);
        return repo;
    }

    [Fact]
    public void LoginLogIsWrittenFilteredPagedExportedAndCleared()
    {
        // Starting from an empty log means the counts below see only the three rows added by this
        // test.
        Assert.True(Logs().ClearLog());
        ESLoginLogRepo repo = Logs();
        // The arguments are user id, login, computer, IP address, login type and state, with an
        // optional error message as the seventh.
        Assert.True(repo.Add(7, "alice", "pc1", "10.0.0.1", CESEnum_LoginType.logESWeb, 1), repo.ErrDescription);
        Assert.True(Logs().Add(8, "bob", "pc2", "10.0.0.2", default(CESEnum_LoginType), 0, "bad password"));
        Assert.True(Logs().Add(9, "carol", "pc3", "10.0.0.3", default(CESEnum_LoginType), 1));

        int rowCount = 0;
        // likeStr "bob" matches only bob's row, so rowCount is 1 and the recordset sits on that
        // row with its computer and error message.
        var filter = new CESType_FilterLoginLog { likeStr = "bob" };
        ESLoginLogRepo logs = Logs();
        IESRecordset rs = logs.GetAll(filter, ref rowCount);
        Assert.True(rs != null, logs.ErrDescription);
        Assert.Equal(1, rowCount);
        Assert.Equal("pc2", rs.get_fieldsText("ES_Log_Computer"));
        Assert.Equal("bad password", rs.get_fieldsText("ES_LoginLog_ErrMsg"));

        // userIds takes a comma-separated list. Two rows match, so rowCount reports 2, while
        // rs.rowCount counts only the rows actually returned, here one row, alice's.
        rs = Logs().GetAll(new CESType_FilterLoginLog { userIds = "7,9" }, ref rowCount, 1, 5, "UserLogin", CESEnum_OrdType.eOrderByDesc, false);
        Assert.Equal(2, rowCount);
        Assert.Equal(1, rs.rowCount);
        Assert.Equal("alice", rs.get_fieldsText("UserLogin"));

        // A start date of tomorrow excludes every row written today, so nothing matches.
        rs = Logs().GetAll(new CESType_FilterLoginLog { startDate = DateTime.Today.AddDays(1) }, ref rowCount);
        Assert.Equal(0, rowCount);

        string file = Path.GetTempFileName();
        Assert.True(Logs().SaveLog(file));
        // The export of the three log rows is expected to be four lines long.
        Assert.Equal(4, File.ReadAllLines(file).Length);

        Assert.True(Logs().ClearLog());
        Logs().GetAll(new CESType_FilterLoginLog(), ref rowCount);
        Assert.Equal(0, rowCount);
        // After the clear, ES_Log is expected to hold a row with this FuncName.
        Assert.False(Db.Query("select 1 from ES_Log where FuncName = 'R26705'").eof);
    }

    [Fact]
    public void LoginsLoggedAtOnceKeepEveryRow()
    {
        // Eight connections at once, as the server logs its clients: each row's id is a drawn id of its own.
        var threads = new System.Collections.Generic.List<System.Threading.Thread>();
        for (int t = 0; t < 8; t++)
            threads.Add(new System.Threading.Thread(() => { for (int i = 0; i < 25; i++) Logs().Add(4101, "a01many", "pc", "10.0.0.4", CESEnum_LoginType.logESWeb, 1); }));
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());
        // 8 × 25 = 200. The results of Add are not checked, so any row that fails or is lost shows
        // up only as a lower count.
        Assert.Equal(200, Db.Query("select count(*) from ES_LoginLog where UserId = 4101").get_fieldsInt(0));
    }

    [Fact]
    public void LoginStatisticsAreListedAndSessionsCounted()
    {
        Db.Exec("delete from ES_LoginStats; delete from ES_SesLog", "ESSystem");
        Db.Exec("insert into ES_LoginStats(AppId,LogTime,LogDate,SesNumber) values (3,'2026-01-05 10:00','2026-01-05',4),(3,'2026-01-05 09:00','2026-01-05',2),(3,'2026-01-06 09:00','2026-01-06',9),(4,'2026-01-05 09:00','2026-01-05',1)", "ESSystem");
        Db.Exec("insert into ES_SesLog(SesId,AppId) values ('a',3),('b',3),('c',4)", "ESSystem");
        var repo = new ESLoginStatsRepo();
        repo.Connect(Db.St);
        // Of the four stats rows, only app 3 on 5 January qualifies: the 10:00 row (4) and the
        // 09:00 row (2). App 4 and the 6 January row are left out.
        ESLoginStatses list = repo.GetList(3, new DateTime(2026, 1, 5));
        Assert.True(list.Count == 2, repo.ErrDescription);
        // The 09:00 row comes first, ahead of the 10:00 row.
        Assert.Equal(2, list[0].SesNumber);
        // Item("1") gives the 10:00 row, with SesNumber 4.
        Assert.Equal(4, list.Item("1").SesNumber);
        // App 3 has sessions "a" and "b", so the count is 2. Passing 0 counts all three ES_SesLog
        // rows, whatever their app.
        Assert.Equal(2, repo.GetLoginNumber(3));
        Assert.Equal(3, repo.GetLoginNumber(0));
    }

    [Fact]
    public void LocalCacheTablesAreFilledCopiedAndDumped()
    {
        var local = new LocalDB();
        // GetLocalTable returns a table object for a known name and null for an unknown one.
        BOTable dd = local.GetLocalTable("case_dd");
        Assert.Equal("case_dd", dd.TableName);
        Assert.Null(local.GetLocalTable("nosuch"));
        // Reading Dba on a new LocalDB, before any local database is opened, throws
        // ESProgException.
        Assert.Throws<ESProgException>(() => local.Dba);

        string dir = Path.Combine(Path.GetTempPath(), "es_local_test");
        Directory.CreateDirectory(dir);
        string src = Path.Combine(dir, "src.db"), dump = Path.Combine(dir, "dump.db"), copy = Path.Combine(dir, "copy.db");
        // File.Delete does not throw when a file is missing, so each run starts with new database
        // files whether or not earlier ones exist.
        foreach (string f in new[] { src, dump, copy }) File.Delete(f);
        IDBAccessor srcDba = DBHelper.CreateDba2Local("src", src);
        // The local ES_Token has only the three columns the select below reads, so the copied
        // recordset fits it column for column.
        string sql = "create table ES_Token (Token text, DevName text, State integer)";
        Assert.True(srcDba.ExecSql(ref sql), srcDba.errDescription);
        ESToken t = Tokens().Create("cache");
        var p = new cESParams();
        p.SetText(0, "Token", t.Token);
        // The parameter at index 0 binds the single "?" placeholder. RsToLocalDB then writes the
        // recordset's rows into the local ES_Token through srcDba.
        LocalDB.RsToLocalDB(DBHelper.CreateDba(Db.St).ExecQuery("select Token, DevName, State from ES_Token where Token = ?", p), "ES_Token", srcDba);
        Assert.Equal("cache", srcDba.ExecQuery("select DevName from ES_Token").get_fieldsText(0));

        // The dump file is read back through a new accessor, so the token found there proves the
        // data was written to the file.
        local.CopyDBToFile(dump, srcDba);
        Assert.Equal(t.Token, DBHelper.CreateDba2Local("dump", dump).ExecQuery("select Token from ES_Token").get_fieldsText(0));
        IDBAccessor copyDba = DBHelper.CreateDba2Local("copy", copy);
        // Copying into a separate accessor yields exactly the one cached row, so the count is 1.
        local.CopyLocalDB(srcDba, copyDba);
        Assert.Equal(1, copyDba.ExecQuery("select count(*) from ES_Token").get_fieldsInt(0));
        local.CloseLocalDB();
    }

    [Fact]
    public void LocalCaseTablesAreMadeAndEmptied()
    {
        var local = new LocalDB();
        string dir = Path.Combine(Path.GetTempPath(), "es_local_test");
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "case.db");
        File.Delete(file);
        // Afterwards gvq holds the file path that was passed in.
        local.dce(Db.St, file);
        Assert.Equal(file, local.gvq);
        local.dcd();
        // This test uses local.Dba only after dce and dcd have run, unlike the previous test,
        // where reading it throws.
        BOTable dd = local.GetLocalTable("case_dd");
        dd.Connect(local.Dba);
        dd.SetFldValue("kk", "k1");
        dd.SetFldValue("cboName", "c1");
        dd.SetFldValue("colOnSheet", 3);
        Assert.True(dd.Add2DB(), dd.ErrDescription);
        Assert.Equal(1, local.Dba.ExecQuery("select count(*) from case_dd").get_fieldsInt(0));
        // DeleteRecords empties case_dd but keeps the table, which the count query still reads.
        local.DeleteRecords();
        Assert.Equal(0, local.Dba.ExecQuery("select count(*) from case_dd").get_fieldsInt(0));
    }

    [Fact]
    public void LoginRequestAndSessionReplyRoundTrip()
    {
        var apply = new CESTypeConnApplyInfo { db = "ESApp", loginName = "alice", pwd = "P", AppNo = CESEnum_AppNo.Web, errTimes = 2, changePwd = true, loginType = CESEnum_LoginType.logESWeb };
        // The serialized message starts with the "<<!~>>" separator, and deserializing it gives
        // back every field that was set.
        string msg = ESUserConnHelper.LoginInfoSeria(apply);
        Assert.StartsWith("<<!~>>", msg);
        var back = new CESTypeConnApplyInfo();
        ESUserConnHelper.LoginInfoDeseria(msg, ref back);
        Assert.Equal("alice", back.loginName);
        Assert.Equal(CESEnum_AppNo.Web, back.AppNo);
        Assert.Equal(2, back.errTimes);
        Assert.True(back.changePwd && !back.mustUpgrade);
        Assert.Equal(CESEnum_LoginType.logESWeb, back.loginType);

        var old = new CESTypeConnApplyInfo();
        // A message carrying only the separator and a login name is read with mustUpgrade set and
        // clnVersion "0".
        ESUserConnHelper.LoginInfoDeseria("<<!~>>alice", ref old);
        Assert.True(old.mustUpgrade);
        Assert.Equal("0", old.clnVersion);

        var ses = new CESTypeSessionInfo { sesId = "s9", userId = 7, userName = "Alice", db = "ESApp", pwdExpired = true, authToken = "t", authTokenExpire = new DateTime(2030, 1, 2, 3, 4, 5), bit = 64 };
        string reply = ESUserConnHelper.SessionInfoSeria(ses);
        var got = new CESTypeSessionInfo();
        ESUserConnHelper.SessionInfoDeseria(reply, ref got);
        Assert.Equal("s9", got.sesId);
        Assert.Equal(7, got.userId);
        Assert.True(got.pwdExpired);
        Assert.Equal(64, got.bit);
        Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), got.authTokenExpire);

        // "abc" followed by 25 separators, because string.Join of 26 nulls puts 25 separators
        // between 26 empty strings. That makes 26 fields, and the missing later fields fall back
        // to bit 32 and an empty authToken.
        string shortReply = "abc" + string.Join("<<!~>>", new string[26]);
        var dft = new CESTypeSessionInfo();
        ESUserConnHelper.SessionInfoDeseria(shortReply, ref dft);
        Assert.Equal(32, dft.bit);
        Assert.Equal("", dft.authToken);
    }

    [Fact]
    public void ClientLoginNeedsAServerThatLogsItIn()
    {
        // Nothing is expected to listen on port 1, so the connection attempt fails with the error
        // number asserted below.
        var apply = new CESTypeConnApplyInfo { server = "127.0.0.1", port = 1, db = "ESApp", loginName = "alice" };
        var ret = new CESTypeConnRet();
        var st = new CESTypeConnState();
        var conn = new ESUserConnRepo();
        Assert.False(conn.GetInitConn(apply, ref ret, ref st));
        Assert.Equal(24605, conn.ErrNumber);

        // Port 0 lets the system pick a free port. LocalEndpoint then gives the real port number
        // to connect to.
        TcpListener listener = Program.Listen(0);
        // Stopping the listener in finally frees the port even when an assertion fails.
        try
        {
            apply.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            conn = new ESUserConnRepo();
            // Even when the login fails, st.server is filled in and loginOk stays false.
            Assert.False(conn.GetInitConn(apply, ref ret, ref st));
            Assert.NotEqual("", conn.ErrDescription);
            Assert.Equal("127.0.0.1", st.server);
            Assert.False(st.loginInfo.loginOk);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void LoginThroughTheServerOpensALoggedSessionThatCanActForAnotherUserAndEnd()
    {
        var users = new ESUserRepo();
        users.Connect(Db.St);
        var u = new ESUser { Name = "Login User", Login = "a01login", Pwd = "Secret1" };
        Assert.True(users.Save(ref u), users.ErrDescription);
        var other = new ESUser { Name = "Client User", Login = "a01client" };
        Assert.True(users.Save(ref other), users.ErrDescription);

        TcpListener listener = Program.Listen(0);
        try
        {
            // The password is sent as an MD5 hash. errTimes 2 plus this failed attempt gives the
            // pwdErrTimes of 3 asserted below.
            var apply = new CESTypeConnApplyInfo { server = "127.0.0.1", port = ((IPEndPoint)listener.LocalEndpoint).Port, db = "ESApp",
                loginName = "a01login", pwd = Pubfunc.MD5_Str("wrong"), hostname = "pc9", ipAddr = "10.0.0.9", errTimes = 2 };
            var ret = new CESTypeConnRet();
            var st = new CESTypeConnState();
            var conn = new ESUserConnRepo();
            Assert.False(conn.GetInitConn(apply, ref ret, ref st));
            Assert.Equal(1134, conn.ErrNumber);
            Assert.Equal(3, ret.pwdErrTimes);

            apply.pwd = Pubfunc.MD5_Str("Secret1");
            // A new connection repository is used for each login attempt.
            conn = new ESUserConnRepo();
            Assert.True(conn.GetInitConn(apply, ref ret, ref st), conn.ErrDescription);
            Assert.True(st.loginInfo.loginOk);
            Assert.Equal(u.Id, st.loginInfo.userId);
            Assert.Equal("a01login", st.loginInfo.userLogin);
            Assert.Equal("ESApp", st.db);
            Assert.NotEqual("", st.token);
            string sesId = st.loginInfo.sesId;
            // The successful login is logged with State 1 and the earlier wrong password with
            // State 0, one row each.
            Assert.Equal(1, Db.Query("select count(*) from ES_LoginLog where UserLogin = 'a01login' and State = 1").get_fieldsInt(0));
            Assert.Equal(1, Db.Query("select count(*) from ES_LoginLog where UserLogin = 'a01login' and State = 0").get_fieldsInt(0));
            Assert.False(Db.Query("select 1 from ES_User where UserId = " + u.Id + " and LstLoginTime is not null").eof);

            var sessions = new ESSessionRepo();
            // The repository connects with the state the login returned, not with Db.St.
            sessions.Connect(st);
            Assert.True(sessions.CheckSesIdExists(sesId));
            Assert.Equal("pc9", sessions.GetOne(sesId).Computer);
            // OnBehalf moves UserId to the other user and keeps the original user in AgentId.
            // UnBehalf puts UserId back.
            Assert.True(sessions.OnBehalf(sesId, other.Id), sessions.ErrDescription);
            Assert.Equal(other.Id, sessions.GetOne(sesId).UserId);
            Assert.Equal(u.Id, sessions.GetOne(sesId).AgentId);
            Assert.True(sessions.UnBehalf(sesId), sessions.ErrDescription);
            Assert.Equal(u.Id, sessions.GetOne(sesId).UserId);
            // LastActTime is pushed back to 2000, so the current year read after KeepAction shows
            // that the workflow call refreshed this session.
            Db.Exec("update ES_SesLog set LastActTime = '2000-01-01' where SesId = '" + sesId + "'", "ESSystem");
            var wf = new CoreDS3.cWorkflowRepo();
            wf.Connect(st);
            wf.KeepAction();
            Assert.Equal(DateTime.Now.Year, sessions.GetOne(sesId).LastActTime.Year);
            Assert.True(sessions.Terminate(sesId), sessions.ErrDescription);
            // A login for "nobody" fails and passes st by ref again. The check below then connects
            // with that state, not the ended session's.
            Assert.False(new ESUserConnRepo().GetInitConn(new CESTypeConnApplyInfo { server = "127.0.0.1", port = apply.port, db = "ESApp", loginName = "nobody" }, ref ret, ref st));
            sessions = new ESSessionRepo();
            sessions.Connect(st);
            Assert.False(sessions.CheckSesIdExists(sesId));
        }
        finally { listener.Stop(); }
    }

    // A desktop client's session (login type 0) is ended from another session, which logs it by its kind.
    [Fact]
    public void ADesktopSessionIsEndedFromAnotherSession()
    {
        // The old row is removed first so the insert does not collide with one left by an earlier
        // run.
        Db.Exec("delete from ES_SesLog where SesId='A01D1'", "ESSystem");
        Db.Exec("insert into ES_SesLog(SesId, UserId, UserLogin, UserName, BeginTime, LastActTime, LoginType) values ('A01D1', 1, 'admin', 'admin', getdate(), getdate(), 0)", "ESSystem");
        var sessions = new ESSessionRepo();
        sessions.Connect(Db.St);
        Assert.True(sessions.Terminate("A01D1"), sessions.ErrDescription);
        Assert.False(sessions.CheckSesIdExists("A01D1"));
    }

    // A saved number that the session's user gave up is back to saved when the session ends.
    [Fact]
    public void NumberGivenUpInASessionIsSavedAgainWhenItEnds()
    {
        // No ES_SesLog row is added for A01D2, yet Terminate succeeds and moves this number's
        // State from 3 to 2.
        Db.Exec("insert into ES_IdUsed(StdId, TheId, SesId, State) values (9901, 'A01N1', 'A01D2', 3)");
        var sessions = new ESSessionRepo();
        sessions.Connect(Db.St);
        Assert.True(sessions.Terminate("A01D2"), sessions.ErrDescription);
        Assert.Equal(2, Db.Query("select State from ES_IdUsed where StdId = 9901 and TheId = 'A01N1'").get_fieldsInt(0));
    }
}
