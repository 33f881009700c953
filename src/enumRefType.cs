/// <summary>Kinds of reference (ES_DataRef.RefType) the template's dependency lists read: a view built on a data table.</summary>
public enum enumRefType
{
    DataTable_DataTable = Enum_DataRef_RefType.eRefInView
}
