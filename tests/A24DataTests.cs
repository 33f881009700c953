using System;
using System.Collections.Generic;
using System.Data;
using ESDAL;
using ObraVan;
using Xunit;

/// <summary>Issue 24: the facade's data import, reference, user-information and rights jobs (A09.J8, A05.J6-J8, A04.J3).</summary>
public partial class A24FacadeTests
{
    /// <summary>A sheet as Excel hands a range over: rows and columns counted from 1, row 1 the header.</summary>
    private static object[,] Sheet(params object[][] rows)
    {
        var a = (object[,])Array.CreateInstance(typeof(object), new[] { rows.Length, rows[0].Length }, new[] { 1, 1 });
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++) a[r + 1, c + 1] = rows[r][c];
        return a;
    }

    /// <summary>A template with a table of number fields made physically: its tables.</summary>
    private static ESRtTables Tables(string n, out cTmp x, out ESRtTable t, params string[] flds)
    {
        x = A07JobTests.NewTmp(n);
        t = A07JobTests.NewTable(x, n + "T", true, flds);
        var rtts = new ESRtTables();
        rtts.Add(t);
        return rtts;
    }

    // A09.J8: sheet rows (arrays as Excel gives them) become new cases of the template, each Excel-side id one case, with their locations.
    [Fact]
    public void SheetRowsAreImportedAsNewCasesWithTheirLocations()
    {
        string n = "A24_Imp" + Pubfunc.RandomNumberStr(6);
        ESRtTables rtts = Tables(n, out cTmp x, out ESRtTable t, "Code", "Qty");
        object[,] data = Sheet(new object[] { "Code", "Qty", "ExcelServerRcId", "ExcelServerRn", "ExcelServerCn" },
            new object[] { 1, 10, "e1", 1, 1 }, new object[] { 2, 20, "e2", 1, 1 });
        object[,] ids = Sheet(new object[] { "ExcelServerRcId" }, new object[] { "e1" }, new object[] { "e2" });
        object[,] loc = Sheet(new object[] { "ExcelServerRcId", "RtfName", "ExcelServerRN", "Address" }, new object[] { "e2", n + "T.Qty", 1, "Dock 4" });
        cESM m = Facade();
        Assert.True(m.ImportData15(rtts, new[] { n + "T", "" }, new object[] { data, ids }, x.RtId, loc), m.ErrDescription);
        IESRecordset rs = Db.Query($"select d.Code, d.Qty, c.RtId, c.FillUser, c.State from {n}T d join ES_RepCase c on c.RcId = d.ExcelServerRcId order by d.Code");
        Assert.Equal(new object[] { 1, 10, x.RtId, 1, 1 }, new object[] { rs.get_fieldsInt(0), rs.get_fieldsInt(1), rs.get_fieldsText(2), rs.get_fieldsInt(3), rs.get_fieldsInt(4) });
        rs.MoveNext();
        Assert.Equal(20, rs.get_fieldsInt(1));
        string rc2 = Db.Query($"select ExcelServerRcId from {n}T where Code = 2").get_fieldsText(0);
        rs = Db.Query($"select RtfId, Address from ES_Location where ExcelServerRCID = '{rc2}'");
        Assert.Equal(t.Fields.Item("Qty").Id, rs.get_fieldsInt(0));
        Assert.Equal("Dock 4", rs.get_fieldsText(1));
    }

    // A09.J8: the DataSet form: rows of one Excel-side id make one case; a field the table does not have undoes the whole import.
    [Fact]
    public void DataSetRowsAreImportedAndAnUnknownFieldUndoesTheImport()
    {
        string n = "A24_ImpDs" + Pubfunc.RandomNumberStr(6);
        ESRtTables rtts = Tables(n, out cTmp x, out _, "Code", "Qty");
        DataTable dt = new DataTable(n + "T");
        foreach (string c in new[] { "Code", "Qty", "ExcelServerRcId", "ExcelServerRn", "ExcelServerCn" }) dt.Columns.Add(c, typeof(object));
        dt.Rows.Add(1, 10, "e1", 1, 1);
        dt.Rows.Add(2, 20, "e1", 2, 1);
        var ds = new DataSet();
        ds.Tables.Add(dt);
        cESM m = Facade();
        Assert.True(m.ImportData15(rtts, ds, x.RtId, null), m.ErrDescription);
        Assert.Equal(1, Db.Query($"select count(*) from ES_RepCase where RtId = '{x.RtId}'").get_fieldsInt(0));
        Assert.Equal(2, Db.Query($"select count(*) from {n}T d join ES_RepCase c on c.RcId = d.ExcelServerRcId").get_fieldsInt(0));

        dt.Columns[1].ColumnName = "NoSuch";
        Assert.False(m.ImportData15(rtts, ds, x.RtId, null));
        Assert.Contains("NoSuch", m.ErrDescription);
        Assert.Equal(2, Db.Query($"select count(*) from {n}T").get_fieldsInt(0));
        Assert.Equal(1, Db.Query($"select count(*) from ES_RepCase where RtId = '{x.RtId}'").get_fieldsInt(0));
    }
}

public partial class A24FacadeTests
{
    // A05.J8 and A05.J7: a field of a registered table renamed through the facade (saveRegFldsTable); the query rule whose expressions name it is rewritten (cESM.yl).
    [Fact]
    public void AFieldRenamedThroughTheFacadeIsRenamedInTheRulesThatNameIt()
    {
        string n = "a24_ren" + Pubfunc.RandomNumberStr(4);
        A11RulesTests.DataTable(n, "Qty", "Item");
        Db.Exec($"insert into {n} (Item, Qty) values ('a', 3), ('b', 8)");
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
        t.Fields.Item("Qty").Name = t.Fields.Item("Qty").RealName = "Cnt";
        cESM m = Facade();
        Assert.True(m.saveRegFldsTable(ref t, t.Name), m.ErrDescription);
        rules = new cRuleQryRepo();
        rules.Connect(Db.St);
        string spec = rules.GetOne(rule.RuleId).RuleSpec;
        Assert.DoesNotContain("Qty", spec);
        Assert.Equal("b", Db.Query(A11RulesTests.SpecSql(spec)).get_fieldsText(0));
    }
}
