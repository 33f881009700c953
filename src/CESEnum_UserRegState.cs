/// <summary>
/// State of a self-registered account, stored in ES_User.RegState and ES_UserRegInfo(His).RegState.
/// Accounts created by an administrator keep 0; the approval writes 2 (agreed) or 3 (refused).
/// </summary>
public enum CESEnum_UserRegState
{
    waiting = 1,
    valid = 2,
    rejected = 3,
}
