// Start-up duty of part A06 for server/Program.cs, to go in once ES/ESStdAutoIdRepo.cs is in the build
// (it waits for RulePubFunc (A11), ESRtTableRepo (A07), ESSyncSetting/ESSyncSettingRepo (A16), ESRtField).
//
// 1. In Main, right after the schema is installed (ObraVan.ESSchema.Install(...)):
//        foreach (string db in ini.Get("appDbs").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) FreeAutoIds(db);
//    (and for the databases of the registered applications, ES_Application.Db, if the installer exposes them)
// 2. These members of Program (with "using System.Collections.Generic;"):

    /// <summary>
    /// Start-up duty of the auto numbers (ESStdAutoIdRepo.MarkUsed/FreeOrdered, "called when the server
    /// starts"): numbers issued to records or work items that were saved become used; the numbers still
    /// only issued to the sessions of the last run, whose records were never saved, go back to the pool.
    /// </summary>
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
