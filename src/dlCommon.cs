using ObraVan;

/// <summary>
/// The data references (ES_DataRef) of a delete task: AddNewRefLinks replaces the links of
/// refType/refId (grouped under mainRefId, the task id) by one link per listed template, template
/// field, data table and data field (ESDataRef.SetDataRef_); with an empty refId the links of the
/// whole task are removed. It works inside the transaction of the repository it is joined to.
/// </summary>
internal class dlCommon : ESDataRef
{
    public bool AddNewRefLinks(Enum_DataRef_RefType refType, string refId, string rtts, string rtfs, string dataTables, string dataFields, string mainRefId = "")
        => SetDataRef_(refType, refId, rtts, rtfs, dataTables, dataFields, mainRefId);
}
