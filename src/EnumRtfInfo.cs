/// <summary>Column names of a template field (ES_Rtfs, ES_v_Rtfs).</summary>
public static class EnumRtfInfo
{
    public const string RtId = "RtId";
    public const string BaseType = "BaseType";
}
