/// <summary>The references (ES_DataRef) of list standards (ESStdListRepo).</summary>
internal class Pub_Class : ESDataRef
{
    /// <summary>Drops the references that the parts of list refId registered under it (MainRefId = refId), which its changed spec has made stale.</summary>
    public bool ClearInvalidSemantic(Enum_DataRef_RefType refType, string refId) => SetDataRef_(refType, "", "", "", "", "", refId);
}
