/// <summary>
/// Message numbers (GetErrMsg keys) of the user part. A wrong one-time code is 21212, the number
/// ESUser1Repo.VerifyCode reports for the same case.
/// </summary>
public enum EnumSentenceCode
{
    GC_ParamEmpty = 21233,
    GC_UnameResetPwdInfo = 21234,
    GC_UpdateUserSFPTempSucc = 21235,
    GC_UpdateUseSFPTempInfo = 21236,
    GC_VerCodeErrMsg = 21212,
}
