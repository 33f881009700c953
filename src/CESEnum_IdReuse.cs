/// <summary>Within which period freed auto numbers are handed out again (ES_IdRule.ReUse): never, the same day, month or year.</summary>
public enum CESEnum_IdReuse
{
    none = 0,
    daily = 1,
    monthly = 2,
    yearly = 3
}
