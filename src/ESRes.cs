/// <summary>
/// Message texts by number for the synchronisation settings. The texts are resources this tree
/// does not hold, so the number stands for its text; GetFmtMsg puts the arguments after it.
/// </summary>
public static class ESRes
{
    public static string GetMsg(int key) => MsgRes.GetText(key);
    public static string GetFmtMsg(int key, string[] args) => MsgRes.FormatText(key, args);
}
