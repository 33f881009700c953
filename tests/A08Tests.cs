using System.Linq;
using ESSchema;
using ObraVan;
using Xunit;

/// <summary>
/// Part A08 (Word templates and Word data). ESTmpWordRepo, ESTmpWordNamingRule and ESDBTableWordRepo
/// wait in the Compile Remove list for ESRtTables and ESStdList (parts A06/A07); these tests cover
/// the Word report tables and fields (ESRtTableWordRepo, ESRtFieldWordRepo).
/// </summary>
[Collection("db")]
public class A08Tests
{
    private static ESRtFieldWord Fld(string name, CESEnum_BaseType bt, int l, string innerType) =>
        new ESRtFieldWord { Name = name, BaseType = bt, L = l, InnerType = innerType };

    private static ESRtTableWord NewTable(string rtId, string name, params ESRtFieldWord[] flds)
    {
        var t = new ESRtTableWord { RtId = rtId, Name = name };
        foreach (var f in flds) t.Fields.Add(f.Name, f, 0);
        return t;
    }

    private static ESRtTableWordRepo Repo()
    {
        var repo = new ESRtTableWordRepo();
        repo.Connect(Db.St);
        return repo;
    }

    // A08.J7: a Word report table is defined with its fields, made physical and read back with the template's tables.
    [Fact]
    public void WordTableIsAddedCreatedAndReadBack()
    {
        string rtId = A07Tests.MadeTmp("WordOrder");
        ESRtTableWordRepo repo = Repo();
        ESRtTableWord t = NewTable(rtId, "w_order");
        Assert.True(repo.Add(ref t), repo.ErrInfo.ErrDescription);
        Assert.NotEqual(0, t.Id); Assert.NotEqual(0, t.DtId);
        foreach (var f in new[] { Fld("OrderNo", CESEnum_BaseType.esBaseTypeString, 20, "nvarchar(20)"), Fld("Qty", CESEnum_BaseType.esBaseTypeNum, 0, "int") })
            t.Fields.Add(f.Name, f, 0);
        Assert.True(repo.UpdateFlds(ref t, true), repo.ErrInfo.ErrDescription);
        Assert.True(repo.Create(ref t), repo.ErrInfo.ErrDescription);
        Assert.Equal(1, Db.Query("select count(*) from information_schema.tables where lower(table_name)='w_order'").get_fieldsInt(0));

        ESRtTablesWord ts = Repo().GetRtTablesOnRt(rtId);
        Assert.Equal(1, ts.Count);
        ESRtTableWord back = ts.ItemById(t.Id);
        Assert.Equal("w_order", back.Name);
        Assert.Equal(new[] { "OrderNo", "Qty" }, back.Fields.Select(f => f.Name).OrderBy(n => n));

        // The sort: "qty descending, then the fill date", stored on the fields; an unknown field id is refused.
        int qty = back.Fields.Item("Qty").Id;
        Assert.True(Repo().UpdateOrd(back, qty + ":d,-1"), "UpdateOrd");
        Assert.Equal("1 " + (int)CESEnum_OrdType.eOrderByDesc, Db.Query($"select OrdNo || ' ' || OrdType from ES_Rtfs where RtfId={qty}").get_fields(0).ToString());
        Assert.False(Repo().UpdateOrd(back, "999999"));
    }

    // A08.J8: removing a field of a created Word table drops its column as well; a second table of the same name is refused.
    [Fact]
    public void FieldDeleteDropsTheColumnAndATableNameIsUnique()
    {
        string rtId = A07Tests.MadeTmp("WordBill");
        ESRtTableWordRepo repo = Repo();
        ESRtTableWord t = NewTable(rtId, "w_bill");
        Assert.True(repo.Add(ref t), repo.ErrInfo.ErrDescription);
        Assert.True(repo.Create(ref t), repo.ErrInfo.ErrDescription);
        foreach (var f in new[] { Fld("BillNo", CESEnum_BaseType.esBaseTypeString, 20, "nvarchar(20)"), Fld("Amount", CESEnum_BaseType.esBaseTypeNum, 0, "int") })
        {
            f.DtName = t.Name;
            t.Fields.Add(f.Name, f, 0);
        }
        Assert.True(repo.UpdateFlds(ref t, true), repo.ErrInfo.ErrDescription);
        string cols = "select count(*) from information_schema.columns where lower(table_name)='w_bill' and lower(column_name) in ('billno','amount')";
        Assert.Equal(2, Db.Query(cols).get_fieldsInt(0));

        var fields = new ESRtFieldWordRepo();
        fields.Connect(Db.St);
        Assert.True(fields.Delete(t, t.Fields.Item("Amount").Id.ToString(), "Amount"), fields.ErrInfo.ErrDescription);
        Assert.Equal(1, Db.Query(cols).get_fieldsInt(0));
        Assert.Equal(1, Db.Query($"select count(*) from ES_Rtfs where RttId={t.Id}").get_fieldsInt(0));

        ESRtTableWord again = NewTable(A07Tests.MadeTmp("WordBill2"), "w_bill");
        Assert.False(Repo().Add(ref again));
    }
}
