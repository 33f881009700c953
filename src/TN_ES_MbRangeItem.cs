/// <summary>The columns of ES_MbRangeItem that MbFuncInfoRepository reads.</summary>
public static class TN_ES_MbRangeItem
{
    public const string RtfId = "RtfId";
}
