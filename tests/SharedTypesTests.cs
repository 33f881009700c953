using ObraVan;
using Xunit;

[Collection("db")]
public class SharedTypesTests
{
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
        Assert.Equal(1, rs.get_fieldsInt("UserId"));
        Assert.Equal("admin", rs.get_fieldsText("UserName"));
        Assert.Equal("s1", rs.get_fieldsText("SesId"));
        Assert.Equal((int)CESEnum_AppNo.SysConsole, rs.get_fieldsInt("AppNo"));
        Assert.Equal("R1", rs.get_fieldsText("RtId"));
        Assert.NotEqual("", rs.get_fieldsText("OpTime"));
        Assert.Equal(0, Count("OpDesc = 'sys entry'", "ESApp"));
    }

    [Fact]
    public void AppLogEntryGoesToTheConnectedDatabaseWithANewId()
    {
        var repo = new ESLogRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Add(new ESLogItem("f", "app entry 1")));
        Assert.True(repo.Add(new ESLogItem("f", "app entry 2"), null));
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
        Assert.True(repo.Add(new ESLogItem("f", "rolled back"), dba));
        Assert.True(dba.RollbackTrans());
        Assert.Equal(0, Count("OpDesc = 'rolled back'", "ESSystem"));
    }
}
