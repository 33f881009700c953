namespace CLMbEdit
{
    /// <summary>
    /// The data-reference store (ES_DataRef) as the mobile designer names it: MbFuncInfoRepository.DeleteFlds
    /// rewrites the references of a function's list and scenarios through cbk once fields are removed.
    /// </summary>
    internal class cl : global::cl
    {
    }
}
