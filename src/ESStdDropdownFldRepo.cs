/// <summary>The references (ES_DataRef) of dropdown standards (ESStdDropdownRepo).</summary>
internal class ESStdDropdownFldRepo : ESDataRef
{
    /// <summary>Drops the references that the parts of dropdown refId registered under it (MainRefId = refId); they are made again from its spec.</summary>
    public bool DeleteAll(Enum_DataRef_RefType refType, string refId) => SetDataRef_(refType, "", "", "", "", "", refId);
}
