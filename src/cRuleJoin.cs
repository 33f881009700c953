using ObraVan;

/// <summary>
/// The data references (ES_DataRef) of an SMS query command: JoinObjChanged replaces the links of
/// refType/refId by one link per listed template, template field, data table and data field
/// (ESDataRef.SetDataRef_); with no lists it only removes them (the command was deleted). It works
/// inside the transaction of the repository it is joined to.
/// </summary>
internal class cRuleJoin : ESDataRef
{
    public bool JoinObjChanged(Enum_DataRef_RefType refType, string refId, string rtts = "", string rtfs = "", string dataTables = "", string dataFields = "")
        => SetDataRef_(refType, refId, rtts, rtfs, dataTables, dataFields);
}
