/// <summary>The columns ES_v_MbFunc adds to ES_MbFunc, and those of the function views (ES_v_WxFunc) read with them.</summary>
public static class TN_ES_v_MbFunc
{
    public const string LinkName = "LinkName";
    public const string ClassId = "ClassId";
    public const string ClassName = "ClassName";
    public const string Path = "Path";
    public const string RtId = "RtId";
    public const string UserId = "UserId";
    public const string ObjId = "ObjId";
}
