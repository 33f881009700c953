using System;

/// <summary>
/// A notice of a workflow task (ES_WftNotices): its title and text may hold field tokens
/// &lt;T{RttId}.F{RtfId}&gt;. For export the tokens are also kept with the table and field names
/// (the _Name members, RttName the table of the task's simple fields).
/// </summary>
[Serializable]
public class CESType_wftNotice
{
    public CESEnum_wftNoticeType NoticeType;
    public string NoticeTitle = "";
    public string NoticeSpec = "";
    public string NoticeTitle_Name = "";
    public string NoticeSpec_Name = "";
    public string RttName = "";
}
