/*
 * Integration tests that drive the Word-template repositories and the cESM job entry point against
 * the shared database (Db.St), then check the outcome directly in the catalog tables (ES_Rtfs,
 * ES_DataField, ES_DataTable, ES_WordParam and others) and in information_schema. Fixtures are
 * built by small helpers: Fld and NewTable give unsaved report tables, Saved persists a template,
 * and Docx writes a minimal .docx package carrying named bookmarks. A typical path is: save a
 * template, Add a report table to it, define fields with UpdateFlds, make the physical table with
 * Create, then read it back or run a job such as SaveWordTmpData, CreateWordByRc or
 * CaseDelete_Word. Both classes join the xUnit "db" collection, so their tests run one at a time
 * against the one database. Each test uses its own template and table names (A08_ and w_ prefixes)
 * because rows it creates stay in that database.
 */
using System;
using System.Linq;
using ESCore3;
using ESSchema;
using ObraVan;
using Xunit;

/// <summary>
/// Word templates and Word data: the Word report tables and fields (ESRtTableWordRepo,
/// ESRtFieldWordRepo); the Word templates' jobs are in WordTemplateJobTests below.
/// </summary>
[Collection("db")]
public class WordTemplateTests
{
    /// <summary>
    /// Builds an unsaved field from its name, base type, length L and the column type text
    /// InnerType; the int fields below pass L as 0 and carry the type only in InnerType.
    /// </summary>
    private static ESRtFieldWord Fld(string name, CESEnum_BaseType bt, int l, string innerType) =>
        new ESRtFieldWord { Name = name, BaseType = bt, L = l, InnerType = innerType };

    /// <summary>
    /// Builds an unsaved table bound to template rtId and adds each given field under its Name; the
    /// tests mostly call it with no fields and add them after Add, so the table has its Id and DtId
    /// before UpdateFlds writes field definitions.
    /// </summary>
    private static ESRtTableWord NewTable(string rtId, string name, params ESRtFieldWord[] flds)
    {
        var t = new ESRtTableWord { RtId = rtId, Name = name };
        foreach (var f in flds) t.Fields.Add(f.Name, f, 0);
        return t;
    }

    /// <summary>
    /// Every call returns a newly connected repository, so a read-back through Repo() does not
    /// reuse any state left by the repository that did the write.
    /// </summary>
    private static ESRtTableWordRepo Repo()
    {
        var repo = new ESRtTableWordRepo();
        repo.Connect(Db.St);
        return repo;
    }

    // A Word report table is defined with its fields, made physical, read back with the template's tables, changed and renamed.
    [Fact]
    public void WordTableIsAddedCreatedAndReadBack()
    {
        // MadeTmp supplies the template id the report table is attached to.
        string rtId = TemplateTests.MadeTmp("WordOrder");
        ESRtTableWordRepo repo = Repo();
        ESRtTableWord t = NewTable(rtId, "w_order");
        // Add writes the table definition and fills in Id and DtId, both checked on the next line;
        // on failure the repository's error text becomes the assertion message.
        Assert.True(repo.Add(ref t), repo.ErrInfo.ErrDescription);
        Assert.NotEqual(0, t.Id); Assert.NotEqual(0, t.DtId);
        foreach (var f in new[] { Fld("OrderNo", CESEnum_BaseType.esBaseTypeString, 20, "nvarchar(20)"), Fld("Qty", CESEnum_BaseType.esBaseTypeNum, 0, "int") })
            t.Fields.Add(f.Name, f, 0);
        // UpdateFlds writes the two field definitions, and Create then makes the physical table.
        // The information_schema check compares the name lower-cased, so it does not depend on the
        // case in which the name is stored.
        Assert.True(repo.UpdateFlds(ref t, true), repo.ErrInfo.ErrDescription);
        Assert.True(repo.Create(ref t), repo.ErrInfo.ErrDescription);
        Assert.Equal(1, Db.Query("select count(*) from information_schema.tables where lower(table_name)='w_order'").get_fieldsInt(0));

        // Read back through a fresh repository by template id; the template is new, so its only
        // table is this one.
        ESRtTablesWord ts = Repo().GetRtTablesOnRt(rtId);
        Assert.Equal(1, ts.Count);
        ESRtTableWord back = ts.ItemById(t.Id);
        Assert.Equal("w_order", back.Name);
        // Sorted before comparing because the order in which fields are read back is not part of
        // what is checked.
        Assert.Equal(new[] { "OrderNo", "Qty" }, back.Fields.Select(f => f.Name).OrderBy(n => n));

        // The sort: "qty descending, then the fill date", stored on the fields; an unknown field id is refused.
        int qty = back.Fields.Item("Qty").Id;
        // The spec is "<field id>:d,-1". For a Qty field id of 57 it reads "57:d,-1": Qty
        // descending first, then the -1 entry.
        Assert.True(Repo().UpdateOrd(back, qty + ":d,-1"), "UpdateOrd");
        // OrdNo and OrdType are joined with a space, so "1 <desc value>" shows that Qty is first
        // in the sort order and descending.
        Assert.Equal("1 " + (int)CESEnum_OrdType.eOrderByDesc, Db.Query($"select OrdNo || ' ' || OrdType from ES_Rtfs where RtfId={qty}").get_fields(0).ToString());
        // 999999 is not a field of this table, so the whole update is refused.
        Assert.False(Repo().UpdateOrd(back, "999999"));

        // A field added, a field renamed and retyped, the table renamed: definitions, columns and table stay together.
        var memo = Fld("Memo", CESEnum_BaseType.esBaseTypeString, 50, "nvarchar(50)");
        // Setting DtName to the table's name ties the new field to the table's data table.
        memo.DtName = back.Name;
        back.Fields.Add(memo.Name, memo, 0);
        // The cast to IDBAccessor selects the accessor overload of UpdateFlds rather than the bool
        // one used earlier.
        Assert.True(Repo().UpdateFlds(ref back, (IDBAccessor)null), "UpdateFlds");
        // Reloaded so the ids that UpdateFlds assigned to Memo, and the current field set, are the
        // ones used below.
        back = Repo().GetRtTablesOnRt(rtId).ItemById(t.Id);
        Assert.Contains(back.Fields, f => f.Name == "Memo");
        ESRtFieldWord no = back.Fields.Item("OrderNo");
        no.Name = "OrderCode";
        no.InnerType = "nvarchar(30)";
        // UpdateField renames and retypes the field in one call. BaseFldId points at its
        // ES_DataField row, where the new name must appear.
        Assert.True(Repo().UpdateField(back, ref no), "UpdateField");
        Assert.Equal("OrderCode", Db.Query($"select FldName from ES_DataField where FldId={no.BaseFldId}").get_fieldsText(0));
        back.Name = "w_order2";
        // Save with the changed Name renames the definition in ES_DataTable and the physical
        // table. The old name then has no table, and the new one holds both the renamed and the
        // added column, which gives the count of 2.
        Assert.True(Repo().Save(ref back), "Save");
        Assert.Equal("w_order2", Db.Query($"select DtName from ES_DataTable where DtId={t.DtId}").get_fieldsText(0));
        Assert.Equal(0, Db.Query("select count(*) from information_schema.tables where lower(table_name)='w_order'").get_fieldsInt(0));
        Assert.Equal(2, Db.Query("select count(*) from information_schema.columns where lower(table_name)='w_order2' and lower(column_name) in ('ordercode','memo')").get_fieldsInt(0));
    }

    // A field saved alone joins its table's data table; removing a field of a created Word table drops its column as well; a second table of the same name is refused.
    [Fact]
    public void FieldDeleteDropsTheColumnAndATableNameIsUnique()
    {
        string rtId = TemplateTests.MadeTmp("WordBill");
        ESRtTableWordRepo repo = Repo();
        ESRtTableWord t = NewTable(rtId, "w_bill");
        Assert.True(repo.Add(ref t), repo.ErrInfo.ErrDescription);
        // The table is made physical before any field exists, so the UpdateFlds below has to add
        // columns to a table that already exists; the count of 2 confirms it.
        Assert.True(repo.Create(ref t), repo.ErrInfo.ErrDescription);
        foreach (var f in new[] { Fld("BillNo", CESEnum_BaseType.esBaseTypeString, 20, "nvarchar(20)"), Fld("Amount", CESEnum_BaseType.esBaseTypeNum, 0, "int") })
        {
            // Each field gets DtName so its definition lands in this table's data table.
            f.DtName = t.Name;
            t.Fields.Add(f.Name, f, 0);
        }
        Assert.True(repo.UpdateFlds(ref t, true), repo.ErrInfo.ErrDescription);
        string cols = "select count(*) from information_schema.columns where lower(table_name)='w_bill' and lower(column_name) in ('billno','amount')";
        Assert.Equal(2, Db.Query(cols).get_fieldsInt(0));

        var fields = new ESRtFieldWordRepo();
        fields.Connect(Db.St);
        // Delete takes the table, the field id as a string and the field name. Afterwards only the
        // billno column and one ES_Rtfs row, for BillNo, remain.
        Assert.True(fields.Delete(t, t.Fields.Item("Amount").Id.ToString(), "Amount"), fields.ErrInfo.ErrDescription);
        Assert.Equal(1, Db.Query(cols).get_fieldsInt(0));
        Assert.Equal(1, Db.Query($"select count(*) from ES_Rtfs where RttId={t.Id}").get_fieldsInt(0));
        // A field a client adds (it cannot set DtId) belongs to the table's data table.
        var memo = new ESRtFieldWord { RtId = rtId, RttId = t.Id, DtName = t.Name, Name = "Memo", BaseType = CESEnum_BaseType.esBaseTypeString, L = 50, InnerType = "nvarchar(50)" };
        // Memo is given RtId, RttId and DtName but no DtId. The ES_DataField row written by Save
        // must still carry the table's DtId.
        Assert.True(fields.Save(ref memo, true), fields.ErrInfo.ErrDescription);
        Assert.Equal(t.DtId, Db.Query($"select DtId from ES_DataField where FldId={memo.BaseFldId}").get_fieldsInt(0));

        // A different template asks for a table named "w_bill" again and is refused, so
        // report-table names are unique across templates, not only within one.
        ESRtTableWord again = NewTable(TemplateTests.MadeTmp("WordBill2"), "w_bill");
        Assert.False(Repo().Add(ref again));
    }
}

/// <summary>The Word-template jobs (ESTmpWordRepo, its naming rule, ESDBTableWordRepo), run as their callers run them.</summary>
[Collection("db")]
public class WordTemplateJobTests
{
    /// <summary>
    /// Each call gives a newly connected template repository, as Repo does in the class above.
    /// </summary>
    private static ESTmpWordRepo Repo()
    {
        var r = new ESTmpWordRepo();
        r.Connect(Db.St);
        return r;
    }

    /// <summary>
    /// Saves a template whose RtName and RtNo are both the given name, with one NumberParam
    /// parameter per name. The saved object comes back with its RtId and parameter ids filled in.
    /// </summary>
    private static ESTmpWord Saved(string name, params string[] paramNames)
    {
        var x = new ESTmpWord { RtName = name, RtNo = name };
        foreach (string p in paramNames) x.AddParam(new ESWordParam { ParamName = p, ParamType = (int)CESEnum_ParamType.NumberParam });
        ESTmpWordRepo repo = Repo();
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        return x;
    }

    /// <summary>A .docx whose body holds the bookmarks named.</summary>
    private static string Docx(params string[] bookmarks)
    {
        // Appending ".docx" to the temp-file name gives a second path, the one that File.Create
        // makes below.
        string f = System.IO.Path.GetTempFileName() + ".docx";
        // Each bookmark gets its own paragraph, wrapping a one-letter run, with the index as the
        // shared start and end id. Docx("F7", "F7") therefore gives two paragraphs with ids 0 and
        // 1, both named F7.
        string body = string.Concat(bookmarks.Select((b, i) => $"<w:p><w:bookmarkStart w:id='{i}' w:name='{b}'/><w:r><w:t>x</w:t></w:r><w:bookmarkEnd w:id='{i}'/></w:p>"));
        // The body is wrapped in a w:document element in the WordprocessingML namespace that the
        // bookmark elements use.
        byte[] xml = System.Text.Encoding.UTF8.GetBytes($"<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body>{body}</w:body></w:document>");
        // The package's parts as Word writes them: its content types and its relationship to the document (LibreOffice reads none without).
        var parts = new System.Collections.Generic.Dictionary<string, byte[]>
        {
            ["[Content_Types].xml"] = System.Text.Encoding.UTF8.GetBytes("<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/>"
                + "<Default Extension='xml' ContentType='application/xml'/><Override PartName='/word/document.xml' ContentType='application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml'/></Types>"),
            ["_rels/.rels"] = System.Text.Encoding.UTF8.GetBytes("<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' "
                + "Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument' Target='word/document.xml'/></Relationships>"),
            ["word/document.xml"] = xml,
        };
        // Disposing the ZipOutputStream finishes the archive and closes the file, so the package
        // is complete once the helper returns.
        using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(System.IO.File.Create(f)))
            foreach (var p in parts)
            {
                // Entry names are the part paths, including the bracketed content-types name at
                // the package root.
                zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(p.Key));
                zip.Write(p.Value, 0, p.Value.Length);
            }
        return f;
    }

    // A Word template is saved with its parameters, found by id, number and name, listed, and deleted.
    [Fact]
    public void WordTemplateIsSavedFoundListedAndDeleted()
    {
        ESTmpWord x = Saved("A08_Letter", "Qty", "Who");
        // A newly saved template's id ends in ".1".
        Assert.EndsWith(".1", x.RtId);
        ESTmpWord back = Repo().GetOne(x.RtId);
        Assert.Equal("A08_Letter", back.RtName);
        Assert.Equal(new[] { "Qty", "Who" }, back.Params.Select(p => p.ParamName).OrderBy(n => n));
        Assert.All(back.Params, p => Assert.NotEqual(0, p.ParamId));
        // esByNo looks the template up by RtNo, which Saved set equal to the name.
        Assert.Equal(x.RtId, Repo().GetOne("A08_Letter", CESEnum_KeyName.esByNo).RtId);
        Assert.Contains(Repo().GetAll(), t => t.RtId == x.RtId);

        bool noFree = false, nameFree = false;
        // Asked about number "A08_Letter" and name "A08_Other", the number is reported taken and
        // the name free.
        Repo().isUnique("A08_Letter", "A08_Other", ref noFree, ref nameFree);
        Assert.False(noFree); Assert.True(nameFree);
        noFree = nameFree = false;
        // Passing the template's own RtId leaves that template out of the check, so its own number
        // and name both count as free.
        Repo().isUnique("A08_Letter", "A08_Letter", ref noFree, ref nameFree, x.RtId);
        Assert.True(noFree && nameFree);

        ESTmpWordRepo repo = Repo();
        // Delete removes the template, so the name lookup returns null, and it also removes its
        // rows in ES_WordParam.
        Assert.True(repo.Delete(back), repo.ErrDescription);
        Assert.Null(Repo().GetOneByName("A08_Letter"));
        Assert.Equal(0, Db.Query($"select 1 from ES_WordParam where RtId='{x.RtId}'").rowCount);
    }

    // The template's file is stored and extracted under the name asked for.
    [Fact]
    public void WordTemplateFileIsStoredAndExtracted()
    {
        ESTmpWord x = Saved("A08_File");
        string src = Docx("F1");
        ESTmpWordRepo repo = Repo();
        Assert.True(repo.SaveFile(x.RtId, src), repo.ErrDescription);
        // to has no extension. GetTmpFile receives the path and the extension by ref and returns a
        // path ending in ".docx", whose bytes must match the stored source file exactly.
        string to = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a08_out_" + Guid.NewGuid().ToString("N")), ext = "docx";
        Assert.True(Repo().GetTmpFile(x.RtId, ref to, ref ext), "GetTmpFile");
        Assert.EndsWith(".docx", to);
        Assert.Equal(System.IO.File.ReadAllBytes(src), System.IO.File.ReadAllBytes(to));
    }

    // A user's own sub-template must carry the field bookmarks; it is stored, replaced and removed.
    [Fact]
    public void SubTemplateNeedsBookmarksAndIsStoredReplacedAndRemoved()
    {
        ESTmpWord x = Saved("A08_Sub");
        ESTmpWordRepo repo = Repo();
        // "Intro" is not the bookmark of any field, so the sub-template is refused and an error
        // text is set.
        Assert.False(repo.SaveSubTmp(x.RtId, 1, Docx("Intro"), true));
        Assert.NotEqual("", repo.ErrDescription);
        // A file whose only bookmark is F7, even when repeated, is accepted.
        Assert.True(Repo().SaveSubTmp(x.RtId, 1, Docx("F7", "F7"), true));
        // A second save with false for the same template and user 1 still leaves one row, as the
        // count below shows, so it replaces the first rather than adding a second.
        Assert.True(Repo().SaveSubTmp(x.RtId, 1, Docx("F8"), false));
        string sql = $"select count(*) from ES_WordSubTmpAdd where RtId='{x.RtId}' and UserId=1";
        Assert.Equal(1, Db.Query(sql).get_fieldsInt(0));
        Assert.True(Repo().DeleteSubTmp(x.RtId, 1));
        Assert.Equal(0, Db.Query(sql).get_fieldsInt(0));
    }

    // A template comes from its export with its parameters, and the naming rule's names become table and field ids.
    [Fact]
    public void WordTemplateIsImportedWithParametersAndNamingRule()
    {
        var doc = new System.Xml.XmlDocument();
        // The export sets MailMerge and a create-time naming rule that refers to field BillNo of
        // table w_imp; its angle brackets are escaped inside the attribute. The second <p> has no
        // paramName, and only one parameter survives the import.
        doc.LoadXml("<tmp><TmpProp rtName='A08_Imp' rtNo='A08_Imp' MailMerge='1' CreateNamingRule='&lt;w_imp.BillNo&gt;-x'/>" +
            "<wordParams><p paramName='Amount' paramType='1' paramNo='2' multiLine='1'/><p paramDesc='nameless'/></wordParams></tmp>");
        var x = new ESTmpWord();
        ESTmpWordRepo repo = Repo();
        Assert.True(repo.FromXml(doc.DocumentElement, ref x), repo.ErrDescription);
        ESTmpWord back = Repo().GetOneByName("A08_Imp");
        Assert.True(back.MailMerge);
        ESWordParam p = back.Params.Item("Amount");
        Assert.Equal(1, back.Params.Count);
        // The imported paramType attribute is compared with NumberParam, and multiLine='1' must
        // read back as MultiLine true.
        Assert.Equal((int)CESEnum_ParamType.NumberParam, p.ParamType);
        Assert.True(p.MultiLine);
        Assert.True(Repo().FromXml_ParamStd(doc.DocumentElement, back));

        var tabs = new ESRtTableWordRepo();
        tabs.Connect(Db.St);
        var t = new ESRtTableWord { RtId = back.RtId, Name = "w_imp", Style = CESEnum_TabStyle.simple };
        Assert.True(tabs.Add(ref t), tabs.ErrInfo.ErrDescription);
        t.Fields.Add("BillNo", new ESRtFieldWord { Name = "BillNo", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)" }, 0);
        Assert.True(tabs.UpdateFlds(ref t, true), tabs.ErrInfo.ErrDescription);
        int rtfId = Db.Query($"select RtfId from ES_Rtfs where RttId={t.Id}").get_fieldsInt(0);
        // The naming rule is imported only after table w_imp and its field BillNo exist, because
        // table and field names are rewritten to their ids. For table id 12 and RtfId 34 the
        // stored spec is "<T12.F34>-x".
        Assert.True(Repo().FromXml_NamingRule(doc.DocumentElement, back), "FromXml_NamingRule");
        Assert.Equal($"<T{t.Id}.F{rtfId}>-x", Repo().GetOne(back.RtId).NamingRule.CreateNamingRuleSpec);
    }

    // A version bump, designers and the views a template depends on.
    [Fact]
    public void WordTemplateVersionDesignersAndDependenciesAreKept()
    {
        ESTmpWord x = Saved("A08_Ver");
        int ver = Repo().GetOne(x.RtId).Ver;
        // IncrementVer raises the stored version by exactly one.
        Assert.True(Repo().IncrementVer(x.RtId));
        Assert.Equal(ver + 1, Repo().GetOne(x.RtId).Ver);
        // A new template depends on no views, and GetDependTmps succeeds with an empty id list.
        Assert.Equal("", Repo().GetDependViews(x.RtId));
        string ids = "", names = "";
        Assert.True(Repo().GetDependTmps(x, ref ids, ref names));
        Assert.Equal("", ids);

        ESTmpWord y = Repo().GetOne(x.RtId);
        // GetDesigners fills DesignAcl on the object passed by ref; a new template has one entry,
        // its creator.
        Repo().GetDesigners(ref y, y.RtName);
        Assert.Equal(1, y.DesignAcl.Count); // the creator
        // Designer 601 is added with query rights; after SetDesigners, ES_DesignAcl holds two rows
        // for the template's ObjId.
        y.DesignAcl.Add(new cBODesignAci { DesignerId = 601, DesignerName = "u601", Qry = true });
        Assert.True(Repo().SetDesigners(y));
        // Rights set on the template as GetOne reads it (without its designers) keep the designers.
        ESTmpWord z = Repo().GetOne(x.RtId);
        Assert.True(Repo().SetAcl(ref z));
        Assert.Equal(2, Db.Query($"select count(*) from ES_DesignAcl where ObjId={x.ObjId}").get_fieldsInt(0));
    }

    // A document is named by the template's rule, or by the default one when the rule is empty.
    [Fact]
    public void NamingRuleFallsBackToTheDefault()
    {
        var r = new ESTmpWordNamingRule();
        // With no spec set, GetSpec_ returns the default notice for that kind of rule, and create
        // and reCreate have different defaults.
        string dft = r.DefaultNotice(CESEnum_TmpWordNamingRule.create);
        Assert.Equal(dft, r.GetSpec_(CESEnum_TmpWordNamingRule.create));
        Assert.NotEqual(dft, r.DefaultNotice(CESEnum_TmpWordNamingRule.reCreate));
        r.ReCreateNamingRuleSpec = "<T1.F2>";
        // Once a spec is set, GetSpec_ returns it unchanged instead of the default.
        Assert.Equal("<T1.F2>", r.GetSpec_(CESEnum_TmpWordNamingRule.reCreate));
    }

    // A data table of Word fields is saved with its fields, read back by name and for export, and deleted.
    [Fact]
    public void WordDataTableIsSavedReadAndDeleted()
    {
        var dt = new ESDBTableWord { Name = "A08_WDt", RealName = "A08_WDt" };
        dt.Fields.Add(new ESDBFieldWord { Name = "Title", RealName = "Title", DataType = "s", BaseType = CESEnum_BaseType.esBaseTypeString, InnerType = "nvarchar(50)" });
        var repo = new ESDBTableWordRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Save(ref dt), repo.ErrDescription);
        // After saving a new table, Id and Id_0 hold the same value.
        Assert.Equal(dt.Id, dt.Id_0);
        var read = new ESDBTableWordRepo();
        read.Connect(Db.St);
        ESDBTableWord back = read.GetOne("A08_WDt");
        Assert.Equal("Title", back.Fields.Item(0).Name);
        Assert.True(read.CheckDtExist("A08_WDt"));
        // The binding of field Title to standard 9811 is written straight into ES_FillStd and
        // ES_WordStd. GetAll, filtered to this table, must then return its id, name and type on
        // the field.
        Db.Exec($"insert into ES_FillStd(StdId,StdName,StdType) values (9811,'A08_Std',1); insert into ES_WordStd(FldId,StdId) values ({back.Fields.Item(0).Id},9811)");
        ESDBFieldWord bound = read.GetAll(new CESType_FilterTable { dtNames = "A08_WDt" }).Item(0).Fields.Item(0);
        Assert.Equal(new object[] { 9811, "A08_Std", (CESEnum_StdType)1 }, new object[] { bound.StdId, bound.StdName, bound.StdType });
        // Bound to a list grouped by another column, whose group column is a tree: the export carries that tree.
        ESDBTable org = StandardTests.OrgTable();
        var tree = new ESCore.ESStdTree { Name = "A08Tree", Style = CESEnum_TreeStyle.selfprop, OtherCanDesign = true, KeyFldName = "Code", KeyFldId = org.Fields.Item("Code").Id,
            FKeyFldName = "Parent", FKeyFldId = org.Fields.Item("Parent").Id, DispFldName = "Title", DispFldId = org.Fields.Item("Title").Id };
        tree.Ds.DsType = 1; tree.Ds.DtId = org.Id; tree.Ds.DtName = org.Name;
        var trees = new ESStdTreeRepo();
        trees.Connect(Db.St);
        Assert.True(trees.Add(ref tree), trees.ErrDescription);
        var list = new ESStdList { Name = "A08List", GrpType = CESEnum_ListGrpType.GrpOther, OtherCanDesign = true };
        list.Ds.DsType = 1; list.Ds.DtId = org.Id; list.Ds.DtName = org.Name;
        // The list groups on Parent (IsGrp) and names the tree as that group column's tree; Ds
        // points both the tree and the list at the org table.
        list.AddListFld(new CESType_ListFld { FldId = org.Fields.Item("Parent").Id, FldName = "Parent", DispName = "Parent", IsGrp = true, TreeId = tree.Id });
        var lists = new ESStdListRepo();
        lists.Connect(Db.St);
        Assert.True(lists.Add(ref list), lists.ErrDescription);
        // The field is moved from standard 9811 to the new list. GetAll, with its extra flags,
        // must then give the field a StdXml_ that names the tree.
        Db.Exec($"update ES_WordStd set StdId={list.Id} where FldId={back.Fields.Item(0).Id}");
        Assert.Contains("TreeName=\"A08Tree\"", read.GetAll(new CESType_FilterTable { dtNames = "A08_WDt" }, true, false, true).Item(0).Fields.Item(0).StdXml_);
        // Delete by id removes the ES_DataTable row of the table saved above.
        Assert.True(read.Delete(dt.Id), read.ErrDescription);
        Assert.Equal(0, Db.Query($"select 1 from ES_DataTable where DtId={dt.Id}").rowCount);
    }

    // A new table whose field cannot be saved is not saved at all.
    [Fact]
    public void NewWordDataTableWithAFieldThatFailsIsNotSaved()
    {
        var dt = new ESDBTableWord { Name = "A08_WDtBad", RealName = "A08_WDtBad" };
        dt.Fields.Add(new ESDBFieldWord { Name = "Title", RealName = "Title", DataType = "s", BaseType = CESEnum_BaseType.esBaseTypeString, InnerType = "nvarchar(50)" });
        // Both fields are named "Title", with different RealNames, so the second cannot be saved.
        // The whole save fails and no ES_DataTable row is left for the name.
        dt.Fields.Add(new ESDBFieldWord { Name = "Title", RealName = "Title2", DataType = "s", BaseType = CESEnum_BaseType.esBaseTypeString, InnerType = "nvarchar(50)" });
        var repo = new ESDBTableWordRepo();
        repo.Connect(Db.St);
        Assert.False(repo.Save(ref dt));
        Assert.Equal(0, Db.Query("select 1 from ES_DataTable where DtName='A08_WDtBad'").rowCount);
    }

    // An imported list fill keeps its pairs whose fields the table has and drops one naming a field it lacks.
    [Fact]
    public void ImportedListFillDropsAFieldTheTableLacks()
    {
        ESDBTable org = StandardTests.OrgTable();
        var list = new ESStdList { Name = "A08FillList", OtherCanDesign = true };
        list.Ds.DsType = 1; list.Ds.DtId = org.Id; list.Ds.DtName = org.Name;
        list.AddListFld(new CESType_ListFld { FldId = org.Fields.Item("Code").Id, FldName = "Code", DispName = "Code" });
        var lists = new ESStdListRepo();
        lists.Connect(Db.St);
        Assert.True(lists.Add(ref list), lists.ErrDescription);
        var dt = new ESDBTableWord { Name = "A08_WFill", RealName = "A08_WFill" };
        dt.Fields.Add(new ESDBFieldWord { Name = "Title", RealName = "Title", DataType = "s", BaseType = CESEnum_BaseType.esBaseTypeString, InnerType = "nvarchar(50)" });
        var repo = new ESDBTableWordRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Save(ref dt), repo.ErrDescription);
        var x = new ESDBTablesWord();
        x.Add(dt.Name, dt);
        var doc = new System.Xml.XmlDocument();
        // ListFillDesc pairs source and target fields as "source->target" separated by commas. The
        // table has no NoSuch field, so only Code->Title is kept.
        doc.LoadXml("<t><wordStds><s TableName='A08_WFill' FldName='Title' StdName='A08FillList' StdType='5' ListFillDesc='Code->NoSuch,Code->Title'/></wordStds></t>");
        Assert.True(repo.FromXml_Std(doc.DocumentElement, x), repo.ErrDescription);
        // The kept pair is stored as field ids: for Code id 5 and Title id 9, ListFill reads
        // "5->9".
        Assert.Equal($"{org.Fields.Item("Code").Id}->{dt.Fields.Item("Title").Id}", dt.Fields.Item("Title").ListFill);
    }

    // Parameters read from an export update those of the same name, which keep their ids; nameless ones are skipped.
    [Fact]
    public void ExportedParametersUpdateThoseOfTheSameName()
    {
        var ps = new ESWordParams();
        // The existing parameter Qty carries id 41, the id under which it is added.
        ps.Add("Qty", new ESWordParam { ParamId = 41, ParamName = "Qty", ParamType = 0 }, 41);
        var doc = new System.Xml.XmlDocument();
        // 'qty' in lower case still matches Qty. Day is new, and the bare <p/> has no name, so the
        // count becomes 2.
        doc.LoadXml("<wordParams><p paramName='qty' paramType='2' paramDesc='How many' ListFillDesc='a->Qty'/><p paramName='Day' paramNo='3'/><p/></wordParams>");
        ps.FromXml(doc.DocumentElement);
        Assert.Equal(2, ps.Count);
        // Updating in place keeps the same object, reachable both by id 41 and by name.
        Assert.Same(ps.ItemById(41), ps.Item("Qty"));
        Assert.Equal(new object[] { (int)CESEnum_ParamType.DateParam, "How many", "a->Qty" }, new object[] { ps.Item("Qty").ParamType, ps.Item("Qty").ParamDesc, ps.Item("Qty").ListFillDesc });
        // The new Day has ParamId 0, since it is not saved yet, and the ParamNo of 3 from the
        // export.
        Assert.Equal(new object[] { 0, 3 }, new object[] { ps.Item("Day").ParamId, ps.Item("Day").ParamNo });
        // A null element leaves the collection unchanged.
        ps.FromXml(null);
        Assert.Equal(2, ps.Count);
    }

    // The values a Word form collected are stored as a new record of the template's table.
    [Fact]
    public void ValuesOfAWordFormAreStoredAsANewRecord()
    {
        ESTmpWord x = Saved("A08_Data");
        var tabs = new ESRtTableWordRepo();
        tabs.Connect(Db.St);
        var t = new ESRtTableWord { RtId = x.RtId, Name = "w_data", Style = CESEnum_TabStyle.simple };
        Assert.True(tabs.Add(ref t), tabs.ErrInfo.ErrDescription);
        t.Fields.Add("Title", new ESRtFieldWord { Name = "Title", RealName = "Title", DtName = "w_data", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)" }, 0);
        Assert.True(tabs.UpdateFlds(ref t, true) && tabs.Create(ref t), tabs.ErrInfo.ErrDescription);
        var ds = new System.Data.DataSet();
        // The DataTable is named "T<table id>|<style number>". For table id 7 that is "T7" plus
        // "|" plus the simple style's value, which is the name SaveWordTmpData uses to find the
        // report table.
        System.Data.DataTable dt = ds.Tables.Add("T" + t.Id + "|" + (int)CESEnum_TabStyle.simple);
        dt.Columns.Add("Title");
        dt.Rows.Add("hello");
        var st = Db.St;
        // The session id is set to cESM.cstStaticConnSesId before Connect. The third Connect
        // argument is a fresh temp .db path for each run.
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st, "", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a08_local_" + Guid.NewGuid().ToString("N") + ".db"));
        m.SaveWordTmpData(x.RtId, ds);
        // The join shows that the saved row's ExcelServerRcId points at a new ES_RepCase row
        // belonging to this template.
        IESRecordset rs = Db.Query("select w.Title, c.RtId from w_data w join ES_RepCase c on c.RcId = w.ExcelServerRcId");
        Assert.Equal(new[] { "hello", x.RtId }, new[] { rs.get_fieldsText(0), rs.get_fieldsText(1) });
    }

    // A document is made from each record with the record's values at the fields' bookmarks, named by the rule.
    [Fact]
    public void DocumentsAreMadeFromRecords()
    {
        ESTmpWord x = Saved("A08_Doc");
        var tabs = new ESRtTableWordRepo();
        tabs.Connect(Db.St);
        var t = new ESRtTableWord { RtId = x.RtId, Name = "w_doc", Style = CESEnum_TabStyle.simple };
        Assert.True(tabs.Add(ref t), tabs.ErrInfo.ErrDescription);
        t.Fields.Add("Title", new ESRtFieldWord { Name = "Title", RealName = "Title", DtName = "w_doc", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)" }, 0);
        Assert.True(tabs.UpdateFlds(ref t, true) && tabs.Create(ref t), tabs.ErrInfo.ErrDescription);
        // The field's RtfId names its bookmark, so a template file whose bookmark is "F<RtfId>"
        // places the field's value there.
        int rtfId = Db.Query($"select RtfId from ES_Rtfs where RttId={t.Id}").get_fieldsInt(0);
        Assert.True(Repo().SaveFile(x.RtId, Docx("F" + rtfId)));
        // The record is written directly: an ES_RepCase row plus a w_doc row carrying the template
        // id, the record id "A08RD1", row 1 and column 0 in the ExcelServer columns.
        Db.Exec($"insert into ES_RepCase(RcId,RtId) values ('A08RD1','{x.RtId}')");
        Db.Exec($"insert into w_doc(Title,ExcelServerRtId,ExcelServerRcId,ExcelServerRn,ExcelServerCn) values ('Dear reader','{x.RtId}','A08RD1',1,0)");
        ESTmpWordRepo repo = Repo();
        // A null result means the read failed, and ErrDescription is then the assertion message.
        ESTmpWord tmp = repo.GetOne(x.RtId, CESEnum_KeyName.esById, true);
        Assert.True(tmp != null, repo.ErrDescription);
        // "<rcid>" is replaced by the record id, so the expected file is "doc-A08RD1.docx" in dir.
        tmp.NamingRule.ReCreateNamingRuleSpec = "doc-<rcid>";
        var st = Db.St;
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st, "", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a08_local_" + Guid.NewGuid().ToString("N") + ".db"));
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a08_docs_" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(dir);
        Assert.True(m.CreateWordByRc(tmp, "A08RD1", dir), m.ErrDescription);
        string made = System.IO.Path.Combine(dir, "doc-A08RD1.docx");
        Assert.True(System.IO.File.Exists(made), string.Join(",", System.IO.Directory.GetFiles(dir)));
        // The produced package is opened and its main part read, to confirm the record's value was
        // written into the body.
        using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(made))
        using (var r = new System.IO.StreamReader(zip.GetInputStream(zip.GetEntry("word/document.xml"))))
            Assert.Contains("Dear reader", r.ReadToEnd());
        // Exported as PDF only: the document converted (LibreOffice), not Word content under a ".pdf" name.
        tmp.ExportFileType = CESEnum_ExportFileType.PdfOnly;
        Assert.True(m.CreateWordByRc(tmp, "A08RD1", dir), m.ErrDescription);
        // "%PDF" is the header every PDF file starts with.
        Assert.StartsWith("%PDF", System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "doc-A08RD1.pdf")));
        // Named by default (the template's name, the time and the record's id), without brackets round the id.
        tmp.NamingRule.ReCreateNamingRuleSpec = "";
        Assert.True(m.CreateWordByRc(tmp, "A08RD1", dir), m.ErrDescription);
        // ExportFileType is still PdfOnly, so the default-named file is a .pdf. Exactly one file
        // matches, and "doc-A08RD1.pdf" from the step before does not fit the pattern.
        Assert.Single(System.IO.Directory.GetFiles(dir, tmp.Name + "-*-A08RD1.pdf"));
    }

    // Records of a Word template are deleted with their rows in the template's tables.
    [Fact]
    public void RecordsOfAWordTemplateAreDeleted()
    {
        ESTmpWord x = Saved("A08_Del");
        var tabs = new ESRtTableWordRepo();
        tabs.Connect(Db.St);
        var t = new ESRtTableWord { RtId = x.RtId, Name = "w_del", Style = CESEnum_TabStyle.simple };
        Assert.True(tabs.Add(ref t), tabs.ErrInfo.ErrDescription);
        t.Fields.Add("Title", new ESRtFieldWord { Name = "Title", RealName = "Title", DtName = "w_del", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)" }, 0);
        Assert.True(tabs.UpdateFlds(ref t, true) && tabs.Create(ref t), tabs.ErrInfo.ErrDescription);
        foreach (string rc in new[] { "A08DW1", "A08DW2" })
        {
            Db.Exec($"insert into ES_RepCase(RcId,RtId) values ('{rc}','{x.RtId}')");
            // Two records, each with an ES_RepCase row and one w_del row, so deleting one can be
            // told apart from deleting all.
            Db.Exec($"insert into w_del(Title,ExcelServerRtId,ExcelServerRcId,ExcelServerRn,ExcelServerCn) values ('t','{x.RtId}','{rc}',1,0)");
        }
        var st = Db.St;
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st, "", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a08_local_" + Guid.NewGuid().ToString("N") + ".db"));
        // CaseDelete_Word removes record A08DW1's row in w_del and its ES_RepCase row, leaving
        // only A08DW2 in both places.
        Assert.True(m.CaseDelete_Word("A08DW1", x.RtId), m.ErrDescription);
        Assert.Equal(new[] { "A08DW2" }, Db.Query($"select ExcelServerRcId from w_del").get_fieldsText(0).Split());
        Assert.Equal(1, Db.Query($"select count(*) from ES_RepCase where RtId='{x.RtId}'").get_fieldsInt(0));
    }
}
