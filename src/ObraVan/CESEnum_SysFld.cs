namespace ObraVan
{
    /// <summary>System columns of data tables.</summary>
    public enum CESEnum_SysFld
    {
        sysChanged,
        sysRcId,
        sysWiId,
        sysRc1,
        sysRtId,
        sysRn,
        sysCn
    }
}
