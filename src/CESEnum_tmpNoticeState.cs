/// <summary>
/// Notice state of a filed record (ES_RepCase.NoticeState): noRefForNoCaseSave (0) raised by no
/// condition yet, normal (1) raised by the template's notice condition (the state its update
/// writes, from which notices are made), noFilter (2) kept out of the condition's refreshes.
/// </summary>
public enum CESEnum_tmpNoticeState
{
    noRefForNoCaseSave = 0,
    normal = 1,
    noFilter = 2
}
