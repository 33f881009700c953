using System;
using System.IO;
using System.Linq;
using ObraVan;
using Xunit;

/// <summary>
/// Part A07 (form templates, report tables and fields). The repositories (cTmpRepo, ESRtTableRepo,
/// ESRtFieldRepo, ...) wait in the Compile Remove list for the rule, agent and standard types of
/// parts A03, A06 and A11 (see A07JobTests below); these tests cover what is in the build: the
/// template's sheets and properties, sheet ranges, a user's access level, field encryption,
/// reference cleanup and the physical-table helpers.
/// </summary>
[Collection("db")]
public class A07Tests
{
    private static int NextId(CESEnum_SysId kind) => DBHelper.GetSysId(Db.St, kind);

    /// <summary>A template (business object, ObjType 1, and its ES_Tmp row) named name; its RtId.</summary>
    internal static string MadeTmp(string name)
    {
        int objId = NextId(CESEnum_SysId.SysIdObjId);
        string rtId = NextId(CESEnum_SysId.SysIdTmpId) + ".1";
        Db.Exec($"insert into ES_BO(ObjId,ObjName,ObjType,ObjNo) values ({objId},'{name}',1,'{name}')");
        Db.Exec($"insert into ES_Tmp(RtId,ObjId,RtNo,RtName) values ('{rtId}',{objId},'{name}','{name}')");
        return rtId;
    }

    private static int ObjIdOf(string rtId) => Db.Query($"select ObjId from ES_Tmp where RtId='{rtId}'").get_fieldsInt(0);

    /// <summary>A grant to the user of the rights named (set to 1).</summary>
    internal static void Grant(string rtId, int userId, params string[] rights) =>
        Db.Exec($"insert into ES_Acl(AuthId,ObjId,AuthBy,UserId,{string.Join(",", rights)}) values ({NextId(CESEnum_SysId.SysIdAuthId)},{ObjIdOf(rtId)},1,{userId},"
            + string.Join(",", rights.Select(_ => "1")) + ")");

    // A07.J7: a template's protection is derived from its sheets and travels with them as XML.
    [Fact]
    public void SheetsGiveTheWorkbookProtectionAndComeBackFromTheirXml()
    {
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, No = "S1", Name = "Order", R1 = 2, C1 = 3, Rn = 40, Cn = 12, IfProtect = true, Tabs = "T1", Flds = "F1" });
        sheets.Add(new cTmpSheet { Id = 2, No = "S2", Name = "Lines", Rn = 10, Cn = 5 });
        Assert.Equal(CESEnum_ProtectType.protectPartial, sheets.ProtectType);

        var copy = new cTmpSheets();
        Assert.True(copy.FromXml(sheets.ToXml()));
        Assert.Equal(new[] { "Order", "Lines" }, copy.Select(s => s.Name));
        cTmpSheet order = copy.Item("Order");
        Assert.Equal(new[] { 1, 2, 3, 40, 12 }, new[] { order.Id, order.R1, order.C1, order.Rn, order.Cn });
        Assert.True(order.IfProtect);
        Assert.Equal("T1", order.Tabs);
        Assert.DoesNotContain("T1", copy.ToXml(false));

        copy.Item("Lines").IfProtect = true;
        Assert.Equal(CESEnum_ProtectType.protectAll, copy.ProtectType);
        Assert.Equal(CESEnum_ProtectType.noProtect, new cTmpSheets().ProtectType);
        Assert.False(copy.FromXml("<bk><sh n='x'/>text</bk>"));
    }

    // A07.J2: the protection password is stored encrypted (ES_Tmp.RtPwd) and read back plain.
    [Fact]
    public void ProtectionPasswordIsStoredEncrypted()
    {
        var p = new cTmpProp { ProtectPwd = "s3cret" };
        string stored = p.RtPwd;
        Assert.NotEqual("s3cret", stored);
        var q = new cTmpProp { RtPwd = stored };
        Assert.Equal("s3cret", q.ProtectPwd);
        Assert.Equal("", new cTmpProp { ProtectPwd = "" }.RtPwd);
    }

    // A07.J15: a field's sheet range gives its first and last row and column.
    [Fact]
    public void SheetRangesGiveTheirBounds()
    {
        int r1 = 0, c1 = 0, r2 = 0, c2 = 0;
        Assert.True(xlFunc.rngBound("$B$3:$D$7", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal(new[] { 3, 2, 7, 4 }, new[] { r1, c1, r2, c2 });
        Assert.True(xlFunc.rngBound("Sheet1!AA10:B2", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal(new[] { 2, 2, 10, 27 }, new[] { r1, c1, r2, c2 });
        Assert.True(xlFunc.rngBound("R4C5", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal(new[] { 4, 5, 4, 5 }, new[] { r1, c1, r2, c2 });
        Assert.False(xlFunc.rngBound("B3:", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal("B3:", xlFunc.errMsg);
    }

    // A07.J8: what a user may do with a template: fill (C/U/D), read (R), nothing; an administrator all.
    [Fact]
    public void UserAccessLevelOnATemplateComesFromTheGrants()
    {
        string rtId = MadeTmp("A07_Acl");
        Grant(rtId, 501, "R");
        Grant(rtId, 502, "R", "C");
        CESTypeConnState st = Db.St;
        st.loginInfo.isAdmin = false;
        Assert.Equal(1, cESAcl.f_getAclLevel(ref st, st.db, rtId, 501));
        Assert.Equal(2, cESAcl.f_getAclLevel(ref st, st.db, rtId, 502));
        Assert.Equal(0, cESAcl.f_getAclLevel(ref st, st.db, rtId, 503));
        Assert.False(cESAcl.f_isPermitted(st.db, 0));
        st.loginInfo.isAdmin = true;
        Assert.True(cESAcl.f_isPermitted(st.db, cESAcl.f_getAclLevel(ref st, st.db, rtId, 503)));
    }

    // A07.J19: encrypted fields hold SM4 cipher text; values stored before encryption read as they are.
    [Fact]
    public void EncryptedFieldValuesRoundTripAndPlainOnesPassThrough()
    {
        string enc = DBHelper.DataEncryptSM4("Jane Roe");
        Assert.NotEqual("Jane Roe", enc);
        Assert.Equal("Jane Roe", DBHelper.DataDecryptSM4(enc));
        Assert.Equal("plain", DBHelper.DataDecryptSM4("plain"));
        Assert.Equal("", DBHelper.DataEncryptSM4(""));
        Assert.Null(DBHelper.DataEncryptSM4((object)null));

        Db.Exec("drop table if exists A07_Enc; create table A07_Enc (Id int, Name varchar(200))");
        Db.Exec($"insert into A07_Enc values (1, '{enc}'), (2, 'old')");
        IESRecordset rs = DBHelper.DataDecryptSM4_rs(Db.Query("select Id, Name from A07_Enc order by Id"));
        Assert.Equal("Jane Roe", rs.get_fieldsText("Name"));
        rs.MoveNext();
        Assert.Equal("old", rs.get_fieldsText("Name"));
    }

    // A07.J5: before a template is deleted again, references left by objects that are gone are removed.
    [Fact]
    public void InvalidReferencesAreRemovedAndValidOnesKept()
    {
        string rtId = MadeTmp("A07_Ref");
        int dtId = NextId(CESEnum_SysId.SysIdDtId);
        Db.Exec($"insert into ES_DataTable(DtId,DtName) values ({dtId},'A07_RefDt')");
        Db.Exec($"insert into ES_DataRef(ObjType,ObjId,RefType,RefId) values (1,{dtId},7,'{rtId}'), (4,-77,7,'{rtId}'), (1,{dtId},7,'gone.1')");
        Assert.True(DBHelper.DeleteInvalidRef(Db.St));
        IESRecordset rs = Db.Query($"select ObjType, ObjId, RefId from ES_DataRef where RefId in ('{rtId}','gone.1')");
        Assert.Equal(1, rs.rowCount);
        Assert.Equal(dtId, rs.get_fieldsInt("ObjId"));
        Assert.Equal(rtId, rs.get_fieldsText("RefId"));
    }

    // A07.J15/J17: the physical tables of a report table are renamed, lose dropped columns and are dropped.
    [Fact]
    public void PhysicalTablesAreRenamedNarrowedAndDropped()
    {
        IDBAccessor dba = DBHelper.CreateDba(Db.St);
        Db.Exec("drop table if exists A07_Phys; drop table if exists A07_Phys2; create table A07_Phys (Id int, A int, B int, C int)");
        Assert.True(DBHelper.RenameTable(dba, "A07_Phys", "A07_Phys2"));
        Assert.False(DBHelper.TableExists(dba, "A07_Phys"));
        Assert.True(DBHelper.fzj(dba, "A07_Phys2", "A,C,Missing"));
        Assert.Equal(new[] { "b", "id" }, Cols("a07_phys2"));
        Assert.True(DBHelper.RenameTable(dba, "A07_NoSuch", "A07_NoSuch2"));
        Assert.True(DBHelper.DropTable(dba, "A07_Phys2"));
        Assert.False(DBHelper.TableExists(dba, "A07_Phys2"));
        Assert.True(DBHelper.DropTable(dba, "A07_Phys2"));
    }

    private static string[] Cols(string table)
    {
        IESRecordset rs = Db.Query($"select column_name from information_schema.columns where table_schema='esapp' and table_name='{table}' order by column_name");
        var cols = new System.Collections.Generic.List<string>();
        for (; !rs.eof; rs.MoveNext()) cols.Add(rs.get_fieldsText(0));
        return cols.ToArray();
    }

    // A07.J8: hidden fields of several grants: only those every grant hides stay hidden.
    [Fact]
    public void HiddenFieldsOfSeveralGrantsAreTheirIntersection()
    {
        Assert.Equal("3,9", Pubfunc.f_setMixed("1,3,9", "9,3,4", ','));
        Assert.Equal("", Pubfunc.f_setMixed("1,2", "3", ','));
        Assert.True(Pubfunc.IsNumeric("12.5"));
        Assert.False(Pubfunc.IsNumeric("T12"));
    }

    // A07.J11: earlier versions of a template's workbook and CSS are kept, read back as files and removed.
    [Fact]
    public void TemplateHistoryKeepsAWorkbookVersionAndGivesItBack()
    {
        string rtId = MadeTmp("A07_Hist");
        var repo = new cTmpHistoryRepo();
        repo.Connect(Db.St);
        var h = new cTmpHistory { RtId = rtId, CreUid = 1, CreUName = "admin", CreTime = DateTime.Now };
        Assert.True(repo.Save(ref h), repo.ErrDescription);
        Assert.True(h.Id > 0 && h.ExistsInDB);

        string book = Path.GetTempFileName(), css = Path.GetTempFileName();
        File.WriteAllBytes(book, new byte[] { 80, 75, 3, 4, 1, 2, 3 });
        File.WriteAllText(css, ".c1{color:red}");
        Assert.True(repo.SaveFile(h, book, css), repo.ErrDescription);
        Assert.True(repo.SaveFile(h, "", css));

        cTmpHistory back = repo.GetOne(h.Id);
        Assert.Equal(rtId, back.RtId);
        string file = "";
        Assert.True(repo.GetFile(back, ref file), repo.ErrDescription);
        Assert.EndsWith(rtId + ".xlsx", file);
        Assert.Equal(new byte[] { 80, 75, 3, 4, 1, 2, 3 }, File.ReadAllBytes(file));
        Assert.Single(repo.GetAll(rtId));

        Assert.True(repo.Delete(h.Id), repo.ErrDescription);
        Assert.Empty(repo.GetAll(rtId));
    }

    // A07.J11: a version without a stored workbook gives no file.
    [Fact]
    public void HistoryWithoutWorkbookGivesNoFile()
    {
        var repo = new cTmpHistoryRepo();
        repo.Connect(Db.St);
        var h = new cTmpHistory { RtId = MadeTmp("A07_Hist2"), CreTime = DateTime.Now };
        Assert.True(repo.Save(ref h), repo.ErrDescription);
        string file = "";
        Assert.False(repo.GetFile(repo.GetOne(h.Id), ref file));
        Assert.Equal(52805, repo.ErrNumber);
        Assert.Equal("", file);
    }
}

#if A07 // cTmpRepo, ESTmpClassRepo, ESRtTableRepo, ESRtFieldRepo ... come into the build with the rule types of part A11 (cRuleBase, cRuleQry, cRuleSelectRcId, cRuleAgent), part A03's agent setting (AgentRep.cs: ESAttchField) and part A06's standard repositories.
/// <summary>The jobs of part A07, run as their callers run them.</summary>
[Collection("db")]
public class A07JobTests
{
    private static T Repo<T>() where T : BaseDBOperator, new()
    {
        var r = new T();
        r.Connect(Db.St);
        return r;
    }

    private static cTmpRepo TmpRepo() => new cTmpRepo(Db.St);

    private static string TempFile(string text)
    {
        string f = Path.GetTempFileName();
        File.WriteAllText(f, text);
        return f;
    }

    /// <summary>A template added as the designer adds one: its RtId.</summary>
    internal static cTmp NewTmp(string name, string book = "")
    {
        var x = new cTmp { Name = name, No = name };
        cTmpRepo repo = TmpRepo();
        Assert.True(repo.Add(ref x, book), repo.ErrDescription);
        return x;
    }

    // A07.J1: a new template is registered with its workbook, sheets and CSS; each save raises its version.
    [Fact]
    public void NewTemplateIsStoredWithWorkbookSheetsAndCss()
    {
        cTmp x = NewTmp("A07_New");
        Assert.EndsWith(".1", x.RtId);
        Assert.True(x.ObjId > 0);
        cTmpRepo repo = TmpRepo();
        cTmp y = repo.GetOne(x.RtId);
        Assert.Equal("A07_New", y.Name);
        Assert.True(y.Prop.LockFormula && y.Prop.ProtectOnOpen);
        int ver = y.Version;

        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 20, Cn = 8, IfProtect = true });
        Assert.True(repo.SaveFile(x.RtId, TempFile("workbook"), sheets.ToXml(), CESEnum_fileFormat.xlsx), repo.ErrDescription);
        Assert.True(repo.SaveFile(x.RtId, "", ""));
        y = repo.GetOne(x.RtId, CESEnum_KeyName.esById, true);
        Assert.Equal(ver + 1, y.Version);
        Assert.Equal("Main", y.Sheets.Item(0).Name);
        Assert.Equal(CESEnum_ProtectType.protectAll, y.PrtType);
        Assert.Equal((int)CESEnum_fileFormat.xlsx, y.FileFormat);

        Assert.True(repo.SaveCss(x.RtId, TempFile(".f{color:red}")), repo.ErrDescription);
        Assert.Equal(".f{color:red}", File.ReadAllText(repo.GetCss(x.RtId)));
        CESTypeConnState stranger = Db.St;
        stranger.loginInfo.userId = 777;
        Assert.Equal("a", new cTmpRepo(stranger).GetCss(x.RtId));
        Assert.True(repo.UpdatePropMakeWeb(x.RtId, true));
        Assert.Contains(x.RtId, repo.GetIfMakeWeb(x.RtId));
    }

    // A07.J1: a second template of the same name or number is refused.
    [Fact]
    public void TemplateNameAndNumberAreUnique()
    {
        NewTmp("A07_Dup");
        var x = new cTmp { Name = "A07_Dup", No = "A07_Dup_2" };
        Assert.False(TmpRepo().Add(ref x, ""));
        string r = "";
        Assert.False(TmpRepo().checkUnique_Name("A07_Dup\r\nA07_Free", ref r));
        Assert.Equal("A07_Dup", r);
        bool noOk = false, nameOk = false;
        Assert.True(TmpRepo().IsUnique("A07_Dup", "A07_Other", ref noOk, ref nameOk));
        Assert.False(noOk);
        Assert.True(nameOk);
    }

    // A07.J3: templates are loaded by name and listed with their sheets.
    [Fact]
    public void TemplatesAreLoadedByNameAndListed()
    {
        cTmp x = NewTmp("A07_Load");
        cTmpRepo repo = TmpRepo();
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "S1" });
        sheets.Add(new cTmpSheet { Id = 2, Name = "S2" });
        Assert.True(repo.SaveFile(x.RtId, "", sheets.ToXml()));
        Assert.Equal(x.RtId, repo.GetOneByName("A07_Load").RtId);
        Assert.Null(repo.GetOneByName("A07_NoSuch"));
        Assert.Equal("S1,S2", repo.getSheet(x.RtId));
        cTmp y = repo.GetOne(x.RtId);
        Assert.True(repo.GetSheets(ref y));
        Assert.Equal(2, y.Sheets.Count);
        Assert.Contains(repo.GetAll(), t => t.RtId == x.RtId);
        Assert.Equal("A07_Load", repo.GetRtNames(x.RtId)[x.RtId]);
    }

    // A07.J4: a template is checked out to one designer with its workbook, refused to a second, and checked in.
    [Fact]
    public void TemplateIsCheckedOutOnceAndCheckedIn()
    {
        string book = TempFile("the workbook");
        cTmp x = NewTmp("A07_Co", book);
        cTmpRepo repo = TmpRepo();
        string name = "", file = "";
        int fmt = 0;
        string dir = Path.Combine(Path.GetTempPath(), "a07co");
        Assert.True(repo.CheckOut(x.RtId, ref name, true, dir, ref file, ref fmt), repo.ErrDescription);
        Assert.Equal("A07_Co", name);
        Assert.Equal("the workbook", File.ReadAllText(file));
        Assert.False(TmpRepo().CheckOut(x.RtId, ref name, false, dir, ref file, ref fmt));
        string ext = "";
        Assert.False(TmpRepo().GetTmpFile(x.RtId, ref file, ref ext));
        Assert.True(repo.CheckIn(x.RtId), repo.ErrDescription);
        Assert.True(TmpRepo().GetTmpFile(x.RtId, ref file, ref ext, CESEnum_fileFormat.xlsx), TmpRepo().ErrDescription);
        Assert.Equal("xls", ext);
    }

    // A07.J10: the class tree: classes are added under their parent, named uniquely, and kept while they have children.
    [Fact]
    public void TemplateClassTreeKeepsPathsAndRefusesDeletingAParent()
    {
        var repo = Repo<ESTmpClassRepo>();
        var top = new ESTmpClass { ClassName = "A07_Top" };
        Assert.True(repo.AddItem(ref top), repo.ErrDescription);
        var sub = new ESTmpClass { ClassName = "A07_Sub", SuperId = top.ClassId };
        Assert.True(repo.AddItem(ref sub), repo.ErrDescription);
        ESTmpClass back = repo.GetOne(sub.ClassId);
        Assert.Equal("A07_Top,A07_Sub", back.FullName);
        Assert.Equal($".{top.ClassId}.{sub.ClassId}.", back.Path);
        Assert.False(repo.CheckUnique(new ESTmpClass { ClassName = "A07_Sub", SuperId = top.ClassId }));
        Assert.Equal(sub.ClassId, repo.cwn("A07_Top,A07_Sub"));
        int made = repo.cwn("A07_Top,A07_Sub,A07_Leaf");
        Assert.Equal("A07_Top,A07_Sub,A07_Leaf", repo.GetOne(made).FullName);
        Assert.False(repo.DeleteItem(sub.ClassId));
        Assert.Equal((int)Enum_PubError.TmpClassHaveSubItems, repo.ErrNumber);
        Assert.True(repo.DeleteItem(made), repo.ErrDescription);
        Assert.Null(repo.GetOne(made));
    }
}
#endif
