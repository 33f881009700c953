namespace ObraVan
{
    /// <summary>Database functions written as plain SQL.</summary>
    public enum CESEnum_dbFunc
    {
        dbfSysDateTime,
        dbfSysDate
    }
}
