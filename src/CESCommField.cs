/// <summary>Column names of the user data filters (ES_UserDataFilter) and the tables joined to them.</summary>
public static class CESCommField
{
    public const string DfId = "DfId";
    public const string RtId = "RtId";
    public const string UserId = "UserId";
    public const string TvType = "TvType";
    public const string DataFilter = "DataFilter";
    public const string FilterDesc = "FilterDesc";
    public const string FilterName = "FilterName";
    public const string DataType = "DataType";
    public const string TId = "TId";
    public const string ItmType = "ItmType";
    public const string ObjId = "ObjId";
}
