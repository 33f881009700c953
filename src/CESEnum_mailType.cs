/// <summary>What a queued mail is about (ES_MailQ.EmType); work-item mail goes to each recipient apart.</summary>
public enum CESEnum_mailType
{
    emUnknow = 0,
    emWi = 1,
    emQryRmd = 2
}
