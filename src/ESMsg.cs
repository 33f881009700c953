using System.Linq;

/// <summary>
/// Message texts by number or resource key. The texts are resources this tree does not hold, so the
/// key stands for its text, with any arguments after it.
/// </summary>
public static class ESMsg
{
    public static string GetMsg(int key, string dft = "") => key.ToString();
    public static string GetMsg(string key, string dft = "") => key;
    public static string FormatMsg(string msg, params string[] args) => ReplaceArgs(msg, args);
    public static string ReplaceArgs(string msg, string[] args) =>
        args == null || args.Length == 0 ? msg : msg + " " + string.Join(" ", args.Where(a => !string.IsNullOrEmpty(a)));
}
