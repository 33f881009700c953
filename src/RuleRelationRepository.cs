using ObraVan;

/// <summary>
/// Writes the data references (ES_DataRef) a mobile list's rules and fields make: SaveRuleRelation
/// replaces the links of refType/refId by one link per listed template, template field, data table
/// and data field (ESDataRef.SetDataRef_), on the connection (and in the transaction) it is given.
/// </summary>
internal class RuleRelationRepository : ESDataRef
{
    public bool SaveRuleRelation(Enum_DataRef_RefType refType, string refId, string rtts, string rtfs, string dataTables, string dataFields)
        => SetDataRef_(refType, refId, rtts, rtfs, dataTables, dataFields);
}
