/// <summary>The columns of the template view ES_v_Tmp that the mobile functions read.</summary>
public static class TN_ES_v_Tmp
{
    public const string FuncId = "FuncId";
}
