/*
 * Lists the kinds of error; SetErr records Customed unless told otherwise.
 */
namespace ObraVan
{
    /// <summary>Kind of an error.</summary>
    public enum CESEnum_ErrType
    {
        None,
        Customed,
        PropMsg,
        System,
        Undefined,
        sys,
        eBOErr
    }
}
