/// <summary>
/// The kind of a queued mail attachment (ES_MailQAtt.AttType): the record's form file kept in the
/// row (0), a picture (1) or a link file (2) of the record.
/// </summary>
public enum CESEnum_formAttType
{
    attMail = 0,
    attPic = 1,
    attLink = 2
}
