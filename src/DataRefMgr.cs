using ObraVan;

/// <summary>
/// The data-reference store (ES_DataRef) as the attached-field repository uses it: SaveRef replaces
/// the references one object holds (the old links of refType/refId go, then one link per listed
/// template, template field, data table and data field is added), inside the caller's transaction
/// when joined.
/// </summary>
internal class DataRefMgr : ESDataRef
{
    public bool SaveRef(Enum_DataRef_RefType refType, string refId, string rtts, string rtfs, string dataTables, string dataFields, string mainRefId = "")
        => SetDataRef_(refType, refId, rtts, rtfs, dataTables, dataFields, mainRefId);
}
