/// <summary>Column names of the object a template refers to (ES_BO as the template's object).</summary>
public static class EnumRefObjInfo
{
    public const string ObjNo = "ObjNo";
}
