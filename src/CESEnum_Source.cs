/// <summary>Where a tree standard's values come from (CESType_StdDt.DsType, an int): 0 is its own fixed values.</summary>
public static class CESEnum_Source
{
    public const int fromLocal = 0;
}
