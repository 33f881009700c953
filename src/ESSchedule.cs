/*
 * Defines a schedule (ESSchedule), an automatic task that carries one (ESAutoTask), the task-type
 * enum and a list type for tasks. ESSchedule holds a cycle unit with its count, a weekday mask, a
 * day of month, quarter months, a custom base date and a daily window of StartTime to EndTime with
 * an optional repeat interval. Description turns those settings into two lines of display text.
 * GetNextTime works out the next run moment after a given time: it builds the run slots of a day,
 * takes the first one later than that time, or else moves forward by the cycle. It then checks the
 * result against the daily end time, which may call it again. ESAutoTask pairs a task type, name,
 * enable flag and id with a schedule, and keeps copies of the id and name it was stored under.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 定时任务
/// </summary>
public class ESSchedule : BOItem 
{
    /// <summary>
    /// Picks the branch taken in Description and GetNextTime; a value matching none of their cases
    /// makes GetNextTime return DateTime.MinValue.
    /// </summary>
    CESEnum_TimeUnit _Cycle = 0;
    /// <summary>
    /// 运行周期
    /// </summary>
    public CESEnum_TimeUnit Cycle
    {
        get { return _Cycle; }
        set { _Cycle = value; }
    }

    /// <summary>
    /// Step count for wrap-around: days for tuDay, 7 * CycleNum days for tuWeek, months for tuMonth
    /// and 3 * CycleNum months for tuQuarter; the constructor sets 1.
    /// </summary>
    int _CycleNum = 0;
    /// <summary>
    /// 周期,每天/每周/每月/每季度
    /// </summary>
    public int CycleNum
    {
        get { return _CycleNum; }
        set { _CycleNum = value; }
    }

    /// <summary>
    /// Seven characters where '1' marks a run day; GetNextTime pairs index 0 with Monday and index
    /// 6 with Sunday, and a string shorter than seven throws when indexed.
    /// </summary>
    string _Wks = "";
    /// <summary>
    /// 如果是每周,星期
    /// </summary>
    public string Wks
    {
        get { return _Wks; }
        set { _Wks = value; }
    }

    /// <summary>
    /// 0, or a day past the month's length, means the month's last day in GetNextTime (MonthDay 31
    /// in a 30-day month runs on day 30).
    /// </summary>
    int _MonthDay = 0;
    /// <summary>
    /// 如果是每月/每季度,月中的第几天
    /// </summary>
    public int MonthDay
    {
        get { return _MonthDay; }
        set { _MonthDay = value; }
    }

    /// <summary>
    /// 1 gives a single run at StartTime; 0 together with Interval &gt; 0 repeats runs through the
    /// day.
    /// </summary>
    int _TimesOneDay = 0;

    public int TimesOneDay
    {
        get { return _TimesOneDay; }
        set { _TimesOneDay = value; }
    }

    /// <summary>
    /// Only the hour, minute and second are read; the date part is ignored everywhere.
    /// </summary>
    DateTime _StartTime = DateTime.MinValue;
    /// <summary>
    /// 任务起始时间
    /// </summary>
    public DateTime StartTime
    {
        get { return _StartTime; }
        set { _StartTime = value; }
    }

    /// <summary>
    /// Only the time of day is read; the slot lists run on to midnight, and EndTime is applied only
    /// in the final check of GetNextTime.
    /// </summary>
    DateTime _EndTime = DateTime.MinValue;
    /// <summary>
    /// 任务结束时间
    /// </summary>
    public DateTime EndTime
    {
        get { return _EndTime; }
        set { _EndTime = value; }
    }

    /// <summary>
    /// Example: StartTime 08:00, Interval 2, ValUnit 0 gives slots 08:00, 10:00, ... 22:00; the
    /// next step reaches 24:00 and stops the list.
    /// </summary>
    int _Interval = 0;
    /// <summary>
    /// 间隔时间
    /// </summary>
    public int Interval
    {
        get { return _Interval; }
        set { _Interval = value; }
    }

    /// <summary>
    /// Description also uses it as an offset, taking the unit text from id 3217 + ValUnit.
    /// </summary>
    int _ValUnit = 0;

    public int ValUnit
    {
        get { return _ValUnit; }
        set { _ValUnit = value; }
    }

    /// <summary>
    /// Searched with Contains for the digits 1, 2 and 3, each marking that month of the quarter;
    /// Description prints the string as is.
    /// </summary>
    string _Months = "";
    /// <summary>
    /// 哪几个月执行,适用每季度执行
    /// </summary>
    public string Months
    {
        get { return _Months; }
        set { _Months = value; }
    }

    /// <summary>
    /// For tuCustom the date gives the run day; with CustomUnit tuMonth only its year and month are
    /// used, and MonthDay supplies the day.
    /// </summary>
    DateTime _BaseTime = DateTime.MinValue;
    /// <summary>
    /// 基准时间
    /// </summary>
    public DateTime BaseTime
    {
        get { return _BaseTime; }
        set { _BaseTime = value; }
    }

    /// <summary>
    /// 0 means a single run on BaseTime's date; otherwise the number of CustomUnit steps between
    /// runs.
    /// </summary>
    int _CustomInterval = 0;
    /// <summary>
    /// 自定义时间间隔
    /// </summary>
    public int CustomInterval
    {
        get { return _CustomInterval; }
        set { _CustomInterval = value; }
    }

    /// <summary>
    /// Holds a CESEnum_TimeUnit as an int; only tuDay and tuMonth are handled, and any other value
    /// leaves GetNextTime returning DateTime.MinValue.
    /// </summary>
    int _CustomUnit = 0;
    /// <summary>
    /// 自定义时间单位
    /// </summary>
    public int CustomUnit
    {
        get { return _CustomUnit; }
        set { _CustomUnit = value; }
    }

    /// <summary>
    /// Wks gets seven '0' characters so Wks[0] to Wks[6] can be indexed, and CycleNum 1 makes
    /// wrap-around move by one unit.
    /// </summary>
    public ESSchedule()
    {
        Wks = "0000000";
        Months = string.Empty;
        CycleNum = 1;
    }

    /// <summary>
    /// Empty for a schedule; the ESAutoTask override is the one that records stored values.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {

    }

    /// <summary>
    /// The day part comes from Cycle (and CustomUnit for tuCustom), the time part from TimesOneDay;
    /// each part is message text chosen by id with settings filled in.
    /// </summary>
    public string Description()
    {
        string sWeekDay = "";
        string sDay = "";
        string sTime = "";

        switch (Cycle)
        {
            case CESEnum_TimeUnit.tuDay:
                sDay = GetErrMsg(3201, CycleNum.ToString());
                break;
            case CESEnum_TimeUnit.tuWeek:
                // Index i - 1 of Wks maps to text id 3206 + i, so the seven positions use ids 3207
                // to 3213, in Wks order.
                for (int i = 1; i < 8; i++)
                {
                    if (Wks[i - 1] == '1')
                    {
                        Pubfunc.f_appItemToList(em.gcb(3206 + i), ref sWeekDay, "," , false);
                    }
                }

                sDay = GetErrMsg(3202, CycleNum.ToString(), sWeekDay); 
                break;

            case CESEnum_TimeUnit.tuMonth:
                // MonthDay 0 takes a text without a day argument, matching the last-day rule in
                // GetNextTime.
                if (MonthDay == 0)
                {
                    sDay = GetErrMsg(3204, CycleNum.ToString());
                }
                else
                {
                    sDay = GetErrMsg(3203, CycleNum.ToString(), MonthDay.ToString());
                }
                break;

            case CESEnum_TimeUnit.tuQuarter:
                if (MonthDay == 0)
                {
                    sDay = GetErrMsg(3220, CycleNum.ToString(), Months);
                }
                else
                {
                    sDay = GetErrMsg(3219, CycleNum.ToString(), Months, MonthDay.ToString());
                }
                break;

            case CESEnum_TimeUnit.tuCustom:
                // The "/" in this custom format is the culture's date separator, so the printed
                // separator can vary; a comma always follows the date.
                sDay = GetErrMsg(3221, BaseTime.ToString("yyyy/MM/dd")) + ",";
                if (CustomInterval == 0)
                {
                    sDay += em.gby("R3222", "仅一次");
                }
                else
                {
                    // Only tuDay and tuMonth add a repeat text, so any other unit leaves the day
                    // part ending with the comma.
                    switch ((CESEnum_TimeUnit)CustomUnit)
                    {
                        case CESEnum_TimeUnit.tuDay:
                            sDay += GetErrMsg(3201, CustomInterval.ToString());
                            break;
                        case CESEnum_TimeUnit.tuMonth:
                            if (MonthDay == 0)
                            {
                                sDay += GetErrMsg(3204, CustomInterval.ToString());
                            }
                            else
                            {
                                sDay += GetErrMsg(3203, CustomInterval.ToString(), MonthDay.ToString());
                            }
                            break;

                        default:
                            break;
                    }
                }
                break;
        }

        // Any value other than 1 shows the window and interval, even when Interval is 0 and
        // GetNextTime makes one run a day.
        if (TimesOneDay == 1)
        {
            sTime = GetErrMsg(3205, StartTime.ToString("HH:mm:ss"));
        }
        else
        {
            // Times print as 24-hour HH:mm:ss; the interval text is the number, a space and the
            // unit text for ValUnit.
            sTime = GetErrMsg(3206, StartTime.ToString("HH:mm:ss"), EndTime.ToString("HH:mm:ss"), Interval.ToString() + " " + GetErrMsg(3217 + ValUnit));
        }

        // Day part first, then the time part on a new line.
        return sDay + Environment.NewLine + sTime;
    }

    /// <summary>
    /// Returns the first slot strictly later than nowTime, so a slot equal to nowTime is skipped,
    /// except where a wrap-around step stops on one; DateTime.MinValue comes back when no branch
    /// yields a time.
    /// </summary>
    public DateTime GetNextTime(DateTime nowTime)
    {
        // newTime is only the EndTime check value at the end; _newTime is the candidate, and
        // DateTime.MinValue marks "not found yet".
        DateTime newTime = DateTime.MinValue;
        DateTime _newTime = DateTime.MinValue;
        int i;

        DateTime baseTime = DateTime.MinValue;

        List<DateTime> times = new List<DateTime>();

        switch (Cycle)
        {
            case CESEnum_TimeUnit.tuDay:
                // Midnight of nowTime's day; slots are minute offsets from it plus StartTime's
                // seconds.
                baseTime = new DateTime(nowTime.Year, nowTime.Month, nowTime.Day);
                // Example: StartTime 23:30, Interval 30, ValUnit 1: slot at minute 1410, next step
                // 1440 ends the loop, so one slot.
                i = StartTime.Hour * 60 + StartTime.Minute;
                while (i < 24 * 60)
                {
                    times.Add(baseTime.AddMinutes(i).AddSeconds(StartTime.Second));
                    if (TimesOneDay == 0 && Interval > 0)
                    {
                        // ValUnit 0 means Interval counts hours, otherwise minutes. Interval 0
                        // gives the one run at StartTime, as TimesOneDay 1 does.
                        if (ValUnit == 0)
                            i = i + Interval * 60;
                        else
                            i = i + Interval;
                    }
                    else
                    {
                        break;
                    }
                }

                // Slots are built in rising order, so the first one later than nowTime is the
                // earliest.
                for (i = 0; i < times.Count; i++)
                {
                    if (times[i] > nowTime)
                    {
                        _newTime = times[i];
                        break;
                    }
                }

                // No slot left today: today's first slot plus CycleNum days (StartTime 08:00,
                // CycleNum 2 gives 08:00 two days on).
                if (_newTime == DateTime.MinValue)
                {
                    _newTime = times[0].AddDays(CycleNum);
                }
                break;

            case CESEnum_TimeUnit.tuWeek:
                // Rotating Sunday to the front lets the loop read Wks[i - 1] for i 1 to 6 and
                // Wks[6] at i 7.
                string weekDays = Wks[6] + Wks.Substring(0, 6);
                bool flag = false;
                for (i = 1; i < 8; i++)
                {
                    flag = i < 7 ? weekDays[i] == '1' : weekDays[0] == '1';

                    if (flag)
                    {
                        // Offset from today to weekday i within this week (Monday to Sunday); for
                        // i == 7 (Sunday) and today Wednesday (3) this adds 4 days, and on a Sunday
                        // today counts as day 7.
                        baseTime = nowTime.AddDays(i - (nowTime.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)nowTime.DayOfWeek));
                        // Drops nowTime's time of day so slots start from midnight of the chosen
                        // weekday.
                        baseTime = new DateTime(baseTime.Year, baseTime.Month, baseTime.Day);
                        int j = StartTime.Hour * 60 + StartTime.Minute;
                        while (j < 24 * 60)
                        {
                            times.Add(baseTime.AddMinutes(j).AddSeconds(StartTime.Second));
                            if (TimesOneDay == 0 && Interval > 0)
                            {
                                if (ValUnit == 0)
                                    j = j + Interval * 60;
                                else
                                    j = j + Interval;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }

                // Days go Monday to Sunday and times rise within each day, so the list is sorted
                // and the first later slot is the earliest this week.
                for (i = 0; i < times.Count; i++)
                {
                    if (times[i] > nowTime)
                    {
                        _newTime = times[i];
                        break;
                    }
                }

                // Nothing left this week: the week's earliest slot plus 7 * CycleNum days; with no
                // '1' in Wks the list is empty and times[0] throws ArgumentOutOfRangeException.
                if (_newTime == DateTime.MinValue)
                {
                    _newTime = times[0].AddDays(7 * CycleNum);
                }
                break;

            case CESEnum_TimeUnit.tuMonth:
                if (MonthDay == 0)
                {
                    baseTime = nowTime.AddMonths(1);
                    baseTime = new DateTime(nowTime.Year, nowTime.Month, new DateTime(baseTime.Year, baseTime.Month, 1).AddDays(-1).Day, nowTime.Hour, nowTime.Minute, nowTime.Second);
                }
                    
                {
                    // The first of the next month minus one day gives the last day of nowTime's
                    // month.
                    baseTime = nowTime.AddMonths(1);
                    DateTime endTime = new DateTime(baseTime.Year, baseTime.Month, 1).AddDays(-1);
                    int maxDay = endTime.Day;

                    // Example: MonthDay 31 with nowTime in a 30-day month sets the run day to day
                    // 30.
                    if (MonthDay > maxDay || MonthDay == 0)
                    {
                        baseTime = new DateTime(nowTime.Year, nowTime.Month, maxDay);
                    }
                    else
                    {
                        baseTime = new DateTime(nowTime.Year, nowTime.Month, MonthDay);
                    }

                    i = StartTime.Hour * 60 + StartTime.Minute;
                    while (i < 24 * 60)
                    {
                        times.Add(baseTime.AddMinutes(i).AddSeconds(StartTime.Second));
                        if (TimesOneDay == 0 && Interval > 0)
                        {
                            if (ValUnit == 0)
                                i = i + Interval * 60;
                            else
                                i = i + Interval;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // If the run day is already past, every slot is earlier than nowTime and none
                    // is taken.
                    for (i = 0; i < times.Count; i++)
                    {
                        if (times[i] > nowTime)
                        {
                            _newTime = times[i];
                            break;
                        }
                    }

                    if (_newTime == DateTime.MinValue)
                    {
                        // AddMonths keeps the day number when it can, so for MonthDay 0, or a
                        // MonthDay the current month lacks, the day is reset below to MonthDay or to
                        // the target month's last day if that comes first (always, for MonthDay 0);
                        // 30 Apr + 1 month stays 30 May without that.
                        _newTime = times[0].AddMonths(CycleNum);

                        if (MonthDay == 0 || MonthDay > _newTime.Day)
                        {
                            baseTime = _newTime.AddMonths(1);
                            // 32 exceeds every month's length, so for MonthDay 0 the Math.Min
                            // picks the month's last day.
                            _newTime = new DateTime(_newTime.Year, _newTime.Month, Math.Min(MonthDay != 0 ? MonthDay : 32, new DateTime(baseTime.Year, baseTime.Month, 1).AddDays(-1).Day), _newTime.Hour, _newTime.Minute, _newTime.Second);
                        }
                    }
                }
                break;

            case CESEnum_TimeUnit.tuQuarter:
                // Holds the first day of each selected month in nowTime's quarter, then one
                // fallback month.
                Queue<DateTime> times2 = new Queue<DateTime>();
                for (i = 1; i <= 3; i++)
                {
                    if (Months.Contains(i.ToString()))
                    {
                        // Example: nowTime in month 8 gives (8 - 1) / 3 * 3 = 6, so i 1 to 3
                        // selects months 7, 8 and 9.
                        times2.Enqueue(new DateTime(nowTime.Year, (nowTime.Month - 1) / 3 * 3 + i, 1));
                    }
                }

                // Adds the first selected month CycleNum quarters later as the fallback; with no
                // digit 1 to 3 in Months the queue is empty and Peek throws
                // InvalidOperationException.
                times2.Enqueue(times2.Peek().AddMonths(CycleNum * 3));
                while (times2.Count > 0)
                {
                    baseTime = times2.Dequeue();
                    // The 1st plus one month minus one day is that month's last day; MonthDay, or
                    // 32 for 0, is capped by it.
                    baseTime = new DateTime(baseTime.Year, baseTime.Month, Math.Min(MonthDay != 0 ? MonthDay : 32, baseTime.AddMonths(1).AddDays(-1).Day));

                    //获取哪一天
                    if (baseTime.AddDays(1) < nowTime)
                    {
                        // Skips a run day whose next midnight lies before nowTime, since none of
                        // its slots can follow nowTime.
                        continue;
                    }

                    //获取当天的时间
                    i = StartTime.Hour * 60 + StartTime.Minute;
                    // Slots are tested while generated, and the loop stops at the first one later
                    // than nowTime.
                    while (i < 24 * 60)
                    {
                        DateTime _t = baseTime.AddMinutes(i).AddSeconds(StartTime.Second);

                        if (_t > nowTime)
                        {
                            _newTime = _t;
                            break;
                        }
                        else
                        {
                            if (TimesOneDay == 0 && Interval > 0)
                            {
                                if (ValUnit == 0)
                                    i = i + Interval * 60;
                                else
                                    i = i + Interval;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    //当前Quarter有安排运行时间
                    if (_newTime != DateTime.MinValue)
                    {
                        // Stops at the first queued day with a slot; if none has one,
                        // DateTime.MinValue is returned.
                        break;
                    }
                }
                break;

            case CESEnum_TimeUnit.tuCustom:
                // The run-once case compares with the clock here, not with nowTime.
                DateTime now = DateTime.Now;
                if (CustomInterval == 0)
                {
                    _newTime = new DateTime(BaseTime.Year, BaseTime.Month, BaseTime.Day, StartTime.Hour, StartTime.Minute, StartTime.Second);

                    // A run-once time already past becomes the current moment, so the task runs at
                    // once.
                    if (_newTime < now)
                    {
                        _newTime = now;
                    }
                }
                else
                {
                    // Slots are placed on BaseTime's date, not nowTime's.
                    if (CustomUnit == (int)CESEnum_TimeUnit.tuDay)
                    {
                        baseTime = new DateTime(BaseTime.Year, BaseTime.Month, BaseTime.Day);
                        i = StartTime.Hour * 60 + StartTime.Minute;
                        while (i < 24 * 60)
                        {
                            times.Add(baseTime.AddMinutes(i).AddSeconds(StartTime.Second));
                            if (TimesOneDay == 0 && Interval > 0)
                            {
                                if (ValUnit == 0)
                                    i = i + Interval * 60;
                                else
                                    i = i + Interval;
                            }
                            else
                            {
                                break;
                            }
                        }

                        for (i = 0; i < times.Count; i++)
                        {
                            if (times[i] > nowTime)
                            {
                                _newTime = times[i];
                                break;
                            }
                        }

                        // Only the first slot is stepped; example: nowTime 09:00 ten days after
                        // BaseTime, slot 08:00, CustomInterval 3 steps to days 3, 6, 9, 12 and
                        // returns day 12 at 08:00.
                        if (_newTime == DateTime.MinValue)
                        {
                            _newTime = times[0].AddDays(CustomInterval);
                            while (_newTime < nowTime)
                            {
                                _newTime = _newTime.AddDays(CustomInterval);
                            }
                        }
                    }
                    else if (CustomUnit == (int)CESEnum_TimeUnit.tuMonth)
                    {
                        // The day is MonthDay, or the month's last day for 0 or an overlong
                        // MonthDay; BaseTime's own day is dropped.
                        baseTime = BaseTime;
                        baseTime = baseTime.AddMonths(1);
                        DateTime endTime = new DateTime(baseTime.Year, baseTime.Month, 1);
                        endTime = endTime.AddDays(-1);
                        int maxDay = endTime.Day;

                        if (MonthDay > maxDay || MonthDay == 0)
                        {
                            baseTime = new DateTime(BaseTime.Year, BaseTime.Month, maxDay);
                        }
                        else
                        {
                            baseTime = new DateTime(BaseTime.Year, BaseTime.Month, MonthDay);
                        }

                        i = StartTime.Hour * 60 + StartTime.Minute;
                        while (i < 24 * 60)
                        {
                            times.Add(baseTime.AddMinutes(i).AddSeconds(StartTime.Second));
                            if (TimesOneDay == 0 && Interval > 0)
                            {
                                if (ValUnit == 0)
                                    i = i + Interval * 60;
                                else
                                    i = i + Interval;
                            }
                            else
                            {
                                break;
                            }
                        }

                        for (i = 0; i < times.Count; i++)
                        {
                            if (times[i] > nowTime)
                            {
                                _newTime = times[i];
                                break;
                            }
                        }

                        if (_newTime == DateTime.MinValue)
                        {
                            // The loop below uses <=, so a stepped slot equal to nowTime is passed
                            // over.
                            _newTime = times[0];

                            // Month jumps can shorten the day (31 Jan + 1 month = 28 or 29 Feb);
                            // each step, the first from times[0] too, resets the day to MonthDay, or
                            // to the month's last day if that comes first (always, for MonthDay 0).
                            while (_newTime <= nowTime)
                            {
                                _newTime = _newTime.AddMonths(CustomInterval);
                                if (MonthDay == 0 || MonthDay > _newTime.Day)
                                {
                                    baseTime = _newTime.AddMonths(1);
                                    _newTime = new DateTime(_newTime.Year, _newTime.Month, Math.Min(MonthDay != 0 ? MonthDay : 32, new DateTime(baseTime.Year, baseTime.Month, 1).AddDays(-1).Day), _newTime.Hour, _newTime.Minute, _newTime.Second);
                                }
                            }
                        }
                    }
                }
                break;
        }

        // Clamp check: if the candidate falls after today's EndTime time of day and runs are
        // repeated within the day, search again from that candidate, so a time past the daily
        // window rolls to the next valid day. When TimesOneDay is 1 or Interval is 0 (one run a
        // day), or the custom schedule runs only once (it has no later day), the candidate is
        // returned as is, even if later than EndTime.
        newTime = new DateTime(_newTime.Year, _newTime.Month, _newTime.Day, EndTime.Hour, EndTime.Minute, EndTime.Second);
        // Example: EndTime 18:00 and 30-minute slots from 08:00 with candidate 20:00; each call
        // moves one slot (20:30 ... 23:30) until the next day's 08:00 passes the check.
        if (_newTime.CompareTo(newTime) > 0 && TimesOneDay == 0 && Interval > 0 && !(Cycle == CESEnum_TimeUnit.tuCustom && CustomInterval == 0))
            return GetNextTime(_newTime);
        else
            return _newTime;
    }
}

/// <summary>
/// Members count on from the value before them; none and LdapUpdate are aliases, so LdapUpdate is
/// 9, Resave 10 and InitData 11.
/// </summary>
public enum CESEnum_AutoTaskType
{
    Unknown
    , none = Unknown // a filter on no type
    , AutoFill
    , BackupDB
    , DelData
    , Qry
    , AppSync
    , WfDeadline = 6 //流程启动后超时未完成提醒
    , TmpRmd     //临期临办事项提醒
    , Ldap       //ldap同步任务
    , LdapNotUpdateDept //ldap同步任务,保留部门信息不变
    , LdapUpdate = LdapNotUpdateDept // the name ESSyncLdapRepo reads it by (the LDAP update that keeps departments)
    , Resave
    , InitData
}

public class ESAutoTask : BOItem 
{
    /// <summary>
    /// Chooses the display text in GetTaskTypeName.
    /// </summary>
    public CESEnum_AutoTaskType TaskType;

    public string Name = "";

    /// <summary>
    /// Name_0 and Id_0 take Name and Id when the override below runs.
    /// </summary>
    public string Name_0 = "";
    public string Description = "";

    int _Id = 0;

    /// <summary>
    /// Only this assembly can assign it; it starts at 0.
    /// </summary>
    public int Id
    {
        get { return _Id; }
        internal set { _Id = value; }
    }

    int _Id_0 = 0;

    public int Id_0
    {
        get { return _Id_0; }
        internal set { _Id_0 = value; }
    }

    public bool HasSche = false;

    /// <summary>
    /// Each task starts with its own default schedule: no weekdays marked and CycleNum 1.
    /// </summary>
    public ESSchedule Schedule = new ESSchedule();

    public bool Enable = true;

    /// <summary>
    /// Copies Id into Id_0 and Name into Name_0 and sets the inherited ExistsInDB flag.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
        Id_0 = Id;
        Name_0 = Name;
        ExistsInDB = true;
    }

    /// <summary>Marks the task stored after a committed save, keeping its Id and Name as the stored ones.</summary>
    public void RefreshExistsInDB() => __n517a53d11601961337305597();

    /// <summary>
    /// Ldap and LdapNotUpdateDept, and so the alias LdapUpdate, share one text; Unknown, none and
    /// values outside the enum give "unknown".
    /// </summary>
    public static string GetTaskTypeName(CESEnum_AutoTaskType taskType)
    {
        string taskTypeName = "";
        switch (taskType)
        {
            case CESEnum_AutoTaskType.AutoFill:
                taskTypeName = em.gcb(53155);
                break;
            case CESEnum_AutoTaskType.BackupDB:
                taskTypeName = em.gcb(53156);
                break;
            case CESEnum_AutoTaskType.DelData:
                taskTypeName = em.gcb(53157);
                break;
            case CESEnum_AutoTaskType.Qry:
                taskTypeName = em.gcb(53158);
                break;
            case CESEnum_AutoTaskType.Ldap:
            case CESEnum_AutoTaskType.LdapNotUpdateDept:
                taskTypeName = em.gcb(53159);
                break;
            case CESEnum_AutoTaskType.AppSync:
                taskTypeName = em.gcb(53160);
                break;
            case CESEnum_AutoTaskType.WfDeadline:
                taskTypeName = em.gcb(53151);
                break;
            case CESEnum_AutoTaskType.TmpRmd:
                taskTypeName = em.gcb(63018);
                break;
            case CESEnum_AutoTaskType.Resave:
                taskTypeName = em.gcb(53175);
                break;
            case CESEnum_AutoTaskType.InitData:
                taskTypeName = em.gcb(53176);
                break;
            default:
                taskTypeName = "unknown";
                break;
        }

        return taskTypeName;
    }
}

/// <summary>
/// Only a typed BOList of ESAutoTask; it adds no members.
/// </summary>
public class ESAutoTasks : BOList<ESAutoTask> 
{
    public ESAutoTasks()
    {
    }
}
