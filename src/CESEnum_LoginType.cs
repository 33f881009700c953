/// <summary>How a session logged in; the default (0) is an ordinary client login.</summary>
public enum CESEnum_LoginType
{
    logESWeb = 1,
    logWxMp = 2
}
