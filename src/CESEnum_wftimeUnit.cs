/// <summary>Unit of a deadline or reminder interval (ES_WftDeadline.TdUnit/RmdUnit/ReUnit).</summary>
public enum CESEnum_wftimeUnit
{
    tuMinute = 0,
    tuHour = 1,
    tuDay = 2,
    tuWeek = 3,
    tuMonth = 4
}
