/*
 * Exercises the scheduled-task layer against the shared test database: timetable arithmetic in
 * ESSchedule.GetNextTime, the task repositories that save tasks and keep their planned runs in
 * ES_TaskSche, and the server loop Program.RunDueTasks that runs due plans through runners keyed
 * by task type. Each repository test follows the same order: save a task, which plans one pending
 * run (State 0), read it back, then move that run into the past so RunDueTasks picks it up.
 * Runners are put into the static Program.TaskRunners only for the length of a test and removed in
 * finally blocks. Template builds a real template with a business table for the delete, resave and
 * receive-data tasks.
 */
using System;
using System.Linq;
using ObraVan;
using ESCore.Entity;
using Xunit;

/// <summary>
/// Every class in the "db" collection shares one database and the static Program.TaskRunners and
/// cESM.IsInLocalDbMode, so xUnit runs them one after another rather than in parallel.
/// </summary>
[Collection("db")]
public class ScheduledTaskTests
{
    /// <summary>
    /// A fresh repository is made for every call; where a test needs ErrDescription after a failing
    /// call it keeps the instance in a local so the message is read from the same object.
    /// </summary>
    private static ESAutoTaskRepo Tasks()
    {
        var repo = new ESAutoTaskRepo();
        repo.Connect(Db.St);
        return repo;
    }

    /// <summary>
    /// One run a day at hour:minute; the 2000-01-01 date part plays no role, as every expected next
    /// time below uses only the time of day. EndTime equals StartTime, so the daily window holds
    /// that single slot.
    /// </summary>
    private static ESSchedule Daily(int hour, int minute)
    {
        var s = new ESSchedule { Cycle = CESEnum_TimeUnit.tuDay, TimesOneDay = 1, StartTime = new DateTime(2000, 1, 1, hour, minute, 0) };
        s.EndTime = s.StartTime;
        return s;
    }

    /// <summary>
    /// Rows come in SchNo order, so the first row is the oldest plan of the task.
    /// </summary>
    private static IESRecordset Plans(int taskId) =>
        Db.Query("select SchNo, PTime, State, Db from ES_TaskSche where TaskId = " + taskId + " order by SchNo", "ESSystem");

    /// <summary>A template of one table (its business table made) with its workbook, as the designer saves it.</summary>
    internal static cTmp Template(string name, params string[] flds)
    {
        // The true argument makes NewTable create the business table itself, named after the
        // template with a "T" suffix, with the given fields.
        cTmp x = TemplateJobTests.NewTmp(name);
        TemplateJobTests.NewTable(x, name + "T", true, flds);
        // The workbook file only has to exist for SaveFile; its text is never read back by these
        // tests.
        string book = System.IO.Path.GetTempFileName();
        System.IO.File.WriteAllText(book, "workbook");
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 20, Cn = 8 });
        var tmps = new cTmpRepo(Db.St);
        // The sheet list goes in as XML next to the file, in the xlsx format; a failure shows the
        // repository's message.
        Assert.True(tmps.SaveFile(x.RtId, book, sheets.ToXml(), CESEnum_fileFormat.xlsx), tmps.ErrDescription);
        return x;
    }

    /// <summary>
    /// Runs the task's planned run, made due, through the server's task duty with the runners it registers
    /// (ServerDuties.Register; its facades with a local database, as at the server's start): the run's state and message.
    /// </summary>
    internal static string RunByServer(int taskId)
    {
        // Only the pending run (State 0) is moved one minute into the past, so finished runs of
        // the task keep their times.
        Db.Exec("update ES_TaskSche set PTime = getdate() - interval '1 minute' where State = 0 and TaskId = " + taskId, "ESSystem");
        // Register fills Program.TaskRunners with the server's runners, and local-database mode is
        // set while they run, as they would be when the server starts.
        ServerDuties.Register();
        cESM.IsInLocalDbMode = true;
        // RunDueTasks returns how many runs it carried out; zero here would mean the task's runner
        // or plan was not found.
        try { Assert.True(Program.RunDueTasks(Db.St) > 0); }
        finally
        {
            cESM.IsInLocalDbMode = false;
            // The four runner types that Register added are taken out again so tests that follow
            // see the runner table without them.
            foreach (var k in new[] { CESEnum_AutoTaskType.InitData, CESEnum_AutoTaskType.Resave, CESEnum_AutoTaskType.DelData, CESEnum_AutoTaskType.AutoFill })
                Program.TaskRunners.Remove(k);
        }
        // Newest finished run first: after the run a new pending plan exists, so State <> 0 skips
        // it and picks the run just made.
        IESRecordset run = Db.Query("select State, Msg from ES_TaskSche where State <> 0 and TaskId = " + taskId + " order by SchNo desc", "ESSystem");
        // The enum name and the message are joined by a space, so a successful run with an empty
        // message reads "Done ".
        return (Enum_TaskScheState)run.get_fieldsInt("State") + " " + run.get_fieldsText("Msg");
    }

    [Fact]
    public void ScheduleGivesTheNextRunOfEachTimetable()
    {
        // 2026-03-11 is a Wednesday, 09:00; every timetable below is measured from it.
        var wed = new DateTime(2026, 3, 11, 9, 0, 0);
        // 08:30 has passed on the Wednesday, so the next run is Thursday 08:30; the 09:30 slot
        // below is still ahead and stays on the same day.
        Assert.Equal(new DateTime(2026, 3, 12, 8, 30, 0), Daily(8, 30).GetNextTime(wed));
        Assert.Equal(new DateTime(2026, 3, 11, 9, 30, 0), Daily(9, 30).GetNextTime(wed));

        var every2h = new ESSchedule { Cycle = CESEnum_TimeUnit.tuDay, Interval = 2, StartTime = new DateTime(2000, 1, 1, 8, 0, 0), EndTime = new DateTime(2000, 1, 1, 12, 0, 0) };
        // Every two hours from 08:00 to 12:00 gives slots 08:00, 10:00 and 12:00; at 09:00 the
        // next is 10:00, and at 12:30 the window is used up, so the next is 08:00 the following
        // day.
        Assert.Equal(new DateTime(2026, 3, 11, 10, 0, 0), every2h.GetNextTime(wed));
        Assert.Equal(new DateTime(2026, 3, 12, 8, 0, 0), every2h.GetNextTime(wed.AddHours(3.5)));
        var noStep = new ESSchedule { Cycle = CESEnum_TimeUnit.tuDay, StartTime = new DateTime(2000, 1, 1, 8, 0, 0) };   // several runs a day, Interval and EndTime left unset
        Assert.Equal(new DateTime(2026, 3, 12, 8, 0, 0), noStep.GetNextTime(wed));

        var mondays = new ESSchedule { Cycle = CESEnum_TimeUnit.tuWeek, Wks = "1000000", TimesOneDay = 1, StartTime = new DateTime(2000, 1, 1, 8, 0, 0) };
        // Wks has one flag per weekday starting with Monday, so "1000000" gives Monday 16 March at
        // 08:00.
        Assert.Equal(new DateTime(2026, 3, 16, 8, 0, 0), mondays.GetNextTime(wed));
        var sundays = new ESSchedule { Cycle = CESEnum_TimeUnit.tuWeek, Wks = "0000001", TimesOneDay = 1, StartTime = new DateTime(2000, 1, 1, 20, 0, 0) };
        Assert.Equal(new DateTime(2026, 3, 15, 20, 0, 0), sundays.GetNextTime(new DateTime(2026, 3, 15, 9, 0, 0)));   // on a Sunday, today's slot

        var monthEnd = new ESSchedule { Cycle = CESEnum_TimeUnit.tuMonth, TimesOneDay = 1, StartTime = new DateTime(2000, 1, 1, 18, 0, 0) };
        // A monthly cycle with no MonthDay runs on the month's last day: from 10 April that is 30
        // April 18:00, and once that slot has passed, 31 May.
        Assert.Equal(new DateTime(2026, 4, 30, 18, 0, 0), monthEnd.GetNextTime(new DateTime(2026, 4, 10)));
        Assert.Equal(new DateTime(2026, 5, 31, 18, 0, 0), monthEnd.GetNextTime(new DateTime(2026, 4, 30, 19, 0, 0)));

        // Description gives one line per part of the timetable, joined by Environment.NewLine.
        Assert.Equal("3201 1" + Environment.NewLine + "3205 08:30:00", Daily(8, 30).Description());
        Assert.Equal("unknown", ESAutoTask.GetTaskTypeName(CESEnum_AutoTaskType.Unknown));
        // A weekly cycle with no Wks string set cannot be read and throws
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ESSchedule { Cycle = CESEnum_TimeUnit.tuWeek, TimesOneDay = 1 }.GetNextTime(wed));
    }

    // A monthly run on the 31st, past in a 30-day month, comes next on the 31st of the month after.
    [Fact]
    public void MonthlyScheduleOnThe31stKeepsItsDayAfterAShortMonth()
    {
        var on31 = new ESSchedule { Cycle = CESEnum_TimeUnit.tuMonth, MonthDay = 31, TimesOneDay = 1, StartTime = new DateTime(2000, 1, 1, 18, 0, 0) };
        // April has 30 days, so day 31 falls back to 30 April; once past, May has a 31st and the
        // run keeps it.
        Assert.Equal(new DateTime(2026, 4, 30, 18, 0, 0), on31.GetNextTime(new DateTime(2026, 4, 10)));
        Assert.Equal(new DateTime(2026, 5, 31, 18, 0, 0), on31.GetNextTime(new DateTime(2026, 4, 30, 19, 0, 0)));
    }

    // A custom monthly run at month end, or on the 31st, based in a short month, comes next on that day of the month after.
    [Fact]
    public void CustomMonthlyScheduleBasedInAShortMonthKeepsItsDay()
    {
        var monthEnd = new ESSchedule { Cycle = CESEnum_TimeUnit.tuCustom, CustomInterval = 1, CustomUnit = (int)CESEnum_TimeUnit.tuMonth, BaseTime = new DateTime(2026, 2, 10), TimesOneDay = 1, StartTime = new DateTime(2000, 1, 1, 18, 0, 0) };
        // BaseTime in February with a one-month step and no MonthDay gives the month's last day,
        // so the next run after 1 March is 31 March 18:00.
        Assert.Equal(new DateTime(2026, 3, 31, 18, 0, 0), monthEnd.GetNextTime(new DateTime(2026, 3, 1)));
        // With MonthDay 31 and a base in 30-day April, the next run after 1 May is 31 May, not the
        // 30th.
        monthEnd.MonthDay = 31;
        monthEnd.BaseTime = new DateTime(2026, 4, 10);
        Assert.Equal(new DateTime(2026, 5, 31, 18, 0, 0), monthEnd.GetNextTime(new DateTime(2026, 5, 1)));
    }

    // A custom schedule that runs once, with several runs a day and no end time, gives its one run.
    [Fact]
    public void RunOnceCustomScheduleGivesItsRunPastTheDailyWindow()
    {
        var once = new ESSchedule { Cycle = CESEnum_TimeUnit.tuCustom, Interval = 2, BaseTime = new DateTime(2099, 1, 5), StartTime = new DateTime(2000, 1, 1, 8, 0, 0) };
        // The base date lies in the future, so the one run is that date at the 08:00 start time,
        // even though no EndTime bounds the day.
        Assert.Equal(new DateTime(2099, 1, 5, 8, 0, 0), once.GetNextTime(new DateTime(2026, 3, 11, 9, 0, 0)));
    }

    [Fact]
    public void TaskIsSavedPlannedDisabledAndDeleted()
    {
        // HasSche makes the save plan the first run; a task saved without it gets no plan.
        var t = new ESAutoTask { Name = "nightly", Description = "d", TaskType = CESEnum_AutoTaskType.Qry, HasSche = true, Schedule = Daily(23, 59) };
        ESAutoTaskRepo repo = Tasks();
        // Save takes the task by ref and sets Id and ExistsInDB on it.
        Assert.True(repo.Save(ref t), repo.ErrDescription);
        Assert.True(t.ExistsInDB && t.Id > 0);

        ESAutoTask read = Tasks().GetOne(t.Id);
        Assert.Equal("nightly", read.Name);
        Assert.Equal(CESEnum_TimeUnit.tuDay, read.Schedule.Cycle);
        Assert.Equal(new TimeSpan(23, 59, 0), read.Schedule.StartTime.TimeOfDay);
        Assert.Equal(t.Id, Tasks().GetAll().Find(x => x.Name == "nightly").Id);

        IESRecordset plan = Plans(t.Id);
        Assert.Equal(1, plan.rowCount);
        // The planned time equals GetNextTime from now, so the plan is computed at save time from
        // the current clock, and the plan's Db column is the application database of the
        // connection.
        Assert.Equal(t.Schedule.GetNextTime(DateTime.Now), plan.get_fieldsDate("PTime"));
        Assert.Equal("ESApp", plan.get_fieldsText("Db"));
        // GetLastPTime returns the pending run's planned time.
        Assert.Equal(plan.get_fieldsDate("PTime"), Tasks().GetLastPTime(t.Id));

        // The name "nightly" is already taken, so this save fails with a non-empty message.
        var same = new ESAutoTask { Name = "nightly", TaskType = CESEnum_AutoTaskType.Qry, Schedule = Daily(1, 0) };
        repo = Tasks();
        Assert.False(repo.Save(ref same));
        Assert.NotEqual("", repo.ErrDescription);

        Assert.True(Tasks().SetEnable(t.Id, false));
        Assert.False(Tasks().GetOne(t.Id).Enable);
        // Disabling removes the pending plan and enabling plans one again, so an enabled task with
        // a schedule holds one waiting run.
        Assert.Equal(0, Plans(t.Id).rowCount);
        repo = Tasks();
        Assert.True(repo.SetEnable(t.Id, true), repo.ErrDescription);
        Assert.True(Tasks().GetOne(t.Id).Enable);
        Assert.Equal(1, Plans(t.Id).rowCount);

        // The task read earlier is saved with a 06:00 slot; GetSche reads the stored schedule
        // back.
        read.Schedule = Daily(6, 0);
        Assert.True(Tasks().Save(ref read));
        Assert.Equal(6, Tasks().GetSche(t.Id).StartTime.Hour);
        repo = Tasks();
        // RefreshSche leaves exactly one planned run, at the new 06:00 slot.
        Assert.True(repo.RefreshSche(read), repo.ErrDescription);
        plan = Plans(t.Id);
        Assert.True(plan.rowCount == 1, "after RefreshSche");
        Assert.Equal(6, plan.get_fieldsDate("PTime").Hour);

        // DeleteBySchNo removes a single plan row; the task itself remains until Delete.
        Assert.True(Tasks().DeleteBySchNo(plan.get_fieldsInt("SchNo")));
        Assert.Equal(0, Plans(t.Id).rowCount);
        Assert.True(Tasks().Delete(t.Id));
        // GetOne of a deleted id returns an empty task with Id 0 rather than null.
        Assert.Equal(0, Tasks().GetOne(t.Id).Id);
    }

    [Fact]
    public void ServerRunsDueTasksLogsEachRunAndPlansTheNext()
    {
        var t = new ESAutoTask { Name = "due", TaskType = CESEnum_AutoTaskType.Qry, HasSche = true, Schedule = Daily(3, 0) };
        Assert.True(Tasks().Save(ref t));
        // Moves the pending plan one minute into the past so it is due.
        Db.Exec("update ES_TaskSche set PTime = getdate() - interval '1 minute' where TaskId = " + t.Id, "ESSystem");
        // With no runner registered for Qry, the due run is not carried out and the count is zero.
        Assert.Equal(0, Program.RunDueTasks(Db.St));

        int runs = 0;
        // A runner returns null for success or a message for failure; this one fails unless it
        // gets this task and the connection of the plan's ESApp database.
        Program.TaskRunners[CESEnum_AutoTaskType.Qry] = (task, st) => { runs++; return task.Id == t.Id && st.db == "ESApp" ? null : "wrong task"; };
        try
        {
            // The first call runs the due plan; the second finds nothing due because the new plan
            // is for 03:00 on a later day.
            Assert.Equal(1, Program.RunDueTasks(Db.St));
            Assert.Equal(0, Program.RunDueTasks(Db.St));
            IESRecordset plans = Db.Query("select State, ETime, PTime from ES_TaskSche where TaskId = " + t.Id + " order by SchNo", "ESSystem");
            // Two rows in SchNo order: the finished run, marked Done with an end time just now,
            // then the new pending plan at 03:00.
            Assert.Equal(2, plans.rowCount);
            Assert.Equal((int)Enum_TaskScheState.Done, plans.get_fieldsInt("State"));
            Assert.True(plans.get_fieldsDate("ETime") > DateTime.Now.AddMinutes(-1));
            plans.MoveNext();
            Assert.Equal((int)Enum_TaskScheState.NotStart, plans.get_fieldsInt("State"));
            Assert.Equal(3, plans.get_fieldsDate("PTime").Hour);

            // A failed run is logged and reported as the settings name (here: a notice to the task's creator, the administrator).
            Program.TaskRunners[CESEnum_AutoTaskType.Qry] = (task, st) => throw new InvalidOperationException("no data");
            // The application row lets the failure report find the ESApp database's application.
            Db.Exec("insert into ES_Application(AppId, AppName, Alias, Db) values (900, 'App', 'app', 'ESApp') on conflict do nothing", "ESSystem");
            // IM is switched on and TaskErrRemind lists which task types are reported and how; the
            // Qry failure is reported, and in the creator test further down a Resave failure is
            // not.
            Db.Exec("update ES_SysInfo set UseIM = 1, TaskErrRemind = '<taskTypes><item taskType=\"4\" news=\"1\" sendToCreator=\"1\"/></taskTypes>' where Id = 1", "ESSystem");
            Db.Exec("update ES_TaskSche set PTime = getdate() - interval '1 minute' where State = 0 and TaskId = " + t.Id, "ESSystem");
            // An exception from the runner still counts as a run: it is logged with State 3 and
            // the exception's message.
            Assert.Equal(1, Program.RunDueTasks(Db.St));
            Assert.Equal("no data", Db.Query("select Msg from ES_TaskSche where State = 3 and TaskId = " + t.Id, "ESSystem").get_fieldsText(0));
            Assert.Equal("no data", Db.Query("select ImBody from ES_ImQ where UserId = 1 and TaskId = " + t.Id, "ESSystem").get_fieldsText(0));
            Assert.Equal(1, runs);
        }
        finally
        {
            // Resets the settings and runner even when an assertion fails, so other tests see
            // reporting switched off.
            Db.Exec("update ES_SysInfo set UseIM = 0, TaskErrRemind = null where Id = 1", "ESSystem");
            Program.TaskRunners.Remove(CESEnum_AutoTaskType.Qry);
            Tasks().Delete(t.Id);
        }
    }

    [Fact]
    public void TaskRunsAreListedByStateTypeAndName()
    {
        // A distinct name lets the log filter below find only this task's rows.
        var t = new ESAutoTask { Name = "logged run", TaskType = CESEnum_AutoTaskType.Qry, HasSche = true, Schedule = Daily(4, 0) };
        Assert.True(Tasks().Save(ref t));
        Db.Exec("update ES_TaskSche set PTime = getdate() - interval '1 minute' where TaskId = " + t.Id, "ESSystem");
        Program.TaskRunners[CESEnum_AutoTaskType.Qry] = (task, st) => null;
        try { Assert.Equal(1, Program.RunDueTasks(Db.St)); }
        finally { Program.TaskRunners.Remove(CESEnum_AutoTaskType.Qry); }

        int rows = 0;
        // Page 0 and size 0 return every matching row; -1 means any state and 0 any type, and rows
        // receives the total count.
        var runs = Tasks().GetTaskScheLog(0, 0, ref rows, -1, 0, "logged");
        Assert.Equal(2, rows);
        // The pending plan made after the run has the higher SchNo and lists first, the finished
        // run second.
        Assert.Equal((int)Enum_TaskScheState.NotStart, runs[0].State);
        Assert.Equal("logged run", runs[1].TaskName);
        Assert.Equal((int)Enum_TaskScheState.Done, runs[1].State);
        Assert.Equal(CESEnum_AutoTaskType.Qry, runs[1].TaskType);

        // Filtering on the Done state and the Qry type leaves only the finished run.
        Assert.Single(Tasks().GetTaskScheLog(0, 0, ref rows, (int)CESEnum_AutoTaskState.Done, (int)CESEnum_AutoTaskType.Qry, "logged"));
        Assert.Empty(Tasks().GetTaskScheLog(0, 0, ref rows, -1, (int)CESEnum_AutoTaskType.Resave, "logged"));
        // Page 2 of size 1 is the second row, the finished run, while rows still reports the total
        // of 2.
        var page = Tasks().GetTaskScheLog(2, 1, ref rows, -1, 0, "logged");   // pages count from 1 (SqlHelper.getPageData)
        Assert.Equal(2, rows);
        Assert.Equal(runs[1].SchNo, Assert.Single(page).SchNo);
        Assert.Empty(Tasks().GetTaskScheLog(0, 0, ref rows, -1, 0, "it's not there"));

        // From an application login: the log of every database, its export, and its clearing (the pending run stays).
        Db.Exec("insert into ES_Application(AppId, AppName, Alias, Db) values (900, 'App', 'app', 'ESApp') on conflict do nothing", "ESSystem");
        ESAutoTaskRepo repo = Tasks();
        // This overload takes a filter object and reads the log of all applications' databases,
        // naming each row's application from ES_Application.
        var log = repo.GetTaskScheLog(0, 0, ref rows, new CESType_FilterTaskSche { TaskType = CESEnum_AutoTaskType.Qry });
        Assert.True(log.Count > 0, repo.ErrDescription);
        Assert.Equal("App", log.Single(x => x.SchNo == runs[1].SchNo).AppName);
        string file = System.IO.Path.GetTempFileName();
        repo = Tasks();
        // SaveLog writes one tab-separated line per run, with the task name followed by the
        // application name.
        Assert.True(repo.SaveLog(file), repo.ErrDescription);
        Assert.Contains("\tlogged run\tApp\t", System.IO.File.ReadAllText(file));
        repo = Tasks();
        // ClearSLog deletes finished runs only, so the task's waiting plan survives.
        Assert.True(repo.ClearSLog(), repo.ErrDescription);
        Assert.Equal(0, Db.Query("select count(*) from ES_TaskSche where State <> 0 and TaskId = " + t.Id, "ESSystem").get_fieldsInt(0));
        Assert.Equal(1, Waiting(t.Id));
        Assert.True(Tasks().Delete(t.Id));
    }

    [Fact]
    public void ReceiveDataTaskDescribesItsSource()
    {
        var t = new ESInitDataTask
        {
            XmlData = "<set><para ds='0' mt='orders' wfOption='1' fillerOption='0' filler='ann'><t name='lines'><jion pk='id' fk='order_id'/></t></para></set>"
        };
        // The task type is fixed by the class, not set by the caller.
        Assert.Equal(CESEnum_AutoTaskType.InitData, t.TaskType);
        // ShowDesc gives one line per part of the XML definition; a join shows indented by eight
        // spaces with its two keys.
        string[] lines = t.ShowDesc().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        Assert.Equal("8681686817", lines[0]);
        Assert.Contains("86819orders", lines);
        Assert.Contains("86820lines", lines);
        Assert.Contains("        86822id=86823order_id", lines);
        Assert.Contains("86827ann", lines);
        // With no XmlData the description is empty.
        Assert.Equal("", new ESInitDataTask().ShowDesc());
    }

    /// <summary>
    /// Same fresh-repository pattern as Tasks, for delete tasks.
    /// </summary>
    private static ESNfs.ESDelTaskRepo DelTasks()
    {
        var repo = new ESNfs.ESDelTaskRepo();
        repo.Connect(Db.St);
        return repo;
    }

    /// <summary>
    /// Counts the task's pending plans; each test expects one after a save with a schedule and none
    /// after the task is gone.
    /// </summary>
    private static int Waiting(int taskId) =>
        Db.Query("select count(*) from ES_TaskSche where State = 0 and TaskId = " + taskId, "ESSystem").get_fieldsInt(0);

    [Fact]
    public void DeleteTaskIsSavedPlannedListedAndGoesWithItsOnlyTemplate()
    {
        // A six-digit random suffix keeps table and template names apart between runs of the test;
        // rt is the new template's id.
        string n = "A15_Del" + Pubfunc.RandomNumberStr(6), rt = Template(n, "F1").RtId;
        // Task one has a single step on the real template; task two has two steps on ids that are
        // not templates.
        var one = new ESDelTask { Name = "del" + rt, HasSche = true, Schedule = Daily(2, 0) };
        one.Steps.Add(new CESType_DelStep { RtId = rt });
        var two = new ESDelTask { Name = "del2" + rt, HasSche = true, Schedule = Daily(3, 0) };
        two.Steps.Add(new CESType_DelStep { RtId = rt + "a" });
        two.Steps.Add(new CESType_DelStep { RtId = rt + "b" });
        string msg = "";
        // CheckUnique passes for a new name and fails once a task of that name is saved.
        Assert.True(DelTasks().CheckUnique(one, ref msg));
        ESNfs.ESDelTaskRepo repo = DelTasks();
        Assert.True(repo.Save(ref one), repo.ErrDescription);
        repo = DelTasks();
        Assert.True(repo.Save(ref two), repo.ErrDescription);
        Assert.False(DelTasks().CheckUnique(new ESDelTask { Name = one.Name }, ref msg));

        ESDelTask read = DelTasks().GetOne(two.Id);
        Assert.Equal(new[] { rt + "a", rt + "b" }, read.Steps.Select(s => s.RtId));
        // Steps are numbered from 1 in the order they were added.
        Assert.Equal(new[] { 1, 2 }, read.Steps.Select(s => s.StepNo));
        Assert.Equal(one.Id, DelTasks().GetOne(one.Name).Id);
        Assert.Contains(DelTasks().GetAll(), x => x.Id == two.Id);
        Assert.Equal(1, Waiting(one.Id));

        // The server runs it: the template's record goes, with its picture.
        Db.Exec($"insert into ES_RepCase(RcId, RtId, State) values ('{n}', '{rt}', 1); insert into {n}T(ExcelServerRcId, F1) values ('{n}', 5); insert into ES_CasePic(RcId, PicNo) values ('{n}', '1')");
        // The inserted record, its business-table row and its picture all belong to the template,
        // so running the delete task removes all three.
        Assert.Equal("Done ", RunByServer(one.Id));
        Assert.Equal(0, Db.Query($"select count(*) from ES_RepCase where RcId = '{n}'").get_fieldsInt(0) + Db.Query($"select count(*) from {n}T").get_fieldsInt(0));
        Assert.Equal(0, Db.Query($"select count(*) from ES_CasePic where RcId = '{n}'").get_fieldsInt(0));

        // The template is deleted (cTmpRepo.Delete): the task of only its step goes, the other stays.
        Assert.True(DelTasks().cgl(rt));
        // cgl removes the task whose only step is on the template, along with its pending plan;
        // task two, whose steps name other ids, keeps both steps.
        Assert.Equal(0, DelTasks().GetOne(one.Id).Id);
        Assert.Equal(0, Waiting(one.Id));
        Assert.Equal(2, DelTasks().GetOne(two.Id).Steps.Count);
        ESDelTask done = null;
        Assert.True(DelTasks().Delete(two.Id));
        Assert.True(DelTasks().Execute(two.Id, ref done)); // a task no longer stored reads as one without steps: done, nothing run
        Assert.Null(done);
    }

    private static ESResaveTaskRepo Resaves()
    {
        var repo = new ESResaveTaskRepo();
        repo.Connect(Db.St);
        return repo;
    }

    [Fact]
    public void ResaveTaskIsSavedListedAndGoesWithItsOnlyTemplate()
    {
        // Same setup as the delete test: a real template with an F1 field and a random name.
        string n = "A15_Re" + Pubfunc.RandomNumberStr(6), rt = Template(n, "F1").RtId;
        var t = new ESResaveTask { Name = "re" + rt, HasSche = true, Schedule = Daily(4, 0) };
        t.Steps.Add(new ESCore.Entity.CESType_ResaveStep { RtId = rt });
        ESResaveTaskRepo repo = Resaves();
        Assert.True(repo.Save(ref t), repo.ErrDescription);
        string msg = "";
        Assert.False(Resaves().CheckUnique(new ESResaveTask { Name = t.Name }, ref msg));
        Assert.Equal(rt, Resaves().GetOne(t.Name).Steps.Single().RtId);
        Assert.Contains(Resaves().GetAll(), x => x.Id == t.Id);
        Assert.Equal(1, Waiting(t.Id));

        // The server runs it: the template's record is saved again (its last save now).
        Db.Exec($"insert into ES_RepCase(RcId, RtId, State, LstFillDate) values ('{n}', '{rt}', 1, '2000-01-01'); insert into {n}T(ExcelServerRcId, F1) values ('{n}', 5)");
        // The record starts with a last save date in 2000, so a date within the last minute after
        // the run shows it was saved again.
        Assert.Equal("Done ", RunByServer(t.Id));
        Assert.True(Db.Query($"select LstFillDate from ES_RepCase where RcId = '{n}'").get_fieldsDate(0) > DateTime.Now.AddMinutes(-1));
        // chs removes the resave task whose only step is on the template, and with it its pending
        // plan.
        Assert.True(Resaves().chs(rt));
        Assert.Equal(0, Resaves().GetOne(t.Id).Id);
        Assert.Equal(0, Waiting(t.Id));
    }

    [Fact]
    public void AFailedRunIsReportedToTheTaskCreatorTheWaysTheSettingsName()
    {
        // A random id in a high range keeps this user apart from others in the database.
        int creator = 920000 + new Random().Next(9999);
        Db.Exec($"insert into ES_User(UserId, UserName, UserLogin, MobilePhone, Email) values ({creator}, 'c{creator}', 'c{creator}', '1360{creator}', 'c{creator}@example.org')");
        Db.Exec("insert into ES_Application(AppId, AppName, Alias, Db) values (900, 'App', 'app', 'ESApp') on conflict do nothing", "ESSystem");
        // Mail, SMS and IM are all switched on, and the one listed task type asks for news, mail
        // and SMS to its creator.
        Db.Exec("update ES_SysInfo set UseSmtp = 1, UseSMS = 1, UseIM = 1, TaskErrRemind = "
            + "'<taskTypes><item taskType=\"4\" news=\"1\" email=\"1\" sms=\"1\" sendToCreator=\"1\"/></taskTypes>' where Id = 1", "ESSystem");
        try
        {
            // An application's facade: the queues are in the system database.
            CESTypeConnState st = Db.St;
            // The static session id lets the cESM facade be used with this connection state
            // without a user login.
            st.loginInfo.sesId = cESM.cstStaticConnSesId;
            var m = new cESM();
            m.Connect(st);
            // The Qry failure is queued as one mail carrying the message, one SMS to the creator's
            // phone and one IM entry with task id 55.
            m.NotifyTaskExecErr(55, CESEnum_AutoTaskType.Qry, "ESApp", creator, "no data");
            // Resave is not listed in TaskErrRemind, so task 56 leaves no IM entry.
            m.NotifyTaskExecErr(56, CESEnum_AutoTaskType.Resave, "ESApp", creator, "not reported");
            Assert.Equal("no data", Db.Query($"select EmBody from ES_MailQ where MailTo = 'c{creator}@example.org'", "ESSystem").get_fieldsText(0));
            Assert.Equal(1, Db.Query($"select count(*) from ES_SmQSend where MobilePhone = '1360{creator}'", "ESSystem").get_fieldsInt(0));
            Assert.Equal(55, Db.Query($"select TaskId from ES_ImQ where UserId = {creator}", "ESSystem").get_fieldsInt(0));
            Assert.Equal(0, Db.Query("select count(*) from ES_ImQ where TaskId = 56", "ESSystem").get_fieldsInt(0));
        }
        finally { Db.Exec("update ES_SysInfo set UseSmtp = 0, UseSMS = 0, UseIM = 0, TaskErrRemind = null where Id = 1", "ESSystem"); }
    }

    [Fact]
    public void ReceiveDataTaskIsSavedReadPlannedAndGoesWithItsTemplate()
    {
        // The template has No and Qty fields; the receive-data task reads its business table with
        // No as key.
        string n = "A15_In" + Pubfunc.RandomNumberStr(6), rt = Template(n, "No", "Qty").RtId;
        var t = new ESInitDataTask { Name = "init" + rt, RtId = rt, HasSche = true, Schedule = Daily(5, 0),
            XmlData = $"<set><para ds='0' mt='{n}T' pk='No' wfOption='0' fillerOption='0' filler='admin'/></set>" };
        var repo = new ESInitDataTaskRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Save(ref t), repo.ErrDescription);
        Assert.Equal(1, Waiting(t.Id));
        repo = new ESInitDataTaskRepo();
        repo.Connect(Db.St);
        // The definition may be stored with double quotes, so it is compared after turning them
        // into single quotes.
        ESInitDataTask read = repo.GetOne(t.Name);
        Assert.Equal(rt, read.RtId);
        Assert.Contains($"mt='{n}T'", read.XmlData.Replace("\"", "'"));
        // Refreshing the schedule keeps one waiting run instead of adding a second.
        Assert.True(repo.RefreshSche(read), repo.ErrDescription);
        Assert.Equal(1, Waiting(t.Id));
        // A second task on the template keeps references of its own (MainRefId the task).
        var t2 = new ESInitDataTask { Name = "init2" + rt, RtId = rt, HasSche = true, Schedule = Daily(6, 0), XmlData = t.XmlData };
        Assert.True(repo.Save(ref t2), repo.ErrDescription);
        Assert.Equal(1, Waiting(t2.Id));

        // The server runs it: the business table's new rows become records of the template.
        Db.Exec($"insert into {n}T(No, Qty) values (1, 10), (2, 20)");
        // The two rows inserted without a record id become two records of the template, found by
        // joining on ExcelServerRcId.
        Assert.Equal("Done ", RunByServer(t.Id));
        Assert.Equal(2, Db.Query($"select count(*) from {n}T d join ES_RepCase c on c.RcId = d.ExcelServerRcId and c.RtId = '{rt}'").get_fieldsInt(0));
        // cgu removes every receive-data task of the template, both t and t2, and their pending
        // plans.
        Assert.True(repo.cgu(rt), repo.ErrDescription);
        Assert.Equal(0, Db.Query("select count(*) from ES_InitDataTask where RtId = '" + rt + "'").get_fieldsInt(0));
        Assert.Equal(0, Waiting(t.Id));
    }

    // Renaming the main table and its key field together renames both in the task's definition.
    [Fact]
    public void ReceiveDataTaskFollowsARenameOfItsMainTableAndKey()
    {
        string n = "A15_Rn" + Pubfunc.RandomNumberStr(6), rt = Template(n, "No", "Qty").RtId;
        var t = new ESInitDataTask { Name = "init" + rt, RtId = rt, XmlData = $"<set><para ds='0' mt='{n}T' pk='No' wfOption='0' fillerOption='0' filler='admin'/></set>" };
        var repo = new ESInitDataTaskRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Save(ref t), repo.ErrDescription);
        // The table and field are renamed directly in ES_DataTable and ES_DataField before cgw is
        // told of the change.
        Db.Exec($"update ES_DataField set FldName = 'Nr', RealName = 'Nr' where FldName = 'No' and DtId = (select DtId from ES_DataTable where DtName = '{n}T'); update ES_DataTable set DtName = '{n}U', RealName = '{n}U' where DtName = '{n}T'");
        // cgw takes the template, the task id as text, table renames as old:new and field renames
        // as table.old:new with the new table name; the definition then names the new table and
        // key.
        Assert.True(repo.cgw(rt, t.Id.ToString(), $"{n}T:{n}U", $"{n}U.No:Nr"), repo.ErrDescription);
        Assert.Contains($"mt='{n}U' pk='Nr'", repo.GetOne(t.Name).XmlData.Replace("\"", "'"));
    }

    // A sub-table filter picks the main rows; the sub tables read with them come whole: a task with
    // another template's step too loses only the deleted template's step (ESDelTaskRepo.cgl, ESResaveTaskRepo.chs).
    [Fact]
    public void ATaskOfSeveralTemplatesLosesOnlyTheDeletedOnesStep()
    {
        // The ids need not be real templates: cgl and chs work from the steps stored on the tasks.
        string rt = "rt" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var del = new ESDelTask { Name = "dm" + rt };
        del.Steps.Add(new CESType_DelStep { RtId = rt });
        del.Steps.Add(new CESType_DelStep { RtId = rt + "x" });
        var re = new ESResaveTask { Name = "rm" + rt };
        re.Steps.Add(new ESCore.Entity.CESType_ResaveStep { RtId = rt });
        re.Steps.Add(new ESCore.Entity.CESType_ResaveStep { RtId = rt + "x" });
        ESNfs.ESDelTaskRepo dr = DelTasks();
        Assert.True(dr.Save(ref del), dr.ErrDescription);
        ESResaveTaskRepo rr = Resaves();
        Assert.True(rr.Save(ref re), rr.ErrDescription);
        // Each task keeps only the step on the other id after the removal.
        Assert.True(DelTasks().cgl(rt));
        Assert.True(Resaves().chs(rt));
        Assert.Equal(rt + "x", DelTasks().GetOne(del.Id).Steps.Single().RtId);
        Assert.Equal(rt + "x", Resaves().GetOne(re.Id).Steps.Single().RtId);
    }
}
