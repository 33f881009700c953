/// <summary>
/// Server refresh flag of a record's notice (ES_RepCase.SetNStateInServer): none (0), hasBeenSet
/// (1) to be evaluated again by the server as time passes, hasRefring (2) being refreshed by the
/// weekly run.
/// </summary>
public enum CESEnum_TmpNoticeSetStateInServer
{
    none = 0,
    hasBeenSet = 1,
    hasRefring = 2
}
