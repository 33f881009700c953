/*
 * Integration tests drive the cESM facade through data import, reference listing, rights checks,
 * session variables and cache refresh, and through renames of registered tables and fields. Each
 * test checks the rows the facade writes with direct queries. Names carry a random suffix from
 * Pubfunc.RandomNumberStr, so reruns don't meet earlier data. Sheet builds the 1-based arrays that
 * the sheet form of ImportData15 takes, and Tables makes a template with one physical table for
 * the import tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ESDAL;
using ObraVan;
using Xunit;

/// <summary>The facade's data import, reference, user-information and rights jobs.</summary>
public partial class FacadeTests
{
    /// <summary>A sheet as Excel hands a range over: rows and columns counted from 1, row 1 the header.</summary>
    private static object[,] Sheet(params object[][] rows)
    {
        // Array.CreateInstance with lower bounds of 1 gives a 1-based array. The first row fixes
        // the column count, so Sheet(header, row) spans [1..2, 1..n] with the header in row 1.
        var a = (object[,])Array.CreateInstance(typeof(object), new[] { rows.Length, rows[0].Length }, new[] { 1, 1 });
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++) a[r + 1, c + 1] = rows[r][c];
        return a;
    }

    /// <summary>A template with a table of number fields made physically: its tables.</summary>
    private static ESRtTables Tables(string n, out cTmp x, out ESRtTable t, params string[] flds)
    {
        x = TemplateJobTests.NewTmp(n);
        // The table is named after the template plus "T", and its number fields are made
        // physically.
        t = TemplateJobTests.NewTable(x, n + "T", true, flds);
        var rtts = new ESRtTables();
        rtts.Add(t);
        return rtts;
    }

    // Sheet rows (arrays as Excel gives them) become new cases of the template, each Excel-side id one case, with their locations.
    [Fact]
    public void SheetRowsAreImportedAsNewCasesWithTheirLocations()
    {
        string n = "A24_Imp" + Pubfunc.RandomNumberStr(6);
        ESRtTables rtts = Tables(n, out cTmp x, out ESRtTable t, "Code", "Qty");
        // The data sheet carries the Excel-side id and the row and column numbers next to the
        // fields. e1 and e2 are distinct, so two cases are expected.
        object[,] data = Sheet(new object[] { "Code", "Qty", "ExcelServerRcId", "ExcelServerRn", "ExcelServerCn" },
            new object[] { 1, 10, "e1", 1, 1 }, new object[] { 2, 20, "e2", 1, 1 });
        object[,] ids = Sheet(new object[] { "ExcelServerRcId" }, new object[] { "e1" }, new object[] { "e2" });
        // The location names its field as table.field and its case by Excel-side id; it belongs to
        // e2.
        object[,] loc = Sheet(new object[] { "ExcelServerRcId", "RtfName", "ExcelServerRN", "Address" }, new object[] { "e2", n + "T.Qty", 1, "Dock 4" });
        cESM m = Facade();
        // The table names pair with the sheets by position, and the id sheet gets an empty name.
        Assert.True(m.ImportData15(rtts, new[] { n + "T", "" }, new object[] { data, ids }, x.RtId, loc), m.ErrDescription);
        IESRecordset rs = Db.Query($"select d.Code, d.Qty, c.RtId, c.FillUser, c.State from {n}T d join ES_RepCase c on c.RcId = d.ExcelServerRcId order by d.Code");
        // Each imported row is joined to its new ES_RepCase row for the template, so
        // ExcelServerRcId now holds the real case id rather than e1 or e2.
        Assert.Equal(new object[] { 1, 10, x.RtId, 1, 1 }, new object[] { rs.get_fieldsInt(0), rs.get_fieldsInt(1), rs.get_fieldsText(2), rs.get_fieldsInt(3), rs.get_fieldsInt(4) });
        rs.MoveNext();
        Assert.Equal(20, rs.get_fieldsInt(1));
        // The row's case id finds its location. The location's field name was resolved to the Qty
        // field's id, and its address was kept.
        string rc2 = Db.Query($"select ExcelServerRcId from {n}T where Code = 2").get_fieldsText(0);
        rs = Db.Query($"select RtfId, Address from ES_Location where ExcelServerRCID = '{rc2}'");
        Assert.Equal(t.Fields.Item("Qty").Id, rs.get_fieldsInt(0));
        Assert.Equal("Dock 4", rs.get_fieldsText(1));
    }

    // The DataSet form: rows of one Excel-side id make one case; a field the table does not have undoes the whole import.
    [Fact]
    public void DataSetRowsAreImportedAndAnUnknownFieldUndoesTheImport()
    {
        string n = "A24_ImpDs" + Pubfunc.RandomNumberStr(6);
        ESRtTables rtts = Tables(n, out cTmp x, out _, "Code", "Qty");
        // The DataTable is named after the template table, so its rows are imported into that
        // table.
        DataTable dt = new DataTable(n + "T");
        foreach (string c in new[] { "Code", "Qty", "ExcelServerRcId", "ExcelServerRn", "ExcelServerCn" }) dt.Columns.Add(c, typeof(object));
        dt.Rows.Add(1, 10, "e1", 1, 1);
        // Both rows have id e1, so they make one case with two rows.
        dt.Rows.Add(2, 20, "e1", 2, 1);
        var ds = new DataSet();
        ds.Tables.Add(dt);
        cESM m = Facade();
        Assert.True(m.ImportData15(rtts, ds, x.RtId, null), m.ErrDescription);
        Assert.Equal(1, Db.Query($"select count(*) from ES_RepCase where RtId = '{x.RtId}'").get_fieldsInt(0));
        Assert.Equal(2, Db.Query($"select count(*) from {n}T d join ES_RepCase c on c.RcId = d.ExcelServerRcId").get_fieldsInt(0));

        // With Qty renamed to NoSuch, the import fails and names the column. The counts stay at 2
        // rows and 1 case, so nothing of that import remains.
        dt.Columns[1].ColumnName = "NoSuch";
        Assert.False(m.ImportData15(rtts, ds, x.RtId, null));
        Assert.Contains("NoSuch", m.ErrDescription);
        Assert.Equal(2, Db.Query($"select count(*) from {n}T").get_fieldsInt(0));
        Assert.Equal(1, Db.Query($"select count(*) from ES_RepCase where RtId = '{x.RtId}'").get_fieldsInt(0));
    }
}

public partial class FacadeTests
{
    // A field of a registered table renamed through the facade (saveRegFldsTable); the query rule whose expressions name it is rewritten (cESM.yl).
    [Fact]
    public void AFieldRenamedThroughTheFacadeIsRenamedInTheRulesThatNameIt()
    {
        string n = "a24_ren" + Pubfunc.RandomNumberStr(4);
        RuleTests.DataTable(n, "Qty", "Item");
        Db.Exec($"insert into {n} (Item, Qty) values ('a', 3), ('b', 8)");
        // The rule keeps only rows with Qty above 5 and fills Item from them.
        var rule = new cRuleQry { RtId = "rt" + n, RuleName = "stock", Op = "1", Dts = n, FilterCond = n + ".Qty > 5" };
        rule.FillManner.Add(1, "Item", n + ".Item", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeString);
        rule.MakeDesc();
        var rules = new cRuleQryRepo();
        rules.Connect(Db.St);
        Assert.True(rules.Add(ref rule), rules.ErrDescription);
        var tables = new ESCore.RepoInstance.ESDBTableRepo();
        tables.Connect(Db.St);
        ESDBTable t = tables.GetOne(n);
        // The column was renamed in the database; the registration follows it.
        Db.Exec($"alter table {n} rename column Qty to Cnt");
        // Name and RealName both follow the column renamed in the database. The second argument to
        // saveRegFldsTable is the table's name, which does not change here.
        t.Fields.Item("Qty").Name = t.Fields.Item("Qty").RealName = "Cnt";
        cESM m = Facade();
        Assert.True(m.saveRegFldsTable(ref t, t.Name), m.ErrDescription);
        rules = new cRuleQryRepo();
        rules.Connect(Db.St);
        string spec = rules.GetOne(rule.RuleId).RuleSpec;
        Assert.DoesNotContain("Qty", spec);
        // The rewritten spec no longer names Qty. It still runs: of the rows a/3 and b/8, only b
        // passes Qty > 5.
        Assert.Equal("b", Db.Query(RuleTests.SpecSql(spec)).get_fieldsText(0));
        // the rule still refers to the renamed field (its compile read the field inside the save)
        Assert.Equal(1, Db.Query($"select count(*) from ES_v_DataRef where RefId='{rule.RuleId}' and ObjName='{n}.Cnt'").get_fieldsInt(0));
    }
}

public partial class FacadeTests
{
    // Who uses a data field (a query rule reading it), which views are used and which are not (cESM.getRefInfo / getRefInfo2).
    [Fact]
    public void TheUsersOfAFieldAndTheUsedAndUnusedViewsAreListed()
    {
        string n = "a24_ref" + Pubfunc.RandomNumberStr(4);
        int dtId = RuleTests.DataTable(n, "Qty", "Item");
        var rule = new cRuleQry { RtId = "rt" + n, RuleName = "stock", Op = "1", Dts = n, FilterCond = n + ".Qty > 5" };
        rule.FillManner.Add(1, "Item", n + ".Item", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeString);
        rule.MakeDesc();
        cRuleQryRepo rules = Db.Repo<cRuleQryRepo>();
        Assert.True(rules.Add(ref rule), rules.ErrDescription);
        cESM m = Facade();
        // The argument is "0:" plus dtId*100+1; for dtId 42 it is "0:4201". The row returned shows
        // the rule's expression reading n.Qty.
        IESRecordset rs = m.getRefInfo("0:" + (dtId * 100 + 1), false);
        Assert.True(rs != null, m.ErrDescription);
        Assert.Equal(new object[] { (int)Enum_DataRef_RefType.eRefInRuleExp, rule.RuleId, n + ".Qty" }, new object[] { rs.get_fieldsInt("RefType"), rs.get_fieldsText("RefId"), rs.get_fieldsText("ObjName") });

        var v = new ESDBView { Name = n + "_v", DefineType = CESEnum_ViewDefineType.DirectSql, SelectStmt = "select Item from " + n };
        var views = new ESDBViewRepo();
        views.Connect(Db.St);
        Assert.True(views.Save(ref v), views.ErrDescription);
        // With true, getRefInfo2 lists views no one references, by DtId. The new view is listed
        // until a query reference is set on it.
        rs = m.getRefInfo2(true);
        Assert.True(rs != null, m.ErrDescription);
        Assert.Contains(v.Id, Ids(rs, "DtId"));
        // n is "a24_ref" plus four digits, so Substring(7) keeps the digits and the query id
        // becomes, for example, A24Q1234.
        Assert.True(Db.Repo<ESDataRef>().SetDataRef_(Enum_DataRef_RefType.eRefInQry, "A24Q" + n.Substring(7), "", "", v.Id.ToString()));
        Assert.DoesNotContain(v.Id, Ids(m.getRefInfo2(true), "DtId"));
        // Without the argument, the used views are listed by DtName, and the referenced view now
        // appears.
        rs = m.getRefInfo2();
        var used = new List<string>();
        for (; !rs.eof; rs.MoveNext()) used.Add(rs.get_fieldsText("DtName"));
        Assert.Contains(n + "_v", used);
    }

    /// <summary>
    /// Reads the recordset to its end, so it cannot be read again afterwards.
    /// </summary>
    private static List<int> Ids(IESRecordset rs, string fld)
    {
        var ids = new List<int>();
        for (; !rs.eof; rs.MoveNext()) ids.Add(rs.get_fieldsInt(fld));
        return ids;
    }

    // A view's references are bound when it is saved and go when it is deleted (ESDataRefRepo, named for ESDataRef.SetDataRef_).
    [Fact]
    public void AViewsReferencesAreReplacedAndRemovedWithIt()
    {
        var refs = new ESDataRefRepo();
        refs.Connect(Db.St);
        // The second bind for the same view replaces the first, leaving only 9242.
        Assert.True(refs.RemoveRefAndBind(Enum_DataRef_RefType.eRefInView, "9241", "", "", "9241,9242", "924101", ""), refs.ErrDescription);
        Assert.True(refs.RemoveRefAndBind(Enum_DataRef_RefType.eRefInView, "9241", "", "", "9242", "", ""), refs.ErrDescription);
        Assert.Equal("9242", Db.Query("select string_agg(cast(ObjId as varchar), ',') from ES_DataRef where RefType=11 and RefId='9241'").get_fieldsText(0));
        // Saving empty lists removes every reference of the view; a non-numeric id is refused.
        Assert.True(refs.SaveRefs(Enum_DataRef_RefType.eRefInView, "9241", "", "", "", ""), refs.ErrDescription);
        Assert.Equal(0, Db.Query("select count(*) from ES_DataRef where RefType=11 and RefId='9241'").get_fieldsInt(0));
        Assert.False(refs.SaveRefs(Enum_DataRef_RefType.eRefInView, "9241", "", "", "x", ""));
    }
}

public partial class FacadeTests
{
    // A user may open an object of a banner only with rights on both; the item gives its kind and id (cESM.CheckObjAuth / CheckContentAuth).
    [Fact]
    public void AnObjectOfABannerIsOpenedOnlyWithRightsOnBoth()
    {
        string rtId = Template("A24_Bn" + Pubfunc.RandomNumberStr(6));
        int objId = Db.Query($"select ObjId from ES_Tmp where RtId='{rtId}'").get_fieldsInt(0);
        var bn = new cESBanner { BannerName = "a24 bn" + Pubfunc.RandomNumberStr(4) };
        bn.Items.Add(new cESBannerItem { ObjId = objId, ObjName = "t", IsStart = true });
        ESBase.cESBannerRepo banners = Db.Repo<ESBase.cESBannerRepo>();
        Assert.True(banners.Add(ref bn), banners.ErrDescription);
        // The banner's only item is the template's object.
        cESM m = UserFacade(9931, "A24S31", rtId);
        var type = CESEnum_objType.objQry;
        string itm = "", id = "";
        // The user has no right on the banner yet, so opening the object is refused.
        Assert.False(m.CheckObjAuth(bn.BannerId, objId, ref type, ref itm, ref id), "no right on the banner");
        // The ACL row gives user 9931 the R right on the banner, with an AuthId derived from the
        // banner id.
        Db.Exec($"insert into ES_Acl(AuthId, ObjId, AuthBy, UserId, R) values ({900000 + bn.BannerId}, {bn.BannerId}, 1, 9931, 1)");
        Assert.True(m.CheckObjAuth(bn.BannerId, objId, ref type, ref itm, ref id), "rights on both " + m.ErrDescription);
        // On success the item reports kind objRt, the text TRWC and the template id.
        Assert.Equal(new object[] { CESEnum_objType.objRt, "TRWC", rtId }, new object[] { type, itm, id });
        // The content check passes only for user 9931 with 1. Another user, or the same user with
        // 2, is refused.
        Assert.True(m.CheckContentAuth(objId, 9931, 1), m.ErrDescription);
        Assert.False(m.CheckContentAuth(objId, 9932, 1));
        Assert.False(m.CheckContentAuth(objId, 9931, 2));
    }

    // Rules through the facade: the system variables of the session's user (cESM.getUserInfo / getUserInfoKey).
    [Fact]
    public void TheSessionUsersVariablesAreRead()
    {
        string rtId = Template("A24_Var" + Pubfunc.RandomNumberStr(6));
        cESM m = UserFacade(9933, "A24S33", rtId);
        App();
        // The session row lives in the ESSystem database and is given AppId 900 before the
        // variables are read.
        Db.Exec("update ES_SesLog set AppId=900 where SesId='A24S33'", "ESSystem");
        var vars = new Dictionary<string, object>();
        m.getUserInfo(ref vars, 9933, true);
        // The user-name variable is found through getUserInfoKey. The user-agent name is empty,
        // and the current date-time is a DateTime.
        Assert.Equal("a24u9933", vars[m.getUserInfoKey((int)Enum_esSysStd.esuserName)]);
        Assert.Equal("", vars[RulePubFunc.cst_SysVar_userAgentName]);
        Assert.IsType<DateTime>(vars[RulePubFunc.cst_SysVar_currentDateTime]);
        // Reading variables for user 9939, who has no facade session here, throws
        // ESUserInputException.
        Assert.Throws<ESUserInputException>(() => { var none = new Dictionary<string, object>(); m.getUserInfo(ref none, 9939); });
    }
}

public partial class FacadeTests
{
    // After a template's fields change, the other templates whose summaries name the same template table (references of kind 15, as
    // cTmpRepo records them) are read into the local cache again (cESM.refreshTmpTableWithMap).
    [Fact]
    public void TheTemplatesTiedToTheSameDataTableAreRefreshedInTheLocalCache()
    {
        string n = "a24_map" + Pubfunc.RandomNumberStr(4);
        int dtId = RuleTests.DataTable(n, "Qty", "");
        string a = Template("A24_MapA" + n.Substring(7)), b = Template("A24_MapB" + n.Substring(7)), c = Template("A24_MapC" + n.Substring(7));
        // Templates a and b both record summary references to the data table. c has none, so it is
        // not tied to them.
        foreach (string rtId in new[] { a, b })
            Assert.True(Db.Repo<ESDataRef>().SetDataRef_(Enum_DataRef_RefType.eRefInSummary, rtId, dtId.ToString()));
        // A new local database file per run keeps the cache free of earlier entries.
        string local = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a24_map_" + Guid.NewGuid().ToString("N") + ".db");
        var m = new cESM();
        m.Connect(State(cESM.cstStaticConnSesId), "", local);
        Assert.True(m.refreshTmpTableWithMap(a), m.ErrDescription);
        IDBAccessor dba = DBHelper.CreateDba2Local(local);
        var cached = new List<string>();
        for (IESRecordset rs = dba.ExecQuery("select RtId from ES_Tmp", new cESParams()); !rs.eof; rs.MoveNext()) cached.Add(rs.get_fieldsText(0));
        dba.CloseConn();
        // Refreshing for a caches only b: a itself is not read again, and c shares no table with
        // it.
        Assert.Equal(new[] { b }, cached.ToArray());
    }
}

public partial class FacadeTests
{
    // A sheet row of an Excel-side id the id sheet does not give undoes the whole import; a sheet of only its header imports nothing.
    [Fact]
    public void ARowOfAnUnknownCaseUndoesTheImportAndAnEmptySheetImportsNothing()
    {
        string n = "A24_ImpX" + Pubfunc.RandomNumberStr(6);
        ESRtTables rtts = Tables(n, out cTmp x, out _, "Qty");
        object[] head = { "Qty", "ExcelServerRcId", "ExcelServerRn", "ExcelServerCn" };
        object[,] ids = Sheet(new object[] { "ExcelServerRcId" }, new object[] { "e1" });
        cESM m = Facade();
        // e9 is not on the id sheet, so the import fails and names it. The earlier e1 row is not
        // kept either, as the zero counts below show.
        Assert.False(m.ImportData15(rtts, new[] { n + "T", "" }, new object[] { Sheet(head, new object[] { 5, "e1", 1, 1 }, new object[] { 6, "e9", 1, 1 }), ids }, x.RtId, null));
        Assert.Contains("e9", m.ErrDescription);
        // A sheet with only its header imports nothing, yet succeeds.
        Assert.True(m.ImportData15(rtts, new[] { n + "T", "" }, new object[] { Sheet(head), ids }, x.RtId, null), m.ErrDescription);
        Assert.Equal(0, Db.Query($"select count(*) from {n}T").get_fieldsInt(0));
        Assert.Equal(0, Db.Query($"select count(*) from ES_RepCase where RtId = '{x.RtId}'").get_fieldsInt(0));
    }
}

public partial class FacadeTests
{
    // A registered table renamed through the facade (saveRegFldsTable); the query rule reading it is rewritten and still runs (cESM.yl).
    [Fact]
    public void ATableRenamedThroughTheFacadeIsRenamedInTheRulesThatReadIt()
    {
        string n = "a24_tren" + Pubfunc.RandomNumberStr(4), n2 = n + "b";
        RuleTests.DataTable(n, "Qty", "Item");
        // Dropping n2 first lets the rename below succeed on a rerun.
        Db.Exec($"drop table if exists {n2}");
        Db.Exec($"insert into {n} (Item, Qty) values ('a', 3), ('b', 8)");
        var rule = new cRuleQry { RtId = "rt" + n, RuleName = "stock", Op = "1", Dts = n, FilterCond = n + ".Qty > 5" };
        rule.FillManner.Add(1, "Item", n + ".Item", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeString);
        rule.MakeDesc();
        Assert.True(Db.Repo<cRuleQryRepo>().Add(ref rule));
        ESDBTable t = Db.Repo<ESCore.RepoInstance.ESDBTableRepo>().GetOne(n);
        Db.Exec($"alter table {n} rename to {n2}");
        t.Name = t.RealName = n2;
        cESM m = Facade();
        // The second argument is the old name n. The rule's spec then loses [n] and still returns
        // b.
        Assert.True(m.saveRegFldsTable(ref t, n), m.ErrDescription);
        string spec = Db.Repo<cRuleQryRepo>().GetOne(rule.RuleId).RuleSpec;
        Assert.DoesNotContain("[" + n + "]", spec);
        Assert.Equal("b", Db.Query(RuleTests.SpecSql(spec)).get_fieldsText(0));
    }
}
