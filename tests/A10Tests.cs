using CoreDS3;
using ObraVan;
using Xunit;

/// <summary>Workflow definitions: storing a template's workflow, asking about its structure, and the route checks the designer makes.</summary>
[Collection("db")]
public class A10Tests
{
    private static cWorkflowRepo Repo()
    {
        var r = new cWorkflowRepo();
        r.Connect(Db.St);
        return r;
    }

    /// <summary>Start -> Check -> End, with a transfer task after Check leading into another workflow.</summary>
    private static cWorkflow Flow(string rtId)
    {
        var wf = new cWorkflow { RtId = rtId, PName = "Leave " + rtId };
        wf.Tasks.Add(new cWfTask { TName = "Start", ShapeName = "s1", TType = CESEnum_wfTaskType.startTask, RtId = rtId });
        wf.Tasks.Add(new cWfTask { TName = "Check", ShapeName = "s2", Flag = CESEnum_wftaskCoManner.parallel, RtId = rtId });
        wf.Tasks.Add(new cWfTask { TName = "End", ShapeName = "s3", TType = CESEnum_wfTaskType.TermTask, RtId = rtId });
        wf.Links.Add(new cWfLink { ShapeName = "l1", FromTaskName = "Start", ToTaskName = "Check" });
        wf.Links.Add(new cWfLink { ShapeName = "l2", FromTaskName = "Check", ToTaskName = "End" });
        return wf;
    }

    [Fact]
    public void WorkflowIsStoredReadAndRemoved() // J1
    {
        cWorkflowRepo r = Repo();
        cWorkflow wf = Flow("RT_J1");
        Assert.True(r.Save(ref wf), r.ErrDescription);
        Assert.True(wf.ExistsInDB);
        cWorkflow back = r.GetOne("RT_J1");
        Assert.Equal(3, back.TaskCount);
        Assert.Equal(2, back.Links.Count);
        cWfTask check = back.Tasks.Item("Check");
        Assert.Equal(CESEnum_wftaskCoManner.parallel, check.Flag);
        Assert.Equal(check.TId, back.Tasks.ItemById(check.TId).TId);
        Assert.True(r.HasWorkflow("RT_J1"));
        Assert.True(r.Delete("RT_J1"), r.ErrDescription);
        Assert.False(r.HasWorkflow("RT_J1"));
        Assert.Null(r.GetOne("RT_J1"));
    }

    [Fact]
    public void WorkflowWithoutTasksIsRemovedWhenSaved()
    {
        cWorkflowRepo r = Repo();
        cWorkflow wf = Flow("RT_EMPTY");
        Assert.True(r.Save(ref wf), r.ErrDescription);
        foreach (cWfTask t in wf.Tasks) t.IfDel = true;
        Assert.True(r.Save(ref wf), r.ErrDescription);
        Assert.False(r.HasWorkflow("RT_EMPTY"));
    }

    [Fact]
    public void StructureIsAnswered() // J2
    {
        cWorkflowRepo r = Repo();
        cWorkflow wf = Flow("RT_J2");
        Assert.True(r.Save(ref wf), r.ErrDescription);
        int startTId = 0;
        string tasks = r.GetWfTasks("RT_J2", ref startTId);
        Assert.Equal(wf.Tasks.Item("Start").TId, startTId);
        Assert.Contains("Check," + wf.Tasks.Item("Check").TId, tasks);
        Assert.Equal("RT_J2", r.GetTaskRtId(wf.Tasks.Item("End").TId));
        Assert.False(r.CheckDoExist(wf.Tasks.Item("Check").TId));
        Assert.Equal("Check", r.GetOneTask(wf.Tasks.Item("Check").TId).TName);
    }

    [Fact]
    public void RouteChecksFollowTheLinksBothWays()
    {
        cWorkflow wf = Flow("RT_ROUTE");
        int id = 10;
        foreach (cWfTask t in wf.Tasks) { t.TId = ++id; wf.Tasks.AddId(t.TId, t.TName); }
        foreach (cWfLink l in wf.Links) { l.TId = wf.Tasks.Item(l.FromTaskName).TId; l.TTId = wf.Tasks.Item(l.ToTaskName).TId; }
        string other = "";
        Assert.True(wf.CheckRoute("s1", false, ref other, CESEnum_wfTaskType.unknown, CESEnum_wftaskCoManner.parallel));
        Assert.False(wf.CheckRoute("s3", false, ref other, CESEnum_wfTaskType.unknown, CESEnum_wftaskCoManner.unknown));
        Assert.True(wf.CheckRoute("s3", true, ref other, CESEnum_wfTaskType.startTask, CESEnum_wftaskCoManner.unknown));
        Assert.False(wf.CheckRoute("s2", true, ref other, CESEnum_wfTaskType.TermTask, CESEnum_wftaskCoManner.unknown));
        // A transfer task hands the walk over to the workflow it leads into.
        cWfTask end = wf.Tasks.Item("End");
        end.TType = CESEnum_wfTaskType.transTask; end.PIdNew = 7; end.TIdNew = 42;
        Assert.False(wf.CheckRoute("s1", false, ref other, CESEnum_wfTaskType.InTask, CESEnum_wftaskCoManner.unknown));
        Assert.Equal("7|42", other);
    }
}
