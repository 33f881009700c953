/*
 * Tests of the cESM facade for pictures and links of records, fingerprint templates, the system
 * password and the marks that open a case. Pictures and links are fetched into work folders, moved
 * between the database and a file service, and inserted in batches. Each test builds its own rows
 * through Db, adding random suffixes so the names of templates, users and records don't clash
 * between runs. PicAndLink and the user and domain inserts use "on conflict do nothing", so a
 * rerun keeps rows that already exist. InFileService turns the SaveFileInNfs setting on only while
 * its action runs and turns it off again in a finally block, so a failed assertion cannot leave it
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESCore3;
using ObraVan;
using Xunit;

/// <summary>Pictures, links, fingerprints and the system password through the facade (cESM.PicsImportRefs/cESM.BarcodesAndPictures).</summary>
public partial class FacadeTests
{
    /// <summary>A facade with a local cache of its own, opened (its case tables made).</summary>
    private static cESM LocalFacade(out IDBAccessor local)
    {
        // A new GUID in the file name gives every facade a local cache file of its own, so tests
        // don't share local case rows.
        string file = Path.Combine(Path.GetTempPath(), "a24_pic_" + Guid.NewGuid().ToString("N") + ".db");
        var m = new cESM();
        m.Connect(State(cESM.cstStaticConnSesId), "", file);
        // The local database must be opened before the test touches case_pic and case_link through
        // the separate accessor made next.
        Assert.True(m.OpenLocalDB(), m.ErrDescription);
        // A second accessor on the same file lets the test insert and read local rows directly,
        // beside the facade.
        local = DBHelper.CreateDba2Local(file);
        return m;
    }

    /// <summary>
    /// ExecSql takes the text by ref, so the parameter itself is passed, and a failure shows the
    /// accessor's errDescription.
    /// </summary>
    private static void LocalExec(IDBAccessor local, string sql) => Assert.True(local.ExecSql(ref sql), local.errDescription);

    private static void PicAndLink(string rcId, string picNo, string linkNo)
    {
        // The picture is kept in the database (SaveInto 0) as the two bytes 1 and 2 with file type
        // .png; the tests below expect exactly these bytes back.
        Db.Exec($"insert into ES_CasePic(RcId,PicNo,Img,FileType,SaveInto) values ('{rcId}','{picNo}',decode('0102','hex'),'.png',0) on conflict do nothing");
        // The link's Display 'notes.txt' reappears in the fetched file's name, so A24L1 is written
        // as A24L1_notes.txt.
        Db.Exec($"insert into ES_CaseLink(RcId,LinkNo,Data,FileType,Display,SaveInto) values ('{rcId}','{linkNo}',decode('414243','hex'),'.txt','notes.txt',0) on conflict do nothing");
    }

    [Fact]
    public void PicturesAndLinksOfTheDatabaseAreFetchedToTheWorkFolder()
    {
        PicAndLink("A24PL1", "A24P1", "A24L1");
        cESM m = LocalFacade(out IDBAccessor local);
        // Without a second argument picToLocal fetches a picture; the file name ends with the
        // number followed by the stored file type.
        string pic = m.picToLocal("A24P1");
        Assert.EndsWith("A24P1.png", pic);
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(pic));
        // Passing eLink as an int makes the same call look among the links instead of the
        // pictures.
        Assert.Equal("ABC", File.ReadAllText(m.picToLocal("A24L1", (int)CESEnum_PicOrLink.eLink)));
        // A number with no row gives an empty string, and ErrNumber stays 0, so a missing file
        // does not count as an error.
        Assert.Equal("", m.picToLocal("A24P9"));
        Assert.Equal(0, m.ErrNumber);

        // The case being edited holds them: the local rows get the paths of the fetched files.
        LocalExec(local, "insert into case_pic(kk, no) values ('kkA24', 'A24P1')");
        // The local rows tie picture and link numbers to the case kk; the calls below fill in
        // their path column.
        LocalExec(local, "insert into case_link(kk, no) values ('kkA24', 'A24L1')");
        // linkToLocal takes the case kk, the record RcId and the link number, and returns the path
        // of the fetched file.
        string link = m.linkToLocal("kkA24", "A24PL1", "A24L1");
        Assert.True(File.Exists(link), m.ErrDescription);
        Assert.Equal("ABC", File.ReadAllText(link));
        Assert.Equal("A24L1_notes.txt", Path.GetFileName(link));
        string src = m.SrcPicToLocal("kkA24", "A24P1");
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(src));
        // The path written into the local link row is the same string the call returned.
        Assert.Equal(link, local.ExecQuery("select path from case_link where kk='kkA24'", new cESParams()).get_fieldsText(0));
        Assert.Equal(src, local.ExecQuery("select path from case_pic where kk='kkA24'", new cESParams()).get_fieldsText(0));
        // A link that is a web address is that address.
        Db.Exec("insert into ES_CaseLink(RcId,LinkNo,FileType,Display,SaveInto) values ('A24PL1','A24L2','@URL','http://example.invalid/a24',0) on conflict do nothing");
        // For FileType '@URL' no file is written; the returned value is the Display text as it is
        // stored.
        Assert.Equal("http://example.invalid/a24", m.linkToLocal("kkA24", "A24PL1", "A24L2"));
    }

    [Fact]
    public void TheSystemPasswordIsTheOneTheSettingsKeep()
    {
        // The second argument makes Db run the update on the ESSystem database; with SysPwd null,
        // GetSysPwd returns an empty string.
        Db.Exec("update ES_SysInfo set SysPwd = null", "ESSystem");
        Assert.Equal("", Facade().GetSysPwd());
        var sys = new ESSysSettingRepo();
        sys.Connect(Db.St);
        // SetPwd gets the old password (empty here) and then the new one.
        Assert.True(sys.SetPwd("", "a24pwd"), sys.ErrDescription);
        string pwd = Facade().GetSysPwd();
        // GetSysPwd returns the stored form: decrypting it with SM4 gives the SM3 hash of the
        // plain password, not the password itself.
        Assert.Equal(DBHelper.SM3_Str("a24pwd"), DBHelper.DecryptSM4(pwd));
        // The password is cleared again so that the empty-password check above holds on the next
        // run.
        Db.Exec("update ES_SysInfo set SysPwd = null", "ESSystem");
    }

    /// <summary>
    /// Makes the application keep its files in the file service, in a default attachment space of its own, while act runs;
    /// act gets the folder that stands for the space.
    /// </summary>
    private static void InFileService(Action<string> act)
    {
        var servers = new NFSServerRepo();
        servers.Connect(Db.St);
        // The server row only has to exist; a random name keeps repeated runs apart.
        var srv = new cNFSServer { ServerName = "a24srv" + Pubfunc.RandomNumberStr(6), Ip = "127.0.0.1", Port = 1, WinUser = "u" };
        Assert.True(servers.Save(srv), servers.ErrDescription);
        var folders = new NFSFolderRepo();
        folders.Connect(Db.St);
        // DftAttSpace marks this folder as the default attachment space, and the random path gives
        // every run an empty folder.
        var f = new cNFSFolder { ServerId = srv.ServerId, FolderName = "a24att" + Pubfunc.RandomNumberStr(6), Path = @"D:\a24att" + Pubfunc.RandomNumberStr(6), DftAttSpace = true };
        Assert.True(folders.Save(f), folders.ErrDescription);
        Db.Exec("update ES_HomeInfo set SaveFileInNfs = 1");
        // Substring(3) drops the drive prefix "D:\"; for a Path of D:\a24att123456 the action gets
        // Root\D\a24att123456 under the NFSCmd root.
        try { act(Path.Combine(NFSCmd.GetNFSCmd(Db.St).Root, "D", f.Path.Substring(3))); }
        finally { Db.Exec("update ES_HomeInfo set SaveFileInNfs = 0"); }
    }

    [Fact]
    public void PicturesAndLinksOfARecordMoveToTheFileServiceAndBack()
    {
        string rtId = Template("A24_Nfs" + Pubfunc.RandomNumberStr(6));
        // The rows are given the template's RtfId so that the template-wide moves below find them.
        int rtfId = Db.Query($"select RtfId from ES_Rtfs where RtId = '{rtId}'").get_fieldsInt(0);
        PicAndLink("A24NF1", "A24NP1", "A24NL1");
        Db.Exec($"update ES_CasePic set RtfId = {rtfId} where RcId = 'A24NF1'");
        Db.Exec($"update ES_CaseLink set RtfId = {rtfId} where RcId = 'A24NF1'");
        InFileService(space =>
        {
            cESM m = Facade();
            // After moving to the file service, the picture row has SaveInto 1 and a physical name
            // built as P_, RcId, _, picture number and file type.
            Assert.True(m.SavePicOrLinkToNFS(rtId, "A24NF1"), m.ErrDescription);
            IESRecordset rs = Db.Query("select SaveInto, Img is null, RelaFolder, PhyFilename from ES_CasePic where RcId = 'A24NF1'");
            Assert.Equal(1, rs.get_fieldsInt(0));
            Assert.Equal("P_A24NF1_A24NP1.png", rs.get_fieldsText(3));
            string inNfs = "";
            // inNfs comes back holding the RcIds of the template that still have files in the
            // service; here there is only A24NF1.
            Assert.True(m.GetRcIdsExsitsLinkAndPicInNFS(rtId, ref inNfs), m.ErrDescription);
            Assert.Equal("A24NF1", inNfs);
            // Two files are expected, one for the picture and one for the link.
            Assert.Equal(2, Directory.GetFiles(space, "*", SearchOption.AllDirectories).Length);
            // The files now come from the file service.
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(m.picToLocal("A24NP1")));
            Assert.Equal("ABC", File.ReadAllText(m.picToLocal("A24NL1", (int)CESEnum_PicOrLink.eLink)));

            // Moving back restores the bytes into Img and Data, sets SaveInto to 0 and deletes the
            // files from the space.
            Assert.True(m.SavePicOrLinkToDB(rtId, "A24NF1"), m.ErrDescription);
            rs = Db.Query("select SaveInto, encode(Img, 'hex') from ES_CasePic where RcId = 'A24NF1'");
            Assert.Equal(new object[] { 0, "0102" }, new object[] { rs.get_fieldsInt(0), rs.get_fieldsText(1) });
            Assert.Equal("414243", Db.Query("select encode(Data, 'hex') from ES_CaseLink where RcId = 'A24NF1' and SaveInto = 0").get_fieldsText(0));
            // inNfs is passed by ref again; with nothing left in the service it is set to an empty
            // string.
            Assert.True(m.GetRcIdsExsitsLinkAndPicInNFS(rtId, ref inNfs));
            Assert.Equal("", inNfs);
            Assert.Empty(Directory.GetFiles(space, "*", SearchOption.AllDirectories));
        });
    }

    [Fact]
    public void AFileMissingInTheFileServiceKeepsItsRecordThereWhileTheOthersComeBack()
    {
        string rtId = Template("A24_NfsE" + Pubfunc.RandomNumberStr(6));
        int rtfId = Db.Query($"select RtfId from ES_Rtfs where RtId = '{rtId}'").get_fieldsInt(0);
        string rcId = "A24NE" + Pubfunc.RandomNumberStr(6);
        PicAndLink(rcId, rcId + "P", rcId + "L");
        Db.Exec($"update ES_CasePic set RtfId = {rtfId} where RcId = '{rcId}'");
        Db.Exec($"update ES_CaseLink set RtfId = {rtfId} where RcId = '{rcId}'");
        InFileService(space =>
        {
            cESM m = Facade();
            Assert.True(m.SavePicOrLinkToNFS(rtId, rcId), m.ErrDescription);
            // Only the link files, whose names begin with L_, are deleted, so the pictures can
            // still come back.
            foreach (string f in Directory.GetFiles(space, "L_*", SearchOption.AllDirectories)) File.Delete(f);
            // The move reports failure with error number 43702, but the pictures were already
            // written back before the links were tried.
            Assert.False(m.SavePicOrLinkToDB(rtId, rcId));
            Assert.Equal(43702, m.ErrNumber);
            // The pictures came back before the links failed; the link stays in the file service.
            Assert.Equal("0102", Db.Query($"select encode(Img, 'hex') from ES_CasePic where RcId = '{rcId}' and SaveInto = 0").get_fieldsText(0));
            Assert.Equal(1, Db.Query($"select SaveInto from ES_CaseLink where RcId = '{rcId}'").get_fieldsInt(0));
        });
    }

    [Fact]
    public void PicturesAndLinksSentInABatchReplaceThoseOfTheRowsCells()
    {
        // The table is dropped and made again so that each run starts with exactly the two rows
        // below; ExcelServerRcId and ExcelServerRn identify a row's record and row.
        Db.Exec("drop table if exists a24_batch; create table a24_batch (Pic varchar(50), Doc varchar(50), ExcelServerRcId varchar(20), ExcelServerRn int)");
        Db.Exec("insert into a24_batch values ('A24OLDP', null, 'A24B1', 1), ('A24KEEP', null, 'A24B1', 2)");
        // Both cells start with pictures holding the one byte 9; the batch has to replace the
        // first and keep the second.
        Db.Exec("insert into ES_CasePic(RcId, PicNo, Img) values ('A24B1', 'A24OLDP', decode('09','hex')), ('A24B1', 'A24KEEP', decode('09','hex')) on conflict do nothing");
        // GetTempFileName creates empty files, which are then filled with the source contents.
        string png = Path.GetTempFileName(), txt = Path.GetTempFileName();
        File.WriteAllBytes(png, new byte[] { 1, 2, 3 });
        File.WriteAllText(txt, "doc");
        // c and rtfId are derived from the type, so the picture and link columns differ (rtfId
        // 9751 and 9752); type 1 gets .png and any other type .txt.
        CESType_PicOrLinkInfo Info(int type, string col, int r, string src) => new CESType_PicOrLinkInfo { iType = type, tbName = "a24_batch", name = col, rcId = "A24B1",
            rtId = "A24RTB", r = r, c = type, rtfId = 9750 + type, sourcePath = src, fileType = type == 1 ? ".png" : ".txt", display = "d.txt" };
        // The array is indexed by row, then by column (picture, link); the second row has no
        // source files.
        var infos = new CESType_PicOrLinkInfo[2, 2] { { Info(1, "Pic", 1, png), Info(2, "Doc", 1, txt) }, { Info(1, "Pic", 2, ""), Info(2, "Doc", 2, "") } };
        cESM m = Facade();
        Assert.True(m.BatchInsPicOrLink(infos, 1, 1), m.ErrDescription);
        IESRecordset rs = Db.Query("select Pic, Doc from a24_batch order by ExcelServerRn");
        // After the batch, row 1's cells hold the numbers of the new picture and link, which are
        // used to look up their contents.
        string pic = rs.get_fieldsText(0), doc = rs.get_fieldsText(1);
        Assert.Equal("010203", Db.Query($"select encode(Img, 'hex') from ES_CasePic where PicNo = '{pic}' and RcId = 'A24B1' and R = 1").get_fieldsText(0));
        rs = Db.Query($"select encode(Data, 'hex'), Display from ES_CaseLink where LinkNo = '{doc}'");
        Assert.Equal(new[] { "646f63", "d.txt" }, new[] { rs.get_fieldsText(0), rs.get_fieldsText(1) });
        // The picture the cell held before is deleted along with being replaced.
        Assert.True(Db.Query("select 1 from ES_CasePic where PicNo = 'A24OLDP'").eof);
        // A cell without a file keeps its picture.
        Assert.Equal("A24KEEP", Db.Query("select Pic from a24_batch where ExcelServerRn = 2").get_fieldsText(0));
        Assert.False(Db.Query("select 1 from ES_CasePic where PicNo = 'A24KEEP'").eof);
    }

    /// <summary>A new user with the fingerprint templates given (none when null): its id.</summary>
    private static int FpUser(string login, string main, string add)
    {
        var users = new ESUserRepo();
        users.Connect(Db.St);
        var u = new ESUser { Name = login, Login = login, Pwd = "Secret1" };
        Assert.True(users.Save(ref u), users.ErrDescription);
        // SetFpTmp is only called when a main template is given, so a user made with null has no
        // fingerprints.
        if (main != null) Assert.True(users.SetFpTmp(u.Id, login, main, add), users.ErrDescription);
        return u.Id;
    }

    [Fact]
    public void FingerprintsThatMayConfirmAFieldAreThoseOfTheUsersItsScopeNames()
    {
        string login = "a24fp" + Pubfunc.RandomNumberStr(6), other = login + "x";
        int id = FpUser(login, "A24M1", "A24A1");
        FpUser(other, null, null);
        var f = new ESRtField { ScopeOfFpMatch = CESEnum_ScopeOfFpMatch.kUsersInFldScope, FldMeanForFpMatch = CESEnum_FldMeanForFpMatch.kMatchUserLogin,
            RtnTypeOnFpMatched = CESEnum_RtnTypeOnFpMatched.kRtnUserName };
        cESM m = Facade();
        string users = "", tmps = "";
        // With the login passed as the field's value, users repeats the matched user once for each
        // template. That is "login,login" for the two templates A24M1 and A24A1, so the two lists
        // line up entry by entry.
        Assert.True(m.GetFpTmp(f, false, "", login, ref users, ref tmps), m.ErrDescription);
        Assert.Equal(new[] { login + "," + login, "A24M1,A24A1" }, new[] { users, tmps });
        users = tmps = "";
        // A user without gathered fingerprints is no candidate.
        Assert.True(m.GetFpTmp(f, false, "", other, ref users, ref tmps), m.ErrDescription);
        Assert.Equal("", tmps);

        // The session's own user, by id.
        Db.Exec("delete from ES_SesLog where SesId = 'A24FP'", "ESSystem");
        Db.Exec($"insert into ES_SesLog(SesId, UserId, UserLogin, UserName, BeginTime) values ('A24FP', {id}, '{login}', '{login}', getdate())", "ESSystem");
        CESTypeConnState st = State("A24FP");
        st.loginInfo.userId = id;
        var own = new cESM();
        own.Connect(st);
        f.ScopeOfFpMatch = CESEnum_ScopeOfFpMatch.kUserOnThisSession;
        f.RtnTypeOnFpMatched = CESEnum_RtnTypeOnFpMatched.kRtnConst;
        users = tmps = "";
        // With kRtnConst, users carries the user id, once for each template.
        Assert.True(own.GetFpTmp(f, true, "", "", ref users, ref tmps), own.ErrDescription);
        Assert.Equal(id + "," + id, users);
        // Those who have the work item to do.
        Db.Exec($"insert into ES_WiTodo(WiId, UserId) values ('A24WI{id}', {id})");
        f.ScopeOfFpMatch = CESEnum_ScopeOfFpMatch.kUsersThisWiTodo;
        f.RtnTypeOnFpMatched = CESEnum_RtnTypeOnFpMatched.kRtnUserLogin;
        users = tmps = "";
        // The work item id is passed as the third argument; kRtnUserLogin returns logins.
        Assert.True(m.GetFpTmp(f, false, "A24WI" + id, "", ref users, ref tmps), m.ErrDescription);
        Assert.Equal(login + "," + login, users);
    }

    [Fact]
    public void FingerprintsKeptInACaseTableAreReadWithTheirShowValues()
    {
        Db.Exec("drop table if exists a24_fp; create table a24_fp (Emp varchar(20), Fp varchar(200))");
        Db.Exec("insert into a24_fp values ('ann', 'FPA'), ('bob', 'FPB1,FPB2'), ('cy', '')");
        // The table and its two fields are registered under the ids 9760 to 9762, which the
        // ESRtField below refers to.
        Db.Exec("insert into ES_DataTable(DtId, DtName) values (9760, 'a24_fp') on conflict do nothing");
        Db.Exec("insert into ES_DataField(FldId, DtId, FldName, BaseType) values (9761, 9760, 'Fp', 11), (9762, 9760, 'Emp', 1) on conflict do nothing");
        var f = new ESRtField { FpTmpSource = 1, FpTmpFldId = 9761, ShowFld = 9762 };
        cESM m = Facade();
        string show = "", tmps = "";
        Assert.True(m.GetFpTmpFromCase(f, ref show, ref tmps), m.ErrDescription);
        // A comma-separated cell gives one template each, with its show value repeated (bob
        // twice), and the empty cell of cy adds nothing.
        Assert.Equal(new[] { "ann,bob,bob", "FPA,FPB1,FPB2" }, new[] { show, tmps });
        // Without a fingerprint field there is no template column to read; templates of the users are not read here.
        f.FpTmpFldId = 9762;
        Assert.False(m.GetFpTmpFromCase(f, ref show, ref tmps));
        f.FpTmpSource = 0;
        Assert.False(m.GetFpTmpFromCase(f, ref show, ref tmps));
    }

    [Fact]
    public void ACaseHeldByAnotherSessionOpensThereOnlyToRead()
    {
        string rtId = Template("A24_Mark" + Pubfunc.RandomNumberStr(6));
        cESM m = UserFacade(9931, "A24S31", rtId), other = UserFacade(9932, "A24S32", rtId);
        string rcId = NewCase(m, rtId, out _, out _);
        bool readOnly = false;
        // The third argument false asks to open the case for writing; readOnly is passed by ref.
        Assert.True(m.MarkOpen(rcId, "", false, ref readOnly), m.ErrDescription);
        Assert.False(other.MarkOpen(rcId, "", false, ref readOnly));
        // The refusal's ErrDescription ends with the number 53108 and the login of the session
        // holding the case.
        Assert.EndsWith("53108 a24u9931", other.ErrDescription);
        // Asking for read-only access succeeds even while the other session holds the case.
        Assert.True(other.MarkOpen(rcId, "", true, ref readOnly), other.ErrDescription);
        // Once CheckIn releases the case, the other session can open it for writing.
        Assert.True(m.CheckIn(rcId, ""), m.ErrDescription);
        Assert.True(other.MarkOpen(rcId, "", false, ref readOnly), other.ErrDescription);
        // A locked case opens to write only through a work item.
        Db.Exec($"update ES_RepCase set LockState = {(int)RC_LockState.LockedByOwner} where RcId = '{rcId}'");
        Assert.False(other.MarkOpen(rcId, "", false, ref readOnly));
        Assert.EndsWith("53109", other.ErrDescription);
        Assert.True(other.MarkOpen(rcId, "", true, ref readOnly), other.ErrDescription);
    }

    [Fact]
    public void PicturesAndLinksOfRecordsAreFetchedUnderTheNamesAFieldGives()
    {
        // The prefix "A24_" is dropped when the record ids are built below, so they start with
        // "PLL" and the random digits.
        string n = "A24_PLL" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        Db.Exec("insert into ES_DataDomain(DomainName, DomainId, BaseType, InnerType) values ('A24_Text', -24, 1, 'varchar(50)') on conflict do nothing");
        var t = new ESRtTable { RtId = x.RtId, SheetId = 1, Style = CESEnum_TabStyle.simple, Name = n + "T" };
        int col = 2;
        // The three fields sit in row 3 at columns 2, 3 and 4, which gives DataRng values R3C2 to
        // R3C4.
        foreach (var (name, type) in new[] { ("Photo", CESEnum_BaseType.esBaseTypePic), ("Doc", CESEnum_BaseType.esBaseTypeLink), ("Title", CESEnum_BaseType.esBaseTypeString) })
        {
            t.Fields.Add(new ESRtField { RtId = x.RtId, SheetId = 1, Name = name, RealName = name, BaseType = type, DataType = "A24_Text", L = 50,
                DataRng = "R3C" + col, Rf = 3, Rt = 3, Cf = col, Ct = col });
            col++;
        }
        var tables = new ESRtTableRepo();
        tables.Connect(Db.St);
        Assert.True(tables.Add(ref t, true), tables.ErrDescription);
        string rc1 = n.Substring(4) + "1", rc2 = n.Substring(4) + "2";
        PicAndLink(rc1, rc1 + "P", rc1 + "L");
        PicAndLink(rc2, rc2 + "P", rc2 + "L");
        // Both records share the title Anna, so the second file of each kind needs a different
        // name.
        Db.Exec($"insert into {t.Name}(ExcelServerRtId, ExcelServerRcId, Photo, Doc, Title) values ('{x.RtId}', '{rc1}', '{rc1}P', '{rc1}L', 'Anna'), " +
            $"('{x.RtId}', '{rc2}', '{rc2}P', '{rc2}L', 'Anna')");
        Db.Exec($"insert into ES_RepCase(RcId, RtId) values ('{rc1}', '{x.RtId}'), ('{rc2}', '{x.RtId}')");
        var rtts = new ESRtTables();
        rtts.Add(t);
        int photo = t.Fields.Item(0).Id, doc = t.Fields.Item(1).Id, title = t.Fields.Item(2).Id;
        // The pictures are named after the title; the links after the field's name and the title.
        var source = new Dictionary<int, string> { [t.Id] = $"{photo}:{title},{doc}:{title}:1" };
        string dir = Path.Combine(Path.GetTempPath(), "a24pll" + Pubfunc.RandomNumberStr(6));
        cESM m = Facade();
        Assert.True(m.PicLinkToLocal(rtts, rc1 + "," + rc2, source, dir), m.ErrDescription);
        // The second file with a name already in use gets the suffix 1; the list is sorted
        // ordinally because GetFiles does not fix an order.
        Assert.Equal(new[] { "Anna.png", "Anna1.png", "Doc_Anna.txt", "Doc_Anna1.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Equal("ABC", File.ReadAllText(Path.Combine(dir, "Doc_Anna.txt")));
        // A field id that is no number fails the call.
        source[t.Id] = "Photo:0";
        Assert.False(m.PicLinkToLocal(rtts, rc1, source, dir));
    }

    [Fact]
    public void ABatchForATemplateKeepingItsFilesInTheFileServicePutsThemThere()
    {
        string rtId = Template("A24_BNfs" + Pubfunc.RandomNumberStr(6));
        Db.Exec("drop table if exists a24_batchn; create table a24_batchn (Pic varchar(50), ExcelServerRcId varchar(20), ExcelServerRn int)");
        Db.Exec("insert into a24_batchn values (null, 'A24BN1', 1)");
        string png = Path.GetTempFileName();
        File.WriteAllBytes(png, new byte[] { 4, 5 });
        var infos = new CESType_PicOrLinkInfo[1, 1] { { new CESType_PicOrLinkInfo { iType = 1, tbName = "a24_batchn", name = "Pic", rcId = "A24BN1", rtId = rtId,
            r = 1, sourcePath = png, fileType = ".png" } } };
        InFileService(space =>
        {
            cESM m = Facade();
            // Because the application keeps files in the file service, the batch stores the
            // picture there rather than in Img.
            Assert.True(m.BatchInsPicOrLink(infos, 1, 0), m.ErrDescription);
            string pic = Db.Query("select Pic from a24_batchn").get_fieldsText(0);
            IESRecordset rs = Db.Query($"select SaveInto, Img is null from ES_CasePic where PicNo = '{pic}'");
            Assert.Equal(new object[] { 1, true }, new object[] { rs.get_fieldsInt(0), rs.get_fields(1) });
            // Exactly one file named after the record is expected in the space, holding the source
            // bytes 4 and 5.
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Directory.GetFiles(space, "P_A24BN1_*", SearchOption.AllDirectories).Single()));
            // picToLocal fetches the picture back from the service, with the same bytes.
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(m.picToLocal(pic)));
        });
    }

    [Fact]
    public void ACaseIsOpenedToWriteThroughAWorkItemStillToDo()
    {
        string rtId = Template("A24_MarkWi" + Pubfunc.RandomNumberStr(6), "9933");
        cESM m = UserFacade(9933, "A24S33", rtId);
        // NewCase returns the id of a work item already done and of the next one still to do.
        string rcId = NewCase(m, rtId, out string done, out string next);
        bool readOnly = false;
        // The work item still to do opens the case for writing.
        Assert.True(m.MarkOpen(rcId, next, false, ref readOnly), m.ErrDescription);
        Assert.False(m.MarkOpen(rcId, done, false, ref readOnly));
        // The done work item cannot open the case for writing; the error text contains 34502.
        Assert.Contains("34502", m.ErrDescription);
        // Read-only access is still granted through the done work item.
        Assert.True(m.MarkOpen(rcId, done, true, ref readOnly), m.ErrDescription);
    }
}
