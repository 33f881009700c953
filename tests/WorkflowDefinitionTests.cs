/*
 * Tests for workflow storage and queries, run against the shared database of the "db" collection.
 * Most tests build the same three-task template with Flow, save it through a fresh repository, and
 * then check what the repository reads back or derives from it. Other tests seed rows directly
 * with Db.Exec to set up links, cases, work items or source tables. Each test uses its own RtId,
 * RcId and WiId values, so rows left behind by one test do not collide with another's. The route
 * test never touches the database: it assigns task ids by hand.
 */
using System.Linq;
using CoreDS3;
using ESCore.BO;
using ObraVan;
using Xunit;

/// <summary>Workflow definitions: storing a template's workflow, asking about its structure, and the route checks the designer makes.</summary>
[Collection("db")]
public class WorkflowDefinitionTests
{
    /// <summary>
    /// Every call returns a new repository already connected to the collection's shared Db.St, so a
    /// test can call Repo() inline for each step.
    /// </summary>
    private static cWorkflowRepo Repo()
    {
        var r = new cWorkflowRepo();
        r.Connect(Db.St);
        return r;
    }

    /// <summary>Start -> Check -> End, with a transfer task after Check leading into another workflow.</summary>
    private static cWorkflow Flow(string rtId)
    {
        // Only Start and End get a TType; Check keeps its default type and is marked parallel,
        // which the route and read-back tests rely on.
        var wf = new cWorkflow { RtId = rtId, PName = "Leave " + rtId };
        wf.Tasks.Add(new cWfTask { TName = "Start", ShapeName = "s1", TType = CESEnum_wfTaskType.startTask, RtId = rtId });
        wf.Tasks.Add(new cWfTask { TName = "Check", ShapeName = "s2", Flag = CESEnum_wftaskCoManner.parallel, RtId = rtId });
        wf.Tasks.Add(new cWfTask { TName = "End", ShapeName = "s3", TType = CESEnum_wfTaskType.TermTask, RtId = rtId });
        // Links name their ends by task name only; the numeric ends TId and TTId are left unset
        // here and are filled in later, as the route test does by hand.
        wf.Links.Add(new cWfLink { ShapeName = "l1", FromTaskName = "Start", ToTaskName = "Check" });
        wf.Links.Add(new cWfLink { ShapeName = "l2", FromTaskName = "Check", ToTaskName = "End" });
        return wf;
    }

    [Fact]
    public void WorkflowIsStoredReadAndRemoved()
    {
        cWorkflowRepo r = Repo();
        cWorkflow wf = Flow("RT_J1");
        // Save takes the workflow by ref; on failure the repository's ErrDescription becomes the
        // assertion message.
        Assert.True(r.Save(ref wf), r.ErrDescription);
        Assert.True(wf.ExistsInDB);
        cWorkflow back = r.GetOne("RT_J1");
        // The counts match Flow: three tasks and two links.
        Assert.Equal(3, back.TaskCount);
        Assert.Equal(2, back.Links.Count);
        cWfTask check = back.Tasks.Item("Check");
        Assert.Equal(CESEnum_wftaskCoManner.parallel, check.Flag);
        // Checks that ItemById finds the same task that the name lookup returned.
        Assert.Equal(check.TId, back.Tasks.ItemById(check.TId).TId);
        Assert.True(r.HasWorkflow("RT_J1"));
        Assert.True(r.Delete("RT_J1"), r.ErrDescription);
        Assert.False(r.HasWorkflow("RT_J1"));
        // After Delete, GetOne still returns an object rather than null, and its RtId is empty.
        Assert.Equal("", r.GetOne("RT_J1").RtId);
    }

    [Fact]
    public void WorkflowWithoutTasksIsRemovedWhenSaved()
    {
        cWorkflowRepo r = Repo();
        cWorkflow wf = Flow("RT_EMPTY");
        Assert.True(r.Save(ref wf), r.ErrDescription);
        // Marking every task IfDel and saving again leaves no tasks, and the whole workflow is
        // then gone from the database.
        foreach (cWfTask t in wf.Tasks) t.IfDel = true;
        Assert.True(r.Save(ref wf), r.ErrDescription);
        Assert.False(r.HasWorkflow("RT_EMPTY"));
    }

    [Fact]
    public void StructureIsAnswered()
    {
        cWorkflowRepo r = Repo();
        cWorkflow wf = Flow("RT_J2");
        Assert.True(r.Save(ref wf), r.ErrDescription);
        int startTId = 0;
        // GetWfTasks returns the tasks as text and sets the start task's id through the ref
        // argument; each task appears as "name,id".
        string tasks = r.GetWfTasks("RT_J2", ref startTId);
        Assert.Equal(wf.Tasks.Item("Start").TId, startTId);
        Assert.Contains("Check," + wf.Tasks.Item("Check").TId, tasks);
        Assert.Equal("RT_J2", r.GetTaskRtId(wf.Tasks.Item("End").TId));
        Assert.False(r.CheckDoExist(wf.Tasks.Item("Check").TId));
        Assert.Equal("Check", r.GetOneTask(wf.Tasks.Item("Check").TId).TName);
    }

    // The reminder run reads its work items' tasks by id, also those without a deadline row.
    [Fact]
    public void TasksAreReadByIdWithOrWithoutADeadline()
    {
        cWorkflow wf = Flow("RT_TIDS");
        Assert.True(Repo().Save(ref wf), "save");
        // End loses its deadline row, yet all three ids, joined as e.g. "11,12,13", must still
        // come back.
        Db.Exec("delete from ES_WftDeadline where TId=" + wf.Tasks.Item("End").TId);
        Assert.Equal(3, Repo().GetTasksByTids(string.Join(",", wf.Tasks.Select(t => t.TId))).Count);
    }

    [Fact]
    public void RouteChecksFollowTheLinksBothWays()
    {
        cWorkflow wf = Flow("RT_ROUTE");
        int id = 10;
        // Pre-increment gives Start, Check and End ids 11, 12 and 13. AddId registers each id so
        // that ItemById can resolve it without a database.
        foreach (cWfTask t in wf.Tasks) { t.TId = ++id; wf.Tasks.AddId(t.TId, t.TName); }
        // Link ends are resolved from names: l1 becomes 11→12 and l2 becomes 12→13.
        foreach (cWfLink l in wf.Links) { l.TId = wf.Tasks.Item(l.FromTaskName).TId; l.TTId = wf.Tasks.Item(l.ToTaskName).TId; }
        string other = "";
        // Walking forward from s1 with the parallel manner finds Check, so the result is true.
        Assert.True(wf.CheckRoute("s1", false, ref other, CESEnum_wfTaskType.unknown, CESEnum_wftaskCoManner.parallel));
        // End has no outgoing link, so a forward walk from s3 finds nothing.
        Assert.False(wf.CheckRoute("s3", false, ref other, CESEnum_wfTaskType.unknown, CESEnum_wftaskCoManner.unknown));
        // A backward walk from s3 goes End→Check→Start and reaches the start task.
        Assert.True(wf.CheckRoute("s3", true, ref other, CESEnum_wfTaskType.startTask, CESEnum_wftaskCoManner.unknown));
        // Backward from Check only Start lies behind it; End, the terminal task, is ahead, so the
        // result is false.
        Assert.False(wf.CheckRoute("s2", true, ref other, CESEnum_wfTaskType.TermTask, CESEnum_wftaskCoManner.unknown));
        // A transfer task hands the walk over to the workflow it leads into.
        cWfTask end = wf.Tasks.Item("End");
        // End becomes a transfer task into workflow 7 at task 42.
        end.TType = CESEnum_wfTaskType.transTask; end.PIdNew = 7; end.TIdNew = 42;
        // The forward walk reaches the transfer task and writes PIdNew and TIdNew into other as
        // "7|42".
        Assert.False(wf.CheckRoute("s1", false, ref other, CESEnum_wfTaskType.InTask, CESEnum_wftaskCoManner.unknown));
        Assert.Equal("7|42", other);
    }

    // A joint's fade-in tasks: every task before it, also one whose id is part of the text of another's.
    [Fact]
    public void TasksBeforeATaskAreFoundBackToTheStart()
    {
        // Removes any rows left by an earlier run so that the insert cannot clash on RouteId.
        Db.Exec("delete from ES_WfLink where RouteId in (90401, 90402)");
        // Chain 9001→90012→900123 in PId 904. Each id is a text prefix of the next, so a match on
        // text alone would confuse them.
        Db.Exec("insert into ES_WfLink (RouteId, PId, TId, TTId) values (90401, 904, 9001, 90012), (90402, 904, 90012, 900123)");
        string ids = "";
        Assert.True(Repo().GetTaskList_FromFadeIn(900123, ref ids));
        // Predecessors are listed nearest first: 90012, then 9001.
        Assert.Equal("90012,9001", ids);
    }

    [Fact]
    public void WorkItemsMakeTheToDoAndDoneLists()
    {
        cWorkflow wf = Flow("RT_J9");
        Assert.True(Repo().Save(ref wf), "save");
        int check = wf.Tasks.Item("Check").TId;
        // The work item needs a case row for RT_J9 to hang on.
        Db.Exec("insert into ES_RepCase (RcId, RtId, HidState, LstFillerName) values ('J9RC', 'RT_J9', 0, 'admin')");
        var wis = new cWorkItemRepo();
        wis.Connect(Db.St);
        wis.gsi(new cWorkItem { WiId = "J9W1", RcId = "J9RC", TId = check, PiId = "J9P", TodoUserIds = "1", CreBy = 2, CreByName = "u2", Desc = "leave" });
        cWorkItem wi = wis.GetOne("J9W1");
        Assert.Equal("Check", wi.TName);
        // A newly inserted item starts in the Wait state.
        Assert.Equal(CESEnum_wiState.wiState_Wait, wi.State);
        string wiId = "";
        Assert.True(wis.GetWiId(1, "J9RC", ref wiId));
        Assert.Equal("J9W1", wiId);
        Assert.True(wis.GetWiId("J9RC", check, CESEnum_wiState.wiState_Wait, ref wiId));
        Assert.Equal("J9W1", wiId);
        Assert.Equal("J9W1", wis.GetTodoWiId("J9RC"));
        Assert.True(wis.HasUnComWi("J9W1"));
        // gsw gives "TId:WiId" for the process instance, e.g. "12:J9W1" if Check's id were 12.
        Assert.Equal(check + ":J9W1", wis.gsw("J9P"));

        int rows = 0;
        string sort = "";
        // Lists user 1's waiting items; rows and sort are outputs through ref.
        IESRecordset todo = wis.GetList(1, CESEnum_wiState.wiState_Wait, ref rows, ref sort);
        Assert.True(todo != null, wis.ErrDescription);
        Assert.Equal("J9W1", todo.get_fieldsText("_wiId"));
        Assert.Equal(0, todo.get_fieldsInt("_read"));
        // SetRead(1) sets HaveRead to 1 on user 1's to-do row, which the next line checks.
        wis.SetRead(1);
        Assert.Equal(1, Db.Query("select HaveRead from ES_WiTodo where WiId = 'J9W1'").get_fieldsInt(0));

        // Finishing the item as user 1 moves it from to-do to done: it stops counting as
        // uncompleted, drops from GetTodoWiId, appears in the Com list, and gains an
        // ES_WiTodo_Done row.
        wis.gsg("J9W1", new CESType_Operator { UserId = 1, UserName = "admin" });
        Assert.False(wis.HasUnComWi("J9W1"));
        Assert.Equal("", wis.GetTodoWiId("J9RC"));
        IESRecordset done = wis.GetList(1, CESEnum_wiState.wiState_Com, ref rows, ref sort);
        Assert.Equal("J9W1", done.get_fieldsText("_wiId"));
        Assert.False(Db.Query("select 1 from ES_WiTodo_Done where WiId = 'J9W1' and UserId = 1").eof);
    }

    [Fact]
    public void DataTransferQueryReadsTheSourceRowsOfTheRecord()
    {
        // ExcelServerRcId ties source rows to a record; ExcelServerRn orders the detail rows.
        Db.Exec("create table if not exists A10Src (Qty int, Name varchar(20), ExcelServerRcId varchar(20), ExcelServerRn int)");
        Db.Exec("create table if not exists A10SrcMain (Dept varchar(20), ExcelServerRcId varchar(20))");
        Db.Exec("delete from A10Src; delete from A10SrcMain");
        Db.Exec("insert into A10SrcMain values ('Sales', 'R1'), ('Other', 'R2')");
        // R1's rows are inserted out of Rn order. The query must still return Rn 1 ('a', 3) before
        // Rn 2 ('b', 5), and leave out R2.
        Db.Exec("insert into A10Src values (5, 'b', 'R1', 2), (3, 'a', 'R1', 1), (9, 'x', 'R2', 1)");
        var dt = new cWftDataTrans();
        // A simple (one-row) field: Dept of A10SrcMain goes to target field 11 in target table 1.
        dt.Add(new CESType_wftDataTran { RtfIdTo = 11, RttIdTo = 1, Style_To = CESEnum_TabStyle.simple, RttIdFrom = 7, Style_From = CESEnum_TabStyle.simple, RefName_From = "A10SrcMain", FldRealName_From = "Dept" });
        dt.Add(new CESType_wftDataTran { RtfIdTo = 21, RttIdTo = 2, Style_To = CESEnum_TabStyle.byRow, RttIdFrom = 8, Style_From = CESEnum_TabStyle.byRow, RefName_From = "A10Src", FldRealName_From = "Qty" });
        dt.Add(new CESType_wftDataTran { RtfIdTo = 22, RttIdTo = 2, Style_To = CESEnum_TabStyle.byRow, RttIdFrom = 8, Style_From = CESEnum_TabStyle.byRow, RefName_From = "A10Src", FldRealName_From = "Name" });
        int main = 0;
        // Columns are named F{RtfIdTo}, and main receives the RttIdTo of the simple table, here 1.
        Assert.Equal("F11", dt.gmn(ref main));
        Assert.Equal(1, main);
        Assert.Equal(new[] { 1, 2 }, dt.gxs.ToArray());
        // gmo(2) lists the target field ids that belong to target table 2.
        Assert.Equal(new[] { 21, 22 }, dt.gmo(2).ToArray());
        // Each result row carries the main value Sales next to one detail row: F22='a' first, then
        // F21=5, then eof.
        IESRecordset rs = Db.Query(dt.gmm("R1"));
        Assert.Equal("Sales", rs.get_fieldsText("F11"));
        Assert.Equal("a", rs.get_fieldsText("F22"));
        rs.MoveNext();
        Assert.Equal(5, rs.get_fieldsInt("F21"));
        rs.MoveNext();
        Assert.True(rs.eof);
        // The staged form reads the local tables T{RttIdFrom} under the key.
        Assert.Contains("from T7 a7,T8 a8 where a7.kk='k''1' and a8.kk='k''1'", dt.gml("k'1"));
    }

    [Fact]
    public void PerformerChoiceSaysWhoseDataItNeeds()
    {
        var auth = new cWftAuth();
        bool starter = false, ops = false, last = false;
        // With no roles and no scopes, none of the three flags is set.
        auth.glx(ref starter, ref ops, ref last);
        Assert.False(starter || ops || last);
        // Together these two department scopes set starter and ops but not last.
        auth.Roles.Add("1", new CESType_wftRole { RoleId = 1, DeptScope = CESEnum_wfDeptScope.sameOrgAsCreator }, 1);
        auth.Roles.Add("2", new CESType_wftRole { RoleId = 2, DeptScope = CESEnum_wfDeptScope.SubDept }, 2);
        auth.glx(ref starter, ref ops, ref last);
        Assert.True(starter && ops && !last);
        // The flags are reset so that the next call shows only what the sender scope sets.
        starter = ops = false;
        auth.Roles.Clear();
        // An actor scope of type sender sets last only.
        auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.Actor, ActorType = CESEnum_wftActorType.sender });
        auth.glx(ref starter, ref ops, ref last);
        Assert.True(last && !starter && !ops);
    }

    [Fact]
    public void ATaskNamesTheFieldsWhoseDataItsUndoDeletes()
    {
        cWorkflow wf = Flow("RT_DEL");
        cWfTask check = wf.Tasks.Item("Check");
        // Field 31 deletes data on undo; field 32 is only editable, so gpy leaves it out.
        check.Flds.Add(new CESType_wftFld { RtfId = 31, DelData = true });
        check.Flds.Add(new CESType_wftFld { RtfId = 32, Editable = true });
        Assert.True(Repo().Save(ref wf), "save");
        Assert.Equal("31", Repo().gpy(check.TId));
        // End has no fields, so gpy returns an empty string.
        Assert.Equal("", Repo().gpy(wf.Tasks.Item("End").TId));
    }

    [Fact]
    public void AJointItemGathersItsArrivals()
    {
        cWorkflow wf = Flow("RT_JNT");
        Assert.True(Repo().Save(ref wf), "save");
        cWfTask end = wf.Tasks.Item("End");
        var wis = new cWorkItemRepo();
        wis.Connect(Db.St);
        bool exists = false;
        // Before any joint item exists, the lookup is empty and exists stays false.
        Assert.Equal(0, wis.FindByTask(end, "JNTP", ref exists).Count);
        Assert.False(exists);
        wis.InsertOnBatch(new cWorkItem { WiId = "JNT0", RcId = "JNTRC", TId = end.TId, PiId = "JNTP", WiType = CESEnum_wiType.JointWi,
            ReceiveRtId = "JNTA", HandledIds = "JNTA", UpNewIds = "1" });
        cWorkItems found = wis.FindByTask(end, "JNTP", ref exists);
        Assert.True(exists);
        cWorkItem joint = found.Item("JNT0");
        Assert.Equal("JNTA", joint.HandledIds);
        // JNTA is already held, so only JNTB is added, giving "JNTA,JNTB".
        wis.UpdateJoinerIds(ref joint, "JNTB,JNTA");
        Assert.Equal("JNTA,JNTB", joint.HandledIds);
        // SubWiNum counts the two arrivals now joined.
        Assert.Equal(2, Db.Query("select SubWiNum from ES_VirtualWi where WiId = 'JNT0'").get_fieldsInt(0));
        Assert.Equal("JNTA,JNTB", wis.FindByTask(end, "JNTP", ref exists).Item("JNT0").HandledIds);
        // User 1, the id given in UpNewIds, has a to-do row for the joint item.
        Assert.False(Db.Query("select 1 from ES_WiTodo where WiId = 'JNT0' and UserId = 1").eof);
    }

    // BOTable.SetFilterIn's third argument asks for NOT IN: cWorkItemRepo.GetWi skips the items listed.
    [Fact]
    public void NextWorkItemOfATaskSkipsTheListedOnes()
    {
        cWorkflow wf = Flow("RT_SKIP");
        Assert.True(Repo().Save(ref wf), "save");
        int check = wf.Tasks.Item("Check").TId;
        Db.Exec("insert into ES_RepCase (RcId, RtId, HidState, LstFillerName) values ('SKRC', 'RT_SKIP', 0, 'admin')");
        var wis = new cWorkItemRepo();
        wis.Connect(Db.St);
        // Two items sit on the same task and case, so skipping one leaves the other.
        foreach (string id in new[] { "SKW1", "SKW2" })
            wis.gsi(new cWorkItem { WiId = id, RcId = "SKRC", TId = check, PiId = "SKP", TodoUserIds = "1", CreBy = 2, CreByName = "u2" });
        string rcId = "";
        // SKW1 is skipped, so SKW2 is returned and its case id is written to rcId.
        Assert.Equal("SKW2", wis.GetWi(check, "SKW1", 1, ref rcId));
        Assert.Equal("SKRC", rcId);
    }
}
