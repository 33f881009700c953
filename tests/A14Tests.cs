using System;
using System.IO;
using ESCore.Controllers;
using ESCore.Entity;
using ObraVan;
using Xunit;

[Collection("db")]
public class A14Tests
{
    /// <summary>The test login, in application 7.</summary>
    private static CESTypeConnState App7()
    {
        CESTypeConnState st = Db.St;
        st.loginInfo.appId = 7;
        return st;
    }

    private static ESNoticeRepo Notices()
    {
        var repo = new ESNoticeRepo();
        repo.Connect(App7());
        return repo;
    }

    [Fact]
    public void NoticeIsPublishedChangedExpiredAndDeleted()
    {
        Db.Exec("delete from ES_Notice", "ESSystem");
        var n = new ESNotice { Title = "t1", Content = "c1", ValidDates = 3, RtId = "R1" };
        ESNoticeRepo repo = Notices();
        Assert.True(repo.Add(ref n), repo.ErrDescription);
        Assert.True(n.ExistsInDB);
        Assert.Equal(7, n.AppId);

        ESNotice read = Notices().GetOne(n.Id);
        Assert.Equal("c1", read.Content);
        read.Title = "t2";
        repo = Notices();
        Assert.True(repo.Update(ref read), repo.ErrDescription);
        Assert.Equal("t2", Notices().GetOne(n.Id).Title);

        var other = new ESNotice { Title = "o", Content = "o", ValidDates = 1 };
        Assert.True(Notices().Add(ref other));
        Assert.Equal(2, Notices().GetAll().Count);
        Assert.Single(Notices().GetAll(0, -1, "R1"));

        repo = Notices();
        Assert.True(repo.MarkExpire(n.Id), repo.ErrDescription);
        Assert.Equal(-1, Notices().GetOne(n.Id).ValidDates);
        Assert.Equal(other.Id, Notices().GetAll(1)[0].Id);
        Assert.Equal(n.Id, Notices().GetAll(-1)[0].Id);

        repo = Notices();
        Assert.True(repo.Delete(n.Id), repo.ErrDescription);
        ESNoticeRepo after = Notices();
        Assert.Null(after.GetOne(n.Id));
        Assert.NotEqual("", after.ErrDescription);
        Assert.False(Db.Query("select 1 from ES_Log where FuncName = '41606'").eof);
    }
}
