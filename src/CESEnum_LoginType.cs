/// <summary>How a session logged in; the default (0) is an ordinary client login.</summary>
public enum CESEnum_LoginType
{
    logESClient = 0, // named so that a session's kind can be shown (ESSessionRepo.Terminate drops the "log")
    logESWeb = 1,
    logWxMp = 2
}
