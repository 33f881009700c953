/*
 * Runs xUnit tests against one shared database, covering the repositories for access lists, menus,
 * banners, personal data filters, grid style and layout, portal resources, case-creation rights,
 * design hand-over, outer links and function maps. Most tests build their fixtures through three
 * helpers: NewBO stores a business object through ESBORepo, Grant makes a per-user entry, and
 * SetAcl writes entries and designers through cBORepo.UpdAcl. Each test then reads back through
 * the repository under test, or counts rows with Count. Each test uses its own user ids in the
 * 41xx range and its own object names, so the rows one test leaves do not match another test's
 * queries. A repository kept in a variable is there mainly so its ErrDescription can be shown when
 * an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using CLDBConfigSys;
using ESBase;
using ESCore.Controllers.SystemSetting;
using ESCore.Entity;
using ESCore3;
using ObraVan;
using Xunit;

/// <summary>
/// xUnit runs the tests of one collection one after another, so these tests never touch the shared
/// database at the same time.
/// </summary>
[Collection("db")]
public class AclAndMenuTests
{
    /// <summary>A business object stored through ESBORepo, as the repositories built on ES_BO store theirs.</summary>
    private static ESBO NewBO(string name, CESEnum_objType type = CESEnum_objType.objQry, int classId = 0)
    {
        // Save takes x by ref and fills in its ObjId, which every caller reads right after.
        // ClassId 0 leaves the object outside any class unless a test passes one, as the menu test
        // does with 4502.
        var x = new ESBO { ObjName = name, ObjType = type, ClassId = classId };
        ESBORepo repo = Db.Repo<ESBORepo>();
        // The second argument of Assert.True is the message xUnit shows when Save returns false.
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        return x;
    }

    /// <summary>
    /// Builds an entry with AuthBy = 1 for one UserId; r and c go into its R and C flags. For
    /// example, Grant(4121, true, true) is later found in ES_Acl as R = 1 and C = 1. The department
    /// entry in the replacement test uses AuthBy = 0 with a RoleId instead.
    /// </summary>
    private static cBOAci Grant(int userId, bool r = true, bool c = false) => new cBOAci { AuthBy = 1, UserId = userId, R = r, C = c };

    /// <summary>Sets the access list and the designers of object objId.</summary>
    private static void SetAcl(int objId, cBOAci[] acl, params int[] designers)
    {
        // bo carries only the object's id and the new lists. The replacement test shows that a
        // second UpdAcl replaces the earlier entries and designers rather than adding to them.
        var bo = new cBO { ObjId = objId, ObjId_0 = objId, ExistsInDB = true };
        foreach (cBOAci a in acl) bo.Acl.Add(a);
        // Designers are added under their id as text; they are what GetAllForDesigner and
        // GetAllOfDesigner find.
        foreach (int d in designers) bo.DesignAcl.Add(d.ToString(), new cBODesignAci { DesignerId = d, Dgn = true }, d);
        cBORepo repo = Db.Repo<cBORepo>();
        Assert.True(repo.UpdAcl(ref bo), repo.ErrDescription);
    }

    /// <summary>
    /// Runs sql on the named database (ESApp unless given) and returns the first field of the
    /// result as an int. The callers use it for counts and also to read single ids, such as a
    /// designer's UserId or a CreUId.
    /// </summary>
    private static int Count(string sql, string db = "ESApp") => Db.Query(sql, db).get_fieldsInt(0);

    [Fact]
    public void RegistryListsWhatAUserMayUseOrDesignAndSavesTheirOrder()
    {
        // User 4101 gets an entry on both objects and 4103 only on b. 4102 is a's only designer
        // and has no entry of its own.
        ESBO a = NewBO("j1 a"), b = NewBO("j1 b");
        SetAcl(a.ObjId, new[] { Grant(4101) }, 4102);
        SetAcl(b.ObjId, new[] { Grant(4101), Grant(4103) });

        // With OpType = -1 and a UserId, GetAll lists the objects that user has an entry on. 4103
        // therefore does not get a.
        cBOs mine = Db.Repo<cBORepo>().GetAll(new CESType_FilterObj { OpType = -1, UserId = 4101 });
        Assert.True(mine.ContainsId(a.ObjId) && mine.ContainsId(b.ObjId));
        Assert.False(Db.Repo<cBORepo>().GetAll(new CESType_FilterObj { OpType = -1, UserId = 4103 }).ContainsId(a.ObjId));
        // Only a has a designer, so 4102's designer list holds a alone.
        cBOs designed = Db.Repo<cBORepo>().GetAllForDesigner(new CESType_FilterObj { OpType = -1, UserId = 4102 });
        Assert.Equal(new[] { a.ObjId }, designed.Select(x => x.ObjId));

        // The order number is set on b as read through 4101's list, but it is read back through
        // 4103's list, so the stored number is seen by another user of b too.
        cBO bo = mine.ItemById(b.ObjId);
        bo.BoOrdNum = 7;
        var list = new cBOs();
        list.Add(bo);
        cBORepo repo = Db.Repo<cBORepo>();
        Assert.True(repo.UpdateOrder(list), repo.ErrDescription);
        Assert.Equal(7, Db.Repo<cBORepo>().GetAll(new CESType_FilterObj { OpType = -1, UserId = 4103 }).ItemById(b.ObjId).BoOrdNum);
        // Exactly one ES_Log row carries the object's name 'j1 b' as OpDesc after these steps.
        Assert.Equal(1, Count("select count(*) from ES_Log where OpDesc = 'j1 b'"));
        // An RtId with no template behind it gives an object whose RtId is "", not null.
        Assert.Equal("", Db.Repo<cBORepo>().GetOneByRtId("R-none").RtId);
    }

    [Fact]
    public void SavingAnAclReplacesItWithDepartmentsAndDesigners()
    {
        ESBO a = NewBO("acl a");
        SetAcl(a.ObjId, new[] { Grant(4111), Grant(4112) }, 4113);
        // The second UpdAcl replaces the first: one role-based entry covering departments 3 and 4,
        // and designer 4114 only.
        SetAcl(a.ObjId, new[] { new cBOAci { AuthBy = 0, RoleId = 9, DeptScope = 1, DeptIds = "3,4", R = true } }, 4114);
        Assert.Equal(1, Count("select count(*) from ES_Acl where ObjId = " + a.ObjId));
        // The entry's department list "3,4" is stored as one ES_AclDept row per department, hence
        // 2.
        Assert.Equal(2, Count("select count(*) from ES_AclDept where ObjId = " + a.ObjId));
        // Here Count reads the only designer's UserId, which shows that 4113 was dropped.
        Assert.Equal(4114, Count("select UserId from ES_DesignAcl where ObjId = " + a.ObjId));
        // GetOneByRtId finds an object through a template, so a template row pointing at a.ObjId
        // is added by hand.
        Db.Exec($"insert into ES_Tmp (RtId, ObjId, RtNo, RtName) values ('rt_a04acl', {a.ObjId}, 'A04ACL', 'acl a')");
        cBO read = Db.Repo<cBORepo>().GetOneByRtId("rt_a04acl", true);
        // The departments come back joined as text, "3,4", on the single entry.
        Assert.Equal("3,4", read.Acl.Single().DeptIds);
        // 4111 lost its entry in the replacement, so a no longer appears among its objects.
        Assert.False(Db.Repo<cBORepo>().GetAll(new CESType_FilterObj { OpType = -1, UserId = 4111 }).ContainsId(a.ObjId));
    }

    [Fact]
    public void PersonalRightsAreCopiedOnlyWhereTheTargetHasNone()
    {
        ESBO a = NewBO("copy a"), b = NewBO("copy b");
        // a has entries for 4121 (both flags) and 4122 (R false); b has an entry for 4121 only.
        SetAcl(a.ObjId, new[] { Grant(4121, true, true), Grant(4122, false) });
        SetAcl(b.ObjId, new[] { Grant(4121) });
        cBORepo repo = Db.Repo<cBORepo>();
        // Copies 4121's personal entries to each user in the comma list "4122,4123".
        Assert.True(repo.CopyUserAuthAssignPerson(4121, "4122,4123"), repo.ErrDescription);

        // 4122 already had an entry on a, so it keeps R = 0 and is not overwritten with 4121's R =
        // 1.
        Assert.Equal(1, Count($"select count(*) from ES_Acl where ObjId = {a.ObjId} and UserId = 4122 and R = 0"));
        // 4123 had no entry, so it receives a copy of 4121's entry with both flags set.
        Assert.Equal(1, Count($"select count(*) from ES_Acl where ObjId = {a.ObjId} and UserId = 4123 and R = 1 and C = 1"));
        // Entries on b are copied too, so b joins 4123's list.
        Assert.True(Db.Repo<cBORepo>().GetAll(new CESType_FilterObj { OpType = -1, UserId = 4123 }).ContainsId(b.ObjId));
        // 4129 is given no entries in this test; copying from it throws ESProgException instead of
        // returning false.
        Assert.Throws<ESProgException>(() => Db.Repo<cBORepo>().CopyUserAuthAssignPerson(4129, "4123"));
    }

    [Fact]
    public void PlainObjectRowsAreAddedReadUpdatedAndDeletedInTheCallersTransaction()
    {
        ESBO x = NewBO("plain", CESEnum_objType.objSmsQry);
        // Save filled in the new ObjId and ExistsInDB on the ref argument.
        Assert.NotEqual(0, x.ObjId);
        Assert.True(x.ExistsInDB);
        ESBO read = Db.Repo<ESBORepo>().GetOne(x.ObjId.ToString());
        Assert.Equal(CESEnum_objType.objSmsQry, read.ObjType);
        // The creator name is set by the repository, not by the test. admin is also the login that
        // the map test reads for the connected user.
        Assert.Equal("admin", read.CreUName);

        read.ObjName = "plain 2";
        ESBORepo repo = Db.Repo<ESBORepo>();
        // Save on an object that already exists updates that row, as the next read of the same
        // ObjId shows.
        Assert.True(repo.Save(ref read), repo.ErrDescription);
        Assert.Equal("plain 2", Db.Repo<ESBORepo>().GetOne(x.ObjId.ToString()).ObjName);

        // Delete given the caller's accessor works inside that accessor's transaction, so after
        // RollbackTrans the row is still there.
        IDBAccessor dba = DBHelper.CreateDba(Db.St);
        dba.BeginTrans();
        var del = new ESBORepo();
        del.Connect(Db.St);
        Assert.True(del.Delete(x.ObjId, dba), del.ErrDescription);
        dba.RollbackTrans();
        Assert.NotNull(Db.Repo<ESBORepo>().GetOne(x.ObjId.ToString()));
        // With a fresh accessor and no transaction begun, the delete stays, and GetOne then gives
        // null.
        Assert.True(Db.Repo<ESBORepo>().Delete(x.ObjId, DBHelper.CreateDba(Db.St)));
        Assert.Null(Db.Repo<ESBORepo>().GetOne(x.ObjId.ToString()));
    }

    [Fact]
    public void MenusShowTheObjectsAUserMayUseUnderTheirClasses()
    {
        // Two classes: 4502 'sub' under 4501 'top'.
        Db.Exec("insert into ES_TmpClass(ClassId, SuperId, ClassName, OrdNum) values (4501, 0, 'top', 1), (4502, 4501, 'sub', 1)");
        // ES_p_AdjustClassPath fills each class's FullName from its parents, joined with '-',
        // giving 'top-sub' for 4502.
        Db.Exec("select ES_p_AdjustClassPath(0, '-')");
        Assert.Equal("top-sub", Db.Query("select FullName from ES_TmpClass where ClassId = 4502").get_fieldsText(0));
        ESBO q = NewBO("menu q", CESEnum_objType.objQry, 4502), r = NewBO("menu r", CESEnum_objType.objQry, 4502);
        // q has entries for 4131 and 4132 and designer 4133. r has an entry only for 4131, with R
        // false and C true.
        SetAcl(q.ObjId, new[] { Grant(4131), Grant(4132) }, 4133);
        SetAcl(r.ObjId, new[] { Grant(4131, false, true) });

        cMenuRepo menus = Db.Repo<cMenuRepo>();
        cMenus m = menus.GetAll(4131);
        // GetAll gives null on failure, so null is tested here with ErrDescription as the message.
        Assert.True(m != null, menus.ErrDescription);
        // The two class items (type M) come first. The two objects follow in no fixed order, hence
        // the sort, which gives types OC and OR.
        Assert.Equal(new[] { "M", "M" }, m.Take(2).Select(i => i.ItmType));
        Assert.Equal(new[] { "OC", "OR" }, m.Skip(2).Select(i => i.ItmType).OrderBy(t => t));
        // An object item carries its class's FullName as MenuPath. A class item is keyed "M" plus
        // its class id, and M4502's Menu is the top class's name.
        Assert.Equal("top-sub", m.Item(q.ObjId.ToString()).MenuPath);
        Assert.Equal("top", m.Item("M4502").Menu);

        // Given the list "4131,4132", q is the only object item, although r appears for 4131
        // alone.
        Assert.Equal(new[] { q.ObjId.ToString() }, Db.Repo<cMenuRepo>().GetAll("4131,4132").Where(i => i.ItmType != "M").Select(i => i.Id));
        // The logo is a temp file with two known bytes, so the icon returned with withIcon can be
        // checked by its content.
        string logo = Path.GetTempFileName();
        File.WriteAllBytes(logo, new byte[] { 9, 8 });
        var bn = new cESBanner { BannerName = "menu bn" };
        bn.BaseObj.LogoPath = logo;
        bn.Items.Add(new cESBannerItem { ObjId = q.ObjId, ObjName = q.ObjName, IsStart = true });
        Assert.True(Db.Repo<cESBannerRepo>().Add(ref bn));
        // The banner gets its own entry for 4131, and it is then found among 4131's items under
        // its BannerId.
        SetAcl(bn.BannerId, new[] { Grant(4131) });
        CESType_ESMenuItem icon = Db.Repo<cMenuRepo>().GetAll(4131, withIcon: true).Item(bn.BannerId.ToString());
        // The icon comes back as a file holding the logo's bytes 9, 8.
        Assert.Equal(new byte[] { 9, 8 }, File.ReadAllBytes(icon.IconPath));
        // With bannerId, the menu holds only that banner's items: here the one item q, marked as
        // start.
        CESType_ESMenuItem onBanner = Db.Repo<cMenuRepo>().GetAll(4131, bannerId: bn.BannerId).Single();
        Assert.True(onBanner.ObjId == q.ObjId && onBanner.IsStart);

        // 4133 designs q only. Its Path lists the class ids from the top between dots,
        // ".4501.4502.".
        CESType_ESMenuItem d = Db.Repo<cMenuRepo>().GetAllOfDesigner(4133).Single();
        Assert.Equal("menu q", d.Name);
        Assert.Equal(".4501.4502.", d.Path);
        // With the second argument true, the same designer gets an empty list.
        Assert.Empty(Db.Repo<cMenuRepo>().GetAllOfDesigner(4133, true));

        // The to-do tree: per task of a template, the user's open items, under the template's class.
        ESBO t = NewBO("menu t", CESEnum_objType.objRt, 4502);
        // Template t of class 4502, with one task 4511 named 'Approve'.
        Db.Exec($"insert into ES_Tmp(RtId, ObjId, RtNo, RtName) values ('rt_a04m', {t.ObjId}, 'A04M', 'menu t'); insert into ES_WfTask(TId, RtId, TName) values (4511, 'rt_a04m', 'Approve')");
        // One case of the template whose work item waits at task 4511, open for 4131 and already
        // read (HaveRead 1).
        Db.Exec("insert into ES_RepCase(RcId, RtId) values ('rc_a04m', 'rt_a04m'); insert into ES_WorkItem(WiId, RcId, TId) values ('wi_a04m', 'rc_a04m', 4511);"
            + "insert into ES_WiTodo(WiId, UserId, HaveRead) values ('wi_a04m', 4131, 1)");
        menus = Db.Repo<cMenuRepo>();
        // The ?. lets a null result fail the next assertion, showing ErrDescription, instead of
        // throwing.
        CESType_ESMenuItem task = menus.GetWiTree(4131, CESEnum_wiState.wiState_All)?.Single();
        Assert.True(task != null, menus.ErrDescription);
        // The item id joins the RtId and the task id as "rt_a04m/4511-0". Path holds the
        // template's name, MenuIdPath the class ids, and MenuPath "1".
        Assert.Equal(new[] { "rt_a04m/4511-0", "Approve", "menu t", ".4501.4502.", "1" }, new[] { task.Id, task.Name, task.Path, task.MenuIdPath, task.MenuPath });
    }

    [Fact]
    public void BannersAreKeptWithTheirItemsOrderedAndShownToWhoMaySeeThem()
    {
        ESBO o1 = NewBO("bn obj 1"), o2 = NewBO("bn obj 2");
        var a = new cESBanner { BannerName = "bn a" };
        a.Items.Add(new cESBannerItem { ObjId = o1.ObjId, ObjName = o1.ObjName, IsStart = true });
        cESBannerRepo repo = Db.Repo<cESBannerRepo>();
        Assert.True(repo.Add(ref a), repo.ErrDescription);
        var b = new cESBanner { BannerName = "bn b" };
        Assert.True(Db.Repo<cESBannerRepo>().Add(ref b));
        // Each new banner's OrdNo is one past the last one added, so b follows a.
        Assert.Equal(a.OrdNo + 1, b.OrdNo);

        cESBanner read = Db.Repo<cESBannerRepo>().GetOne(a.BannerId);
        Assert.Equal("bn a", read.BannerName);
        // The one item is read back with IsStart kept.
        Assert.True(read.Items.Single().IsStart);
        read.BannerName = "bn a2";
        read.Items.Add(new cESBannerItem { ObjId = o2.ObjId, ObjName = o2.ObjName });
        repo = Db.Repo<cESBannerRepo>();
        // Update both renames the banner and adds o2 as a second item. The new name is also read
        // back as BaseObj.Name.
        Assert.True(repo.Update(ref read), repo.ErrDescription);
        read = Db.Repo<cESBannerRepo>().GetOne(a.BannerId);
        Assert.Equal("bn a2", read.BaseObj.Name);
        // The items are sorted by id here because their order on reading is not asserted.
        Assert.Equal(new[] { o1.ObjId, o2.ObjId }, read.Items.Select(i => i.ObjId).OrderBy(i => i));

        SetAcl(a.BannerId, new[] { Grant(4141) });
        // b gets no entries, only designer 4142.
        SetAcl(b.BannerId, new cBOAci[0], 4142);
        // GetAll lists the banner 4141 has an entry on, and GetDgnAll the one 4142 designs; each
        // gives exactly one banner here.
        Assert.Equal(new[] { a.BannerId }, Db.Repo<cESBannerRepo>().GetAll(0, 4141).Select(x => x.BannerId));
        Assert.Equal(new[] { b.BannerId }, Db.Repo<cESBannerRepo>().GetDgnAll(0, 4142).Select(x => x.BannerId));

        // SetOrder takes banner ids in the order wanted, so putting b first gives b a smaller
        // OrdNo than a.
        Assert.True(Db.Repo<cESBannerRepo>().SetOrder(b.BannerId + "," + a.BannerId));
        Assert.True(Db.Repo<cESBannerRepo>().GetOne(b.BannerId).OrdNo < Db.Repo<cESBannerRepo>().GetOne(a.BannerId).OrdNo);
        // A list naming an id with no banner (-1) makes SetOrder fail.
        Assert.False(Db.Repo<cESBannerRepo>().SetOrder(b.BannerId + ",-1"));

        Assert.True(Db.Repo<cESBannerRepo>().Delete(a.BannerId));
        // After Delete, GetOne gives an empty banner with BannerId 0, not null, and the banner's
        // items and ACL rows are gone too.
        Assert.Equal(0, Db.Repo<cESBannerRepo>().GetOne(a.BannerId).BannerId);
        Assert.Equal(0, Count("select count(*) from ES_BannerItem where BannerId = " + a.BannerId));
        Assert.Equal(0, Count("select count(*) from ES_Acl where ObjId = " + a.BannerId));
        // Deleting id 0 returns false.
        Assert.False(Db.Repo<cESBannerRepo>().Delete(0));
    }

    [Fact]
    public void ABannerNameIsUniqueOnAddAndOnRename()
    {
        var a = new cESBanner { BannerName = "bn dup" };
        Assert.True(Db.Repo<cESBannerRepo>().Add(ref a));
        var again = new cESBanner { BannerName = "bn dup" };
        cESBannerRepo repo = Db.Repo<cESBannerRepo>();
        // A second Add with a name already used fails and sets ErrDescription.
        Assert.False(repo.Add(ref again));
        Assert.NotEqual("", repo.ErrDescription);

        var b = new cESBanner { BannerName = "bn other" };
        Assert.True(Db.Repo<cESBannerRepo>().Add(ref b));
        cESBanner read = Db.Repo<cESBannerRepo>().GetOne(b.BannerId);
        read.BannerName = "bn dup";
        repo = Db.Repo<cESBannerRepo>();
        // Renaming b to the taken name fails as well, and b keeps its stored name.
        Assert.False(repo.Update(ref read));
        Assert.Equal("bn other", Db.Repo<cESBannerRepo>().GetOne(b.BannerId).BannerName);
    }

    [Fact]
    public void PersonalDataFiltersAreSavedListedAndDeleted()
    {
        cDataFilterRepo repo = Db.Repo<cDataFilterRepo>();
        var f = new CESType_DataFilter { RtId = "R4151", UserId = 4151, FilterName = "df mine", DataFilter = "<f/>", TvType = 1 };
        // SetDataFilter gives f a new DfId on insert; the later call with that id updates the same
        // filter.
        Assert.True(repo.SetDataFilter(ref f), repo.ErrDescription);
        Assert.NotEqual(0, f.DfId);
        var list = new ESDataFilters();
        list.Add(new CESType_DataFilter { RtId = "R4151", UserId = 4151, FilterName = "df tmp", TvType = 0 });
        // Save takes the list by ref and fills in each DfId, which the deletion below uses through
        // list[0].
        Assert.True(Db.Repo<cDataFilterRepo>().Save(ref list));

        // With the extra arguments 0, 0, false, GetAll returns only "df mine" (TvType 1); with its
        // defaults it returns only "df tmp" (TvType 0).
        Assert.Equal(new[] { "df mine" }, Db.Repo<cDataFilterRepo>().GetAll(4151, "R4151", -1, 0, 0, false).Select(x => x.FilterName));
        Assert.Equal(new[] { "df tmp" }, Db.Repo<cDataFilterRepo>().GetAll(4151, "R4151", -1).Select(x => x.FilterName));
        // GetFilters returns the stored filter text by id; after deletion it gives "" rather than
        // null.
        Assert.Equal("<f/>", Db.Repo<cDataFilterRepo>().GetFilters(f.DfId));

        f.FilterDesc = "changed";
        Assert.True(Db.Repo<cDataFilterRepo>().SetDataFilter(ref f));
        Assert.Equal("changed", Db.Repo<cDataFilterRepo>().GetDataFilter(f.DfId).FilterDesc);
        // ExistsName with id 0 finds the name on any filter. Passing f's own id leaves f out, so
        // the same name gives false.
        Assert.True(Db.Repo<cDataFilterRepo>().ExistsName(0, "df mine"));
        Assert.False(Db.Repo<cDataFilterRepo>().ExistsName(f.DfId, "df mine"));

        // DeleteFilters takes a comma list of ids, here both filters at once.
        Assert.True(Db.Repo<cDataFilterRepo>().DeleteFilters(f.DfId + "," + list[0].DfId));
        Assert.Null(Db.Repo<cDataFilterRepo>().GetDataFilter(f.DfId));
        Assert.Equal("", Db.Repo<cDataFilterRepo>().GetFilters(f.DfId));
    }

    [Fact]
    public void GridStyleIsSavedAsOneCustomStyleAndBuiltInsComeBack()
    {
        // Each step uses a fresh repository connected to Db.St.
        DataGridStyleRepo Styles()
        {
            var r = new DataGridStyleRepo();
            r.Connect(Db.St);
            return r;
        }
        // ToResume brings back the built-in style, whose Id is 1.
        Assert.True(Styles().ToResume());
        Assert.Equal(1, Styles().ReturnValue().Id);

        DataGridStyleRepo repo = Styles();
        // Save keeps a custom style named "defineSelf". The second Save updates it under the same
        // Id instead of adding another, leaving one ES_WebStyle row with builtIn = 0 in ESSystem.
        Assert.True(repo.Save(new DataGridStyle { TitBackColor = "#112233", TitHeight = 20, CInRowNum = 5 }), repo.ErrDescription);
        DataGridStyle s = Styles().ReturnValue();
        Assert.Equal("defineSelf", s.Name);
        Assert.Equal("#112233", s.TitBackColor);
        Assert.Equal(20, s.TitHeight);
        Assert.True(Styles().Save(new DataGridStyle { TitBackColor = "#445566" }));
        Assert.Equal(s.Id, Styles().ReturnValue().Id);
        Assert.Equal("#445566", Styles().ReturnValue().TitBackColor);
        Assert.Equal(1, Count("select count(*) from ES_WebStyle where builtIn = 0", "ESSystem"));

        // ToResume removes the custom row again and the built-in style with Id 1 is current.
        Assert.True(Styles().ToResume());
        Assert.Equal(1, Styles().ReturnValue().Id);
        Assert.Equal(0, Count("select count(*) from ES_WebStyle where builtIn = 0", "ESSystem"));

        // With Flag set to 0 on every row, Save fails with ErrNumber 33400, while ToResume still
        // succeeds afterwards.
        Db.Exec("update ES_WebStyle set Flag = 0", "ESSystem");
        repo = Styles();
        Assert.False(repo.Save(new DataGridStyle()));
        Assert.Equal(33400, repo.ErrNumber);
        Assert.True(Styles().ToResume());
    }

    [Fact]
    public void GridLayoutOfAUserIsRememberedPerTemplateAndQuery()
    {
        // ES_UserOption and its row belong to the user; made here when the users' schema is not in yet.
        Db.Exec("create table if not exists ES_UserOption (UserId int primary key, GridLayout text)");
        // GetInfo and Save below both work on this row of user 4161.
        Db.Exec("insert into ES_UserOption(UserId) values (4161)");
        var g = new ESGridLayout();
        g.Connect(Db.St);
        Assert.True(g.GetInfo(4161), g.ErrDescription);
        // The layout is kept per template (R1) and per query (Q1): a main height, field widths
        // under "5", query field widths, and one tree width.
        g.SetMainHeight("R1", "rt", "120.5");
        g.SetRtFldWidth("R1", "5", "dt", "7", "f7", "80");
        g.SetRtFldWidth("R1", "5", "dt", "8", "f8", "90");
        g.SetQryFldName("Q1", "3", "c", "55");
        g.treeWidth = 200;
        Assert.True(g.Save(4161), g.ErrDescription);

        var h = new ESGridLayout();
        h.Connect(Db.St);
        Assert.True(h.GetInfo(4161));
        // The height 120.5 comes back as a number; a template with no height stored (R2) gives 0.
        Assert.Equal(120.5, h.GetMainHeight("R1"));
        Assert.Equal(0, h.GetMainHeight("R2"));
        Assert.Equal(200, h.treeWidth);
        string ids = "", ws = "", names = "";
        // Fields set one at a time come back as comma lists in the order they were set: ids 7,8,
        // widths 80,90, names f7,f8.
        Assert.True(h.GetRtFldWidth("R1", "5", ref ids, ref ws, ref names));
        Assert.Equal(("7,8", "80,90", "f7,f8"), (ids, ws, names));
        Assert.True(h.GetQryFldName("Q1", ref ids, ref ws));
        Assert.Equal(("3", "55"), (ids, ws));
        // A query with nothing stored still returns true, with ids empty.
        Assert.True(h.GetQryFldName("Q2", ref ids, ref ws));
        Assert.Equal("", ids);
    }

    [Fact]
    public void PortalResourcesAreKeptWithTheirPictureAndOrder()
    {
        string img = Path.GetTempFileName();
        // The picture is a temp file of three bytes, compared by content after it is read back.
        File.WriteAllBytes(img, new byte[] { 1, 2, 3 });
        var repo = new ResBlogRepo(Db.St);
        var b = new ResBlog { Title = "rb second", OrdNum = 2, Img = img, Body = "text" };
        Assert.True(repo.Save(b), repo.ErrDescription);
        Assert.True(b.ExistsInDB);
        // A second resource with OrdNum 1 and no picture.
        Assert.True(new ResBlogRepo(Db.St).Save(new ResBlog { Title = "rb first", OrdNum = 1 }));

        ResBlog read = new ResBlogRepo(Db.St).GetOne(b.ResId);
        Assert.Equal("text", read.Body);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(read.Img));
        var all = new ResBlogRepo(Db.St).GetAll().Where(x => x.Title.StartsWith("rb ")).Select(x => x.Title);
        // The two come back as "rb first" then "rb second", although "rb first" was saved second.
        Assert.Equal(new[] { "rb first", "rb second" }, all);

        read.Title = "rb changed";
        // The resource is saved again with Img "", and only its new title is checked.
        read.Img = "";
        Assert.True(new ResBlogRepo(Db.St).Save(read));
        Assert.Equal("rb changed", new ResBlogRepo(Db.St).GetOne(b.ResId).Title);
        Assert.True(new ResBlogRepo(Db.St).Delete(b.ResId));
        // After Delete, GetOne may give null or an empty resource; ?. with ?? 0 accepts either.
        Assert.Equal(0, new ResBlogRepo(Db.St).GetOne(b.ResId)?.ResId ?? 0);
    }

    [Fact]
    public void AUserMayCreateCasesOfATemplateOnlyWhenAnEntryLetsHim()
    {
        ESBO bo = NewBO("a04 form", CESEnum_objType.objRt);
        // A template row for the object, so it can be found by its number A04C, its id rt_a04c or
        // its name.
        Db.Exec($"insert into ES_Tmp (RtId, ObjId, RtNo, RtName) values ('rt_a04c', {bo.ObjId}, 'A04C', 'a04 form')");
        // User 1 gets both flags and user 2 only R.
        SetAcl(bo.ObjId, new[] { Grant(1, true, true), Grant(2, true, false) });
        string rtId = "";
        cUserTmpAcl acl = null;
        cACMgr mgr = Db.Repo<cACMgr>();
        // Looked up by number, user 1 may create; rtId is filled with the template's id.
        Assert.True(mgr.UserCanNewCase(CESEnum_KeyName.esByNo, "A04C", 1, ref rtId, ref acl), mgr.ErrDescription);
        Assert.Equal("rt_a04c", rtId);
        // User 2's entry has C false, so the answer is no and the acl returned has create false.
        Assert.False(Db.Repo<cACMgr>().UserCanNewCase(CESEnum_KeyName.esById, "rt_a04c", 2, ref rtId, ref acl));
        Assert.False(acl.create);
        // A name that matches no template gives false.
        Assert.False(Db.Repo<cACMgr>().UserCanNewCase(CESEnum_KeyName.esbyname, "no such form", 1, ref rtId, ref acl));

        // Documents of a Word template: an entry's CreateWord right lets the user make them.
        ESBO word = NewBO("a04 word", CESEnum_objType.objWord);
        Db.Exec($"insert into ES_TmpWord (RtId, ObjId, RtNo, RtName) values ('rt_a04w', {word.ObjId}, 'A04W', 'a04 word')");
        // The entry is inserted by hand with a fresh AuthId from GetSysId and CreateWord = 1, for
        // user 1 only.
        Db.Exec($"insert into ES_Acl (AuthId, ObjId, AuthBy, UserId, R, CreateWord) values ({DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdAuthId)}, {word.ObjId}, 1, 1, 1, 1)");
        mgr = Db.Repo<cACMgr>();
        Assert.True(mgr.UserCanNewWord(CESEnum_KeyName.esByNo, "A04W", 1, ref rtId), mgr.ErrDescription);
        Assert.Equal("rt_a04w", rtId);
        // User 2 has no entry on the Word template, so the answer is false.
        Assert.False(Db.Repo<cACMgr>().UserCanNewWord(CESEnum_KeyName.esbyname, "a04 word", 2, ref rtId));
    }

    [Fact]
    public void DesignOfStandardsAndDomainsIsHandedOverAndTheGiversRecentListCleared()
    {
        var users = Db.Repo<ESUserRepo>();
        var to = new ESUser { Name = "Heir", Login = "a04heir" };
        // The heir is a new user; Save fills in to.Id.
        Assert.True(users.Save(ref to), users.ErrDescription);
        Db.Exec("insert into ES_FillStd (StdId, StdName, CreUId) values (9401, 'a04 std', 1)");
        Db.Exec("insert into ES_URecent (UserId, RecType, RecNo) values (1, 'T', 1)");
        cACMgr mgr = Db.Repo<cACMgr>();
        // The XML names the standards to hand over in sStdIds. Afterwards standard 9401's creator
        // is the heir, and user 1's rows in ES_URecent are gone.
        Assert.True(mgr.HandOverDesign(1, to.Id, false, "<x sStdIds=\"9401\"/>"), mgr.ErrDescription);
        Assert.Equal(to.Id, Count("select CreUId from ES_FillStd where StdId = 9401"));
        Assert.Equal(0, Count("select count(*) from ES_URecent where UserId = 1"));
        Assert.True(Db.Repo<cACMgr>().HandOverDesign(1, 999999));   // no such heir: nothing to hand over
    }

    [Fact]
    public void OuterLinksAreKeptWithTheRolesThatSeeThem()
    {
        var link = new ESOuterLink { Name = "a04 portal", Url = "http://127.0.0.1/p", IfShow = true };
        // One role entry: role 2 in all departments.
        link.Acl.Add(new CESType_OuterLinkAci { RoleId = 2, AllDept = true });
        ESOuterLinkRepo repo = Db.Repo<ESOuterLinkRepo>();
        Assert.True(repo.Add(link), repo.ErrDescription);
        // GetOne takes a name here and an id further down.
        ESOuterLink read = Db.Repo<ESOuterLinkRepo>().GetOne("a04 portal");
        Assert.Equal(link.Id, read.Id);
        Assert.Equal("http://127.0.0.1/p", read.Url);
        Assert.Equal(2, Db.Repo<ESOuterLinkRepo>().GetAcl(link.Id).Single().RoleId);
        read.Url = "http://127.0.0.1/q";
        Assert.True(Db.Repo<ESOuterLinkRepo>().Update(read));
        Assert.Equal("http://127.0.0.1/q", Db.Repo<ESOuterLinkRepo>().GetOne(link.Id).Url);
        read.Acl.Clear();   // taking away every role leaves the link with no rules
        Assert.True(Db.Repo<ESOuterLinkRepo>().Update(read));
        Assert.Empty(Db.Repo<ESOuterLinkRepo>().GetAcl(link.Id));
        // A link left with no rules is still listed by GetAll.
        Assert.Contains(Db.Repo<ESOuterLinkRepo>().GetAll(), l => l.Id == link.Id);
        Assert.True(Db.Repo<ESOuterLinkRepo>().Delete(link.Id));
        // Delete also removes the link's role rows.
        Assert.Equal(0, Count("select count(*) from ES_OuterLinkAcl where LinkId = " + link.Id));
    }

    [Fact]
    public void FunctionMapsAreStoredReadAndDeleted()
    {
        var map = new cESMap { MapName = "a04 map", MapSpec = "<map><n id='1'/></map>" };
        map.BaseObj.Name = "a04 map";
        cESMapRepo repo = Db.Repo<cESMapRepo>();
        Assert.True(repo.Add(ref map), repo.ErrDescription);
        cESMap read = Db.Repo<cESMapRepo>().GetOne(map.MapId);
        Assert.Equal("a04 map", read.MapName);
        // The spec is stored as XML and comes back re-serialized: the single quotes become double
        // quotes and the empty element ends in " />".
        Assert.Equal("<map><n id=\"1\" /></map>", read.MapSpec);
        // UpdateProp writes the background settings with the name.
        read.BGColor = 255;
        Assert.True(repo.UpdateProp(read), repo.ErrDescription);
        Assert.Equal(255, Db.Repo<cESMapRepo>().GetOne(map.MapId).BGColor);
        // A link's parameters take the user's values; one the profile leaves empty (no mobile phone) gives "".
        Db.Exec("update ES_User set MobilePhone = null where UserId = 1");
        string spec = "";
        CESTypeConnState st = Db.St;
        st.loginInfo.sesId = "";
        repo.Connect(st);
        // The placeholders are replaced inside the text, leaving the names and the & as they are,
        // so "u=<vUserLogin>&m=<vUserMobilePhone>" becomes "u=admin&m=".
        Assert.True(repo.MakeParam("u=<vUserLogin>&m=<vUserMobilePhone>", ref spec), repo.ErrDescription);
        Assert.Equal("u=admin&m=", spec);

        Assert.True(Db.Repo<cESMapRepo>().Delete(map.MapId));
        // After Delete, no ES_FuncMap row has the map's id.
        Assert.Equal(0, Count("select count(*) from ES_FuncMap where MapId = " + map.MapId));
    }
}
