/// <summary>Message texts by number for the facade's log lines (the key stands for the text).</summary>
public static class ComTool
{
    public static string GetErrMsg(int code, params string[] args) => BaseDBOperator.MsgKey(code, args);
}
