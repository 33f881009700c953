/// <summary>
/// Refined base type of a field (SpecialBaseType of the field views): base type times ten plus the
/// format. Dates are 30 + CESEnum_TimeFmt; the facade keeps the text before the space for 31 and
/// after it for 32.
/// </summary>
public enum CESEnum_SpecialBaseType
{
    none = 0,
    str = 10,
    dateortime = 30,
    date = 31,
    time = 32,
    files = 71
}
