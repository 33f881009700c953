/*
 * Tests of synchronisation that save settings in the ESSystem database and check them by reading
 * back and by counting planned runs in ES_SyncSche. NewSetting gives each setting its own
 * distribution server, with names made unique by Uniq. Publisher builds a scheduler setting,
 * registers a sub-server and saves a publisher with one scope. The exchange tests create
 * application databases, write files to a distribution server folder through NFS_Cmd, list or
 * download them, and check the rows brought back by import. Later tests file records through cESM
 * to follow the sync queue, and run the LDAP import and due synchronisations as the server's
 * duties do.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ClESNfs;
using ESCore3;
using ObraVan;
using Xunit;

/// <summary>
/// Synchronisation settings, sub-servers, planned runs and the exchange of definitions between two
/// application databases through a distribution server (a folder of the file service).
/// </summary>
[Collection("db")]
public class SyncTests
{
    /// <summary>
    /// Appends eight hex characters of a Guid, giving names that differ between runs and between
    /// tests sharing one database.
    /// </summary>
    private static string Uniq(string s) => s + Guid.NewGuid().ToString("N").Substring(0, 8);

    private static ESSyncSettingRepo Sync()
    {
        var r = new ESSyncSettingRepo();
        r.Connect(Db.St);
        return r;
    }

    private static ESSyncSetting NewSetting(string db, CESEnum_SyncRole role, int port = 0)
    {
        // Every setting made here runs once a day from 03:00 today. ListenPort is 0 unless given,
        // as the scheduler test does.
        var s = new ESSyncSetting { DB = db, UseSync = true, SyncRole = role, ListenPort = port };
        s.Schedule.Cycle = CESEnum_TimeUnit.tuDay;
        s.Schedule.TimesOneDay = 1;
        s.Schedule.StartTime = DateTime.Today.AddHours(3);
        // Each setting gets its own distribution server with a unique name and root folder, so the
        // file exchanges of different tests use different folders.
        s.DistServer = new ESDistServer { DistServerName = Uniq("dist"), DistServerIp = "10.0.0.9", DistServerPort = 9000, WinLogin = "u", WinPwd = "p", RootPath = @"D:\" + Uniq("dist") };
        ESSyncSettingRepo repo = Sync();
        // The tests expect Save to assign SyncId and DistServerId and to plan the first run.
        Assert.True(repo.Save(s), repo.ErrDescription);
        return s;
    }

    private static int Waiting(int syncId) =>
        Db.Query($"select count(*) from ES_SyncSche where SyncId = {syncId} and State = 0", "ESSystem").get_fieldsInt(0);

    [Fact]
    public void SettingIsSavedReadListedStoppedAndDeleted()
    {
        string db = Uniq("db");
        ESSyncSetting s = NewSetting(db, CESEnum_SyncRole.Publisher);
        // Saving gives both ids, marks the setting stored, and plans exactly one waiting run.
        Assert.True(s.SyncId > 0 && s.DistServerId > 0 && s.ExistsInDB);
        Assert.Equal(1, Waiting(s.SyncId));

        // The setting can be read either by database name or by SyncId.
        ESSyncSetting read = Sync().GetOne(db);
        Assert.Equal(s.SyncId, read.SyncId);
        Assert.Equal(s.DistServer.RootPath, read.DistServer.RootPath);
        Assert.Equal(CESEnum_TimeUnit.tuDay, read.Schedule.Cycle);
        Assert.Equal(db, Sync().GetOne(s.SyncId).DB);
        // GetList filters by role, so a publisher is absent from the subscriber list.
        Assert.Contains(Sync().GetList(CESEnum_SyncRole.Publisher), x => x.SyncId == s.SyncId);
        Assert.DoesNotContain(Sync().GetList(CESEnum_SyncRole.Subscriber), x => x.SyncId == s.SyncId);
        Assert.True(Sync().UseSync());
        Assert.Contains(Sync().GetDistServers(), d => d.DistServerName == s.DistServer.DistServerName);
        var dist = new ESDistServer();
        // DistServerExists fills dist when the name is found and returns false for an unknown
        // name.
        Assert.True(Sync().DistServerExists(s.DistServer.DistServerName, ref dist));
        Assert.Equal(s.DistServerId, dist.DistServerId);
        Assert.False(Sync().DistServerExists(Uniq("none"), ref dist));

        // Stopping clears UseSync and removes the waiting run; deleting afterwards leaves nothing
        // to read by name.
        Assert.True(Sync().StopUseSync(s.SyncId));
        Assert.False(Sync().GetOne(db).UseSync);
        Assert.Equal(0, Waiting(s.SyncId));
        Assert.True(Sync().Delete(s.SyncId));
        Assert.Null(Sync().GetOne(db));
    }

    [Fact]
    public void SubServersAreRegisteredNumberedRenamedAndRemoved()
    {
        string db = Uniq("db");
        ESSyncSetting centre = NewSetting(db, CESEnum_SyncRole.Scheduler, 7101);
        // GetListenPort returns the scheduler's port.
        Assert.Equal(7101, Sync().GetListenPort());
        string name = Uniq("sub");
        Assert.True(Sync().RegistSubServer(name, db));
        ESSyncSettingRepo repo = Sync();
        // Registering the same name again fails. The message is a code followed by the name, read
        // from a fresh repository so no earlier message remains.
        Assert.False(repo.RegistSubServer(name, db));
        Assert.Equal("36622 " + name, repo.ErrDescription);
        repo = Sync();
        // A database with no setting is refused, with another code followed by the database name.
        Assert.False(repo.RegistSubServer(Uniq("sub"), "nosuchdb"));
        Assert.Equal("36621 nosuchdb", repo.ErrDescription);

        // The setting is re-read so SubServers holds the registered sub-server; its number is then
        // set and saved with the setting.
        centre = Sync().GetOne(db);
        ESSyncSubServer sub = centre.SubServers.Item(name);
        sub.SubServerNo = Uniq("N");
        Assert.True(Sync().Save(centre));
        Assert.Equal(sub.SubServerNo, Sync().GetOne(db).SubServers.Item(name).SubServerNo);

        // The rename is kept, and made in the synchronisation info of every distribution server that has one
        // (the centre's has none: the file service answers "No such file").
        ESDistServer other = NewSetting(Uniq("db"), CESEnum_SyncRole.Publisher).DistServer;
        // info is a temp file holding a sync info document that names the sub-server, uploaded
        // into the other distribution server's SyncInfo folder.
        string info = Path.GetTempFileName(), renamed = Uniq("sub");
        File.WriteAllText(info, $"<Root><SubServers><SubServer name='{name}'/></SubServers></Root>");
        NFS_Cmd nfs = NFSCmd.GetNFSCmd(Db.St);
        int size = 0;
        // size is filled by reference, and ErrDesc serves as the failure message.
        Assert.True(nfs.Upload("", 0, "", "", info, other.RootPath + @"\SyncInfo\x.xml", false, ref size), nfs.ErrDesc);
        repo = Sync();
        // The rename finds the sub-server by its number.
        Assert.True(repo.ChangeServerName(renamed, sub.SubServerNo), repo.ErrDescription);
        Assert.True(Sync().GetOne(db).SubServers.ContainsKey(renamed));
        Assert.True(nfs.Download("", 0, "", "", other.RootPath + @"\SyncInfo\x.xml", Path.GetDirectoryName(info), "x.xml", false, ref size), nfs.ErrDesc);
        // The upload quoted the name with single quotes, so finding it in double quotes shows the
        // file was rewritten with the new name.
        Assert.Contains($"name=\"{renamed}\"", File.ReadAllText(Path.Combine(Path.GetDirectoryName(info), "x.xml")));
        repo = Sync();
        // A second rename to the now-taken name fails with the same code as a duplicate
        // registration.
        Assert.False(repo.ChangeServerName(renamed, sub.SubServerNo));
        Assert.Equal("36622 " + renamed, repo.ErrDescription);

        // The id is passed as text, and the setting is left with no sub-servers.
        Assert.True(Sync().DeleteSubServer(sub.SubServerId.ToString()));
        Assert.Equal(0, Sync().GetOne(db).SubServers.Count);
    }

    [Fact]
    public void DueRunsAreListedAndCompletedAndTheNextIsPlanned()
    {
        ESSyncSetting s = NewSetting(Uniq("db"), CESEnum_SyncRole.Publisher);
        // The test expects the run planned by Save not to be due yet.
        Assert.DoesNotContain(Sync().GetNeedExecSche(), x => x.SyncId == s.SyncId);
        // Moving its planned time a minute into the past makes it due, and Single checks that it
        // is listed exactly once.
        Db.Exec($"update ES_SyncSche set PTime = getdate() - interval '1 minute' where SyncId = {s.SyncId}", "ESSystem");
        ESSyncSche due = Sync().GetNeedExecSche().Single(x => x.SyncId == s.SyncId);
        // With no successful run yet, the last success time is DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, Sync().GetLstSuccScheETime(s.SyncId));

        due.State = CESEnum_SyncScheState.Success;
        due.ETime = DateTime.Now;
        due.Msg = "ok";
        // Completing with the schedule's next time stores the outcome and plans a new run. The run
        // then leaves the due list and one run waits again.
        Assert.True(Sync().CompleteSche(due, s.Schedule.GetNextTime(DateTime.Now)));
        Assert.DoesNotContain(Sync().GetNeedExecSche(), x => x.SyncId == s.SyncId);
        Assert.Equal(1, Waiting(s.SyncId));
        // The stored end time is compared within one second rather than exactly.
        Assert.True(Math.Abs((Sync().GetLstSuccScheETime(s.SyncId) - due.ETime).TotalSeconds) < 1);
    }

    /// <summary>A publisher of database db with sub-server name (numbered no) subscribing template rtId.</summary>
    private static ESSyncSetting Publisher(string db, string name, string no, string rtId)
    {
        // A scheduler setting for db comes first: the registration test shows a database without
        // one is refused a sub-server.
        NewSetting(db, CESEnum_SyncRole.Scheduler);
        Assert.True(Sync().RegistSubServer(name, db));
        ESSyncSetting pub = NewSetting(db, CESEnum_SyncRole.Publisher);
        // The setting is re-read so SubServers holds the registered sub-server, whose number is
        // then set.
        pub = Sync().GetOne(pub.SyncId);
        ESSyncSubServer sub = pub.SubServers.Item(name);
        sub.SubServerNo = no;
        var scopes = new ESSubscribeScopes();
        // One scope, keyed by template id and tied to the sub-server, exchanges data both ways for
        // rows matching the filter text.
        scopes.Add(rtId, new ESSubscribeScope { RtId = rtId, SubServerId = sub.SubServerId, Direction = CESEnum_SyncDirection.Both, FilterDesc = "T.a>1" }, 0);
        // Scopes are kept per sub-server id.
        pub.Scopes[sub.SubServerId] = scopes;
        ESSyncSettingRepo repo = Sync();
        Assert.True(repo.Save(pub), repo.ErrDescription);
        // The setting is read back so the caller sees what Save stored, such as the compiled
        // FilterSpec.
        return Sync().GetOne(pub.SyncId);
    }

    [Fact]
    public void SubscriberTakesItsNumberScopesAndDistributionServerFromTheSyncInfo()
    {
        // The scope's filter is compiled in the application database (its data tables).
        string db = "ESApp16s", name = Uniq("sub"), no = Uniq("N");
        ESSchemaInstaller.CreateAppDb(db);
        ESSyncSetting pub = Publisher(db, name, no, "rt1");
        // Saving compiled the filter text into FilterSpec in the application database.
        string spec = pub.Scopes[pub.SubServers.Item(name).SubServerId].Item("rt1").FilterSpec;
        Assert.NotEqual("", spec);
        // CreateSyncInfo writes the info file, named after the database, into the distribution
        // server's SyncInfo folder, where the subscriber reads it.
        Sync().CreateSyncInfo(pub, null);

        // The subscriber names the same sub-server and shares the publisher's distribution server,
        // so it finds its entry in that file.
        var sub = new ESSyncSetting { DB = db, UseSync = true, SyncRole = CESEnum_SyncRole.Subscriber, SubServerName = name,
            DistServerId = pub.DistServerId, DistServer = pub.DistServer };
        sub.Schedule.TimesOneDay = 1;
        ESSyncSettingRepo repo = Sync();
        Assert.True(repo.Save(sub), repo.ErrDescription);
        repo = Sync();
        // The tests expect RefreshSyncInfo to bring the number, scopes and compiled filter from
        // the file into the subscriber's setting.
        Assert.True(repo.RefreshSyncInfo(), repo.ErrDescription);

        ESSyncSetting read = Sync().GetOne(sub.SyncId);
        Assert.Equal(no, read.SubServerNo);
        // A subscriber keeps its own scopes under key 0.
        ESSubscribeScope scope = read.Scopes[0].Item("rt1");
        Assert.Equal(CESEnum_SyncDirection.Both, scope.Direction);
        Assert.Equal(spec, scope.FilterSpec);
        // The subscriber's entry is taken out of the info once applied.
        string local = Path.Combine(Path.GetTempPath(), Uniq("info"));
        NFS_Cmd nfs = NFSCmd.GetNFSCmd(Db.St);
        int size = 0;
        // The info file is downloaded to a fresh local folder so it can be checked.
        Assert.True(nfs.Download("", 0, "", "", pub.DistServer.RootPath + @"\SyncInfo\" + db + ".xml", local, "i.xml", false, ref size), nfs.ErrDesc);
        var doc = new XmlDocument();
        doc.Load(Path.Combine(local, "i.xml"));
        Assert.Null(doc.SelectSingleNode($"Root/SubServers/SubServer[@name='{name}']"));
        Assert.True(Sync().Delete(sub.SyncId));
    }

    [Fact]
    public void ChangedDefinitionsAreExportedForEachSubServerAndReplayedOnImport()
    {
        string db = "ESApp16x";
        ESSchemaInstaller.CreateAppDb(db);
        string no = Uniq("N");
        ESSyncSetting pub = Publisher(db, Uniq("sub"), no, "rt1");
        CESTypeConnState st = Db.St;
        // This connection is pointed at the application database, which holds the ES_NFSServer
        // rows deleted below.
        st.db = db;
        var servers = new NFSServerRepo();
        servers.Connect(st);
        var srv = new cNFSServer { ServerName = Uniq("srv"), Ip = "10.6.6.6", Port = 1 };
        Assert.True(servers.Save(srv), servers.ErrDescription);

        // references and password history: rows found again on import by their tables' keys
        Db.Exec("insert into ES_DataRef(ObjType, ObjId, RefType, RefId) values (1, -16, 11, 'A16R'); insert into ES_UserPwdHis(UserId, Pwd) values (-16, 'A16P')", db);

        ESSyncSettingRepo repo = Sync();
        // Changes made in the last five minutes are exported to the database's SysData folder. The
        // file name starts with the sub-server number and an underscore.
        Assert.True(repo.ExportSysTab(pub, DateTime.Now.AddMinutes(-5)), repo.ErrDescription);
        NFS_Cmd nfs = NFSCmd.GetNFSCmd(Db.St);
        var list = new XmlDocument();
        list.LoadXml(nfs.ListFile("", 0, "", "", pub.DistServer.RootPath + @"\SysData\" + db));
        string file = ((XmlElement)list.SelectSingleNode("directory_list/file")).GetAttribute("name");
        Assert.StartsWith(no + "_", file);

        // Deleting the three rows lets the import show that it brings them back.
        Db.Exec($"delete from ES_NFSServer where ServerId = {srv.ServerId}; delete from ES_DataRef where ObjId = -16; delete from ES_UserPwdHis where UserId = -16", db);
        repo = Sync();
        Assert.True(repo.ImportSysTab(pub), repo.ErrDescription);
        // The 2 is one restored reference row plus one restored password history row.
        Assert.Equal(2, Db.Query("select (select count(*) from ES_DataRef where ObjId = -16 and RefId = 'A16R') + (select count(*) from ES_UserPwdHis where UserId = -16 and Pwd = 'A16P')", db).get_fieldsInt(0));
        servers = new NFSServerRepo();
        servers.Connect(st);
        Assert.Equal("10.6.6.6", servers.GetOne(srv.ServerId).Ip);
        // After the import the folder lists no files: stripping the empty directory_list element
        // leaves nothing.
        Assert.Equal("", nfs.ListFile("", 0, "", "", pub.DistServer.RootPath + @"\SysData\" + db).Replace("<directory_list />", ""));
    }

    /// <summary>A template with one table of one number field in the application database of st, as the designer adds it.</summary>
    private static ESRtTable TemplateIn(CESTypeConnState st, string name)
    {
        // name serves as both the template's name and its number.
        var x = new cTmp { Name = name, No = name };
        var tmps = new cTmpRepo(st);
        Assert.True(tmps.Add(ref x, ""), tmps.ErrDescription);
        IDBAccessor dba = DBHelper.CreateDba(st);
        // On conflict do nothing lets later calls and other tests insert the same domain again
        // without failing.
        string sql = "insert into ES_DataDomain(DomainName, DomainId, BaseType, InnerType) values ('A16_Int', -16, 2, 'int') on conflict do nothing";
        Assert.True(dba.ExecSql(ref sql), dba.errDescription);
        var t = new ESRtTable { RtId = x.RtId, SheetId = 1, Style = CESEnum_TabStyle.simple, Name = name + "T" };
        // Qty is an int field bound to a single cell, row 3 column 2, as DataRng R3C2 and the row
        // and column bounds say.
        t.Fields.Add(new ESRtField { RtId = x.RtId, SheetId = 1, Name = "Qty", RealName = "Qty", BaseType = CESEnum_BaseType.esBaseTypeNum, InnerType = "int",
            DataType = "A16_Int", DataRng = "R3C2", Rf = 3, Rt = 3, Cf = 2, Ct = 2 });
        var tables = new ESRtTableRepo();
        tables.Connect(st);
        Assert.True(tables.Add(ref t, true), tables.ErrDescription);
        // The workbook is a temp file of placeholder text, saved as xlsx with a one-sheet list of
        // 20 rows by 8 columns.
        string book = Path.GetTempFileName();
        File.WriteAllText(book, "workbook");
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 20, Cn = 8 });
        Assert.True(tmps.SaveFile(x.RtId, book, sheets.ToXml(), CESEnum_fileFormat.xlsx), tmps.ErrDescription);
        return t;
    }

    /// <summary>The tables of application database from and their rows copied into to: the same definitions on both servers.</summary>
    private static void CopyDefinitions(string from, string to)
    {
        // Base tables of the source schema are listed. The name is lower-cased because PostgreSQL
        // stores unquoted names that way in information_schema.
        IESRecordset rs = Db.Query($"select table_name from information_schema.tables where table_schema='{from.ToLower()}' and table_type='BASE TABLE'", from);
        for (; !rs.eof; rs.MoveNext())
        {
            string t = rs.get_fieldsText(0);
            // Each table is created alike in the target if missing, with its constraints and
            // defaults. Its rows are then copied, skipping any that clash, so both schemas hold
            // the same definitions.
            Db.Exec($"create table if not exists {to}.{t} (like {from}.{t} including all); insert into {to}.{t} select * from {from}.{t} on conflict do nothing", to);
        }
    }

    /// <summary>
    /// A record filed in the subscriber's application database is queued, shipped to the distribution
    /// server, read back by the publisher's and replayed there. (The two servers' databases share one name; here
    /// they are two schemas, and the publisher's setting names the subscriber's so that both use one folder.)
    /// </summary>
    [Fact]
    public void AQueuedRecordIsShippedAndReplayedInTheOtherDatabase()
    {
        string dbA = "ESApp16qa", dbB = "ESApp16qb", no = Uniq("N");
        // Both connections use the static session id, one pointed at each schema.
        CESTypeConnState stA = Db.St, stB = Db.St;
        stA.db = dbA;
        stB.db = dbB;
        stA.loginInfo.sesId = stB.loginInfo.sesId = cESM.cstStaticConnSesId;
        ESSchemaInstaller.CreateAppDb(dbA);
        ESSchemaInstaller.CreateAppDb(dbB);
        // The template is made in A and copied to B, giving both servers the same definitions.
        ESRtTable tA = TemplateIn(stA, "A16Q");
        CopyDefinitions(dbA, dbB);

        // A record is filed on the subscriber, its quantity set, and the change queued for export.
        var m = new cESM();
        m.Connect(stA, "", "A16KEY");
        m.xlFileFormat = CESEnum_fileFormat.xlsx;
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "", autoIds = "", prompt = "", openIds = "", wiIds = "", reSave = "";
        int wftId = 0;
        bool logout = false;
        // CaseNew opens a new record of the template and fills rcId and kk; CaseSave then files
        // it.
        Assert.True(m.CaseNew(tA.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        Assert.True(m.CaseSave(kk, tA.RtId, rcId, ref autoIds, ref prompt, ref openIds, ref wiIds, ref reSave, true), m.ErrDescription);
        var tables = new ESRtTableRepo();
        tables.Connect(stA);
        // The row is keyed by field id, setting Qty to 7 for the record.
        var row = new System.Collections.Generic.Dictionary<string, string> { [tA.Fields.Item("Qty").Id.ToString()] = "7" };
        Assert.True(tables.UpdateRtData(tA, tA.RtId, rcId, false, new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> { row }), tables.ErrDescription);
        var queue = new ESSyncQueueRepo();
        queue.Connect(stA);
        // The change is queued by hand as waiting for export, marked as made by the sub-server
        // numbered no.
        queue.Add(new ESSyncQueues { new ESSyncQueue { Type = CESEnum_SyncQueueType.WaitExport, Op = CESEnum_SyncQueueOp.Add, DB = dbA, RtId = tA.RtId, RcId = rcId, CreateBySubServerNo = no } });

        var dist = new ESDistServer { DistServerName = Uniq("dist"), DistServerIp = "10.0.0.9", DistServerPort = 9000, WinLogin = "u", WinPwd = "p", RootPath = @"D:\" + Uniq("dist") };
        var sub = new ESSyncSetting { DB = dbA, SyncRole = CESEnum_SyncRole.Subscriber, SubServerNo = no, DistServer = dist };
        queue = new ESSyncQueueRepo();
        queue.Connect(stA);
        // ExportDataTab writes the queue to the distribution server and empties the
        // waiting-for-export list.
        Assert.True(queue.ExportDataTab(sub), queue.ErrDescription);
        Assert.Equal(0, queue.GetList(CESEnum_SyncQueueType.WaitExport).Count);

        // The publisher reads the file into its queue and replays it: the record is filed there with its quantity.
        var pub = new ESSyncSetting { DB = dbA, SyncRole = CESEnum_SyncRole.Publisher, DistServer = dist };
        var target = new ESSyncQueueRepo();
        target.Connect(stB, "", "A16KEYB");
        // Reading the file queues one entry waiting for import on B; importing replays it and
        // empties that list.
        Assert.True(target.ReadSyncDataFile(pub), target.ErrDescription);
        Assert.Single(target.GetList(CESEnum_SyncQueueType.WaitImport));
        target = new ESSyncQueueRepo();
        target.Connect(stB, "", "A16KEYB");
        Assert.True(target.ImportDataTab(pub), target.ErrDescription);
        Assert.Equal(0, target.GetList(CESEnum_SyncQueueType.WaitImport).Count);
        // B now holds the record with Qty 7, and its case row carries State 1.
        Assert.Equal(7, Db.Query($"select Qty from {tA.Name} where ExcelServerRcId='{rcId}'", dbB).get_fieldsInt(0));
        Assert.Equal(1, Db.Query($"select State from ES_RepCase where RcId='{rcId}'", dbB).get_fieldsInt(0));
    }

    /// <summary>
    /// A record is queued on save only when it is within the subscriber's scope for its template
    /// (the scope's filter tested on the record, not on the whole table, where another record is within it).
    /// </summary>
    [Fact]
    public void ASavedRecordIsQueuedOnlyWithinTheScope()
    {
        // A random five-digit suffix keeps the template and its table name new on every run.
        string db = "ESApp16f", n = "A16F" + Pubfunc.RandomNumberStr(5);
        CESTypeConnState st = Db.St;
        st.db = db;
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        ESSchemaInstaller.CreateAppDb(db);
        ESRtTable t = TemplateIn(st, n);
        var sub = new ESSyncSetting { DB = db, UseSync = true, SyncRole = CESEnum_SyncRole.Subscriber, SubServerName = Uniq("sub"),
            DistServer = new ESDistServer { DistServerName = Uniq("dist"), DistServerIp = "10.0.0.9", DistServerPort = 9000, WinLogin = "u", WinPwd = "p", RootPath = @"D:\" + Uniq("dist") } };
        sub.Schedule.TimesOneDay = 1;
        var scopes = new ESSubscribeScopes();
        // The filter names NoQty, a field the table lacks.
        scopes.Add(t.RtId, new ESSubscribeScope { RtId = t.RtId, Direction = CESEnum_SyncDirection.Both, FilterDesc = n + "T.NoQty>5" }, 0);
        sub.Scopes[0] = scopes;
        ESSyncSettingRepo repo = Sync();
        // A field its table lacks is refused when the filter is compiled, not when a record is saved.
        Assert.False(repo.Save(sub));
        Assert.Contains("unknown_field " + n + "T.NoQty", repo.ErrDescription);
        // The filter now holds for records with Qty above 5 and a non-empty record id.
        scopes.Item(t.RtId).FilterDesc = n + "T.Qty>5 and " + n + "T.ExcelServerRcId<>''";
        repo = Sync();
        Assert.True(repo.Save(sub), repo.ErrDescription);   // saved once, with its scope (the scope's filter is compiled on the first save)
        try
        {
            // A row of another record with Qty 9 puts the table as a whole within the filter.
            Db.Exec($"insert into {n}T(ExcelServerRcId, Qty) values ('other', 9)", db);
            var m = new cESM();
            m.Connect(st, "", "A16FKEY");
            m.xlFileFormat = CESEnum_fileFormat.xlsx;
            string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "", autoIds = "", prompt = "", openIds = "", wiIds = "", reSave = "";
            int wftId = 0;
            bool logout = false;
            foreach (string qty in new[] { "null", "7" })
            {
                // The identifiers are cleared so each pass files a new record.
                rcId = file = kk = wiId = "";
                Assert.True(m.CaseNew(t.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
                // The record's working copy is in a local database named by the connection key.
                // Its table is T followed by the table id, and the Qty column is F followed by the
                // field id.
                IDBAccessor local = DBHelper.CreateDba2Local("A16FKEY");
                var ps = new cESParams();
                ps.SetText(0, "kk", kk);
                string sql = $"update T{t.Id} set F{t.Fields.Item("Qty").Id} = {qty} where kk = ?";
                Assert.True(local.ExecSql(ref sql, ps), local.errDescription);
                local.CloseConn();
                Assert.True(m.CaseSave(kk, t.RtId, rcId, ref autoIds, ref prompt, ref openIds, ref wiIds, ref reSave, true), m.ErrDescription);
                // A null Qty fails Qty>5 and queues nothing, while 7 passes and queues one entry.
                Assert.Equal(qty == "7" ? 1 : 0, Db.Query($"select count(*) from ES_SyncQueue where RcId = '{rcId}'", db).get_fieldsInt(0));
                // Stopping its process names the record only: the scope is tested on the record's template.
                Assert.True(m.StopProc(rcId), m.ErrDescription);
                // Only the record within scope gets a second entry when its process stops.
                Assert.Equal(qty == "7" ? 2 : 0, Db.Query($"select count(*) from ES_SyncQueue where RcId = '{rcId}'", db).get_fieldsInt(0));
            }
        }
        finally { Assert.True(Sync().Delete(sub.SyncId)); }
    }

    /// <summary>
    /// The LDAP import, as the server runs it. On Mono it reads the directory first through LdapConnection,
    /// which Mono does not implement, then through DirectoryEntry, whose users it imports.
    /// </summary>
    [Fact]
    public void LdapImportTaskIsListedAndImportsTheDirectorysUsers()
    {
        var homes = new ESHomeRepo();
        homes.Connect(Db.St, "", "");
        // The home settings point the LDAP import at a local directory, on the port from LDAPPORT,
        // or 3899 when that is unset.
        united.ESHome home = homes.GetOne(true, false);
        home.LDEnable = true;
        home.LDHost = "127.0.0.1";
        home.LDPort = int.Parse(Environment.GetEnvironmentVariable("LDAPPORT") ?? "3899");
        home.LDBaseDN = "dc=es,dc=test";
        home.LDBindDN = "cn=admin,dc=es,dc=test";
        home.LDPasswd = "secret";
        Assert.True(homes.Save(home), homes.ErrDescription);

        var repo = new ESSyncLdapRepo();
        repo.Connect(Db.St);
        ESSyncLdap task = repo.GetOne(); // no LDAP task yet: a new one
        Assert.False(task.ExistsInDB);
        task.Schedule.TimesOneDay = 1;
        // Once saved, the task is found under the name LDAP, and RefreshSche must succeed for it.
        Assert.True(repo.Save(ref task), repo.ErrDescription);
        Assert.Equal("LDAP", repo.GetOne().Name);
        Assert.True(repo.RefreshSche(task), repo.ErrDescription);

        Assert.Contains(repo.GetAll(), x => x.Id == task.Id);

        // The server's task duty imports in a child process: a run whose process ends abnormally (as Mono's directory
        // reader can end it; here the child's runtime refuses to start) fails, and the next run goes on.
        Program.TaskRunners[CESEnum_AutoTaskType.Ldap] = ServerDuties.RunLdapImport;
        try
        {
            // An unknown runtime option keeps the child from starting, so the run reports Fail.
            // With the option cleared, the next run reports Done.
            Environment.SetEnvironmentVariable("MONO_ENV_OPTIONS", "--no-such-option");
            Assert.StartsWith("Fail ", ScheduledTaskTests.RunByServer(task.Id));
            Environment.SetEnvironmentVariable("MONO_ENV_OPTIONS", null);
            Assert.Equal("Done ", ScheduledTaskTests.RunByServer(task.Id));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MONO_ENV_OPTIONS", null);
            Program.TaskRunners.Remove(CESEnum_AutoTaskType.Ldap);
        }
        // Counts the users whose directory name ends with the test's base DN.
        Assert.Equal(2, Db.Query("select count(*) from ES_User where LdDn like '%dc=es,dc=test'").get_fieldsInt(0));   // ann and bob; carl's account is disabled
        Assert.True(repo.Delete(task.Id), repo.ErrDescription);
    }

    [Fact]
    public void ServerRunsTheDueSynchronisationOfAPublisherAndPlansTheNext()
    {
        string db = "ESApp16d";
        ESSchemaInstaller.CreateAppDb(db);
        ESSyncSetting pub = Publisher(db, Uniq("sub"), Uniq("N"), "rt1");
        // Only the waiting run is moved into the past, making it due.
        Db.Exec($"update ES_SyncSche set PTime = getdate() - interval '1 minute' where SyncId = {pub.SyncId} and State = 0", "ESSystem");
        CESTypeConnState sys = Db.St;
        sys.db = "ESSystem";
        // At least one due run is handled, since runs left by other tests may be due as well.
        Assert.True(ServerDuties.RunDueSyncs(sys) >= 1);
        // The completed run is read by its non-zero state. It must be Success, and a new run must
        // be waiting.
        IESRecordset done = Db.Query($"select State, Msg from ES_SyncSche where SyncId = {pub.SyncId} and State <> 0", "ESSystem");
        Assert.Equal((int)CESEnum_SyncScheState.Success, done.get_fieldsInt("State"));
        Assert.Equal(1, Waiting(pub.SyncId));
        Assert.DoesNotContain(Sync().GetNeedExecSche(), x => x.SyncId == pub.SyncId);
    }

    // BOSet.GetOne finds no row without failing (RecordNum 0): ESSyncLdapRepo.GetOne then tries the
    // LdapUpdate task and, finding neither, gives a new task, not null.
    [Fact]
    public void LdapTaskReadWhenNoneIsStoredIsANewOne()
    {
        // Both task types are removed so that neither can be found.
        Db.Exec($"delete from ES_AutoTask where TaskType in ({(int)CESEnum_AutoTaskType.Ldap},{(int)CESEnum_AutoTaskType.LdapUpdate})");
        var repo = new ESSyncLdapRepo();
        repo.Connect(Db.St);
        ESSyncLdap task = repo.GetOne();
        Assert.NotNull(task);
        Assert.False(task.ExistsInDB);
    }
}
