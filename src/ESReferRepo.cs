/// <summary>
/// Checks the references an item holds (ES_DataRef rows of its RefType and RefId): a saved item
/// whose referenced data tables or fields no longer resolve is refused.
/// </summary>
internal class ESReferRepo : cu
{
    /// <summary>True when every reference resolves; false with the dangling objects in ErrInfo.</summary>
    public bool CheckRefer(Enum_DataRef_RefType refType, string refId) => cvy(refType, refId);
}
