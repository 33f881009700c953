/*
 * Joins this process-instance repository to a shared transaction together with a local database.
 * The two-argument JoinTrans enlists the base, the work-item repository and the case repository in
 * one transaction, keeps the local database, and connects the two app repositories against the
 * "ESSystem" database. The single-argument overload always throws, so callers must supply the
 * local database.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Data.SqlClient;


public partial class cProcInstRepo : BOSet1
{
    
    public void JoinTrans(BaseDBOperator x, LocalDB sqliteDB)
    {
        base.JoinTrans(x);

        // Runs after base.JoinTrans so both child repositories can join this repository's
        // transaction.
        workItemRepo.JoinTrans(this);
        repCaseRepo.JoinTrans(this);
        localDb = sqliteDB;

        CESTypeConnState connState = st;
        // The app repositories connect to "ESSystem" rather than the database this repository was
        // joined on.
        connState.db = "ESSystem";
        wxAppRepo.Connect(connState, "", "");
        dingAppRepo.Connect(connState, "", "");
    }

    public void JoinTrans(BaseDBOperator x)
    {
        // Always throws, so every caller must use the overload that also takes a LocalDB.
        throw new Exception("please call JoinTrans(BaseDBOperator x, LocalDB sqliteDB)");
    }

    private cWorkItemRepo workItemRepo = new cWorkItemRepo();

    private cRepCaseRepo repCaseRepo = new cRepCaseRepo();
    Dictionary<string, ESRtTables> rtTablesCache = new Dictionary<string, ESRtTables>();
    private ESStdAutoIdRepo autoIdRepo;
    ESStdAutoIds autoIds = new ESStdAutoIds();
    private ESCasePic casePic;

    //数据库
    private LocalDB localDb = null;

    private WxAppRepository wxAppRepo = new WxAppRepository();
    private DingAppRepository dingAppRepo = new DingAppRepository();

    Dictionary<int, bool> flagsById = new Dictionary<int, bool>();
    er ghq = new er();
   internal List<cWorkItem>pendingWorkItems=new List<cWorkItem>();
    public cProcInstRepo()
    {
        Init_();
    }
}
