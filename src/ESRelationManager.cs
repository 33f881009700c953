/// <summary>The references (ES_DataRef) of list standards (ESStdListRepo).</summary>
internal class ESRelationManager : ESDataRef
{
    /// <summary>Replaces the references definition refId (of kind refType) holds by the given comma lists of templates, template fields, data tables and data fields.</summary>
    public bool Save(Enum_DataRef_RefType refType, string refId, string rtts, string rtfs, string dts, string dfs, string mainRefId = "") => SetDataRef_(refType, refId, rtts, rtfs, dts, dfs, mainRefId);
}
