/*
 * Exercises the cESM facade against the shared test database: a connection as a static state or as
 * a logged-in session, session facades that the server opens at login and drops once their session
 * ends, and the periodic duties. The rest covers to-do posts to a portal, the life of a case and
 * its workflow steps, the local cache, auto numbers and receiving business rows as cases. Each
 * test builds its fixtures through the helpers State, Facade, SysInfo, App, UserFacade, Template
 * and NewCase, then checks the results with direct queries. Every facade must be connected before
 * use. A workflow test needs Template first, because UserFacade grants rights on its RtId, then
 * UserFacade, and only then NewCase.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ObraVan;
using Xunit;

/// <summary>The cESM facade as the server joins it (Connect per client state, its periodic duties).</summary>
[Collection("db")]
public partial class FacadeTests
{
    /// <summary>
    /// Takes Db.St and sets its session id. The first test shows that an empty id or
    /// cESM.cstStaticConnSesId makes a static connection. Any other id names a session, and Connect
    /// accepts it only if ES_SesLog has a row for it.
    /// </summary>
    private static CESTypeConnState State(string sesId)
    {
        CESTypeConnState st = Db.St;
        st.loginInfo.sesId = sesId;
        return st;
    }

    /// <summary>
    /// The default id gives a static facade, which needs no session row. An id without a row in
    /// ES_SesLog makes Connect throw ESProgException, as the first test checks with A24NOSES.
    /// </summary>
    private static cESM Facade(string sesId = cESM.cstStaticConnSesId)
    {
        var m = new cESM();
        m.Connect(State(sesId));
        return m;
    }

    /// <summary>
    /// Makes sure row Id=1 of ES_SysInfo exists (a second insert is ignored on conflict), then
    /// applies the caller's text as the set clause, such as "UseIM=1". The row is shared by every
    /// test, so a setting written here stays for later tests unless a test writes it back.
    /// </summary>
    private static void SysInfo(string set)
    {
        Db.Exec("insert into ES_SysInfo(Id) values (1) on conflict do nothing", "ESSystem");
        Db.Exec("update ES_SysInfo set " + set + " where Id=1", "ESSystem");
    }

    /// <summary>
    /// Registers application 900 with database ESApp. The conflict clause lets every test call it.
    /// The periodic duties and the task-error notice run over the applications, so they find ESApp
    /// through this row.
    /// </summary>
    private static void App() =>
        Db.Exec("insert into ES_Application(AppId, AppName, Alias, Db) values (900, 'App', 'app', 'ESApp') on conflict do nothing", "ESSystem");

    [Fact]
    public void ConnectStaticOrBySessionOfAKnownUser()
    {
        // A blank id counts as static just like the constant; only a real session id does not.
        Assert.True(cESM.IsStaticConn(State("")));
        Assert.True(cESM.IsStaticConn(State(cESM.cstStaticConnSesId)));
        Assert.False(cESM.IsStaticConn(State("A24S1")));
        // A static facade connects with no session row at all.
        Facade();
        // A24NOSES has no ES_SesLog row, so Connect throws ESProgException.
        Assert.Throws<ESProgException>(() => Facade("A24NOSES"));
        // Deleting before inserting makes the session row fresh even when an earlier run left one
        // behind.
        Db.Exec("delete from ES_SesLog where SesId='A24S1'", "ESSystem");
        Db.Exec("insert into ES_SesLog(SesId, UserId, UserLogin, UserName, BeginTime) values ('A24S1', 1, 'admin', 'admin', getdate())", "ESSystem");
        cESM m = Facade("A24S1");
        // TerminateSession on the facade's own session succeeds; ErrDescription is shown if it
        // fails.
        Assert.True(m.TerminateSession("A24S1"), m.ErrDescription);
    }

    [Fact]
    public void ALoginThroughTheServerConnectsAFacadeForTheSessionUntilItEnds()
    {
        var users = new ESUserRepo();
        users.Connect(Db.St);
        // A random six-digit suffix keeps the login unique across runs of the same database.
        string login = "a24l" + Pubfunc.RandomNumberStr(6);
        var u = new ESUser { Name = login, Login = login, Pwd = "Secret1" };
        // Save fills in u.Id through the ref, and the test later compares that id with the
        // session's user.
        Assert.True(users.Save(ref u), users.ErrDescription);
        // Port 0 lets the system choose a free port, which is then read back from LocalEndpoint
        // for the login request.
        TcpListener listener = Program.Listen(0);
        try
        {
            // The password goes as the MD5 string of the plain password that Save stored.
            var apply = new CESTypeConnApplyInfo { server = "127.0.0.1", port = ((IPEndPoint)listener.LocalEndpoint).Port, db = "ESApp", loginName = login, pwd = Pubfunc.MD5_Str("Secret1") };
            var ret = new CESTypeConnRet();
            var st = new CESTypeConnState();
            var conn = new ESUserConnRepo();
            // GetInitConn logs in through the listening server and fills ret and st. The server
            // then holds a facade for the new session in SessionFacades.Open, keyed by
            // st.loginInfo.sesId.
            Assert.True(conn.GetInitConn(apply, ref ret, ref st), conn.ErrDescription);
            cESM m = SessionFacades.Open[st.loginInfo.sesId];
            Assert.Equal(u.Id, m.st.loginInfo.userId);
            Assert.False(cESM.IsStaticConn(m.st));
            // No licence feature files ship: GetInitInfo refuses and the session keeps feature 0.
            Assert.Equal(0, m.st.loginInfo.feature);
            Assert.True(m.CreBarcode("", "", 0, "", "F1"));   // without the code feature no barcode is made (no work data is even read)
            // The session facade can write recent items for its user.
            Assert.True(m.SaveURecent(u.Id, Enum_URecType.eRecTmpOpen, "A24RT9"), m.ErrDescription);
            var sys = new CESTypeConnState { db = "ESSystem" };
            // DropEnded runs against the system database and leaves a facade in place while its
            // session has not ended.
            SessionFacades.DropEnded(sys);
            Assert.True(SessionFacades.Open.ContainsKey(st.loginInfo.sesId));
            cESM client = new cESM();
            // A second, client-side facade on the same state ends the session. Only after that
            // does the next DropEnded remove the server's facade.
            client.Connect(st);
            Assert.True(client.TerminateSession(st.loginInfo.sesId), client.ErrDescription);
            SessionFacades.DropEnded(sys);
            Assert.False(SessionFacades.Open.ContainsKey(st.loginInfo.sesId));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void BindSpireKeyTakesTheKeyOfTheSystemInfo()
    {
        // The key is written to the shared system row and stays there for later tests.
        SysInfo("SpireKey='A24KEY'");
        // BindSpireKey reads SpireKey from ES_SysInfo and sets it as the static
        // SpireHelper.SpireHelper.Key.
        Facade().BindSpireKey();
        Assert.Equal("A24KEY", SpireHelper.SpireHelper.Key);
    }

    [Fact]
    public void RecentItemsOfAUser()
    {
        cESM m = Facade();
        // Recent items are stored per user and type. GetURecent returns text that contains the
        // saved id.
        Assert.True(m.SaveURecent(1, Enum_URecType.eRecTmpOpen, "A24RT1"), m.ErrDescription);
        Assert.Contains("A24RT1", m.GetURecent(1, Enum_URecType.eRecTmpOpen));
    }

    [Fact]
    public void PeriodicDutiesRunOverTheApplications()
    {
        App();
        // A reminder query on a daily cycle, run once a day with its start and end both at 04:00
        // today. The random name and number keep it apart from queries left by earlier runs.
        var q = new cESQry { Name = "a24 nightly" + Pubfunc.RandomNumberStr(5), No = "A24Q" + Pubfunc.RandomNumberStr(5), AutoRmd = true,
            Schedule = new ESSchedule { Cycle = CESEnum_TimeUnit.tuDay, TimesOneDay = 1, StartTime = DateTime.Today.AddHours(4), EndTime = DateTime.Today.AddHours(4) } };
        var qrys = new ESQryRepo();
        qrys.Connect(Db.St);
        // Save fills in q.TaskId, which the plan query below filters on.
        Assert.True(qrys.Save(ref q), qrys.ErrDescription);
        CESTypeConnState sys = State(cESM.cstStaticConnSesId);
        sys.db = "ESSystem";   // the server's facade (FacadeDuties)
        cESM m = new cESM();
        m.Connect(sys);
        // The duties run in the order the server uses. SetNoticeState, SetLocks, AutoCommit and
        // MakeReminderMails return success. RevokeAgent and QryRefreshSch return nothing, so
        // ErrNumber 0 is the only sign they worked.
        Assert.True(m.SetNoticeState(), m.ErrDescription);
        Assert.True(m.SetLocks(), m.ErrDescription);
        m.RevokeAgent();
        Assert.Equal(0, m.ErrNumber);
        m.QryRefreshSch();
        Assert.Equal(0, m.ErrNumber);
        // The query's task keeps one pending plan, in its application's database.
        IESRecordset plans = Db.Query("select Db from ES_TaskSche where State = 0 and TaskId = " + q.TaskId, "ESSystem");
        Assert.Equal(1, plans.rowCount);
        Assert.Equal("ESApp", plans.get_fieldsText(0));
        qrys = new ESQryRepo();
        qrys.Connect(Db.St);
        // The query is deleted before the remaining duties run, so they succeed without it.
        Assert.True(qrys.Delete(q), qrys.ErrDescription);
        Assert.True(m.AutoCommit(), m.ErrDescription);
        Assert.True(m.MakeReminderMails(), m.ErrDescription);
    }

    /// <summary>A to-do portal on loopback: the body of the first request it gets.</summary>
    private static Task<string> Portal(out int port, out HttpListener listener)
    {
        // A random port between 18000 and 18999 on loopback. HttpListener needs the prefix to end
        // with a slash.
        port = 18000 + new Random().Next(1000);
        var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        listener = l;
        // Blocks in GetContext until one request arrives, reads its whole body as UTF-8, answers
        // 200 and returns the body. The caller stops the listener in finally.
        return Task.Run(() =>
        {
            HttpListenerContext c = l.GetContext();
            string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
            c.Response.StatusCode = 200;
            c.Response.Close();
            return body;
        });
    }

    /// <summary>
    /// Points the portal at the loopback port with syscode A24SYS. ES_FW is emptied so that the
    /// single inserted row, with SendState 0 and wiIds as its to-do list for ESApp, is the only
    /// change waiting to be sent.
    /// </summary>
    private static void QueueToDo(string wiIds, int port)
    {
        SysInfo("FWSyscode='A24SYS', FWUrl='http://127.0.0.1:" + port + "/'");
        Db.Exec("delete from ES_FW", "ESSystem");
        Db.Exec("insert into ES_FW(DB, TodoWis, DoneWis, DeleteWis, SendState) values ('ESApp', '" + wiIds + "', '', '', 0)", "ESSystem");
    }

    [Fact]
    public void ToDoChangesArePostedToThePortalAndMarked()
    {
        Task<string> got = Portal(out int port, out HttpListener listener);
        try
        {
            QueueToDo("A24W1", port);
            cESM m = Facade();
            // SendFWNotify posts the pending change to FWUrl. The body carries both the work item
            // id and the syscode.
            Assert.True(m.SendFWNotify(), m.ErrDescription);
            // Waits at most five seconds for the portal to receive the request.
            Assert.True(got.Wait(5000));
            Assert.Contains("A24W1", got.Result);
            Assert.Contains("A24SYS", got.Result);
            // After a successful post the row's SendState becomes 1.
            Assert.Equal(1, Db.Query("select SendState from ES_FW where TodoWis='A24W1'", "ESSystem").get_fieldsInt(0));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void TheServersFacadeDutiesSendTheToDoChangesOfEachApplication()
    {
        App();
        Task<string> got = Portal(out int port, out HttpListener listener);
        try
        {
            QueueToDo("A24W3", port);
            var sys = new CESTypeConnState { db = "ESSystem" };
            // FacadeDuties.Run works from the system database over the registered applications, so
            // App must run first for ESApp's change to be sent.
            FacadeDuties.Run(sys);
            Assert.True(got.Wait(5000));
            Assert.Contains("A24W3", got.Result);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void AnUnreachablePortalMarksTheChangeFailedAndNoPortalSendsNothing()
    {
        // Nothing listens on port 1 of loopback, so the post fails.
        SysInfo("FWSyscode='A24SYS', FWUrl='http://127.0.0.1:1/'");
        Db.Exec("delete from ES_FW", "ESSystem");
        Db.Exec("insert into ES_FW(DB, TodoWis, DoneWis, DeleteWis, SendState) values ('ESApp', 'A24W2', '', '', 0)", "ESSystem");
        // The call still returns true, but the row gets SendState 2 and a non-empty ErrMsg.
        Assert.True(Facade().SendFWNotify());
        IESRecordset rs = Db.Query("select SendState, ErrMsg from ES_FW where TodoWis='A24W2'", "ESSystem");
        Assert.Equal(2, rs.get_fieldsInt(0));
        Assert.NotEqual("", rs.get_fieldsText(1));
        // With an empty FWUrl, a change reset to 0 stays at 0: no post is tried and the row is not
        // marked.
        SysInfo("FWUrl=''");
        Db.Exec("update ES_FW set SendState=0", "ESSystem");
        Assert.True(Facade().SendFWNotify());
        Assert.Equal(0, Db.Query("select SendState from ES_FW where TodoWis='A24W2'", "ESSystem").get_fieldsInt(0));
    }

    [Fact]
    public void ACaseIsMadeSavedOpenedAndDeleted()
    {
        string n = "A24_Case" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        // Two arguments shape the record table: true and the single field Qty.
        TemplateJobTests.NewTable(x, n + "T", true, "Qty");
        string book = Path.GetTempFileName();
        File.WriteAllText(book, "workbook");
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 20, Cn = 8 });
        var tmps = new cTmpRepo(Db.St);
        // Stores the workbook file and its one-sheet layout (20 rows, 8 columns) as xlsx. CaseNew
        // needs this stored workbook.
        Assert.True(tmps.SaveFile(x.RtId, book, sheets.ToXml(), CESEnum_fileFormat.xlsx), tmps.ErrDescription);
        // A user of its own, so that no work item other tests leave to the user commits with the save.
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin) values (9904, 'a24filler', 'a24filler') on conflict do nothing");
        // Gives user 9904 read, create, change and delete rights on the template.
        TemplateTests.Grant(x.RtId, 9904, "R", "C", "U", "D");
        Db.Exec("delete from ES_SesLog where SesId='A24S2'", "ESSystem");
        Db.Exec("insert into ES_SesLog(SesId, UserId, UserLogin, UserName, BeginTime) values ('A24S2', 9904, 'a24filler', 'a24filler', getdate())", "ESSystem");
        var m = new cESM();
        // The third argument names the local cache. A24KEY.db is deleted once by the static
        // constructor, and DBHelper.CreateDba2Local("A24KEY") opens the same cache in later tests.
        m.Connect(State("A24S2"), "", "A24KEY");
        // Matches the format the workbook was saved in.
        m.xlFileFormat = CESEnum_fileFormat.xlsx;
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        // CaseNew fills rcId and kk, among others, and already writes the ES_RepCase row checked
        // next. kk keys the case's work data in the local cache.
        Assert.True(m.CaseNew(x.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        Assert.Equal(x.RtId, Db.Query("select RtId from ES_RepCase where RcId='" + rcId + "'").get_fieldsText(0));
        string autoIds = "", prompt = "", openIds = "", wiIds = "", reSave = "";
        // CaseSave takes the kk from CaseNew, so the two calls must follow in that order.
        Assert.True(m.CaseSave(kk, x.RtId, rcId, ref autoIds, ref prompt, ref openIds, ref wiIds, ref reSave, true), m.ErrDescription);
        // A picture kept in the database is fetched with the case (ESCasePic.Db2Local_ reads it back as Img).
        Db.Exec($"insert into ES_CasePic(RcId,PicNo,Img,FileType,SaveInto) values ('{rcId}','A24CP1',decode('0102','hex'),'.png',0)");
        var open = new cOpenResult();
        // CaseOpen reads the case back, picture included, and reports its template in open.rtId.
        Assert.True(m.CaseOpen(ref open, rcId, true), m.ErrDescription);
        Assert.Equal(x.RtId, open.rtId);
        // The case is checked in before it is deleted.
        Assert.True(m.CheckIn(rcId, ""), m.ErrDescription);
        var result = new cSaveResult();
        Assert.True(m.CaseDelete(rcId, x.RtId, ref result), m.ErrDescription);
        // eof on the query shows that the ES_RepCase row is gone.
        Assert.True(Db.Query("select RtId from ES_RepCase where RcId='" + rcId + "'").eof);
    }

    // An open refused before it starts (a record with a work item opened directly for editing) leaves no open registered (el).
    [Fact]
    public void ARefusedOpenLeavesNoOpenRegistered()
    {
        // A record that already has a work item.
        Db.Exec("insert into ES_RepCase (RcId, RtId, WiId, HidState) values ('A24ROPEN', 'RT_ROPEN', 'A24ROW1', 0) on conflict do nothing");
        CESTypeConnState st = Db.St;
        // Running calls el.gaz and then el.gba, and returns the value from el.gaz. The test needs
        // only that this value is the same before and after the refused open.
        int Running() { int r = el.gaz(ref st, st.db, "", 0); el.gba(ref st, st.db, r, "", ""); return r; }
        int running = Running();
        var open = new cOpenResult();
        // The refusal comes as an ESProgException thrown from CaseOpen, not as a false return.
        Assert.Throws<ESProgException>(() => Facade().CaseOpen(ref open, "A24ROPEN", false, "", true));
        Assert.Equal(running, Running());
    }

    [Fact]
    public void ToDoCountAndInfoOfAUserWithNothingToDo()
    {
        cESM m = Facade();
        string notes = "";
        // User 9901 has no messages since yesterday, so the count is 0 and notes are left as they
        // are.
        Assert.Equal(0, m.GetCurrentMsgNum(9901, DateTime.Now.AddDays(-1), ref notes));
        // ErrNumber 0 shows that the zero count is a real answer, not a failure.
        Assert.Equal(0, m.ErrNumber);
        // An unknown work item gives empty to-do info without setting an error.
        Assert.Equal("", m.GetToDoInfo("A24NOWI", 9901));
        Assert.Equal(0, m.ErrNumber);
    }

    [Fact]
    public void DesignRightsAreListedAndHandedOver()
    {
        cESM m = Facade();
        // The design rights come back as XML whose root starts with "<itms".
        Assert.True(m.GetDesignAcl(9901).StartsWith("<itms"), m.ErrDescription);
        // Handing design rights from 9901 to 9902 succeeds even with nothing to hand over.
        Assert.True(m.HandOverDesign(9901, 9902), m.ErrDescription);
    }

    [Fact]
    public void PendingWorkIsHandedOverOnlyBetweenKnownUsers()
    {
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin) values (9903, 'a24u', 'a24u') on conflict do nothing");
        cESM m = Facade();
        // Refused for 9901 and 9902, neither of which this file adds to ES_User.
        Assert.False(m.HandoverJob("A24RT", 9901, 9902));
        // A record filled by user 1, one of its work items, and a to-do row making that item user
        // 1's to do.
        Db.Exec("insert into ES_RepCase(RcId, RtId, FillUser) values ('A24HRC', 'A24RT', 1); insert into ES_WorkItem(WiId, RcId, CreBy) values ('A24HWI', 'A24HRC', 1);"
            + "insert into ES_WiTodo(WiId, UserId) values ('A24HWI', 1)");
        // User 9903 was inserted above, so the hand-over goes through and the record's FillUser
        // moves to 9903.
        Assert.True(m.HandoverJob("A24RT", 1, 9903), m.ErrDescription);
        Assert.Equal(9903, Db.Query("select FillUser from ES_RepCase where RcId = 'A24HRC'").get_fieldsInt(0));
        // the hand-over's log: who to whom, the records and the work items (with whether the giver had it to do)
        IESRecordset log = Db.Query("select j.FromUserName, j.ToUserName, w.Todo from ES_HandoverJob j join ES_HandoverRc r on r.HId = j.HId and r.RcId = 'A24HRC'"
            + " join ES_handoverWi w on w.HId = j.HId and w.WiId = 'A24HWI' where j.FromUserId = 1 and j.ToUserId = 9903 and j.RtId = 'A24RT'");
        Assert.Equal("admin,a24u,1", log.get_fieldsText(0) + "," + log.get_fieldsText(1) + "," + log.get_fieldsInt(2));
    }

    [Fact]
    public void ATemplateIsFoundByItsObjectAndItsWorkflowRemoved()
    {
        cTmp x = TemplateJobTests.NewTmp("A24_Obj" + Pubfunc.RandomNumberStr(6));
        // The template row carries the object id that GetRtId maps back to the RtId.
        int objId = Db.Query("select ObjId from ES_Tmp where RtId='" + x.RtId + "'").get_fieldsInt(0);
        cESM m = Facade();
        Assert.Equal(x.RtId, m.GetRtId(objId, CESEnum_objType.objRt));
        // An object id that matches no template gives an empty string.
        Assert.Equal("", m.GetRtId(-424, CESEnum_objType.objRt));
        Assert.True(m.RemoveWf(x.RtId), m.ErrDescription);
    }

    [Fact]
    public void StartInformationIsReadFromTheLocalFiles()
    {
        // The base path of two local database files, named by adding the suffixes _a and _b. Each
        // gets a table t1 holding one text value.
        string s = Path.Combine(Path.GetTempPath(), "A24init" + Pubfunc.RandomNumberStr(6));
        foreach (var f in new[] { new[] { "_a", "3\\A24C\\A24TOKEN" }, new[] { "_b", "x//A24FEATURE" } })
        {
            IDBAccessor dba = DBHelper.CreateDba2Local("A24init", s + f[0]);
            string sql = "create table t1 (v text)";
            Assert.True(dba.ExecSql(ref sql), dba.errDescription);
            // Worked example: the _a value "3\A24C\A24TOKEN" yields feature 3, out value A24C and
            // token A24TOKEN, in that order. The _b value "x//A24FEATURE" yields the feature name
            // A24FEATURE.
            sql = "insert into t1 values ('" + f[1] + "')";
            Assert.True(dba.ExecSql(ref sql), dba.errDescription);
        }
        CESTypeConnState st = State("");
        // GetInitInfo reads both files from the base path s and writes into st and c.
        Facade().GetInitInfo(ref st, s, out string c);
        Assert.Equal(3, st.loginInfo.feature);
        Assert.Equal("A24C", c);
        Assert.Equal("A24TOKEN", st.token);
        Assert.Equal("A24FEATURE", st.loginInfo.featureName);
    }

    [Fact]
    public void AFailedTaskIsToldToTheAdministrator()
    {
        App();
        // Turns IM on and sets a rule for query tasks with news="1" and sendToAdmin="1", so a
        // failing query task produces a message for the administrator.
        SysInfo("UseIM=1, TaskErrRemind='<taskTypes><item taskType=\"" + (int)CESEnum_AutoTaskType.Qry + "\" news=\"1\" sendToAdmin=\"1\"/></taskTypes>'");
        // Clears messages left by earlier runs that have the same body.
        Db.Exec("delete from ES_ImQ where ImBody='A24 task failed'", "ESSystem");
        // Arguments are task 424, a query task of application database ESApp, and the failure
        // text.
        Facade().NotifyTaskExecErr(424, CESEnum_AutoTaskType.Qry, "ESApp", 0, "A24 task failed");
        IESRecordset rs = Db.Query("select UserId, TaskId from ES_ImQ where ImBody='A24 task failed'", "ESSystem");
        Assert.False(rs.eof);
        // The message goes to user 1, the administrator here, and carries the task id 424.
        Assert.Equal(1, rs.get_fieldsInt(0));
        Assert.Equal(424, rs.get_fieldsInt(1));
    }

    [Fact]
    public void AllDataOfATemplateIsDeleted()
    {
        string n = "A24_Del" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        TemplateJobTests.NewTable(x, n + "T", true, "Qty");
        // One data row and its ES_RepCase row for the template, linked through ExcelServerRcId.
        Db.Exec("insert into " + n + "T(ExcelServerRcId, ExcelServerRtId, Qty) values ('" + n + "R', '" + x.RtId + "', 5)");
        Db.Exec("insert into ES_RepCase(RcId, RtId) values ('" + n + "R', '" + x.RtId + "')");
        cESM m = Facade();
        // DelTmpData with true and the template's name empties the record table of the template.
        Assert.True(m.DelTmpData(x.RtId, true, n), m.ErrDescription);
        Assert.Equal(0, Db.Query("select count(*) from " + n + "T").get_fieldsInt(0));
    }
}

public partial class FacadeTests
{
    /// <summary>
    /// The facades' local cache starts empty: it keeps template definitions by RtId and version,
    /// which a database made anew gives again to other templates.
    /// </summary>
    static FacadeTests() => File.Delete(Path.Combine(DBHelper.Settings.Get("localDbDir", Path.Combine(Path.GetTempPath(), "es_local")), "A24KEY.db"));

    /// <summary>The server the facades below are logged in to: their operation messages go to it.</summary>
    private static readonly TcpListener Server = Program.Listen(0);

    /// <summary>A facade of a session of a user of its own, who may read, create, change and delete records of the template.</summary>
    private static cESM UserFacade(int userId, string sesId, string rtId)
    {
        // The user's name comes from the id: 9906 gives a24u9906. The same name is used in ES_User
        // and in the session row.
        string name = "a24u" + userId;
        Db.Exec($"insert into ES_User(UserId, UserName, UserLogin) values ({userId}, '{name}', '{name}') on conflict do nothing");
        TemplateTests.Grant(rtId, userId, "R", "C", "U", "D");
        // The session row is replaced so that every run starts with a fresh session for this id.
        Db.Exec($"delete from ES_SesLog where SesId='{sesId}'", "ESSystem");
        Db.Exec($"insert into ES_SesLog(SesId, UserId, UserLogin, UserName, BeginTime) values ('{sesId}', {userId}, '{name}', '{name}', getdate())", "ESSystem");
        CESTypeConnState st = State(sesId);
        st.loginInfo.userId = userId;   // the client's state names its user, as a login gives it
        st.loginInfo.userName = st.loginInfo.userLogin = name;
        // Points the facade at the static Server listener so its operation messages have somewhere
        // to go.
        st.server = "127.0.0.1";
        st.port = ((IPEndPoint)Server.LocalEndpoint).Port;
        var m = new cESM();
        // The same cache key as the other tests, so those tests can read what this facade writes
        // to the cache.
        m.Connect(st, "", "A24KEY");
        m.xlFileFormat = CESEnum_fileFormat.xlsx;
        return m;
    }

    /// <summary>A template with a workbook and one table (a workflow Start -> Check -> End, Check by checkUsers, when given).</summary>
    private static string Template(string name, string checkUsers = null, Action<cWfTask> check = null)
    {
        // Without checkUsers this builds a plain template and adds a table name_T with field F1.
        // With checkUsers, ProcessEngineTests.Flow builds the workflow template and check may
        // change its Check task. Other tests use name_T with F1 on workflow templates too.
        string rtId = checkUsers == null ? TemplateJobTests.NewTmp(name).RtId : ProcessEngineTests.Flow(name, checkUsers, check).RtId;
        if (checkUsers == null) TemplateJobTests.NewTable(new cTmpRepo(Db.St).GetOne(rtId), name + "_T", true, "F1");
        // A dummy workbook and a one-sheet layout stored as xlsx, which CaseNew needs for either
        // kind of template.
        string book = Path.GetTempFileName();
        File.WriteAllText(book, "workbook");
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 20, Cn = 8 });
        var tmps = new cTmpRepo(Db.St);
        Assert.True(tmps.SaveFile(rtId, book, sheets.ToXml(), CESEnum_fileFormat.xlsx), tmps.ErrDescription);
        return rtId;
    }

    /// <summary>A new case of the template saved through m: its RcId; wiId is its first work item, nextWiIds those its save made.</summary>
    private static string NewCase(cESM m, string rtId, out string wiId, out string nextWiIds)
    {
        string file = "", rcId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        // CaseNew sets wiId to the case's first work item, the Start step on a workflow template.
        wiId = "";
        Assert.True(m.CaseNew(rtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        string autoIds = "", prompt = "", openIds = "", reSave = "";
        nextWiIds = "";
        // Saving with the first item and its step sends the case on. nextWiIds receives the items
        // the save made, which is the Check item for a workflow template.
        Assert.True(m.CaseSave(kk, rtId, rcId, ref autoIds, ref prompt, ref openIds, ref nextWiIds, ref reSave, true, wiId, wftId, wftName), m.ErrDescription);
        return rcId;
    }

    [Fact]
    public void ACaseIsCheckedOutByOneSessionAtATimeAndInAgain()
    {
        string rtId = Template("A24_Chk" + Pubfunc.RandomNumberStr(6));
        cESM m = UserFacade(9906, "A24S6", rtId), other = UserFacade(9907, "A24S7", rtId);
        // Checked in first, so the CheckOut below starts from a free case.
        string rcId = NewCase(m, rtId, out _, out _);
        Assert.True(m.CheckIn(rcId, ""), m.ErrDescription);
        DateTime t = DateTime.MinValue;
        string rcIds = rcId, wiIds = "";
        // rcIds is both input and output. It names the cases to check out and comes back with
        // those actually checked out.
        Assert.True(m.CheckOut(ref t, false, ref rcIds, ref wiIds), m.ErrDescription);
        Assert.Equal(rcId, rcIds);
        bool mine = false;
        // CheckoutState compares the holder with session A24S6 and sets mine.
        Assert.True(m.CheckoutState(rcId, "", "A24S6", ref mine), m.ErrDescription);
        Assert.True(mine);
        rcIds = rcId;
        // While m holds the case, the other session's CheckOut fails and its rcIds comes back
        // empty.
        Assert.False(other.CheckOut(ref t, false, ref rcIds, ref wiIds));
        Assert.Equal("", rcIds);
        Assert.True(m.CheckIn(rcId, ""), m.ErrDescription);
        Assert.True(m.CheckoutState(rcId, "", "A24S6", ref mine), m.ErrDescription);
        Assert.False(mine);
        rcIds = rcId;
        // Once m has checked in, the other session can check the case out.
        Assert.True(other.CheckOut(ref t, false, ref rcIds, ref wiIds), other.ErrDescription);
    }

    [Fact]
    public void AWorkflowCaseIsSentOnAndItsSendingUndone()
    {
        // The checker is the filler himself, 9908, so the Check item made by the save belongs to
        // the same user.
        string rtId = Template("A24_Undo" + Pubfunc.RandomNumberStr(6), "9908");
        cESM m = UserFacade(9908, "A24S8", rtId);
        string rcId = NewCase(m, rtId, out string wiId, out string next);
        Assert.NotEqual("", next);
        Assert.Equal(1, Db.Query($"select count(*) from ES_WorkItem where RcId='{rcId}' and WiId='{next}'").get_fieldsInt(0));
        // No next step has been completed yet, so the sending can still be undone.
        Assert.True(m.NextStepsHasCom(wiId) == false, m.ErrDescription);
        string delWiIds = "", delRcIds = "";
        var result = new cSaveResult();
        using (var im = new ImServerStandIn())
        {
            SysInfo("UseIM=1, ImConnIpPort='127.0.0.1:" + im.Port + "'");
            Assert.True(m.Undo(wiId, ref delWiIds, ref delRcIds, ref result), m.ErrDescription);
            SysInfo("UseIM=0");
            // Among the received messages is one whose field 1 is the esopUntreadWi code and whose
            // field 6 lists the undone item.
            Assert.Contains(im.Received, f => f[1] == ((int)CESEnum_IMesop.esopUntreadWi).ToString() && f[6].Contains(next));
        }
        Assert.Contains(next, delWiIds);
        // Undo returns the removed item in delWiIds and deletes it from ES_WorkItem.
        Assert.Equal(0, Db.Query($"select count(*) from ES_WorkItem where WiId='{next}'").get_fieldsInt(0));
    }

    [Fact]
    public void AWorkItemIsSentBack()
    {
        // The Check step's return type is backToSender, which lets BackWorkItem send the item
        // back.
        string rtId = Template("A24_Back" + Pubfunc.RandomNumberStr(6), "9909", t => t.ReturnType = CESEnum_wfTaskReturnType.backToSender);
        cESM m = UserFacade(9909, "A24S9", rtId);
        string rcId = NewCase(m, rtId, out string wiId, out string next);
        string delIds = "", backWi = "";
        var result = new cSaveResult();
        // backWi receives the new work item that the send-back makes on the same record.
        Assert.True(m.BackWorkItem(next, ref delIds, rcId, rtId, "", ref backWi, ref result), m.ErrDescription);
        Assert.NotEqual("", backWi);
        Assert.Equal(1, Db.Query($"select count(*) from ES_WorkItem where WiId='{backWi}' and RcId='{rcId}'").get_fieldsInt(0));
    }

    [Fact]
    public void WorkItemsOfOneStepAreDealtWithTogether()
    {
        string rtId = Template("A24_Deal" + Pubfunc.RandomNumberStr(6), "9910");
        cESM m = UserFacade(9910, "A24S10", rtId);
        string rc1 = NewCase(m, rtId, out _, out string wi1), rc2 = NewCase(m, rtId, out _, out string wi2);
        // State below 2 counts items not yet dealt with; both Check items start that way.
        Assert.Equal(2, Db.Query($"select count(*) from ES_WorkItem where WiId in ('{wi1}','{wi2}') and State < 2").get_fieldsInt(0));
        // The work items and records go in as comma-joined lists, in matching order.
        Assert.True(m.DealWis(rtId, wi1 + "," + wi2, "", rc1 + "," + rc2), m.ErrDescription);
        Assert.Equal(0, Db.Query($"select count(*) from ES_WorkItem where WiId in ('{wi1}','{wi2}') and State < 2").get_fieldsInt(0));
    }

    [Fact]
    public void ATemplatesRightsOfAUserAreRead()
    {
        string rtId = Template("A24_Acl" + Pubfunc.RandomNumberStr(6));
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin) values (9911, 'a24u9911', 'a24u9911') on conflict do nothing");
        // Only the read right is granted to 9911.
        TemplateTests.Grant(rtId, 9911, "R");
        cESM m = Facade();
        Assert.True(m.GetTmpAcl_withUser(rtId, 9911, Enum_TmpAcl.eAciR), m.ErrDescription);
        // The missing delete right gives false with ErrNumber still 0: the answer is no, not an
        // error.
        Assert.False(m.GetTmpAcl_withUser(rtId, 9911, Enum_TmpAcl.eAciD));
        Assert.Equal(0, m.ErrNumber);
    }

    [Fact]
    public void ProceduresAndFunctionsOfTheDatabaseAreCalled()
    {
        // A table-returning function that appends "!" to its argument, and a scalar one that
        // appends "?".
        Db.Exec("create or replace function a24_rows(a text) returns table(v text) language sql as 'select a || ''!'''");
        Db.Exec("create or replace function a24_one(a text) returns text language sql as 'select a || ''?'''");
        cESM m = Facade();
        IESRecordset rs = null;
        // ExecProcedure returns the function's rows in rs: "x" comes back as "x!".
        Assert.True(m.ExecProcedure("a24_rows", 1, ref rs, "x"), m.ErrDescription);
        Assert.Equal("x!", rs.get_fieldsText(0));
        Assert.True(m.getByDBFunction("a24_one", ref rs, "y"), m.ErrDescription);
        Assert.Equal("y?", rs.get_fieldsText(0));
        // getByDBFunction handles both the scalar and the table-returning function, and returns
        // false for a function that does not exist.
        Assert.True(m.getByDBFunction("a24_rows", ref rs, "z"), m.ErrDescription);
        Assert.Equal("z!", rs.get_fieldsText(0));
        Assert.False(m.getByDBFunction("a24_none", ref rs));
    }

    [Fact]
    public void AProcessIsStoppedAndAnotherDeleted()
    {
        string rtId = Template("A24_Stop" + Pubfunc.RandomNumberStr(6), "9912");
        cESM m = UserFacade(9912, "A24S12", rtId);
        string rc1 = NewCase(m, rtId, out _, out _), rc2 = NewCase(m, rtId, out _, out _);
        // Stopping the process leaves the record with no work item still to be dealt with.
        Assert.True(m.StopProc(rc1), m.ErrDescription);
        Assert.Equal(0, Db.Query($"select count(*) from ES_WorkItem where RcId='{rc1}' and State < 2").get_fieldsInt(0));
        string delWiIds = "";
        var result = new cSaveResult();
        Assert.True(m.DeleteProc(rc2, ref delWiIds, ref result), m.ErrDescription);
        // The process had its Start and Check items, so DeleteProc returns two comma-separated ids
        // and deletes both.
        Assert.Equal(2, delWiIds.Split(',').Length);
        Assert.Equal(0, Db.Query($"select count(*) from ES_WorkItem where RcId='{rc2}'").get_fieldsInt(0));
    }

    [Fact]
    public void ASavedWorkItemIsReleased()
    {
        string rtId = Template("A24_Rel" + Pubfunc.RandomNumberStr(6), "9913");
        cESM m = UserFacade(9913, "A24S13", rtId);
        string rcId = NewCase(m, rtId, out _, out string next);
        // Marks the Check item as saved by 9913, the state ReleaseWorkItem then clears.
        Db.Exec($"update ES_WorkItem set State1={(int)CESEnum_wiState1.wiState_Save}, ComBy=9913, ComByName='a24u9913' where WiId='{next}'");
        Assert.True(m.ReleaseWorkItem(next), m.ErrDescription);
        IESRecordset rs = Db.Query($"select State1, ComBy, ComByName from ES_WorkItem where WiId='{next}'");
        // After the release, State1 and ComBy are 0 and ComByName is empty.
        Assert.Equal(0, rs.get_fieldsInt(0));
        Assert.Equal(0, rs.get_fieldsInt(1));
        Assert.Equal("", rs.get_fieldsText(2));
    }

    [Fact]
    public void WorkItemsAreSentBackTogether()
    {
        string rtId = Template("A24_BBack" + Pubfunc.RandomNumberStr(6), "9914", t => t.ReturnType = CESEnum_wfTaskReturnType.backToSender);
        cESM m = UserFacade(9914, "A24S14", rtId);
        string rc1 = NewCase(m, rtId, out _, out string wi1), rc2 = NewCase(m, rtId, out _, out string wi2);
        string delIds = "";
        var result = new cSaveResult();
        // BatchBackWorkItem takes the items and records as comma-joined lists in matching order.
        // Afterwards neither item is still waiting.
        Assert.True(m.BatchBackWorkItem(rtId, wi1 + "," + wi2, "", rc1 + "," + rc2, ref delIds, ref result), m.ErrDescription);
        Assert.Equal(0, Db.Query($"select count(*) from ES_WorkItem where WiId in ('{wi1}','{wi2}') and State < 2").get_fieldsInt(0));
    }

    [Fact]
    public void TheNextItemToDoOfATaskIsPicked()
    {
        string rtId = Template("A24_Next" + Pubfunc.RandomNumberStr(6), "9915");
        cESM m = UserFacade(9915, "A24S15", rtId);
        string rc1 = NewCase(m, rtId, out _, out string wi1), rc2 = NewCase(m, rtId, out _, out string wi2);
        // Both Check items belong to the same task, whose TId is read from the first.
        int tId = Db.Query($"select TId from ES_WorkItem where WiId='{wi1}'").get_fieldsInt(0);
        // Makes wi1 one minute older than wi2.
        Db.Exec($"update ES_WorkItem set CreDate = CreDate - interval '1 minute' where WiId='{wi1}'");
        string rcId = "";
        // With the default last argument the call picks wi2, the newer item, and sets rcId to its
        // record.
        Assert.Equal(wi2, m.getNextWi(tId, "", 9915, ref rcId));
        Assert.Equal(rc2, rcId);
        // With 0 as the last argument it picks wi1, the item made a minute earlier.
        Assert.Equal(wi1, m.getNextWi(tId, "", 9915, ref rcId, 0));
        Assert.Equal(rc1, rcId);
        // User 9901 performs nothing in this task and gets an empty id.
        Assert.Equal("", m.getNextWi(tId, "", 9901, ref rcId));
    }

    [Fact]
    public void TheWorkBenchHasTheTablesAndRightsOfTheUser()
    {
        string name = "A24_Bench" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        cESM m = UserFacade(9916, "A24S16", rtId);
        string rcId = NewCase(m, rtId, out _, out _);
        ESRtTables tabs = null;
        var acl = new cUserTmpAcl();
        // Fills tabs with the template's tables and acl with the user's rights on it.
        Assert.True(m.GetBenchTmpTable(ref tabs, ref acl, rtId, 9916, new ESCore3.CESType_UserOption()), m.ErrDescription);
        bool found = false;
        // Table names are compared ignoring case.
        foreach (ESRtTable t in tabs) found |= t.Name.Equals(name + "_T", StringComparison.OrdinalIgnoreCase);
        Assert.True(found);
        // Read and create come from the grant in UserFacade.
        Assert.True(acl.read && acl.create);
        IESRecordset rs = null;
        // GetCaseInfo reads the named table's row for the record, so its RtId field matches the
        // template.
        Assert.True(m.GetCaseInfo("ES_RepCase", rcId, rtId, ref rs), m.ErrDescription);
        Assert.Equal(rtId, rs.get_fieldsText("RtId"));
    }

    [Fact]
    public void TheNextStepsWhosePerformersTheSenderAssignsAreTold()
    {
        // With the Assign auth type on Check, the sender picks the step's performers.
        string rtId = Template("A24_Plan" + Pubfunc.RandomNumberStr(6), "9917", t => t.Auth.AuthType = CESEnum_wfAuthType.Assign);
        cESM m = UserFacade(9917, "A24S17", rtId);
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "", next = "";
        int wftId = 0;
        bool logout = false;
        Assert.True(m.CaseNew(rtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        // Asked before any save. next comes back as XML naming the Check step with AllUser="1".
        Assert.True(m.CheckNextWfts(kk, rtId, rcId, piId, wftId, ref next), m.ErrDescription);
        Assert.Contains("Name=\"Check\"", next);
        Assert.Contains("AllUser=\"1\"", next);
    }

    [Fact]
    public void AQueuedCaseIsSavedAgainFromItsStoredData()
    {
        string name = "A24_Queue" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        cESM m = UserFacade(9918, "A24S18", rtId);
        string rcId = NewCase(m, rtId, out _, out _);
        // Changes the stored row directly, outside the facade.
        Db.Exec($"update {name}_T set F1 = '7' where ExcelServerRcId = '{rcId}'");
        m.SaveQueueData(rtId, rcId, "", false, "", "", 0, "");
        // SaveQueueData saves the case from its stored data, so the 7 survives and the case keeps
        // exactly one ES_RepCase row.
        Assert.Equal("7", Db.Query($"select F1 from {name}_T where ExcelServerRcId = '{rcId}'").get_fieldsText(0));
        Assert.Equal(1, Db.Query($"select count(*) from ES_RepCase where RcId = '{rcId}'").get_fieldsInt(0));
    }

    [Fact]
    public void ASentFirstWorkItemIsRepairedAwayWithItsRecordData()
    {
        string name = "A24_Rep" + Pubfunc.RandomNumberStr(6), rtId = Template(name, "9919");
        cESM m = UserFacade(9919, "A24S19", rtId);
        string rcId = NewCase(m, rtId, out string wiId, out string next);
        string delWiIds = "";
        var result = new cSaveResult();
        // Repairing the first, already sent work item removes the item that the sending made.
        Assert.True(m.RepearWorkItem(wiId, ref delWiIds, ref result), m.ErrDescription);
        Assert.Contains(next, delWiIds);
        Assert.Equal(0, Db.Query($"select count(*) from ES_WorkItem where WiId='{next}'").get_fieldsInt(0));
        // It also deletes the record's row in the data table.
        Assert.Equal(0, Db.Query($"select count(*) from {name}_T where ExcelServerRcId='{rcId}'").get_fieldsInt(0));
    }

    [Fact]
    public void TheLocalCacheIsOpenedDumpedAndClosed()
    {
        var m = new cESM();
        m.Connect(State(cESM.cstStaticConnSesId), "", "A24KEY");
        // Opens the cache named by A24KEY, which DumpDB needs.
        Assert.True(m.OpenLocalDB(), m.ErrDescription);
        string file = "";
        // DumpDB writes a copy of the cache and sets file to its path.
        m.DumpDB(ref file);
        Assert.True(File.Exists(file));
        IDBAccessor dba = DBHelper.CreateDba2Local("A24dump", file);
        // The copy contains an es_tmp table; the name is compared in lower case.
        IESRecordset rs = dba.ExecQuery("select count(*) from sqlite_master where type='table' and lower(name)='es_tmp'", new cESParams());
        Assert.Equal(1, rs.get_fieldsInt(0));
        dba.CloseConn();
        // After CloseLocalDB, DumpDB leaves its argument unchanged, so "none" is still there.
        m.CloseLocalDB();
        string again = "none";
        m.DumpDB(ref again);
        Assert.Equal("none", again);
    }

    [Fact]
    public void TheDataOfACaseIsCopiedToTheLocalCache()
    {
        string name = "A24_Loc" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        cESM m = UserFacade(9920, "A24S20", rtId);
        string rcId = NewCase(m, rtId, out _, out _);
        // The value is changed in the server table before the copy, so the cache must show 8.
        Db.Exec($"update {name}_T set F1 = '8' where ExcelServerRcId = '{rcId}'");
        string kk = "";
        // RepCaseData2local copies the record into the cache and returns its key in kk.
        m.RepCaseData2local(rtId, rcId, ref kk);
        Assert.NotEqual("", kk);
        int rttId = Db.Query($"select RttId from ES_Rtts where RtId='{rtId}'").get_fieldsInt(0);
        int rtfId = Db.Query($"select RtfId from ES_Rtfs where RttId={rttId}").get_fieldsInt(0);
        IDBAccessor dba = DBHelper.CreateDba2Local("A24KEY");
        var ps = new cESParams();
        ps.SetText(0, "kk", kk);
        // Cache tables are named by ids. Worked example: RttId 12 and RtfId 34 would give column
        // F34 of table T12, read at the row whose kk matches.
        IESRecordset rs = dba.ExecQuery($"select F{rtfId} from T{rttId} where kk=?", ps);
        Assert.False(rs.eof);
        Assert.Equal("8", rs.get_fieldsText(0));
        dba.CloseConn();
    }

    [Fact]
    public void TheAutoNumbersOfATemplateGoOnAfterTheLargestInItsRecords()
    {
        string name = "A24_Max" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        var x = new ESStdAutoId { Name = name };
        // The auto number is the fixed text "1" followed by a two-digit counter.
        x.AddPart(new CESType_IdPart { PartId = 1, PartType = CESEnum_IdPartType.FixText, FixText = "1" });
        x.AddPart(new CESType_IdPart { PartId = 2, PartType = CESEnum_IdPartType.Num, NumLen = 2 });
        var ids = new ES.ESStdAutoIdRepo();
        ids.Connect(Db.St);
        Assert.True(ids.Add(ref x), ids.ErrDescription);
        // Links the auto number to the template's fields as entry 1.
        Db.Exec($"insert into ES_RTF_STD(StdId, RtfId, No) select {x.Id}, RtfId, 1 from ES_Rtfs where RtId='{rtId}'");
        // Existing values 105 and 107 are prefix 1 followed by counters 05 and 07.
        Db.Exec($"insert into {name}_T(ExcelServerRcId, ExcelServerRtId, F1) values ('{name}1', '{rtId}', 105), ('{name}2', '{rtId}', 107)");
        cESM m = Facade();
        Assert.True(m.InitMaxAutoId(rtId), m.ErrDescription);
        // Worked example: the largest value, 107, is prefix "1" followed by 07, so MaxNum for
        // prefix "1" becomes 7.
        Assert.Equal(7, Db.Query($"select MaxNum from ES_IdRec where StdId={x.Id} and Prefix='1'").get_fieldsInt(0));
        // The next id then continues from 7: "1" followed by 08 gives "108".
        Assert.Equal("108", ids.NewId(ids.GetOne(x.Id), "A24S", name + "3", ""));
    }

    [Fact]
    public void AnAutoNumberIsGivenToTheCaseBeforeItIsSaved()
    {
        string name = "A24_Auto" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        var x = new ESStdAutoId { Name = name };
        x.AddPart(new CESType_IdPart { PartId = 1, PartType = CESEnum_IdPartType.FixText, FixText = "2" });
        x.AddPart(new CESType_IdPart { PartId = 2, PartType = CESEnum_IdPartType.Num, NumLen = 2 });
        var ids = new ES.ESStdAutoIdRepo();
        ids.Connect(Db.St);
        Assert.True(ids.Add(ref x), ids.ErrDescription);
        int rttId = Db.Query($"select RttId from ES_Rtts where RtId='{rtId}'").get_fieldsInt(0);
        int rtfId = Db.Query($"select RtfId from ES_Rtfs where RttId={rttId}").get_fieldsInt(0);
        // Makes the table's field an auto-number field using x.
        Db.Exec($"update ES_Rtfs set StdType={(int)CESEnum_StdType.stdAutoId}, StdId={x.Id} where RtfId={rtfId}");
        // AutoIdGen 1 marks the field to be numbered before the save.
        Db.Exec($"insert into ES_RTF_STD(StdId, RtfId, No, AutoIdGen) values ({x.Id}, {rtfId}, 1, 1)");
        cESM m = UserFacade(9921, "A24S21", rtId);
        App();   // the session's variables (ES_v_SessionUser) are of a session in the application
        Db.Exec("update ES_SesLog set AppId=900 where SesId='A24S21'", "ESSystem");
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "", flds = "";
        int wftId = 0;
        bool logout = false;
        Assert.True(m.CaseNew(rtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        // CreAutoIdBeforeSave numbers the case held in the cache under kk. flds names the filled
        // field as T{RttId}:F{RtfId}.
        Assert.True(m.CreAutoIdBeforeSave(kk, rtId, wftId, rcId, wiId, ref flds, "", 9921), m.ErrDescription);
        Assert.Equal($"T{rttId}:F{rtfId}", flds);
        IDBAccessor dba = DBHelper.CreateDba2Local("A24KEY");
        var ps = new cESParams();
        ps.SetText(0, "kk", kk);
        // Worked example: prefix "2" followed by the first two-digit counter, 01, gives "201" in
        // the cache.
        Assert.Equal("201", dba.ExecQuery($"select F{rtfId} from T{rttId} where kk=?", ps).get_fieldsText(0));
        dba.CloseConn();
    }

    // One dropdown on a date field (31) and on a time field (32): the new case's work data has the values of both (cESM.CleanTim).
    [Fact]
    public void ADropdownOnTheDateAndTheTimeOfFieldsFillsBoth()
    {
        string name = "A24_Dd" + Pubfunc.RandomNumberStr(6);
        // A template whose table has the two fields D1 and D2.
        string rtId = ScheduledTaskTests.Template(name, "D1", "D2").RtId;
        var d = new ESCore.ESStdDropdown { Name = name };
        // A single value that has both a date part and a time part.
        d.ValSet.Add("2026-03-11 08:30");
        var drops = new ESStdDropdownRepo();
        drops.Connect(Db.St);
        Assert.True(drops.Add(ref d), drops.ErrDescription);
        // Two data domains of base type 3 with TimeFmt 1 and 2. The next update gives D1 the first
        // and D2 the second.
        Db.Exec("insert into ES_DataDomain(DomainName, DomainId, BaseType, TimeFmt) values ('A24_Date1', -241, 3, 1), ('A24_Time2', -242, 3, 2) on conflict do nothing");
        Db.Exec($"update ES_DataField set BaseType=3, DataType=case FldName when 'D1' then 'A24_Date1' else 'A24_Time2' end where FldId in (select FldId from ES_Rtfs where RtId='{rtId}')");
        // Puts the dropdown on every field of the template.
        Db.Exec($"update ES_Rtfs set StdType=3, StdId={d.Id} where RtId='{rtId}'");
        Db.Exec($"insert into ES_RTF_STD(StdId, RtfId, No) select {d.Id}, RtfId, 1 from ES_Rtfs where RtId='{rtId}'");
        cESM m = UserFacade(9922, "A24S22", rtId);
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        Assert.True(m.CaseNew(rtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        IDBAccessor dba = DBHelper.CreateDba2Local("A24KEY");
        var ps = new cESParams();
        ps.SetText(0, "kk", kk);
        var got = new System.Collections.Generic.List<string>();
        // Reads the cache's dropdown values for the case, sorted by cboName, so the _31 entry
        // comes before _32.
        for (IESRecordset rs = dba.ExecQuery("select cboName || ':' || v from case_dd_v where kk=? order by cboName", ps); !rs.eof; rs.MoveNext()) got.Add(rs.get_fieldsText(0));
        // The date field gets the date part of the value and the time field gets the time part,
        // each under its own name.
        Assert.Equal(new[] { $"{d.Id}_31:2026-03-11", $"{d.Id}_32:08:30" }, got);
        dba.CloseConn();
    }

    // The record a link matches by its field values (cESM.GetLinkCaseRcId), with its work item, lock and last filler.
    [Fact]
    public void TheLinkedRecordIsFoundByItsFieldValues()
    {
        string n = "A24_Link" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        ESRtTable t = TemplateJobTests.NewTable(x, n + "T", true, "Qty");
        // The record id is the name without its first four characters: "A24_Link123456" gives
        // "Link123456". LockState 2 and LstFiller 9905 are what the lookup should report.
        Db.Exec($"insert into ES_RepCase(RcId, RtId, WiId, LockState, LstFiller) values ('{n.Substring(4)}', '{x.RtId}', 'A24WI1', 2, 9905)");
        Db.Exec($"insert into {n}T(ExcelServerRtId, ExcelServerRcId, Qty) values ('{x.RtId}', '{n.Substring(4)}', 7)");
        // A six-row parameter array: the field's id, the number base type, the value 7, two
        // entries of 1, and a null slot.
        var para = new object[6, 1] { { t.Fields.Item(0).Id }, { (int)CESEnum_BaseType.esBaseTypeNum }, { 7 }, { 1 }, { 1 }, { null } };
        string sql = "", rcId = "", wiId = "";
        bool hasWi = false, locked = false;
        int filler = 0;
        cESM m = Facade();
        Assert.True(m.GetLinkCaseRcId(ref sql, ref para, 0, x.RtId, ref rcId, ref hasWi, ref wiId, ref filler, ref locked, 1), m.ErrDescription);
        // The lookup returns the record, its work item, hasWi, the lock and the last filler, and
        // writes the matched column as table.Qty into the last slot.
        Assert.Equal(new object[] { n.Substring(4), "A24WI1", true, true, 9905, n + "T.Qty" }, new object[] { rcId, wiId, hasWi, locked, filler, para[5, 0] });
        // With the value 8 no record matches, and rcId stays empty.
        para[2, 0] = 8;
        rcId = "";
        Assert.True(m.GetLinkCaseRcId(ref sql, ref para, 0, x.RtId, ref rcId, ref hasWi, ref wiId, ref filler, ref locked, 1), m.ErrDescription);
        Assert.Equal("", rcId);
    }

    // Rows of a business table not yet received become cases of the template (cESM.initData).
    [Fact]
    public void BusinessRowsAreReceivedAsCases()
    {
        string n = "A24_Recv" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        ESRtTable t = TemplateJobTests.NewTable(x, n + "T", true, "Code", "Qty");
        string book = Path.GetTempFileName();
        File.WriteAllText(book, "workbook");
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 20, Cn = 8 });
        var tmps = new cTmpRepo(Db.St);
        Assert.True(tmps.SaveFile(x.RtId, book, sheets.ToXml(), CESEnum_fileFormat.xlsx), tmps.ErrDescription);
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin) values (9904, 'a24filler', 'a24filler') on conflict do nothing");
        // Two business rows keyed by Code, without a record id yet.
        Db.Exec($"insert into {n}T(Code, Qty) values (1, 10), (2, 20)");
        var m = new cESM();
        // A cache file unique to this test, so it starts empty.
        m.Connect(State(cESM.cstStaticConnSesId), "", Path.Combine(Path.GetTempPath(), "a24_recv_" + Guid.NewGuid().ToString("N") + ".db"));
        var rtts = new ESRtTables();
        rtts.Add(t);
        string wiIds = "", rcIds = "", ruleRcIds = "";
        // mt names the business table, pk its key, and filler the user given to every case when
        // fillerOption is 0.
        string para = $"<r mt='{n}T' pk='Code' rtid='{x.RtId}' fillerOption='0' filler='a24filler'/>";
        Assert.True(m.initData(para, rtts, ref wiIds, ref rcIds, ref ruleRcIds, 0, 9904), m.ErrDescription);
        IESRecordset rs = Db.Query($"select count(*), count(distinct c.RcId), min(c.FillUser), min(c.RtId) from {n}T d join ES_RepCase c on c.RcId = d.ExcelServerRcId");
        // Both rows are linked to distinct new records of the template, filled by 9904.
        Assert.Equal(new object[] { 2, 2, 9904, x.RtId }, new object[] { rs.get_fieldsInt(0), rs.get_fieldsInt(1), rs.get_fieldsInt(2), rs.get_fieldsText(3) });
        // A second run finds no rows left to receive, so the number of records stays at two.
        Assert.True(m.initData(para, rtts, ref wiIds, ref rcIds, ref ruleRcIds, 0, 9904), m.ErrDescription);
        Assert.Equal(2, Db.Query("select count(*) from ES_RepCase where RtId='" + x.RtId + "'").get_fieldsInt(0));
    }

    // With a workflow the caller gets the records received and their work items (cESM.initData).
    [Fact]
    public void BusinessRowsReceivedIntoAWorkflowAreReturned()
    {
        string n = "A24_RcWf" + Pubfunc.RandomNumberStr(6);
        cWorkflow wf = ProcessEngineTests.Flow(n, "1");
        var tables = new ESCore3.ESRtTableRepo();
        tables.Connect(Db.St);
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin) values (9904, 'a24filler', 'a24filler') on conflict do nothing");
        Db.Exec($"insert into {n}_T(F1) values (1), (2)");
        string wiIds = "", rcIds = "", ruleRcIds = "";
        // wfOption 1 together with the Start task id sends the received records into the workflow.
        string para = $"<r mt='{n}_T' pk='F1' rtid='{wf.RtId}' fillerOption='0' filler='a24filler' wfOption='1' wftId='{wf.Tasks.Item("Start").TId}'/>";
        var m = new cESM();
        m.Connect(State(cESM.cstStaticConnSesId), "", Path.Combine(Path.GetTempPath(), "a24_recv_" + Guid.NewGuid().ToString("N") + ".db"));
        Assert.True(m.initData(para, tables.GetRtTablesOnRt(wf.RtId, true), ref wiIds, ref rcIds, ref ruleRcIds, 0, 9904), m.ErrDescription);
        // rcIds and wiIds come back comma-joined. The Replace turns them into quoted SQL lists.
        Assert.Equal(2, Db.Query($"select count(*) from {n}_T where ExcelServerRcId in ('{rcIds.Replace(",", "','")}')").get_fieldsInt(0));
        Assert.Equal(2, Db.Query($"select count(*) from ES_WorkItem where WiId in ('{wiIds.Replace(",", "','")}') and RcId in ('{rcIds.Replace(",", "','")}')").get_fieldsInt(0));
    }

    // Rows whose filler is no user are dropped with an error; the other rows wait to be received.
    [Fact]
    public void RowsOfAnUnknownFillerAreDroppedAndTheOthersKept()
    {
        string n = "A24_Fill" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        ESRtTable t = TemplateJobTests.NewTable(x, n + "T", true, "Code", "Who");
        // Who must hold login text, so its column is changed to varchar.
        Db.Exec($"alter table {n}T alter column Who type varchar(50)");
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin) values (9904, 'a24filler', 'a24filler') on conflict do nothing");
        Db.Exec($"insert into {n}T(Code, Who) values (1, 'a24filler'), (2, 'a24nobody')");
        var rtts = new ESRtTables();
        rtts.Add(t);
        string wiIds = "", rcIds = "", ruleRcIds = "";
        // fillerOption 1 takes each row's filler from its Who field.
        string para = $"<r mt='{n}T' pk='Code' rtid='{x.RtId}' fillerOption='1' fillerField='Who'/>";
        // Row 2 names a login that does not exist, so initData returns false.
        Assert.False(Facade().initData(para, rtts, ref wiIds, ref rcIds, ref ruleRcIds, 0, 9904));
        // Only row 1 remains in the business table.
        Assert.Equal("1", Db.Query($"select string_agg(cast(Code as varchar), ',') from {n}T").get_fieldsText(0));
    }
}
