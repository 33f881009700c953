using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ES;
using ObraVan;

/// <summary>
/// The application server's start: reads server.ini, creates the schema in an empty database,
/// then listens on loopback for DBAgent clients.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 4 && args[0] == "ldap") return ServerDuties.ImportLdap(args[1], args[2], int.Parse(args[3]));   // the child process of an LDAP import
        ServerIni ini = DBHelper.Settings;
        UseProgramDirectory();
        ESSchemaInstaller.Install(ini.Get("appDbs").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        RegisterAppDbs(ini.Get("appDbs").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        AutoIdStart.Run(ini.Get("appDbs").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        ServerDuties.RefreshSyncInfo(DutyState());
        cESM.IsInLocalDbMode = true;   // the facades of the server's duties commit and save through a local database of their own
        Listen(ini.listenPort);
        StartDuties(ini);
        Console.WriteLine("ESServer listening on 127.0.0.1:" + ini.listenPort);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Registers each application database of the settings that no application names yet, as ESApplicationRepo.CreateWithDB registers an existing database.</summary>
    public static void RegisterAppDbs(IEnumerable<string> appDbs)
    {
        foreach (string db in appDbs)
        {
            var repo = new ESApplicationRepo();
            repo.Connect(DutyState());
            cESApplication app = repo.GetOne(db);
            if (app == null) throw new ESDBException(repo.ErrDescription);
            if (app.AppId == 0 && !repo.CreateWithDB(new cESApplication { AppName = db, Alias = db, Db = db })) throw new ESDBException(repo.ErrDescription);
        }
    }

    /// <summary>Programs the code starts by name (ESUpgradeDB.exe) are found beside this one.</summary>
    public static void UseProgramDirectory()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory, path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.Split(Path.PathSeparator).Contains(dir)) Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
    }

    /// <summary>Starts answering DBAgent clients on 127.0.0.1:port (0 picks a free port).</summary>
    public static TcpListener Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }
            catch (SocketException) { }   // the listener was stopped
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
        return listener;
    }

    /// <summary>Answers one request line of a DBAgent (see DBAgent for the format).</summary>
    private static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream ns = client.GetStream())
        using (var reader = new StreamReader(ns, Encoding.ASCII))
        using (var writer = new StreamWriter(ns, Encoding.ASCII) { NewLine = "\n", AutoFlush = true })
        {
            try
            {
                string[] f = (reader.ReadLine() ?? "").Split('\t');
                switch (f[0])
                {
                    case "SHAKEHAND":
                        writer.WriteLine("OK");
                        break;
                    case "LOGIN": writer.WriteLine(LoginHandler.Reply(f)); break;
                    case "MSG": writer.WriteLine(SessionFacades.Relay(f)); break;
                    default:
                        writer.WriteLine("ERR\t" + DBAgent.Encode("-1") + "\t" + DBAgent.Encode("Unknown request: " + f[0]));
                        break;
                }
            }
            catch (Exception e)
            {
                writer.WriteLine("ERR\t" + DBAgent.Encode("-1") + "\t" + DBAgent.Encode(e.Message));
            }
        }
    }

    #region periodic duties: SMS queue, automatic tasks
    /// <summary>Starts the periodic duties, each on a thread of its own.</summary>
    public static void StartDuties(ServerIni ini)
    {
        ReminderDuties.Register();
        ServerDuties.Register();
        TaskRunners[CESEnum_AutoTaskType.BackupDB] = ServerDuties.RunBackupPlan;
        TaskRunners[CESEnum_AutoTaskType.Ldap] = TaskRunners[CESEnum_AutoTaskType.LdapUpdate] = ServerDuties.RunLdapImport;
        Every(() => SmsPeriod(ini), () => SendWaitingSms(DutyState()), "SMS queue");
        Every(() => int.Parse(ini.Get("taskPeriod", "60")), () => RunDueTasks(DutyState()), "automatic tasks");
        Every(() => int.Parse(ini.Get("syncPeriod", "60")), () => ServerDuties.RunDueSyncs(DutyState()), "synchronisation");
        Every(() => int.Parse(ini.Get("mailPeriod", "60")), () => ServerDuties.SendWaitingMail(DutyState()), "mail queue");
        Every(() => int.Parse(ini.Get("facadePeriod", "60")), () => FacadeDuties.Run(DutyState()), "facade duties");
    }

    /// <summary>Runs duty, then waits period() seconds, for ever; a failure is written out and the next run comes.</summary>
    private static void Every(Func<int> period, Action duty, string name)
    {
        new Thread(() =>
        {
            while (true)
            {
                int seconds = 60;
                try { duty(); seconds = Math.Max(1, period()); }
                catch (Exception e) { Console.Error.WriteLine(name + ": " + e.Message); }
                Thread.Sleep(seconds * 1000);
            }
        }) { IsBackground = true, Name = name }.Start();
    }

    /// <summary>The connection state of the server's own duties: the system database.</summary>
    internal static CESTypeConnState DutyState()
    {
        var st = new CESTypeConnState { db = "ESSystem", server = "127.0.0.1", port = DBHelper.Settings.listenPort };   // the duties' operation messages come here
        st.loginInfo.userName = "ESServer";
        return st;
    }

    /// <summary>The SMS settings' Interval (seconds) when set, else server.ini smsPeriod (30).</summary>
    private static int SmsPeriod(ServerIni ini)
    {
        var repo = new ESSmsSettingRepo();
        repo.Connect(DutyState());
        cESSmsSetting s = repo.GetOne();
        return s != null && s.Interval > 0 ? s.Interval : int.Parse(ini.Get("smsPeriod", "30"));
    }

    /// <summary>ESSmsQ.Remove archives a message that failed for good with ErrCount 5: the tries a message gets.</summary>
    private const int SmsTries = 5;

    /// <summary>
    /// Sends the waiting SMS through the HTTP gateway of the settings (sender type other than 0,
    /// the modem), at most MaxNum a run when set, each message once a run: a sent one is archived
    /// as sent, a failed one counts its error and is archived as failed at its last try.
    /// Returns the number sent.
    /// </summary>
    public static int SendWaitingSms(CESTypeConnState st)
    {
        var settings = new ESSmsSettingRepo();
        settings.Connect(st);
        cESSmsSetting s = settings.GetOne();
        if (s == null || !s.IfUse || s.SmsSenderType == 0 || string.IsNullOrEmpty(s.SendSmsToUrl)) return 0;
        var sender = new ESSmsHttpSender { SendSmsToUrl = s.SendSmsToUrl, SuccessFlag = s.SuccessFlag, EncodeUrl = s.EncodeUrl, PlatformInfo = s.PlatformInfo };
        var queue = new ESSmsQ();
        queue.Connect(st);
        var tried = new HashSet<int>();
        int sent = 0;
        while (s.MaxNum <= 0 || tried.Count < s.MaxNum)
        {
            CESType_SmSend sm = null;
            if (queue.GetTop(ref sm) != 1 || !tried.Add(sm.SmId)) break;
            if (sender.SendOneMsg(sm.MobilePhone, sm.SmText))
            {
                if (queue.Remove(sm)) sent++;
            }
            else if (sm.ErrCount + 1 >= SmsTries) queue.Remove(sm, true, sender.ErrInfo.ErrDescription);
            else
            {
                sm.ErrDesc = sender.ErrInfo.ErrDescription;
                queue.UpdateSendSm(sm);
            }
        }
        return sent;
    }

    /// <summary>
    /// What runs an automatic task of a kind: it gets the task and the connection to the task's
    /// database, and returns null when the run succeeded, else what went wrong. Kinds with no
    /// runner here keep their planned runs waiting.
    /// </summary>
    public static readonly Dictionary<CESEnum_AutoTaskType, Func<ESAutoTask, CESTypeConnState, string>> TaskRunners =
        new Dictionary<CESEnum_AutoTaskType, Func<ESAutoTask, CESTypeConnState, string>>();

    /// <summary>
    /// Runs the planned runs that are due (ES_TaskSche, state not started, planned time past) of
    /// the enabled tasks that have a runner: each run is marked running, then done or failed with
    /// its end time and message (a failure reported by cESM.NotifyTaskExecErr), and the task's next
    /// run is planned (ESAutoTaskRepo.RefreshSche).
    /// Returns the number of runs made.
    /// </summary>
    public static int RunDueTasks(CESTypeConnState sys)
    {
        IDBAccessor dba = DBHelper.CreateDba(sys, "ESSystem");
        IESRecordset due = dba.ExecQuery("select SchNo, TaskId, Db from ES_TaskSche where State = " + (int)Enum_TaskScheState.NotStart
            + " and PTime <= getdate() order by PTime");
        if (due == null) throw new ESDBException(dba.errDescription);
        int runs = 0;
        for (; !due.eof; due.MoveNext())
        {
            CESTypeConnState st = sys;
            st.db = due.get_fieldsText("Db") == "" ? "ESSystem" : due.get_fieldsText("Db");
            var repo = new ESAutoTaskRepo();
            repo.Connect(st);
            ESAutoTask task = repo.GetOne(due.get_fieldsInt("TaskId"));
            if (task == null || !task.Enable || !TaskRunners.TryGetValue(task.TaskType, out var run)) continue;
            var p = new cESParams();
            p.SetInt(0, "State", (int)Enum_TaskScheState.Running);
            p.SetInt(1, "SchNo", due.get_fieldsInt("SchNo"));
            IESRecordset claimed = dba.ExecQuery("update ES_TaskSche set State = ? where SchNo = ? and State = 0 returning SchNo", p);
            if (claimed == null || claimed.eof) continue;
            string err;
            try { err = run(task, st); }
            catch (Exception e) { err = e.Message; }
            p = new cESParams();
            p.SetInt(0, "State", (int)(err == null ? Enum_TaskScheState.Done : Enum_TaskScheState.Fail));
            p.SetText(1, "Msg", err ?? "");
            p.SetInt(2, "SchNo", due.get_fieldsInt("SchNo"));
            string sql = "update ES_TaskSche set State = ?, ETime = getdate(), Msg = ? where SchNo = ?";
            if (!dba.ExecSql(ref sql, p)) throw new ESDBException(dba.errDescription);
            if (err != null) ServerDuties.Facade(st).NotifyTaskExecErr(task.Id, task.TaskType, st.db == "ESSystem" ? "" : st.db, 0, err);   // a system task's to the first application's administrator
            if (!repo.RefreshSche(task)) throw new ESProgException(repo.ErrDescription);
            runs++;
        }
        return runs;
    }
    #endregion
}
