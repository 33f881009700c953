using System;
using System.Collections.Generic;
using System.Linq;
using ObraVan;

/// <summary>
/// Start-up duty of the auto numbers (ESStdAutoIdRepo.MarkUsed/FreeOrdered, "called when the server
/// starts"): numbers issued to records or work items that were saved become used; the numbers still
/// only issued to the sessions of the last run, whose records were never saved, go back to the pool.
/// </summary>
public static class AutoIdStart
{
    /// <summary>Does it in the given application databases and in those of the registered applications.</summary>
    public static void Run(IEnumerable<string> appDbs)
    {
        IDBAccessor sys = DBHelper.CreateDba(new CESTypeConnState { db = "ESSystem" }, "ESSystem");
        foreach (string db in appDbs.Concat(Ids(sys, "select Db from ES_Application").Split(',')).Where(d => d != "").Distinct(StringComparer.OrdinalIgnoreCase))
            FreeAutoIds(db);
    }

    public static void FreeAutoIds(string db)
    {
        var st = new CESTypeConnState { db = db };
        IDBAccessor dba = DBHelper.CreateDba(st, db);
        var repo = new ES.ESStdAutoIdRepo();
        repo.Connect(st);
        string rcIds = DBHelper.TableExists(dba, "ES_RepCase")
            ? Ids(dba, "select distinct u.RcId from ES_IdUsed u join ES_RepCase r on r.RcId = u.RcId where u.State = 1") : "";
        string wiIds = DBHelper.TableExists(dba, "ES_WorkItem")
            ? Ids(dba, "select distinct u.WiId from ES_IdUsed u join ES_WorkItem w on w.WiId = u.WiId where u.State = 1") : "";
        if (rcIds != "" && !repo.MarkUsed(rcIds, "")) throw new ESDBException(repo.ErrDescription);
        if (wiIds != "" && !repo.MarkUsed("", wiIds)) throw new ESDBException(repo.ErrDescription);
        string sesIds = Ids(dba, "select distinct SesId from ES_IdUsed where State = 1 and SesId <> ''");
        if (sesIds != "" && !repo.FreeOrdered("", "", sesIds)) throw new ESDBException(repo.ErrDescription);
    }

    /// <summary>The first column of a query's rows as a comma list.</summary>
    private static string Ids(IDBAccessor dba, string sql)
    {
        IESRecordset rs = dba.ExecQuery(sql);
        if (rs == null) throw new ESDBException(dba.errDescription);
        var ids = new List<string>();
        for (; !rs.eof; rs.MoveNext()) ids.Add(rs.get_fieldsText(0));
        return string.Join(",", ids);
    }
}
