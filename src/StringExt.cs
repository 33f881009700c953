/// <summary>String conversions the login wire format uses.</summary>
public static class StringExt
{
    /// <summary>The integer the text holds; 0 for empty or non-numeric text (fields a sender left empty).</summary>
    public static int ToInt(this string s) => int.TryParse(s, out int n) ? n : 0;
}
