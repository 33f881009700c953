namespace CSTools
{
    /// <summary>Where a banner starts when it is opened (ES_Banner.StartPoint): by default on its function map.</summary>
    public enum CESEnum_StartType
    {
        stToMap = 0
    }
}
