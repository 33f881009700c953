/*
 * Covers attachment spaces (folders on file servers), their rights, database backups with the
 * files of system spaces, backup plans and restore checks. Helpers save a server and its spaces
 * through NFSServerRepo and NFSFolderRepo on a given connection; tests that change every space or
 * server of a database first make their own application database with App and work through its
 * connection state. PutFile stores a file through the file service so that backups and folder
 * checks find real content. A fresh repository is made for most calls so each error number or
 * message belongs to one call.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ClESNfs;
using ES;
using ObraVan;
using Xunit;

/// <summary>
/// Attachment spaces and their rights, backups (with the files kept in spaces) and restores. Tests
/// that change every space or server of a database use an application database of their own.
/// </summary>
[Collection("db")]
public class SpaceAndBackupTests
{
    /// <summary>
    /// Eight hex characters of a new Guid keep names apart between tests and runs.
    /// </summary>
    private static string Uniq(string s) => s + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>An application database of the test's own, registered as application appId.</summary>
    private static CESTypeConnState App(int appId, string db)
    {
        // The database is created and registered under appId; the returned connection state is a
        // copy of Db.St pointed at it.
        ESSchemaInstaller.CreateAppDb(db);
        Db.Exec($"insert into ES_Application(AppId, AppName, Db) values ({appId}, '{db}', '{db}') on conflict do nothing", "ESSystem");
        CESTypeConnState st = Db.St;
        st.db = db;
        return st;
    }

    private static NFSServerRepo Servers(CESTypeConnState st)
    {
        var r = new NFSServerRepo();
        r.Connect(st);
        return r;
    }

    private static NFSFolderRepo Folders(CESTypeConnState st)
    {
        var r = new NFSFolderRepo();
        r.Connect(st);
        return r;
    }

    private static NFSFolderRepo Folders() => Folders(Db.St);

    /// <summary>
    /// Port 9000 and the given address are saved with a unique name; Save fills the server's id.
    /// </summary>
    private static cNFSServer NewServer(CESTypeConnState st, string ip = "10.0.0.5")
    {
        var s = new cNFSServer { ServerName = Uniq("srv"), Ip = ip, Port = 9000, WinUser = "u" };
        NFSServerRepo repo = Servers(st);
        Assert.True(repo.Save(s), repo.ErrDescription);
        return s;
    }

    /// <summary>
    /// useFor 1 marks a system space in the backup and restore tests, and dft makes it the default
    /// attachment space.
    /// </summary>
    private static cNFSFolder NewFolder(CESTypeConnState st, int serverId, string path = null, int useFor = 0, bool dft = false, int appId = 0)
    {
        var f = new cNFSFolder { ServerId = serverId, FolderName = Uniq("docs"), Path = path ?? @"D:\" + Uniq("share"), UseFor = useFor, DftAttSpace = dft, AppId = appId };
        NFSFolderRepo repo = Folders(st);
        Assert.True(repo.Save(f), repo.ErrDescription);
        return f;
    }

    /// <summary>Puts a file at remote path on the file service, as a client storing an attachment would.</summary>
    private static void PutFile(string remote, string text)
    {
        // The local file is uploaded to the remote path; the empty server and user arguments leave
        // the service of Db.St to choose where it goes.
        string local = Path.Combine(Path.GetTempPath(), Uniq("put"));
        File.WriteAllText(local, text);
        NFS_Cmd nfs = NFSCmd.GetNFSCmd(Db.St);
        int size = 0;
        Assert.True(nfs.Upload("", 0, "", "", local, remote, false, ref size), nfs.ErrDesc);
    }

    [Fact]
    public void SpaceIsSavedListedAndDeletedWithItsLastServer()
    {
        cNFSServer s = NewServer(Db.St);
        // Saving a second default space takes the flag from the first, as the checks below show.
        cNFSFolder f1 = NewFolder(Db.St, s.ServerId, dft: true);
        cNFSFolder f2 = NewFolder(Db.St, s.ServerId, dft: true);
        Assert.True(f2.FolderId > f1.FolderId);

        cNFSFolders all = Folders().GetAll(new CESType_FolderFilter { ServerId = s.ServerId });
        Assert.Equal(2, all.Count);
        // The list joins each space with its server, so server name and address come with it.
        Assert.Equal(s.ServerName, all[0].ServerName);
        Assert.Equal("10.0.0.5", all[0].Ip);
        // Only one space is the default one for attachments.
        Assert.False(Folders().GetOne(f1.FolderId).DftAttSpace);
        Assert.Equal(f2.FolderId, Folders().GetOne(dft: true).FolderId);

        Assert.True(Folders().CanDelete(f1.FolderId));
        Assert.True(Folders().Delete(f1.FolderId));
        // Deleting one space leaves the server while another space still uses it.
        Assert.Equal(s.ServerId, Servers(Db.St).GetOne(s.ServerId).ServerId);
        Assert.True(Folders().Delete(f2.FolderId));
        Assert.Null(Folders().GetOne(f2.FolderId));
        // Deleting its last space deleted the server.
        Assert.Equal(0, Servers(Db.St).GetOne(s.ServerName).ServerId);
    }

    [Fact]
    public void SpaceNameAndPathMustBeUniqueAndPathsMayNotOverlap()
    {
        CESTypeConnState st = App(1703, "ESApp17sp");
        cNFSServer s = NewServer(st, "10.7.7.7");
        string top = @"D:\" + Uniq("top");
        cNFSFolder f = NewFolder(st, s.ServerId, top + @"\in");
        NFSFolderRepo repo = Folders(st);
        // A taken space name fails with error number 42200, and a taken path on the same server
        // with 42209; the same path on another server id passes.
        Assert.False(repo.CheckUnique(f.FolderName, 0));
        Assert.Equal(42200, repo.ErrNumber);
        repo = Folders(st);
        Assert.False(repo.CheckUnique(f.Path, s.ServerId, false));
        Assert.Equal(42209, repo.ErrNumber);
        Assert.True(Folders(st).CheckUnique(f.Path, s.ServerId + 1000, false));

        // A path inside or above a space of the same address, in any application, overlaps it.
        Assert.False(Folders().CheckNFSFolderPathCross("10.7.7.7", f.Path + @"\sub"));
        Assert.False(Folders().CheckNFSFolderPathCross("10.1.1.1,10.7.7.7", top));
        Assert.True(Folders().CheckNFSFolderPathCross("10.7.7.8", f.Path));
        // A path that only shares a text prefix with a space, without a backslash boundary, does
        // not overlap it.
        Assert.True(Folders().CheckNFSFolderPathCross("10.7.7.7", f.Path + "x"));
        // The space itself (by its old address and path) is left out when it is changed.
        Assert.True(Folders().CheckNFSFolderPathCross("10.7.7.7", f.Path + @"\sub", f.FolderId, "10.7.7.7", f.Path, 0));
        // An empty address list returns false.
        Assert.False(Folders().CheckNFSFolderPathCross("", f.Path));
    }

    // The overlap check reads the spaces of every application; the repository then reads its own database again.
    [Fact]
    public void SpaceIsReadFromItsOwnDatabaseAfterTheOverlapCheck()
    {
        foreach (CESTypeConnState st in new[] { Db.St, App(1703, "ESApp17sp") })
        {
            cNFSFolder f = NewFolder(st, NewServer(st).ServerId);
            NFSFolderRepo repo = Folders(st);
            // The check reads other databases; GetOne afterwards must still find the space in the
            // repository's own database.
            Assert.True(repo.CheckNFSFolderPathCross("10.9.9.8", f.Path), repo.ErrDescription);
            Assert.Equal(f.FolderName, repo.GetOne(f.FolderId)?.FolderName);
        }
    }

    private static cNFSFolder SpaceWithRights(int user)
    {
        cNFSServer s = NewServer(Db.St);
        cNFSFolder f = Folders().GetOne(NewFolder(Db.St, s.ServerId).FolderId);
        // Two entries for the same user split the rights between them; AuthType 0 is used for
        // both.
        f.Acl.Add(new cNFSFolderAci { AuthType = 0, UserId = user, ListSub = true, DownLoadFile = true });
        f.Acl.Add(new cNFSFolderAci { AuthType = 0, UserId = user, CreDir = true, CreFile = true, UpdFile = true });
        NFSFolderRepo repo = Folders();
        Assert.True(repo.SetAcl(f), repo.ErrDescription);
        return f;
    }

    [Fact]
    public void RightsOnASpaceAreSetReadAndReplaced()
    {
        int user = 9000 + new Random().Next(1000);
        cNFSFolder f = SpaceWithRights(user);
        cNFSFolder read = null;
        // User 0 returns every stored entry; read receives the space the path belongs to.
        Assert.Equal(2, Folders().GetAcl(f.Path, f.ServerId, "", 0, ref read).Count);
        Assert.Equal(f.FolderId, read.FolderId);
        // A user's rights come as one, the union of those that reach him.
        cNFSFolderAcl mine = Folders().GetAcl(f.Path, f.ServerId, "", user, ref read);
        Assert.Equal(1, mine.Count);
        Assert.True(mine[0].ListSub && mine[0].CreDir && mine[0].DownLoadFile && !mine[0].DelFile);

        // SetAcl replaces the whole list, so afterwards only ListSub remains.
        f.Acl.Clear();
        f.Acl.Add(new cNFSFolderAci { AuthType = 0, UserId = user, ListSub = true });
        Assert.True(Folders().SetAcl(f));
        Assert.Equal(1, Folders().GetAcl(f.Path, f.ServerId, "", 0, ref read).Count);
        Assert.False(Folders().GetAcl(f.Path, f.ServerId, "", user, ref read)[0].CreDir);
    }

    [Fact]
    public void UserSeesTheSpacesAndSubfoldersHisRightsReach()
    {
        int user = 9000 + new Random().Next(1000);
        cNFSFolder f = SpaceWithRights(user);
        // A subfolder path of the space gets the space's rights.
        cNFSAci aci = Folders().GetUserFolderAci(user, f.FolderName + @"\sub");
        Assert.True(aci.CreFile && aci.ListSub && !aci.DelFile);
        Assert.False(Folders().GetUserFolderAci(user + 1, f.FolderName).ListSub);

        var doc = new XmlDocument();
        // GetUserFolder returns XML with one folder element per reachable space, holding its path
        // and rights as "1" flags, or an empty string when none reach the user.
        doc.LoadXml(Folders().GetUserFolder(user));
        var e = (XmlElement)doc.SelectSingleNode("folders/folder");
        Assert.Equal(f.Path, e.GetAttribute("path"));
        Assert.Equal("1", e.GetAttribute("creDir"));
        Assert.Equal("", Folders().GetUserFolder(user + 1));

        // The spaces the user may read or write.
        string folders = "";
        // The two flags ask for spaces the user may read and write; the names come back
        // comma-separated, and asking for neither returns false.
        Assert.True(Folders().NFS_listRemoteDir(user, true, true, ref folders));
        Assert.Contains(f.FolderName, folders.Split(','));
        Assert.False(Folders().NFS_listRemoteDir(user, false, false, ref folders));
    }

    [Fact]
    public void RemotePathIsCheckedAgainstTheRightsOfItsSpace()
    {
        int user = 9000 + new Random().Next(1000);
        cNFSFolder f = SpaceWithRights(user);
        string hostDir = "", path = "";
        // The first segment of the remote path names the space; hostDir receives that name and
        // path the space's physical path.
        Assert.True(Folders().CheckAcl(f.FolderName + @"\a\b.txt", user, CESEnum_AclType.DownLoadFile, ref hostDir, ref path));
        Assert.Equal(f.FolderName, hostDir);
        Assert.Equal(f.Path, path);
        hostDir = "";
        // Creating the folder is allowed because the user's second entry grants CreDir.
        Assert.True(Folders().CheckAcl(f.FolderName + @"\a", user, CESEnum_AclType.UpLoadFolder, ref hostDir, ref path));
        hostDir = "";
        Assert.False(Folders().CheckAcl(f.FolderName + @"\a\b.txt", user + 1, CESEnum_AclType.DownLoadFile, ref hostDir, ref path));
    }

    [Fact]
    public void BackupOfAnApplicationTakesItsDatabaseAndTheFilesOfItsSystemSpaces()
    {
        CESTypeConnState st = App(1701, "ESApp17bk");
        var b = new ESBackUpRepo();
        b.Connect(st);
        // The expected text is built from PostgreSQL's server_version_num divided by 10000; a
        // value of 160002 would give "sql16_64_RTM".
        Assert.Equal("sql" + Db.Query("select current_setting('server_version_num')::int / 10000", "ESSystem").get_fieldsText(0) + "_64_RTM", b.GetSqlServerInfo());
        // The application counts as using a file server only once both UseNfs and SaveFileInNfs
        // are set in its ES_HomeInfo; the no-argument form then finds one too, and app id 0 does
        // not.
        Assert.False(b.FindNFSServer(1701));
        Db.Exec("update ES_HomeInfo set UseNfs = 1, SaveFileInNfs = 1 where Id = 1", "ESApp17bk");
        Assert.True(b.FindNFSServer(1701));
        Assert.True(b.FindNFSServer());
        Assert.False(b.FindNFSServer(0));

        cNFSServer s = NewServer(st);
        // A system space of application 1701 with one file in a subfolder; its files should appear
        // in the file backup.
        cNFSFolder sys = NewFolder(st, s.ServerId, @"D:\" + Uniq("sys"), useFor: 1, appId: 1701);
        PutFile(sys.Path + @"\x\a.txt", "A");
        string dbDir = Path.Combine(Path.GetTempPath(), Uniq("bk")), fileDir = Path.Combine(Path.GetTempPath(), Uniq("bkf"));
        string tasks = "";
        // The database backup goes to dbDir and the space files to fileDir; tasks receives the id
        // of the file download, read back below.
        Assert.True(b.BackupApps(0, "1701", dbDir, ref tasks, fileDir), b.ErrDescription);

        string bak = Path.GetFileName(Directory.GetFiles(dbDir).Single());
        // The name is the prefix, a 14-digit timestamp and the database name; the file holds the
        // schema made under the database's name in lower case.
        Assert.Matches(@"^ESDBBak_\d{14}_ESApp17bk_.*\.bak$", bak);
        Assert.Contains("CREATE SCHEMA esapp17bk;", File.ReadAllText(Path.Combine(dbDir, bak)));
        string nfsDir = Directory.GetDirectories(fileDir).Single();
        // Files are copied under a folder per server, then the space path with its "D:\" removed
        // by Substring(3).
        Assert.Equal("A", File.ReadAllText(Path.Combine(nfsDir, s.ServerName, sys.Path.Substring(3), "x", "a.txt")));
        var info = new XmlDocument();
        info.Load(Path.Combine(nfsDir, "NFSInfo.xml"));
        // NFSInfo.xml records each server and its spaces with their physical paths, which the
        // restore test reads back.
        Assert.Equal(sys.Path, ((XmlElement)info.SelectSingleNode($"root/server[@name='{s.ServerName}']/folder")).GetAttribute("phyPath"));

        ClCLSS state = b.GetDownloadState(int.Parse(tasks));
        Assert.True(state.Done);
        Assert.Equal(1, state.Files);

        // Listing application 1702 as well makes the backup fail with error number 6606.
        Assert.False(b.BackupApps(0, "1701,1702", dbDir, ref tasks));
        Assert.Equal(6606, b.ErrNumber);
    }

    [Fact]
    public void BackupPlanIsSavedRunAndDeletedAndRemovesOldBackups()
    {
        App(1702, "ESApp17pl");
        string dir = Path.Combine(Path.GetTempPath(), Uniq("plan"));
        Directory.CreateDirectory(dir);
        CESTypeConnState sys = Db.St;
        sys.db = "ESSystem";
        // DelOld with DelNum 1 and DelUnit 0 asks Exec to remove backups older than that limit.
        var plan = new cESBKPlan { TaskName = Uniq("plan"), Path = dir, AppIds = "1702", DelOld = true, DelNum = 1, DelUnit = 0 };
        plan.Schedule.Cycle = CESEnum_TimeUnit.tuDay;
        plan.Schedule.TimesOneDay = 1;
        plan.Schedule.StartTime = DateTime.Today.AddHours(2);
        var repo = new ESBKPlanRepo();
        repo.Connect(sys);
        Assert.True(repo.CheckUnique(plan.TaskName));
        Assert.True(repo.Save(ref plan), repo.ErrDescription);
        Assert.True(plan.TaskId > 0);
        Assert.False(repo.CheckUnique(plan.TaskName));
        // Saving the plan in the system database plans one pending run for it.
        Assert.Equal(1, Db.Query($"select count(*) from ES_TaskSche where TaskId = {plan.TaskId} and State = 0", "ESSystem").get_fieldsInt(0));

        cESBKPlan read = repo.GetOne(plan.TaskId);
        Assert.True(repo.RefreshSche(read), repo.ErrDescription);
        Assert.True(repo.Save(ref read), repo.ErrDescription);   // a changed plan keeps one planned run, of the system database
        // string_agg joins the Db column of every pending run, so a single "ESSystem" means
        // exactly one run, for the system database.
        Assert.Equal("ESSystem", Db.Query($"select string_agg(coalesce(Db, '-'), ',') from ES_TaskSche where TaskId = {plan.TaskId} and State = 0", "ESSystem").get_fieldsText(0));
        Assert.Equal(plan.TaskName, read.TaskName);
        Assert.Equal("1702", read.AppIds);
        Assert.True(read.DelOld);
        Assert.Contains(repo.GetAll(), p => p.TaskId == plan.TaskId);
        Assert.Equal(plan.TaskId, repo.GetOne(plan.TaskName).TaskId);

        // Both files are dated 2000; only the one with the ESDBBak_ prefix is a backup and gets
        // removed.
        string old = Path.Combine(dir, "ESDBBak_20000101000000_x.bak"), other = Path.Combine(dir, "keep.bak");
        File.WriteAllText(old, "");
        File.WriteAllText(other, "");
        File.SetLastWriteTime(old, new DateTime(2000, 1, 1));
        File.SetLastWriteTime(other, new DateTime(2000, 1, 1));
        Assert.True(repo.Exec(read), repo.ErrDescription);
        string[] files = Directory.GetFiles(dir).Select(Path.GetFileName).ToArray();
        // Exec backs up the system database as well as the listed application.
        Assert.Contains(files, f => f.StartsWith("ESDBBak_") && f.Contains("_ESSystem_"));
        Assert.Contains(files, f => f.StartsWith("ESDBBak_") && f.Contains("_ESApp17pl_"));
        Assert.DoesNotContain("ESDBBak_20000101000000_x.bak", files);
        Assert.Contains("keep.bak", files);

        read.AppIds = "";
        // With no applications listed Exec fails; deleting the plan also removes its pending run.
        Assert.False(repo.Exec(read));
        Assert.True(repo.Delete(read), repo.ErrDescription);
        Assert.DoesNotContain(repo.GetAll(), p => p.TaskId == plan.TaskId);
        Assert.Equal(0, Db.Query($"select count(*) from ES_TaskSche where TaskId = {plan.TaskId} and State = 0", "ESSystem").get_fieldsInt(0));
    }

    // A plan found by its name comes with its name, schedule and applications.
    [Fact]
    public void BackupPlanFoundByItsNameHasItsScheduleAndApplications()
    {
        CESTypeConnState sys = Db.St;
        sys.db = "ESSystem";
        var plan = new cESBKPlan { TaskName = Uniq("plan"), Path = Path.GetTempPath(), AppIds = "1702" };
        plan.Schedule.Cycle = CESEnum_TimeUnit.tuDay;
        plan.Schedule.TimesOneDay = 1;
        var repo = new ESBKPlanRepo();
        repo.Connect(sys);
        Assert.True(repo.Save(ref plan), repo.ErrDescription);
        cESBKPlan read = repo.GetOne(plan.TaskName);
        Assert.Equal(plan.TaskName, read.TaskName);
        // The schedule read back by name has the one-run-a-day setting it was saved with.
        Assert.Equal(1, read.Schedule.TimesOneDay);
        Assert.Equal("1702", read.AppIds);
        Assert.True(repo.Delete(read), repo.ErrDescription);
    }

    // Old file backup folders are removed beside a folder named just "nfs", which is kept.
    [Fact]
    public void BackupPlanRemovesOldFileBackupFoldersBesideAShortNamedOne()
    {
        App(1705, "ESApp17nf");
        string dir = Path.Combine(Path.GetTempPath(), Uniq("plan")), fileDir = Path.Combine(Path.GetTempPath(), Uniq("bkf"));
        // Both folders are dated 2000 so both are old enough for removal; only the timestamped one
        // is removed.
        string shortName = Path.Combine(fileDir, "nfs"), old = Path.Combine(fileDir, "nfs_20000101000000_x");
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(shortName);
        Directory.CreateDirectory(old);
        Directory.SetLastWriteTime(shortName, new DateTime(2000, 1, 1));
        Directory.SetLastWriteTime(old, new DateTime(2000, 1, 1));
        CESTypeConnState sys = Db.St;
        sys.db = "ESSystem";
        var repo = new ESBKPlanRepo();
        repo.Connect(sys);
        // The plan is run without being saved; BkNFSFile and FilePath make Exec handle the file
        // backup folders under fileDir too.
        var plan = new cESBKPlan { Path = dir, AppIds = "1705", DelOld = true, DelNum = 1, DelUnit = 0, BkNFSFile = true, FilePath = fileDir };
        Assert.True(repo.Exec(plan), repo.ErrDescription);
        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(shortName));
    }

    [Fact]
    public void RestoredApplicationIsComparedWithItsBackupAndRepointed()
    {
        CESTypeConnState st = App(1704, "ESApp17rs");
        cNFSServer s = NewServer(st, "10.2.2.2");
        cNFSFolder f = NewFolder(st, s.ServerId, @"D:\" + Uniq("old"), useFor: 1, appId: 1704);

        var r = new cESRestore();
        // A new cESRestore is made for each check here.
        r.Connect(Db.St);
        Assert.True(r.CheckDBExists("ESApp17rs"));
        r = new cESRestore();
        r.Connect(Db.St);
        Assert.False(r.CheckDBExists("ESAppNone"));
        r = new cESRestore();
        r.Connect(Db.St);
        // The system database path is PostgreSQL's data_directory setting.
        Assert.Equal(Db.Query("select current_setting('data_directory')", "ESSystem").get_fieldsText(0), r.GetESSystemDBPath());

        string dir = Path.Combine(Path.GetTempPath(), Uniq("rs"));
        Directory.CreateDirectory(dir);
        string diff = "";
        // With no NFSInfo.xml in the folder the comparison fails with error number 43913.
        Assert.False(r.CompareDBwithXML(1704, dir, ref diff));
        Assert.Equal(43913, r.ErrNumber);
        File.WriteAllText(Path.Combine(dir, "NFSInfo.xml"), $"<root><server name='{s.ServerName}' ip='10.2.2.2'><folder name='other'/></server></root>");
        r = new cESRestore();
        r.Connect(Db.St);
        // The XML names the server but not this space, so diff lists it as server/space.
        Assert.False(r.CompareDBwithXML(1704, dir, ref diff));
        Assert.Equal(s.ServerName + "/" + f.FolderName, diff);

        // Points the server at a new address and the space at a new path in the application
        // database.
        Assert.True(r.ChangeDBAfterRestoreNFSFiles(1704, s.ServerName, "10.3.3.3", "w", "pw", f.FolderName, @"D:\moved"), r.ErrDescription);
        Assert.Equal("10.3.3.3", Servers(st).GetOne(s.ServerId).Ip);
        Assert.Equal(@"D:\moved", Folders(st).GetOne(f.FolderId).Path);

        string msg = "";
        // Each failing check writes its error number into msg; the successful one below writes
        // 43919.
        Assert.False(r.CheckFolders(1704, "127.0.0.1", "9000", "u", "p", f.FolderName, @"D:\x", ref msg));
        Assert.Equal("43914", msg);
        // A file is stored under a new D:\ folder before the checks that follow.
        PutFile(@"D:\" + Uniq("disk") + @"\a.txt", "");
        Assert.False(r.CheckFolders(1704, "10.4.4.4", "9000", "u", "p", f.FolderName, @"Q:\x", ref msg));
        Assert.StartsWith("43917", msg);
        // A path inside the space's own new path at the same address is rejected with 43918.
        Assert.False(r.CheckFolders(1704, "10.3.3.3", "9000", "u", "p", f.FolderName, @"D:\moved\sub", ref msg));
        Assert.Equal("43918", msg);
        Assert.True(r.CheckFolders(1704, "10.4.4.4", "9000", "u", "p", f.FolderName, @"D:\" + Uniq("new"), ref msg), r.ErrDescription);
        Assert.Equal("43919", msg);

        // Every system space moves under the new root, as root\server name\last folder of its old
        // path: D:\moved becomes E:\sysroot\<server>\moved, with the new address and port.
        Assert.True(r.ChangeDBAfterRestoreSystemNFS(1704, "10.5.5.5", "9100", "w2", "pw2", @"E:\sysroot"), r.ErrDescription);
        cNFSFolder moved = Folders(st).GetOne(f.FolderId);
        Assert.Equal(@"E:\sysroot\" + s.ServerName + @"\moved", moved.Path);
        Assert.Equal("10.5.5.5", moved.Ip);
        Assert.Equal(9100, moved.Port);
    }
}
