/*
 * Round-trips an MbInventoryList with its Items and ItemAdvs through MbInventoryListRepository.
 * The tests check that saving assigns a ListId, that items come back in list order with OrdNum 1
 * and 2, that a second save updates in place and replaces the child rows, and that an unknown id
 * yields null with an error. The same file holds tests that need no database: condition splitting
 * in CESType_DataFilterCond, and number generation and XML export in ESStdAutoId, whose parts Rule
 * assembles.
 */
using System.Collections.Generic;
using System.Linq;
using ObraVan;
using Xunit;

[Collection("db")]
public class MbInventoryListRepositoryTests
{
    /// <summary>
    /// Two plain items and one advanced item give the tests known child counts and field ids.
    /// </summary>
    private static MbInventoryList NewList() => new MbInventoryList
    {
        ShowType = Enum_MbInventoryShowType.Adv, TitleFldId = 11, IconFldId = 12, LocFldId = 13, ColNumEachRow = 2, SysVar = "v", ContainTitle = true,
        Items = new List<MbInventoryItem> { new MbInventoryItem { FldId = 21 }, new MbInventoryItem { FldId = 22 } },
        ItemAdvs = new List<MbInventoryItemAdv> { new MbInventoryItemAdv { FldId = 31, Title = "t" } }
    };

    [Fact]
    public void SavedListComesBackWithItsEntriesInOrder()
    {
        var repo = new MbInventoryListRepository(Db.St);
        MbInventoryList x = NewList();
        Assert.True(repo.Save(x), repo.ErrDescription);
        Assert.NotEqual(0, x.ListId);
        // Save also flags the object as stored; the second test relies on a repeated Save keeping
        // the same ListId.
        Assert.True(x.ExistsInDB);

        MbInventoryList y = new MbInventoryListRepository(Db.St, true).GetOne(x.ListId);
        Assert.NotNull(y);
        Assert.Equal(Enum_MbInventoryShowType.Adv, y.ShowType);
        Assert.Equal(new[] { 11, 12, 13, 2 }, new[] { y.TitleFldId, y.IconFldId, y.LocFldId, y.ColNumEachRow });
        Assert.True(y.ContainTitle);
        Assert.Equal(new[] { 21, 22 }, y.Items.Select(i => i.FldId));
        // OrdNum is assigned from the position in Items, starting at 1, and is not supplied by the
        // test.
        Assert.Equal(new[] { 1, 2 }, y.Items.Select(i => i.OrdNum));
        Assert.Equal("t", y.ItemAdvs.Single().Title);
    }

    [Fact]
    public void UpdateKeepsTheListIdAndReplacesItsEntries()
    {
        var repo = new MbInventoryListRepository(Db.St);
        MbInventoryList x = NewList();
        Assert.True(repo.Save(x), repo.ErrDescription);
        int id = x.ListId;

        x.TitleFldId = 0;
        x.Items.RemoveAt(0);
        x.ItemAdvs.Clear();
        Assert.True(repo.Save(x), repo.ErrDescription);
        Assert.Equal(id, x.ListId);

        MbInventoryList y = repo.GetOne(id);
        Assert.Equal(0, y.TitleFldId);
        Assert.Equal(new[] { 22 }, y.Items.Select(i => i.FldId));
        Assert.Empty(y.ItemAdvs);
        // Counting rows directly shows the removed item was deleted from ES_MbInventoryItem, not
        // left behind next to the remaining one.
        Assert.Equal(1, Db.Query("select count(*) from ES_MbInventoryItem where ListId = " + id).get_fieldsInt(0));
    }

    [Fact]
    public void UnknownListIsNullWithAnError()
    {
        var repo = new MbInventoryListRepository(Db.St);
        Assert.Null(repo.GetOne(-5));
        Assert.NotEqual("", repo.ErrDescription);
    }
}

public class DataFilterCondTests
{
    [Fact]
    public void CountConditionsGoToTheHavingList()
    {
        var f = new CESType_DataFilterCond();
        f.CondList.Add(new CESType_DataFilterCondItem { FName = "a", op = "=", v = "1" });
        f.CondList.Add(new CESType_DataFilterCondItem { FName = "b", op = "count", v = ">3" });
        f.CondList.Add(new CESType_DataFilterCondItem { FName = "c", op = "like", v = "x" });
        // Only op "count" moves a condition to CondList_OnlyCount; the rest keep their insertion
        // order.
        Assert.Equal(new[] { "a", "c" }, f.CondList_NotWithCount.Select(c => c.FName));
        Assert.Equal(new[] { "b" }, f.CondList_OnlyCount.Select(c => c.FName));
    }
}

public class StdAutoIdTests
{
    /// <summary>
    /// Parts in order: fixed text HT, the date as yyyyMMdd, the department number, a 3-digit
    /// counter and the fixed suffix -A.
    /// </summary>
    private static ESStdAutoId Rule()
    {
        var x = new ESStdAutoId { Name = "contract" };
        x.AddPart(new CESType_IdPart { PartType = CESEnum_IdPartType.FixText, FixText = "HT" });
        x.AddPart(new CESType_IdPart { PartType = CESEnum_IdPartType.dateVar, YmdStyle = CESEnum_YmdStyle.yyyyMMdd });
        x.AddPart(new CESType_IdPart { PartType = CESEnum_IdPartType.sysVar, SysVar = CESEnum_IdSysVar.DeptNo });
        x.AddPart(new CESType_IdPart { PartType = CESEnum_IdPartType.Num, NumLen = 3 });
        x.AddPart(new CESType_IdPart { PartType = CESEnum_IdPartType.FixText, FixText = "-A" });
        return x;
    }

    private static readonly CESType_SysVar Sv = new CESType_SysVar { DeptNo = "D7", CurrentDate = new System.DateTime(2013, 2, 12) };

    [Fact]
    public void NumberIsPrefixCounterAndSuffix()
    {
        ESStdAutoId x = Rule();
        // With false the prefix is HT + 20130212 + D7; with true only the date part remains.
        Assert.Equal("HT20130212D7", x.GetPrefix(Sv, false));
        Assert.Equal("20130212", x.GetPrefix(Sv, true));
        Assert.Equal("-A", x.CreateEndText());
        // The sample is the prefix, then 42 padded to 3 digits as 042, then the end text.
        Assert.Equal("HT20130212D7042-A", x.GetSample(Sv, 42));
        Assert.Equal(1, x.SysVarNum);
    }

    [Fact]
    public void CounterIsPaddedAndBoundedByItsDigits()
    {
        ESStdAutoId x = Rule();
        Assert.Equal(3, x.NumLen);
        // Three digits bound the counter at 999, yet a larger value such as 1234 is written in
        // full, not cut.
        Assert.Equal(999, x.MaxNum);
        Assert.Equal("007", x.GetNumText(7));
        Assert.Equal("1234", x.GetNumText(1234));
    }

    [Fact]
    public void CaseBoundPartTakesTheTextSetForIt()
    {
        ESStdAutoId x = Rule();
        // Inserting through Parts rather than AddPart still puts the part first, and its FixText
        // C1- becomes its text in the prefix.
        x.Parts.Insert(0, new CESType_IdPart { PartType = CESEnum_IdPartType.thisCaseVar, FixText = "C1-" });
        Assert.StartsWith("C1-HT", x.GetPrefix(Sv, false));
    }

    [Fact]
    public void ExportedDefinitionListsItsParts()
    {
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml(Rule().ToXml());
        Assert.Equal("contract", doc.DocumentElement.GetAttribute("Name"));
        Assert.Equal(5, doc.SelectNodes("std/StdVals/StdVal").Count);
        // The fourth StdVal, index 3, belongs to the counter part and carries its NumLen of 3.
        Assert.Equal("3", ((System.Xml.XmlElement)doc.SelectNodes("std/StdVals/StdVal")[3]).GetAttribute("Val"));
    }
}
