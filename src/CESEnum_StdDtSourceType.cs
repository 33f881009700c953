/// <summary>Source kinds of a standard's values (CESType_StdDt.DsType, an int): 0 is a fixed list.</summary>
public static class CESEnum_StdDtSourceType
{
    public const int eComboDS_FixedList = 0;
}
