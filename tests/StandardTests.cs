/*
 * Tests that define each kind of standard through its repository, save it, use it, and send it
 * through an XML export and back, all in the shared db collection. Auto numbers are built by
 * AutoId and checked against two tables: ES_IdUsed holds the numbers handed out, with their state,
 * and ES_IdDel holds the freed pool. The tests call NewId, FreeOrdered, MarkUsed and the resets in
 * an order that moves numbers between those two tables. Trees, lists and a dropdown read the
 * A06_Org table from OrgTable, which is created once and then reused. Each import is checked by
 * deleting the standard first and reading it back by the returned id.
 */
using System;
using System.Linq;
using System.Xml;
using ObraVan;
using ES;
using ESCore;
using ESCore3;
using ESCore.RepoInstance;
using Xunit;

/// <summary>Auto numbers, dropdowns, trees, lists and form controls: defined, used, exported and imported.</summary>
[Collection("db")]
public class StandardTests
{
    // These repositories connect their reference helpers in a Connect of their own (hiding the base one).
    private static ESStdDropdownRepo Drops() { var r = new ESStdDropdownRepo(); r.Connect(Db.St); return r; }
    private static ESStdTreeRepo Trees() { var r = new ESStdTreeRepo(); r.Connect(Db.St); return r; }
    private static ESStdListRepo Lists() { var r = new ESStdListRepo(); r.Connect(Db.St); return r; }
    private static ESStdFormControlRepo Ctrls() { var r = new ESStdFormControlRepo(); r.Connect(Db.St); return r; }

    /// <summary>
    /// Parses exported XML and returns its root element, the form every import method in these
    /// tests takes. With XmlResolver null, no external entity or DTD is fetched, and malformed text
    /// makes LoadXml throw, failing the test.
    /// </summary>
    private static XmlElement Xml(string xml)
    {
        var doc = new XmlDocument { XmlResolver = null };
        doc.LoadXml(xml);
        return doc.DocumentElement;
    }

    private static string[] Col(IESRecordset rs, int col = 0)
    {
        var l = new System.Collections.Generic.List<string>();
        // Reads from the recordset's current row up to eof and moves it along, so a recordset
        // yields its values only once. col picks the column, 0 being the first; the list tests
        // pass 1 for the second.
        for (; !rs.eof; rs.MoveNext()) l.Add(rs.get_fieldsText(col));
        return l.ToArray();
    }

    /// <summary>An auto number "prefix" + a counter of len digits, saved.</summary>
    private static ESStdAutoId AutoId(string name, string prefix, int len, CESEnum_IdReuse reuse = CESEnum_IdReuse.none)
    {
        var x = new ESStdAutoId { Name = name, Reuse = reuse };
        // Parts are added in PartId order: fixed text, then a counter padded to len digits. So
        // prefix HT with len 3 gives HT001 as its first number.
        x.AddPart(new CESType_IdPart { PartId = 1, PartType = CESEnum_IdPartType.FixText, FixText = prefix });
        x.AddPart(new CESType_IdPart { PartId = 2, PartType = CESEnum_IdPartType.Num, NumLen = len });
        ESStdAutoIdRepo repo = Db.Repo<ESStdAutoIdRepo>();
        // Add takes x by ref, and the tests then use x.Id from it. ErrDescription serves as the
        // failure message when saving is refused.
        Assert.True(repo.Add(ref x), repo.ErrDescription);
        return x;
    }

    /// <summary>
    /// state is placed into the SQL as an IN list. In these tests a freshly issued number shows
    /// state 1, and a number marked used or kept at server start shows state 2.
    /// </summary>
    private static string[] Used(int stdId, string state) =>
        Col(Db.Query($"select TheId from ES_IdUsed where StdId={stdId} and State in ({state}) order by TheId"));

    /// <summary>
    /// ES_IdDel holds freed numbers waiting to be handed out again, sorted so comparisons do not
    /// depend on insert order.
    /// </summary>
    private static string[] Pool(int stdId) => Col(Db.Query($"select TheId from ES_IdDel where StdId={stdId} order by TheId"));

    [Fact]
    public void AutoNumberIsDefinedWithASampleAndAUniqueName()
    {
        ESStdAutoId x = AutoId("A06Auto1", "HT", 3);
        ESStdAutoIdRepo repo = Db.Repo<ESStdAutoIdRepo>();
        ESStdAutoId read = repo.GetOne("A06Auto1");
        Assert.Equal(new[] { CESEnum_IdPartType.FixText, CESEnum_IdPartType.Num }, read.Parts.Select(p => p.PartType).ToArray());
        // GetSample shows the first number the parts would give: HT followed by 1 padded to three
        // digits.
        Assert.Equal("HT001", repo.GetSample(ref read));
        string msg = "";
        // A second definition under a taken name fails the uniqueness check, and msg explains why.
        Assert.False(Db.Repo<ESStdAutoIdRepo>().CheckUnique(new ESStdAutoId { Name = "A06Auto1" }, ref msg));
        Assert.NotEqual("", msg);
        read.Reuse = CESEnum_IdReuse.monthly;
        Assert.True(Db.Repo<ESStdAutoIdRepo>().Update(ref read));
        Assert.Equal(CESEnum_IdReuse.monthly, Db.Repo<ESStdAutoIdRepo>().GetOne(x.Id).Reuse);
        // No number has been issued from this standard, so it counts as unused and may be deleted.
        Assert.False(Db.Repo<ESStdAutoIdRepo>().CheckBeenUsed(x.Id));
        Assert.True(Db.Repo<ESStdAutoIdRepo>().Delete(x.Id));
        Assert.Null(Db.Repo<ESStdAutoIdRepo>().GetOne(x.Id));
    }

    [Fact]
    public void NewNumbersFollowTheCounterAndFreedOnesAreReused()
    {
        ESStdAutoId x = AutoId("A06Auto2", "NO", 2, CESEnum_IdReuse.yearly);
        // Asking for two numbers for record r21 in session s1 returns them joined by a tab, and
        // both are then in state 1.
        Assert.Equal("NO01\tNO02", Db.Repo<ESStdAutoIdRepo>().NewId("A06Auto2", "s1", "r21", "", 2));
        Assert.Equal(new[] { "NO01", "NO02" }, Used(x.Id, "1"));
        // Freeing what record r21 ordered moves both numbers into the pool, which GetFreeIds lists
        // comma-separated.
        Assert.True(Db.Repo<ESStdAutoIdRepo>().FreeOrdered("r21"));
        Assert.Equal("NO01,NO02", Db.Repo<ESStdAutoIdRepo>().GetFreeIds(ref x));
        // Three numbers are taken as the two pooled ones plus NO03 from the counter. Their order
        // in the result is not fixed, so they are sorted before comparing, and the pool is empty
        // afterwards.
        string again = Db.Repo<ESStdAutoIdRepo>().NewId(x, "s1", "r22", "", 3);
        Assert.Equal(new[] { "NO01", "NO02", "NO03" }, again.Split('\t').OrderBy(s => s));
        Assert.Empty(Pool(x.Id));
        // With NO03 issued, 97 more would run from 04 to 100, beyond two digits, and NewId is
        // expected to throw.
        Assert.Throws<ESProgException>(() => Db.Repo<ESStdAutoIdRepo>().NewId(x, "s1", "r23", "", 97));
    }

    [Fact]
    public void SavedNumbersStayUsedUnsavedAndDeletedOnesGoBackToThePool()
    {
        ESStdAutoId x = AutoId("A06Auto3", "K", 2);
        ESStdAutoIdRepo repo = Db.Repo<ESStdAutoIdRepo>();
        // K01 is also tied to w31, the value FreeUsed_ later frees by; K02 has none.
        Assert.Equal("K01", repo.NewId(x, "s3", "r31", "w31"));
        Assert.Equal("K02", repo.NewId(x, "s3", "r32", ""));
        // Marking record r31's number used puts K01 in state 2. FreeOrdered by session s3 then
        // pools only K02, the number left unmarked.
        Assert.True(Db.Repo<ESStdAutoIdRepo>().MarkUsed("r31", ""));
        Assert.True(Db.Repo<ESStdAutoIdRepo>().FreeOrdered("", "", "s3"));
        Assert.Equal(new[] { "K01" }, Used(x.Id, "2"));
        Assert.Equal(new[] { "K02" }, Pool(x.Id));
        IDBAccessor dba = DBHelper.CreateDba(Db.St, "");
        // Freeing by w31 returns even the used K01 to the pool. DelFreeId then drops it from the
        // pool entirely.
        Assert.True(Db.Repo<ESStdAutoIdRepo>().FreeUsed_(dba, "", "w31"));
        Assert.Equal(new[] { "K01", "K02" }, Pool(x.Id));
        Assert.True(Db.Repo<ESStdAutoIdRepo>().DelFreeId("K01", x.Id));
        Assert.Equal(new[] { "K02" }, Pool(x.Id));
        // With neither a record nor another key given there is nothing to mark, and MarkUsed
        // reports failure.
        Assert.False(Db.Repo<ESStdAutoIdRepo>().MarkUsed("", ""));
    }

    [Fact]
    public void CounterIsSetAnewAndReset()
    {
        ESStdAutoId x = AutoId("A06Auto4", "R", 3);
        Assert.Equal("R001", Db.Repo<ESStdAutoIdRepo>().NewId(x, "s4", "r41", ""));
        Assert.True(Db.Repo<ESStdAutoIdRepo>().CheckBeenUsed(x.Id));
        // Starting the counter anew at 50 records 49 as the last number reached, so the next
        // number is R050.
        Assert.True(Db.Repo<ESStdAutoIdRepo>().ResetStartNo(x, "R", 50));
        Assert.Contains("maxNum=\"49\"", Db.Repo<ESStdAutoIdRepo>().GetMaxNumbers(ref x));
        Assert.Equal("R050", Db.Repo<ESStdAutoIdRepo>().NewId(x, "s4", "r42", ""));
        // ResetAutoId takes the id as text and clears both usage and counter. The standard then
        // counts as unused and numbering starts again at R001.
        Assert.True(Db.Repo<ESStdAutoIdRepo>().ResetAutoId(x.Id.ToString()));
        Assert.False(Db.Repo<ESStdAutoIdRepo>().CheckBeenUsed(x.Id));
        Assert.Equal("R001", Db.Repo<ESStdAutoIdRepo>().NewId(x, "s4", "r43", ""));
    }

    [Fact]
    public void AutoNumberIsExportedAndImportedByName()
    {
        ESStdAutoId x = AutoId("A06Auto5", "EX", 4);
        // The export is taken before deleting, so the import below cannot find the standard and
        // must create it.
        string xml = x.ToXml();
        Assert.True(Db.Repo<ESStdAutoIdRepo>().Delete(x.Id));
        bool genAtSave = true;
        // Import by name returns the new id and sets genAtSave to false; starting it at true shows
        // the value was actually written.
        int id = Db.Repo<ESStdAutoIdRepo>().dgx(Xml(xml), "A06Auto5", ref genAtSave);
        Assert.NotEqual(0, id);
        Assert.False(genAtSave);
        // The imported definition numbers from EX0001, keeping the four digits it was exported
        // with.
        Assert.Equal("EX0001", Db.Repo<ESStdAutoIdRepo>().NewId("A06Auto5", "s5", "r51"));
        // Importing the same XML again finds the standard by name and returns the same id instead
        // of making a second copy.
        Assert.Equal(id, Db.Repo<ESStdAutoIdRepo>().dgx(Xml(xml), "A06Auto5", ref genAtSave));
    }

    [Fact]
    public void AtServerStartNumbersOfSavedRecordsStayUsedAndTheOthersGoBackToThePool()
    {
        ESStdAutoId x = AutoId("A06Auto6", "S", 2);
        // Both records get numbers, but only A06Rc61 gets a row in ES_RepCase, standing for a
        // saved record.
        Assert.Equal("S01", Db.Repo<ESStdAutoIdRepo>().NewId(x, "s6", "A06Rc61", ""));
        Assert.Equal("S02", Db.Repo<ESStdAutoIdRepo>().NewId(x, "s6", "A06Rc62", ""));
        Db.Exec("insert into ES_RepCase(RcId) values ('A06Rc61')");
        // The start-up pass over the application database keeps S01, whose record exists, in state
        // 2 and returns S02 to the pool.
        AutoIdStart.FreeAutoIds("ESApp");
        Assert.Equal(new[] { "S01" }, Used(x.Id, "2"));
        Assert.Equal(new[] { "S02" }, Pool(x.Id));
    }

    private static ESStdDropdown FixedDropdown(string name, params string[] vals)
    {
        var d = new ESStdDropdown { Name = name };
        // Values keep the order given; the dropdown test expects b, a, c back unsorted.
        foreach (string v in vals) d.ValSet.Add(v);
        ESStdDropdownRepo repo = Drops();
        Assert.True(repo.Add(ref d), repo.ErrDescription);
        return d;
    }

    [Fact]
    public void DropdownGivesItsValuesInOrderAndComesBackFromItsExport()
    {
        ESStdDropdown d = FixedDropdown("A06Drop1", "b", "a", "c");
        // Each Drops call makes a new connected repository. Execute on a fixed dropdown gives its
        // values in stored order.
        Assert.Equal(new[] { "b", "a", "c" }, Col(Drops().Execute(Drops().GetOne("A06Drop1"))));
        string msg = "";
        Assert.False(Drops().CheckUnique(new ESStdDropdown { Name = "A06Drop1" }, ref msg));
        string xml = d.ToXml_Std();
        Assert.True(Drops().Delete(d.Id));
        Assert.Null(Drops().GetOne(d.Id));
        // Importing after the delete creates the dropdown anew. dhz with the same XML then finds
        // it by name and returns that id.
        int id = Drops().FromXml_Std(Xml(xml), "A06Drop1");
        Assert.NotEqual(0, id);
        Assert.Equal(new[] { "b", "a", "c" }, Col(Drops().Execute(Drops().GetOne(id))));
        Assert.Equal(id, Drops().dhz(Xml(xml), "A06Drop1"));
        // One repository is kept so that its ErrDescription is the one left by the failed import.
        ESStdDropdownRepo bad = Drops();
        // dsType 1 is a table source, as in the table-based tests. Naming a table that is not
        // defined makes the import return 0.
        Assert.Equal(0, bad.dhz(Xml("<std Name=\"A06BadDrop\" dsType=\"1\" DTName=\"A06NoSuchTable\"/>"), "A06BadDrop"));
        Assert.NotEqual("", bad.ErrDescription);
    }

    [Fact]
    public void DropdownOverATableKeepsItsSortInItsExport()
    {
        ESDBTable dt = OrgTable();
        // Values come from Title and are sorted by Code descending. The export must carry the sort
        // field and direction, which are checked after re-import.
        var d = new ESStdDropdown { Name = "A06DropSort", VFldName = "Title", VFldId = dt.Fields.Item("Title").Id,
            OrderFldName = "Code", OrderFldId = dt.Fields.Item("Code").Id, OrderType = CESEnum_OrdType.eOrderByDesc };
        // DsType 1 with the table's id and name makes the data table the source of values.
        d.Ds.DsType = 1;
        d.Ds.DtId = dt.Id;
        d.Ds.DtName = dt.Name;
        ESStdDropdownRepo repo = Drops();
        Assert.True(repo.Add(ref d), repo.ErrDescription);
        string xml = d.ToXml_Std();
        Assert.True(Drops().Delete(d.Id));
        ESStdDropdown back = Drops().GetOne(Drops().FromXml_Std(Xml(xml), "A06DropSort"));
        Assert.Equal("Code", back.OrderFldName);
        Assert.Equal(CESEnum_OrdType.eOrderByDesc, back.OrderType);
        Assert.True(Drops().Delete(back.Id));
    }

    /// <summary>A data table A06_Org(Code, Parent, Title) with rows, defined through the table repository.</summary>
    internal static ESDBTable OrgTable()
    {
        // The definition is reused when present, so the physical table and its rows are created
        // only by the call that defines it.
        ESDBTable dt = Db.Repo<ESDBTableRepo>().GetOne("A06_Org");
        if (dt != null) return dt;
        dt = new ESDBTable { Name = "A06_Org", RealName = "A06_Org" };
        int no = 0;
        foreach (string f in new[] { "Code", "Parent", "Title" })
            dt.Fields.Add(f, new ESDBField { Name = f, RealName = f, DataType = "d", BaseType = CESEnum_BaseType.esBaseTypeString, InnerType = "nvarchar(20)", IsPk = f == "Code", No = no++ }, 0);
        ESDBTableRepo repo = Db.Repo<ESDBTableRepo>();
        Assert.True(repo.Save(ref dt), repo.ErrDescription);
        // After the definition is saved, the physical table is dropped and created with the same
        // three columns. It is then filled with a root Head (code 1, empty parent) and two
        // children, East 11 and West 12.
        Db.Exec("drop table if exists A06_Org; create table A06_Org (Code varchar(20) primary key, Parent varchar(20), Title varchar(20))");
        Db.Exec("insert into A06_Org(Code,Parent,Title) values ('1','','Head'),('11','1','East'),('12','1','West')");
        // The table is read back so callers get the field ids assigned on save.
        return Db.Repo<ESDBTableRepo>().GetOne("A06_Org");
    }

    [Fact]
    public void TreeOverATableIsParsedSavedAndImportedFromItsExport()
    {
        ESDBTable dt = OrgTable();
        // selfprop keeps one row per node, each finding its parent through Parent pointing at
        // another row's Code.
        var t = new ESStdTree { Name = "A06Tree1", Style = CESEnum_TreeStyle.selfprop };
        t.Ds.DsType = 1;
        t.Ds.DtId = dt.Id;
        t.Ds.DtName = dt.Name;
        t.KeyFldName = "Code"; t.KeyFldId = dt.Fields.Item("Code").Id;
        t.FKeyFldName = "Parent"; t.FKeyFldId = dt.Fields.Item("Parent").Id;
        t.DispFldName = "Title"; t.DispFldId = dt.Fields.Item("Title").Id;
        ESStdTreeRepo repo = Trees();
        Assert.True(repo.Add(ref t), repo.ErrDescription);
        // Add compiles ExpSpec, the query over the table, with the parent field aliased fk.
        Assert.Contains("[A06_Org].[Parent] as [fk]", t.ExpSpec);
        ESStdTree read = Trees().GetOne("A06Tree1");
        Assert.Equal(new[] { "Code", "Parent", "Title" }, new[] { read.KeyFldName, read.FKeyFldName, read.DispFldName });

        // Local data goes to a new file under the temp folder, named with a Guid so runs never
        // share one.
        IDBAccessor local = DBHelper.CreateDba2Local("a06tree", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a06tree_" + Guid.NewGuid().ToString("N") + ".db"));
        int nodes = 0;
        ESStdTreeRepo trees = Trees();
        Assert.True(trees.CreateLocalData("a06tree", read, ref nodes, "", "", local), trees.ErrDescription);
        // Each row is key, parent and flag. Node 1 has an empty parent and flag 1, being the node
        // with children here; 11 and 12 hang under 1 with flag 0.
        Assert.Equal(new[] { "1::1", "11:1:0", "12:1:0" }, Col(local.ExecQuery($"select k || ':' || fk || ':' || flag from Tree_{t.Id} order by k")));
        Assert.Equal(3, nodes);
        // The field is renamed directly in the stored metadata. RefreshSpec, given the map
        // table.field:new name, then updates the tree's display field and its stored ExpSpec,
        // where the display value has alias v.
        Db.Exec($"update ES_DataField set FldName='Caption' where DtId={dt.Id} and FldName='Title'");
        Assert.True(Trees().RefreshSpec(read, null, "", "A06_Org.Title:Caption"));
        Assert.Equal("Caption", read.DispFldName);
        Assert.Contains("[A06_Org].[Caption] as [v]", Trees().GetOne(t.Id).ExpSpec);
        // The name is put back because OrgTable reuses the same definition across tests.
        Db.Exec($"update ES_DataField set FldName='Title' where DtId={dt.Id} and FldName='Caption'");
        read = Trees().GetOne(t.Id);
        string xml = read.ToXml_Std();
        // dka yields exactly the same text as ToXml_Std.
        Assert.Equal(xml, read.dka());
        Assert.True(Trees().Delete(t.Id));
        int id = Trees().FromXml_Std(Xml(xml), "A06Tree1");
        Assert.NotEqual(0, id);
        ESStdTree back = Trees().GetOne(id);
        Assert.Equal(new[] { "Code", "Parent", "Title" }, new[] { back.KeyFldName, back.FKeyFldName, back.DispFldName });
        Assert.Equal(CESEnum_TreeStyle.selfprop, back.Style);
        Assert.NotEqual("", back.ExpSpec);
    }

    // A tree of one column per grade gives as many nodes as it writes to its local table.
    [Fact]
    public void TreeOfGradeColumnsCountsTheNodesItWrites()
    {
        ESDBTable dt = OrgTable();
        // multiflds adds one level per grade field: Parent at grade 0 and Title at grade 1.
        var t = new ESStdTree { Name = "A06Tree2", Style = CESEnum_TreeStyle.multiflds };
        t.Ds.DsType = 1;
        t.Ds.DtId = dt.Id;
        t.Ds.DtName = dt.Name;
        t.AddGradeFld(0, dt.Fields.Item("Parent").Id, "Parent");
        t.AddGradeFld(1, dt.Fields.Item("Title").Id, "Title");
        ESStdTreeRepo repo = Trees();
        Assert.True(repo.Add(ref t), repo.ErrDescription);
        IDBAccessor local = DBHelper.CreateDba2Local("a06tree2", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a06tree_" + Guid.NewGuid().ToString("N") + ".db"));
        int nodes = 0;
        Assert.True(repo.CreateLocalData("a06tree2", t, ref nodes, "", "", local), repo.ErrDescription);
        // Keys join the values down the grades. Rows with Parent 1 give node 1 and its children
        // 1East and 1West. The Head row, whose Parent is empty, gives Head with no grade-0 node of
        // its own, making four nodes in all.
        Assert.Equal(new[] { "1", "1East", "1West", "Head" }, Col(local.ExecQuery($"select k from Tree_{t.Id} order by k")));
        Assert.Equal(4, nodes);
    }

    [Fact]
    public void ListOverATableRunsAndComesBackFromItsExport()
    {
        ESDBTable dt = OrgTable();
        var l = new ESStdList { Name = "A06List1" };
        l.Ds.DsType = 1;
        l.Ds.DtId = dt.Id;
        l.Ds.DtName = dt.Name;
        foreach (string f in new[] { "Code", "Title" })
            l.AddListFld(new CESType_ListFld { FldId = dt.Fields.Item(f).Id, FldName = f, DispName = f, OrdType = f == "Code" ? CESEnum_OrdType.eOrderByAsc : CESEnum_OrdType.eOrderByNone });
        ESStdListRepo repo = Lists();
        Assert.True(repo.Add(ref l), repo.ErrDescription);
        int total = 0;
        IESRecordset rs = Lists().Execute(Lists().GetOne("A06List1"), ref total);
        // Column 1 is Title: Head, East and West follow codes 1, 11 and 12.
        Assert.Equal(new[] { "Head", "East", "West" }, Col(rs, 1));

        string xml = l.ToXml_Std(null);
        // diw gives the same export as ToXml_Std with no argument.
        Assert.Equal(xml, l.diw(null));
        Assert.True(Lists().Delete(l.Id));
        ESStdList back = null;
        // back receives the imported list, whose fields keep their exported order.
        int id = Lists().FromXml_Std(Xml(xml), "A06List1", ref back);
        Assert.NotEqual(0, id);
        Assert.Equal(new[] { "Code", "Title" }, Enumerable.Range(0, back.CountListFld).Select(i => back.ListFld(i).FldName));
        ESStdList none = null;
        ESStdListRepo bad = Lists();
        // An unknown table makes djj return 0 and leave a message on the same repository.
        Assert.Equal(0, bad.djj(Xml("<std Name=\"A06List2\" dsType=\"1\" DTName=\"A06NoSuchTable\"><ListFlds/></std>"), "A06List2", ref none));
        Assert.NotEqual("", bad.ErrDescription);
    }

    [Fact]
    public void BarcodeStandardComesBackFromItsExport()
    {
        // Two named parts are split by |, and PartNum matches the two parts set at positions 0 and
        // 1.
        var x = new ES.Core.ESStd2dBarCode { Name = "A06Qr", SplitChars = "|", PartNum = 2 };
        x.SetPart(new CESType_2dBarCodePart { PartName = "Order", No = 1 }, 0);
        x.SetPart(new CESType_2dBarCodePart { PartName = "Qty", No = 2 }, 1);
        var repo = new ESStd2dBarCodeRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        // GetAll is given the id as text and ItemById picks the standard out. ToXml takes a
        // folder, here the temp folder, as does the import below.
        string xml = repo.GetAll(x.Id.ToString()).ItemById(x.Id).ToXml(System.IO.Path.GetTempPath());
        Assert.True(repo.Delete(x.Id));
        int id = repo.deu(Xml(xml), System.IO.Path.GetTempPath(), "A06Qr");
        Assert.NotEqual(0, id);
        // PartsDesc joins the part names with SplitChars.
        Assert.Equal("Order|Qty", repo.GetOne(id).PartsDesc);
        // An element with only a name is not a valid export: 0 is returned and ErrDescription is
        // set.
        Assert.Equal(0, repo.deu(Xml("<std Name=\"A06Qr2\"/>"), "", "A06Qr2"));
        Assert.NotEqual("", repo.ErrDescription);
    }

    [Fact]
    public void ListIsGroupedByItsGroupColumn()
    {
        ESDBTable dt = OrgTable();
        // GrpOther groups by the field flagged IsGrp, here Parent.
        var l = new ESStdList { Name = "A06List3", GrpType = CESEnum_ListGrpType.GrpOther };
        l.Ds.DsType = 1;
        l.Ds.DtId = dt.Id;
        l.Ds.DtName = dt.Name;
        l.AddListFld(new CESType_ListFld { FldId = dt.Fields.Item("Parent").Id, FldName = "Parent", DispName = "Parent", IsGrp = true, OrdType = CESEnum_OrdType.eOrderByAsc });
        l.AddListFld(new CESType_ListFld { FldId = dt.Fields.Item("Code").Id, FldName = "Code", DispName = "Code", OrdType = CESEnum_OrdType.eOrderByAsc });
        ESStdListRepo repo = Lists();
        Assert.True(repo.Add(ref l), repo.ErrDescription);
        // Add fills GrpSpec, the grouping query.
        Assert.NotEqual("", l.GrpSpec);
        // ExecuteGrp gives the distinct Parent values in ascending order: the empty parent of the
        // root, then 1.
        Assert.Equal(new[] { "", "1" }, Col(Lists().ExecuteGrp(l)));
        int total = 0;
        // Execute still gives every row, with Code in column 1 in ascending order, and total
        // counts all three.
        Assert.Equal(new[] { "1", "11", "12" }, Col(Lists().Execute(l, ref total), 1));
        Assert.Equal(3, total);
    }

    [Fact]
    public void FormControlOfFixedValuesRunsAndComesBackFromItsExport()
    {
        // A combo of fixed values; MaxOfRow 2 is checked to survive export and import.
        var c = new ESStdFormControl { Name = "A06Ctrl1", ControlType = CESEnum_StdFormControlType.ecesCombo, MaxOfRow = 2 };
        c.ValSet.Add("x");
        c.ValSet.Add("y");
        ESStdFormControlRepo repo = Ctrls();
        Assert.True(repo.Add(ref c), repo.ErrDescription);
        Assert.Equal(new[] { "x", "y" }, Col(Ctrls().Execute(Ctrls().GetOne(c.Id))));
        string xml = c.ToXml();
        Assert.True(Ctrls().Delete(c.Id));
        // After the delete, dio imports the control by name and returns the new id.
        int id = Ctrls().dio(Xml(xml), "A06Ctrl1");
        Assert.NotEqual(0, id);
        ESStdFormControl back = Ctrls().GetOne(id);
        Assert.Equal(2, back.MaxOfRow);
        Assert.Equal(new[] { "x", "y" }, Col(Ctrls().Execute(back)));
    }
}
