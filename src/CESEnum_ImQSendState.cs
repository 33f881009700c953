/// <summary>
/// The state of a queued IM message, stored as its number: ES_ImQ holds the messages in state ok,
/// ES_ImQ_bak the failed ones (err).
/// </summary>
public enum CESEnum_ImQSendState
{
    ok = 0,
    err = 1
}
