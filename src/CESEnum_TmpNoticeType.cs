/// <summary>Kind of a notice (ES_Notice.NoticeType) the template notices make: one raised by a template's condition (2; a notice published from a record by hand is 1).</summary>
public enum CESEnum_TmpNoticeType
{
    fromExp = 2
}
