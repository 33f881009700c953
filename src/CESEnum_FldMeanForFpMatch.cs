/// <summary>What a field's value means when fingerprints are matched among the users it names (ES_Rtfs.FldMeanForFpMatch); 0 adds no filter.</summary>
public enum CESEnum_FldMeanForFpMatch
{
    kMatchUserName = 1,
    kMatchUserLogin = 2,
    kMatchDeptNo = 3,
    kMatchDeptFullName = 4,
    kMatchRoleName = 5
}
