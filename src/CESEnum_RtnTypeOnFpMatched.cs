/// <summary>What a fingerprint match returns (ES_Rtfs.RtnTypeOnFpMatched); any other value returns nothing.</summary>
public enum CESEnum_RtnTypeOnFpMatched
{
    kRtnUserName = 1,
    kRtnUserLogin = 2,
    kRtnConst = 3
}
