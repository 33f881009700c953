/// <summary>
/// Account state (ES_User.AccState): 0 normal, 1 locked, 2 stopped. Active accounts are the ones
/// below 2, and 2 is also what a registered user has until the first login.
/// </summary>
public enum CESEnum_UserState
{
    normal = 0,
    Normal = normal,
    esUserStateNormal = normal,
    stopped = 2
}
