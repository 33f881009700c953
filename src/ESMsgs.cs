/// <summary>Message texts by number (resources this tree does not hold): a key stands for its text, with its arguments after it.</summary>
public static class ESMsgs
{
    public static string GetText(int key) => em.gcb(key);
    public static string Format(int key, params string[] args) => em.gbz(key, args);
}
