/*
 * Exercises the file server repository against a real database. A server is saved with an
 * encrypted Windows password, read back by id and by name, changed, listed and deleted, and the
 * name uniqueness check, the bulk host and password updates and the cross-application listing are
 * each checked. Every test builds fresh repositories through Servers and fresh rows through
 * NewServer, which fails the test at once if saving fails. The db collection keeps these tests
 * from running in parallel with others that share the database.
 */
using System;
using ObraVan;
using Xunit;

[Collection("db")]
public class FileServerTests
{
    /// <summary>
    /// Appends the first 8 hex digits of a new GUID, so "srv" becomes something like "srv3f2a9c1b"
    /// and names from repeated runs do not collide.
    /// </summary>
    private static string Uniq(string s) => s + Guid.NewGuid().ToString("N").Substring(0, 8);

    private static NFSServerRepo Servers(string db = "")
    {
        var r = new NFSServerRepo();
        r.Connect(Db.St, db);
        return r;
    }

    /// <summary>
    /// Passes db on to Connect, so the same name can be saved into different databases, as the last
    /// test does with ESApp17.
    /// </summary>
    private static cNFSServer NewServer(string name = null, string db = "")
    {
        var s = new cNFSServer { ServerName = name ?? Uniq("srv"), Ip = "10.0.0.5", Port = 9000, WinUser = "u" };
        s.WinUserPwd = s.EncrpytWinUserPwd("secret");
        NFSServerRepo repo = Servers(db);
        Assert.True(repo.Save(s), repo.ErrDescription);
        return s;
    }

    [Fact]
    public void FileServerIsRegisteredReadChangedAndDeleted()
    {
        cNFSServer s = NewServer();
        Assert.True(s.ServerId > 0);
        cNFSServer read = Servers().GetOne(s.ServerId);
        Assert.Equal(s.ServerName, read.ServerName);
        Assert.NotEqual("secret", read.WinUserPwd);
        Assert.Equal("secret", read.DecrpytWinUserPwd(read.WinUserPwd));
        Assert.NotEqual(DateTime.MinValue, read.CreTime);

        read.Ip = "10.0.0.6";
        Assert.True(Servers().Save(read));
        Assert.Equal("10.0.0.6", Servers().GetOne(s.ServerName).Ip);
        Assert.Contains(Servers().GetAll(), x => x.ServerId == s.ServerId);

        Assert.True(Servers().CanDelete(s.ServerId));
        Assert.True(Servers().Delete(s.ServerId));
        // After deletion a lookup by name yields an object whose ServerId is 0 rather than null.
        Assert.Equal(0, Servers().GetOne(s.ServerName).ServerId);
    }

    [Fact]
    public void FileServerNameMustBeUnique()
    {
        cNFSServer s = NewServer();
        NFSServerRepo repo = Servers();
        Assert.False(repo.CheckUnique(new cNFSServer { ServerName = s.ServerName }));
        Assert.NotEqual(0, repo.ErrNumber);
        Assert.True(Servers().CheckUnique(new cNFSServer { ServerName = Uniq("other") }));
    }

    [Fact]
    public void HostAndPasswordChangeOnEveryServer()
    {
        cNFSServer a = NewServer(), b = NewServer();
        Assert.True(Servers().UpdateHostInfo("10.9.9.9", "9100", "admin", "p1"));
        Assert.Equal("10.9.9.9", Servers().GetOne(a.ServerId).Ip);
        Assert.Equal(9100, Servers().GetOne(b.ServerId).Port);
        Assert.True(Servers().UpdatePwd("p2"));
        // UpdatePwd is expected to leave the value readable as given, unlike Save, which stores
        // the output of EncrpytWinUserPwd.
        Assert.Equal("p2", Servers().GetOne(b.ServerId).WinUserPwd);
    }

    [Fact]
    public void ServersOfAllApplicationsAreListedOncePerName()
    {
        ESSchemaInstaller.CreateAppDb("ESApp17");
        Db.Exec("insert into ES_Application(AppId, AppName, Db) values (900, 'App', 'ESApp'), (917, 'App17', 'ESApp17') on conflict do nothing", "ESSystem");
        string shared = Uniq("shared");
        NewServer(shared);
        NewServer(shared, "ESApp17");
        cNFSServer own = NewServer(null, "ESApp17");

        cNFSServers all = Servers().GetAllAppsServers();
        // A name saved in two application databases must appear once, while a name saved only in
        // ESApp17 still appears.
        Assert.Single(all, x => x.ServerName == shared);
        Assert.Contains(all, x => x.ServerName == own.ServerName);
    }
}
