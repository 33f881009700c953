/// <summary>
/// Message numbers of the second message table (GetErrMsg2 keys). An expired one-time code is
/// 21215, the number ESUser1Repo.VerifyCode reports for the same case.
/// </summary>
public enum EnumSentenceCode2
{
    ESS_EmailVerCode = 21237,
    ESS_VerCodeExpire = 21215,
}
