/// <summary>Column names of a template's CAX properties (ES_TMP_CAXPROP).</summary>
public static class EnumCaxInfo
{
    public const string BIND_CAXDOCTYPE = "BIND_CAXDOCTYPE";
}
