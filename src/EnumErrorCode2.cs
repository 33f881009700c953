/// <summary>Message numbers of the system-setting checks (GetErrMsg keys).</summary>
public enum EnumErrorCode2
{
    ESS_NotSetSmtp = 21232,
}
