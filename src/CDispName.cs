/// <summary>Display names by number. The texts are resources this tree does not hold, so the number stands for its text.</summary>
public static class CDispName
{
    public static string GetText(int key) => key.ToString();
    public static string GetTextOrDefault(int key, string defaultText) => key.ToString();
}
