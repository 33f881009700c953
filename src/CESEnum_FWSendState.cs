/// <summary>The state of a to-do change queued for the external to-do portal (ES_FW.SendState).</summary>
public enum CESEnum_FWSendState
{
    Wait = 0,
    Succ = 1,
    Fail = 2,
}
