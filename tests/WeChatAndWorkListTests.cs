/*
 * Checks the repositories for chat apps, official accounts and their menus, and the work lists
 * built over workflow tables, all against the shared test database. Each workflow test builds its
 * own process through Proc. Proc writes tasks, users, a case, three work items, a link and to-do
 * rows under fresh random keys, so tests in the "db" collection don't read each other's rows. Most
 * assertions read back through a new repository, so they check what was stored and not an object
 * held in memory. The last test points the lists at the system database to show how each one
 * reports a failed read.
 */
using System;
using System.Linq;
using CLES;
using ObraVan;
using Xunit;

[Collection("db")]
public class WeChatAndWorkListTests
{
    /// <summary>
    /// Appends eight hex characters of a new GUID, so keys like "none" plus the suffix match no row
    /// left by an earlier run.
    /// </summary>
    private static string Uniq(string s) => s + Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// Seeding Random from a GUID hash keeps calls made in the same instant from repeating; Next's
    /// upper bound is exclusive, so ids fall from 100000 to 899999999.
    /// </summary>
    private static int NewId() => new Random(Guid.NewGuid().GetHashCode()).Next(100000, 900000000);

    [Fact]
    public void WeChatAppIsSavedFoundByApplicationAndDeleted()
    {
        int appId = NewId();
        var repo = new WxAppRepository(Db.St);
        var a = new WxApp_ { AppId = appId, WxAppName = Uniq("wx"), CorpId = "corp", AgentId = 1000002, Secret = "s", ScanLogin = true };
        Assert.True(repo.Save2DB(a), repo.ErrDescription);
        // Save2DB writes the new row's Id back into the object and marks it Existing, which is why
        // the later Save2DB of read updates the row instead of inserting one.
        Assert.True(a.Id > 0 && a.Existing);
        WxApp_ read = new WxAppRepository(Db.St).GetOneByAppId(appId);
        Assert.Equal(a.WxAppName, read.WxAppName);
        Assert.True(read.ScanLogin);
        // With the further arguments 0 and 1 the lookup finds nothing and gives an object whose Id
        // is 0, not null.
        Assert.Equal(0, new WxAppRepository(Db.St).GetOneByAppId(appId, 0, 1).Id);

        read.Secret = "s2";
        Assert.True(repo.Save2DB(read), repo.ErrDescription);
        Assert.Equal("s2", new WxAppRepository(Db.St).GetOne(a.WxAppName).Secret);
        Assert.Single(new WxAppRepository(Db.St).GetAll(appId));
        Assert.True(repo.Delete(read));
        // A deleted app reads back as an object with Id 0, while DingAppRepository gives null for
        // a missing row.
        Assert.Equal(0, new WxAppRepository(Db.St).GetOne(a.Id).Id);
    }

    [Fact]
    public void WeChatAppNameIsTakenOnce()
    {
        var repo = new WxAppRepository(Db.St);
        string name = Uniq("wx");
        Assert.True(repo.Save2DB(new WxApp_ { AppId = NewId(), WxAppName = name }), repo.ErrDescription);
        // Only the name repeats; the AppId is new. The save is still refused with a message, and
        // the single match in GetAll shows no row was added.
        Assert.False(repo.Save2DB(new WxApp_ { AppId = NewId(), WxAppName = name }));
        Assert.NotEqual("", repo.ErrDescription);
        Assert.Single(new WxAppRepository(Db.St).GetAll(), x => x.WxAppName == name);
    }

    [Fact]
    public void DingTalkAppIsSavedReadAndDeleted()
    {
        int appId = NewId();
        var repo = new DingAppRepository(Db.St);
        // AgentId 2200000123 is above int.MaxValue (2147483647), so the field must hold a wider
        // type than int; the null AppKey is read back as an empty string.
        var d = new DingApp_ { AppId = appId, DingAppName = Uniq("ding"), AgentId = 2200000123, AppKey = null, Url = "u" };
        Assert.True(repo.Save2DB(d), repo.ErrDescription);
        Assert.True(d.Id > 0);
        DingApp_ read = new DingAppRepository(Db.St).GetOneByAppId(appId);
        Assert.Equal(2200000123, read.AgentId);
        Assert.Equal("", read.AppKey);
        Assert.Equal(d.Id, new DingAppRepository(Db.St).GetOne(d.DingAppName).Id);
        read.Url = "u2";
        Assert.True(repo.Save2DB(read), repo.ErrDescription);
        Assert.Equal("u2", new DingAppRepository(Db.St).GetOne(d.Id).Url);
        // A new object with an existing name and no Id is refused rather than merged.
        Assert.False(new DingAppRepository(Db.St).Save2DB(new DingApp_ { AppId = appId, DingAppName = d.DingAppName }));
        Assert.True(repo.Delete(read), repo.ErrDescription);
        Assert.Null(new DingAppRepository(Db.St).GetOne(d.Id));
        Assert.Empty(new DingAppRepository(Db.St).GetAll(appId));
    }

    [Fact]
    public void OfficialAccountIsSavedListedByApplicationAndDeleted()
    {
        int appId = NewId();
        var repo = new WxMpRepository(Db.St);
        var m = new WxMp { Name = Uniq("mp"), EsAppId = appId, WxAppId = "wxid", DefaultReply = "hi" };
        // Save fills m.Id, which the later GetOne and Delete use.
        Assert.True(repo.Save(m), repo.ErrDescription);
        Assert.True(m.Id > 0);
        WxMp read = new WxMpRepository(Db.St).GetOne(m.Id);
        Assert.Equal("hi", read.DefaultReply);
        read.DefaultReply = "hello";
        Assert.True(repo.Save(read), repo.ErrDescription);
        // GetAll(appId) filters on EsAppId; the check confirms the second Save updated the row in
        // place.
        Assert.Equal("hello", new WxMpRepository(Db.St).GetAll(appId).Single().DefaultReply);
        Assert.Contains(new WxMpRepository(Db.St).GetAll(), x => x.Id == m.Id);
        Assert.True(repo.Delete(m.Id), repo.ErrDescription);
        Assert.Empty(new WxMpRepository(Db.St).GetAll(appId));
    }

    [Fact]
    public void MenuItemsAreSavedAndAParentGoesWithItsChildren()
    {
        int mp = NewId();
        var repo = new WxMpMenuRepository(Db.St);
        // top has no SuperId and must be saved first, so that its Id exists to become sub's
        // SuperId.
        var top = new WxMpMenu { WxMpId = mp, Name = "top", MenuType = CESEnum_MpMenuType.click, OrderNo = 1 };
        Assert.True(repo.Save(top), repo.ErrDescription);
        var sub = new WxMpMenu { WxMpId = mp, Name = "sub", SuperId = top.Id, Level = 1, MenuType = CESEnum_MpMenuType.view, LinkUrl = "http://127.0.0.1/x" };
        Assert.True(repo.Save(sub), repo.ErrDescription);
        var other = new WxMpMenu { WxMpId = mp, Name = "other", MenuType = CESEnum_MpMenuType.miniprogram };
        Assert.True(repo.Save(other), repo.ErrDescription);

        WxMpMenu read = new WxMpMenuRepository(Db.St).GetOne(sub.Id);
        Assert.Equal(CESEnum_MpMenuType.view, read.MenuType);
        read.Name = "sub2";
        Assert.True(repo.Save(read), repo.ErrDescription);
        Assert.Equal(3, new WxMpMenuRepository(Db.St).GetAll(mp).Count);
        Assert.Equal("sub2", new WxMpMenuRepository(Db.St).GetOne(sub.Id).Name);

        // Deleting top also removes its child sub, leaving only other; the removed sub then reads
        // back with Id 0.
        Assert.True(repo.Delete(top.Id), repo.ErrDescription);
        Assert.Equal(new[] { other.Id }, new WxMpMenuRepository(Db.St).GetAll(mp).Select(x => x.Id));
        Assert.Equal(0, new WxMpMenuRepository(Db.St).GetOne(sub.Id).Id);
        Assert.True(new WxMpMenuRepository(Db.St).Delete(other.Id), repo.ErrDescription);
    }

    /// <summary>
    /// A process of workflow rtId: the start item (done by u1) led to an item waiting for u2, and
    /// u1 has an opened item of it.
    /// </summary>
    internal class Proc
    {
        /// <summary>
        /// Each instance draws new keys and ids, so two Procs in one test or in parallel tests
        /// never share rows.
        /// </summary>
        public string RtId = Uniq("rt"), PiId = Uniq("pi"), Wi1 = Uniq("w"), Wi2 = Uniq("w"), Wi3 = Uniq("w");
        public int PId = NewId(), T1 = NewId(), T2 = NewId(), T3 = NewId(), U1 = NewId(), U2 = NewId(), U3 = NewId();

        /// <summary>
        /// showSelf goes into ES_WorkFlow.ShowSelf; passing 1 makes the process personal, which the
        /// visibility test relies on.
        /// </summary>
        public Proc(int showSelf = 0)
        {
            // T1 is the start task (TType 1), T2 the read-only check and T3 a task marked deleted.
            // Wi1 was completed by U1 (State 2) and links to Wi2, which waits for U2 (State 0) and
            // is read. Wi3, on the same task, is opened (State 1) and waits unread for U1.
            Db.Exec($@"insert into ES_WorkFlow (PId, RtId, PName, ShowSelf) values ({PId}, '{RtId}', 'p', {showSelf});
              insert into ES_WfTask (TId, RtId, PId, TType, TName, IfReadOnly) values ({T1}, '{RtId}', {PId}, 1, 'start', 0),
                ({T2}, '{RtId}', {PId}, 0, 'check', 1), ({T3}, '{RtId}', {PId}, 0, 'gone', 0);
              update ES_WfTask set DelFlag = 1 where TId = {T3};
              insert into ES_User (UserId, UserLogin, UserName) values ({U1}, 'l{U1}', 'n1'), ({U2}, 'l{U2}', 'n2'), ({U3}, 'l{U3}', 'n3');
              insert into ES_WfCase (PiId, PId, InitDate, InitUser) values ('{PiId}', {PId}, getdate(), {U1});
              insert into ES_WorkItem (WiId, RcId, TId, PiId, State, CreDate, ComBy, ComByName, ComDate, IsFirst, WiDesc)
                values ('{Wi1}', 'rc', {T1}, '{PiId}', 2, getdate(), {U1}, 'n1', getdate(), 1, 'd1');
              insert into ES_WorkItem (WiId, RcId, TId, PiId, State, CreDate, WiDesc, RemindText) values
                ('{Wi2}', 'rc', {T2}, '{PiId}', 0, getdate(), 'd2', 'r2'), ('{Wi3}', 'rc', {T2}, '{PiId}', 1, getdate(), 'd3', 'r3');
              insert into ES_WiLink (PrevWiId, WiId) values ('{Wi1}', '{Wi2}');
              insert into ES_WiTodo (WiId, UserId, HaveRead) values ('{Wi2}', {U2}, 1), ('{Wi3}', {U1}, 0);");
        }
    }

    [Fact]
    public void DoneListShowsWhatAUserCompletedAndWhetherHeMayTakeItBack()
    {
        var p = new Proc();
        // The done list is built for task T1 and user U1, the completer of Wi1.
        var done = new Donelist(Db.St, p.T1, p.U1);
        Assert.False(done.ErrInfo.HasError(), done.ErrInfo.ErrDescription);
        DoneItem d = done.Items.Single();
        Assert.Equal(p.Wi1, d.WiId);
        Assert.Equal("start", d.TaskName);
        // The next item Wi2 is still unopened (State 0), so the done step may still be taken back
        // or deleted.
        Assert.True(d.CanUndo);
        Assert.True(d.CanDel);
        Assert.True(d.CanWatchWfProc);
        Assert.Empty(new DoneRepository(Db.St).GetAll(p.T1, p.U2));

        // Opening Wi2 (State 1) takes both rights away.
        Db.Exec($"update ES_WorkItem set State = 1 where WiId = '{p.Wi2}'");
        DoneItem moved = new DoneRepository(Db.St).GetAll(p.T1, p.U1).Single();
        Assert.False(moved.CanUndo);
        Assert.False(moved.CanDel);
    }

    [Fact]
    public void ToDoAndDoneCountsPerTask()
    {
        var p = new Proc();
        var todo = new ESTodoNums(Db.St);
        // GetAll fills the collection for one user, and the indexer then finds an entry by task
        // id.
        todo.GetAll(p.U2);
        ESTodoNum n = todo[p.T2];
        // U2 has one to-do on T2 and has read it (HaveRead 1), so Num and ReadCount are both 1.
        Assert.Equal(1, n.Num);
        Assert.Equal(1, n.ReadCount);
        Assert.Equal("check", n.TaskName);
        Assert.False(todo.err.HasError());
        todo.GetAll(p.U1);
        // U1's to-do on T2 is Wi3, which is unread, so ReadCount drops to 0; each GetAll replaces
        // the previous user's counts.
        Assert.Equal(0, todo[p.T2].ReadCount);
        todo.GetAll(p.U3);
        // U3 has no to-do at all, so the collection is left empty.
        Assert.Empty(todo);

        // U1 completed Wi1 on T1, giving a done count of 1 there; U2 has completed nothing.
        DoneNum_ dn = new DoneNumRepository(Db.St).GetAll(p.U1).Single(x => x.TaskId == p.T1);
        Assert.Equal(1, dn.Num);
        Assert.Empty(new DoneNumRepository(Db.St).GetAll(p.U2));
    }

    [Fact]
    public void WorkItemsOfAProcessAndTheItemsAUserIsDoing()
    {
        var p = new Proc();
        var repo = new WxWorkItemsRepository(Db.St);
        // Given any item of a process, GetList returns all of that process's items, here the three
        // under PiId.
        var steps = repo.GetList(p.Wi2);
        Assert.Equal(new[] { p.Wi1, p.Wi2, p.Wi3 }.OrderBy(x => x), steps.Select(x => x.WiId).OrderBy(x => x));
        WorkItem second = steps.Single(x => x.WiId == p.Wi2);
        Assert.Equal(p.Wi1, second.PrevWi);
        Assert.Equal(p.U2, second.UserId);
        Assert.Equal("n2", second.toDoUser);
        Assert.Equal(p.U1, steps.Single(x => x.WiId == p.Wi1).UserId);
        Assert.Equal(p.PiId, repo.GetPiId(p.Wi3));
        Assert.Equal("check", repo.GetOneByWiId(p.Wi3).TaskName);
        // GetDoing returns the opened items (State 1) waiting for a user: Wi3 for U1. Wi2 is still
        // unopened, so U2 has none.
        Assert.Equal(new[] { p.Wi3 }, repo.GetDoing(p.U1).Select(x => x.WiId));
        Assert.Empty(repo.GetDoing(p.U2));
        // An unknown item gives an empty list and an empty process id, not null.
        Assert.Empty(repo.GetList(Uniq("none")));
        Assert.Equal("", repo.GetPiId(Uniq("none")));
    }

    [Fact]
    public void TasksOfATemplateAndItsFirstStep()
    {
        var p = new Proc();
        var repo = new WfTaskRepository(Db.St);
        // T3 carries DelFlag 1, so GetAll leaves it out and GetOne returns null for it.
        Assert.Equal(new[] { p.T1, p.T2 }.OrderBy(x => x), repo.GetAll(p.RtId).Select(x => x.TaskId).OrderBy(x => x));
        // The first step is T1, the task with TType 1.
        WfTask first = repo.GetFirstStep(p.RtId);
        Assert.Equal(p.T1, first.TaskId);
        Assert.Equal("start", first.TaskName);
        Assert.Equal("check", repo.GetOne(p.T2).TaskName);
        Assert.Null(repo.GetOne(p.T3));
        Assert.Null(repo.GetFirstStep(Uniq("none")));
    }

    [Fact]
    public void PersonalProcessIsSeenByItsParticipantsAndItsRightsHolders()
    {
        var p = new Proc(1);
        var repo = new WxWfSelfAclUserRepository(Db.St);
        // U1 started and completed the case and U2 has a to-do on it, so both may see it; U3 takes
        // no part in it.
        Assert.True(repo.IsShowSelf(p.PiId, p.U1));
        Assert.True(repo.IsShowSelf(p.PiId, p.U2));
        Assert.False(repo.IsShowSelf(p.PiId, p.U3));
        // A row in ES_WfSelfAcl for the process grants U3 the right without any part in the case.
        Db.Exec($"insert into ES_WfSelfAcl (PId, AuthBy, UserId) values ({p.PId}, 1, {p.U3})");
        Assert.True(new WxWfSelfAclUserRepository(Db.St).IsShowSelf(p.PiId, p.U3));
        Assert.False(new WxWfSelfAclUserRepository(Db.St).IsShowSelf(Uniq("none"), p.U1));
    }

    /// <summary>A database without the work lists' views (the system database): the lists report the failed read.</summary>
    [Fact]
    public void ListsReportAFailedRead()
    {
        // Every list and repository below gets the same failing connection, so the ids and names
        // passed to them don't matter.
        var sys = new CESTypeConnState { db = "ESSystem" };
        var done = new Donelist(sys, 1, 1);
        Assert.True(done.ErrInfo.HasError());
        Assert.Empty(done.Items);
        // DoneRepository gives null on a failed read, while Donelist keeps the error and leaves
        // Items empty.
        Assert.Null(new DoneRepository(sys).GetAll(1, 1));
        var todo = new ESTodoNums(sys);
        todo.GetAll(1);
        Assert.True(todo.err.HasError());
        Assert.Empty(todo);
        var tasks = new WfTaskRepository(sys);
        Assert.Empty(tasks.GetAll("x"));
        // A failed read gives an empty task list and leaves a non-zero ErrNumber, and IsShowSelf
        // below does the same.
        Assert.NotEqual(0, tasks.ErrNumber);
        var self = new WxWfSelfAclUserRepository(sys);
        Assert.False(self.IsShowSelf("x", 1));
        Assert.NotEqual(0, self.ErrNumber);
    }
}
