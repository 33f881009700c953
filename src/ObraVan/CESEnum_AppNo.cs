/*
 * Client application kinds, numbered from 0 (ExcelClient) to 6 (es2Svr).
 */
namespace ObraVan
{
    /// <summary>Client application kinds.</summary>
    public enum CESEnum_AppNo
    {
        ExcelClient,
        AdminConsole,
        Service,
        SysConsole,
        Web,
        QzBI,
        es2Svr
    }
}
