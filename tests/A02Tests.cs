using System;
using System.IO;
using ESCore3;
using ObraVan;
using united;
using Xunit;

[Collection("db")]
public class A02Tests
{
    private static ESHomeRepo Home(string db = "ESApp")
    {
        var repo = new ESHomeRepo();
        CESTypeConnState st = Db.St;
        st.db = db;
        st.loginInfo.feature = 1;
        repo.Connect(st);
        return repo;
    }

    [Fact]
    public void HomeSettingsAreSavedAndRead()
    {
        ESHomeRepo repo = Home();
        ESHome h = repo.GetOne();
        Assert.True(h != null, repo.ErrDescription);
        Assert.Equal(1, h.Id);
        Assert.NotEqual("", h.WebApiAppKey);
        h.AttLimit = "2K";
        h.DirectSql = true;
        h.NFSEnable = true;
        h.UiOption.PageSize = 40;
        h.UiOption.GridStyle = "g1";
        repo = Home();
        Assert.True(repo.Save(h), repo.ErrDescription);
        ESHome read = Home().GetOne();
        Assert.Equal("2K", read.AttLimit);
        Assert.Equal(40, read.UiOption.PageSize);
        Assert.Equal("g1", read.UiOption.GridStyle);
        Assert.True(read.DirectSql);
        Assert.True(read.NFSEnable);
        Assert.False(Db.Query("select 1 from ES_Log where FuncName = '55601'").eof);

        var noFeature = new ESHomeRepo();
        noFeature.Connect(Db.St);
        Assert.False(noFeature.GetOne().NFSEnable);
        Assert.True(noFeature.GetOne(false).NFSEnable);
    }

    [Fact]
    public void WebApiKeysAreNewEachTimeAndTheTokenIsStored()
    {
        var h = new ESHome();
        string k1 = h.CreateAppKey(), k2 = h.CreateAppKey();
        Assert.Equal(32, k1.Length);
        Assert.NotEqual(k1, k2);
        Assert.NotEqual(h.CreateAppSecret(), h.CreateAppSecret());
        ESHomeRepo repo = Home();
        Assert.True(repo.UpdateToken("tok1", new DateTime(2030, 1, 1)), repo.ErrDescription);
        ESHome read = Home().GetOne();
        Assert.Equal("tok1", read.WebApiToken);
        Assert.Equal(new DateTime(2030, 1, 1), read.WebApiTokenExpDate);
    }

    [Fact]
    public void PlatformSettingsAreSavedAndCopiedToAnApplication()
    {
        ESHome g = Home("ESSystem").GetOne(false);
        Assert.NotNull(g);
        g.WebUrl = "http://group/";
        ESHomeRepo repo = Home("ESSystem");
        Assert.True(repo.SaveGlobal(g), repo.ErrDescription);
        Assert.Equal("http://group/", Home("ESSystem").GetOne(false).WebUrl);
        Assert.False(Db.Query("select 1 from ES_Log where FuncName = '55601'", "ESSystem").eof);
        Assert.True(Home("ESSystem").SyncGlobalToApp(g, "ESApp"));
    }

    [Fact]
    public void FileLimitsAndBiAddresses()
    {
        var h = new ESHome { AttLimit = "1K" };
        string f = Path.GetTempFileName();
        File.WriteAllBytes(f, new byte[1024]);
        Assert.True(h.CheckFileLimit(f, "Link", ""));
        File.WriteAllBytes(f, new byte[1025]);
        Assert.False(h.CheckFileLimit(f, "Link", ""));
        Assert.Equal(55604, h.ErrInfo.ErrNumber);
        Assert.True(h.CheckFileLimit(f, "Pic", ""));
        Assert.False(h.CheckFileLimit(2 * 1024 * 1024, "Pic", "1M"));
        Assert.True(h.CheckFileLimit(1024, "Pic", "1M"));
        Assert.False(h.CheckFileLimit(Path.Combine(Path.GetTempPath(), "no-such-file"), "Pic", "1M"));

        h.BIUrl = "[{\"BIUrl\":\"http://bi/\"},{\"LoginServer\":\"10.1.1.1\",\"BIUrl\":\"http://bi2/\"}]";
        Assert.Equal("http://bi2/", h.GetBIUrl("10.1.1.1"));
        Assert.Equal("http://bi/", h.GetBIUrl("10.1.1.2"));
        h.BIUrl = "";
        Assert.ThrowsAny<Exception>(() => h.GetBIUrl("x"));
    }

    private static ESTmpSafeRepo Safe()
    {
        var repo = new ESTmpSafeRepo();
        repo.Connect(Db.St);
        return repo;
    }

    [Fact]
    public void GlobalProtectionSettingsAreSavedAndTheDeletePasswordChecked()
    {
        ESTmpSafeRepo repo = Safe();
        Assert.True(repo.Save(true, false, true, false, "", CESEnum_PwdType.IsSM3, DBHelper.SM3_Str("del")), repo.ErrDescription);
        ESTmpSafe s = Safe().GetOne();
        Assert.True(s.DelTmpNeedPwd && s.DelAppNeedPwd && !s.DelTmpDataNeedPwd);
        Assert.True(s.ChkDelPwd("del"));
        Assert.False(s.ChkDelPwd("other"));
        s.DelPwdType = CESEnum_PwdType.MD5;
        Assert.False(s.ChkDelPwd("del"));
        s.DelPwd = Pubfunc.MD5_Str("del").ToLower();
        Assert.True(s.ChkDelPwd("del"));
        s.DelPwd = "";
        Assert.True(s.ChkDelPwd("anything"));

        Db.Exec("insert into ES_Application(AppId, AppName, Alias, Db) values (900, 'App', 'app', 'ESApp') on conflict do nothing", "ESSystem");
        Db.Exec("delete from ES_SesLog where SesId = 'safe1'", "ESSystem");
        string pwd = "x";
        repo = Safe();
        Assert.False(repo.GetPwd("safe1", ref pwd));
        Db.Exec("insert into ES_SesLog(SesId, AppId, UserId) values ('safe1', 900, 1)", "ESSystem");
        repo = Safe();
        Assert.True(repo.GetPwd("safe1", ref pwd), repo.ErrDescription);
        Assert.Equal("", pwd);
    }
}
