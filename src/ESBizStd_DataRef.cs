/// <summary>The references (ES_DataRef) of dropdown standards (ESStdDropdownRepo).</summary>
internal class ESBizStd_DataRef : ESDataRef
{
    /// <summary>Replaces the references of the standard refId by the given comma lists (as ESDataRef.SetDataRef_).</summary>
    public bool Update_RelaInfo(Enum_DataRef_RefType refType, string refId, string rtts, string rtfs, string dts, string dfs, string mainRefId) => SetDataRef_(refType, refId, rtts, rtfs, dts, dfs, mainRefId);
}
