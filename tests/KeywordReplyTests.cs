// Tests of keyword replies without fills.
using System;
using System.Linq;
using ObraVan;
using Xunit;

[Collection("db")]
public class KeywordReplyTests
{
    /// <summary>
    /// Seeds Random from a GUID hash and returns a value in 100000..899999999, giving each test its
    /// own account id so rows left by other runs do not affect the counts.
    /// </summary>
    private static int NewId() => new Random(Guid.NewGuid().GetHashCode()).Next(100000, 900000000);

    [Fact]
    public void KeywordReplyIsSavedFoundByKeyAndDeleted()
    {
        int mp = NewId();
        var repo = new WxMpReplyRepository(Db.St);
        var r = new WxMpReply { WxMpId = mp, Name = "hours", RuleKey = "h", ReplyContent = "9-17", InputParams = "A B" };
        Assert.True(repo.Save(r), repo.ErrDescription);
        Assert.True(r.Id > 0);
        WxMpReply read = new WxMpReplyRepository(Db.St).GetOne(mp, "h");
        Assert.Equal("9-17", read.ReplyContent);
        Assert.Equal("admin", read.CreUName);
        // NeedInputKey is expected to be true for a reply that declares InputParams.
        Assert.True(read.NeedInputKey);
        // With no fill markers in ReplyContent, the input words leave the reply unchanged.
        Assert.Equal("9-17", repo.Execute(read, "x y"));
        // The space-separated names A and B are paired with the input words in order; the missing
        // second word gives an empty value, hence "A:x,B:".
        Assert.Equal("A:x,B:", read.MakeInputVals("x"));

        read.ReplyContent = "8-18";
        Assert.True(repo.Save(read), repo.ErrDescription);
        Assert.Equal("8-18", new WxMpReplyRepository(Db.St).GetOne(r.Id).ReplyContent);
        Assert.Single(new WxMpReplyRepository(Db.St).GetAll(mp));
        Assert.True(repo.Delete(r.Id), repo.ErrDescription);
        Assert.Empty(new WxMpReplyRepository(Db.St).GetAll(mp));
    }

    [Fact]
    public void NameAndKeywordAreUniquePerAccount()
    {
        int mp = NewId();
        var repo = new WxMpReplyRepository(Db.St);
        Assert.True(repo.Save(new WxMpReply { WxMpId = mp, Name = "a", RuleKey = "k1" }), repo.ErrDescription);
        // The same Name with a different RuleKey in one account is rejected, and the save after it
        // rejects the same RuleKey under a new Name.
        Assert.False(repo.Save(new WxMpReply { WxMpId = mp, Name = "a", RuleKey = "k2" }));
        Assert.NotEqual("", repo.ErrDescription);
        Assert.False(repo.Save(new WxMpReply { WxMpId = mp, Name = "b", RuleKey = "k1" }));
        string msg = "";
        Assert.False(repo.CheckUnique(new WxMpReply { WxMpId = mp, Name = "a", RuleKey = "k9" }, ref msg));
        Assert.NotEqual("", msg);
        // Both values may be reused under another WxMpId, and the first account still holds only
        // its one row.
        Assert.True(repo.Save(new WxMpReply { WxMpId = NewId(), Name = "a", RuleKey = "k1" }), repo.ErrDescription);
        Assert.Single(new WxMpReplyRepository(Db.St).GetAll(mp));
    }
}
