// Tests of the to-do list and next steps.
using System;
using System.Linq;
using ObraVan;
using Xunit;

[Collection("db")]
public class ToDoListTests
{
    private static string Uniq(string s) => s + Guid.NewGuid().ToString("N").Substring(0, 8);

    [Fact]
    public void ToDoListOfAUserAndTask()
    {
        // The process comes from the work-list tests' fixture, with its users, tasks and work
        // items.
        var p = new WeChatAndWorkListTests.Proc();
        var list = new Todolist(Db.St, p.T2, p.U2);
        Assert.False(list.ErrInfo.HasError(), list.ErrInfo.ErrDescription);
        TodoItem it = list.Items.Single();
        Assert.Equal(p.Wi2, it.WiId);
        Assert.Equal(p.Wi1, it.PrevWiId);
        Assert.Equal("l" + p.U2, it.AssignedToLogin);
        Assert.True(it.ReadOnlyTask);
        Assert.Empty(new Todolist(Db.St, p.T1, p.U2).Items);
        // A connection to ESSystem ends in an error, not in an empty list.
        Assert.True(new Todolist(new CESTypeConnState { db = "ESSystem" }, p.T2, p.U2).ErrInfo.HasError());
    }

    [Fact]
    public void NextStepsJoinTheirUsers()
    {
        var p = new WeChatAndWorkListTests.Proc();
        Db.Exec($"insert into ES_WiTodo (WiId, UserId) values ('{p.Wi2}', {p.U3})");
        TodoItem next = new TodoRepository(Db.St).GetNextStep(p.Wi1).Single();
        Assert.Equal(p.Wi2, next.WiId);
        Assert.Equal("r2", next.WiDesc);
        // Logins are joined with '|' and names with ','. Their order is not fixed, so both sides
        // are sorted.
        Assert.Equal(new[] { "l" + p.U2, "l" + p.U3 }.OrderBy(x => x), next.AssignedToLogin.Split('|').OrderBy(x => x));
        Assert.Equal(2, next.AssignedToName.Split(',').Length);
        Assert.Empty(new TodoRepository(Db.St).GetNextStep(p.Wi2));
    }

    [Fact]
    public void ItemOfAUserAndByItsId()
    {
        var p = new WeChatAndWorkListTests.Proc();
        var repo = new TodoRepository(Db.St);
        Assert.Equal("check", repo.GetWiInfo(p.Wi2, "l" + p.U2).TaskName);
        Assert.Null(repo.GetWiInfo(p.Wi2, "l" + p.U1));
        Assert.Equal(p.PiId, repo.GetOne(p.Wi3).PiId);
        Assert.Null(repo.GetOne(Uniq("none")));
        // An unknown id gives null and leaves an error description.
        Assert.NotEqual("", repo.ErrDescription);
    }
}
