using System.Linq;

/// <summary>
/// Message texts by number or key. The texts are resources this tree does not hold, so a key
/// stands for its text; FormatText puts the arguments after it.
/// </summary>
public static class MsgRes
{
    public static string GetText(int key, string defaultText = "") => key.ToString();
    public static string GetText(string key, string defaultText = "") => key;
    public static string FormatText(int key, string[] args) => FormatText(key.ToString(), args);
    public static string FormatText(string key, string[] args)
    {
        args = (args ?? new string[0]).Where(a => !string.IsNullOrEmpty(a)).ToArray();
        return args.Length == 0 ? key : key + " " + string.Join(" ", args);
    }
}
