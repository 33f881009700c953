/// <summary>Column names of the global protection settings (ES_GlobalSafe) the template code reads.</summary>
public static class cESModelKey
{
    public const string f_AssRWDeptSet = "AssRWDeptSet";
    public const string f_AssRWRoleSet = "AssRWRoleSet";
    public const string f_AssExcludeAdmin = "AssExcludeAdmin";
}
