using System;
using ObraVan;

/// <summary>
/// The references (ES_DataRef) under the names the views (ESDBViewRepo) and the form-control
/// standards (ESStdFormControlRepo) use: one user of data (RefType/RefId) and the templates,
/// template fields, data tables and data fields it reads, written by ESDataRef.SetDataRef_.
/// </summary>
internal class ESDataRefRepo : ESDataRef
{
    /// <summary>Replaces the references of refType/refId by the given comma lists of ids.</summary>
    public bool SaveRefs(Enum_DataRef_RefType refType, string refId, string rtIds, string rtfIds, string dtIds, string dfIds) =>
        SetDataRef_(refType, refId, rtIds, rtfIds, dtIds, dfIds);

    /// <summary>Removes the references of refType/refId (within mainRefId when given) and binds the given ones in their place.</summary>
    public bool RemoveRefAndBind(Enum_DataRef_RefType refType, string refId, string rtIds, string rtfIds, string dtIds, string dfIds, string mainRefId) =>
        SetDataRef_(refType, refId, rtIds, rtfIds, dtIds, dfIds, mainRefId);

    /// <summary>
    /// Puts the object into the class named className (a comma path "A,B,C" of view classes),
    /// creating the levels that do not exist yet, in the joined transaction.
    /// </summary>
    public bool ImportToClass(Enum_DataRef_ObjType objType, string className, bool b3 = false, bool b4 = false)
    {
        if (string.IsNullOrEmpty(className)) return true;
        var classes = new ESViewClassRepo();
        classes.JoinTrans(this);
        try
        {
            if (classes.GetClassIdByName(className) > 0) return true;
            SetErr(classes.ErrInfo);
            return false;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }
}
