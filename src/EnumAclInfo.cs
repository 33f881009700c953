/// <summary>Column names of the access rows (ES_Acl and the views over it).</summary>
public static class EnumAclInfo
{
    public const string UserId = "UserId";
}
