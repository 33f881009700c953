/// <summary>The columns of ES_TmpWaterMarking, a template's watermarks by use (UseFor).</summary>
public static class TN_ES_TmpWaterMarking
{
    /// <summary>
    /// RtId has the same text as TN_ES_v_MbFunc.RtId, and UpdTime below matches
    /// TN_ES_MbFunc.UpdTime, so the same string names the column in each table.
    /// </summary>
    public const string RtId = "RtId";
    public const string SheetId = "SheetId";
    public const string WaterMarkingStyle = "WaterMarkingStyle";
    public const string WaterMarkingContent = "WaterMarkingContent";
    public const string WaterMarkingFontName = "WaterMarkingFontName";
    public const string WaterMarkingFontSize = "WaterMarkingFontSize";
    public const string WaterMarkingFontColor = "WaterMarkingFontColor";
    public const string WaterMarkingAngle = "WaterMarkingAngle";
    public const string WaterMarkingImage = "WaterMarkingImage";
    public const string WaterMarkingImageFormat = "WaterMarkingImageFormat";
    public const string WaterMarkingOpacity = "WaterMarkingOpacity";
    public const string WaterMarkingPosition = "WaterMarkingPosition";
    /// <summary>
    /// UseFor is the column that keeps a template's watermarks apart by their use, as the class
    /// summary says.
    /// </summary>
    public const string UseFor = "UseFor";
    public const string UpdTime = "UpdTime";
    public const string ImgWidth = "ImgWidth";
    public const string ImgHeight = "ImgHeight";
}
