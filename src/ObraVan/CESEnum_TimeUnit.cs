namespace ObraVan
{
    /// <summary>Unit of a schedule cycle or an interval (Cycle, IntervalUnit, WiDateUnit columns); 0 is unset.</summary>
    public enum CESEnum_TimeUnit
    {
        tuSecond = 1,
        tuMinute = 2,
        tuDay = 3,
        tuWeek = 4,
        tuMonth = 5,
        tuQuarter = 6,
        tuCustom = 7
    }
}
