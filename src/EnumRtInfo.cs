/// <summary>Column names of a template (ES_Tmp).</summary>
public static class EnumRtInfo
{
    public const string RtId = "RtId";
    public const string RtName = "RtName";
}
