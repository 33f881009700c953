/// <summary>Which users a fingerprint is matched against (ES_Rtfs.ScopeOfFpMatch).</summary>
public enum CESEnum_ScopeOfFpMatch
{
    kUserOnThisSession = 0,
    kUsersCanLoginWithFp = 1,
    kUsersThisWiTodo = 2,
    kUsersInFldScope = 3
}
