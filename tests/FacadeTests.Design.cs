using System;
using System.IO;
using ObraVan;
using ESCore3;
using Xunit;

/// <summary>The cESM facade's calls for template design and the local cache of template definitions.</summary>
public partial class FacadeTests
{
    // A designer's save of the workbook moves the fields' ranges and sheets, stores its pictures and raises the template's version.
    [Fact]
    public void ATemplateIsSavedWithItsSheetsAndFieldRanges()
    {
        string name = "A24_TSave" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        int ver = Db.Query($"select Ver from ES_Tmp where RtId='{rtId}'").get_fieldsInt(0);
        IESRecordset rs = Db.Query($"select RttId, RtfId from ES_Rtfs where RtId='{rtId}'");
        int rttId = rs.get_fieldsInt(0), rtfId = rs.get_fieldsInt(1);
        string book = Path.GetTempFileName();
        File.WriteAllText(book, "workbook 2");
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 30, Cn = 8 });
        sheets.Add(new cTmpSheet { Id = 2, Name = "Second", Rn = 10, Cn = 4 });
        cESM m = UserFacade(9930, "A24S30", rtId);
        Assert.True(m.OpenLocalDB(), m.ErrDescription);
        // a picture the designer put on the sheet: its row in the local cache, its file in the work folder
        IDBAccessor local = DBHelper.CreateDba2Local("A24KEY");
        string sql = $"insert into ES_TmpPic(RtId, PicNo, FileType, Sh, R, C) values ('{rtId}', '{name}', '.png', 1, 2, 3)";
        Assert.True(local.ExecSql(ref sql), local.errDescription);
        File.WriteAllText(Path.Combine(DBHelper.GetKKWkDir(Db.St), name + ".png"), "the picture");
        string echo = "";
        Assert.True(m.TmpSave(ref echo, rtId, book, sheets.ToXml(), $"{rttId}:2", $"{rtfId}:R5C3", CESEnum_fileFormat.xlsx), m.ErrDescription);
        Assert.Contains("23811", echo);
        Assert.Equal(ver + 2, Db.Query($"select Ver from ES_Tmp where RtId='{rtId}'").get_fieldsInt(0));
        rs = Db.Query($"select DataRng, Rf, Cf, SheetId from ES_Rtfs where RtfId={rtfId}");
        Assert.Equal(new object[] { "R5C3", 5, 3, 2 }, new object[] { rs.get_fieldsText(0), rs.get_fieldsInt(1), rs.get_fieldsInt(2), rs.get_fieldsInt(3) });
        Assert.Equal(2, Db.Query($"select SheetId from ES_Rtts where RttId={rttId}").get_fieldsInt(0));
        Assert.Equal("Main,Second", new cTmpRepo(Db.St).getSheet(rtId));
        Assert.Equal("the picture", Db.Query($"select convert_from(Img, 'UTF8') from ES_TmpPic where RtId='{rtId}' and PicNo='{name}'").get_fieldsText(0));
        // a range that is none: nothing of the save is kept
        Assert.False(m.TmpSave(ref echo, rtId, book, sheets.ToXml(), "", $"{rtfId}:nowhere", CESEnum_fileFormat.xlsx));
        Assert.Equal(ver + 2, Db.Query($"select Ver from ES_Tmp where RtId='{rtId}'").get_fieldsInt(0));
    }

    private static IESRecordset Local(string sql)
    {
        IDBAccessor dba = DBHelper.CreateDba2Local("A24KEY");
        return dba.ExecQuery(sql, new cESParams());
    }

    // A client reads the template of a case from its local cache, fetched again when the template's version
    // changed; the designer's sheets go to the server and the local cache at once.
    [Fact]
    public void TheTemplateOfACaseIsReadFromTheLocalCacheAndItsSheetsKeptInBoth()
    {
        string name = "A24_TLoc" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        cESM m = UserFacade(9931, "A24S31", rtId);
        Assert.True(m.OpenLocalDB(), m.ErrDescription);
        string rcId = NewCase(m, rtId, out _, out _);
        cTmp x = m.GetTmpFromLocalWithRefreshTmp(rcId);
        Assert.Equal(0, m.ErrNumber);
        Assert.Equal(name, x.Name);
        Db.Exec($"update ES_Tmp set RtName='{name}b', Ver=Ver+1 where RtId='{rtId}'");
        Assert.Equal(name + "b", m.GetTmpFromLocalWithRefreshTmp(rcId).Name);
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 20, Cn = 8, IfProtect = true });
        sheets.Add(new cTmpSheet { Id = 2, Name = "Notes", Rn = 5, Cn = 2 });
        Assert.True(m.TmpInitSheetInfo(rtId, sheets.ToXml()), m.ErrDescription);
        Assert.Equal((int)CESEnum_ProtectType.protectPartial, Db.Query($"select ProtectType from ES_Tmp where RtId='{rtId}'").get_fieldsInt(0));
        Assert.Equal("Main,Notes", new cTmpRepo(Db.St).getSheet(rtId));
        Assert.Equal(2, Local($"select count(*) from ES_TmpSheet where RtId='{rtId}'").get_fieldsInt(0));
        Assert.Equal((int)CESEnum_ProtectType.protectPartial, Local($"select ProtectType from ES_Tmp where RtId='{rtId}'").get_fieldsInt(0));
        // a template a designer has checked out is not fetched
        Db.Exec($"update ES_Tmp set IfCheckout=1, CheckoutByName='a24d' where RtId='{rtId}'");
        Assert.Contains("52808", Assert.ThrowsAny<Exception>(() => m.GetTmpFromLocalWithRefreshTmp(rcId)).Message);
        Assert.Null(m.GetTmpFromLocalWithRefreshTmp("A24NOCASE"));
        Assert.NotEqual(0, m.ErrNumber);
    }

    private static ESRtTables Tables(string rtId)
    {
        var repo = new ESRtTableRepo();
        repo.Connect(Db.St);
        ESRtTables ts = repo.GetAll(rtId);
        Assert.True(ts != null, repo.ErrDescription);
        return ts;
    }

    // A designer renames one table of a template, then several in one call; the physical tables follow.
    [Fact]
    public void TablesOfATemplateAreRenamedOneAndManyAtATime()
    {
        string name = "A24_TRen" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        ESRtTable t = TemplateJobTests.NewTable(new cTmpRepo(Db.St).GetOne(rtId), name + "_D", true, "G1");
        cESM m = Facade();
        ESRtTables ts = Tables(rtId);
        ESRtTable a = ts.Item(name + "_T");
        // the lock rule of the template refers to the table: the rename rewrites it
        Db.Exec($"update ES_Tmp set LockExpSpec='[{name}_T].[F1] > 3' where RtId='{rtId}'");
        Db.Exec($"insert into ES_DataRef(ObjType, ObjId, RefType, RefId) values ({(int)Enum_DataRef_ObjType.eObjIsDT}, {a.DtId}, {(int)Enum_DataRef_RefType.eRefInLockExp}, '{rtId}')");
        a.Name = name + "_A";
        Assert.True(m.SaveTabInfo(ref a), m.ErrDescription);
        Assert.Equal($"[{name}_A].[F1] > 3", Db.Query($"select LockExpSpec from ES_Tmp where RtId='{rtId}'").get_fieldsText(0));
        Assert.Equal(0, Db.Query($"select count(*) from {name}_A").get_fieldsInt(0));
        Assert.Equal(name + "_A", Db.Query($"select DtName from ES_DataTable where DtId={a.DtId}").get_fieldsText(0));
        Assert.Equal(name + "_A", a.Name_0);
        // the renamed table is where the records go now
        cESM u = UserFacade(9933, "A24S33", rtId);
        string rcId = NewCase(u, rtId, out _, out _);
        Assert.Equal(1, Db.Query($"select count(*) from {name}_A where ExcelServerRcId='{rcId}'").get_fieldsInt(0));
        ts = Tables(rtId);
        ts.Item(name + "_A").Name = name + "_B";
        ts.Item(name + "_D").Name = name + "_E";
        Assert.True(m.SaveTabsInfo(ref ts), m.ErrDescription);
        Assert.Equal(2, Db.Query($"select count(*) from {name}_B where ExcelServerRcId='{rcId}'").get_fieldsInt(0) + Db.Query($"select count(*) from {name}_E where ExcelServerRcId='{rcId}'").get_fieldsInt(0));
        Assert.Equal(2, Db.Query($"select count(*) from ES_v_Rtts where RtId='{rtId}' and DtName in ('{name}_B', '{name}_E')").get_fieldsInt(0));
        // a name another table has already: nothing of the call is kept
        Db.Exec($"create table {name}_Z (Id int)");
        ts = Tables(rtId);
        ts.Item(name + "_B").Name = name + "_C";
        ts.Item(name + "_E").Name = name + "_Z";
        Assert.False(m.SaveTabsInfo(ref ts));
        Assert.Equal(2, Db.Query($"select count(*) from ES_v_Rtts where RtId='{rtId}' and DtName in ('{name}_B', '{name}_E')").get_fieldsInt(0));
        Assert.Equal(1, Db.Query($"select count(*) from {name}_B").get_fieldsInt(0));
    }

    private static bool HasColumn(string table, string column) =>
        Db.Query($"select count(*) from information_schema.columns where lower(table_name)=lower('{table}') and lower(column_name)=lower('{column}')").get_fieldsInt(0) == 1;

    // A designer renames the fields of a table in one save, then one field alone, making it the table's key;
    // the columns follow.
    [Fact]
    public void FieldsOfATableAreRenamedTogetherAndOneAlone()
    {
        string name = "A24_FRen" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        TemplateJobTests.NewTable(new cTmpRepo(Db.St).GetOne(rtId), name + "_D", true, "Qty", "Memo");
        cESM m = Facade();
        ESRtTables ts = Tables(rtId);
        ESRtTable t = ts.Item(name + "_D");
        t.Fields.Item("Qty").Name = "Amount";
        t.Fields.Item("Memo").Name = "Note";
        Assert.True(m.SaveTabFlds(ref t, ref ts), m.ErrDescription);
        Assert.True(HasColumn(name + "_D", "Amount") && HasColumn(name + "_D", "Note") && !HasColumn(name + "_D", "Qty"));
        Assert.Equal(2, Db.Query($"select count(*) from ES_v_Rtfs where RttId={t.Id} and FldName in ('Amount', 'Note')").get_fieldsInt(0));
        cESM u = UserFacade(9934, "A24S34", rtId);
        string rcId = NewCase(u, rtId, out _, out _);
        Assert.Equal(1, Db.Query($"select count(*) from {name}_D where ExcelServerRcId='{rcId}'").get_fieldsInt(0));   // records go to the renamed columns
        Db.Exec($"update {name}_D set Amount=1");   // a key has a value in every record
        ts = Tables(rtId);
        ESRtField f = ts.Item(name + "_D").Fields.Item("Amount");
        f.Name = "Total";
        f.IsPk = true;
        Assert.True(m.SaveTabFld(ref ts, ref f), m.ErrDescription);
        Assert.True(HasColumn(name + "_D", "Total"));
        Assert.NotNull(ts.Item(name + "_D").Fields.Item("Total"));
        // a field some rule refers to is not made virtual (its column would go); one nothing refers to is
        f = ts.Item(name + "_D").Fields.Item("Note");
        Db.Exec($"insert into ES_DataRef(ObjType, ObjId, RefType, RefId) values ({(int)Enum_DataRef_ObjType.eObjIsRF}, {f.Id}, {(int)Enum_DataRef_RefType.eRefInLockExp}, '{rtId}')");
        t = ts.Item(name + "_D");
        f.IsVirtual = true;
        Assert.False(m.SaveTabFlds(ref t, ref ts));
        Assert.Equal(24143, m.ErrNumber);
        Assert.True(HasColumn(name + "_D", "Note"));
        Db.Exec($"delete from ES_DataRef where ObjId={f.Id}");
        Assert.True(m.SaveTabFlds(ref t, ref ts), m.ErrDescription);
        Assert.False(HasColumn(name + "_D", "Note"));
        Assert.Equal("total", Db.Query($"select a.attname from pg_index i join pg_attribute a on a.attrelid=i.indrelid and a.attnum=any(i.indkey) where i.indisprimary and i.indrelid=lower('{name}_D')::regclass").get_fieldsText(0));
    }

    // A designer's view is made in the database, then renamed; what refers to it follows, and a view without its SQL is refused.
    [Fact]
    public void AViewIsSavedAndRenamed()
    {
        string name = "a24_v" + Pubfunc.RandomNumberStr(6), rtId = Template("A24_View" + name);
        var v = new ESDBView { Name = name, DefineType = CESEnum_ViewDefineType.DirectSql, SelectStmt = "select UserId, UserName from ES_User" };
        cESM m = Facade();
        Assert.True(m.SaveView(ref v), m.ErrDescription);
        Assert.Equal(1, Db.Query($"select CreUid from ES_DataTable where DtId={v.Id}").get_fieldsInt(0));
        Assert.Equal(Db.Query("select count(*) from ES_User").get_fieldsInt(0), Db.Query($"select count(*) from {name}").get_fieldsInt(0));
        Db.Exec($"update ES_Tmp set HidExpSpec='[{name}].[UserId] = 1' where RtId='{rtId}'");
        Db.Exec($"insert into ES_DataRef(ObjType, ObjId, RefType, RefId) values ({(int)Enum_DataRef_ObjType.eObjIsDT}, {v.Id}, {(int)Enum_DataRef_RefType.eRefInHidExp}, '{rtId}')");
        v.Name = name + "b";
        Assert.True(m.SaveView(ref v), m.ErrDescription);
        Assert.Equal(0, Db.Query($"select count(*) from information_schema.views where table_name='{name}'").get_fieldsInt(0));
        Assert.Equal(1, Db.Query($"select UpdUid from ES_DataTable where DtId={v.Id} and DtName='{name}b'").get_fieldsInt(0));
        Assert.Equal($"[{name}b].[UserId] = 1", Db.Query($"select HidExpSpec from ES_Tmp where RtId='{rtId}'").get_fieldsText(0));
        v.SelectStmt = "";
        Assert.False(m.SaveView(ref v));
        Assert.Equal(24204, m.ErrNumber);
    }

    // After a table's key or system columns are made or dropped, the rules reading it are made again from the table as it is now.
    [Fact]
    public void RulesOnATableAreMadeAgainAfterItIsCreatedOrUncreated()
    {
        string name = "A24_Spec" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        var rule = new cRuleQry { RtId = rtId, RuleName = "f1", Op = "1", Dts = name + "_T", FilterCond = name + "_T.F1 > 5" };
        rule.FillManner.Add(1, "F1", name + "_T.F1", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeNum);
        rule.MakeDesc();
        var rules = new cRuleQryRepo();
        rules.Connect(Db.St);
        Assert.True(rules.Add(ref rule), rules.ErrDescription);
        string spec = Db.Query($"select RuleSpec from ES_Rules where RuleId='{rule.RuleId}'").get_fieldsText(0);
        Db.Exec($"update ES_Rules set RuleSpec='<specs/>' where RuleId='{rule.RuleId}'");
        ESRtTable t = Tables(rtId).Item(name + "_T");
        // the rule's reference to the table (the rule saves here keep theirs in ES_RuleRel_*, not in ES_DataRef)
        Db.Exec($"insert into ES_DataRef(ObjType, ObjId, RefType, RefId) values ({(int)Enum_DataRef_ObjType.eObjIsDT}, {t.DtId}, {(int)Enum_DataRef_RefType.eRefInRuleExp}, '{rule.RuleId}')");
        cESM m = Facade();
        Assert.True(m.RefreshSpecAfterCreateAndUnCreate(t), m.ErrDescription);
        Assert.Equal(spec, Db.Query($"select RuleSpec from ES_Rules where RuleId='{rule.RuleId}'").get_fieldsText(0));
    }

    // A client's cached definition of a template's tables is fetched again (at once, or when its version changed)
    // and its local tables made; the form is saved the new way.
    [Fact]
    public void TheCachedTablesOfATemplateAreRefreshed()
    {
        string name = "A24_TRef" + Pubfunc.RandomNumberStr(6), rtId = Template(name);
        cESM m = UserFacade(9932, "A24S32", rtId);
        Assert.True(m.OpenLocalDB(), m.ErrDescription);
        string rcId = NewCase(m, rtId, out _, out _);
        Assert.NotNull(m.GetTmpFromLocalWithRefreshTmp(rcId));
        ESRtTable t = TemplateJobTests.NewTable(new cTmpRepo(Db.St).GetOne(rtId), name + "_D", true, "G1");
        string local = $"select count(*) from ES_Rtts where RttId={t.Id}";
        Assert.True(m.refreshTmpTable(rtId, true), m.ErrDescription);
        Assert.Equal(0, Local(local).get_fieldsInt(0));   // the template's version did not change
        Assert.True(new cTmpRepo(Db.St).IncrementVer(rtId));
        Assert.True(m.refreshTmpTable(rtId, true), m.ErrDescription);
        Assert.Equal(1, Local(local).get_fieldsInt(0));
        t = TemplateJobTests.NewTable(new cTmpRepo(Db.St).GetOne(rtId), name + "_E", true, "G2");
        m.RefreshTmp(rtId);
        Assert.Equal(1, Local($"select count(*) from ES_v_Rtfs where RttId={t.Id}").get_fieldsInt(0));
        Assert.Equal(1, Local($"select count(*) from sqlite_master where type='table' and name='T{t.Id}'").get_fieldsInt(0));
        string err = "x";
        Assert.True(m.UseNewVersionOfSaveForm(rtId, 0, ref err));
        Assert.Equal("", err);
    }

    // The pictures of a mobile form list are written to a folder; no list gives nothing.
    [Fact]
    public void ThePicturesOfAMobileFormListAreWrittenToAFolder()
    {
        string n = "A24M" + Pubfunc.RandomNumberStr(6), dir = Path.Combine(Path.GetTempPath(), n);
        Db.Exec($"insert into ES_CasePic(RcId, PicNo, Img, FileType, SaveInto) values ('{n}', '{n}1', decode('0102','hex'), '.png', 0), ('{n}', '{n}2', decode('0304','hex'), '.jpg', 0)");
        cESM m = Facade();
        Assert.True(m.GetFileByMbFormList($"{n}1,{n}2", dir));
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(dir, n + "1.png")));
        Assert.Equal(new byte[] { 3, 4 }, File.ReadAllBytes(Path.Combine(dir, n + "2.jpg")));
        Assert.False(m.GetFileByMbFormList("", dir));
    }
}
