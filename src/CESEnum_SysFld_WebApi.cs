/// <summary>The system columns every physical response table of a web API data source gets.</summary>
public enum CESEnum_SysFld_WebApi
{
    sysUpdTime,
    sysRcId,
    sysPRN,
    sysRn
}
