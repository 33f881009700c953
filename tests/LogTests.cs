/*
 * Checks where log entries land. ESSysLogRepo writes into ESSystem whatever connection it gets,
 * ESLogRepo writes into the connected application database with a fresh LogId per entry, and an
 * entry added inside a caller's transaction disappears when that transaction rolls back.
 * DatabaseManagerTests then drives cIDBM, connected to master, through creating, finding and
 * dropping a database, backing one up and restoring it, and looking up and removing a link server
 * row.
 */
using ObraVan;
using Xunit;

[Collection("db")]
public class LogTests
{
    /// <summary>
    /// Counts matching ES_Log rows in the given database; the condition is pasted into the SQL as
    /// written.
    /// </summary>
    private static int Count(string where, string db) =>
        Db.Query("select count(*) from ES_Log where " + where, db).get_fieldsInt(0);

    [Fact]
    public void SysLogEntryGoesToESSystemWhateverTheConnection()
    {
        var repo = new ESSysLogRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Add(new ESLogItem("sysFunc", "sys entry", CESEnum_AppNo.SysConsole, CESEnum_LogType.UserOperation, "R1")), repo.ErrDescription);

        IESRecordset rs = Db.Query("select UserId, UserName, SesId, AppNo, LogType, RtId, OpTime from ES_Log where OpDesc = 'sys entry'", "ESSystem");
        Assert.False(rs.eof);
        // UserId, UserName and SesId are never set by the test, so the expected 1, admin and s1
        // are filled from the connection in Db.St.
        Assert.Equal(1, rs.get_fieldsInt("UserId"));
        Assert.Equal("admin", rs.get_fieldsText("UserName"));
        Assert.Equal("s1", rs.get_fieldsText("SesId"));
        Assert.Equal((int)CESEnum_AppNo.SysConsole, rs.get_fieldsInt("AppNo"));
        Assert.Equal("R1", rs.get_fieldsText("RtId"));
        Assert.NotEqual("", rs.get_fieldsText("OpTime"));
        // The entry must not also appear in the application database.
        Assert.Equal(0, Count("OpDesc = 'sys entry'", "ESApp"));
    }

    [Fact]
    public void AppLogEntryGoesToTheConnectedDatabaseWithANewId()
    {
        var repo = new ESLogRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Add(new ESLogItem("f", "app entry 1")));
        // Passing null as the transaction gives the same result as the one-argument form.
        Assert.True(repo.Add(new ESLogItem("f", "app entry 2"), null));
        // Two distinct ids show that each Add draws a new LogId; this query runs against the
        // default database of Db.Query.
        Assert.Equal(2, Db.Query("select count(distinct LogId) from ES_Log where OpDesc like 'app entry %'").get_fieldsInt(0));
        Assert.Equal(0, Count("OpDesc like 'app entry %'", "ESSystem"));
    }

    [Fact]
    public void LogEntryJoinsTheCallersTransactionAndGoesWithItsRollback()
    {
        IDBAccessor dba = DBHelper.CreateDba(Db.St);
        Assert.True(dba.BeginTrans());
        var repo = new ESSysLogRepo();
        repo.Connect(dba);
        // Passing dba makes the insert part of its open transaction, so the rollback on the next
        // line removes it.
        Assert.True(repo.Add(new ESLogItem("f", "rolled back"), dba));
        Assert.True(dba.RollbackTrans());
        Assert.Equal(0, Count("OpDesc = 'rolled back'", "ESSystem"));
    }
}

[Collection("db")]
public class DatabaseManagerTests
{
    private static cIDBM Dbm()
    {
        var dbm = new cIDBM();
        dbm.Connect(Db.St, "master");
        return dbm;
    }

    [Fact]
    public void DatabaseIsCreatedFoundAndDropped()
    {
        cIDBM dbm = Dbm();
        Assert.True(dbm.CreateDB("ESTmpDb1", "/tmp"), dbm.ErrDescription);
        Assert.True(dbm.CheckDbExists("ESTmpDb1"));
        Assert.True(dbm.DropDB("ESTmpDb1"), dbm.ErrDescription);
        Assert.False(dbm.CheckDbExists("ESTmpDb1"));
        // A name containing a space and a semicolon is refused with an error instead of being run.
        Assert.False(dbm.CreateDB("bad name;", ""));
        Assert.NotEqual("", dbm.ErrDescription);
    }

    [Fact]
    public void BackupIsRestoredUnderAnotherNameAndTheSourceStays()
    {
        cIDBM dbm = Dbm();
        Assert.True(dbm.CreateDB("ESBakSrc"));
        Db.Exec("create table t1 (id int primary key, name varchar(20)); insert into t1 values (1, 'one')", "ESBakSrc");
        string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "es_types2_bak.sql");
        // The backup is taken before row 2 is added, so the restored copy must hold only row 1.
        Assert.True(dbm.BackupDB("ESBakSrc", file), dbm.ErrDescription);
        Db.Exec("insert into t1 values (2, 'two')", "ESBakSrc");

        Assert.True(dbm.RestoreDB("ESBakDst", file), dbm.ErrDescription);
        Assert.Equal(1, Db.Query("select count(*) from t1", "ESBakDst").get_fieldsInt(0));
        Assert.Equal("one", Db.Query("select name from t1", "ESBakDst").get_fieldsText(0));
        Assert.Equal(2, Db.Query("select count(*) from t1", "ESBakSrc").get_fieldsInt(0));

        // Restoring over an existing database replaces its content, dropping the later row.
        Assert.True(dbm.RestoreDB("ESBakSrc", file), dbm.ErrDescription);
        Assert.Equal(1, Db.Query("select count(*) from t1", "ESBakSrc").get_fieldsInt(0));
        Assert.False(dbm.BackupDB("ESNoSuchDb", file));
        // Cleanup drops both databases this test created.
        dbm.DropDB("ESBakSrc");
        dbm.DropDB("ESBakDst");
    }

    [Fact]
    public void LinkServerIsFoundAndRemoved()
    {
        Db.Exec("insert into ES_LinkSvr (Name, DbmsType, DataSrc, Port, Db) values ('lnk1', 3, 'host1', 3306, 'sales')", "ESSystem");
        cIDBM dbm = Dbm();
        // The ref arguments receive the stored link server settings.
        DBMSTypes type = DBMSTypes.None; string src = ""; int port = 0; string db = "";
        Assert.True(dbm.CheckLinkSvrExists("lnk1", ref type, ref src, ref port, ref db));
        Assert.Equal(DBMSTypes.MySQL, type);
        Assert.Equal("host1", src);
        Assert.Equal(3306, port);
        Assert.Equal("sales", db);
        // FdsIsODBC is true for the type read back here and false for SqlServer.
        Assert.True(dbm.FdsIsODBC(type));
        Assert.False(dbm.FdsIsODBC(DBMSTypes.SqlServer));
        Assert.True(dbm.RemoveLinkSvr("lnk1"));
        Assert.False(dbm.CheckLinkSvrExists("lnk1", ref type, ref src, ref port, ref db));
    }
}
