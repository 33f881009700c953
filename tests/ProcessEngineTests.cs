using System.Collections.Generic;
using CoreDS3;
using ObraVan;
using Xunit;

/// <summary>The process engine (cProcInstRepo): starting processes, working out performers, routing, notices, progress, stopping, undoing and automatic commits.</summary>
[Collection("db")]
public class ProcessEngineTests
{
    private static readonly CESType_Operator Admin = new CESType_Operator { UserId = 1, UserName = "admin" };

    /// <summary>The engine joined to a connected repository as the facade joins it; the workflow definitions it reads "locally" are the server's here (the work item store's: the local cache named localKey).</summary>
    private static cProcInstRepo Repo(string localKey = "", LocalDB local = null)
    {
        var host = new cProcInstRepo();
        host.Connect(Db.St, "", localKey);
        var p = new cProcInstRepo();
        p.JoinTrans(host, local ?? new LocalDB());
        p.lx(DBHelper.CreateDba(Db.St));
        return p;
    }

    private static int Int(string sql) => Db.Query(sql).get_fieldsInt(0);
    private static string Text(string sql) => Db.Query(sql).get_fieldsText(0);

    /// <summary>A user who may act (AccState 0) or not (2).</summary>
    private static void User(int id, string name, int accState = 0) =>
        Db.Exec($"insert into ES_User(UserId, UserName, UserLogin, DeptId, AccState, Email, OrdNum) values ({id}, '{name}', '{name}', 2, {accState}, '{name}@x.org', {id}) on conflict do nothing");

    /// <summary>A template with one physical table (and its work items' copy) and its workflow Start -> Check -> End; Check is done by the users named.</summary>
    internal static cWorkflow Flow(string name, string checkUsers, System.Action<cWfTask> check = null)
    {
        cTmp x = TemplateJobTests.NewTmp(name);
        ESRtTable table = TemplateJobTests.NewTable(x, name + "_T", true, "F1");
        var dts = new ESCore.RepoInstance.ESDBTableRepo();
        dts.Connect(Db.St);
        Assert.True(dts.DoCreate(dts.GetOne(table.DtId), 1), dts.ErrDescription); // the work items' copy of the table
        var wf = new cWorkflow { RtId = x.RtId, PName = name };
        var start = new cWfTask { TName = "Start", ShapeName = "s1", TType = CESEnum_wfTaskType.startTask, RtId = x.RtId };
        var chk = new cWfTask { TName = "Check", ShapeName = "s2", RtId = x.RtId };
        chk.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.User, UserIds = checkUsers });
        check?.Invoke(chk);
        wf.Tasks.Add(start);
        wf.Tasks.Add(chk);
        wf.Tasks.Add(new cWfTask { TName = "End", ShapeName = "s3", TType = CESEnum_wfTaskType.TermTask, RtId = x.RtId });
        wf.Links.Add(new cWfLink { ShapeName = "l1", FromTaskName = "Start", ToTaskName = "Check" });
        wf.Links.Add(new cWfLink { ShapeName = "l2", FromTaskName = "Check", ToTaskName = "End" });
        var r = new cWorkflowRepo();
        r.Connect(Db.St);
        Assert.True(r.Save(ref wf), r.ErrDescription);
        cWorkflow back = r.GetOne(x.RtId);
        Assert.True(back != null, r.ErrDescription);
        return back;
    }

    /// <summary>Starts the process of one record of the workflow: its first work item.</summary>
    private static string Start(cProcInstRepo p, cWorkflow wf, string rcId)
    {
        var ops = new cRcOperators();
        ops.Add(new CESType_RcOperator { RcId = rcId, opUser = Admin });
        string wiIds = "", piIds = "", tName = "";
        int tId = 0;
        Assert.True(p.Start(wf.RtId, rcId, ref wiIds, ref piIds, ref tId, ref tName, ops), p.ErrDescription);
        return wiIds;
    }

    /// <summary>Commits a work item as the save of the case does: the next tasks get their work items.</summary>
    private static string Commit(cProcInstRepo p, cWorkflow wf, string rcId, string wiId, string task = "Start")
    {
        bool reserved = false, updated = false;
        string prompt = "", openIds = "", nextWiIds = "";
        p.Update_MyData(Admin, rcId, "", wiId, ref reserved, ref updated, ref prompt, ref openIds, ref nextWiIds, false, "", false, false, false, "", "", wf.Tasks.Item(task).TId, wf.RtId);
        return nextWiIds;
    }

    // One process instance and one first work item, open and checked out by its starter, for each record.
    [Fact]
    public void ProcessStartsForEachRecord()
    {
        cWorkflow wf = Flow("A10_PI_Start", "1");
        var ops = new cRcOperators();
        ops.Add(new CESType_RcOperator { RcId = "PI_J3a", opUser = Admin });
        ops.Add(new CESType_RcOperator { RcId = "PI_J3b", opUser = Admin });
        string wiIds = "", piIds = "", tName = "";
        int tId = 0;
        cProcInstRepo p = Repo();
        Assert.True(p.Start(wf.RtId, "PI_J3a,PI_J3b", ref wiIds, ref piIds, ref tId, ref tName, ops), p.ErrDescription);
        Assert.Equal("Start", tName);
        string[] wis = wiIds.Split(','), pis = piIds.Split(',');
        Assert.Equal(2, wis.Length);
        Assert.Equal(2, pis.Length);
        Assert.Equal(wf.PId, Int($"select PId from ES_WfCase where PiId='{pis[1]}'"));
        Assert.Equal("PI_J3b", Text($"select RcId from ES_WorkItem where WiId='{wis[1]}' and PiId='{pis[1]}' and TId={tId} and State=1 and IsFirst=1 and CheckoutBy=1"));
        Assert.Equal(1, Int($"select UserId from ES_WiTodo where WiId='{wis[0]}'"));
    }

    // Errors: no process starts for a template without a workflow; work is not routed to a task nobody may do.
    [Fact]
    public void NoStartWithoutWorkflowNoRouteWithoutPerformers()
    {
        var ops = new cRcOperators();
        ops.Add(new CESType_RcOperator { RcId = "PI_E1", opUser = Admin });
        string wiIds = "", piIds = "", tName = "";
        int tId = 0;
        cProcInstRepo p = Repo();
        Assert.False(p.Start("no_such_rt", "PI_E1", ref wiIds, ref piIds, ref tId, ref tName, ops));
        Assert.NotEqual("", p.ErrDescription);

        User(1003, "pi_gone", 2);
        cWorkflow wf = Flow("A10_PI_Nobody", "1003");
        string wiId = Start(p, wf, "PI_E2");
        var e = Assert.Throws<ESProgException>(() => Commit(p, wf, "PI_E2", wiId));
        Assert.Contains("35513", e.Message);
    }

    // A task's performers are its scopes' users who may act; an actor scope names the starter.
    [Fact]
    public void TaskUsersAreWorkedOut()
    {
        User(1002, "pi_bob");
        User(1003, "pi_gone", 2);
        var wft = new cWfTask { TName = "Check", RtId = "x" };
        wft.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.User, UserIds = "1002,1003" });
        cProcInstRepo p = Repo();
        Assert.Equal("pi_bob", p.TestTaskUser(wft, 1, 1));
        var byStarter = new cWfTask { TName = "Check", RtId = "x" };
        byStarter.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.Actor, ActorType = CESEnum_wftActorType.initiator });
        Assert.Equal("pi_bob", p.TestTaskUser(byStarter, 1002, 1));
        Assert.Equal("", p.TestTaskUser(new cWfTask { TName = "Free", RtId = "x" }, 1, 1));
    }

    // Committing the first item routes the record to the next task, whose performers get it to do.
    [Fact]
    public void CommitRoutesToTheNextTask()
    {
        User(1002, "pi_bob");
        cWorkflow wf = Flow("A10_PI_Route", "1002");
        cProcInstRepo p = Repo();
        string wiId = Start(p, wf, "PI_J5");
        string next = Commit(p, wf, "PI_J5", wiId);
        Assert.False(string.IsNullOrEmpty(next));
        Assert.Equal(2, Int($"select State from ES_WorkItem where WiId='{wiId}'"));
        Assert.Equal(wf.Tasks.Item("Check").TId, Int($"select TId from ES_WorkItem where WiId='{next}'"));
        Assert.Equal(1002, Int($"select UserId from ES_WiTodo where WiId='{next}'"));
        Assert.Equal(1, Int($"select count(*) from ES_WiLink where PrevWiId='{wiId}' and WiId='{next}'"));
        // The last step leads only to the end: the process is finished and no item is made.
        Assert.Equal("", Commit(p, wf, "PI_J5", next, "Check"));
        Assert.Equal(2, Int("select count(*) from ES_WorkItem where RcId='PI_J5'"));
        Assert.Equal(1, Int($"select State from ES_WfCase where PiId=(select PiId from ES_WorkItem where WiId='{next}')"));
    }

    // A parallel task gives each performer a work item; the first keeps the record, the others work on copies of it.
    [Fact]
    public void ParallelTaskGivesEachPerformerAnItem()
    {
        User(1002, "pi_bob");
        cWorkflow wf = Flow("A10_PI_Par", "1,1002", t => t.Flag = CESEnum_wftaskCoManner.parallel);
        cProcInstRepo p = Repo();
        string wiId = Start(p, wf, "PI_J5p");
        string[] next = Commit(p, wf, "PI_J5p", wiId).Split(',');
        Assert.Equal(2, next.Length);
        Assert.Equal("PI_J5p", Text($"select RcId from ES_WorkItem where WiId='{next[0]}'"));
        Assert.NotEqual("PI_J5p", Text($"select RcId from ES_WorkItem where WiId='{next[1]}'"));
        Assert.Equal(1002, Int($"select UserId from ES_WiTodo where WiId='{next[1]}'"));
        Assert.Equal((int)CESEnum_wiType.ParallelWi, Int($"select WiType from ES_WorkItem where WiId='{next[1]}'"));
    }

    // A multi-person task gives each performer an item on the same record, and a host item that gathers them.
    [Fact]
    public void MultiPersonTaskGathersItsItemsUnderAHost()
    {
        User(1002, "pi_bob");
        cWorkflow wf = Flow("A10_PI_Multi", "1,1002", t => t.Flag = CESEnum_wftaskCoManner.MultiFill);
        cProcInstRepo p = Repo();
        string wiId = Start(p, wf, "PI_J5m");
        string next = Commit(p, wf, "PI_J5m", wiId);
        Assert.Equal(2, next.Split(',').Length);
        Assert.Equal(3, Int("select count(*) from ES_WorkItem where RcId='PI_J5m' and TId=" + wf.Tasks.Item("Check").TId));
        Assert.Equal(1, Int($"select count(*) from ES_WorkItem where RcId='PI_J5m' and WiType={(int)CESEnum_wiType.MultiBeginWi}"));
    }

    // Two parallel branches meet in a joint task; the task after it gets its item only when both branches are committed.
    [Fact]
    public void JointWaitsForEveryBranch()
    {
        User(1002, "pi_bob");
        cTmp x = TemplateJobTests.NewTmp("A10_PI_Joint");
        var wf = new cWorkflow { RtId = x.RtId, PName = "A10_PI_Joint" };
        var types = new[] { CESEnum_wfTaskType.startTask, CESEnum_wfTaskType.ProcTask, CESEnum_wfTaskType.ProcTask, CESEnum_wfTaskType.JointTask, CESEnum_wfTaskType.ProcTask, CESEnum_wfTaskType.TermTask };
        string[] names = { "Start", "A", "B", "J", "Check", "End" };
        for (int i = 0; i < names.Length; i++)
        {
            var t = new cWfTask { TName = names[i], ShapeName = "s" + i, TType = types[i], RtId = x.RtId };
            t.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.User, UserIds = names[i] == "Check" ? "1002" : "1" });
            wf.Tasks.Add(t);
        }
        foreach (string l in new[] { "Start-A", "Start-B", "A-J", "B-J", "J-Check", "Check-End" })
            wf.Links.Add(new cWfLink { ShapeName = l, FromTaskName = l.Split('-')[0], ToTaskName = l.Split('-')[1] });
        var r = new cWorkflowRepo();
        r.Connect(Db.St);
        Assert.True(r.Save(ref wf), r.ErrDescription);
        wf = r.GetOne(x.RtId);
        var local = new LocalDB(); // the work item store reads the joint's workflow from a local cache of the test's own
        local.dce(Db.St, "A10_PI_Joint");
        bool changed = false;
        Assert.True(local.dcr(x.RtId, ref changed));
        cProcInstRepo p = Repo("A10_PI_Joint");
        string[] branches = Commit(p, wf, "PI_J5j", Start(p, wf, "PI_J5j")).Split(',');
        Assert.Equal(2, branches.Length);
        Assert.Equal("", Commit(p, wf, "PI_J5j", branches[0], "A"));
        Assert.Equal(0, Int("select count(*) from ES_WorkItem where RcId='PI_J5j' and TId=" + wf.Tasks.Item("Check").TId));
        string next = Commit(p, wf, "PI_J5j", branches[1], "B");
        Assert.Equal(1002, Int($"select UserId from ES_WiTodo where WiId='{next}'"));
        Assert.Equal(wf.Tasks.Item("Check").TId, Int($"select TId from ES_WorkItem where WiId='{next}'"));
    }

    // A transfer task hands the record's data to a new record of another workflow; the transfer's performers get its first item to do.
    [Fact]
    public void TransferStartsTheOtherWorkflow()
    {
        User(1002, "pi_bob");
        cWorkflow target = Flow("A10_PI_TrT", "1002");
        cTmp x = TemplateJobTests.NewTmp("A10_PI_TrS");
        ESRtTable table = TemplateJobTests.NewTable(x, "A10_PI_TrS_T", true, "F1");
        var wf = new cWorkflow { RtId = x.RtId, PName = "A10_PI_TrS" };
        wf.Tasks.Add(new cWfTask { TName = "Start", ShapeName = "s1", TType = CESEnum_wfTaskType.startTask, RtId = x.RtId });
        var tr = new cWfTask { TName = "Trans", ShapeName = "s2", TType = CESEnum_wfTaskType.transTask, RtId = x.RtId, RtIdNew = target.RtId, PIdNew = target.PId, TIdNew = target.Tasks.Item("Start").TId };
        tr.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.User, UserIds = "1" });
        tr.DataTrans.Add(new CESType_wftDataTran { RtfIdFrom = Int($"select RtfId from ES_Rtfs where RtId='{x.RtId}'"), RtfIdTo = Int($"select RtfId from ES_Rtfs where RtId='{target.RtId}'") });
        wf.Tasks.Add(tr);
        wf.Tasks.Add(new cWfTask { TName = "End", ShapeName = "s3", TType = CESEnum_wfTaskType.TermTask, RtId = x.RtId });
        wf.Links.Add(new cWfLink { ShapeName = "l1", FromTaskName = "Start", ToTaskName = "Trans" });
        wf.Links.Add(new cWfLink { ShapeName = "l2", FromTaskName = "Trans", ToTaskName = "End" });
        var r = new cWorkflowRepo();
        r.Connect(Db.St);
        Assert.True(r.Save(ref wf), r.ErrDescription);
        wf = r.GetOne(x.RtId);
        Db.Exec($"insert into {table.RefName}(ExcelServerRcId, ExcelServerRn, F1) values ('PI_TR', 1, 42)");
        var tables = new ESCore3.ESRtTableRepo();
        tables.Connect(Db.St);
        BOTable form = tables.GetRtTablesOnRt(target.RtId).Item(0).cnk(); // the form the target record opens in (the client's "local" tables are the server's here)
        form.Connect(DBHelper.CreateDba(Db.St));
        Assert.True(form.Create(false, -1), form.ErrDescription);
        var local = new LocalDB(); // the target's definitions are fetched into the client's local cache
        local.dce(Db.St, "A10_PI_Tr");
        cProcInstRepo p = Repo("A10_PI_Tr", local);
        string next = Commit(p, wf, "PI_TR", Start(p, wf, "PI_TR"));
        Assert.Equal(target.Tasks.Item("Start").TId, Int($"select TId from ES_WorkItem where WiId='{next}' and RcId<>'PI_TR'"));
        Assert.Equal(1, Int($"select UserId from ES_WiTodo where WiId='{next}'"));
        Assert.Equal(1, Int($"select count(*) from ES_WiLink l join ES_WorkItem w on w.WiId=l.PrevWiId where l.WiId='{next}' and w.RcId='PI_TR' and w.TId={wf.Tasks.Item("Trans").TId}"));
        Assert.Equal(42, Int($"select F1 from A10_PI_TrT_T_wi where ExcelServerWiId='{next}'"));
    }

    // The performers of a new work item get the to-do mail and news of the task as its workflow was saved.
    [Fact]
    public void PerformersAreNotified()
    {
        User(1002, "pi_bob");
        cWorkflow wf = Flow("A10_PI_Note", "1002", t =>
        {
            t.IfSendEmail = true;
            t.IfSendSms = true;
            t.Notices.Add(new CESType_wftNotice { NoticeType = CESEnum_wftNoticeType.Todo, NoticeTitle = "To do", NoticeSpec = "Please check" });
            t.Notices.Add(new CESType_wftNotice { NoticeType = CESEnum_wftNoticeType.news, NoticeTitle = "", NoticeSpec = "News" });
        });
        cWfTask wft = wf.Tasks.Item("Check");
        Assert.True(wft.IfSendEmail && wft.IfSendSms);
        var wi = new cWorkItem { WiId = "PI_J6W", RcId = "PI_J6", UserIds = "1002", CreByName = "admin", TName = "Check" };
        Repo()._CreateWi_Notice(Admin, wft, ref wi, "", "Leave of bob");
        Assert.Equal("pi_bob@x.org", Text("select MailTo from ESSystem..ES_MailQ where WiId='PI_J6W'"));
        Assert.Equal(1002, Int("select UserId from ESSystem..ES_ImQ where SourceId='PI_J6W' and Target=0"));
    }

    // The progress of a process lists its steps; its instance is read by a work item.
    [Fact]
    public void ScheduleShowsTheSteps()
    {
        cWorkflow wf = Flow("A10_PI_Sch", "1");
        cProcInstRepo p = Repo();
        string wiId = Start(p, wf, "PI_J7");
        string spec = "", startWiId = "";
        var links = new Dictionary<string, string>();
        Assert.True(p.GetSchedule(wiId, ref spec, ref startWiId, ref links), p.ErrDescription);
        Assert.Contains(wiId, spec);
        ESCore3.cProcInst pi = Repo().GetOne(wiId);
        Assert.Equal(wf.PId, pi.PId);
        Assert.Equal(Text($"select PiId from ES_WorkItem where WiId='{wiId}'"), pi.PiId);
    }

    // Stopping a record's process closes its open items and the process.
    [Fact]
    public void ProcessIsStopped()
    {
        cWorkflow wf = Flow("A10_PI_Stop", "1");
        cProcInstRepo p = Repo();
        string wiId = Start(p, wf, "PI_J8");
        string stopped = "";
        Assert.True(p.StopProc("PI_J8", ref stopped), p.ErrDescription);
        Assert.Equal(2, Int($"select State from ES_WorkItem where WiId='{wiId}'"));
        Assert.Equal(0, Int($"select count(*) from ES_WiTodo where WiId='{wiId}'"));
        Assert.Equal(1, Int($"select count(*) from ES_WiTodo_Done where WiId='{wiId}' and UserId=1"));
        Assert.Equal(2, Int($"select c.State from ES_WfCase c join ES_WorkItem w on w.PiId=c.PiId where w.WiId='{wiId}'"));
    }

    // A committed item is taken back: the next item goes and the item is open again; a checked-out item is released.
    [Fact]
    public void CommitIsUndoneAndItemReleased()
    {
        User(1002, "pi_bob");
        cWorkflow wf = Flow("A10_PI_Undo", "1002");
        cProcInstRepo p = Repo();
        string wiId = Start(p, wf, "PI_J10");
        string next = Commit(p, wf, "PI_J10", wiId);
        cWorkItems wis = new cWorkItems();
        Assert.True(p.gif(wiId, ref wis), p.ErrDescription);
        string rcIds = "", wiIds = "";
        Assert.True(p.gij(wis.Item(wiId), ref wis, ref rcIds, ref wiIds), p.ErrDescription);
        Assert.Equal(0, Int($"select count(*) from ES_WorkItem where WiId='{next}'"));
        Assert.True(Int($"select State from ES_WorkItem where WiId='{wiId}'") < 2);
        Assert.True(p.gkj(wiId), p.ErrDescription);
        Assert.Equal(0, Int($"select ComBy from ES_WorkItem where WiId='{wiId}'"));
    }

    // Work sent back from the next task returns to the item it came from, and the returning item waits again.
    [Fact]
    public void WorkIsReturnedToTheSender()
    {
        User(1002, "pi_bob");
        cWorkflow wf = Flow("A10_PI_Back", "1002");
        cProcInstRepo p = Repo();
        string wiId = Start(p, wf, "PI_J10b");
        string next = Commit(p, wf, "PI_J10b", wiId);
        string prev = "", multi = "";
        var wis = new cWorkItems();
        Assert.True(p.giv(next, CESEnum_wfTaskReturnType.backToSender, ref prev, ref wis, ref multi, ""), p.ErrDescription);
        Assert.Equal(wiId, prev);
        Assert.Equal(CESEnum_wiState.wiState_Wait, wis.Item(next).State);
        Assert.Equal("", multi);
    }

    // The next steps of a task and who will be assigned to them.
    [Fact]
    public void NextStepsAndTheirPerformersAreTold()
    {
        User(1002, "pi_bob");
        cWorkflow wf = Flow("A10_PI_Plan", "1002");
        cProcInstRepo p = Repo();
        string next = "", users = "";
        cWorkflow loaded = null;
        p.gja("", wf.RtId, "PI_J12", wf.Tasks.Item("Start").TId, ref next, ref loaded);
        int check = wf.Tasks.Item("Check").TId;
        Assert.Equal(check.ToString(), next);
        p.gjd(Admin, "PI_J12", loaded.Tasks.ItemById(check), "", ref users);
        Assert.Equal("1002", users);
    }

    // Items whose performer sent them to himself are committed automatically when the task says so.
    [Fact]
    public void SelfSentItemsAreAutoCommitted()
    {
        cWorkflow wf = Flow("A10_PI_Auto", "1");
        Db.Exec($"update ES_WfTask set SenderIsSelfAutoCommit=1 where PId={wf.PId} and TName='Start'");
        cProcInstRepo p = Repo();
        string wiId = Start(p, wf, "PI_J13");
        Dictionary<string, string> items = p.gkh(1, Enum_AutoCommitType.SenderIsSelf);
        Assert.Contains($"PI_J13@|#${wiId}@|#$", items[wf.RtId]);
        Assert.DoesNotContain(wf.RtId, p.gkh(1, Enum_AutoCommitType.SenderInStepUser).Keys);
        Db.Exec($"update ES_WfTask set SenderIsSelfAutoCommit=0 where PId={wf.PId}"); // PI_J13 has no case row: later saves of user 1 must not commit its item
    }

    // A work item due for reminding is listed and gets the task's deadline mail; a one-time reminder is not repeated.
    [Fact]
    public void DeadlineReminderIsMailed()
    {
        cWorkflow wf = Flow("A10_PI_Rmd", "1", t =>
        {
            t.DLType.IfRemind = CESEnum_wfrmdManner.once;
            t.Notices.Add(new CESType_wftNotice { NoticeType = CESEnum_wftNoticeType.deadLine, NoticeTitle = "Late", NoticeSpec = "Check it" });
        });
        cProcInstRepo p = Repo();
        string wiId = Commit(p, wf, "PI_J14", Start(p, wf, "PI_J14"));
        Db.Exec($"update ES_WorkItem set RmdTime=getdate() where WiId='{wiId}'");
        var items = new ESCore.BO.cWorkItemRepo();
        items.Connect(Db.St);
        Assert.True(items.GetReminds().ContainsKey(wiId), items.ErrDescription); // the item waiting at a task with a deadline notice
        var wis = new cWorkItems();
        wis.Add(wiId, new cWorkItem { WiId = wiId, RcId = "PI_J14", TId = wf.Tasks.Item("Check").TId, MailTo = "bob@x.org", CreByName = "admin", Desc = "Leave" }, 0);
        Assert.True(p.gkk(wis), p.ErrDescription);
        Assert.Equal("Late", Text($"select EmSubject from ESSystem..ES_MailQ where WiId='{wiId}' and MailTo='bob@x.org'"));
        Assert.Equal(0, Int($"select count(*) from ES_WorkItem where WiId='{wiId}' and RmdTime is not null"));
    }
}
