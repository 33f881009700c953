/// <summary>
/// How a task's deadline is set (ES_WftDeadline.IfDeadLine): none, an interval from now
/// (TdNum TdUnit), a point of time (day/week/time of the period), or a date field of the record.
/// </summary>
public enum CESEnum_wfdlType
{
    judgeNothing = 0,
    Interval = 1,
    timePoint = 2,
    fldtime = 3
}
