/*
 * Exercises the mobile portal's repositories and query helpers against a shared database. Each
 * test writes rows through a repository or through direct SQL via Db, then reads them back through
 * a repository, often a fresh instance, or through the Count helper. Several repositories are
 * expected to follow one order of calls: ResetOrdNum sets every order number of a parent to zero,
 * saving rows again gives them order numbers, and Clear then drops the rows still at zero. The
 * class joins the xUnit "db" collection, so its tests do not run in parallel with other tests in
 * that collection.
 */
using System;
using System.IO;
using System.Linq;
using BOCore;
using Establish.Portal.DataAccess;
using Establish.Portal.Entities;
using ObraVan;
using Xunit;

[Collection("db")]
public class MobilePortalTests
{
    /// <summary>
    /// Returns the integer in the first column of the query result. Most callers select count(*),
    /// but one test passes a plain column, and then the helper returns that column's value instead
    /// of a count.
    /// </summary>
    private static int Count(string sql) => Db.Query(sql).get_fieldsInt(0);

    private static string TempFile(string text)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets a new file name in
        // the temp folder. The tests pass this path as an image and expect the portal to give back
        // a different path ending in ".jpg" with the same content.
        string f = Path.Combine(Path.GetTempPath(), "a18_" + Guid.NewGuid().ToString("N") + ".bin");
        File.WriteAllText(f, text);
        return f;
    }

    [Fact]
    public void PagesOfAScenarioAreAddedListedAndCleared()
    {
        var repo = new MbPageRepository(Db.St);
        var p1 = new MbPage { ScenarioId = 1801, PageTitle = "head" };
        var p2 = new MbPage { ScenarioId = 1801, PageTitle = "lines" };
        // Both saves must succeed; the message shown on failure is the repository's last error
        // text.
        Assert.True(repo.Save(p1) && repo.Save(p2), repo.ErrDescription);
        // Save fills in PageId, and the second page is expected to get a larger id than the first.
        Assert.True(p1.PageId > 0 && p2.PageId > p1.PageId);
        // The list is sorted by PageId before the titles are compared, so the check does not
        // depend on the order GetAll returns rows in.
        Assert.Equal(new[] { "head", "lines" }, repo.GetAll(1801).OrderBy(p => p.PageId).Select(p => p.PageTitle));
        Assert.True(repo.Clear(1801));
        Assert.Empty(repo.GetAll(1801));
    }

    [Fact]
    public void ListCardFieldsAreReorderedAndTheOnesNotSavedAgainAreCleared()
    {
        var repo = new MbInventoryItemRepository(Db.St);
        // Rows are saved out of order (3, 1, 2) with OrdNum equal to i, so field 13 gets order 3,
        // field 11 order 1 and field 12 order 2.
        foreach (int i in new[] { 3, 1, 2 }) Assert.True(repo.Save(new MbInventoryItem { ListId = 1802, FldId = 10 + i, OrdNum = i }), repo.ErrDescription);
        // GetAll is expected to return 11, 12, 13. OrdNum and FldId rise together here, so this
        // check does not tell which of the two sets the order.
        Assert.Equal(new[] { 11, 12, 13 }, repo.GetAll(1802).Select(x => x.FldId));

        // After ResetOrdNum every field of list 1802 is expected to have OrdNum 0.
        Assert.True(repo.ResetOrdNum(1802));
        Assert.All(repo.GetAll(1802), x => Assert.Equal(0, x.OrdNum));
        // Saving fields 11 and 13 again gives them order numbers 1 and 2, while field 12 stays at
        // 0.
        Assert.True(repo.Save(new MbInventoryItem { ListId = 1802, FldId = 11, OrdNum = 1 }) && repo.Save(new MbInventoryItem { ListId = 1802, FldId = 13, OrdNum = 2 }));
        // Clear is expected to drop only field 12, the one left at order 0, so 11 and 13 remain.
        Assert.True(repo.Clear(1802));
        Assert.Equal(new[] { 11, 13 }, repo.GetAll(1802).Select(x => x.FldId));

        var adv = new MbInventoryItemAdvRepository(Db.St);
        // The advanced item keeps a title, a column span and an alignment, and GetAll is expected
        // to return all three.
        Assert.True(adv.Save(new MbInventoryItemAdv { ListId = 1802, FldId = 11, OrdNum = 1, Title = "Qty", ColSpan = 2, Align = "right" }), adv.ErrDescription);
        MbInventoryItemAdv a = adv.GetAll(1802).Single();
        Assert.Equal(("Qty", 2, "right"), (a.Title, a.ColSpan, a.Align));
        // Reset followed straight away by Clear, with nothing saved in between, leaves every row
        // at order 0, so all of them are removed.
        Assert.True(adv.ResetOrdNum(1802) && adv.Clear(1802));
        Assert.Empty(adv.GetAll(1802));
    }

    [Fact]
    public void ChartIsStoredWithItsSeriesAndDeletedWithThem()
    {
        var repo = new MbChartRepository(Db.St);
        // The Select index gives the two series RtfIds 50 and 51. The series get no ChartId here;
        // they are expected to receive the chart's id when the chart is saved.
        var c = new MbChart { PageId = 1803, Title = "Sales", Type = "bar", ShowTitle = 1,
            Items = new[] { "2023", "2024" }.Select((t, i) => new MbChartItem { Title = t, RtfId = 50 + i, Type = "bar" }).ToList() };
        // Save assigns ChartId and is expected to store the series under that id.
        Assert.True(repo.Save(c), repo.ErrDescription);
        MbChart read = repo.GetAll(1803).Single();
        Assert.Equal((c.ChartId, "Sales", "bar"), (read.ChartId, read.Title, read.Type));
        // The series ids are sorted before they are compared, since the order in which the items
        // are read is not part of the check.
        Assert.Equal(new[] { 50, 51 }, read.Items.Select(i => i.RtfId).OrderBy(i => i));
        Assert.All(read.Items, i => Assert.Equal(c.ChartId, i.ChartId));
        Assert.Equal("Sales", repo.GetOne(c.ChartId).Title);

        // Deleting the chart is expected to delete its series as well. The next two checks look at
        // the chart list and then at ES_MbChartItem directly.
        Assert.True(repo.Delete(read), repo.ErrDescription);
        Assert.Empty(repo.GetAll(1803));
        Assert.Equal(0, Count($"select count(*) from ES_MbChartItem where ChartId={c.ChartId}"));
    }

    [Fact]
    public void MenusAreSavedRenamedResetAndDeletedWithTheirObject()
    {
        var repo = new MbMenuRepo(Db.St);
        // A menu of the outer-link type with a URL. It has no BuiltIn value, so ResetMenu later is
        // expected to remove it.
        var m = new MbMenu { MenuName = "A18 home", Valid = true, OrdNum = 2, MenuType = MbMenuType.Outerlink, Url = "/home" };
        Assert.True(repo.Save(m), repo.ErrDescription);
        Assert.True(m.MenuId > 0 && m.ExistsInDB);
        // Count returns the first column, so this reads the ObjType stored in ES_BO for the new
        // menu's id and expects 9.
        Assert.Equal(9, Count($"select ObjType from ES_BO where ObjId={m.MenuId}"));

        // A new repository reads the menu back, so the values checked come from the database.
        MbMenu read = new MbMenuRepo(Db.St).GetOne(m.MenuId);
        Assert.Equal(("A18 home", "/home", 2, true), (read.MenuName, read.Url, read.OrdNum, read.Valid));
        read.MenuName = "A18 start";
        // Saving a menu that already exists is expected to rename it, not add a second menu.
        Assert.True(repo.Save(read), repo.ErrDescription);
        Assert.Contains(new MbMenuRepo(Db.St).GetAll(), x => x.MenuId == m.MenuId && x.MenuName == "A18 start");

        // A built-in menu is saved with OrdNum 5 and Valid false, so that ResetMenu has values to
        // change.
        var builtIn = new MbMenu { MenuName = "A18 builtin", BuiltIn = 1, OrdNum = 5, Valid = false };
        Assert.True(repo.Save(builtIn), repo.ErrDescription);
        // ResetMenu is expected to delete the non-built-in menu and to set the built-in one back
        // to OrdNum 0 and Valid true.
        Assert.True(repo.ResetMenu(), repo.ErrDescription);
        var left = new MbMenuRepo(Db.St).GetAll();
        Assert.DoesNotContain(left, x => x.MenuId == m.MenuId);
        MbMenu b = left.Single(x => x.MenuId == builtIn.MenuId);
        Assert.Equal((0, true), (b.OrdNum, b.Valid));
        // Delete is expected to remove the menu row and also its ES_BO object row, as the two
        // counts below check.
        Assert.True(repo.Delete(b), repo.ErrDescription);
        Assert.Equal(0, Count($"select count(*) from ES_MbMenu where MenuId={b.MenuId}"));
        Assert.Equal(0, Count($"select count(*) from ES_BO where ObjId={b.MenuId}"));
    }

    [Fact]
    public void AMenuNameIsUniqueAndItsRightsAreSavedWithTheAuthorisationFlag()
    {
        var repo = new MbMenuRepo(Db.St);
        var m = new MbMenu { MenuName = "A18 dup" };
        Assert.True(repo.Save(m), repo.ErrDescription);
        var again = new MbMenu { MenuName = "A18 dup" };
        // A second menu with the same name is rejected, and the table still holds exactly one row
        // with that name.
        Assert.False(new MbMenuRepo(Db.St).Save(again));
        Assert.Equal(1, Count("select count(*) from ES_MbMenu where MenuName='A18 dup'"));

        var other = new MbMenu { MenuName = "A18 dup other" };
        Assert.True(repo.Save(other), repo.ErrDescription);
        // The authorisation flag and one rights entry are set in memory. UpdateAcl is expected to
        // store both.
        m.UseAuth = true;
        m.Acl.Add(new cBOAci { AuthBy = 1, UserId = 1801, R = true });
        Assert.True(repo.UpdateAcl(m), repo.ErrDescription);
        // Passing true to GetOne is expected to load the rights list too, which is why Acl.Item(0)
        // can be read below.
        MbMenu read = new MbMenuRepo(Db.St).GetOne(m.MenuId, true);
        Assert.True(read.UseAuth);
        // The other menu keeps UseAuth false, so the flag is stored per menu.
        Assert.False(new MbMenuRepo(Db.St).GetOne(other.MenuId).UseAuth);
        Assert.Equal(1801, read.Acl.Item(0).UserId);
    }

    [Fact]
    public void MenuSectionsKeepTheirKpiListPictureAndFunctionItemsAndAreClearedWhenNotReordered()
    {
        // The function row that the list section and the function item resolve against. Its
        // LinkId, FuncName, OpType and DirectFill come back as LinkId, LinkName, Name, FuncOpType
        // and DirectFill.
        Db.Exec("insert into ES_MbFunc(FuncId,FuncNo,FuncName,LinkType,LinkId,OpType,DirectFill,IconProp) values (18100,'F1','Orders',0,'RT18',2,1,'{\"c\":1}')");
        var kpis = new MbMenuRangeKpiRepo(Db.St);
        var k = new MbMenuRangeKpi { MenuId = 1804, RangeType = MbRangeType.KPI, OrdNum = 1, Title = "kpi", KPId = 77 };
        Assert.True(kpis.Save(k), kpis.ErrDescription);
        Assert.Equal(77, new MbMenuRangeKpiRepo(Db.St).GetOne(k.MRId).KPId);
        // Saving the same KPI section again with a new KPId is expected to update it, and the
        // count below shows no second row was added.
        k.KPId = 78;
        Assert.True(kpis.Save(k), kpis.ErrDescription);
        Assert.Equal(78, new MbMenuRangeKpiRepo(Db.St).GetOne(k.MRId).KPId);
        Assert.Equal(1, Count($"select count(*) from ES_MbMenuRangeKPI where MRId={k.MRId}"));

        var lists = new MbMenuRangeListRepo(Db.St);
        var l = new MbMenuRangeList { MenuId = 1804, RangeType = MbRangeType.DataList, OrdNum = 2, Title = "list", FuncId = 18100, RecNum = 5 };
        Assert.True(lists.Save(l), lists.ErrDescription);
        MbMenuRangeList lr = new MbMenuRangeListRepo(Db.St).GetOne(l.MRId);
        // The list section stores only FuncId. LinkId and LinkName are expected to come from the
        // ES_MbFunc row inserted at the start.
        Assert.Equal((18100, 5, "RT18", "Orders"), (lr.FuncId, lr.RecNum, lr.LinkId, lr.LinkName));

        string img = TempFile("picture");
        var pics = new MbMenuRangePicRepo(Db.St);
        // BgImage is given the temp file path. Save is expected to store the picture and return a
        // path ending in .jpg.
        var p = new MbMenuRangePic { MenuId = 1804, RangeType = MbRangeType.LoopPlay, OrdNum = 3, Title = "pic", SubTitle = "sub", Height = 120, BgImage = img };
        Assert.True(pics.Save(p), pics.ErrDescription);
        MbMenuRangePic pr = new MbMenuRangePicRepo(Db.St).GetOne(p.MRId);
        Assert.Equal(("pic", "sub", 120), (pr.Title, pr.SubTitle, pr.Height));
        Assert.EndsWith(".jpg", pr.BgImage);
        // The stored picture keeps the content of the source file.
        Assert.Equal("picture", File.ReadAllText(pr.BgImage));

        var items = new MbMenuRangeFuncItemRepo(Db.St);
        // The function item hangs off the KPI section and is linked to the function by the
        // template id RT18, not by FuncId.
        var it = new MbMenuRangeFuncItem { MRId = k.MRId, RtId = "RT18", OrdNum = 1 };
        Assert.True(items.Save(it), items.ErrDescription);
        MbMenuRangeFuncItem ir = items.GetAll(k.MRId).Single();
        // Name, FuncOpType and DirectFill are taken from the function, and RangeTitle from the KPI
        // section's title "kpi".
        Assert.Equal(("Orders", "kpi", 2, true), (ir.Name, ir.RangeTitle, ir.FuncOpType, ir.DirectFill));

        var ranges = new MbMenuRangeRepo(Db.St);
        // The three sections come back in the order of their OrdNum values 1, 2 and 3.
        Assert.Equal(new[] { "kpi", "list", "pic" }, ranges.GetAll(1804).Select(r => r.Title));
        // All sections go to order 0. Only the list section is saved again with order 1, so Clear
        // is expected to keep it alone.
        Assert.True(ranges.ResetOrdNum(1804));
        MbMenuRange keep = ranges.GetOne(l.MRId);
        keep.OrdNum = 1;
        Assert.True(ranges.Save(keep), ranges.ErrDescription);
        Assert.True(ranges.Clear(1804));
        Assert.Equal(new[] { l.MRId }, ranges.GetAll(1804).Select(r => r.MRId));
        // Clearing the KPI and picture sections is expected to remove their KPI, function-item and
        // picture rows too, so these three counts add up to zero.
        Assert.Equal(0, Count($"select count(*) from ES_MbMenuRangeKPI where MRId={k.MRId}") + Count($"select count(*) from ES_MbMenuRangeFuncItem where MRId={k.MRId}")
            + Count($"select count(*) from ES_MbMenuRangePic where MRId={p.MRId}"));
        Assert.Equal(1, Count($"select count(*) from ES_MbMenuRangeList where MRId={l.MRId}"));
    }

    [Fact]
    public void ThemesAreCopiedWithTheirStylesAndOnlyOneIsSelected()
    {
        var themes = new MbThemeRepository(Db.St);
        var blue = new MbTheme { Name = "A18 blue", Selected = true };
        Assert.True(themes.Save(blue), themes.ErrDescription);
        // Saving a new theme leaves ThemeId at 0 on the object, so the theme is loaded again by
        // name to learn its id.
        Assert.Equal(0, blue.ThemeId);
        blue = themes.GetAll().Single(t => t.Name == "A18 blue");
        var styles = new MbStyleRepository(Db.St);
        Assert.True(styles.Save(new MbStyle { Name = "title", Selecter = ".t", Content = "color:blue", Enable = true, ThemeId = blue.ThemeId }), styles.ErrDescription);
        // A style with ThemeId 0 belongs to no theme. The checks below expect it in the active
        // styles whichever theme is selected.
        Assert.True(styles.Save(new MbStyle { Name = "shared", Selecter = "body", Content = "margin:0", ThemeId = 0 }), styles.ErrDescription);

        var green = new MbTheme { Name = "A18 green", Selected = true };
        // CopyTheme is expected to store the green theme, copy the blue theme's own styles to it
        // and make green the only selected theme.
        Assert.True(themes.CopyTheme(blue.ThemeId, green), themes.ErrDescription);
        Assert.False(themes.GetOne(blue.ThemeId).Selected);
        Assert.True(themes.GetOne(green.ThemeId).Selected);
        // Only the "title" style is copied, since the shared style has no theme, and the copy gets
        // a new StyleId.
        MbStyle copied = styles.GetAll(green.ThemeId).Single();
        Assert.Equal(("title", "color:blue", true), (copied.Name, copied.Content, copied.Enable));
        Assert.NotEqual(styles.GetAll(blue.ThemeId).Single().StyleId, copied.StyleId);

        // The active styles are expected to hold the shared style and the selected theme's styles,
        // and none of the blue theme's.
        var active = styles.GetActiveStyles();
        Assert.Contains(active, s => s.Name == "shared");
        Assert.Contains(active, s => s.StyleId == copied.StyleId);
        Assert.DoesNotContain(active, s => s.ThemeId == blue.ThemeId);

        copied.Content = "color:green";
        Assert.True(styles.Save(copied));
        Assert.Equal("color:green", styles.GetOne(copied.StyleId).Content);

        // A new theme whose name is already used is rejected.
        Assert.False(new MbThemeRepository(Db.St).Save(new MbTheme { Name = "A18 blue" }));
        Assert.True(themes.Delete(green.ThemeId), themes.ErrDescription);
        // GetOne of a deleted theme is expected to return an object with ThemeId 0, not null.
        Assert.Equal(0, themes.GetOne(green.ThemeId).ThemeId);
        Assert.Empty(styles.GetAll(green.ThemeId));
        Assert.Contains(themes.GetAll(), t => t.ThemeId == blue.ThemeId);
    }

    [Fact]
    public void PortalSettingsAreStoredOnceWithTheLoginBackgroundImage()
    {
        var repo = new MbSettingRepository(Db.St);
        // All settings rows are deleted first, so GetMbSetting has nothing to return and gives
        // null.
        Db.Exec("delete from ES_MbSetting");
        Assert.Null(repo.GetMbSetting());
        string img = TempFile("background");
        var s = new MbSetting { AppTitle = "A18 app", LoginTitle = "Welcome", LoginBgImg = img, ScenarioLayout = Enum_ScenarioLayout.leftright, BarcodeSearchForm = true };
        Assert.True(repo.Save(s), repo.ErrDescription);
        // The first stored setting is expected to get SettingId 1.
        Assert.Equal(1, s.SettingId);

        MbSetting read = new MbSettingRepository(Db.St).GetMbSetting();
        // LoginBgColor was never set by the test, yet it reads back as "#73D8FF".
        Assert.Equal(("A18 app", "Welcome", Enum_ScenarioLayout.leftright, true, "#73D8FF"), (read.AppTitle, read.LoginTitle, read.ScenarioLayout, read.BarcodeSearchForm, read.LoginBgColor));
        Assert.EndsWith(".jpg", read.LoginBgImg);
        Assert.Equal("background", File.ReadAllText(read.LoginBgImg));

        read.AppTitle = "A18 renamed";
        // A double quote is put into Style, and it reads back as an empty string after the save.
        read.Style = "\"";
        Assert.True(repo.Save(read), repo.ErrDescription);
        MbSetting again = new MbSettingRepository(Db.St).GetMbSetting();
        Assert.Equal(("A18 renamed", ""), (again.AppTitle, again.Style));
        // The second save changed the existing row, so the table still holds exactly one.
        Assert.Equal(1, Count("select count(*) from ES_MbSetting"));
    }

    [Fact]
    public void AUsersPhoneSettingsAreAddedOnceUpdatedAndDeleted()
    {
        var repo = new MbUserSetRepository(Db.St);
        var u = new MbUserSet { UserId = 1805, DeskSet = "[1,2]" };
        // Save by reference is expected to mark the object as stored (ExistsInDB).
        Assert.True(repo.Save(ref u), repo.ErrDescription);
        Assert.True(u.ExistsInDB);
        // A second settings row for the same user is rejected.
        Assert.False(new MbUserSetRepository(Db.St).Save(new MbUserSet { UserId = 1805, DeskSet = "[3]" }));

        MbUserSet read = repo.GetOne(1805);
        read.DeskSet = "[2,1]";
        // The overload that takes the object without ref updates the existing row.
        Assert.True(repo.Save(read), repo.ErrDescription);
        Assert.Equal("[2,1]", new MbUserSetRepository(Db.St).GetOne(1805).DeskSet);
        Assert.True(repo.Delete(1805));
        Assert.Equal(0, Count("select count(*) from ES_MbUserSet where UserId=1805"));
    }

    // The tasks a scenario applies to.
    [Fact]
    public void AScenarioIsLinkedToTasksOnceEach()
    {
        var repo = new MbScenarioLinkRepository(Db.St);
        // The trailing comma adds no link: "3,5," gives 2 rows.
        Assert.True(repo.SetLinks(1806, "3,5,"), repo.ErrDescription);
        Assert.Equal(2, Count("select count(*) from ES_MbScenarioLink where ScenarioId=1806"));
        // "7,5" returns false because 5 is already linked, yet the count rises to 3. Task 7 stays
        // stored even though the call failed.
        Assert.False(repo.SetLinks(1806, "7,5"));
        Assert.Equal(3, Count("select count(*) from ES_MbScenarioLink where ScenarioId=1806"));
        Assert.True(repo.Delete(1806));
        Assert.Equal(0, Count("select count(*) from ES_MbScenarioLink where ScenarioId=1806"));
    }

    /// <summary>The template fields of the local cache (ES_v_RTFS and the master data and fill rules it names), as the phone portal reads them.</summary>
    private static void LocalTemplateFields(string rtId)
    {
        // A local database named "a18". The tables are created if missing, and the rows these
        // tests use are deleted and written again, so every run starts from the same data.
        IDBAccessor local = DBHelper.CreateDba2Local("a18", "");
        // Field 1602's list-fill entry names fields 1634 and 1640, and a rule of the template
        // fills field 1650. The tests expect those three fields of table 169 to join the
        // template's fields.
        foreach (string sql in new[] {
            "create table if not exists ES_v_RTFS (RtId text, RttId integer, DtName text, Style integer, FldName text, RtfId integer)",
            "create table if not exists ES_v_RTFSTD (RtfId integer, ListFill text)",
            "create table if not exists ES_v_RuleFill (RuleId integer, RtfIdDest integer)",
            "create table if not exists ES_Rules (RuleId integer, RtId text)",
            $"delete from ES_v_RTFS where RtId='{rtId}' or RtfId in (1634, 1640, 1650)", "delete from ES_v_RTFSTD where RtfId in (1601, 1602)",
            "delete from ES_v_RuleFill where RuleId=1690", "delete from ES_Rules where RuleId=1690",
            $"insert into ES_v_RTFS values ('{rtId}', 161, 'Order', 0, 'No', 1601), ('{rtId}', 161, 'Order', 0, 'Customer', 1602), ('{rtId}', 162, 'Lines', 1, 'Item', 1603)",
            "insert into ES_v_RTFS values ('RT16M', 169, 'Customers', 0, 'Code', 1634), ('RT16M', 169, 'Customers', 0, 'Name', 1640), ('RT16M', 169, 'Customers', 0, 'City', 1650)",
            "insert into ES_v_RTFSTD values (1602, '1602->1634,1602->1640')",
            $"insert into ES_Rules values (1690, '{rtId}')", "insert into ES_v_RuleFill values (1690, 1650)" })
        {
            // ExecSql takes its SQL by ref, and a foreach variable cannot be passed by ref, so the
            // text is copied first.
            string q = sql;
            Assert.True(local.ExecSql(ref q), local.errDescription);
        }
    }

    // The fields a scenario may show and fill.
    [Fact]
    public void AScenarioWithoutItsOwnFieldsListsTheTemplateFieldsAndTheMasterDataFieldsHidden()
    {
        // Connect with "a18" is expected to read fields from the local cache written just above.
        LocalTemplateFields("RT1601");
        var t = new ESMbTables20();
        t.Connect(Db.St, "", "a18");
        Assert.True(t.GetAll("RT1601", Enum_ScenarioType.FillRc), t.ErrDescription);
        // Table 169 is not in the template itself. It appears only because the template's fields
        // fill from it.
        Assert.Equal(new[] { 161, 162, 169 }, t.MbTables.Select(x => x.RttId));
        ESMbTable20 order = t.FindByKey(161);
        Assert.Equal("Order", order.Title);
        Assert.Equal(new[] { "No", "Customer" }, order.Fields.Select(f => f.Title));
        Assert.All(order.Fields, f => Assert.False(f.Hidden));
        Assert.Equal(1, t.FindByKey(162).Style);
        // The master data fields are listed in RtfId order and are all hidden.
        Assert.Equal(new[] { 1634, 1640, 1650 }, t.FindByKey(169).Fields.Select(f => f.RtfId));
        Assert.All(t.FindByKey(169).Fields, f => Assert.True(f.Hidden));

        // ExistsFld writes the table id of the field through rttId: 169 for field 1640, and 0 when
        // the field is not found.
        int rttId = -1;
        Assert.True(t.ExistsFld(1640, ref rttId));
        Assert.Equal(169, rttId);
        Assert.False(t.ExistsFld(1699, ref rttId));
        Assert.Equal(0, rttId);
        // Field id 0 is never found, and FindByKey returns null for id 0 and for an unknown id.
        Assert.False(t.ExistsFld(0, ref rttId));
        Assert.Null(t.FindByKey(0));
        Assert.Null(t.FindByKey(999));
    }

    [Fact]
    public void AScenarioWithItsOwnFieldsListsThemWithTheirTitlesAndHiddenFlags()
    {
        LocalTemplateFields("RT1602");
        // The template's tables and fields on the server, as its designer stores them.
        Db.Exec("insert into ES_DataTable(DtId,DtName) values (18301,'Order'), (18302,'Lines')");
        Db.Exec("insert into ES_DataField(FldId,DtId,FldName) values (18311,18301,'No'), (18312,18301,'Customer'), (18313,18302,'Item')");
        Db.Exec("insert into ES_Rtts(RttId,RtId,DtId,Style) values (161,'RT1602',18301,0), (162,'RT1602',18302,1)");
        Db.Exec("insert into ES_Rtfs(RtfId,RtId,FldId,RttId) values (1601,'RT1602',18311,161), (1602,'RT1602',18312,161), (1603,'RT1602',18313,162)");
        Db.Exec("insert into ES_MbFunc(FuncId,FuncName,LinkType,LinkId) values (18300,'Fill',0,'RT1602')");
        // Scenario 18300 has type 1 and scenario 18301 type 0, both under function 18300, which
        // links to RT1602.
        Db.Exec("insert into ES_MbScenario(ScenarioId,FuncId,ScenarioType) values (18300,18300,1), (18301,18300,0)");
        Db.Exec("insert into ES_MbRange(RangeId,PageId,ScenarioId) values (18300,1,18300), (18301,1,18301)");
        // Scenario 18300 lists fields 1602 (renamed "Client") and 1603 (hidden). Scenario 18301
        // lists only 1601, as "Number".
        Db.Exec("insert into ES_MbRangeItem(ItemId,RangeId,RtfId,Title,Hidden) values (18300,18300,1602,'Client',0), (18301,18300,1603,'Item',1), (18302,18301,1601,'Number',0)");
        // Without a local cache the template's fields are read from the server.
        var server = new ESMbTables20(Db.St);
        // With the Default type, all three template fields are expected in RtfId order.
        Assert.True(server.GetAll("RT1602", Enum_ScenarioType.Default), server.ErrDescription);
        Assert.Equal(new[] { 1601, 1602, 1603 }, server.MbTables.SelectMany(x => x.Fields).Select(f => f.RtfId));
        var t = new ESMbTables20();
        t.Connect(Db.St, "", "a18");
        // With FillRc the scenario's own fields replace the template's: 1602 and 1603 from the
        // range items, plus the master data fields 1634, 1640 and 1650.
        Assert.True(t.GetAll("RT1602", Enum_ScenarioType.FillRc), t.ErrDescription);
        var fields = t.MbTables.SelectMany(x => x.Fields).ToList();
        Assert.Equal(new[] { 1602, 1603, 1634, 1640, 1650 }, fields.Select(f => f.RtfId));
        Assert.Equal(new[] { (161, "Order", 0), (162, "Lines", 1), (169, "Customers", 0) }, t.MbTables.Select(x => (x.RttId, x.Title, x.Style)));
        Assert.Equal(("Client", false), (fields[0].Title, fields[0].Hidden));
        Assert.True(fields[1].Hidden);
        // Field 1601 is in the template but not in scenario 18300, so it is left out.
        Assert.DoesNotContain(fields, f => f.RtfId == 1601);

        // With Readonly the fields of scenario 18301 are used, so the first field is 1601 with the
        // title "Number".
        Assert.True(t.GetAll("RT1602", Enum_ScenarioType.Readonly));
        Assert.Equal("Number", t.MbTables.SelectMany(x => x.Fields).First().Title);
    }


    [Fact]
    public void GenericQueryJoinsFiltersAndPages()
    {
        // Functions 18201 to 18205. The even ids 18202 and 18204 get ListId 1807, and the others
        // get 0.
        for (int i = 1; i <= 5; i++)
            Db.Exec($"insert into ES_MbFunc(FuncId,FuncNo,FuncName,LinkType,LinkId,ListId) values ({18200 + i},'Q{i}','Query {i}',1,'{i}',{(i % 2 == 0 ? 1807 : 0)})");
        Db.Exec("insert into ES_MbList(ListId,ApplyTo) values (1807,1)");
        var q = new DBQry { PageSize = 2 };
        q.Connect(Db.St);
        q.SetTableName("ES_MbFunc");
        q.AddField("FuncId", ESDataTypes.Int);
        q.AddField("FuncName", "", ESDataTypes.Text);
        q.AddField("Upper", "", ESDataTypes.Text, "upper(FuncNo)");
        // The filter takes both bounds, so all five functions match.
        q.SetFilter("FuncId", 18201, "between", 18205);
        q.SetOrderFld("FuncId", true);
        Assert.True(q.GetFirstPage(), q.ErrDescription);
        // 5 rows at 2 a page make 3 pages. The first page has 2 records, and because the order is
        // descending it starts with 18205.
        Assert.Equal((5, 3, 1, 2), (q.TotalRecordCount, q.PageCount, q.PageNo, q.RecordNum));
        Assert.Equal(("Query 5", "Q5"), (q.GetFldText("FuncName"), q.GetFldValue<string>("Upper")));
        // GetOneMorePage appends the next page, so RecordNum reaches 4 (18205, 18204, 18203,
        // 18202) and index 3 is 18202.
        Assert.True(q.GetOneMorePage());
        Assert.Equal((2, 4), (q.PageNo, q.RecordNum));
        Assert.Equal(18202, q.GetFldValue<int>("FuncId", 3));
        // A page beyond the last is expected to fall back to page 3, which holds just 18201.
        Assert.True(q.GetPage(9));
        Assert.Equal((3, 1, 18201), (q.PageNo, q.RecordNum, q.GetFldValue<int>("FuncId")));

        var j = new DBQry();
        j.Connect(Db.St);
        j.SetTableName("ES_MbFunc");
        // An inner join on ListId: only 18202 and 18204 have a matching ES_MbList row, so 18201
        // drops out.
        j.AddJoinTable("ES_MbList", "ListId");
        j.AddField("FuncId", ESDataTypes.Int);
        j.SetFilterIn("FuncId", "18201,18202,18204");
        Assert.True(j.GetList(), j.ErrDescription);
        // The rows are sorted before they are compared, since the join sets no order.
        Assert.Equal(new[] { 18202, 18204 }, Enumerable.Range(0, j.RecordNum).Select(i => j.GetFldValue<int>("FuncId", i)).OrderBy(x => x));
        Assert.Contains("inner join ES_MbList on ES_MbList.ListId=ES_MbFunc.ListId", j.FromPart);

        // Joining the same table twice throws, and so does a join through a table the query does
        // not contain.
        Assert.Throws<ESProgException>(() => j.AddJoinTable("ES_MbList", "ListId"));
        Assert.Throws<ESProgException>(() => j.AddJoinTable("ES_MbPage", "PageId", "ES_Nowhere"));
        // The system field names come from the enum, and a value outside it gives an empty string.
        Assert.Equal(("ExcelServerRCID", "ExcelServerWIID", ""), (DBPub.GetSysFldName(CESEnum_SysFld.sysRcId), DBPub.GetSysFldName(CESEnum_SysFld.sysWiId), DBPub.GetSysFldName((CESEnum_SysFld)99)));
    }

    [Fact]
    public void GenericQueryReportsAMissingTableAndForgetsItsFilterWhenCleared()
    {
        var bad = new DBQry();
        bad.Connect(Db.St);
        bad.SetTableName("ES_NoSuchTable");
        bad.AddField("Id", ESDataTypes.Int);
        // A missing table makes GetList return false and set a nonzero ErrNumber.
        Assert.False(bad.GetList());
        Assert.NotEqual(0, bad.ErrNumber);

        var q = new DBQry();
        q.Connect(Db.St);
        q.SetTableName("ES_MbFunc");
        q.AddField("FuncId", ESDataTypes.Int);
        // The two-argument SetFilter is expected to match FuncId equal to -1, which finds no rows.
        q.SetFilter("FuncId", -1);
        Assert.True(q.GetList());
        Assert.Equal(0, q.RecordNum);
        // After ClearFilterAndOrder only the new filter applies, so rows with a FuncId above 0
        // come back.
        q.ClearFilterAndOrder();
        q.SetFilter("FuncId", 0, ">");
        Assert.True(q.GetList());
        Assert.True(q.RecordNum > 0);
    }

    [Fact]
    public void TheProposedFunctionNumberFollowsTheHighestOne()
    {
        Db.Exec("insert into ES_MbFunc (FuncId, FuncNo, FuncName) values (18301, 'ZZ0099', 'a18 last')");
        var core = new ESMbCore20(Db.St, "");
        // The proposal follows the highest number: "ZZ0099" gives "ZZ0100", and the numeric part
        // keeps its width of four digits.
        Assert.Equal("ZZ0100", core.RecommandNo());
        Assert.False(core.ErrInfo.HasError());
        Db.Exec("delete from ES_MbFunc where FuncId = 18301");
    }

    [Fact]
    public void ToDoPagesAndItemsOfAUserOnThePhone()
    {
        // The process set up by the work-list tests supplies the templates, users and work items
        // used below.
        var p = new WeChatAndWorkListTests.Proc();
        var list = new MbTodoList(Db.St);
        // Page 1 for this pair, with no filters, is expected to hold one record whose WiId is the
        // fixture's work item.
        Assert.True(list.GetPage(p.T2, p.U2, 1, "", ""), list.ErrDescription);
        Assert.Equal(p.Wi2, list.GetFldText("WiId"));
        Assert.Equal(1, list.RecordNum);
        var none = new MbTodoList(Db.St);
        // The other pair with the same user lists nothing, but the call still succeeds.
        Assert.True(none.GetPage(p.T1, p.U2, 1, "", ""));
        Assert.Equal(0, none.RecordNum);
        Assert.True(new MbTodoList(Db.St).GetOne(p.Wi2));
        Assert.False(new MbTodoList(Db.St).GetOne("nosuchwi"));
        Assert.NotNull(new MbTodoList(Db.St).GetDoingList(p.U1));
    }

    [Fact]
    public void AKpiIsStoredUnderItsNumberedTitleWithItsItemsAndDeleted()
    {
        var repo = new MbKpiRepository(Db.St);
        // A plain table with a Qty column and the rows 2 and 5.
        RuleTests.DataTable("a18_kpi", "Qty", "");
        Db.Exec("insert into a18_kpi (Qty) values (2), (5)");
        var kpi = new MbKpi { RtId = "rt_a18kpi", Title = "Sales", ChartType = "bar", Dts = "a18_kpi" };
        kpi.Items.Add(new MbKpiItem { FldId = 1, ItemType = 1, StaticType = 1, OrdNum = 1, FullName = "a18_kpi.Qty", BaseType = 2 });
        Assert.True(repo.Save(ref kpi), repo.ErrDescription);
        MbKpi read = new MbKpiRepository(Db.St).GetOne(kpi.KPId);
        // GetData returns 7 here, the sum of the rows 2 and 5.
        Assert.Equal(7, repo.GetData(read).get_fieldsInt(0));
        // Saving again is expected to number the title, which then reads "Sales" followed by the
        // KPI's id.
        Assert.True(repo.Save(ref read), repo.ErrDescription);
        Assert.Equal("Sales" + kpi.KPId, read.Title);
        Assert.Equal("bar", read.ChartType);
        Assert.Single(new MbKpiRepository(Db.St).GetAll("rt_a18kpi"));
        Assert.Equal(1, Count("select count(*) from ES_MbKpiItem where KPId = " + kpi.KPId));
        Assert.True(new MbKpiRepository(Db.St).Delete(read));
        Assert.Empty(new MbKpiRepository(Db.St).GetAll("rt_a18kpi"));
        // A chart whose value names a field its table lacks has no query to store: the save fails.
        kpi = new MbKpi { RtId = "rt_a18kpi", Title = "Sales", ChartType = "bar", Dts = "a18_kpi" };
        kpi.Items.Add(new MbKpiItem { FldId = 1, ItemType = 1, StaticType = 1, OrdNum = 1, FullName = "a18_kpi.NoQty", BaseType = 2 });
        Assert.False(repo.Save(ref kpi));
        Assert.Empty(new MbKpiRepository(Db.St).GetAll("rt_a18kpi"));
    }

    [Fact]
    public void ATemplatesRecordsAreListedPageByPageOnThePhone()
    {
        cTmp x = TemplateJobTests.NewTmp("A18_Rc" + Pubfunc.RandomNumberStr(6));
        ESRtTable t = TemplateJobTests.NewTable(x, "A18_RcT" + Pubfunc.RandomNumberStr(6), true, "Qty");
        for (int i = 1; i <= 3; i++)
        {
            Db.Exec($"insert into {t.Name} (Qty, ExcelServerRtId, ExcelServerRcId, ExcelServerRn) values ({i * 10}, '{x.RtId}', '{x.RtId}r{i}', 1)");
            // Records r1 and r2 have state 1, and r3 has state 0, which is not listed.
            Db.Exec($"insert into ES_RepCase(RcId, RtId, State, WiId, HidState, LockState, LockDeleteState) values ('{x.RtId}r{i}', '{x.RtId}', {(i == 3 ? 0 : 1)}, '', 0, 0, 0)");
        }
        // The user may read the template; the portal takes its tables with the user's rights on them.
        TemplateTests.Grant(x.RtId, Db.St.loginInfo.userId, "R");
        var tables = new ESCore3.ESRtTableRepo();
        tables.Connect(Db.St);
        ESRtTables tabs = tables.GetRtTablesOnRt(x.RtId);
        CESTypeConnState st = Db.St;
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st);
        var acl = new cUserTmpAcl();
        Assert.True(m.GetBenchTmpTable_auth(ref tabs, ref acl, x.RtId, st.loginInfo.userId, new ESCore3.CESType_UserOption()), m.ErrDescription);
        var list = new MbInventoryList { ShowType = Enum_MbInventoryShowType.Normal };
        list.Items.Add(new MbInventoryItem { TabId = t.Id, FldId = t.Fields.Item("Qty").Id });
        var core = new ESMbCore20(Db.St, "");
        // The last GetRepcases argument sets one record a page. The method writes the page, the
        // system field count, the page count and the row count back through the ref arguments.
        int page = 1, sysFlds = 0, pages = 0, rows = 0;
        // One record a page, newest first; the record not in force (state 0) is not listed.
        IESRecordset rs = core.GetRepcases(list, Db.St, x.RtId, tabs, ref page, "", false, ref sysFlds, ref pages, ref rows, 1);
        Assert.True(rs != null, core.ErrDescription);
        // Two records in force at one a page give two pages, and page 1 holds r2, the newest.
        Assert.Equal((2, 2, 1), (rows, pages, rs.rowCount));
        Assert.Equal((x.RtId + "r2", 20), (rs.get_fieldsText("_rcId"), rs.get_fieldsInt("F" + t.Fields.Item("Qty").Id)));
        // Asking for page 2 keeps page at 2 and returns r1. The Qty column is named "F" followed
        // by the field's id.
        page = 2;
        rs = core.GetRepcases(list, Db.St, x.RtId, tabs, ref page, "", false, ref sysFlds, ref pages, ref rows, 1);
        Assert.True(rs != null, core.ErrDescription);
        Assert.Equal((2, x.RtId + "r1", 10), (page, rs.get_fieldsText("_rcId"), rs.get_fieldsInt("F" + t.Fields.Item("Qty").Id)));
    }
}
