using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using ESCore3;
using ezCORE3;
using ObraVan;

/// <summary>
/// The start-up and periodic duties of the queues, synchronisation, LDAP and backup parts,
/// called from Program: the synchronisation info is refreshed at start
/// (ESSyncSettingRepo.RefreshSyncInfo, "called when the server starts"); backup plans and LDAP
/// imports are automatic tasks (ES_AutoTask of type BackupDB, Ldap or LdapUpdate) that
/// Program.RunDueTasks runs through TaskRunners, as are (Register) the receive-data, re-save and
/// delete-data tasks of the automatic tasks and the distribution plans of the queues; the planned runs of the
/// synchronisation settings (ES_SyncSche) are looked at every server.ini syncPeriod seconds and the
/// mail queue is sent every mailPeriod seconds.
/// </summary>
public static class ServerDuties
{
    /// <summary>The server's facade in the database of st (the automatic tasks' notices and distribution plans).</summary>
    public static cESM Facade(CESTypeConnState st)
    {
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(st);
        return m;
    }

    /// <summary>Puts the runners of the receive-data, re-save, delete-data tasks and distribution plans in Program.TaskRunners.</summary>
    public static void Register()
    {
        Program.TaskRunners[CESEnum_AutoTaskType.InitData] = RunInitDataTask;
        Program.TaskRunners[CESEnum_AutoTaskType.Resave] = RunResaveTask;
        Program.TaskRunners[CESEnum_AutoTaskType.DelData] = RunDelTask;
        Program.TaskRunners[CESEnum_AutoTaskType.AutoFill] = RunDistributionPlan;
    }

    /// <summary>Receives the new rows of the task's business tables as records of its template (cESM.initData, one per para).</summary>
    public static string RunInitDataTask(ESAutoTask task, CESTypeConnState st)
    {
        var repo = new ESInitDataTaskRepo();
        repo.Connect(st);
        ESInitDataTask t = repo.GetOne(task.Id);
        if (t == null) return repo.ErrDescription;
        var tables = new ESRtTableRepo();
        tables.Connect(st);
        ESRtTables rtts = tables.GetRtTablesOnRt(t.RtId, true);
        if (rtts == null) return tables.ErrDescription;
        var doc = new XmlDocument();
        doc.LoadXml(t.XmlData);
        cESM m = Facade(st);
        foreach (XmlElement para in doc.DocumentElement.SelectNodes("para"))
        {
            para.SetAttribute("rtid", t.RtId);
            string wiIds = "", rcIds = "", ruleRcIds = "";
            if (!m.initData(para.OuterXml, rtts, ref wiIds, ref rcIds, ref ruleRcIds)) return m.ErrDescription;
        }
        return null;
    }

    /// <summary>Saves again, from their stored data, the records the task's steps select (ESResaveTaskRepo.GetResaveRcIds, cESM.SaveQueueData).</summary>
    public static string RunResaveTask(ESAutoTask task, CESTypeConnState st)
    {
        var repo = new ESResaveTaskRepo();
        repo.Connect(st);
        ESResaveTask t = null;
        string rcIds = "";
        if (!repo.GetResaveRcIds(task.Id, ref t, ref rcIds)) return repo.ErrDescription;
        cESM m = Facade(st);
        var cases = new ES.cRepCaseRepo();
        cases.Connect(st);
        foreach (string rcId in rcIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            cRepCase c = cases.GetOne(rcId);
            if (c == null) return cases.ErrDescription;
            m.SaveQueueData(c.RtId, rcId, "", false, "", "", 0, "");
        }
        return null;
    }

    /// <summary>Deletes the records the task's steps select (ESDelTaskRepo.Execute).</summary>
    public static string RunDelTask(ESAutoTask task, CESTypeConnState st)
    {
        var repo = new ESNfs.ESDelTaskRepo();
        repo.Connect(st);
        ESDelTask done = null;
        return repo.Execute(task.Id, ref done) ? null : repo.ErrDescription;
    }

    /// <summary>
    /// Reminds the users of a distribution plan (ES_AfPlan: a row per user, with the template) to
    /// fill its template (cESM.NewCaseNotify).
    /// </summary>
    public static string RunDistributionPlan(ESAutoTask task, CESTypeConnState st)
    {
        var p = new cESParams();
        p.SetInt(0, "TaskId", task.Id);
        IDBAccessor dba = DBHelper.CreateDba(st);
        IESRecordset rs = dba.ExecQuery("select UserId, RtIds from ES_AfPlan where TaskId = ?", p);
        if (rs == null) return dba.errDescription;
        var plan = new ESAFPlan { Id = task.Id, Name = task.Name, Schedule = task.Schedule };
        for (; !rs.eof; rs.MoveNext())
        {
            plan.RtIds = rs.get_fieldsText("RtIds");
            Pubfunc.f_appItemToList(rs.get_fieldsText("UserId"), ref plan.UserIds, ",", false);
        }
        if (plan.UserIds == "") return null;
        cESM m = Facade(st);
        return m.NewCaseNotify(plan) ? null : m.ErrDescription;
    }

    /// <summary>Start-up duty of the synchronisation part: the synchronisation info of the settings in use.</summary>
    public static void RefreshSyncInfo(CESTypeConnState sys)
    {
        var repo = new ESSyncSettingRepo();
        repo.Connect(sys);
        if (!repo.RefreshSyncInfo()) Console.Error.WriteLine("synchronisation info: " + repo.ErrDescription);
    }

    /// <summary>Runs the backup plan an automatic task of type BackupDB is (ESBKPlanRepo.Exec); plans live in the system database.</summary>
    public static string RunBackupPlan(ESAutoTask task, CESTypeConnState st)
    {
        st.db = "ESSystem";
        var repo = new ESBKPlanRepo();
        repo.Connect(st);
        cESBKPlan plan = repo.GetOne(task.Id);
        if (plan == null) return repo.ErrDescription;
        return repo.Exec(plan) ? null : repo.ErrDescription;
    }

    /// <summary>
    /// Imports the users of the directory of the task's database in a child process (ESServer.exe ldap, ImportLdap)
    /// given this process's settings file: Mono's directory reader can end the process it reads in (a finalized
    /// LdapConnection throws on the finalizer thread), and then only this run fails.
    /// </summary>
    public static string RunLdapImport(ESAutoTask task, CESTypeConnState st)
    {
        var start = new ProcessStartInfo(typeof(Program).Assembly.Location, $"ldap \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini")}\" \"{st.db}\" {task.Id}")
        { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process child = Process.Start(start))
        {
            string err = child.StandardOutput.ReadToEnd();
            child.WaitForExit();
            return child.ExitCode == 0 ? null : child.ExitCode == 1 && err != "" ? err : "the LDAP import ended with exit code " + child.ExitCode;   // a crashed child's report is no message
        }
    }

    /// <summary>The child process of RunLdapImport: imports the users of the directory (ESSyncLdapRepo.LdapTimingSync) and writes what went wrong.</summary>
    public static int ImportLdap(string settings, string db, int taskId)
    {
        DBHelper.Settings.Read(settings);
        CESTypeConnState st = Program.DutyState();
        st.db = db;
        var repo = new ESSyncLdapRepo();
        repo.Connect(st);
        ESSyncLdap ldap = null;
        if (repo.LdapTimingSync(taskId, ref ldap)) return 0;
        Console.Write(repo.ErrDescription);
        return 1;
    }

    /// <summary>
    /// Runs the due planned runs of the synchronisation settings in use (ESSyncSettingRepo.GetNeedExecSche):
    /// a publisher exports its changed definitions (ExportSysTab, since its last successful run), a
    /// subscriber imports them (ImportSysTab); both ship their queued data and replay their partner's
    /// (ESSyncQueueRepo). Each run is completed with its end time and message and the next one planned
    /// from the setting's schedule (CompleteSche). Returns the number of runs made.
    /// </summary>
    public static int RunDueSyncs(CESTypeConnState sys)
    {
        var repo = new ESSyncSettingRepo();
        repo.Connect(sys);
        ESSyncSches due = repo.GetNeedExecSche();
        if (due == null) throw new ESProgException(repo.ErrDescription);
        int runs = 0;
        foreach (ESSyncSche sche in due)
        {
            ESSyncSetting s = repo.GetOne(sche.SyncId);
            if (s == null || !s.UseSync) continue;
            CESTypeConnState st = sys;
            st.db = s.DB;
            var queue = new ESSyncQueueRepo();
            queue.Connect(st, "", "sync_" + s.DB);  // the replay saves each record through the local cache
            bool ok = s.SyncRole == CESEnum_SyncRole.Publisher
                ? repo.ExportSysTab(s, repo.GetLstSuccScheETime(s.SyncId))
                : s.SyncRole != CESEnum_SyncRole.Subscriber || repo.ImportSysTab(s);
            string err = ok ? null : repo.ErrDescription;
            if (ok && !(queue.ExportDataTab(s) && queue.ReadSyncDataFile(s) && queue.ImportDataTab(s))) err = queue.ErrDescription;
            sche.ETime = DateTime.Now;
            sche.State = err == null ? CESEnum_SyncScheState.Success : CESEnum_SyncScheState.Failed;
            sche.Msg = err ?? "";
            if (!repo.CompleteSche(sche, s.Schedule.GetNextTime(DateTime.Now))) throw new ESProgException(repo.ErrDescription);
            runs++;
        }
        return runs;
    }

    /// <summary>Sends the waiting mails of the queue through the SMTP server of the system options (ESMailQ.SendWaitingEmail).</summary>
    public static void SendWaitingMail(CESTypeConnState sys)
    {
        var queue = new ESMailQ();
        queue.Connect(sys);
        string err = "";
        if (!queue.SendWaitingEmail("", ref err) && err != "") Console.Error.WriteLine("mail queue: " + err);
    }
}
