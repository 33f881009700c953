using System;
using ObraVan;

/// <summary>
/// The facade's periodic duties, run every server.ini facadePeriod seconds from
/// Program.StartDuties: the facades of ended sessions let go (SessionFacades), work items due for automatic commit, the lock / delete-lock / hide
/// expressions, the notices, expired agents, the scheduled query refreshes and the deadline
/// reminders (each over every application), then the to-do changes of each application to the
/// external to-do portal.
/// </summary>
public static class FacadeDuties
{
    public static void Run(CESTypeConnState sys)
    {
        SessionFacades.DropEnded(sys);
        sys.loginInfo.sesId = cESM.cstStaticConnSesId;
        var m = new cESM();
        m.Connect(sys);
        Report("automatic commit", m.AutoCommit(), m);
        Report("locks", m.SetLocks(), m);
        Report("notices", m.SetNoticeState(), m);
        m.RevokeAgent();
        Report("agents", m.ErrNumber == 0, m);
        m.QryRefreshSch();
        Report("query refresh", m.ErrNumber == 0, m);
        Report("reminders", m.MakeReminderMails(), m);
        var apps = new ESApplicationRepo();
        apps.Connect(sys);
        cESApplications list = apps.GetAll();
        if (list == null) { Report("applications", false, apps); return; }
        foreach (cESApplication app in list)
        {
            CESTypeConnState st = sys;
            st.db = app.Db;
            st.loginInfo.appId = app.AppId;
            var f = new cESM();
            f.Connect(st);
            Report("to-do portal (" + app.Db + ")", f.SendFWNotify(), f);
        }
    }

    private static void Report(string duty, bool ok, BaseDBOperator x)
    {
        if (!ok) Console.Error.WriteLine(duty + ": " + x.ErrDescription);
    }
}
