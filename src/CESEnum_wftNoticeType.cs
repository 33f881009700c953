/// <summary>Kind of a task notice (ES_WftNotices.NoticeType, one notice of each kind per task).</summary>
public enum CESEnum_wftNoticeType
{
    Todo = 0,
    done = 1,
    deadLine = 2,
    sms = 3,
    news = 4,
    wxAndding = 5
}
