/*
 * Exercises ESCasePic, which stores a record's form file, pictures and links as database blobs and
 * writes them out to local folders, together with cESM facade calls that list records having
 * pictures, hash signed field values, put pictures into the local cache and turn stored pictures
 * into links. Most tests seed rows with plain SQL, run one call, then check the result through
 * Db.Query or an accessor on the facade's local database file. Png produces real images where the
 * code must decode them, while other blobs are arbitrary bytes that are only copied. Templates and
 * their tables come from the TemplateJobTests helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ESCore;
using ESCore3;
using ObraVan;
using Xunit;

/// <summary>A record's pictures, links and form file kept in the database (ESCasePic).</summary>
[Collection("db")]
public class CasePictureTests
{
    /// <summary>
    /// Unique per run, and shared by every test in this class.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "es_a20pic_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Returns a newly connected ESCasePic on each call.
    /// </summary>
    private static ESCasePic Pics()
    {
        var p = new ESCasePic();
        p.Connect(Db.St);
        return p;
    }

    private static string File_(string name, byte[] data)
    {
        Directory.CreateDirectory(Dir);
        string f = Path.Combine(Dir, name);
        File.WriteAllBytes(f, data);
        return f;
    }

    /// <summary>
    /// Encodes a green w-by-h bitmap as PNG bytes in memory. It is used where the code under test
    /// must open the picture, such as when making thumbnails.
    /// </summary>
    private static byte[] Png(int w, int h)
    {
        using (var bmp = new Bitmap(w, h))
        using (var ms = new MemoryStream())
        {
            // Graphics is disposed before Save so the fill is finished when the PNG is encoded.
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Green);
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
    }

    private static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");

    [Fact]
    public void FormFileIsStoredInTheDatabaseReplacedAndReadBack()
    {
        var pics = Pics();
        pics.SaveRcFile_("", "A20PF1", File_("f1.xlsx", new byte[] { 1, 1 }));
        // Saving a second file for the same record replaces the stored one, leaving a single
        // ES_RcAdd row with the newer bytes.
        pics.SaveRcFile_("", "A20PF1", File_("f2.xlsx", new byte[] { 2, 2, 2 }));
        Assert.Equal(1, Db.Query("select count(*) from ES_RcAdd where RcId='A20PF1'").get_fieldsInt(0));

        string name = "copy.xls";
        string outDir = Path.Combine(Dir, "out");
        Directory.CreateDirectory(outDir);
        Assert.True(pics.GetRcFile("A20PF1", ref name, outDir));
        // The requested name keeps its base, but the extension becomes the stored type: "copy.xls"
        // comes back as "copy.xlsx".
        Assert.Equal("copy.xlsx", name);
        Assert.Equal(new byte[] { 2, 2, 2 }, File.ReadAllBytes(Path.Combine(outDir, name)));
        Assert.False(pics.GetRcFile("A20PF9", ref name, outDir));

        var repo = new ESFormFileRepo();
        repo.Connect(Db.St);
        string viaRepo = "v.xlsx";
        // The file saved by ESCasePic is read back through ESFormFileRepo as well.
        Assert.True(repo.GetFormFile("A20PF1", ref viaRepo, "kkpf", "ESApp"), repo.ErrDescription);
        Assert.Equal(new byte[] { 2, 2, 2 }, File.ReadAllBytes(viaRepo));
    }

    [Fact]
    public void StoredPictureAndLinkFilesAreReplacedAndMissingFilesIgnored()
    {
        Db.Exec("insert into ES_CasePic(RcId,PicNo,Img,FileType,SaveInto) values ('A20PU1','PU1',decode('01','hex'),'.png',0)");
        Db.Exec("insert into ES_CaseLink(RcId,LinkNo,Data,FileType,Display,SaveInto) values ('A20PU1','LU1',decode('01','hex'),'.txt','a.txt',0)");
        var pics = Pics();
        // The flag picks the table: true updates the picture in ES_CasePic, false updates the link
        // in ES_CaseLink.
        pics.UpdateFile("A20PU1", "PU1", 0, true, File_("new.png", new byte[] { 9, 8, 7 }));
        pics.UpdateFile("A20PU1", "LU1", 0, false, File_("new.txt", new byte[] { 65, 66 }));
        // A path with no file is ignored, so the link keeps the bytes "AB" from the previous
        // update.
        pics.UpdateFile("A20PU1", "LU1", 0, false, Path.Combine(Dir, "none.txt"));
        // encode() returns lower-case hex, so it is upper-cased to match Hex.
        Assert.Equal(Hex(new byte[] { 9, 8, 7 }), Db.Query("select encode(Img,'hex') from ES_CasePic where PicNo='PU1'").get_fieldsText(0).ToUpper());
        Assert.Equal("4142", Db.Query("select encode(Data,'hex') from ES_CaseLink where LinkNo='LU1'").get_fieldsText(0));
    }

    [Fact]
    public void PicturesAndLinksAreFetchedToALocalFolderWithTheirNames()
    {
        // PG1 is a real 300x150 PNG because a thumbnail is made from it. PG2's two bytes are only
        // copied.
        Db.Exec("insert into ES_CasePic(RcId,PicNo,Img,FileType,SaveInto) values ('A20PG1','PG1',decode('" + Hex(Png(300, 150)) + "','hex'),'.png',0)");
        Db.Exec("insert into ES_CasePic(RcId,PicNo,Img,FileType,SaveInto) values ('A20PG1','PG2',decode('0506','hex'),'.jpg',0)");
        Db.Exec("insert into ES_CaseLink(RcId,LinkNo,Data,FileType,Display,SaveInto) values ('A20PG1','LG1',decode('414243','hex'),'.txt','notes.txt',0)");
        // A link whose type is '@URL' has no data, and its Display holds the address.
        Db.Exec("insert into ES_CaseLink(RcId,LinkNo,FileType,Display,SaveInto) values ('A20PG1','LG2','@URL','http://example.invalid/a',0)");
        var pics = Pics();

        Dictionary<string, string> got = pics.GetPicsToLocal("PG1,PG2", Path.Combine(Dir, "pics"));
        Assert.Equal(2, got.Count);
        // Each picture is written as its number plus its stored type and returned keyed by number.
        Assert.EndsWith("PG2.jpg", got["PG2"]);
        Assert.Equal(new byte[] { 5, 6 }, File.ReadAllBytes(got["PG2"]));

        var both = pics.GetThumbAndOriToLocal("PG1", Path.Combine(Dir, "thumbs"), true);
        // Item1 is the thumbnail and Item2 the original. The 300x150 picture is scaled to 100
        // pixels wide, keeping its 2:1 ratio, so the height is 50.
        using (var thumb = new Bitmap(both["PG1"].Item1)) Assert.Equal(new[] { 100, 50 }, new[] { thumb.Width, thumb.Height });
        using (var ori = new Bitmap(both["PG1"].Item2)) Assert.Equal(300, ori.Width);

        var names = new Dictionary<string, string>();
        Dictionary<string, string> links = pics.GetLinksToLocal("LG1,LG2", Path.Combine(Dir, "links"), names);
        Assert.Equal("ABC", File.ReadAllText(links["LG1"]));
        // The names map is filled with the link number, an underscore and the Display name.
        Assert.Equal("LG1_notes.txt", names["LG1"]);
        // For a URL link, the address itself is returned instead of a local file path.
        Assert.Equal("http://example.invalid/a", links["LG2"]);

        // PG9 has no row and is left out of the result instead of failing the call.
        Assert.Equal("PG2.jpg", pics.GetPicLinkFileName(CESEnum_PicOrLink.ePic, "PG2,PG9")["PG2"]);
        Assert.Equal("notes.txt", pics.GetPicLinkFileName(CESEnum_PicOrLink.eLink, "LG1")["LG1"]);
        Assert.Empty(pics.GetPicsToLocal("PG9", Path.Combine(Dir, "pics")));
    }

    // Pictures sent as base64 are stored under the numbers their table's rows hold, at the rows' cells.
    [Fact]
    public void Base64PicturesAreStoredAtTheCellsOfTheRowsHoldingTheirNumbers()
    {
        // Each row ties a picture number to its record and to a row and column offset within that
        // record.
        Db.Exec("drop table if exists a20_batch; create table a20_batch (Pic varchar(20), ExcelServerRcId varchar(20), ExcelServerRn int, ExcelServerCn int)");
        Db.Exec("insert into a20_batch values ('PB1','A20BR1',2,0), ('PB2','A20BR1',3,0)");
        var t = new ESRtTable { Name = "a20_batch" };
        // The field starts at row 4, column 2. A picture's cell is row Rf+Rn-1 and column Cf+Cn:
        // PB1 gets 4+2-1 = 5 and 2+0 = 2, and PB2 gets row 6.
        t.Fields.Add(new ESRtField { Id = 501, Name = "Pic", Rf = 4, Cf = 2, BaseType = CESEnum_BaseType.esBaseTypePic });
        var ts = new ESRtTables();
        ts.Add(t.Name, t, 1);
        string png = Convert.ToBase64String(Png(20, 10));
        var infos = new Dictionary<string, List<CESType_PicOrLinkInfoByBase64>>
        {
            ["a20_batch"] = new List<CESType_PicOrLinkInfoByBase64>
            {
                new CESType_PicOrLinkInfoByBase64 { iType = 1, base64 = png, fileName = "a.png", no = "PB1", rtfId = 501, rtfName = "Pic" },
                new CESType_PicOrLinkInfoByBase64 { iType = 1, base64 = png, fileName = "b.png", no = "PB2", rtfId = 501, rtfName = "Pic" },
            }
        };
        var pics = Pics();
        // Each picture is matched to a record by finding its number in the Pic column of the table
        // named as the dictionary key.
        Assert.True(pics.BatchInsPicOrLink(infos, "", ts), pics.ErrDescription);
        IESRecordset rs = Db.Query("select PicNo, R, C, RtfId, encode(Img,'hex') from ES_CasePic where RcId='A20BR1' order by PicNo");
        Assert.Equal(2, rs.rowCount);
        Assert.Equal(new object[] { "PB1", 5, 2, 501 }, new object[] { rs.get_fieldsText(0), rs.get_fieldsInt(1), rs.get_fieldsInt(2), rs.get_fieldsInt(3) });
        Assert.Equal(Hex(Png(20, 10)), rs.get_fieldsText(4).ToUpper());
        rs.MoveNext();
        Assert.Equal(6, rs.get_fieldsInt(1));
    }

    // The facade lists a template's records whose pictures or links are kept in the database and those on the file server.
    [Fact]
    public void RecordsWithPicturesInTheDatabaseOrOnTheFileServerAreListed()
    {
        // Both field ids belong to template A20RT.1, which is how the pictures and links are tied
        // to it.
        Db.Exec("insert into ES_Rtfs(RtfId,RtId) values (9701,'A20RT.1'), (9702,'A20RT.1')");
        // SaveInto 0 rows hold their data in the database. A20NF1's row has SaveInto 1 and no
        // data, and only the file-server listing reports it.
        Db.Exec("insert into ES_CasePic(RcId,PicNo,Img,RtfId,SaveInto) values ('A20DB1','PD1',decode('01','hex'),9701,0), ('A20NF1','PD2',null,9701,1)");
        Db.Exec("insert into ES_CaseLink(RcId,LinkNo,Data,RtfId,SaveInto) values ('A20DB2','LD1',decode('01','hex'),9702,0), ('A20DB1','LD2',decode('01','hex'),9702,0)");
        var st = Db.St;
        // The session id is set to the facade's static connection id before the facade is built
        // and connected.
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st);
        string inDb = "", inNfs = "";
        Assert.True(m.GetRcIdsExsitsLinkAndPic("A20RT.1", ref inDb), m.ErrDescription);
        // A20DB1 has both a picture and a link but is listed once.
        Assert.Equal(new[] { "A20DB1", "A20DB2" }, inDb.Split(',').OrderBy(x => x));
        Assert.True(m.GetRcIdsExsitsLinkAndPicInNFS("A20RT.1", ref inNfs), m.ErrDescription);
        Assert.Equal("A20NF1", inNfs);
    }

    // The hash of the values of a record's signed fields, taken from the facade's local cache.
    [Fact]
    public void SignatureHashIsTakenOverTheSignedFieldsValues()
    {
        cTmp x = TemplateJobTests.NewTmp("A20_Sign");
        ESRtTable t = TemplateJobTests.NewTable(x, "A20_SignT", true, "Qty", "Price");
        var st = Db.St;
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        string local = Path.Combine(Path.GetTempPath(), "a20_local_" + Guid.NewGuid().ToString("N") + ".db");
        var m = new cESM();
        // The third argument is the path of the local cache database the facade works in.
        m.Connect(st, "", local);
        // With no signed fields the hash is taken over nothing.
        Assert.Equal(Pubfunc.MD5_Str(""), m.GetSignFldsValues("kkA20", x.RtId, ""));
        // Fields are named as tableId.fieldId and joined with "||".
        string flds = string.Join("||", t.Fields.Select(f => t.Id + "." + f.Id));
        // The facade loads the template, making its local tables anew, then the record being edited is put in.
        Assert.Equal(Pubfunc.MD5_Str(""), m.GetSignFldsValues("kkA20", x.RtId, flds));
        IDBAccessor dba = DBHelper.CreateDba2Local(local);
        string cols = string.Join(",", t.Fields.Select(f => "F" + f.Id));
        // Puts the record kkA20 straight into the local table T{id}, with 5 and 7 in the two
        // fields' columns.
        string sql = $"insert into T{t.Id}(kk,rn,{cols}) values ('kkA20',1,5,7)";
        Assert.True(dba.ExecSql(ref sql), dba.errDescription);
        string hash = m.GetSignFldsValues("kkA20", x.RtId, flds);
        // Values are joined with "|||" in the order the fields are listed, so 5 and 7 give
        // "5|||7".
        Assert.Equal(Pubfunc.MD5_Str("5|||7"), hash);
        // The same fields listed in reverse order give a different hash.
        Assert.NotEqual(hash, m.GetSignFldsValues("kkA20", x.RtId, t.Id + "." + t.Fields.Item(1).Id + "||" + t.Id + "." + t.Fields.Item(0).Id));
        // A text field after a number field reads as text: changing it changes the hash.
        sql = $"alter table T{t.Id} add column F9 varchar(50)";
        Assert.True(dba.ExecSql(ref sql), dba.errDescription);
        sql = $"update T{t.Id} set F9='signed'";
        Assert.True(dba.ExecSql(ref sql), dba.errDescription);
        Assert.Equal(Pubfunc.MD5_Str("5|||7|||signed"), m.GetSignFldsValues("kkA20", x.RtId, flds + "||" + t.Id + ".9"));
    }
    // A picture put into and taken out of a picture field of the case being edited, in the facade's local cache.
    [Fact]
    public void PictureIsInsertedIntoAndDeletedFromTheCaseInTheLocalCache()
    {
        // The random suffix keeps the template and table names apart between runs.
        string n = "A20_Pic" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        // on conflict do nothing lets the shared data domain already exist from an earlier run or
        // test.
        Db.Exec("insert into ES_DataDomain(DomainName, DomainId, BaseType, InnerType) values ('A20_Pic', -20, 6, 'image') on conflict do nothing");
        var t = new ESRtTable { RtId = x.RtId, SheetId = 1, Style = CESEnum_TabStyle.simple, Name = n + "T" };
        t.Fields.Add(new ESRtField { RtId = x.RtId, SheetId = 1, Name = "Photo", RealName = "Photo", BaseType = CESEnum_BaseType.esBaseTypePic,
            DataType = "A20_Pic", DataRng = "R3C2", Rf = 3, Rt = 3, Cf = 2, Ct = 2 });
        var tables = new ESRtTableRepo();
        tables.Connect(Db.St);
        Assert.True(tables.Add(ref t, true), tables.ErrDescription);
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 20, Cn = 8 });
        var tmps = new cTmpRepo(Db.St);
        // The template file and its sheet layout are saved so CaseNew can open a new case from
        // them.
        Assert.True(tmps.SaveFile(x.RtId, File_("pic.xlsx", new byte[] { 1 }), sheets.ToXml(), CESEnum_fileFormat.xlsx), tmps.ErrDescription);
        var st = Db.St;
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        string localDb = Path.Combine(Path.GetTempPath(), "a20_pic_" + Guid.NewGuid().ToString("N") + ".db");
        m.Connect(st, "", localDb);
        m.xlFileFormat = CESEnum_fileFormat.xlsx;
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        // CaseNew fills kk, the key of the new case's rows in the local database.
        Assert.True(m.CaseNew(x.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        int fld = t.Fields.Item(0).Id;
        IDBAccessor local = DBHelper.CreateDba2Local(localDb);
        Func<string, IESRecordset> q = sql => local.ExecQuery(sql, new cESParams());

        // The picture's cell comes from the field's range: r 3 and c 2 from Rf and Cf. The width
        // 80 and height 60 are stored as given.
        Assert.True(m.InsertPicToLocalDB(kk, x.RtId, t.Id, fld, "a.png", "/pics/a.png", 80, 60), m.ErrDescription);
        IESRecordset rs = q($"select name, path, r, c, w, h, rtfId from case_pic where kk='{kk}'");
        Assert.Equal(new object[] { "a.png", "/pics/a.png", 3, 2, 80, 60, fld }, new object[] { rs.get_fieldsText(0), rs.get_fieldsText(1), rs.get_fieldsInt(2), rs.get_fieldsInt(3), rs.get_fieldsInt(4), rs.get_fieldsInt(5), rs.get_fieldsInt(6) });
        // Inserting also writes the picture name into the field on the record's mark=1 row.
        Assert.Equal("a.png", q($"select F{fld} from T{t.Id} where kk='{kk}' and mark=1").get_fieldsText(0));

        Assert.True(m.DeletePicFromLocalDB(kk, x.RtId, t.Id, fld), m.ErrDescription);
        rs = q($"select r, c from case_pic where kk='{kk}'");
        // Deleting keeps the case_pic row but sets its r and c to 0.
        Assert.Equal(new[] { 0, 0 }, new[] { rs.get_fieldsInt(0), rs.get_fieldsInt(1) });
        // After the delete, the field on the mark=0 row is empty.
        Assert.Equal("", q($"select F{fld} from T{t.Id} where kk='{kk}' and mark=0").get_fieldsText(0));
    }
    // A template field Photo holding a stored picture of the record A20P2L1.
    private static ESRtTable PicTable(string n, out string pic)
    {
        cTmp x = TemplateJobTests.NewTmp(n);
        Db.Exec("insert into ES_DataDomain(DomainName, DomainId, BaseType, InnerType) values ('A20_PicNo', -21, 6, 'varchar(50)') on conflict do nothing");
        var t = new ESRtTable { RtId = x.RtId, SheetId = 1, Style = CESEnum_TabStyle.simple, Name = n + "T" };
        t.Fields.Add(new ESRtField { RtId = x.RtId, SheetId = 1, Name = "Photo", RealName = "Photo", BaseType = CESEnum_BaseType.esBaseTypePic,
            DataType = "A20_PicNo", L = 50, DataRng = "R3C2", Rf = 3, Rt = 3, Cf = 2, Ct = 2 });
        var tables = new ESRtTableRepo();
        tables.Connect(Db.St);
        Assert.True(tables.Add(ref t, true), tables.ErrDescription);
        pic = DBHelper.GetSysId_s(Db.St, CESEnum_SysId.SysIdPicNo);   // a picture number as the server gives it
        // The record's Photo field holds the picture number, which is what ties it to the
        // ES_CasePic row below.
        Db.Exec($"insert into {n}T(ExcelServerRtId, ExcelServerRcId, Photo) values ('{x.RtId}', 'A20P2L1', '{pic}')");
        Db.Exec($"insert into ES_CasePic(RcId,PicNo,Img,FileType,SaveInto) values ('A20P2L1','{pic}',decode('0102','hex'),'.png',0)");
        return t;
    }

    // A template's stored pictures are turned into links (cESM.HasPicData / ChangePic2Link).
    [Fact]
    public void StoredPicturesOfATemplateFieldBecomeLinks()
    {
        string n = "A20_P2L" + Pubfunc.RandomNumberStr(6);
        ESRtTable t = PicTable(n, out string pic);
        var st = Db.St;
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st);
        // HasPicData is true while the field still refers to stored pictures.
        Assert.True(m.HasPicData(t, "Photo"), m.ErrDescription);
        Assert.True(m.ChangePic2Link(t, "Photo"), m.ErrDescription);
        Assert.False(m.HasPicData(t, "Photo"));
        string link = Db.Query($"select Photo from {n}T where ExcelServerRcId='A20P2L1'").get_fieldsText(0);
        // The field now holds a new link number instead of the picture number.
        Assert.NotEqual(pic, link);
        IESRecordset rs = Db.Query($"select RcId, encode(Data,'hex'), Display from ES_CaseLink where LinkNo='{link}'");
        // The link keeps the picture's record and data, and its Display is the picture number plus
        // the picture's type.
        Assert.Equal(new[] { "A20P2L1", "0102", pic + ".png" }, new[] { rs.get_fieldsText(0), rs.get_fieldsText(1), rs.get_fieldsText(2) });
        // The converted picture's row is removed.
        Assert.True(Db.Query($"select 1 from ES_CasePic where PicNo='{pic}'").eof);
    }

    // A link the table refuses ends the conversion with an error instead of fetching the same rows again.
    [Fact]
    public void AFailedLinkUpdateEndsTheConversion()
    {
        string n = "A20_P2LF" + Pubfunc.RandomNumberStr(6);
        ESRtTable t = PicTable(n, out string pic);
        // The check constraint makes the table refuse the new link number, so updating the field
        // fails.
        Db.Exec($"alter table {n}T add check (Photo like 'P%')");
        var st = Db.St;
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st);
        // Run on a task with a 30-second wait, so a conversion that keeps fetching the same rows
        // fails the test instead of hanging it.
        var run = System.Threading.Tasks.Task.Run(() => m.ChangePic2Link(t, "Photo"));
        Assert.True(run.Wait(30000) && !run.Result);
        // The failed update leaves the field holding the picture number.
        Assert.Equal(pic, Db.Query($"select Photo from {n}T where ExcelServerRcId='A20P2L1'").get_fieldsText(0));
    }
}
