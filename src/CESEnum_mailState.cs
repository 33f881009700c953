/// <summary>State of a queued mail (ES_MailQ.State: 0 waiting, 1 sent, 2 failed); mailAll (-1) is a filter value only.</summary>
public enum CESEnum_mailState
{
    mailAll = -1,
    mailWait = 0,
    mailSucc = 1,
    mailFail = 2
}
