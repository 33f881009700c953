using System;
using ObraVan;

/// <summary>
/// The references of one user of data (a view, a field standard, a rule ...: RefType and RefId)
/// to the templates, template fields, data tables and data fields it reads (ES_DataRef), which
/// decide whether those may be changed or deleted.
/// </summary>
public class ESDataRefRepo : BOSet
{
    public ESDataRefRepo()
    {
        Init_();
    }

    protected override void Init_()
    {
        SetMainTable("ES_DataRef", "", "", "", "", "");
        AddFldInMain("ObjType", ESDataTypes.Int);
        AddFldInMain("ObjId", ESDataTypes.Int);
        AddFldInMain("RefType", ESDataTypes.Int);
        AddFldInMain("RefId", ESDataTypes.String, "", "", 20);
        AddFldInMain("MainRefId", ESDataTypes.String, "", "", 20);
        AddFldInMain("UpdTime", ESDataTypes.DateTime);
    }

    /// <summary>Replaces the references of refType/refId by the given comma lists of ids.</summary>
    public bool SaveRefs(Enum_DataRef_RefType refType, string refId, string rtIds, string rtfIds, string dtIds, string dfIds) =>
        RemoveRefAndBind(refType, refId, rtIds, rtfIds, dtIds, dfIds, "");

    /// <summary>
    /// Removes the references of refType/refId (within mainRefId when given) and binds the given
    /// ones in their place, in the open or joined transaction; with every list empty it only
    /// removes them.
    /// </summary>
    public bool RemoveRefAndBind(Enum_DataRef_RefType refType, string refId, string rtIds, string rtfIds, string dtIds, string dfIds, string mainRefId)
    {
        if (string.IsNullOrEmpty(refId)) return true;
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);
            ClearValuesAndFilter();
            MainTable.SetFilter("RefType", (int)refType);
            MainTable.SetFilter("RefId", refId);
            if (!string.IsNullOrEmpty(mainRefId)) MainTable.SetFilter("MainRefId", mainRefId);
            if (!Delete(true, false, true)) return false;
            ClearValuesAndFilter();
            int row = 0;
            Stage(ref row, Enum_DataRef_ObjType.eObjIsRT, rtIds, refType, refId, mainRefId);
            Stage(ref row, Enum_DataRef_ObjType.eObjIsRF, rtfIds, refType, refId, mainRefId);
            Stage(ref row, Enum_DataRef_ObjType.eObjIsDT, dtIds, refType, refId, mainRefId);
            Stage(ref row, Enum_DataRef_ObjType.eObjIsDF, dfIds, refType, refId, mainRefId);
            if (row > 0 && !MainTable.Add2DB())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref bTrans);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>One row per id of the comma list; an id that is not a number is an error.</summary>
    private void Stage(ref int row, Enum_DataRef_ObjType objType, string ids, Enum_DataRef_RefType refType, string refId, string mainRefId)
    {
        foreach (string s in (ids ?? "").Split(','))
        {
            if (s.Trim() == "") continue;
            MainTable.SetFldValue("ObjType", (int)objType, row);
            MainTable.SetFldValue("ObjId", int.Parse(s.Trim()), row);
            MainTable.SetFldValue("RefType", (int)refType, row);
            MainTable.SetFldValue("RefId", refId, row);
            MainTable.SetFldValue("MainRefId", mainRefId ?? "", row);
            MainTable.SetFldValueCurrentTime("UpdTime", row);
            row++;
        }
    }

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
