/*
 * Sort direction values, numbered from 0 (eOrderByNone) to 3 (eNoOrder).
 */
namespace ObraVan
{
    /// <summary>Sort direction.</summary>
    public enum CESEnum_OrdType
    {
        eOrderByNone,
        eOrderByAsc,
        eOrderByDesc,
        eNoOrder
    }
}
