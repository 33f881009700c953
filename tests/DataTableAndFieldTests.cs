/*
 * Integration tests against the ESApp database check that the field, index, table, data-domain and
 * data-reference repositories keep their definition rows and the physical PostgreSQL tables in
 * step. The helpers write definition rows and physical tables with plain SQL. They read columns
 * and indexes back from information_schema and pg_indexes, so each assertion sees the database
 * itself rather than a repository's view of it. Most calls take a new repository from Db.Repo, so
 * an error number or description is read from the repository that made the failing call. The class
 * is in the "db" collection, whose tests do not run in parallel.
 */
using System;
using System.Linq;
using ObraVan;
using ESCore.RepoInstance;
using Xunit;

[Collection("db")]
public class DataTableAndFieldTests
{
    /// <summary>A data table row and its physical table (with the "_wi" and "_bak" copies when copies), as a created table has.</summary>
    private static int MadeTable(string name, bool copies = true)
    {
        // The id comes from DBHelper.GetSysId rather than a constant. It is returned so the test
        // can tie fields and indexes to this table by DtId.
        int id = DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdDtId);
        Db.Exec($"insert into ES_DataTable(DtId,DsId,DtName,State,RealName) values ({id},0,'{name}',1,'{name}')");
        // Each physical table is dropped first and remade with only an Id column, so a rerun
        // starts from an empty table. When copies is false only the main table exists, which lets
        // a test show that saving a field does not need the copies.
        foreach (string t in copies ? new[] { name, name + "_wi", name + "_bak" } : new[] { name })
            Db.Exec($"drop table if exists {t}; create table {t} (Id int not null)");
        return id;
    }

    /// <summary>
    /// PostgreSQL keeps unquoted identifiers in lower case, so both names are lowered before the
    /// lookup. A missing column gives no row, and the method then returns "", which the tests use
    /// to prove a column is gone.
    /// </summary>
    private static string ColType(string table, string col) =>
        Db.Query($"select data_type from information_schema.columns where table_schema='esapp' and table_name='{table.ToLower()}' and column_name='{col.ToLower()}'") is IESRecordset rs && !rs.eof ? rs.get_fieldsText(0) : "";

    /// <summary>
    /// Unlike ColType, it reads the first row without checking eof, so it is called only for a
    /// column the test has just made.
    /// </summary>
    private static string ColLen(string table, string col) =>
        Db.Query($"select character_maximum_length from information_schema.columns where table_schema='esapp' and table_name='{table.ToLower()}' and column_name='{col.ToLower()}'").get_fieldsText(0);

    /// <summary>
    /// Physical index names are matched lower-cased in the esapp schema; the tests pass names of
    /// the form table$index.
    /// </summary>
    private static bool IndexExists(string name) => Db.Query($"select 1 from pg_indexes where schemaname='esapp' and indexname='{name.ToLower()}'").rowCount > 0;

    /// <summary>
    /// Every field built here has DataType "d" and a numeric base type. Only the table, the name,
    /// the inner type and the order number No vary.
    /// </summary>
    private static ESDBField NewField(int dtId, string dt, string name, string innerType = "int", int no = 1) =>
        new ESDBField { DtId = dtId, DtName = dt, Name = name, DataType = "d", BaseType = CESEnum_BaseType.esBaseTypeNum, InnerType = innerType, No = no };

    [Fact]
    public void FieldIsAddedRenamedRetypedAndMadeVirtualOnTheTableAndItsCopies()
    {
        // Saving with true applies the column to the table and to both copies: an int field shows
        // as integer in all three.
        int dtId = MadeTable("A05_Fld");
        ESDBField f = NewField(dtId, "A05_Fld", "Amount");
        ESDBFieldRepo repo = Db.Repo<ESDBFieldRepo>();
        Assert.True(repo.Save(ref f, true), repo.ErrDescription);
        Assert.True(f.Id > 0 && f.ExistsInDB);
        foreach (string t in new[] { "A05_Fld", "A05_Fld_wi", "A05_Fld_bak" }) Assert.Equal("integer", ColType(t, "Amount"));

        // The field as read back is renamed and retyped.
        f = Db.Repo<ESDBFieldRepo>().GetList(f.Id.ToString()).Item(0);
        Assert.Equal("Amount", f.Name);
        // Changing both the name and the inner type in one save renames the column and retypes it.
        // decimal(18,2) reads back as numeric, and the old name Amount no longer exists on the
        // table.
        f.Name = "Total";
        f.InnerType = "decimal(18,2)";
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref f, true));
        Assert.Equal("", ColType("A05_Fld", "Amount"));
        foreach (string t in new[] { "A05_Fld", "A05_Fld_wi", "A05_Fld_bak" }) Assert.Equal("numeric", ColType(t, "Total"));
        Assert.Equal("Total", Db.Repo<ESDBFieldRepo>().GetList(f.Id.ToString()).Item(0).Name);

        // Making the field virtual removes its column; the test checks the _bak copy. The field
        // also drops out of GetAllSimple, whose count becomes 0.
        f.IsVirtual = true;
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref f, true));
        Assert.Equal("", ColType("A05_Fld_bak", "Total"));
        Assert.Equal(0, Db.Repo<ESDBFieldRepo>().GetAllSimple(dtId).Count);
    }

    [Fact]
    public void FieldOfATableNotCreatedChangesNoColumnAndItsCopiesNeedNotExist()
    {
        int dtId = MadeTable("A05_Plain", false);
        ESDBField f = NewField(dtId, "A05_Plain", "Qty");
        // With false no column is added, yet the save succeeds. The next save with true adds the
        // Note column to the main table even though this table has no _wi or _bak copies.
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref f, false));
        Assert.Equal("", ColType("A05_Plain", "Qty"));
        ESDBField h = NewField(dtId, "A05_Plain", "Note", "nvarchar(20)", 2);
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref h, true));
        Assert.Equal("character varying", ColType("A05_Plain", "Note"));
        ESDBField nameless = NewField(dtId, "", "Lost", "int", 3);
        Assert.False(Db.Repo<ESDBFieldRepo>().Save(ref nameless, true));    // a column is not added to a table without a name
        ESDBFields all = Db.Repo<ESDBFieldRepo>().GetAllSimple(dtId);
        // The refused field leaves no row behind: only Qty and Note are listed, in that order.
        Assert.Equal(new[] { "Qty", "Note" }, new[] { all.Item(0).Name, all.Item(1).Name });
    }

    [Fact]
    public void FieldNameIsUniqueWithinItsTable()
    {
        int dtId = MadeTable("A05_Dup", false);
        ESDBField f = NewField(dtId, "A05_Dup", "Code");
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref f));
        ESDBField again = NewField(dtId, "A05_Dup", "Code");
        ESDBFieldRepo repo = Db.Repo<ESDBFieldRepo>();
        // The duplicate is saved through its own repository, so the refusal's ErrDescription is
        // read from that repository.
        Assert.False(repo.Save(ref again));
        Assert.NotEqual("", repo.ErrDescription);
    }

    [Fact]
    public void FieldUsedByARuleCannotBeDeletedOthersCanWithTheirIndexEntries()
    {
        int dtId = MadeTable("A05_Ref", false);
        ESDBField used = NewField(dtId, "A05_Ref", "Used"), free = NewField(dtId, "A05_Ref", "Free", "int", 2);
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref used) && Db.Repo<ESDBFieldRepo>().Save(ref free));
        // The rule link and the index entry are written directly. Index id 77 only needs to be a
        // value that the test later finds gone.
        Db.Exec($"insert into ES_RuleRel_DtFld(RuleId,FldId) values ('r1',{used.Id}); insert into ES_IdxFld(IdxId,FldId) values (77,{free.Id})");
        ESDBFieldRepo repo = Db.Repo<ESDBFieldRepo>();
        // Deleting a field that a rule names is refused with error number 10120. The free field is
        // deleted, and its ES_IdxFld rows go with it, leaving one field on the table.
        Assert.False(repo.Delete(dtId, used.Id.ToString()));
        Assert.Equal(10120, repo.ErrNumber);
        Assert.True(Db.Repo<ESDBFieldRepo>().Delete(dtId, free.Id.ToString()));
        Assert.Equal(0, Db.Query($"select 1 from ES_IdxFld where FldId={free.Id}").rowCount);
        Assert.Equal(1, Db.Repo<ESDBFieldRepo>().GetAllSimple(dtId).Count);
    }

    [Fact]
    public void FingerprintTemplateFieldsAreListed()
    {
        int dtId = MadeTable("A05_Fp", false);
        ESDBField f = NewField(dtId, "A05_Fp", "Fp", "ntext");
        // The base type is set by its raw value 11. GetAllFpTmpFields is expected to return this
        // field with its id, table and that base type.
        f.BaseType = (CESEnum_BaseType)11;
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref f));
        ESDBFields fps = Db.Repo<ESDBFieldRepo>().GetAllFpTmpFields();
        Assert.Contains(fps, x => x.Id == f.Id && x.DtId == dtId && x.BaseType == (CESEnum_BaseType)11);
    }

    private static ESDBIndex NewIndex(int dtId, string dt, string name, bool unique, params ESDBField[] flds)
    {
        // Each index is flagged IsIndex and IsChange. Fields are numbered from 0 in the order
        // given, and every field is sorted descending.
        var x = new ESDBIndex { DtId = dtId, DtName = dt, Name = name, IsUnique = unique, IsIndex = true, IsChange = true };
        int no = 0;
        foreach (ESDBField f in flds) x.AddFld(new CESType_IdxFld { FldId = f.Id, FldName = f.Name, FldNo = no++, OrderBy = CESEnum_OrdType.eOrderByDesc });
        return x;
    }

    [Fact]
    public void IndexIsDefinedCreatedOnTheTableAndItsWorkCopyAndDropped()
    {
        int dtId = MadeTable("A05_Idx");
        ESDBField a = NewField(dtId, "A05_Idx", "A"), b = NewField(dtId, "A05_Idx", "B", "int", 2);
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref a, true) && Db.Repo<ESDBFieldRepo>().Save(ref b, true));
        var idxs = new ESDBIndexs();
        idxs.Add(NewIndex(dtId, "A05_Idx", "IX_A05", true, a, b));
        idxs.Add(NewIndex(dtId, "A05_Idx", "IX_A05b", false, a));
        ESDBIndexRepo repo = Db.Repo<ESDBIndexRepo>();
        Assert.True(repo.Save(ref idxs), repo.ErrDescription);
        // The physical index is named table$index and is made on both the table and its _wi copy.
        Assert.True(IndexExists("A05_Idx$IX_A05") && IndexExists("A05_Idx_wi$IX_A05"));
        Db.Exec("insert into A05_Idx(Id,A,B) values (1,1,1)");
        // The unique index on (A,B) rejects a second row with A=1 and B=1. ExecSql then returns
        // false, and Db.Exec's Assert.True throws TrueException.
        Assert.Throws<Xunit.Sdk.TrueException>(() => Db.Exec("insert into A05_Idx(Id,A,B) values (2,1,1)"));

        ESDBIndexs read = Db.Repo<ESDBIndexRepo>().GetAll(dtId);
        ESDBIndex x = read.Item("IX_A05");
        Assert.True(x.IsUnique);
        Assert.Equal(new[] { "A", "B" }, new[] { x.FldItem(0).FldName, x.FldItem(1).FldName });
        // Passing a field id narrows the list to indexes that contain that field. Only IX_A05 has
        // B, so the count is 1.
        Assert.Equal(1, Db.Repo<ESDBIndexRepo>().GetAll(dtId, b.Id.ToString()).Count);

        // One index is dropped through the list overload of Save and the other through the
        // single-index overload. Both remove the physical index from the table and from _wi, and
        // leave no definition behind.
        x.IsDelete = true;
        var del = new ESDBIndexs();
        del.Add(x);
        Assert.True(Db.Repo<ESDBIndexRepo>().Save(ref del));
        ESDBIndex y = read.Item("IX_A05b");
        y.IsDelete = true;
        Assert.True(Db.Repo<ESDBIndexRepo>().Save(ref y));
        Assert.False(IndexExists("A05_Idx$IX_A05") || IndexExists("A05_Idx_wi$IX_A05") || IndexExists("A05_Idx$IX_A05b") || IndexExists("A05_Idx_wi$IX_A05b"));
        Assert.Equal(0, Db.Repo<ESDBIndexRepo>().GetAll(dtId).Count);
    }

    [Fact]
    public void IndexNameIsUniqueWithinItsTableAndFreeNamesAreOffered()
    {
        int dtId = MadeTable("A05_Idx2", false);
        ESDBField a = NewField(dtId, "A05_Idx2", "A");
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref a, true));
        ESDBIndex one = NewIndex(dtId, "A05_Idx2", "IX_A05_Idx2", false, a);
        Assert.True(Db.Repo<ESDBIndexRepo>().Save(ref one));
        ESDBIndexs all = Db.Repo<ESDBIndexRepo>().GetAll(dtId);
        // IX_A05_Idx2 is taken, so GetIdxName offers the next name with a numeric suffix,
        // IX_A05_Idx2_1.
        Assert.Equal("IX_A05_Idx2_1", all.GetIdxName("A05_Idx2"));
        Assert.False(all.CheckNameUnique("IX_A05_Idx2"));
        ESDBIndex same = NewIndex(dtId, "A05_Idx2", "IX_A05_Idx2", false, a);
        ESDBIndexRepo repo = Db.Repo<ESDBIndexRepo>();
        Assert.False(repo.Save(ref same));
        Assert.NotEqual("", repo.ErrDescription);
    }

    private static ESDBTable NewDt(string name, params ESDBField[] flds)
    {
        var dt = new ESDBTable { Name = name, RealName = name };
        // Fields are keyed by name in the table's field collection.
        foreach (ESDBField f in flds) dt.Fields.Add(f.Name, f, 0);
        return dt;
    }

    /// <summary>
    /// Fields built here carry no table id. RealName equals Name and pk marks primary-key columns.
    /// </summary>
    private static ESDBField Fld(string name, bool pk = false, string innerType = "int", int no = 0) =>
        new ESDBField { Name = name, RealName = name, DataType = "d", BaseType = CESEnum_BaseType.esBaseTypeNum, InnerType = innerType, IsPk = pk, No = no };

    [Fact]
    public void DataTableIsDefinedCreatedWithItsCopiesChangedAndDeleted()
    {
        ESDBTable dt = NewDt("A05_Order", Fld("OrderNo", true, "nvarchar(20)"), Fld("Qty", false, "int", 1));
        ESDBTableRepo repo = Db.Repo<ESDBTableRepo>();
        // Saving a new table definition gives it an id and sets ExistsInDB. CheckDtExist then
        // finds it by name.
        Assert.True(repo.Save(ref dt), repo.ErrDescription);
        Assert.True(dt.Id > 0 && dt.ExistsInDB);
        Assert.True(Db.Repo<ESDBTableRepo>().CheckDtExist("A05_Order"));
        Assert.False(Db.Repo<ESDBTableRepo>().CheckDtExist("A05_NoSuch"));

        dt = Db.Repo<ESDBTableRepo>().GetOne("A05_Order");
        Assert.Equal(new[] { "OrderNo", "Qty" }, new[] { dt.Fields.Item(0).Name, dt.Fields.Item(1).Name });
        // The field ids follow the field order, so Qty, saved second, gets the larger id.
        Assert.True(dt.Fields.Item(1).Id > dt.Fields.Item(0).Id);
        // Modes 0, 1 and 2 each build a physical table. Afterwards _bak has OrderNo, _wi has an
        // integer ExcelServerRn column, and the indexes idx1 on _wi and idx2 on the main table
        // exist.
        foreach (int mode in new[] { 0, 1, 2 }) Assert.True(Db.Repo<ESDBTableRepo>().CreateSpecialTable(dt, mode));
        Assert.Equal("character varying", ColType("A05_Order_bak", "OrderNo"));
        Assert.Equal("integer", ColType("A05_Order_wi", "ExcelServerRn"));
        Assert.True(IndexExists("A05_Order_wi$idx1") && IndexExists("A05_Order$idx2"));
        // Calling a mode again on tables that already exist still succeeds.
        Assert.True(Db.Repo<ESDBTableRepo>().CreateSpecialTable(dt, 1));

        // With Created set, saving applies the definition to the physical tables. Note is added to
        // all three tables, and Qty leaves the definition.
        dt.Created = true;
        ESDBField note = Fld("Note", false, "nvarchar(100)", 2);
        dt.Fields.Add(note.Name, note, 0);
        dt.Fields.Remove("Qty");
        Assert.True(Db.Repo<ESDBTableRepo>().Save(ref dt));
        foreach (string t in new[] { "A05_Order", "A05_Order_wi", "A05_Order_bak" }) Assert.Equal("character varying", ColType(t, "Note"));
        dt = Db.Repo<ESDBTableRepo>().GetOne(dt.Id);
        Assert.True(dt.Created);
        Assert.Equal(new[] { "OrderNo", "Note" }, new[] { dt.Fields.Item(0).Name, dt.Fields.Item(1).Name });
        // The main table keeps exactly one primary-key constraint after the change; the name is
        // lower case because that is how PostgreSQL stores it.
        Assert.Equal(1, Db.Query("select 1 from information_schema.table_constraints where table_name='a05_order' and constraint_type='PRIMARY KEY'").rowCount);

        Assert.True(Db.Repo<ESDBTableRepo>().Delete(dt.Id));
        ESDBTableRepo after = Db.Repo<ESDBTableRepo>();
        // After the delete, GetOne by name returns null and sets ErrDescription. The table's
        // ES_DataField rows are gone too.
        Assert.Null(after.GetOne("A05_Order"));
        Assert.NotEqual("", after.ErrDescription);
        Assert.Equal(0, Db.Query($"select 1 from ES_DataField where DtId={dt.Id}").rowCount);
    }

    [Fact]
    public void DataTableNameIsUniqueAndAReferencedTableIsKept()
    {
        ESDBTable a = NewDt("A05_Same", Fld("X")), b = NewDt("A05_Same", Fld("Y"));
        Assert.True(Db.Repo<ESDBTableRepo>().Save(ref a));
        ESDBTableRepo repo = Db.Repo<ESDBTableRepo>();
        Assert.False(repo.Save(ref b));
        Assert.NotEqual("", repo.ErrDescription);

        // A template field's condition refers to it: the refusal names the template and the field.
        cTmp x = TemplateJobTests.NewTmp("A05_Rt");
        ESRtField rtf = TemplateJobTests.NewTable(x, "A05_RtT", false, "Qty").Fields.Item("Qty");
        // A reference row ties table a to the template field's id. That is enough for the delete
        // below to be refused.
        Db.Exec($"insert into ES_DataRef(ObjType,ObjId,RefType,RefId) values (1,{a.Id},9,'{rtf.Id}')");
        repo = Db.Repo<ESDBTableRepo>();
        Assert.False(repo.Delete(a.Id));
        Assert.Equal(10120, repo.ErrNumber);
        // The refusal uses error number 10120. Its text names the template as [A05_Rt] and the
        // field as [A05_RtT.Qty], and the table definition stays.
        Assert.Contains("[A05_Rt]", repo.ErrDescription);
        Assert.Contains("[A05_RtT.Qty]", repo.ErrDescription);
        Assert.NotNull(Db.Repo<ESDBTableRepo>().GetOne(a.Id));
    }

    [Fact]
    public void TablesAreListedByFilterForDesignersAndFromXml()
    {
        ESDBTable a = NewDt("A05_ListA", Fld("Fp")), b = NewDt("A05_ListB", Fld("V"));
        a.Fields.Item(0).BaseType = (CESEnum_BaseType)11;
        a.Created = true;
        Assert.True(Db.Repo<ESDBTableRepo>().Save(ref a) && Db.Repo<ESDBTableRepo>().Save(ref b));

        // With createdOnly, the filter over both names returns only A05_ListA, the one saved with
        // Created set.
        ESDBTables created = Db.Repo<ESDBTableRepo>().GetAll(new CESType_FilterTable { createdOnly = true, dtNames = "A05_ListA,A05_ListB" });
        Assert.Equal(new[] { "A05_ListA" }, new[] { created.Item(0).Name });
        Assert.Equal(1, created.Count);
        // Passing false returns the listed tables without their fields, as the count of 0 for
        // A05_ListB shows.
        ESDBTables both = Db.Repo<ESDBTableRepo>().GetAll(new CESType_FilterTable { dtIds = a.Id + "," + b.Id, tableType = 1 }, false);
        Assert.Equal(2, both.Count);
        Assert.Equal(0, both.Item("A05_ListB").Fields.Count);
        Assert.Contains(Db.Repo<ESDBTableRepo>().GetHaveFpTmpTables(), t => t.Id == a.Id);

        // Only tab T1 is read. Tables and fields are keyed by their dispName, isPK='1' sets IsPk,
        // and dt='4' gives a date base type.
        ESDBTables xml = Db.Repo<ESDBTableRepo>().GetAllFromXml("<dd><tabs><tab name='T1' dispName='Orders'><flds><fld name='N' dispName='No' dt='3' isPK='1'/>" +
            "<fld name='D' dispName='Day' dt='4'/></flds></tab><tab name='T2' dispName='Other'/></tabs></dd>", "T1");
        ESDBTable t1 = xml.Item("Orders");
        Assert.Equal(1, xml.Count);
        Assert.True(t1.Fields.Item("No").IsPk);
        Assert.Equal(CESEnum_BaseType.esBaseTypeDate, t1.Fields.Item("Day").BaseType);
        ESDBTableRepo repo = Db.Repo<ESDBTableRepo>();
        // A non-numeric dt makes GetAllFromXml return null and set ErrDescription.
        Assert.Null(repo.GetAllFromXml("<dd><tabs><tab name='T' dispName='T'><flds><fld name='x' dt='text'/></flds></tab></tabs></dd>"));
        Assert.NotEqual("", repo.ErrDescription);

        Assert.False(repo.CheckCanUseOpenquery(new ESDBTables()));
        // Both an empty list and the list of created tables are answered with false.
        Assert.False(repo.CheckCanUseOpenquery(created));
        IESRecordset info = Db.Repo<ESDBTableRepo>().GetUserDBTableInfo();
        Assert.NotNull(info);
    }

    /// <summary>
    /// Each call returns a new repository connected to the application database.
    /// </summary>
    private static ESFT.ESDataDomainRepo Domains() => Db.Repo<ESFT.ESDataDomainRepo>();

    [Fact]
    public void DataDomainIsDefinedFoundByNameIdAndPatternAndRetypesItsFields()
    {
        var d = new ESDataDomain { Name = "A05Code", BaseType = CESEnum_BaseType.esBaseTypeString, DataLen = 12, MatchPattern = "code,no" };
        ESFT.ESDataDomainRepo repo = Domains();
        Assert.True(repo.Save(ref d), repo.ErrDescription);
        // A string domain of length 12 gets the inner type nvarchar(12).
        Assert.Equal("nvarchar(12)", d.InnerType);
        Assert.False(Domains().CheckUnique("A05Code"));
        Assert.True(Domains().CheckUnique("A05Other"));
        Assert.Equal("A05Code", Domains().GetOne(d.Id).Name);
        // With false, GetOne matches the text against the MatchPattern words. "the code of it"
        // contains "code" and finds the domain, while "xyz" gives a domain whose Id is 0, not
        // null.
        Assert.Equal(d.Id, Domains().GetOne("the code of it", false).Id);
        Assert.Equal(0, Domains().GetOne("xyz", false).Id);
        Assert.Contains(Domains().GetAll(), x => x.Name == "A05Code" && x.DataLen == 12);

        int dtId = MadeTable("A05_Dom", false);
        ESDBField f = NewField(dtId, "A05_Dom", "Code", "nvarchar(12)");
        f.DataType = "A05Code";
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref f, true));
        d = Domains().GetOne("A05Code");
        // A field whose DataType names the domain marks the domain as Used.
        Assert.True(d.Used);
        d.DataLen = 30;
        Assert.True(Domains().Save(ref d));
        // Saving the domain with DataLen 30 rewrites the field's InnerType to nvarchar(30) and
        // widens the column to 30.
        Assert.Equal("nvarchar(30)", Db.Query($"select InnerType from ES_DataField where FldId={f.Id}").get_fieldsText(0));
        Assert.Equal("30", ColLen("A05_Dom", "Code"));
        // Renaming the domain in the same save as a new length does not detach it from the field:
        // the column still follows, to 40.
        d.Name = "A05Code2";
        d.DataLen = 40;
        Assert.True(Domains().Save(ref d));
        Assert.Equal("40", ColLen("A05_Dom", "Code"));
    }

    // A list read after a single domain on the same repository is not narrowed to that domain.
    [Fact]
    public void DataDomainListAfterOneIsWhole()
    {
        var a = new ESDataDomain { Name = "A05ListA", BaseType = CESEnum_BaseType.esBaseTypeString, DataLen = 5 };
        var b = new ESDataDomain { Name = "A05ListB", BaseType = CESEnum_BaseType.esBaseTypeString, DataLen = 6 };
        Assert.True(Domains().Save(ref a));
        Assert.True(Domains().Save(ref b));
        ESFT.ESDataDomainRepo repo = Domains();
        Assert.Equal(a.Id, repo.GetOne("A05ListA").Id);
        Assert.Contains(repo.GetAll(), x => x.Name == "A05ListB");
    }

    [Fact]
    public void DataDomainUsedByAFieldCannotBeDeletedAndNamesAreUnique()
    {
        var d = new ESDataDomain { Name = "A05Used", BaseType = CESEnum_BaseType.esBaseTypeNum, DataLen = 10, DataDec = 2 };
        Assert.True(Domains().Save(ref d));
        // A numeric domain with length 10 and 2 decimals gets decimal(10,2).
        Assert.Equal("decimal(10,2)", d.InnerType);
        var same = new ESDataDomain { Name = "A05Used" };
        // A second domain with the same name is refused even though it sets nothing else.
        Assert.False(Domains().Save(ref same));
        int dtId = MadeTable("A05_DomUse", false);
        ESDBField f = NewField(dtId, "A05_DomUse", "Amt", d.InnerType);
        f.DataType = "A05Used";
        Assert.True(Db.Repo<ESDBFieldRepo>().Save(ref f));
        ESFT.ESDataDomainRepo repo = Domains();
        // While a field uses the domain, Delete fails with error number 4406. Once the field is
        // deleted, the domain can go, and GetOne then returns Id 0.
        Assert.False(repo.Delete("A05Used"));
        Assert.Equal(4406, repo.ErrNumber);
        Assert.True(Db.Repo<ESDBFieldRepo>().Delete(dtId, f.Id.ToString()));
        Assert.True(Domains().Delete("A05Used"));
        Assert.Equal(0, Domains().GetOne("A05Used").Id);
    }

    [Fact]
    public void ReferencesAreRecordedReplacedAndProtectTheObjectsUsed()
    {
        var refs = Db.Repo<ESDataRef>();
        // Query A05q1 is recorded as using tables 9001 and 9002 and field 9101. CheckNoRef looks
        // up ids by object kind: 9101 is referenced as a field but not as a table.
        Assert.True(refs.SetDataRef_(Enum_DataRef_RefType.eRefInQry, "A05q1", "", "", "9001,9002", "9101"), refs.ErrDescription);
        Assert.False(Db.Repo<ESDataRef>().CheckNoRef(Enum_DataRef_ObjType.eObjIsDT, "9001"));
        Assert.False(Db.Repo<ESDataRef>().CheckNoRef(Enum_DataRef_ObjType.eObjIsDF, "9101", true));
        Assert.True(Db.Repo<ESDataRef>().CheckNoRef(Enum_DataRef_ObjType.eObjIsDT, "9101"));
        IDataRefList list = Db.Repo<ESDataRef>().GetRefList_(Enum_DataRef_RefType.eRefInQry, "9001,9002", "", "", "");
        Assert.Equal(new[] { 9001, 9002 }, list.Select(r => r.ObjId).OrderBy(x => x));

        // Setting the references again replaces the old set. With only 9002 left, 9001 and the
        // field 9101 are free.
        Assert.True(Db.Repo<ESDataRef>().SetDataRef_(Enum_DataRef_RefType.eRefInQry, "A05q1", "", "", "9002"));
        Assert.True(Db.Repo<ESDataRef>().CheckNoRef(Enum_DataRef_ObjType.eObjIsDT, "9001"));
        Assert.True(Db.Repo<ESDataRef>().CheckNoRef(Enum_DataRef_ObjType.eObjIsDF, "9101"));
        // CheckNoRef over a list fails if any id in it is still referenced; here 9002 is.
        Assert.False(Db.Repo<ESDataRef>().CheckNoRef(Enum_DataRef_ObjType.eObjIsDT, "9001,9002"));
        ESDataRef bad = Db.Repo<ESDataRef>();
        // A non-numeric id is refused with ErrDescription set, and table 9001 still has no
        // reference.
        Assert.False(bad.SetDataRef_(Enum_DataRef_RefType.eRefInQry, "A05q2", "", "", "x"));
        Assert.NotEqual("", bad.ErrDescription);
        Assert.True(Db.Repo<ESDataRef>().CheckNoRef(Enum_DataRef_ObjType.eObjIsDT, "9001"));
    }

    // The facade registers a batch of tables; a field renamed afterwards is saved with the rename
    // carried to what refers to it (cESM.yl) in the same transaction.
    [Fact]
    public void TablesAreRegisteredInABatchAndAFieldIsRenamed()
    {
        var st = Db.St;
        // The session id is set to cESM.cstStaticConnSesId on the state before the facade connects
        // with it.
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st);
        // The physical table exists before registration, and the definition is marked Created to
        // match it.
        Db.Exec("drop table if exists A05_Reg; create table A05_Reg (Qty int, Code varchar(20), Parent varchar(20))");
        var dt = new ESDBTable { Name = "A05_Reg", RealName = "A05_Reg", Created = true };
        foreach (string f in new[] { "Qty", "Code", "Parent" })
            dt.Fields.Add(f, new ESDBField { Name = f, RealName = f, DataType = "d", BaseType = CESEnum_BaseType.esBaseTypeNum, InnerType = f == "Qty" ? "int" : "nvarchar(20)" }, 0);
        var tables = new ESDBTables();
        tables.Add(dt.Name, dt, 0);
        Assert.True(m.SaveRegFldsTablesInBatch(ref tables), m.ErrDescription);
        // The batch registers each field once: exactly one ES_DataField row holds Qty.
        Assert.Equal(1, Db.Query("select count(*) from ES_DataField f join ES_DataTable t on t.DtId=f.DtId where t.DtName='A05_Reg' and f.FldName='Qty'").get_fieldsInt(0));

        var repo = new ESCore.RepoInstance.ESDBTableRepo();
        repo.Connect(Db.St);
        ESDBTable back = repo.GetOne("A05_Reg");
        // A tree of the designer's own (others may not change it) shows the field.
        var tree = new ESCore.ESStdTree { Name = "A05Tree", Style = CESEnum_TreeStyle.selfprop };
        // The tree reads its key, parent and display fields by the ids that the registration gave
        // them.
        tree.Ds.DsType = 1; tree.Ds.DtId = back.Id; tree.Ds.DtName = back.Name;
        tree.KeyFldName = "Code"; tree.KeyFldId = back.Fields.Item("Code").Id;
        tree.FKeyFldName = "Parent"; tree.FKeyFldId = back.Fields.Item("Parent").Id;
        tree.DispFldName = "Qty"; tree.DispFldId = back.Fields.Item("Qty").Id;
        var trees = new ESCore3.ESStdTreeRepo();
        trees.Connect(Db.St);
        Assert.True(trees.Add(ref tree), trees.ErrDescription);
        // Only Name changes, yet saveRegFldsTable renames the physical column too. The Amount
        // column is integer, and the field row with the tree's display-field id now reads Amount.
        back.Fields.Item("Qty").Name = "Amount";
        Assert.True(m.saveRegFldsTable(ref back, back.Name), m.ErrDescription);
        Assert.Equal("Amount", Db.Query($"select FldName from ES_DataField where DtId={back.Id} and FldId={tree.DispFldId}").get_fieldsText(0));
        Assert.Equal("integer", ColType("A05_Reg", "Amount"));
        // The tree's ExpSpec is rewritten to use the new column name.
        Assert.Contains("[A05_Reg].[Amount] as [v]", trees.GetOne(tree.Id).ExpSpec);
    }

    // The workflow and sync callers make a table's copies on demand; a table not defined is refused.
    [Fact]
    public void CopiesOfATableAreMadeOnDemandAndAnUnknownTableIsRefused()
    {
        var dt = new ESDBTable { Name = "A05_Cp", RealName = "A05_Cp" };
        dt.Fields.Add("N", new ESDBField { Name = "N", RealName = "N", DataType = "d", BaseType = CESEnum_BaseType.esBaseTypeNum, InnerType = "int" }, 0);
        var repo = new ESCore.RepoInstance.ESDBTableRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Save(ref dt), repo.ErrDescription);
        IDBAccessor dba = DBHelper.CreateDba(Db.St);
        // DoCreate with mode 0, Save with mode 1 and ChkDSCond with mode 2 all succeed. Afterwards
        // the table and both copies exist.
        Assert.True(repo.DoCreate(dt, 0, dba) && repo.Save(dt, 1) && repo.ChkDSCond("A05_Cp", 2), repo.ErrDescription);
        foreach (string t in new[] { "A05_Cp", "A05_Cp_wi", "A05_Cp_bak" }) Assert.True(DBHelper.TableExists(dba, t), t);
        // Running DoCreate again without a passed accessor still succeeds.
        Assert.True(repo.DoCreate(dt, 1));
        Assert.False(repo.ChkDSCond("A05_NoSuch", 2));
    }

    // The tables sharing a template with a table are found (created ones only); a template without workflow lets
    // its tables go without one.
    [Fact]
    public void TablesOnTheSameTemplateAreFound()
    {
        // A05_Rc has State 0, and A05_Rd is given no row in ES_Rtts.
        Db.Exec("insert into ES_DataTable(DtId,DtName,State) values (9501,'A05_Ra',1), (9502,'A05_Rb',1), (9503,'A05_Rc',0), (9504,'A05_Rd',1)");
        Db.Exec("insert into ES_Rtts(RttId,RtId,DtId) values (9501,'A05RT.1',9501), (9502,'A05RT.1',9502), (9503,'A05RT.1',9503)");
        var repo = new ESCore.RepoInstance.ESDBTableRepo();
        repo.Connect(Db.St);
        // A05_Rc, although on the same template, is left out of the names for A05RT.1.
        Assert.Equal(new[] { "A05_Ra", "A05_Rb" }, repo.GetRelaDtNames("A05RT.1", "A05_Ra").Split(',').OrderBy(n => n));
        // With no template id, the template is found from the table. A05_Rc is still left out.
        Assert.Equal(new[] { "A05_Ra", "A05_Rb" }, repo.GetRelaDtNames("", "A05_Rc").Split(',').OrderBy(n => n));
        // A table on no template returns only its own name.
        Assert.Equal("A05_Rd", repo.GetRelaDtNames("", "A05_Rd"));
        // No workflow is defined here: the test expects true for A05_Ra and false for A05_Rd,
        // which has no template.
        Assert.True(repo.AllTmpsNotHasWf("A05_Ra"));
        Assert.False(repo.AllTmpsNotHasWf("A05_Rd"));
    }
}
