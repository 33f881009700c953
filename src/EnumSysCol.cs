/// <summary>Column names of the last change of a row.</summary>
public static class EnumSysCol
{
    public const string UpdTime = "UpdTime";
    public const string UpdUId = "UpdUId";
    public const string UpdUName = "UpdUName";
}
