/*
 * Tests for the mobile function repositories, run against the shared "db" database. Each test
 * saves its own functions through NewFunc or a repository. It then drives the scenario, range,
 * list, folder and layout repositories and checks the results two ways: by reading back through a
 * repository and by raw count queries. Some setup rows, such as ranges, range items and watermark
 * rows, go straight in with SQL, so the code under test reads them as it would read stored data.
 * Link ids and row ids differ between tests because every test writes into the same database.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using BOCore;
using ESCore.Entity;
using ESCore3;
using ESCore.Controllers.SystemSetting;
using Establish.Portal.BusinessLogic;
using Establish.Portal.DataAccess;
using Establish.Portal.Entities;
using ObraVan;
using Xunit;

/// <summary>
/// Mobile functions, scenarios, ranges and lists: the mobile jobs whose files waited for the template
/// tables (ESRtTableRepo, ESRtTables) in the Compile Remove list and came in with them.
/// </summary>
[Collection("db")]
public class MobileFunctionTests
{
    /// <summary>
    /// Reads the first column of the first row as an int; the tests pass it count(*) queries to
    /// check which rows a repository call added or removed.
    /// </summary>
    private static int Count(string sql) => Db.Query(sql).get_fieldsInt(0);

    /// <summary>
    /// Saves an enabled function whose number and name are both the given name; the type defaults
    /// to 1. A failed save stops the calling test, with the repository's error text as the message.
    /// </summary>
    private static MbFuncInfo NewFunc(string name, string linkId, int linkType = 1)
    {
        var f = new MbFuncInfo { FuncNo = name, FuncName = name, LinkType = linkType, LinkId = linkId, Enable = true, OpType = 1 };
        var repo = new MbFuncInfoRepository(Db.St);
        // Save takes the function by ref, and the object left in f is returned; the tests expect
        // it to carry the FuncId the save assigned.
        Assert.True(repo.Save(ref f), repo.ErrDescription);
        return f;
    }

    /// <summary>
    /// Builds a range item with no ItemId or RangeId; the range save gives it those.
    /// </summary>
    private static MbRangeItem Item(int rtfId, string title, int order) => new MbRangeItem { RtfId = rtfId, Title = title, FldOrder = order };

    [Fact]
    public void AFunctionIsPublishedReadByIdAndLinkAndDeletedWithItsScenarios()
    {
        MbFuncInfo f = NewFunc("A18 orders", "1811");
        // The insert gives the function a positive id.
        Assert.True(f.FuncId > 0);
        var repo = new MbFuncInfoRepository(Db.St);
        MbFuncInfo read = repo.GetOne(f.FuncId);
        Assert.Equal(("A18 orders", "1811", 1, true), (read.FuncName, read.LinkId, read.LinkType, read.Enable));
        // The function can also be found by its link id, here 1811.
        Assert.Equal(f.FuncId, repo.GetFuncInfoByLinkId("1811").FuncId);
        Assert.Contains(repo.GetList(), x => x.FuncId == f.FuncId);

        read.FuncName = "A18 all orders";
        read.DirectFill = true;
        // Called with false, Save stores the new name and DirectFill on the same FuncId.
        Assert.True(repo.Save(ref read, false), repo.ErrDescription);
        Assert.Equal(("A18 all orders", true), (repo.GetOne(f.FuncId).FuncName, repo.GetOne(f.FuncId).DirectFill));
        var same = new MbFuncInfo { FuncNo = "A18 orders", FuncName = "A18 all orders", LinkId = "1811x" };
        // A new function reusing the number "A18 orders" and the now-stored name "A18 all orders"
        // is refused, even though its link id differs.
        Assert.False(new MbFuncInfoRepository(Db.St).Save(ref same));

        var scenarios = new MbScenarioRepository(Db.St);
        int sid = scenarios.AddEmptyScenario(f.FuncId);
        Assert.True(sid > 0, scenarios.ErrDescription);
        // Deleting the function also removes the scenario just added. GetOne of the deleted id
        // returns an object with FuncId 0, not null.
        Assert.True(repo.Delete(f.FuncId), repo.ErrDescription);
        Assert.Equal(0, repo.GetOne(f.FuncId).FuncId);
        Assert.Equal(0, Count($"select count(*) from ES_MbScenario where ScenarioId={sid}"));
        // Both functions share link 1816; Delete with the link id string removes every function on
        // that link.
        NewFunc("A18 link a", "1816"); NewFunc("A18 link b", "1816");
        Assert.True(repo.Delete("1816"), repo.ErrDescription);
        Assert.Equal(0, Count("select count(*) from ES_MbFunc where LinkId = '1816'"));
    }

    [Fact]
    public void ACustomWatermarkIsStoredWithTheFunctionAndASystemOneIsReadFromTheSharedRow()
    {
        // LinkType 0 ties the function to a template, and custom makes it keep a watermark of its
        // own.
        var f = new MbFuncInfo { FuncNo = "A18 wm", FuncName = "A18 wm", LinkType = 0, LinkId = "RT1812", WaterMarkingUseType = CESEnum_WaterMarkingUseType.custom };
        f.ESWaterMarking.RtId = "RT1812";
        f.ESWaterMarking.UseFor = CESEnum_WaterMarkingUseFor.App;
        f.ESWaterMarking.WaterMarking.Word = "draft";
        f.ESWaterMarking.WaterMarking.FontSize = 18;
        // Colours are compared through ToArgb, because Color equality also compares how the colour
        // was made, while ToArgb compares only its value.
        f.ESWaterMarking.WaterMarking.FontColor = Color.FromArgb(255, 0, 0, 255);
        var repo = new MbFuncInfoRepository(Db.St);
        Assert.True(repo.Save(ref f), repo.ErrDescription);
        // The second argument true makes GetOne load the watermark as well.
        MbFuncInfo read = repo.GetOne(f.FuncId, true);
        Assert.Equal(("draft", 18, Color.FromArgb(255, 0, 0, 255).ToArgb()), (read.ESWaterMarking.WaterMarking.Word, read.ESWaterMarking.WaterMarking.FontSize, read.ESWaterMarking.WaterMarking.FontColor.ToArgb()));
        // The App use is stored as UseFor 2 in one row keyed by the template's RtId.
        Assert.Equal(1, Count("select count(*) from ES_TmpWaterMarking where RtId='RT1812' and UseFor=2"));

        read.WaterMarkingUseType = CESEnum_WaterMarkingUseType.system;
        // Switching to system removes the function's own row. With no shared row present, the
        // watermark reads as null.
        Assert.True(repo.Save(ref read), repo.ErrDescription);
        Assert.Equal(0, Count("select count(*) from ES_TmpWaterMarking where RtId='RT1812'"));
        Assert.Null(repo.GetOne(f.FuncId, true).ESWaterMarking);
        // Once this shared row exists, a system-mode function takes its word from it.
        Db.Exec("insert into ES_TmpWaterMarking(RtId,SheetId,UseFor,WaterMarkingContent) values ('',0,0,'company')");
        Assert.Equal("company", repo.GetOne(f.FuncId, true).ESWaterMarking.WaterMarking.Word);
        // Without the second argument, WaterMarkingUseRange reads as an empty string.
        Assert.Equal("", repo.GetOne(f.FuncId).WaterMarkingUseRange);
    }

    [Fact]
    public void PhoneFieldsOfAFunctionAreTheTelItemsOfItsScenarios()
    {
        MbFuncInfo f = NewFunc("A18 tel", "1813");
        int sid = new MbScenarioRepository(Db.St).AddEmptyScenario(f.FuncId);
        Db.Exec($"insert into ES_MbRange(RangeId,PageId,ScenarioId) values (18130,1,{sid})");
        // Items 71 'tel', 72 with Phone 1, 73 'text' without Phone, and 71 again. The expected
        // result {71, 72} shows that either mark counts and that a repeated field is listed once.
        Db.Exec("insert into ES_MbRangeItem(ItemId,RangeId,RtfId,InputStyle,Phone) values (18130,18130,71,'tel',0),(18131,18130,72,'',1),(18132,18130,73,'text',0),(18133,18130,71,'tel',1)");
        // The ids are sorted before comparing because the query's order is not checked.
        Assert.Equal(new[] { 71, 72 }, new MbFuncInfoRepository(Db.St).GetTelRtfIds(f.FuncId).OrderBy(x => x));
        // An unknown function id gives an empty list.
        Assert.Empty(new MbFuncInfoRepository(Db.St).GetTelRtfIds(-5));
    }

    [Fact]
    public void RemovedTemplateFieldsAreTakenOffTheFunctionsListCardAndScenarioFields()
    {
        var f = new MbFuncInfo { FuncNo = "A18 flds", FuncName = "A18 flds", LinkType = 0, LinkId = "RT1814" };
        var repo = new MbFuncInfoRepository(Db.St);
        Assert.True(repo.Save(ref f), repo.ErrDescription);
        var lists = new MbInventoryListRepository(Db.St);
        // The list uses fields 71, 72 and 73 as title, icon and location, and has advanced items
        // on 71 and 74.
        var list = new MbInventoryList { TitleFldId = 71, IconFldId = 72, LocFldId = 73,
            ItemAdvs = new List<MbInventoryItemAdv> { new MbInventoryItemAdv { FldId = 71 }, new MbInventoryItemAdv { FldId = 74 } } };
        Assert.True(lists.Save(list), lists.ErrDescription);
        // The list is tied to the function by setting ES_MbFunc.ListId directly.
        Db.Exec($"update ES_MbFunc set ListId={list.ListId} where FuncId={f.FuncId}");
        int sid = new MbScenarioRepository(Db.St).AddEmptyScenario(f.FuncId);
        // The range's list title field is 72, which is one of the fields removed below.
        Db.Exec($"insert into ES_MbRange(RangeId,PageId,ScenarioId,ListTitleFldId,RangeTitle) values (18140,1,{sid},72,'r')");
        Db.Exec("insert into ES_MbRangeItem(ItemId,RangeId,RtfId) values (18140,18140,71),(18141,18140,75)");

        // The field ids go in as one comma-separated string. Title 71 and icon 72 become 0 and
        // location 73 stays. Only the advanced item on 74 survives, only range item 75 survives,
        // and the range's ListTitleFldId becomes 0.
        repo.DeleteFlds("RT1814", "71,72");
        MbInventoryList read = new MbInventoryListRepository(Db.St).GetOne(list.ListId);
        Assert.Equal((0, 0, 73), (read.TitleFldId, read.IconFldId, read.LocFldId));
        Assert.Equal(new[] { 74 }, read.ItemAdvs.Select(i => i.FldId));
        Assert.Equal(new[] { 75 }, new MbRangeItemRepository(Db.St).GetAll(18140).Select(i => i.RtfId));
        Assert.Equal(0, new MbRangeRepository(Db.St).GetOne(18140).ListTitleFldId);
        // A template with no function only has to pass without throwing.
        repo.DeleteFlds("RT_NONE", "71");
        MbFuncInfo g = NewFunc("A18 flds list", "RT1815");
        // A function whose form list is an empty MbList; the DeleteFlds call below must cope with
        // it.
        Assert.True(new MbListRepository(Db.St).SaveFormList(new MbList(), g.FuncId));
        repo.DeleteFlds("RT1815", "71");
    }

    [Fact]
    public void FunctionClassesComeFromTheQueriesAndTemplatesTheyArePublishedFrom()
    {
        // The custom queries' and templates' tables, as far as the function classes read them.
        Db.Exec("create table if not exists ES_StdQry (StdId int primary key, ObjId int)");
        // The tables are created only if they are missing, because the shared database may already
        // hold them.
        Db.Exec("create table if not exists ES_Tmp (RtId varchar(20) primary key, ObjId int, IfCheckout int default 0, CheckOutBy int default 0)");
        var bo = new ESBORepo();
        bo.Connect(Db.St);
        var q = new ESBO { ObjName = "A18 class q", ObjType = CESEnum_objType.objQry, ClassId = 1815 };
        Assert.True(bo.Save(ref q), bo.ErrDescription);
        // The ES_StdQry row with StdId equal to the object id is the query row the function class
        // lookup reads.
        Db.Exec($"insert into ES_StdQry(StdId, ObjId) values ({q.ObjId}, {q.ObjId})");
        MbFuncInfo on = NewFunc("A18 class on", q.ObjId.ToString());
        // Saved without Enable, unlike NewFunc, so this function counts as disabled.
        var off = new MbFuncInfo { FuncNo = "A18 class off", FuncName = "A18 class off", LinkType = 1, LinkId = q.ObjId.ToString() };
        var repo = new MbFuncInfoRepository(Db.St);
        Assert.True(repo.Save(ref off), repo.ErrDescription);

        // With no argument, GetFuncClass lists enabled functions only, each with its query's
        // ClassId 1815 and LinkType 1. Passing false includes the disabled one.
        List<MbFuncClass> enabled = repo.GetFuncClass();
        Assert.Equal((1815, 1), (enabled.Single(c => c.FuncId == on.FuncId).ClassId, enabled.Single(c => c.FuncId == on.FuncId).LinkType));
        Assert.DoesNotContain(enabled, c => c.FuncId == off.FuncId);
        Assert.Contains(repo.GetFuncClass(false), c => c.FuncId == off.FuncId);
    }

    [Fact]
    public void RecentFunctionsAreTheNewestOpenedOnesTheUserMayStillUse()
    {
        // The custom queries' table, as far as the functions published from queries read it.
        Db.Exec("create table if not exists ES_StdQry (StdId int primary key, ObjId int)");
        var bo = new ESBORepo();
        bo.Connect(Db.St);
        var ids = new List<int>();
        foreach (string n in new[] { "a", "b", "c" })
        {
            var x = new ESBO { ObjName = "A18 recent " + n, ObjType = CESEnum_objType.objQry };
            Assert.True(bo.Save(ref x), bo.ErrDescription);
            ids.Add(x.ObjId);
            // on conflict do nothing lets a second run reuse an existing StdId.
            Db.Exec($"insert into ES_StdQry(StdId, ObjId) values ({x.ObjId}, {x.ObjId}) on conflict do nothing");
            NewFunc("A18 recent " + n, x.ObjId.ToString());
        }
        var grants = new cBORepo();
        grants.Connect(Db.St);
        foreach (int id in ids.Take(2))
        {
            var b = new cBO { ObjId = id, ObjId_0 = id, ExistsInDB = true };
            // User 1820 gets read rights on queries a and b, and update rights only on a.
            b.Acl.Add(new cBOAci { AuthBy = 1, UserId = 1820, R = true, U = id == ids[0] });
            Assert.True(grants.UpdAcl(ref b), grants.ErrDescription);
        }
        int no = 1;
        // Recent rows for a, b and c get RecNo 1, 2 and 3.
        foreach (int id in ids) Db.Exec($"insert into ES_URecent(UserId,RecType,RecNo,Pk1) values (1820,'5',{no++},'{id}')");

        var repo = new MbFuncInfoRepository(Db.St);
        // Only a and b are returned because c has no grant, and b (RecNo 2) comes before a (RecNo
        // 1), so the newest is first. Id is the query's object id, and W shows the update right.
        List<MbFuncInfo> recent = repo.GetRecent(1820, 3);
        Assert.Equal(new[] { ids[1], ids[0] }, recent.Select(r => r.Id));
        Assert.Equal(("A18 recent a", true, false), (recent[1].Name, recent[1].W, recent[0].W));
        // The id list also counts c, even though c has no grant: three ids with a limit of 4, and
        // one id with a limit of 1.
        Assert.Equal(3, repo.GetRecentFuncIds(1820, 4).Split(',').Length);
        Assert.Single(repo.GetRecentFuncIds(1820, 1).Split(','));
        Assert.Empty(repo.GetRecent(1821));

        // Query a is granted to 1820 and query c is not.
        Assert.True(repo.UserHasHunc(ids[0].ToString(), 1820));
        Assert.False(repo.UserHasHunc(ids[2].ToString(), 1820));
    }

    [Fact]
    public void ScenariosOfAFunctionAreSavedFoundByKindAndTaskAndDeletedWithTheirPagesAndRanges()
    {
        MbFuncInfo f = NewFunc("A18 scen", "1840");
        var repo = new MbScenarioRepository(Db.St);
        // The first scenario uses the default kind, which GetOne by link id returns below. The
        // second is a workflow scenario linked to tasks 1841 and 1842.
        int fill = repo.AddEmptyScenario(f.FuncId);
        int flow = repo.AddEmptyScenario(f.FuncId, Enum_ScenarioType.WorkFlow);
        Assert.True(new MbScenarioLinkRepository(Db.St).SetLinks(flow, "1841,1842"));

        MbScenario s = repo.GetOne("1840");
        Assert.Equal((fill, "A18 scen", 1), (s.ScenarioId, s.FuncName, s.LinkType));
        // With an empty link id, the scenario is found by its kind and task id.
        Assert.Equal(flow, repo.GetOne("", Enum_ScenarioType.WorkFlow, 1842).ScenarioId);
        // A missing kind gives ScenarioId 0, not null.
        Assert.Equal(0, repo.GetOne("1840", Enum_ScenarioType.PrintStyle).ScenarioId);

        s.Layout = Enum_ScenarioLayout.leftright;
        s.ActionBar = "save,submit";
        Assert.True(repo.Save(s), repo.ErrDescription);
        Assert.Equal(Enum_ScenarioLayout.leftright, repo.GetOne(fill).Layout);

        Assert.True(new MbPageRepository(Db.St).Save(new MbPage { ScenarioId = fill, PageTitle = "p1" }));
        var range = new MbRange { RangeId = DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdMbRangeId), ScenarioId = fill, PageId = 1, RangeTitle = "head",
            Items = new List<MbRangeItem> { Item(1, "no", 1) } };
        Assert.True(new MbRangeRepository(Db.St).Save(range));
        // GetAll returns one entry per scenario and task: the fill scenario with TId 0, and the
        // flow scenario once for each linked task.
        Assert.Equal(new[] { (fill, 0), (flow, 1841), (flow, 1842) }, repo.GetAll(f.FuncId).Select(x => (x.ScenarioId, x.TId)).OrderBy(x => x));
        Assert.Equal("head", repo.GetAll(f.FuncId).Single(x => x.ScenarioId == fill).RangeList.Single().RangeTitle);

        // Deleting a scenario removes its pages, its ranges and the ranges' items; the three
        // counts together must be 0.
        Assert.True(repo.Delete(fill), repo.ErrDescription);
        Assert.Equal(0, Count($"select count(*) from ES_MbPage where ScenarioId={fill}") + Count($"select count(*) from ES_MbRange where ScenarioId={fill}")
            + Count($"select count(*) from ES_MbRangeItem where RangeId={range.RangeId}"));
        Assert.True(repo.Delete(flow));
        Assert.Equal(0, Count($"select count(*) from ES_MbScenarioLink where ScenarioId={flow}"));
        // Deleting a scenario that is already gone still reports success.
        Assert.True(repo.Delete(flow));
    }

    [Fact]
    public void ARangeIsStoredWithItsFieldsAndDetailListReorderedAndCleared()
    {
        var repo = new MbRangeRepository(Db.St);
        // The range id comes from the system id generator, as a new range's would.
        int rid = DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdMbRangeId);
        var detail = new MbList { ApplyTo = Enum_ListApplyTo.DetailList, Items = new List<MbListItem> { new MbListItem { Title = "qty", FldId = 9 } } };
        var r = new MbRange { RangeId = rid, PageId = 1850, ScenarioId = 1850, RangeTitle = "lines", ShowType = Enum_RangeShowType.DetailTabShowList,
            DetailList = detail, ContainTitle = true, Items = new List<MbRangeItem> { Item(2, "b", 2), Item(1, "a", 1) } };
        Assert.True(repo.Save(r), repo.ErrDescription);
        // Saving a range with a detail list stores that list and writes its new id back into r.
        Assert.True(r.ListId > 0);

        MbRange read = repo.GetOne(rid);
        Assert.Equal(("lines", true, r.ListId), (read.RangeTitle, read.ContainTitle, read.ListId));
        Assert.Equal("qty", read.DetailList.Items.Single().Title);
        // GetOne gives the items in no checked order, so both sides are sorted.
        Assert.Equal(new[] { "b", "a" }.OrderBy(x => x), read.Items.Select(i => i.Title).OrderBy(x => x));
        // GetAll by the range id string returns the items in FldOrder, so a comes before b.
        Assert.Equal(new[] { "a", "b" }, new MbRangeItemRepository(Db.St).GetAll(rid.ToString()).Select(i => i.Title));
        Assert.Single(repo.GetAll(1850, 0));

        read.RangeTitle = "rows";
        read.ListTitleFldId = 2;
        // Update stores the new title and list title field on the same range.
        Assert.True(repo.Update(read), repo.ErrDescription);
        Assert.Equal(("rows", 2), (repo.GetOne(rid).RangeTitle, repo.GetOne(rid).ListTitleFldId));

        var items = new MbRangeItemRepository(Db.St);
        MbRangeItem a = items.GetAll(rid).Single(i => i.Title == "a");
        Assert.True(items.Delete(a));
        // GetOne of a deleted item returns ItemId 0.
        Assert.Equal(0, items.GetOne(a.ItemId).ItemId);
        Assert.Empty(new MbRangeRepository(Db.St).GetAll(-1850));

        // Clear with 1850, which is both the page and the scenario id here, removes the range and
        // its items.
        Assert.True(repo.Clear(1850), repo.ErrDescription);
        Assert.Equal(0, repo.GetOne(rid).RangeId);
        Assert.Equal(0, Count($"select count(*) from ES_MbRangeItem where RangeId={rid}"));
        // Delete of the already cleared range still succeeds, and it removes the range's detail
        // list row.
        Assert.True(repo.Delete(read));
        Assert.Equal(0, Count($"select count(*) from ES_MbList where ListId={r.ListId}"));

        // A new range (RangeId 0) keeps its items under the id it gets; a range without items is listed too.
        Assert.True(repo.Clear(1851), repo.ErrDescription);
        // A range with RangeId 0 and no items is still saved and listed.
        Assert.True(repo.Save(new MbRange { PageId = 1851, ScenarioId = 1851, RangeTitle = "empty", Items = new List<MbRangeItem>() }), repo.ErrDescription);
        Assert.Single(repo.GetAll(1851));
        Assert.True(repo.Save(new MbRange { PageId = 1851, ScenarioId = 1851, RangeTitle = "new", Items = new List<MbRangeItem> { Item(1, "c", 1) } }), repo.ErrDescription);
        // The join shows the item was stored under the id the new range received.
        Assert.Equal(1, Count("select count(*) from ES_MbRangeItem i join ES_MbRange g on g.RangeId = i.RangeId where g.ScenarioId=1851"));
        // Clearing again leaves scenario 1851 empty for the next run.
        Assert.True(repo.Clear(1851), repo.ErrDescription);
    }

    [Fact]
    public void AFormListIsSavedForItsFunctionWithItsItemsAndGridColumnsAndDeleted()
    {
        MbFuncInfo f = NewFunc("A18 list", "1860");
        var repo = new MbListRepository(Db.St);
        var grid = new MbListItem { ShowType = Enum_ListItemType.Grid, Title = "lines", GridCols = new List<MbListItemGrid> {
            new MbListItemGrid { TabId = 1, FldId = 11, FldIndex = 2 }, new MbListItemGrid { TabId = 1, FldId = 12, FldIndex = 1 } } };
        var x = new MbList { ApplyTo = Enum_ListApplyTo.FormList, ListItemMaxHeight = 80, Items = new List<MbListItem> {
            new MbListItem { Title = "no", Mode = Enum_MbListItemMode.Default, TabId = 1, FldId = 10, Y = 10, H = 40 }, grid } };
        // SaveFormList gives the list an id and records it as the function's FormList.
        Assert.True(repo.SaveFormList(x, f.FuncId), repo.ErrDescription);
        Assert.True(x.ListId > 0);
        Assert.Equal(x.ListId, new MbFuncInfoRepository(Db.St).GetOne(f.FuncId).FormList);

        MbList read = new MbListRepository(Db.St).GetOne(x.ListId);
        // MaxY and MaxH are derived from the items: "no" has Y 10 and H 40 and the grid item
        // leaves them at 0, so the maxima are 10 and 40.
        Assert.Equal((80, 10, 40, 2), (read.ListItemMaxHeight, read.MaxY, read.MaxH, read.Items.Count));
        MbListItem readGrid = read.Items.Single(i => i.ShowType == Enum_ListItemType.Grid);
        // Columns come back in FldIndex order: 12 (index 1) before 11 (index 2).
        Assert.Equal(new[] { 12, 11 }, readGrid.GridCols.Select(g => g.FldId));
        Assert.True(new MbListItemGridRepository(Db.St).Delete(readGrid.GridCols[0]));
        Assert.Equal(new[] { 11 }, new MbListItemGridRepository(Db.St).GetAll(readGrid.ListItemId).Select(g => g.FldId));
        // Unlike the other reads, which return empty objects, GetOne(0) returns null.
        Assert.Null(repo.GetOne(0));

        // Deleting the list also removes its items and their grid columns.
        Assert.True(repo.Delete(x.ListId), repo.ErrDescription);
        Assert.Equal(0, Count($"select count(*) from ES_MbListItem where ListId={x.ListId}") + Count("select count(*) from ES_MbListItemGrid where FldId in (11,12)"));
    }

    [Fact]
    public void ADetailListIsAlwaysAddedAndItsItemsAreRemovedOneByOne()
    {
        var repo = new MbListRepository(Db.St);
        var x = new MbList { ApplyTo = Enum_ListApplyTo.DetailList, Items = new List<MbListItem> { new MbListItem { Title = "a" }, new MbListItem { Title = "b" } } };
        // SaveDetailList only inserts: saving the same object again while it holds its ListId
        // fails, and resetting ListId to 0 inserts a second list with a new id.
        Assert.True(repo.SaveDetailList(ref x), repo.ErrDescription);
        int first = x.ListId;
        Assert.False(new MbListRepository(Db.St).SaveDetailList(ref x));
        x.ListId = 0;
        Assert.True(repo.SaveDetailList(ref x));
        Assert.NotEqual(first, x.ListId);
        MbList read = repo.GetOne(first);
        // Only the items passed in are removed, so b stays.
        Assert.True(repo.DeleteListLayoutItems(read.Items.Where(i => i.Title == "a").ToList()));
        Assert.Equal(new[] { "b" }, repo.GetOne(first).Items.Select(i => i.Title));
        Assert.True(repo.Delete(read));
        // A deleted list reads back with ListId 0.
        Assert.Equal(0, repo.GetOne(first).ListId);

        var items = new MbListItemRepository(Db.St);
        var single = new MbListItem { ListId = x.ListId, Title = "c" };
        Assert.True(items.Save(single), items.ErrDescription);
        // The second list holds a and b from its insert, plus the singly saved c.
        Assert.Equal(3, items.GetAll(x.ListId).Count);
    }

    [Fact]
    public void APhoneFolderKeepsItsNameAndIconAndIsUpdatedInPlace()
    {
        // A temporary file stands in as the icon, and its text is compared after the round trip.
        string icon = Path.Combine(Path.GetTempPath(), "a18_icon_" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(icon, "icon");
        var repo = new MbTmpClassRepository(Db.St);
        // The folder name is taken from the template class's ClassName.
        var folder = new MbTmpClass(new ESTmpClass { ClassId = 1870, ClassName = "Sales" }) { Icon = icon, IconProp = "{\"c\":2}" };
        Assert.Equal("Sales", folder.FolderName);
        Assert.True(repo.Save(folder), repo.ErrDescription);
        // Saving the same object a second time fails. The object read back, which has ExistsInDB
        // set, is then saved as an update.
        Assert.False(new MbTmpClassRepository(Db.St).Save(folder));

        MbTmpClass read = repo.GetOne(1870);
        Assert.True(read.ExistsInDB);
        // The icon reads back as a path to a .png file holding the same bytes that were saved.
        Assert.Equal(("Sales", "{\"c\":2}", "icon"), (read.FolderName, read.IconProp, File.ReadAllText(read.Icon)));
        Assert.EndsWith(".png", read.Icon);
        read.FolderName = "Sales (phone)";
        read.Icon = "";
        // Saving with an empty icon clears the stored icon.
        Assert.True(repo.Save(read), repo.ErrDescription);
        Assert.Equal("Sales (phone)", repo.GetAll().Single(x => x.ClassId == 1870).FolderName);
        Assert.Equal("", repo.GetOne(1870).Icon);
        // An unknown class reads back with ClassId 0.
        Assert.Equal(0, repo.GetOne(1871).ClassId);
    }

    // Loading a function's layout in one call.
    [Fact]
    public void AFunctionsLayoutLoadsItsListAndScenarios()
    {
        MbFuncInfo f = NewFunc("A18 layout", "1861");
        var list = new MbList { ApplyTo = Enum_ListApplyTo.FormList, Items = new List<MbListItem> { new MbListItem { Title = "x" } } };
        Assert.True(new MbListRepository(Db.St).SaveFormList(list, f.FuncId));
        new MbScenarioRepository(Db.St).AddEmptyScenario(f.FuncId);
        var layout = new FormLayoutInfo(Db.St, f.FuncId);
        // Init loads the function, its form list and its scenarios in one call, and reports
        // failure through ErrInfo.
        Assert.True(layout.Init(), layout.ErrInfo.ErrDescription);
        Assert.Equal((f.FuncId, list.ListId, 1), (layout.MbFuncInfo.FuncId, layout.MbFormList.ListId, layout.ScenarioList.Count));
        // No workflow scenario was added, so the task list is empty.
        Assert.Empty(layout.WfTaskList);
    }
}
