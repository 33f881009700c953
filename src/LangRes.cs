/// <summary>Texts of the template designer by number. The texts are resources this tree does not hold: the number stands for the text.</summary>
public static class LangRes
{
    public static string GetStr(int n) => BaseDBOperator.MsgKey(n);
}
