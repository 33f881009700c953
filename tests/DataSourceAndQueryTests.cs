/*
 * Integration tests for view-class folders, outside data sources and their link servers, native
 * table and column listing, task plans, SQL views, saved queries, query notices, memos, the
 * server's due-task run and database function calls. Each test sets up rows through a repository
 * or through raw SQL sent with the Db helper. It then checks results with repository return
 * values, ErrNumber and Count. Most steps take a freshly connected repository, so each ErrNumber
 * checked comes from the one instance that made the failing call. The raw SQL uses PostgreSQL
 * syntax such as ::float, interval, $$-quoted function bodies and generate_series.
 */
using System;
using System.Linq;
using ESCore.BO;
using ESCore3;
using ESCore.Entity;
using ObraVan;
using Xunit;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other. That matters here because
/// several tests reuse fixed ids such as 9130 to 9133 and shared rows in the system tables.
/// </summary>
[Collection("db")]
public class DataSourceAndQueryTests
{
    /// <summary>
    /// Gives a new data-source repository connected with the shared connection state Db.St. Tests
    /// call it again for each step, so every call starts with empty error fields.
    /// </summary>
    private static ESDataSourceRepo DsRepo()
    {
        var r = new ESDataSourceRepo();
        r.Connect(Db.St);
        return r;
    }

    /// <summary>
    /// Runs sql on database db (ESApp unless given) and returns the first field of the result as an
    /// int. It serves both count(*) queries and single-value reads such as a view's ClassId.
    /// </summary>
    private static int Count(string sql, string db = "ESApp") => Db.Query(sql, db).get_fieldsInt(0);

    /// <summary>A source reached through a link server of its name: a SQL Server (DbmsType None) on this very server.</summary>
    private static cESDataSource Linked(string name, string db = "ESApp") => new cESDataSource
    {
        Name = name, DsType = CESEnum_DsType.ForeignDB, DbmsType = DBMSTypes.None, DataSrc = "127.0.0.1", Port = DBHelper.Settings.dbPort,
        Db = db, UId = "sa", Pwd = "pw", Provider = "SQLNCLI"
    };

    #region View classes
    [Fact]
    public void ViewClassTreeKeepsPathsNamesAndOrder()
    {
        // Every folder built below hangs under this top folder, so its Id from AddItem must exist
        // before the children are made.
        var repo = Db.Repo<ESViewClassRepo>();
        var top = new ESViewClassItem { Name = "A13_Sales" };
        // AddItem takes the item by ref and fills in its Id. The two children that follow read
        // top.Id for their SuperId.
        Assert.True(repo.AddItem(ref top), repo.ErrDescription);
        var east = new ESViewClassItem { Name = "East", SuperId = top.Id, OrdNum = 2 };
        var west = new ESViewClassItem { Name = "West", SuperId = top.Id, OrdNum = 1 };
        // West gets the lower OrdNum, so before reordering it sorts ahead of East. That is why the
        // reorder further down is observable.
        Assert.True(repo.AddItem(ref east) && repo.AddItem(ref west), repo.ErrDescription);

        // Path brackets each ancestor id in dots and FullName joins names with commas. For
        // example, top 5 and east 7 give the path ".5.7." and the full name "A13_Sales,East".
        ESViewClassItem got = repo.GetOne(east.Id);
        Assert.Equal("A13_Sales,East", got.FullName);
        Assert.Equal("." + top.Id + "." + east.Id + ".", got.Path);
        Assert.Equal("A13_Sales", got.SuperFullName);

        // Renaming the top folder carries its new name down the tree.
        top.Name = "A13_Trade";
        // Only the top folder is updated, yet a fresh read of East shows the new prefix.
        // Children's full names therefore follow their parent's name rather than staying frozen at
        // save time.
        Assert.True(repo.Update(ref top), repo.ErrDescription);
        Assert.Equal("A13_Trade,East", repo.GetOne(east.Id).FullName);

        // UpdateSubOrder takes the parent id and a comma-separated list of child ids in the wanted
        // order. The check after it relies on GetAll returning siblings in that new order.
        Assert.True(repo.UpdateSubOrder(top.Id, east.Id + "," + west.Id), repo.ErrDescription);
        var subs = repo.GetAll().Where(c => c.SuperId == top.Id).Select(c => c.Name).ToList();
        Assert.Equal(new[] { "East", "West" }, subs);
    }

    [Fact]
    public void ViewClassRefusesADuplicateNameAndDeletingAFolderWithSubFolders()
    {
        var repo = Db.Repo<ESViewClassRepo>();
        var top = new ESViewClassItem { Name = "A13_Hr" };
        Assert.True(repo.AddItem(ref top));
        var sub = new ESViewClassItem { Name = "Pay", SuperId = top.Id };
        Assert.True(repo.AddItem(ref sub));

        // CheckUnique(parentId, name) refuses Pay under the folder that already holds it and sets
        // ErrNumber 59616. The same name under parent 0 passes, so uniqueness is checked per
        // parent folder.
        Assert.False(repo.CheckUnique(top.Id, "Pay"));
        Assert.Equal(59616, repo.ErrNumber);
        Assert.True(repo.CheckUnique(0, "Pay"));

        // A folder that still has a subfolder cannot be deleted. The refusal is reported as error
        // 59604.
        Assert.False(repo.DeleteItem(top.Id));
        Assert.Equal(59604, repo.ErrNumber);

        // A deleted folder's views fall back to no folder.
        Db.Exec($"insert into ES_ViewTable(DtId, ClassId) values (-{sub.Id}, {sub.Id})");
        Assert.True(repo.DeleteItem(sub.Id), repo.ErrDescription);
        Assert.Equal(0, Count($"select ClassId from ES_ViewTable where DtId=-{sub.Id}"));
        // A read of a removed folder returns null rather than throwing, and leaves error 59606 on
        // the repository.
        Assert.Null(repo.GetOne(sub.Id));
        Assert.Equal(59606, repo.ErrNumber);
    }
    #endregion

    #region Outside data sources
    /// <summary>
    /// RegisterFDS writes both the data-source record and a row in ES_LinkSvr of the ESSystem
    /// database. The checks below read both stores.
    /// </summary>
    [Fact]
    public void DataSourceIsRegisteredWithItsLinkServerCheckedAndDeleted()
    {
        cESDataSource ds = Linked("A13_Erp");
        ESDataSourceRepo repo = DsRepo();
        string msg = "";
        // CheckUnique passes its message back through msg. It must succeed before the name is
        // taken by RegisterFDS.
        Assert.True(repo.CheckUnique(ds, ref msg), repo.ErrDescription);
        Assert.True(repo.RegisterFDS(ds), repo.ErrDescription);
        // A registered outside source always gets an id above the home instance id. Sources are
        // told apart from the home instance by that id.
        Assert.True(ds.Id > cESDataSource.HomeInstId);
        Assert.Equal(1, Count("select count(*) from ES_LinkSvr where Name='A13_Erp' and Db='ESApp'", "ESSystem"));

        // GetOne by name comes back with LnkServerName equal to the source's own name. This is the
        // link server that RegisterFDS created.
        cESDataSource got = DsRepo().GetOne("A13_Erp");
        Assert.Equal(ds.Id, got.Id);
        Assert.Equal("A13_Erp", got.LnkServerName);
        Assert.Equal(CESEnum_DsType.ForeignDB, got.DsType);
        Assert.Equal(DBMSTypes.None, got.DbmsType);
        Assert.Contains(DsRepo().GetAll(), d => d.Name == "A13_Erp");
        Assert.True(DsRepo().CheckValid(got));
        // Right after registering, the stored link server matches the source, so the source is not
        // flagged InDoubt.
        Assert.False(DsRepo().GetOne(ds.Id).InDoubt);

        // The same name again is refused; the source itself keeps its name.
        ESDataSourceRepo chk = DsRepo();
        // A second, unsaved source with an existing name fails with error 55009. The registered
        // source itself passes the check, so its own record is not counted as a clash.
        Assert.False(chk.CheckUnique(Linked("A13_Erp"), ref msg));
        Assert.Equal(55009, chk.ErrNumber);
        Assert.True(DsRepo().CheckUnique(got, ref msg));

        // Registered again with another database: the link server follows.
        got.Db = "ESSystem";
        // Re-registering an existing source updates its link server in place. The count stays at
        // one row, now pointing at ESSystem.
        Assert.True(DsRepo().RegisterFDS(got), repo.ErrDescription);
        Assert.Equal(1, Count("select count(*) from ES_LinkSvr where Name='A13_Erp' and Db='ESSystem'", "ESSystem"));

        // Delete removes the ES_LinkSvr row in ESSystem as well as the ES_DataSource row.
        Assert.True(DsRepo().Delete(ds.Id));
        Assert.Equal(0, Count("select count(*) from ES_LinkSvr where Name='A13_Erp'", "ESSystem"));
        Assert.Equal(0, Count("select count(*) from ES_DataSource where DsName='A13_Erp'"));
    }

    [Fact]
    public void DataSourceWhoseLinkServerChangedIsMarkedInDoubt()
    {
        cESDataSource ds = Linked("A13_Crm");
        Assert.True(DsRepo().RegisterFDS(ds));
        // The link server row is changed directly in the database. The source record is left as
        // registered.
        Db.Exec("update ES_LinkSvr set Port=1 where Name='A13_Crm'", "ESSystem");
        ESDataSourceRepo repo = DsRepo();
        // CheckValid still returns true here; the mismatch shows up only as InDoubt on a fresh
        // read. A caller must therefore look at InDoubt, not just the return value.
        Assert.True(repo.CheckValid(DsRepo().GetOne(ds.Id)), repo.ErrDescription);
        Assert.True(DsRepo().GetOne(ds.Id).InDoubt);

        // The home instance is checked by its database.
        var home = new cESDataSource { Id = cESDataSource.HomeInstId, Db = "ESApp" };
        Assert.True(home.SqlHomeInst);
        Assert.True(DsRepo().CheckValid(home));
        Assert.True(DsRepo().Delete(ds.Id));
    }

    [Fact]
    public void DataSourceWithUsedTablesCannotBeDeleted()
    {
        var repo = DsRepo();
        // Add, unlike RegisterFDS, creates no link server here. The source points at the ESSystem
        // database with SubType 1.
        cESDataSource ds = repo.Add(new cESDataSource { Name = "A13_Used", DsType = CESEnum_DsType.ForeignDB, SubType = 1, Db = "ESSystem" });
        Assert.NotNull(ds);
        // Takes the next table id from the system id counter, so the inserted table row cannot
        // clash with existing table ids.
        int dtId = DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdDtId);
        Db.Exec($"insert into ES_DataTable(DtId, DsId, DtName) values ({dtId}, {ds.Id}, 'A13_UsedT')");
        // A reference row naming the table as its ObjId marks the table as used. That alone is
        // what blocks the delete below.
        Db.Exec($"insert into ES_DataRef(ObjType, ObjId, RefType, RefId) values (1, {dtId}, 10, '1')");

        Assert.False(DsRepo().CheckCanDelete(ds.Id));
        var del = DsRepo();
        Assert.False(del.Delete(ds.Id));
        // The refused delete reports error 55020. The same instance is then reused for the
        // successful delete.
        Assert.Equal(55020, del.ErrNumber);

        // Unused, the source goes and its registered tables with it (the refused delete left no transaction open).
        Db.Exec($"delete from ES_DataRef where ObjId={dtId}");
        Assert.True(del.Delete(ds.Id), del.ErrDescription);
        // Deleting the source also deleted its registered table row. No separate cleanup of
        // ES_DataTable is needed.
        Assert.Equal(0, Count($"select count(*) from ES_DataTable where DtId={dtId}"));
    }

    [Fact]
    public void DataSourceUpdateKeepsTheRecord()
    {
        var repo = DsRepo();
        // Add returns the saved source, or null on failure. The source is then read back by name
        // so the stored CreTime is seen.
        Assert.NotNull(repo.Add(Linked("A13_Upd")));
        cESDataSource ds = DsRepo().GetOne("A13_Upd");
        // A new source is stamped with its creation time, which an edit keeps.
        Assert.True(ds.CreTime > DateTime.Now.AddDays(-1));
        // Update writes the CreTime held by the object. The value set here is exactly what the
        // later GetOne returns.
        ds.CreTime = new DateTime(2020, 1, 2);
        ds.DataSrc = "db.example";
        Assert.NotNull(DsRepo().Update(ds));
        Assert.Equal("db.example", DsRepo().GetOne("A13_Upd").DataSrc);
        Assert.Equal(new DateTime(2020, 1, 2), DsRepo().GetOne("A13_Upd").CreTime);
        // GetAppFDS also lists this source, even though it was made with Add and not RegisterFDS.
        Assert.Contains(DsRepo().GetAppFDS(), d => d.Name == "A13_Upd");
        Assert.True(DsRepo().Delete(ds.Id));
    }
    #endregion

    #region Tables and columns of a data source
    [Fact]
    public void TablesAndColumnsOfALinkedDatabaseAreListed()
    {
        // Besides three data columns, the table carries the ExcelServer columns. The column
        // listing below leaves those out and returns only code, amount and made.
        Db.Exec("drop table if exists A13_Ext; create table A13_Ext (Code varchar(20), Amount decimal(12,2), Made datetime, "
            + "ExcelServerRcId varchar(20), ExcelServerRc1 varchar(20), ExcelServerRtId varchar(20), ExcelServerWiId varchar(20), "
            + "ExcelServerRn int, ExcelServerCn int, ExcelServerChg int)");
        cESDataSource ds = Linked("A13_Lnk");
        Assert.True(DsRepo().RegisterFDS(ds));

        // GetNativeTables overwrites kind and db from the registered source. ODBC and the empty
        // string here are only starting values; they come back as None and ESApp.
        DBMSTypes kind = DBMSTypes.ODBC;
        string db = "";
        DDTables tables = DsRepo().GetNativeTables("A13_Lnk", ref kind, ref db);
        Assert.Equal(DBMSTypes.None, kind);
        Assert.Equal("ESApp", db);
        // Names and type codes come back in lower case: T for a table, V for a view. The listing
        // includes the database's own views.
        Assert.Contains(tables, t => t.Name == "a13_ext" && t.type == "T");
        Assert.Contains(tables, t => t.Name == "es_v_datasource" && t.type == "V");

        string linkName = "";
        bool canMap = false;
        // For a link-server source, linkName is built as [link].[database].[schema].[table].
        // Column names are lower-cased, decimal(12,2) maps to numeric(12,2) with the number base
        // type, and datetime maps to the date base type.
        DDColumns cols = DsRepo().GetNativeTabDef("A13_Lnk", kind, db, "A13_Ext", "dbo", ref linkName, ref canMap);
        Assert.True(canMap);
        Assert.Equal(new[] { "code", "amount", "made" }, cols.Select(c => c.columnName));
        Assert.Equal("varchar(20)", cols.Item(0).mapType);
        Assert.Equal(CESEnum_BaseType.esBaseTypeNum, cols.Item(1).baseType);
        Assert.Equal("numeric(12,2)", cols.Item(1).mapType);
        Assert.Equal(CESEnum_BaseType.esBaseTypeDate, cols.Item(2).baseType);
        Assert.Equal("[A13_Lnk].[ESApp].[dbo].[A13_Ext]", linkName);
        Assert.True(DsRepo().Delete(ds.Id));
    }

    [Fact]
    public void ColumnsOfAnFDSQLServerTableAreReadFromItsDatabase()
    {
        Db.Exec("drop table if exists A13_FdExt; create table A13_FdExt (Code varchar(20), Qty int)");
        cESDataSource ds = Linked("A13_Fds");
        // An FDSQLServer source has its columns read from its own database. The result is still a
        // lower-cased name list.
        ds.DbmsType = DBMSTypes.FDSQLServer;
        Assert.True(DsRepo().RegisterFDS(ds));
        string linkName = "";
        bool canMap = true;
        DDColumns cols = DsRepo().GetNativeTabDef("A13_Fds", DBMSTypes.FDSQLServer, "ESApp", "A13_FdExt", "dbo", ref linkName, ref canMap);
        Assert.Equal(new[] { "code", "qty" }, cols.Select(c => c.columnName));
        Assert.True(DsRepo().Delete(ds.Id));
    }

    [Fact]
    public void TablesOfAnotherDatabaseOfTheHomeServerAreListedWithoutLinkServer()
    {
        ESDataSourceRepo repo = DsRepo();
        // A source on another database of the home server needs no link server. Add with DbmsType
        // None and SubType 1 is enough for its tables to be listed with catalog essystem.
        cESDataSource ds = repo.Add(new cESDataSource { Name = "A13_Sys", DsType = CESEnum_DsType.ForeignDB, DbmsType = DBMSTypes.None, SubType = 1, Db = "ESSystem" });
        DBMSTypes kind = DBMSTypes.ODBC;
        string db = "";
        DDTables tables = DsRepo().GetNativeTables("A13_Sys", ref kind, ref db);
        Assert.Contains(tables, t => t.Name == "es_linksvr" && t.type == "T" && t.catalog == "essystem");

        string linkName = "";
        bool canMap = true;
        // With an empty link name and empty schema, linkName collapses to [database]..[table]. For
        // this table without the ExcelServer columns, canMap comes back false.
        DDColumns cols = DsRepo().GetNativeTabDef("", DBMSTypes.None, "ESSystem", "ES_LinkSvr", "", ref linkName, ref canMap);
        Assert.False(canMap);
        Assert.Equal("name", cols.Item(0).columnName);
        Assert.Equal("varchar(128)", cols.Item(0).mapType);
        Assert.Equal("int", cols.Item(1).mapType);
        Assert.Equal("[ESSystem]..[ES_LinkSvr]", linkName);
        // A bracket in a name is doubled, so the name stays one identifier.
        DsRepo().GetNativeTabDef("", DBMSTypes.None, "ESSystem", "A13_Q]1", "", ref linkName, ref canMap);
        Assert.Equal("[ESSystem]..[A13_Q]]1]", linkName);
        Assert.True(DsRepo().Delete(ds.Id));
    }

    [Fact]
    public void ALinkServerTheStandInCannotReachIsAnError()
    {
        cESDataSource ds = Linked("A13_Ora");
        ds.DbmsType = DBMSTypes.Oracle;
        ds.DataSrc = "ora.example";
        Assert.True(DsRepo().RegisterFDS(ds));
        DBMSTypes kind = DBMSTypes.None;
        string db = "";
        // A registered Oracle source whose host cannot be reached makes GetNativeTables throw. An
        // unknown source name instead returns null without throwing.
        Assert.ThrowsAny<Exception>(() => DsRepo().GetNativeTables("A13_Ora", ref kind, ref db));
        Assert.Null(DsRepo().GetNativeTables("A13_None", ref kind, ref db));
        Assert.True(DsRepo().Delete(ds.Id));
    }
    #endregion

    #region Scheduled query reminders
    [Fact]
    public void RefreshingAReminderDropsItsPlansAheadAndKeepsTheDueOne()
    {
        var tasks = new ESAutoTaskRepo();
        tasks.Connect(Db.St);
        // One plan five minutes in the past and one a day ahead are made for task 9130.
        Assert.True(tasks.NewSche(9130, DateTime.Now.AddMinutes(-5)) && tasks.NewSche(9130, DateTime.Now.AddDays(1)));
        // DeleteOutDated removes only the future plan. Both counts afterwards are 1, and that one
        // row is the past-due plan.
        Assert.True(tasks.DeleteOutDated(9130), tasks.ErrDescription);
        // The due plan stays for the server's task duty to run.
        Assert.Equal(1, Count("select count(*) from ES_TaskSche where TaskId=9130 and PTime < getdate()", "ESSystem"));
        Assert.Equal(1, Count("select count(*) from ES_TaskSche where TaskId=9130", "ESSystem"));
    }
    #endregion

    #region SQL views
    [Fact]
    public void AViewGivenBySqlIsCheckedCreatedPagedAndDropped()
    {
        // A DirectSql view is defined by its select statement alone. Save creates the database
        // view and a table record whose DtId is the view's Id.
        var x = new ESDBView { Name = "a13_users", DefineType = CESEnum_ViewDefineType.DirectSql, SelectStmt = "select UserId, UserName from ES_User" };
        var repo = new ESDBViewRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        int rows = 0;
        IESRecordset rs = null;
        repo = new ESDBViewRepo();
        repo.Connect(Db.St);
        // GetData takes the view name, page size and page number. rows returns the full row count,
        // not the page size, which is why it equals the ES_User count.
        Assert.True(repo.GetData("a13_users", 10, 1, ref rows, ref rs), repo.ErrDescription);
        Assert.Equal(Count("select count(*) from ES_User"), rows);
        Assert.Equal("a13_users", repo.GetOne(x.Id).Name);
        // VerifySelectSql returns false for a statement the database rejects, such as one naming
        // an unknown column.
        Assert.False(repo.VerifySelectSql("select NoSuchColumn from ES_User"));
        Assert.True(repo.Delete(x.Id), repo.ErrDescription);
        // Delete removes both the table record and the view itself from the database.
        Assert.Equal(0, Count("select count(*) from ES_DataTable where DtId = " + x.Id));
        Assert.Equal(0, Count("select count(*) from information_schema.views where table_name = 'a13_users'"));

        // A designed view is made from its fields' expressions over its tables.
        Db.Exec("drop table if exists a13_vsrc cascade; create table a13_vsrc (ExcelServerRcId varchar(20), ExcelServerRn int, Item varchar(50));"
            + "insert into a13_vsrc (Item) values ('a'), ('b'); delete from ES_DataField where DtId = 9133; delete from ES_DataTable where DtId = 9133;"
            + "insert into ES_DataTable (DtId, DtName, RealName, State) values (9133, 'a13_vsrc', 'a13_vsrc', 1);"
            + "insert into ES_DataField (FldId, DtId, FldName, RealName, BaseType, FldNo, DataType) values (913301, 9133, 'Item', 'Item', 1, 1, 'varchar')");
        var d = new ESDBView { Name = "a13_items", BaseTables = "a13_vsrc" };
        // The field's Expr becomes the view column named Thing. Of the two rows, only 'b' matches
        // the count below.
        d.Fields.Add(new ESDBField { Name = "Thing", Expr = "a13_vsrc.Item", BaseType = CESEnum_BaseType.esBaseTypeString });
        repo = new ESDBViewRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Save(ref d), repo.ErrDescription);
        Assert.Equal(1, Count("select count(*) from a13_items where Thing = 'b'"));
        Assert.True(repo.Delete(d.Id), repo.ErrDescription);
        // A view the database cannot create is not saved.
        var clash = new ESDBView { Name = "ES_User", DefineType = CESEnum_ViewDefineType.DirectSql, SelectStmt = "select 1 as one" };
        // The chosen name belongs to an existing table, so creating the view fails and Save
        // returns false.
        Assert.False(repo.Save(ref clash));
    }
    #endregion

    #region Queries
    /// <summary>
    /// Same pattern as DsRepo: a fresh, connected query repository for each step.
    /// </summary>
    private static ESQryRepo Qrys()
    {
        var r = new ESQryRepo();
        r.Connect(Db.St);
        return r;
    }

    [Fact]
    public void AQueryIsDefinedRunByPagesGivenRightsAndDeleted()
    {
        // The query's main table and its two fields are registered under DtId 9131 and field ids
        // 913101 and 913102. The saved query refers to them by these ids.
        Db.Exec("drop table if exists a13_stock; create table a13_stock (ExcelServerRcId varchar(20), ExcelServerRn int, Item varchar(50), Qty float);"
            + "insert into a13_stock (ExcelServerRcId, Item, Qty) values ('r1', 'a', 1), ('r2', 'b', 5), ('r3', 'c', 9);"
            + "delete from ES_DataField where DtId = 9131; delete from ES_DataTable where DtId = 9131;"
            + "insert into ES_DataTable (DtId, DtName, RealName, State) values (9131, 'a13_stock', 'a13_stock', 1);"
            + "insert into ES_DataField (FldId, DtId, FldName, RealName, BaseType, FldNo, DataType) values (913101, 9131, 'Item', 'Item', 1, 1, 'varchar'), (913102, 9131, 'Qty', 'Qty', 2, 2, 'float')");
        var q = new cESQry { Name = "a13 stock", No = "A13Q" };
        q.Ds.DtName = "a13_stock";
        q.Ds.DtId = 9131;
        q.AddFld(new cESQryFld { FldId = 913101, FldName = "Item", DtId = 9131, BaseType = CESEnum_BaseType.esBaseTypeString });
        q.AddFld(new cESQryFld { FldId = 913102, FldName = "Qty", DtId = 9131, BaseType = CESEnum_BaseType.esBaseTypeNum });
        ESQryRepo repo = Qrys();
        // Save fills in both Id and ObjId. ObjId is the key that the rights tables use below.
        Assert.True(repo.Save(ref q), repo.ErrDescription);
        Db.Exec($"insert into ES_DesignAcl (UserId, ObjId, Dgn) values (1, {q.ObjId}, 1)");

        cESQry read = Qrys().GetOne(q.Id);
        Assert.Equal("a13 stock", read.Name);
        Assert.Equal(2, read.FldCount());
        int total = 0;
        string hidden = "";
        repo = Qrys();
        // GetData takes page size 2 and page 1. total is all three rows, while the recordset holds
        // only the two rows of the page.
        IESRecordset rs = repo.GetData(read, ref total, ref hidden, 2, 1);
        Assert.True(rs != null, repo.ErrDescription);
        Assert.Equal(3, total);
        Assert.Equal(2, rs.rowCount);
        // Two words with no column to search in leave the rows unfiltered.
        Assert.True((repo = Qrys()).GetData(read, ref total, ref hidden, 0, 1, keyword: "a b") != null, repo.ErrDescription);
        Assert.Equal(3, total);
        string msg = "";
        // CheckUnique(name, number) fails when the name is taken, even with a new number. Both new
        // passes, with msg left to explain a refusal.
        Assert.False(Qrys().CheckUnique("a13 stock", "other", ref msg));
        Assert.True(Qrys().CheckUnique("a13 other", "A13R", ref msg), msg);

        // The whole result exported as a text file named after the query's title.
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a13_" + Guid.NewGuid().ToString("N")) + "/";
        System.IO.Directory.CreateDirectory(folder);
        string fileName = "stock";
        IESRecordset exported = null;
        repo = Qrys();
        // GetTxtFile sets fileName by ref to the file it wrote. The first line of that file is the
        // query's title.
        Assert.True(repo.GetTxtFile("viewId|" + q.Id, folder, true, 0, ref fileName, ref exported, ref hidden), repo.ErrDescription);
        string[] lines = System.IO.File.ReadAllLines(folder + fileName);
        Assert.Equal("a13 stock", lines[0]);
        Assert.Contains(lines, l => l.Contains("c") && l.Contains("9"));

        // A keyword search limited to an aliased column of a sub table tests that column.
        Db.Exec("drop table if exists a13_lot; create table a13_lot (ExcelServerRcId varchar(20), ExcelServerRn int, Item varchar(50), Lot varchar(20));"
            + "insert into a13_lot (ExcelServerRcId, Item, Lot) values ('r1', 'a', 'L1'), ('r2', 'b', 'L2'); delete from ES_DataField where DtId = 9132; delete from ES_DataTable where DtId = 9132;"
            + "insert into ES_DataTable (DtId, DtName, RealName, State) values (9132, 'a13_lot', 'a13_lot', 1);"
            + "insert into ES_DataField (FldId, DtId, FldName, RealName, BaseType, FldNo, DataType) values (913201, 9132, 'Lot', 'Lot', 1, 1, 'varchar'), (913202, 9132, 'Item', 'Item', 1, 2, 'varchar')");
        read.AddSubTab(new cESQrySubTab { DtName = "a13_lot", DtId = 9132 });
        // The sub-table field carries the alias Batch and is marked as a filter. likeFlds names it
        // as table.alias, not by its real column name Lot.
        read.AddSubTabFld(9132, new cESQryFld { FldId = 913201, FldName = "Lot", RealName = "Lot", Alias = "Batch", DtId = 9132, IsFilter = true, BaseType = CESEnum_BaseType.esBaseTypeString });
        repo = Qrys();
        Assert.True(repo.Save(ref read), repo.ErrDescription);
        // No lot is L9, so the keyword limited to that column leaves zero rows.
        Assert.NotNull(Qrys().GetData(read, ref total, ref hidden, 0, 1, keyword: "L9", likeFlds: "a13_lot.Batch"));
        Assert.Equal(0, total);
        // The sub table joined by its join pairs, then as a template's own detail table (joined on the record).
        read.SubTabs[0].JoinCond = "<join><i left='a13_stock.Item' op='=' right='a13_lot.Item'/></join>";
        Assert.True((repo = Qrys()).Save(ref read), repo.ErrDescription);
        Assert.True((repo = Qrys()).GetData(read, ref total, ref hidden, 0, 1, keyword: "L2", likeFlds: "a13_lot.Batch") != null, repo.ErrDescription);
        Assert.Equal(1, total);
        // Both tables are put under one template id, so with no join pairs the sub table is joined
        // on the record. Record r2 has lot L2, which again gives one row.
        Db.Exec("delete from ES_Rtts where RttId in (9131, 9132); insert into ES_Rtts (RttId, RtId, DtId) values (9131, 'A13RT.1', 9131), (9132, 'A13RT.1', 9132)");
        read.SubTabs[0].JoinCond = "";
        Assert.True((repo = Qrys()).Save(ref read), repo.ErrDescription);
        Assert.True((repo = Qrys()).GetData(read, ref total, ref hidden, 0, 1, keyword: "L2", likeFlds: "a13_lot.Batch") != null, repo.ErrDescription);
        Assert.Equal(1, total);
        Db.Exec("delete from ES_Rtts where RttId in (9131, 9132)");
        read.Acl.Add(new cBOAci { AuthBy = 1, UserId = 1, R = true });
        repo = Qrys();
        // UpdateAcl writes one ES_Acl row for the added entry. The design right inserted earlier
        // still counts one row afterwards.
        Assert.True(repo.UpdateAcl(ref read), repo.ErrDescription);
        Assert.Equal(1, Count("select count(*) from ES_Acl where ObjId = " + read.ObjId));
        Assert.Equal(1, Count("select count(*) from ES_DesignAcl where ObjId = " + read.ObjId));
        repo = Qrys();
        // Deleting the query removes its ES_StdQry row, keyed by the query's Id.
        Assert.True(repo.Delete(read), repo.ErrDescription);
        Assert.Equal(0, Count("select count(*) from ES_StdQry where StdId = " + q.Id));
    }

    /// <summary>
    /// A subclass is used because CreateNotice is not public. It calls CreateNotice directly and
    /// keeps only the IM text of the four outputs.
    /// </summary>
    private class NoticeQrys : ESQryRepo
    {
        public string Im(cESQry q, IESRecordset rs)
        {
            string im = "", title = "", body = "", sms = "";
            CreateNotice(q, rs, ref im, ref title, ref body, ref sms);
            return im;
        }
    }

    [Fact]
    public void AQueryNoticeListsRowsWithEmptyCells()
    {
        // The detail placeholder renders the whole recordset as a table: a lower-cased header row,
        // then data rows. Each cell is padded and followed by a tab, and a null cell becomes
        // blanks. Here the item column is eight wide and the qty column six, so the null Qty
        // prints as six spaces.
        var q = new cESQry { Name = "a13 notice", AutoRmd = true, RmdByIm = true, ImSpec = "<" + RulePubFunc.cst_SysVar_QryDataDetail + ">" };
        string im = new NoticeQrys().Im(q, Db.Query("select 'a' as Item, null::float as Qty"));
        Assert.Equal("item    \tqty   \t\na       \t      \t\n", im);
        // A placeholder for a field that is not a column of the query (a sub table's) stays as written.
        q.AddFld(new cESQryFld { FldId = 913101, FldName = "Item", BaseType = CESEnum_BaseType.esBaseTypeString });
        // A placeholder has the form table.F plus the field id. F913101 is the query's Item field
        // and becomes the row value a.
        q.ImSpec = "<a13_stock.F913101> <a13_lot.F913201>";
        Assert.Equal("a <a13_lot.F913201>", new NoticeQrys().Im(q, Db.Query("select 'a' as Item")));
        // A mail address in angle brackets is no placeholder and stays as written.
        q.ImSpec = "<a13_stock.F913101> <it.desk@example.com>";
        Assert.Equal("a <it.desk@example.com>", new NoticeQrys().Im(q, Db.Query("select 'a' as Item")));
    }
    #endregion

    #region Memos
    [Fact]
    public void AMemoIsSavedReadUniqueByNameAndDeleted()
    {
        // The memo repository sits in another namespace and is connected like the others before
        // use.
        var repo = new ESBasic.ObjectManagement.Data.cTmpRmdRepo();
        repo.Connect(Db.St);
        var rmd = new cTmpRmd { RmdName = "a13 memo", RtId = "rt_a13m", Title = "t", Body = "b", Enable = true };
        Assert.True(repo.CheckUnique(rmd), repo.ErrDescription);
        // Save assigns RmdId by ref. GetAll then lists memos by their RtId.
        Assert.True(repo.Save(ref rmd), repo.ErrDescription);
        Assert.True(rmd.RmdId > 0);
        repo = new ESBasic.ObjectManagement.Data.cTmpRmdRepo();
        repo.Connect(Db.St);
        cTmpRmd read = repo.GetOne(rmd.RmdId);
        Assert.Equal("a13 memo", read.RmdName);
        Assert.Equal("b", read.Body);
        Assert.Single(repo.GetAll("rt_a13m"));
        // A new memo with a taken name and no id fails CheckUnique.
        Assert.False(repo.CheckUnique(new cTmpRmd { RmdName = "a13 memo" }));
        Assert.True(repo.Delete(rmd.RmdId), repo.ErrDescription);
        Assert.Empty(repo.GetAll("rt_a13m"));
    }
    #endregion

    #region The server's reminder duty
    [Fact]
    public void TheServerRunsDueQueryAndMemoReminders()
    {
        var tasks = new ESAutoTaskRepo();
        tasks.Connect(Db.St);
        // A daily task run once a day. Saving it with HasSche makes a plan row in ES_TaskSche.
        var t = new ESAutoTask { Name = "a13 memo run", TaskType = CESEnum_AutoTaskType.TmpRmd, HasSche = true,
            Schedule = new ESSchedule { Cycle = CESEnum_TimeUnit.tuDay, TimesOneDay = 1, StartTime = new DateTime(2000, 1, 1, 3, 0, 0), EndTime = new DateTime(2000, 1, 1, 3, 0, 0) } };
        Assert.True(tasks.Save(ref t), tasks.ErrDescription);
        // The plan is moved one minute into the past so the run below finds it due.
        Db.Exec("update ES_TaskSche set PTime = getdate() - interval '1 minute' where TaskId = " + t.Id, "ESSystem");
        // Register adds runners for the query and memo task types to Program.TaskRunners. The
        // finally block removes both, so other tests do not meet these runners.
        ReminderDuties.Register();
        try
        {
            // RunDueTasks returns how many due plans it ran, here the single plan of this task.
            Assert.Equal(1, Program.RunDueTasks(Db.St));
            // No memo belongs to the task: the run is made and fails with the repository's error.
            IESRecordset run = Db.Query("select State, Msg from ES_TaskSche where TaskId = " + t.Id + " and State <> 0", "ESSystem");
            Assert.Equal((int)Enum_TaskScheState.Fail, run.get_fieldsInt("State"));
            Assert.NotEqual("", run.get_fieldsText("Msg"));
        }
        finally
        {
            Program.TaskRunners.Remove(CESEnum_AutoTaskType.Qry);
            Program.TaskRunners.Remove(CESEnum_AutoTaskType.TmpRmd);
            tasks.Delete(t.Id);
        }
    }
    #endregion

    #region Database procedures and functions
    [Fact]
    public void TheFacadeCallsADatabaseFunctionAndProcedure()
    {
        Db.Exec("create or replace function a13_twice(v text) returns int language sql as $$ select v::int * 2 $$");
        Db.Exec("create or replace function a13_rows(v text) returns table(n int) language sql as $$ select generate_series(1, v::int) $$");
        CESTypeConnState st = Db.St;
        // The session id is set on the connection state before Connect, and the facade is then
        // connected with that state.
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st);
        IESRecordset rs = null;
        // Arguments after the recordset go to the function. a13_twice casts its text argument to
        // int and doubles it, so 21 gives 42.
        Assert.True(m.getByDBFunction("a13_twice", ref rs, 21), m.ErrDescription);
        Assert.Equal(42, rs.get_fieldsInt(0));
        // a13_rows runs generate_series from 1 to its argument, so 3 yields three rows.
        Assert.True(m.ExecProcedure("a13_rows", 1, ref rs, 3), m.ErrDescription);
        Assert.Equal(3, rs.rowCount);
        // Calling a function that does not exist returns false rather than throwing.
        Assert.False(m.getByDBFunction("a13_none", ref rs));
    }
    #endregion
}
