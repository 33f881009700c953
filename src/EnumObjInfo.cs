/// <summary>Column names of a business object (ES_BO).</summary>
public static class EnumObjInfo
{
    public const string ObjId = "ObjId";
    public const string ObjType = "ObjType";
}
