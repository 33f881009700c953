using System;
using ObraVan;
using Xunit;

/// <summary>Part A09: records (report cases): content signatures, shared documents.</summary>
[Collection("db")]
public class A09Tests
{
    private static ESSignRcRepo SignRepo()
    {
        var r = new ESSignRcRepo();
        r.Connect(Db.St);
        return r;
    }

    private static ESSignRcInfo Sign(string rcId, int rtfId, string content) =>
        new ESSignRcInfo { RcId = rcId, RtfId = rtfId, RtId = "RT1", RttId = 2, SignId = 7, ProtectContent = Pubfunc.MD5_Str(content) };

    [Fact]
    public void SignatureHashTellsWhetherContentChanged()
    {
        var repo = SignRepo();
        Assert.True(repo.Save(Sign("A09RC1", 15, "amount 100")), repo.ErrInfo?.ToString());
        Assert.True(repo.Compare("A09RC1", 15, "amount 100"));
        Assert.False(repo.Compare("A09RC1", 15, "amount 900"));
        Assert.Equal(7, repo.GetOne("A09RC1", 15).SignId);
        Assert.False(repo.GetOne("A09RC1", 16).ExistsInDB);
        Assert.False(repo.Compare("A09RC1", 16, "amount 100"));
    }

    [Fact]
    public void SignatureSaveTwiceUpdatesTheOneRow()
    {
        var repo = SignRepo();
        Assert.True(repo.Save(Sign("A09RC2", 3, "old")));
        Assert.True(repo.Save(Sign("A09RC2", 3, "new")));
        Assert.True(repo.Save(Sign("A09RC2", 4, "other")));
        ESSignRcInfos list = repo.GetListByRcId("A09RC2");
        Assert.Equal(2, list.Count);
        Assert.Equal(Pubfunc.MD5_Str("new"), list.Item("F3").ProtectContent);
        Assert.Null(list.Item("X3"));
        Assert.True(repo.Delete("A09RC2", 3));
        Assert.Equal(1, repo.GetListByRcId("A09RC2").Count);
        Assert.Equal(0, repo.GetListByRcId("A09NONE").Count);
    }

    [Fact]
    public void SharedDocumentPassesToTheNextHolderOnCheckIn()
    {
        var st2 = new CESTypeConnState { db = "ESApp" };
        st2.loginInfo.userId = 2; st2.loginInfo.userName = "u2"; st2.loginInfo.sesId = "s2";
        var r1 = new ESShareDocRepo(); r1.Connect(Db.St);
        var r2 = new ESShareDocRepo(); r2.Connect(st2);
        Assert.True(r1.CheckOut("A09SD1", 1, "admin", DateTime.Now.AddMinutes(-1)));
        Assert.True(r2.CheckOut("A09SD1", 2, "u2", DateTime.Now));
        Assert.True(r1.Save(new ESShareDocUpdStack { "Sheet1!B2=5" }));
        ESShareDocState s = r1.CheckIn("A09SD1", "", "");
        Assert.Equal(2, s.OpenBy);
        Assert.Equal("s2", s.SesId);
        Assert.Equal(0, r2.CheckIn("A09SD1", "", "").OpenBy);
        Assert.True(r1.ClearUpdStack());
        Assert.True(Db.Query("select 1 from ES_ShareDocUpd where SesId = 's1'").eof);
    }

    [Fact]
    public void SessionsEndingReleaseTheirSharedDocuments()
    {
        var r = new ESShareDocRepo(); r.Connect(Db.St);
        Assert.True(r.CheckOut("A09SD2", 1, "admin", DateTime.Now.AddMinutes(-2)));
        Assert.True(r.CheckOut("A09SD3", 1, "admin", DateTime.Now.AddMinutes(-2)));
        Db.Exec("insert into ES_ShareDoc (RcId, SesId, UserId, UserName, OpenTime) values ('A09SD3', 's9', 9, 'u9', now())");
        var info = new System.Collections.Generic.Dictionary<string, ESShareDocState>();
        string rcIds = r.CheckInBySesIds("s1", ref info);
        Assert.Contains("A09SD2", rcIds);
        Assert.Contains("A09SD3", rcIds);
        Assert.False(info.ContainsKey("A09SD2"));
        Assert.Equal(9, info["A09SD3"].OpenBy);
        Assert.Equal("", r.CheckInBySesIds("s1", ref info));
    }
}
