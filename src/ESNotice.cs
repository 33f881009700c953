/// <summary>
/// Holds a notice with a string Id whose setter is internal, text fields, AppId, DB, RcId, RtId, a
/// notice type and ValidDates; the internal override marks it as stored and copies Id into
/// __m_hIdInDB.
/// </summary>
public class ESNotice : BOItem
{
    private string __m_Id;
    public string Id
    {
        get
        {
            return __m_Id;
        }
        internal set
        {
            __m_Id = value;
        }
    }
    internal string __m_hIdInDB = "";
    public string Title = "";
    public string Content = "";
    public int AppId;
    public string DB = "";
    public string RcId = "";
    public string RtId = "";

    public CESEnum_NoticeType NoticeType;
    public int ValidDates;

    public ESNotice() { Id = ""; }
    internal override void __n517a53d11601961337305597()
    {
        ExistsInDB = true;
        __m_hIdInDB = Id;
    }
}

public class ESNoticeList : BOList<ESNotice>
{
}
