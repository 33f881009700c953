using ObraVan;

/// <summary>
/// The data-reference repository (ES_DataRef) under the names the template, query, standard,
/// workflow and task code use for it: SetRef, Write and cbk rewrite the references one object
/// holds (ESDataRef.SetDataRef_: the old links of refType/refId are deleted, then one link per
/// listed template, template field, data table and data field is added, inside the caller's
/// transaction when joined); cbl tells whether objects are unreferenced (ESDataRef.CheckNoRef);
/// cbo, cbp and cbq list who uses objects, which views are used and which views are not.
/// </summary>
internal class cl : ESDataRef
{
    public bool SetRef(Enum_DataRef_RefType refType, string refId, string rtts, string rtfs, string dataTables, string dataFields)
        => SetDataRef_(refType, refId, rtts, rtfs, dataTables, dataFields);

    public bool Write(Enum_DataRef_RefType refType, string refId, string rtts, string rtfs, string dataTables, string dataFields, string mainRefId = "")
        => SetDataRef_(refType, refId, rtts, rtfs, dataTables, dataFields, mainRefId);

    public bool cbk(Enum_DataRef_RefType refType, string refId, string rtts = "", string rtfs = "", string dataTables = "", string dataFields = "", string mainRefId = "")
        => SetDataRef_(refType, refId, rtts, rtfs, dataTables, dataFields, mainRefId);

    /// <summary>True when none of the objects (comma list) is referenced.</summary>
    public bool cbl(Enum_DataRef_ObjType objType, string objIds, bool isRefInTableForm = false, bool excludeMenu = false)
    {
        try
        {
            return CheckNoRef(objType, objIds, isRefInTableForm, excludeMenu);
        }
        catch (System.Exception e)
        {
            SetErr(e);
            return false;
        }
    }

    /// <summary>Users of the objects "ids:ids" (fields when isRT is false, templates and menus when true).</summary>
    public IESRecordset cbo(IDBAccessor dba, string objIds, bool isRT = false) => GetUsedByInfo(dba, objIds, isRT);

    /// <summary>The references to data tables that are views.</summary>
    public IESRecordset cbp(IDBAccessor dba) => GetFormInfo(dba);

    /// <summary>The views nothing refers to.</summary>
    public IESRecordset cbq(IDBAccessor dba) => GetViewEmptyInfo(dba);
}
