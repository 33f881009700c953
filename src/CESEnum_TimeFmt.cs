/// <summary>Time format of a date domain or field (TimeFmt columns); DateOrTime is the default.</summary>
public enum CESEnum_TimeFmt
{
    DateOrTime = 0,
    pureDate = 1,
    pureTime = 2
}
