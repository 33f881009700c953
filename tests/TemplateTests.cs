/*
 * xUnit tests of form templates, their report tables and fields, all working on database rows
 * through the connection state Db.St. TemplateTests covers the lower-level helpers: sheet XML and
 * protection, the protection password, sheet ranges, access levels, SM4 field values, reference
 * cleanup, the physical-table calls and template history. TemplateJobTests drives the template,
 * table, field and class repositories the way their callers do, and reuses TemplateTests.Grant for
 * access rows. Each test builds its own rows through MadeTmp, NewTmp, NewTable and Grant, with
 * names that start with A07_. Both classes sit in the xUnit collection "db", so xUnit runs them
 * one after another rather than in parallel.
 */
using System;
using System.IO;
using System.Linq;
using ObraVan;
using ESCore3;
using ES_Kernel_Complex3;
using Xunit;

/// <summary>
/// Form templates, report tables and fields: the template's sheets and properties, sheet
/// ranges, a user's access level, field encryption, reference cleanup and the physical-table
/// helpers; the repositories' jobs are in TemplateJobTests below.
/// </summary>
[Collection("db")]
public class TemplateTests
{
    /// <summary>
    /// Takes the next id of the given kind from DBHelper.GetSysId. MadeTmp, Grant and the reference
    /// test use it, so the rows they insert get ids from the system counters rather than fixed
    /// numbers.
    /// </summary>
    private static int NextId(CESEnum_SysId kind) => DBHelper.GetSysId(Db.St, kind);

    /// <summary>A template (business object, ObjType 1, and its ES_Tmp row) named name; its RtId.</summary>
    internal static string MadeTmp(string name)
    {
        // The ES_BO row and the ES_Tmp row share this objId. ObjIdOf reads it back by RtId, which
        // is how Grant keys its ES_Acl row.
        int objId = NextId(CESEnum_SysId.SysIdObjId);
        // RtId is the template counter followed by ".1"; a counter value of 42 gives "42.1".
        // Templates added through the repository are expected to end in ".1" as well.
        string rtId = NextId(CESEnum_SysId.SysIdTmpId) + ".1";
        // ObjType 1 marks the business object as a template, and the name fills both ObjName and
        // ObjNo.
        Db.Exec($"insert into ES_BO(ObjId,ObjName,ObjType,ObjNo) values ({objId},'{name}',1,'{name}')");
        // RtNo and RtName both take the same name text.
        Db.Exec($"insert into ES_Tmp(RtId,ObjId,RtNo,RtName) values ('{rtId}',{objId},'{name}','{name}')");
        return rtId;
    }

    /// <summary>
    /// Reads ObjId from the first column of the ES_Tmp row for rtId. Grant relies on this because
    /// ES_Acl refers to the template by object id, not by RtId.
    /// </summary>
    private static int ObjIdOf(string rtId) => Db.Query($"select ObjId from ES_Tmp where RtId='{rtId}'").get_fieldsInt(0);

    /// <summary>A grant to the user of the rights named (set to 1).</summary>
    internal static void Grant(string rtId, int userId, params string[] rights) =>
        Db.Exec($"insert into ES_Acl(AuthId,ObjId,AuthBy,UserId,{string.Join(",", rights)}) values ({NextId(CESEnum_SysId.SysIdAuthId)},{ObjIdOf(rtId)},1,{userId},"
            + string.Join(",", rights.Select(_ => "1")) + ")");

    // A template's protection is derived from its sheets and travels with them as XML.
    [Fact]
    public void SheetsGiveTheWorkbookProtectionAndComeBackFromTheirXml()
    {
        // Sheet 1 is protected and carries R1, C1, Rn, Cn, Tabs and Flds. Sheet 2 is unprotected
        // and sets only Rn and Cn.
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, No = "S1", Name = "Order", R1 = 2, C1 = 3, Rn = 40, Cn = 12, IfProtect = true, Tabs = "T1", Flds = "F1" });
        sheets.Add(new cTmpSheet { Id = 2, No = "S2", Name = "Lines", Rn = 10, Cn = 5 });
        // ProtectType follows the IfProtect flags. One protected sheet of two gives
        // protectPartial, all sheets protected give protectAll, and an empty collection gives
        // noProtect.
        Assert.Equal(CESEnum_ProtectType.protectPartial, sheets.ProtectType);

        var copy = new cTmpSheets();
        // FromXml fills the copy from the text ToXml wrote and returns true when it reads it. The
        // sheet order, Order then Lines, survives the trip.
        Assert.True(copy.FromXml(sheets.ToXml()));
        Assert.Equal(new[] { "Order", "Lines" }, copy.Select(s => s.Name));
        // Item takes a sheet name here; elsewhere Item(0) takes a position.
        cTmpSheet order = copy.Item("Order");
        // Id 1, R1 2, C1 3, Rn 40 and Cn 12 come back as set; the two arrays are compared element
        // by element in order.
        Assert.Equal(new[] { 1, 2, 3, 40, 12 }, new[] { order.Id, order.R1, order.C1, order.Rn, order.Cn });
        Assert.True(order.IfProtect);
        Assert.Equal("T1", order.Tabs);
        // The copy still holds Tabs "T1" because ToXml() without an argument wrote it.
        // ToXml(false) leaves that value out.
        Assert.DoesNotContain("T1", copy.ToXml(false));

        // Setting the flag on the loaded copy changes ProtectType as well, here to protectAll.
        copy.Item("Lines").IfProtect = true;
        Assert.Equal(CESEnum_ProtectType.protectAll, copy.ProtectType);
        Assert.Equal(CESEnum_ProtectType.noProtect, new cTmpSheets().ProtectType);
        // Text placed directly under the root, next to a sheet element, makes FromXml return
        // false.
        Assert.False(copy.FromXml("<bk><sh n='x'/>text</bk>"));
    }

    // The protection password is stored encrypted (ES_Tmp.RtPwd) and read back plain.
    [Fact]
    public void ProtectionPasswordIsStoredEncrypted()
    {
        // Setting ProtectPwd fills RtPwd, the stored form, which differs from the plain text. A
        // second cTmpProp given only that RtPwd returns the plain text, so the two properties are
        // two views of one value.
        var p = new cTmpProp { ProtectPwd = "s3cret" };
        string stored = p.RtPwd;
        Assert.NotEqual("s3cret", stored);
        var q = new cTmpProp { RtPwd = stored };
        Assert.Equal("s3cret", q.ProtectPwd);
        // An empty password is stored as an empty string, not as cipher text.
        Assert.Equal("", new cTmpProp { ProtectPwd = "" }.RtPwd);
    }

    // A field's sheet range gives its first and last row and column.
    [Fact]
    public void SheetRangesGiveTheirBounds()
    {
        // rngBound writes its results through the four refs and returns false on text it cannot
        // read. The same four variables are reused for every call below.
        int r1 = 0, c1 = 0, r2 = 0, c2 = 0;
        // Dollar signs are ignored. $B$3:$D$7 gives, in the order r1, c1, r2, c2: row 3, column 2
        // (B), row 7, column 4 (D).
        Assert.True(xlFunc.rngBound("$B$3:$D$7", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal(new[] { 3, 2, 7, 4 }, new[] { r1, c1, r2, c2 });
        // The sheet prefix up to "!" is skipped, and the corners are put in order. AA10:B2 gives
        // rows 2 to 10 and columns 2 (B) to 27 (AA, that is 26 × 1 + 1).
        Assert.True(xlFunc.rngBound("Sheet1!AA10:B2", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal(new[] { 2, 2, 10, 27 }, new[] { r1, c1, r2, c2 });
        // R4C5 notation names row 4, column 5. A single cell is returned as both corners.
        Assert.True(xlFunc.rngBound("R4C5", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal(new[] { 4, 5, 4, 5 }, new[] { r1, c1, r2, c2 });
        // A range with no second corner returns false and leaves the text it failed on, "B3:", in
        // the static xlFunc.errMsg.
        Assert.False(xlFunc.rngBound("B3:", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal("B3:", xlFunc.errMsg);
    }

    // What a user may do with a template: fill (C/U/D), read (R), nothing; an administrator all.
    [Fact]
    public void UserAccessLevelOnATemplateComesFromTheGrants()
    {
        // Users 501 and 502 get grants on the template; user 503 gets none.
        string rtId = MadeTmp("A07_Acl");
        Grant(rtId, 501, "R");
        Grant(rtId, 502, "R", "C");
        // st is passed by ref to f_getAclLevel, and its loginInfo.isAdmin is turned off here and
        // on again below.
        CESTypeConnState st = Db.St;
        st.loginInfo.isAdmin = false;
        // A read-only grant gives level 1, read plus create (C) gives level 2, and no grant gives
        // 0.
        Assert.Equal(1, cESAcl.f_getAclLevel(ref st, st.db, rtId, 501));
        Assert.Equal(2, cESAcl.f_getAclLevel(ref st, st.db, rtId, 502));
        Assert.Equal(0, cESAcl.f_getAclLevel(ref st, st.db, rtId, 503));
        // For a user who is not an administrator, level 0 is not permitted.
        Assert.False(cESAcl.f_isPermitted(st.db, 0));
        // With isAdmin on, user 503's level counts as permitted, although the same user had level
        // 0 above.
        st.loginInfo.isAdmin = true;
        Assert.True(cESAcl.f_isPermitted(st.db, cESAcl.f_getAclLevel(ref st, st.db, rtId, 503)));
    }

    // Encrypted fields hold SM4 cipher text; values stored before encryption read as they are.
    [Fact]
    public void EncryptedFieldValuesRoundTripAndPlainOnesPassThrough()
    {
        // DataEncryptSM4 returns text unlike its input, and DataDecryptSM4 turns it back into the
        // input.
        string enc = DBHelper.DataEncryptSM4("Jane Roe");
        Assert.NotEqual("Jane Roe", enc);
        Assert.Equal("Jane Roe", DBHelper.DataDecryptSM4(enc));
        // "plain" is not cipher text, and DataDecryptSM4 returns it unchanged.
        Assert.Equal("plain", DBHelper.DataDecryptSM4("plain"));
        // An empty string stays empty and a null object gives null, so neither becomes cipher
        // text.
        Assert.Equal("", DBHelper.DataEncryptSM4(""));
        Assert.Null(DBHelper.DataEncryptSM4((object)null));

        // The scratch table A07_Enc is dropped and made again. Row 1 holds the encrypted name and
        // row 2 the plain word "old".
        Db.Exec("drop table if exists A07_Enc; create table A07_Enc (Id int, Name varchar(200))");
        Db.Exec($"insert into A07_Enc values (1, '{enc}'), (2, 'old')");
        // DataDecryptSM4_rs takes the whole recordset. Ordering by Id puts the encrypted row
        // first, and it reads back decrypted.
        IESRecordset rs = DBHelper.DataDecryptSM4_rs(Db.Query("select Id, Name from A07_Enc order by Id"));
        Assert.Equal("Jane Roe", rs.get_fieldsText("Name"));
        // MoveNext steps to row 2, whose plain value comes back as stored.
        rs.MoveNext();
        Assert.Equal("old", rs.get_fieldsText("Name"));
    }

    // Before a template is deleted again, references left by objects that are gone are removed.
    [Fact]
    public void InvalidReferencesAreRemovedAndValidOnesKept()
    {
        // The template and a new data table make up the valid pair. ES_DataRef rows here use
        // RefType 7 and refer to the template by RtId.
        string rtId = MadeTmp("A07_Ref");
        int dtId = NextId(CESEnum_SysId.SysIdDtId);
        Db.Exec($"insert into ES_DataTable(DtId,DtName) values ({dtId},'A07_RefDt')");
        // Three rows are inserted: the data table referring to the template, a row with ObjType 4
        // and ObjId -77 referring to it, and the data table referring to RtId "gone.1".
        Db.Exec($"insert into ES_DataRef(ObjType,ObjId,RefType,RefId) values (1,{dtId},7,'{rtId}'), (4,-77,7,'{rtId}'), (1,{dtId},7,'gone.1')");
        // DeleteInvalidRef takes only the connection state and no row filter; it returns true when
        // it succeeds.
        Assert.True(DBHelper.DeleteInvalidRef(Db.St));
        // Only the first row is expected to remain: one row, holding the data table's id and the
        // template's RtId.
        IESRecordset rs = Db.Query($"select ObjType, ObjId, RefId from ES_DataRef where RefId in ('{rtId}','gone.1')");
        Assert.Equal(1, rs.rowCount);
        Assert.Equal(dtId, rs.get_fieldsInt("ObjId"));
        Assert.Equal(rtId, rs.get_fieldsText("RefId"));
    }

    // The physical tables of a report table are renamed, lose dropped columns and are dropped.
    [Fact]
    public void PhysicalTablesAreRenamedNarrowedAndDropped()
    {
        // CreateDba gives the accessor that the table helpers take. The table itself is made with
        // plain SQL beforehand.
        IDBAccessor dba = DBHelper.CreateDba(Db.St);
        Db.Exec("drop table if exists A07_Phys; drop table if exists A07_Phys2; create table A07_Phys (Id int, A int, B int, C int)");
        // After RenameTable the data sits under A07_Phys2, and the old name no longer exists.
        Assert.True(DBHelper.RenameTable(dba, "A07_Phys", "A07_Phys2"));
        Assert.False(DBHelper.TableExists(dba, "A07_Phys"));
        // fzj is given a comma list of column names. A and C go; Missing is not in the table, and
        // the call still returns true.
        Assert.True(DBHelper.fzj(dba, "A07_Phys2", "A,C,Missing"));
        // The columns left are b and id, lower-case and in name order as Cols returns them.
        Assert.Equal(new[] { "b", "id" }, Cols("a07_phys2"));
        // Renaming a table that does not exist also returns true.
        Assert.True(DBHelper.RenameTable(dba, "A07_NoSuch", "A07_NoSuch2"));
        // DropTable returns true when the table exists and also on the second call, when it is
        // already gone.
        Assert.True(DBHelper.DropTable(dba, "A07_Phys2"));
        Assert.False(DBHelper.TableExists(dba, "A07_Phys2"));
        Assert.True(DBHelper.DropTable(dba, "A07_Phys2"));
    }

    /// <summary>
    /// Lists a table's column names from information_schema, in name order, for schema esapp. The
    /// table name is compared as stored, so callers pass lower-case names such as a07_phys2.
    /// </summary>
    private static string[] Cols(string table)
    {
        IESRecordset rs = Db.Query($"select column_name from information_schema.columns where table_schema='esapp' and table_name='{table}' order by column_name");
        var cols = new System.Collections.Generic.List<string>();
        // Reads column 0 of each row until eof.
        for (; !rs.eof; rs.MoveNext()) cols.Add(rs.get_fieldsText(0));
        return cols.ToArray();
    }

    // Hidden fields of several grants: only those every grant hides stay hidden.
    [Fact]
    public void HiddenFieldsOfSeveralGrantsAreTheirIntersection()
    {
        // f_setMixed keeps the items common to both lists. "1,3,9" and "9,3,4" share 3 and 9,
        // which gives "3,9".
        Assert.Equal("3,9", Pubfunc.f_setMixed("1,3,9", "9,3,4", ','));
        // Lists with no item in common give an empty string.
        Assert.Equal("", Pubfunc.f_setMixed("1,2", "3", ','));
        // IsNumeric accepts a decimal point and rejects a leading letter.
        Assert.True(Pubfunc.IsNumeric("12.5"));
        Assert.False(Pubfunc.IsNumeric("T12"));
    }

    // Earlier versions of a template's workbook and CSS are kept, read back as files and removed.
    [Fact]
    public void TemplateHistoryKeepsAWorkbookVersionAndGivesItBack()
    {
        // The version refers to a template made by MadeTmp. Save takes h by ref and fills Id and
        // ExistsInDB.
        string rtId = MadeTmp("A07_Hist");
        var repo = new cTmpHistoryRepo();
        repo.Connect(Db.St);
        var h = new cTmpHistory { RtId = rtId, CreUid = 1, CreUName = "admin", CreTime = DateTime.Now };
        Assert.True(repo.Save(ref h), repo.ErrDescription);
        Assert.True(h.Id > 0 && h.ExistsInDB);

        // A seven-byte workbook file and a one-rule CSS file are written to temp paths and handed
        // to SaveFile.
        string book = Path.GetTempFileName(), css = Path.GetTempFileName();
        File.WriteAllBytes(book, new byte[] { 80, 75, 3, 4, 1, 2, 3 });
        File.WriteAllText(css, ".c1{color:red}");
        Assert.True(repo.SaveFile(h, book, css), repo.ErrDescription);
        // SaveFile with an empty workbook path also returns true. The workbook stored by the call
        // before is still read back below, so the empty path leaves it in place.
        Assert.True(repo.SaveFile(h, "", css));

        // GetOne reads the version back by Id. GetFile writes the stored workbook to a file whose
        // name ends in the RtId plus ".xlsx" and returns that path through the ref.
        cTmpHistory back = repo.GetOne(h.Id);
        Assert.Equal(rtId, back.RtId);
        string file = "";
        Assert.True(repo.GetFile(back, ref file), repo.ErrDescription);
        Assert.EndsWith(rtId + ".xlsx", file);
        Assert.Equal(new byte[] { 80, 75, 3, 4, 1, 2, 3 }, File.ReadAllBytes(file));
        // GetAll for the RtId lists the one version.
        Assert.Single(repo.GetAll(rtId));
        // A version read back and saved again is updated, not added a second time.
        Assert.True(repo.Save(ref back), repo.ErrDescription);
        Assert.Single(repo.GetAll(rtId));

        // Delete by Id removes the version, and GetAll is then empty.
        Assert.True(repo.Delete(h.Id), repo.ErrDescription);
        Assert.Empty(repo.GetAll(rtId));
    }

    // A version without a stored workbook gives no file.
    [Fact]
    public void HistoryWithoutWorkbookGivesNoFile()
    {
        var repo = new cTmpHistoryRepo();
        repo.Connect(Db.St);
        var h = new cTmpHistory { RtId = MadeTmp("A07_Hist2"), CreTime = DateTime.Now };
        Assert.True(repo.Save(ref h), repo.ErrDescription);
        string file = "";
        // GetFile on a version that never went through SaveFile returns false, sets ErrNumber to
        // 52805 and leaves the path empty.
        Assert.False(repo.GetFile(repo.GetOne(h.Id), ref file));
        Assert.Equal(52805, repo.ErrNumber);
        Assert.Equal("", file);
    }
}

/// <summary>The jobs of the form templates, report tables and fields, run as their callers run them.</summary>
[Collection("db")]
public class TemplateJobTests
{
    /// <summary>
    /// cTmpRepo takes the connection state in its constructor. The table and field repositories are
    /// made empty and then given Connect. Every helper call makes a fresh repository.
    /// </summary>
    private static cTmpRepo TmpRepo() => new cTmpRepo(Db.St);

    private static ESRtTableRepo TableRepo()
    {
        var r = new ESRtTableRepo();
        r.Connect(Db.St);
        return r;
    }

    private static ESRtFieldRepo FieldRepo()
    {
        var r = new ESRtFieldRepo();
        r.Connect(Db.St);
        return r;
    }

    /// <summary>
    /// Writes the text to a new temp file and returns its path. Tests pass these paths to Add,
    /// SaveFile and SaveCss as the workbook or the CSS.
    /// </summary>
    private static string TempFile(string text)
    {
        string f = Path.GetTempFileName();
        File.WriteAllText(f, text);
        return f;
    }

    /// <summary>A template added as the designer adds one: its RtId.</summary>
    internal static cTmp NewTmp(string name, string book = "")
    {
        // Name and number get the same text. Add takes x by ref and fills RtId and ObjId; book is
        // the workbook path, empty by default.
        var x = new cTmp { Name = name, No = name };
        cTmpRepo repo = TmpRepo();
        Assert.True(repo.Add(ref x, book), repo.ErrDescription);
        return x;
    }

    // A new template is registered with its workbook, sheets and CSS; each save raises its version.
    [Fact]
    public void NewTemplateIsStoredWithWorkbookSheetsAndCss()
    {
        cTmp x = NewTmp("A07_New");
        Assert.EndsWith(".1", x.RtId);
        Assert.True(x.ObjId > 0);
        cTmpRepo repo = TmpRepo();
        cTmp y = repo.GetOne(x.RtId);
        Assert.Equal("A07_New", y.Name);
        // A new template comes with LockFormula and ProtectOnOpen already on in its properties.
        Assert.True(y.Prop.LockFormula && y.Prop.ProtectOnOpen);
        // The version before the saves is kept for comparison after them.
        int ver = y.Version;

        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 20, Cn = 8, IfProtect = true });
        // SaveFile takes the RtId, a workbook path, the sheets' XML and the file format. The
        // single sheet is protected, so the template reads back as protectAll.
        Assert.True(repo.SaveFile(x.RtId, TempFile("workbook"), sheets.ToXml(), CESEnum_fileFormat.xlsx), repo.ErrDescription);
        // A second SaveFile with an empty workbook and empty sheets also returns true.
        Assert.True(repo.SaveFile(x.RtId, "", ""));
        // With esById and true, GetOne also fills Sheets, which the sheet assertions below read.
        // Elsewhere a plain GetOne is followed by GetSheets.
        y = repo.GetOne(x.RtId, CESEnum_KeyName.esById, true);
        // After both SaveFile calls the version read back is ver + 1; a version of 1 before gives
        // 2.
        Assert.Equal(ver + 1, y.Version);
        Assert.Equal("Main", y.Sheets.Item(0).Name);
        Assert.Equal(CESEnum_ProtectType.protectAll, y.PrtType);
        Assert.Equal((int)CESEnum_fileFormat.xlsx, y.FileFormat);

        Assert.True(repo.SaveCss(x.RtId, TempFile(".f{color:red}")), repo.ErrDescription);
        // GetCss returns the path of a file that holds the stored CSS text.
        Assert.Equal(".f{color:red}", File.ReadAllText(repo.GetCss(x.RtId)));
        // A copy of the state with user id 777 gets "a" back from GetCss instead of a path.
        CESTypeConnState stranger = Db.St;
        stranger.loginInfo.userId = 777;
        Assert.Equal("a", new cTmpRepo(stranger).GetCss(x.RtId));
        // UpdatePropMakeWeb turns the flag on, and GetIfMakeWeb then includes the RtId.
        Assert.True(repo.UpdatePropMakeWeb(x.RtId, true));
        Assert.Contains(x.RtId, repo.GetIfMakeWeb(x.RtId));
    }

    // A second template of the same name or number is refused.
    [Fact]
    public void TemplateNameAndNumberAreUnique()
    {
        NewTmp("A07_Dup");
        // The name is already taken, so Add refuses it even under a new number.
        var x = new cTmp { Name = "A07_Dup", No = "A07_Dup_2" };
        Assert.False(TmpRepo().Add(ref x, ""));
        string r = "";
        // checkUnique_Name takes names separated by CR LF and returns the taken one through the
        // ref. A07_Free is free and is not reported.
        Assert.False(TmpRepo().checkUnique_Name("A07_Dup\r\nA07_Free", ref r));
        Assert.Equal("A07_Dup", r);
        bool noOk = false, nameOk = false;
        // The number A07_Dup is taken (noOk false) and the name A07_Other is free (nameOk true).
        // The call itself returns true.
        Assert.True(TmpRepo().IsUnique("A07_Dup", "A07_Other", ref noOk, ref nameOk));
        Assert.False(noOk);
        Assert.True(nameOk);
    }

    // Templates are loaded by name and listed with their sheets.
    [Fact]
    public void TemplatesAreLoadedByNameAndListed()
    {
        cTmp x = NewTmp("A07_Load");
        cTmpRepo repo = TmpRepo();
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "S1" });
        sheets.Add(new cTmpSheet { Id = 2, Name = "S2" });
        // SaveFile with no workbook stores only the two-sheet XML.
        Assert.True(repo.SaveFile(x.RtId, "", sheets.ToXml()));
        Assert.Equal(x.RtId, repo.GetOneByName("A07_Load").RtId);
        Assert.Null(repo.GetOneByName("A07_NoSuch"));
        // getSheet gives the sheet names joined by commas: "S1,S2".
        Assert.Equal("S1,S2", repo.getSheet(x.RtId));
        cTmp y = repo.GetOne(x.RtId);
        Assert.True(repo.GetSheets(ref y));
        Assert.Equal(2, y.Sheets.Count);
        Assert.Contains(repo.GetAll(), t => t.RtId == x.RtId);
        // GetRtNames maps each RtId to its template name.
        Assert.Equal("A07_Load", repo.GetRtNames(x.RtId)[x.RtId]);
    }

    // A template is checked out to one designer with its workbook, refused to a second, and checked in.
    [Fact]
    public void TemplateIsCheckedOutOnceAndCheckedIn()
    {
        // The template is added with a workbook whose text is compared after checkout.
        string book = TempFile("the workbook");
        cTmp x = NewTmp("A07_Co", book);
        cTmpRepo repo = TmpRepo();
        string name = "", file = "";
        int fmt = 0;
        string dir = Path.Combine(Path.GetTempPath(), "a07co");
        // CheckOut with true writes the workbook into dir and returns the template name, the file
        // path and the format through the refs.
        Assert.True(repo.CheckOut(x.RtId, ref name, true, dir, ref file, ref fmt), repo.ErrDescription);
        Assert.Equal("A07_Co", name);
        Assert.Equal("the workbook", File.ReadAllText(file));
        // While the template is checked out, CheckOut from another repository returns false, and
        // so does GetTmpFile.
        Assert.False(TmpRepo().CheckOut(x.RtId, ref name, false, dir, ref file, ref fmt));
        string ext = "";
        Assert.False(TmpRepo().GetTmpFile(x.RtId, ref file, ref ext));
        // After CheckIn, GetTmpFile succeeds and reports the extension "xls" although xlsx was
        // passed as the format.
        Assert.True(repo.CheckIn(x.RtId), repo.ErrDescription);
        Assert.True(TmpRepo().GetTmpFile(x.RtId, ref file, ref ext, CESEnum_fileFormat.xlsx), TmpRepo().ErrDescription);
        Assert.Equal("xls", ext);
    }

    // The class tree: classes are added under their parent, named uniquely, renamed keeping their creation time, and kept while they have children.
    [Fact]
    public void TemplateClassTreeKeepsPathsAndRefusesDeletingAParent()
    {
        var repo = Db.Repo<ESTmpClassRepo>();
        var top = new ESTmpClass { ClassName = "A07_Top" };
        // AddItem takes the class by ref and fills ClassId, which the child then uses as SuperId.
        Assert.True(repo.AddItem(ref top), repo.ErrDescription);
        var sub = new ESTmpClass { ClassName = "A07_Sub", SuperId = top.ClassId };
        Assert.True(repo.AddItem(ref sub), repo.ErrDescription);
        ESTmpClass back = repo.GetOne(sub.ClassId);
        // FullName joins the names from the top down with commas. Path wraps the ids in dots, so
        // ids 10 and 11 give ".10.11.".
        Assert.Equal("A07_Top,A07_Sub", back.FullName);
        Assert.Equal($".{top.ClassId}.{sub.ClassId}.", back.Path);
        // CheckUnique refuses a name already used under the same parent, and a top-level name
        // already used at the top level.
        Assert.False(repo.CheckUnique(new ESTmpClass { ClassName = "A07_Sub", SuperId = top.ClassId }));
        Assert.False(repo.CheckUnique(new ESTmpClass { ClassName = "A07_Top" }));
        // cwn on an existing comma path returns that leaf's ClassId. With one more segment it
        // returns a class whose FullName is the whole path.
        Assert.Equal(sub.ClassId, repo.cwn("A07_Top,A07_Sub"));
        int made = repo.cwn("A07_Top,A07_Sub,A07_Leaf");
        Assert.Equal("A07_Top,A07_Sub,A07_Leaf", repo.GetOne(made).FullName);
        // A07_Subway begins with A07_Sub but becomes its own class under A07_Top; it is not
        // matched to A07_Sub.
        Assert.Equal("A07_Top,A07_Subway", repo.GetOne(repo.cwn("A07_Top,A07_Subway")).FullName);
        // CreTime is set back to a known day with SQL, so the rename through UpdateItem must keep
        // that value.
        Db.Exec($"update ES_TmpClass set CreTime='2020-01-02' where ClassId={made}");
        ESTmpClass leaf = repo.GetOne(made);
        leaf.ClassName = "A07_Leaf2";
        Assert.True(repo.UpdateItem(ref leaf), repo.ErrDescription);
        Assert.Equal(new DateTime(2020, 1, 2), repo.GetOne(made).CreTime);
        // A class with children is refused with TmpClassHaveSubItems. The leaf has no children, so
        // it goes, and GetOne then returns null.
        Assert.False(repo.DeleteItem(sub.ClassId));
        Assert.Equal((int)Enum_PubError.TmpClassHaveSubItems, repo.ErrNumber);
        Assert.True(repo.DeleteItem(made), repo.ErrDescription);
        Assert.Null(repo.GetOne(made));
    }

    // Someone else's class is refused to a user who names himself its creator.
    [Fact]
    public void TemplateClassIsUpdatedOnlyByItsStoredCreator()
    {
        var mine = new ESTmpClass { ClassName = "A07_Mine" };
        Assert.True(Db.Repo<ESTmpClassRepo>().AddItem(ref mine));
        // The repository runs as user 777. Setting CreUid to 777 on the loaded object is not
        // enough: UpdateItem returns false and the stored name stays A07_Mine.
        CESTypeConnState stranger = Db.St;
        stranger.loginInfo.userId = 777;
        var repo = new ESTmpClassRepo();
        repo.Connect(stranger);
        ESTmpClass x = repo.GetOne(mine.ClassId);
        x.CreUid = 777;
        x.ClassName = "A07_Taken";
        Assert.False(repo.UpdateItem(ref x));
        Assert.Equal("A07_Mine", Db.Repo<ESTmpClassRepo>().GetOne(mine.ClassId).ClassName);
    }

    /// <summary>
    /// Reads the integer in the first column of the first row, used here for counts and single
    /// stored values.
    /// </summary>
    private static int Count(string sql) => Db.Query(sql).get_fieldsInt(0);

    /// <summary>A report table of the template with one field per name (numbers, one row each from row 3), made physically when create.</summary>
    internal static ESRtTable NewTable(cTmp x, string name, bool create, params string[] flds)
    {
        // Adds domain A07_Int with DomainId -7, base type 2 and inner type int. On conflict
        // nothing is inserted, so every call after the first leaves the row as it is.
        Db.Exec("insert into ES_DataDomain(DomainName, DomainId, BaseType, InnerType) values ('A07_Int', -7, 2, 'int') on conflict do nothing");
        var t = new ESRtTable { RtId = x.RtId, SheetId = 1, Style = CESEnum_TabStyle.simple, Name = name };
        // Fields take one column each from column 2 on, all on row 3. Three names give R3C2, R3C3
        // and R3C4, with Cf equal to Ct each time.
        int col = 2;
        foreach (string f in flds)
        {
            var fld = new ESRtField { RtId = x.RtId, SheetId = 1, Name = f, RealName = f, BaseType = CESEnum_BaseType.esBaseTypeNum, InnerType = "int",
                DataType = "A07_Int", DataRng = "R3C" + col, Rf = 3, Rt = 3, Cf = col, Ct = col };
            col++;
            t.Fields.Add(fld);
        }
        var repo = TableRepo();
        // Add takes the table by ref and fills Id and DtId. With create true, the physical table
        // named after the report table is made as well.
        Assert.True(repo.Add(ref t, create), repo.ErrDescription);
        return t;
    }

    // Properties and access rights are saved; rights are copied to other templates and designers kept.
    [Fact]
    public void PropertiesAndRightsAreSavedAndCopied()
    {
        cTmp x = NewTmp("A07_Prop");
        cTmpRepo repo = TmpRepo();
        cTmp y = repo.GetOne(x.RtId);
        y.Prop.CanDownload = true;
        y.Prop.PrintTimes = 3;
        y.IndexSpec = "<{vDate}>";
        // The properties, including IndexSpec, are saved with false as the second argument and
        // read back through a fresh repository.
        Assert.True(repo.UpdateProp(ref y, false), repo.ErrDescription);
        cTmp z = TmpRepo().GetOne(x.RtId);
        Assert.True(z.Prop.CanDownload);
        Assert.Equal(3, z.Prop.PrintTimes);

        // User 601 gets R and C on the source template. CopyAuth by source name gives the other
        // template an ES_Acl row with C = 1 and one ES_DesignAcl row.
        TemplateTests.Grant(x.RtId, 601, "R", "C");
        cTmp other = TmpRepo().GetOne(NewTmp("A07_PropTo").RtId);
        Assert.True(TmpRepo().CopyAuth("A07_Prop", ref other), TmpRepo().ErrDescription);
        Assert.Equal(1, Count($"select count(*) from ES_Acl where ObjId={other.ObjId} and UserId=601 and C=1"));
        Assert.Equal(1, Count($"select count(*) from ES_DesignAcl where ObjId={other.ObjId}"));
        // This overload takes a comma list of target names; the unknown A07_NoSuch in the list
        // does not make it return false.
        Assert.True(TmpRepo().CopyAuth(ref z, "A07_PropTo,A07_NoSuch"));

        cTmp d = TmpRepo().GetOne(x.RtId);
        // GetDesigners fills d.DesignAcl. The current user, who added the template, appears in it
        // with Dgn set.
        TmpRepo().GetDesigners(ref d, "A07_Prop");
        Assert.Contains(d.DesignAcl, a => a.DesignerId == Db.St.loginInfo.userId && a.Dgn);
    }

    // A template is made from an exported definition, filed under the class its path names.
    [Fact]
    public void TemplateIsImportedFromXmlIntoItsClass()
    {
        var x = new cTmp();
        cTmpRepo repo = TmpRepo();
        // FromSXml reads the Tmp element's attributes. The template ends up in a class whose
        // FullName is the ClassFullName path "A07_ImpCls,Sub".
        Assert.True(repo.FromSXml("<Tmp rtName='A07_Imp' rtNo='A07_ImpNo' CanDownload='1' canDownLoad='1' PrintTimes='2' ClassFullName='A07_ImpCls,Sub'/>", "", ref x), repo.ErrDescription);
        cTmp y = TmpRepo().GetOneByName("A07_Imp");
        Assert.Equal("A07_ImpNo", y.No);
        Assert.True(y.Prop.CanDownload);
        Assert.Equal(2, y.Prop.PrintTimes);
        Assert.Equal("A07_ImpCls,Sub", Db.Repo<ESTmpClassRepo>().GetOne(y.ClassId).FullName);
        var again = new cTmp();
        // A second import under the same rtName returns false, even with a new number.
        Assert.False(TmpRepo().FromSXml("<Tmp rtName='A07_Imp' rtNo='A07_ImpNo2'/>", "", ref again));
    }

    // Versions rise, order and sheet protection are saved.
    [Fact]
    public void VersionOrderAndSheetProtectionAreSaved()
    {
        cTmp x = NewTmp("A07_Ver");
        cTmpRepo repo = TmpRepo();
        int ver = repo.GetOne(x.RtId).Version;
        // Two IncrementVer calls raise the version by 2.
        Assert.True(repo.IncrementVer(x.RtId), repo.ErrDescription);
        Assert.True(repo.IncrementVer(x.RtId));
        Assert.Equal(ver + 2, TmpRepo().GetOne(x.RtId).Version);

        var list = new cTmps();
        cTmp y = TmpRepo().GetOne(x.RtId);
        y.OrdNum = 9;
        list.Add(y);
        // UpdateOrder stores the OrdNum of each template in the list; here that is 9.
        Assert.True(TmpRepo().UpdateOrder(list));
        Assert.Equal(9, TmpRepo().GetOne(x.RtId).OrdNum);

        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "A" });
        sheets.Add(new cTmpSheet { Id = 2, Name = "B" });
        Assert.True(TmpRepo().SaveFile(x.RtId, "", sheets.ToXml()));
        cTmp z = TmpRepo().GetOne(x.RtId, CESEnum_KeyName.esById, true);
        // Only sheet B is protected. Its ProtectType, protectPartial, is copied to the properties,
        // and UpdateSheetsProtect stores one ES_TmpSheet row with IfProtect = 1 and that PrtType.
        z.Sheets.Item("B").IfProtect = true;
        z.Prop.ProtectType = z.Sheets.ProtectType;
        Assert.True(TmpRepo().UpdateSheetsProtect(z), TmpRepo().ErrDescription);
        Assert.Equal(1, Count($"select count(*) from ES_TmpSheet where RtId='{x.RtId}' and IfProtect=1"));
        Assert.Equal(CESEnum_ProtectType.protectPartial, TmpRepo().GetOne(x.RtId).PrtType);
        // hasPk returns false for this template.
        Assert.False(TmpRepo().hasPk(x.RtId));
    }

    // A user's fill and read rights on a template, with the hidden fields every grant hides.
    [Fact]
    public void UserRightsOnATemplateAreMergedOverGrants()
    {
        cTmp x = NewTmp("A07_Auth");
        // User 611 gets two grants. The first is R and Prt, hiding fields 1,2,3; the second is R,
        // C and Export, hiding 2,3,4, and the update picks it out by C = 1.
        TemplateTests.Grant(x.RtId, 611, "R", "Prt");
        Db.Exec($"update ES_Acl set HiddenFlds='1,2,3' where ObjId={x.ObjId} and UserId=611");
        TemplateTests.Grant(x.RtId, 611, "R", "C", "Export");
        Db.Exec($"update ES_Acl set HiddenFlds='2,3,4' where ObjId={x.ObjId} and UserId=611 and C=1");
        string hidden = "";
        var acl = new cUserTmpAcl();
        // The XML holds one userAuth element per grant, two here. acl gets the rights found in
        // either grant, and hidden gets the fields both grants hide: 1,2,3 and 2,3,4 give 2,3.
        string xml = TmpRepo().GetUserAuthData_(x.RtId, 611, 0, ref hidden, ref acl);
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(xml, "<userAuth ").Count);
        Assert.True(acl.read && acl.create && acl.print && acl.export);
        Assert.Equal("2,3", hidden);
        Assert.Equal("2,3", TmpRepo().GetHiddenFlds(x.RtId, 611));

        var none = new cUserTmpAcl();
        // User 612 has no grant, which gives empty XML and read left false.
        Assert.Equal("", TmpRepo().GetUserAuthData_(x.RtId, 612, 0, ref hidden, ref none));
        Assert.False(none.read);
        string clash = "";
        // checkUnique_No takes numbers separated by LF and reports the taken A07_Auth. The list
        // with A07_Auth given twice returns true.
        Assert.False(TmpRepo().checkUnique_No("A07_Auth\nA07_Other", ref clash));
        Assert.Equal("A07_Auth", clash);
        Assert.True(TmpRepo().checkUnique_No("A07_Auth\nA07_Auth", ref clash));

        // The templates a user may read or write (update), the grants taken together.
        TemplateTests.Grant(x.RtId, 613, "U");
        // User 611's grants read but hold no U, giving R 1 and W 0. User 613 holds only U, giving
        // R 0 and W 1; without an RtId that call still yields a single row.
        TmpWriteReadAcl rw = TmpRepo().GetAllCanWriteOrRead(611, x.RtId).Single(), w = TmpRepo().GetAllCanWriteOrRead(613).Single();
        Assert.Equal(new[] { 1, 0, 0, 1 }, new[] { rw.R, rw.W, w.R, w.W });
    }

    // Pictures are numbered, stored and cleared.
    [Fact]
    public void TemplatePicturesAreStoredAndCleared()
    {
        cTmp x = NewTmp("A07_Pic");
        string pic = Path.GetTempFileName();
        File.WriteAllBytes(pic, new byte[] { 66, 77, 1, 2 });
        // AddTmpPic returns a picture number. Storing the same file twice gives two different
        // numbers and two rows with FileType ".bmp".
        string no = TmpRepo().AddTmpPic(x.RtId, pic);
        Assert.NotEqual("", no);
        Assert.NotEqual(no, TmpRepo().AddTmpPic(x.RtId, pic));
        Assert.Equal(2, Count($"select count(*) from ES_TmpPic where RtId='{x.RtId}' and FileType='.bmp'"));
        // ClearTmpPic removes every picture row of the template.
        TmpRepo().ClearTmpPic(x.RtId);
        Assert.Equal(0, Count($"select count(*) from ES_TmpPic where RtId='{x.RtId}'"));
    }

    // Operation groups keep their rules in order and unique names; actions are replaced per template.
    [Fact]
    public void OperationGroupsAndActionsAreSaved()
    {
        cTmp x = NewTmp("A07_Op");
        var repo = Db.Repo<cTmpOpGroupRepo>();
        var g = new cTmpOpGroup { OpGroupName = "Approve", RtId = x.RtId, RunType = 1 };
        g.Rules.Add(new cTmpOpGroupRule { RuleId = "R1", OrdNo = 1 });
        g.Rules.Add(new cTmpOpGroupRule { RuleId = "R2", OrdNo = 2 });
        // Save fills OpGroupId for the group, which holds rules R1 and R2 with OrdNo 1 and 2.
        Assert.True(repo.Save(ref g), repo.ErrDescription);
        cTmpOpGroup back = Db.Repo<cTmpOpGroupRepo>().GetOne(g.OpGroupId);
        Assert.Equal("Approve", back.OpGroupName);
        // The rules come back in the order R1, R2.
        Assert.Equal(new[] { "R1", "R2" }, back.Rules.Select(r => r.RuleId));
        // Another group with the same name on the same template fails CheckUnique.
        Assert.False(Db.Repo<cTmpOpGroupRepo>().CheckUnique(new cTmpOpGroup { OpGroupName = "Approve", RtId = x.RtId }));
        Assert.True(Db.Repo<cTmpOpGroupRepo>().Delete(g.OpGroupId));
        // After Delete, GetOne returns an object with OpGroupId 0 rather than null.
        Assert.Equal(0, Db.Repo<cTmpOpGroupRepo>().GetOne(g.OpGroupId).OpGroupId);

        var acts = new System.Collections.Generic.List<TmpAction> { new TmpAction { SheetName = "S1", ObjId = 5, ObjType = CESEnum_TmpActObjType.Fld, Type = CESEnum_TmpActType.Link, Target = "http://x", TriggerLink = true } };
        var arepo = new cTmpActionRepo();
        arepo.Connect(Db.St);
        Assert.True(arepo.Save(x.RtId, acts), arepo.ErrDescription);
        // Saving the same list twice leaves a single action, so Save replaces the template's
        // actions instead of adding to them.
        Assert.True(arepo.Save(x.RtId, acts));
        TmpAction a = Assert.Single(arepo.GetList(x.RtId));
        Assert.Equal(CESEnum_TmpActType.Link, a.Type);
        Assert.True(a.TriggerLink);
    }

    // A sheet's print settings are saved from the designer's XML and read back.
    [Fact]
    public void SheetPrintSettingsAreSavedAndLoaded()
    {
        cTmp x = NewTmp("A07_Prt");
        var repo = new ESBo.ESSheetPropRepo();
        repo.Connect(Db.St);
        repo.Init(x.RtId);
        // Init sets the RtId the repository works on. The XML holds one Sheet element per sheet
        // number, with Prop elements inside it.
        Assert.True(repo.Save($"<RTSheetProp><RT RtId='{x.RtId}'><Sheet sh='1'><Prop PropType='0' PropName='Orientation' PropValue1='2' PropValue2='' DisplayValue='landscape'/>"
            + "<Prop PropType='0' PropName='Zoom' PropValue1='80' PropValue2='' DisplayValue=''/></Sheet></RT></RTSheetProp>"), repo.ErrDescription);
        var load = new ESBo.ESSheetPropRepo();
        load.Connect(Db.St);
        load.Init(x.RtId);
        Assert.True(load.Load(), load.ErrDescription);
        // Map keys join the sheet number and the property name with a slash: sheet 1 and Zoom give
        // "1/Zoom".
        Assert.Equal("2", load.Map()["1/Orientation"].PropValue1);
        Assert.Equal("80", load.Map()["1/Zoom"].PropValue1);
        Assert.Contains("Orientation", load.Prop());
        // A repository that was given neither Connect nor Init fails to load.
        Assert.False(new ESBo.ESSheetPropRepo().Load());
    }

    // A sheet's picture watermark is stored, changed in place and removed.
    [Fact]
    public void SheetWatermarkIsStoredChangedAndRemoved()
    {
        cTmp x = NewTmp("A07_Wm");
        var repo = new ESBo.ESSheetPropRepo();
        repo.Connect(Db.St);
        var w = new ESWaterMarking { RtId = x.RtId, SheetId = 1, UseFor = CESEnum_WaterMarkingUseFor.Export };
        w.WaterMarking.Word = "draft";
        w.WaterMarking.Image = new System.Drawing.Bitmap(12, 7);
        w.WaterMarking.ImageFormat = "png";
        // A word and a 12 × 7 bitmap in png format are saved for export use on sheet 1.
        Assert.True(repo.SaveWaterMarking(w), repo.ErrDescription);
        ESWaterMarking back = repo.GetWaterMarking(x.RtId, 1);
        Assert.Equal(7, back.WaterMarking.Image.Height);
        back.WaterMarking.Word = "final";
        // The object read back is given a new word and saved again; the word read after that is
        // "final".
        Assert.True(repo.SaveWaterMarking(back), repo.ErrDescription);
        Assert.Equal("final", repo.GetWaterMarking(x.RtId, 1).WaterMarking.Word);
        Assert.True(repo.DeleteWaterMarking(x.RtId, 1), repo.ErrDescription);
        // After DeleteWaterMarking, GetWaterMarking returns null.
        Assert.Null(repo.GetWaterMarking(x.RtId, 1));
    }

    // A report table over a new data table is made with its fields and physical table, reordered and grouped.
    [Fact]
    public void ReportTableIsMadeWithItsFieldsAndPhysicalTable()
    {
        cTmp x = NewTmp("A07_Rt");
        ESRtTable t = NewTable(x, "A07_RtOrder", true, "Qty", "Price");
        // With create true, the table gets Id, DtId and the physical table A07_RtOrder.
        Assert.True(t.Id > 0 && t.DtId > 0);
        Assert.True(DBHelper.TableExists(DBHelper.CreateDba(Db.St), "A07_RtOrder"));
        ESRtTables ts = TableRepo().GetRtTablesOnRt(x.RtId);
        ESRtTable back = Assert.Single(ts);
        // The fields come in the database's order, which the read does not fix.
        Assert.Equal(new[] { "Price", "Qty" }, back.Fields.Select(f => f.Name).OrderBy(n => n));
        Assert.True(back.Created);
        // ValidFldsRng accepts the R3C2 and R3C3 ranges that NewTable gave the fields.
        Assert.True(TableRepo().ValidFldsRng(back), "ranges");
        Assert.Equal("A07_RtOrder", TableRepo().GetOne(t.Id).Name);
        Assert.Contains(FieldRepo().GetAllFldsInTmp(x.RtId), f => f.Name == "Price");

        // A field no other template maps goes with its column and data field; the physical table is dropped again.
        ESRtTableRepo del = TableRepo();
        // DeleteFlds takes field ids as text. Price's column leaves the physical table (found
        // lower-case in information_schema), and its ES_DataField row goes too.
        Assert.True(del.DeleteFlds(ref back, back.Fields.Item("Price").Id.ToString()), del.ErrDescription);
        Assert.Equal(0, Count("select count(*) from information_schema.columns where table_name='a07_rtorder' and column_name='price'"));
        Assert.Equal(0, Count($"select count(*) from ES_DataField where DtId={t.DtId} and FldName='Price'"));
        // The ES_Rtfs row -157 maps Qty's BaseFldId to RtId a07other. It is deleted again before
        // UnCreateTable succeeds.
        Db.Exec($"insert into ES_Rtfs(RtfId, RtId, FldId) values (-157, 'a07other', {back.Fields.Item("Qty").BaseFldId})");
        Assert.False(TableRepo().UnCreateTable(ref back));   // while another template maps one of its data fields
        Db.Exec("delete from ES_Rtfs where RtfId = -157");
        ESRtTableRepo un = TableRepo();
        Assert.True(un.UnCreateTable(ref back), un.ErrDescription);
        Assert.False(DBHelper.TableExists(DBHelper.CreateDba(Db.St), "A07_RtOrder"));
    }

    // The facade saves a renamed field of a created report table, column and definition together.
    [Fact]
    public void FacadeSavesARenamedFieldWithItsColumn()
    {
        cTmp x = NewTmp("A07_Fac");
        NewTable(x, "A07_FacT", true, "Qty", "Price");
        ESRtTables ts = TableRepo().GetAll(x.RtId);
        ESRtField f = ts.Item("A07_FacT").Fields.Item("Price");
        f.Name = "Cost";
        var st = Db.St;
        // The state is given the static connection session id before cESM connects.
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st);
        // SaveTabFld renames the field to Cost and the physical column to cost together.
        Assert.True(m.SaveTabFld(ref ts, ref f), m.ErrDescription);
        Assert.Equal(1, Db.Query("select count(*) from information_schema.columns where table_name='a07_fact' and column_name='cost'").get_fieldsInt(0));
        Assert.Contains(FieldRepo().GetAllFldsInTmp(x.RtId), g => g.Name == "Cost");
    }

    // A report field is read, kept unique by name, and given a display format.
    [Fact]
    public void ReportFieldIsReadCheckedAndFormatted()
    {
        cTmp x = NewTmp("A07_Fld");
        // With create false, the table and its fields are stored without a physical table.
        ESRtTable t = NewTable(x, "A07_FldT", false, "Amount", "Note");
        var repo = FieldRepo();
        ESRtField f = repo.GetOne(t.Fields.Item("Amount").Id);
        Assert.Equal("Amount", f.Name);
        // The field's RttId is the report table's Id.
        Assert.Equal(t.Id, f.RttId);
        // CheckUnique(field, name) returns false when another field of the table has that name,
        // and true for a new name.
        Assert.False(FieldRepo().CheckUnique(t.Fields.Item("Note"), "Amount"));
        Assert.True(FieldRepo().CheckUnique(f, "Amount2"));
        f.DataFormat = "0.00";
        Assert.True(FieldRepo().SaveDataFormat(f), repo.ErrDescription);
        Assert.Equal("0.00", FieldRepo().GetOne(f.Id).DataFormat);
        // RemoveDataFormat sets the format back to an empty string.
        Assert.True(FieldRepo().RemoveDataFormat(ref f));
        Assert.Equal("", FieldRepo().GetOne(f.Id).DataFormat);
        // GetAllFldsInTbl returns both fields.
        Assert.Equal(2, FieldRepo().GetAllFldsInTbl(t.Id).Count);
    }

    /// <summary>The filed-record table where the schema lacks it (its columns the template code reads and writes).</summary>
    /// <summary>Tables of other parts a template's delete cascades into, where the schema lacks them (filed records, web-API rules).</summary>
    private static void RepCases()
    {
        // Each statement makes its table only where it is absent, so several tests may call
        // RepCases.
        Db.Exec("create table if not exists ES_RuleWebApiReader (RuleId varchar(20), RttIdDest int)");
        Db.Exec("create table if not exists ES_URuleFillRt (RuleId varchar(20))");
        RepCaseTable();
    }

    /// <summary>
    /// ES_RepCase rows are keyed by RcId and carry the RtId of their template. LockState,
    /// LockInServer, NoticeState and the other state columns default to 0, and the lock and notice
    /// tests read them.
    /// </summary>
    private static void RepCaseTable() => Db.Exec("create table if not exists ES_RepCase (RcId varchar(20) primary key, RtId varchar(20), WiId varchar(20), RcDesc varchar(500), "
        + "FillUser int default 0, LockState int default 0, LockInServer int default 0, LockDeleteState int default 0, LockDeleteInServer int default 0, "
        + "HidState int default 0, HidInServer int default 0, NoticeState int default 0, SetNStateInServer int default 0, State int default 0)");

    // The templates a user may fill, design or open from the menu.
    [Fact]
    public void TemplateListsFollowTheUsersRights()
    {
        cTmp x = NewTmp("A07_List");
        // User 621 gets R, C and U. Users 622 and 623 get no grant.
        TemplateTests.Grant(x.RtId, 621, "R", "C", "U");
        // GetAll with the user, 0 and true includes the template only for the user who holds a
        // grant.
        Assert.Contains(TmpRepo().GetAll(621, 0, true), t => t.RtId == x.RtId);
        Assert.DoesNotContain(TmpRepo().GetAll(622, 0, true), t => t.RtId == x.RtId);
        Assert.Contains(TmpRepo().GetAllByUserAuth(621, C: true), t => t.RtId == x.RtId);
        // Called with an RtId, GetAllByUserAuth gives the granted users' ids joined by commas.
        Assert.Contains("621", TmpRepo().GetAllByUserAuth(x.RtId).Split(','));
        // The current user, who added the template, finds it in GetAllForDesigner; user 623 does
        // not.
        Assert.Contains(TmpRepo().GetAllForDesigner(Db.St.loginInfo.userId, true), t => t.RtId == x.RtId);
        Assert.DoesNotContain(TmpRepo().GetAllForDesigner(623, true), t => t.RtId == x.RtId);
        Assert.Contains(TmpRepo().GetAll_UseByUser(621), t => t.RtId == x.RtId);
    }

    // A template with filed records is not deleted; without them it goes with its rows.
    [Fact]
    public void TemplateIsDeletedOnlyWithoutFiledRecords()
    {
        // RepCases makes the tables named in its summary where they are absent.
        RepCases();
        cTmp x = NewTmp("A07_Del");
        ESRtTable t = NewTable(x, "A07_DelT", false, "Qty");
        // A view over its table (the view's reference to the table) is one it depends on.
        int viewId = DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdDtId);
        // A view A07_DelV over A07_DelT is registered, with an ES_DataRef row from the table's
        // data table to the view. GetDependViews then returns the view's id.
        Db.Exec($"insert into ES_DataTable(DtId, DtName, IsView) values ({viewId}, 'A07_DelV', 1); insert into ES_ViewTable(DtId, BaseTables) values ({viewId}, 'A07_DelT');"
            + $"insert into ES_DataRef(ObjType, ObjId, RefType, RefId) values (1, {t.DtId}, {(int)enumRefType.DataTable_DataTable}, '{viewId}')");
        Assert.Equal(viewId.ToString(), TmpRepo().GetDependViews(x.RtId));
        string ids = "", names = "";
        Assert.True(TmpRepo().GetDependTmps(x, ref ids, ref names));
        // The view reference is removed and a filed record is added, so Delete returns false and
        // the ES_Tmp row stays.
        Db.Exec($"delete from ES_DataRef where RefId = '{viewId}'; insert into ES_RepCase(RcId, RtId) values ('a07del.1', '{x.RtId}')");
        Assert.False(TmpRepo().Delete(x.RtId));
        Assert.Equal(1, Count($"select count(*) from ES_Tmp where RtId='{x.RtId}'"));
        Db.Exec("delete from ES_RepCase where RcId='a07del.1'");
        cTmpRepo repo = TmpRepo();
        // Once the record is gone, Delete removes the template's rows in ES_Tmp, ES_BO, ES_TmpProp
        // and ES_Rtts.
        Assert.True(repo.Delete(x.RtId), repo.ErrDescription);
        Assert.Equal(0, Count($"select count(*) from ES_Tmp where RtId='{x.RtId}'"));
        Assert.Equal(0, Count($"select count(*) from ES_BO where ObjId={x.ObjId}"));
        Assert.Equal(0, Count($"select count(*) from ES_TmpProp where RtId='{x.RtId}'"));
        Assert.Equal(0, Count($"select count(*) from ES_Rtts where RtId='{x.RtId}'"));
        // Deleting the template a second time also returns true.
        Assert.True(TmpRepo().Delete(x.RtId));
    }

    // Report tables are written as XML and a table is read back from it.
    [Fact]
    public void ReportTablesGoToXmlAndComeBack()
    {
        cTmp x = NewTmp("A07_Xml");
        NewTable(x, "A07_XmlT", false, "Qty", "Price");
        ESRtTables ts = TableRepo().GetAll(x.RtId);
        string xml = TableRepo().GenerateXML(ts);
        Assert.Contains("A07_XmlT", xml);
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml(xml);
        // The XPath accepts the table name in either a Name or a name attribute.
        var node = (System.Xml.XmlElement)doc.DocumentElement.SelectSingleNode("//*[@Name='A07_XmlT' or @name='A07_XmlT']");
        Assert.NotNull(node);
        var t = new ESRtTable();
        // FromXml with false builds a fresh table from that node.
        Assert.True(TableRepo().FromXml(node, ref t, false), TableRepo().ErrDescription);
        // Fields of the same RtfNo (the test sets none) come in the database's order; the XML keeps it.
        Assert.Equal(ts.Item(0).Fields.Select(f => f.Name), t.Fields.Select(f => f.Name));
        Assert.Equal(new[] { "Price", "Qty" }, t.Fields.Select(f => f.Name).OrderBy(n => n));
    }

    // The session tables of a big detail area and of a big cross area (three tables and a view over them) are made and removed.
    [Fact]
    public void BigDetailTableIsMadeAndRemoved()
    {
        cTmp x = NewTmp("A07_Big");
        ESRtTable t = NewTable(x, "A07_BigT", false, "Qty", "RowHead", "ColHead");
        // The session table name is "S", the session id, "_T" and the table id; session 5 and
        // table 12 give "S5_T12".
        string name = "S" + Db.St.loginInfo.sesId + "_T" + t.Id;
        ESRtTableRepo repo = TableRepo();
        Assert.True(repo.CreateBigDetailTable(t), repo.ErrDescription);
        Assert.True(DBHelper.TableExists(DBHelper.CreateDba(Db.St), name));
        TableRepo().RemoveBigDetailTable(t);
        Assert.False(DBHelper.TableExists(DBHelper.CreateDba(Db.St), name));

        // RowHead gets HeadMark 1 and ColHead gets 2 before the cross table is made.
        t.Fields.Item("RowHead").HeadMark = 1;
        t.Fields.Item("ColHead").HeadMark = 2;
        repo = TableRepo();
        Assert.True(repo.CreateBigCrossTable(t), repo.ErrDescription);
        // CreateBigCrossTable makes both name and name + "_2". After RemoveBigCrossTable, neither
        // name nor name + "_0" exists.
        Assert.True(DBHelper.TableExists(DBHelper.CreateDba(Db.St), name) && DBHelper.TableExists(DBHelper.CreateDba(Db.St), name + "_2"));
        TableRepo().RemoveBigCrossTable(t);
        Assert.False(DBHelper.TableExists(DBHelper.CreateDba(Db.St), name) || DBHelper.TableExists(DBHelper.CreateDba(Db.St), name + "_0"));
    }

    // Switching a field to encrypted re-writes its stored values as cipher text.
    [Fact]
    public void EncryptingAFieldRewritesItsStoredValues()
    {
        cTmp x = NewTmp("A07_Enc2");
        var t = new ESRtTable { RtId = x.RtId, SheetId = 1, Style = CESEnum_TabStyle.simple, Name = "A07_EncT" };
        // A single string field Who, of length 200 and with no domain, at R3C2.
        t.Fields.Add(new ESRtField { RtId = x.RtId, SheetId = 1, Name = "Who", RealName = "Who", BaseType = CESEnum_BaseType.esBaseTypeString, L = 200, InnerType = "nvarchar(200)", DataType = "", Rf = 3, Rt = 3, Cf = 2, Ct = 2 });
        Assert.True(TableRepo().Add(ref t, true), TableRepo().ErrDescription);
        // One row holds the value Jane before encryption is switched on for the field.
        Db.Exec("insert into A07_EncT (Who, ExcelServerRcId, ExcelServerRn) values ('Jane', 'rc1', 1)");
        t.Fields.Item("Who").DataEncrypt = true;
        ESRtTableRepo repo = TableRepo();
        // EncryptChange rewrites the stored value, and DataDecryptSM4 turns it back into Jane.
        Assert.True(repo.EncryptChange(ref t), repo.ErrDescription);
        string stored = Db.Query("select Who from A07_EncT").get_fieldsText(0);
        Assert.NotEqual("Jane", stored);
        Assert.Equal("Jane", DBHelper.DataDecryptSM4(stored));
    }

    // A field links to another template and the link is removed again.
    [Fact]
    public void FieldLinkToAnotherTemplateIsSavedAndRemoved()
    {
        cTmp x = NewTmp("A07_Lnk");
        cTmp target = NewTmp("A07_LnkTo");
        ESRtTable t = NewTable(x, "A07_LnkT", false, "Code");
        ESRtTable tt = NewTable(target, "A07_LnkToT", false, "Code2");
        ESRtField f = FieldRepo().GetOne(t.Fields.Item("Code").Id);
        f.LinkType = Enum_LinkType.eLinkToRt;
        // LinkPara joins the target field's id and the source field's id with "="; ids 31 and 12
        // give "31=12".
        f.FldLinks.Add(new ESRtFldLink { LinkRtId = target.RtId, LinkPara = tt.Fields.Item("Code2").Id + "=" + f.Id });
        ESRtFieldRepo repo = FieldRepo();
        Assert.True(repo.SaveLink(ref f), repo.ErrDescription);
        // The link is read back through the table repository, and LinkType and LinkRtId match what
        // was saved.
        ESRtField back = TableRepo().GetOne(t.Id).Fields.Item("Code");
        Assert.Equal(Enum_LinkType.eLinkToRt, back.LinkType);
        Assert.Equal(target.RtId, back.FldLinks[0].LinkRtId);
        // RemoveLink sets LinkType back to enolink and deletes the field's ES_RtfLink rows.
        Assert.True(FieldRepo().RemoveLink(ref back));
        Assert.Equal(Enum_LinkType.enolink, TableRepo().GetOne(t.Id).Fields.Item("Code").LinkType);
        Assert.Equal(0, Count($"select count(*) from ES_RtfLink where RtfId={f.Id}"));
    }

    // The filed rows of a template's tables are read into an accessor and a record's rows rewritten.
    [Fact]
    public void CaseDataIsReadAndARecordsRowsRewritten()
    {
        cTmp x = NewTmp("A07_Data");
        NewTable(x, "A07_DataT", true, "Qty");
        // Two filed records, rcA with Qty 1 and rcB with Qty 2, one row each.
        Db.Exec($"insert into A07_DataT (Qty, ExcelServerRtId, ExcelServerRcId, ExcelServerRn) values (1, '{x.RtId}', 'rcA', 1), (2, '{x.RtId}', 'rcB', 1)");
        ESRtTables ts = TableRepo().GetAll(x.RtId);
        IDBAccessor dba = null;
        ESRtTableRepo repo = TableRepo();
        // dba starts as null and is filled by GetRtData with one recordset per table, limited to
        // record rcB.
        Assert.True(repo.GetRtData(ref dba, x.RtId, ts, false, "rcB"), repo.ErrDescription);
        IESRecordset rs = dba.get_rsListItem(0);
        Assert.Equal(1, rs.rowCount);
        Assert.Equal(2, rs.get_fieldsInt("Qty"));

        // Each row is a dictionary from a field id, as text, to a value; this one row sets Qty to
        // 7.
        var rows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> { new System.Collections.Generic.Dictionary<string, string> { [ts.Item(0).Fields.Item("Qty").Id.ToString()] = "7" } };
        ESRtTableRepo upd = TableRepo();
        // UpdateRtData rewrites only rcB's rows; rcA keeps 1.
        Assert.True(upd.UpdateRtData(ts.Item(0), x.RtId, "rcB", false, rows), upd.ErrDescription);
        Assert.Equal(7, Count("select Qty from A07_DataT where ExcelServerRcId='rcB'"));
        Assert.Equal(1, Count("select Qty from A07_DataT where ExcelServerRcId='rcA'"));
    }

    // The parts of an OCR and an info-collection standard a field's parts are bound to.
    [Fact]
    public void FieldGetsThePartsOfItsOcrAndInfoCollectionStandards()
    {
        // Standard -71 gets two OCR parts and -72 one info-collection part. On conflict nothing is
        // inserted.
        Db.Exec("insert into ES_OCRParts(StdId, PartId, PartName, PartType) values (-71, 1, 'Name', 3), (-71, 2, 'Id', 4) on conflict do nothing");
        Db.Exec("insert into ES_InfoCollectionPart(StdId, PartId, PartName, No) values (-72, 1, 'Phone', 1) on conflict do nothing");
        var f = new ESRtField();
        ESRtFieldRepo repo = FieldRepo();
        // GetOCRPart sets StdType to stdOCR with one bind per part, two here.
        // GetInfoCollectionPart then leaves one bind and stdInfoCollection.
        Assert.True(repo.GetOCRPart(ref f, -71), repo.ErrDescription);
        Assert.Equal(CESEnum_StdType.stdOCR, f.StdType);
        Assert.Equal(2, f.FldIdBinds.Count);
        Assert.True(repo.GetInfoCollectionPart(ref f, -72));
        Assert.Equal(CESEnum_StdType.stdInfoCollection, f.StdType);
        Assert.Equal(1, f.FldIdBinds.Count);
    }

    // Clearing a template's lock rule releases the filed records it had locked, not those locked by hand.
    [Fact]
    public void ClearedLockRuleReleasesTheRecordsItLocked()
    {
        RepCases();
        cTmp x = NewTmp("A07_Lock");
        // The records are a07l.1 (forceR, in server), a07l.2 (force, not in server), a07l.3
        // (force, on template other.1) and a07l.6 (forceR, not in server).
        Db.Exec($"insert into ES_RepCase(RcId, RtId, LockState, LockInServer) values ('a07l.1', '{x.RtId}', {(int)CESAcl.CESEnum_ActLevel.forceR}, 1), "
            + $"('a07l.2', '{x.RtId}', {(int)CESAcl.CESEnum_ActLevel.force}, 0), ('a07l.3', 'other.1', {(int)CESAcl.CESEnum_ActLevel.force}, 0), "
            + $"('a07l.6', '{x.RtId}', {(int)CESAcl.CESEnum_ActLevel.forceR}, 0)");
        // The call with 0, 5 and a07l.2 leaves a07l.2 at force.
        TmpRepo().SetLock_Rt(x.RtId, "", false, 0, 5, "a07l.2");
        Assert.Equal((int)CESAcl.CESEnum_ActLevel.force, Count("select LockState from ES_RepCase where RcId='a07l.2'"));
        // After the calls with 1, with 2, and with 0 and 6, a07l.1 is at 0, while a07l.3, which
        // belongs to another template, keeps force.
        TmpRepo().SetLock_Rt(x.RtId, "", false, 1);
        TmpRepo().SetLock_Rt(x.RtId, "", false, 2);
        TmpRepo().SetLock_Rt(x.RtId, "", false, 0, 6);
        Assert.Equal(0, Count("select LockState from ES_RepCase where RcId='a07l.1'"));
        Assert.Equal((int)CESAcl.CESEnum_ActLevel.force, Count("select LockState from ES_RepCase where RcId='a07l.3'"));
        // The rule cleared in the template's properties (UpdateProp): what it locked (forceR, as its SQL writes) is released, a hand lock kept.
        TmpRepo().SetLock_Rt(x.RtId, "", false);
        Assert.Equal(0, Count("select LockState from ES_RepCase where RcId='a07l.6'"));
        Assert.Equal((int)CESAcl.CESEnum_ActLevel.force, Count("select LockState from ES_RepCase where RcId='a07l.2'"));
        // A rule undo re-applies the lock rules of the templates it collected, and only theirs.
        cTmp y = NewTmp("A07_Lock2");
        Db.Exec($"insert into ES_RepCase(RcId, RtId, LockState, LockInServer) values ('a07l.4', '{y.RtId}', {(int)CESAcl.CESEnum_ActLevel.forceR}, 1), "
            + $"('a07l.5', 'other.1', {(int)CESAcl.CESEnum_ActLevel.forceR}, 1)");
        // bbg takes a comma list of RtIds, here the new template and "none". a07l.4 of A07_Lock2
        // goes to 0, and a07l.5 on other.1 keeps forceR.
        TmpRepo().bbg(y.RtId + ",none");
        Assert.Equal(0, Count("select LockState from ES_RepCase where RcId='a07l.4'"));
        Assert.Equal((int)CESAcl.CESEnum_ActLevel.forceR, Count("select LockState from ES_RepCase where RcId='a07l.5'"));
    }

    // An attached field computed over the record is saved with its report table, renumbered and removed.
    [Fact]
    public void AttachedFieldIsSavedAndRemoved()
    {
        cTmp x = NewTmp("A07_Att");
        ESRtTable t = NewTable(x, "A07_AttT", true, "Qty", "Price");
        var repo = new ESAttchFieldRepo();
        repo.Connect(Db.St);
        // A computed field Total over the table, with expression Qty*Price and No 1, is added to
        // the table's attached fields.
        var a = new ESAttchField { RtId = x.RtId, RttId = t.Id, Name = "Total", AttchType = CESEnum_AttchFldType.ComputeFld, AttchExpr = "A07_AttT.Qty*A07_AttT.Price", Dt = "A07_AttT", No = 1 };
        t.AttchFields.Add(a);
        ESRtTableRepo tr = TableRepo();
        // UpdateAttchFlds saves them and fills a.Id. Read back, the field has a non-empty
        // AttchExprSpec.
        Assert.True(tr.UpdateAttchFlds(ref t), tr.ErrDescription);
        Assert.True(a.Id > 0);
        ESAttchField back = repo.GetOne(a.Id);
        Assert.Equal("Total", back.Name);
        Assert.NotEqual("", back.AttchExprSpec);
        Assert.True(repo.Delete(a.Id), repo.ErrDescription);
        // After Delete, GetOne returns an object with Id 0 rather than null.
        Assert.Equal(0, repo.GetOne(a.Id).Id);
    }

    // A template's notice condition is unique per template and application and listed for its designers.
    [Fact]
    public void NoticeConditionsAreUniqueAndListedForDesigners()
    {
        cTmp x = NewTmp("A07_Ntc");
        // The notice row is written straight into essystem.ES_TmpNotice for AppId 1, and the state
        // copy below gets appId 1 to match.
        Db.Exec($"insert into essystem.ES_TmpNotice(RtId, AppId, Expr, Spec, ValidDays) values ('{x.RtId}', 1, 'A07_NtcT.Qty>1', '', 3)");
        CESTypeConnState st = Db.St;
        st.loginInfo.appId = 1;
        var repo = new ESTmpNoticeRepo();
        repo.Connect(st);
        // CheckUnique is false for the RtId that has a row and true for "none.1".
        Assert.False(repo.CheckUnique(x.RtId));
        Assert.True(repo.CheckUnique("none.1"));
        ESTmpNotice n = repo.GetOne(x.RtId);
        Assert.Equal("A07_NtcT.Qty>1", n.Expr);
        Assert.Equal(3, n.ValidDays);
        // GetAllForDesigner for the current user lists the template once, with its name; for user
        // 8888 it is not listed.
        ESTmpNotice listed = Assert.Single(repo.GetAllForDesigner(Db.St.loginInfo.userId).Where(t => t.RtId == x.RtId));
        Assert.Equal("A07_Ntc", listed.RtName);
        Assert.Empty(repo.GetAllForDesigner(8888).Where(t => t.RtId == x.RtId));
        Db.Exec($"delete from essystem.ES_TmpNotice where RtId='{x.RtId}'"); // its Spec is not compiled: the server's notice duty must not meet it
    }

    // A notice condition with no text marks the records of its own template, not those of others.
    [Fact]
    public void AnEmptyNoticeConditionMarksOnlyTheRecordsOfItsTemplate()
    {
        cTmp x = NewTmp("A07_NtE");
        // rc_a07e1 belongs to the template, and rc_a07e2 to RtId rt_a07e.
        Db.Exec($"insert into ES_RepCase(RcId, RtId) values ('rc_a07e1', '{x.RtId}'), ('rc_a07e2', 'rt_a07e')");
        CESTypeConnState st = Db.St;
        st.loginInfo.appId = 1;
        var repo = new ESTmpNoticeRepo();
        repo.Connect(st);
        var n = new ESTmpNotice { RtId = x.RtId, ValidDays = 1 };
        // Saving a notice with no Expr sets NoticeState 1 on rc_a07e1 only. string_agg in RcId
        // order then gives "1,0".
        Assert.True(repo.Save(ref n), repo.ErrDescription);
        Assert.Equal("1,0", Db.Query("select string_agg(NoticeState::text, ',' order by RcId) from ES_RepCase where RcId like 'rc_a07e%'").get_fieldsText(0));
        // The notice, its ES_Notice rows and both records are deleted after the check.
        Db.Exec($"delete from essystem.ES_TmpNotice where RtId='{x.RtId}'; delete from essystem.ES_Notice where RtId='{x.RtId}'; delete from ES_RepCase where RcId like 'rc_a07e%'");
    }
}
