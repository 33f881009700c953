/// <summary>
/// The kind of a notice (ES_Notice.NoticeType), stored and read as its number. The code names no
/// value; a notice published from a record is stored with 1.
/// </summary>
public enum CESEnum_NoticeType
{
}
