using ObraVan;
using Xunit;

/// <summary>The schema, created once in the empty test database, and a connection state for the application database ESApp.</summary>
public class Db
{
    public static readonly CESTypeConnState St;

    static Db()
    {
        ESSchemaInstaller.Install("ESApp");
        St = new CESTypeConnState { db = "ESApp" };
        St.loginInfo.userId = 1;
        St.loginInfo.userName = "admin";
        St.loginInfo.sesId = "s1";
    }

    /// <summary>Runs SQL for setting up or checking data that no job of the code writes or reads.</summary>
    public static IESRecordset Query(string sql, string db = "ESApp") => DBHelper.CreateDba(St, db).ExecQuery(sql);

    /// <summary>A repository connected as its callers connect it, to the application database or to db.</summary>
    public static T Repo<T>(string db = "") where T : BaseDBOperator, new()
    {
        var repo = new T();
        CESTypeConnState st = St;
        if (db != "") st.db = db;
        repo.Connect(st);
        return repo;
    }

    public static void Exec(string sql, string db = "ESApp")
    {
        IDBAccessor dba = DBHelper.CreateDba(St, db);
        Assert.True(dba.ExecSql(ref sql), dba.errDescription);
    }
}

[CollectionDefinition("db", DisableParallelization = true)]
public class DbCollection { }
