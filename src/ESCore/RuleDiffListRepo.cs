using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The objects that depend on data tables, data fields, template tables or template fields
/// (ES_DataRef), as the facade finds what a rename touches: one item per referring object.
/// </summary>
public class RuleDiffListRepo : BaseDBOperator
{
    /// <summary>
    /// The references of refType to any of the given comma lists of data table, data field,
    /// template table and template field ids; null, with the error, when the read fails.
    /// </summary>
    public RuleDiffListItems GetAll(Enum_DataRef_RefType refType, string dtIds, string dfIds, string rttIds, string rtfIds)
    {
        var items = new RuleDiffListItems();
        try
        {
            var conds = new List<string>();
            Cond(conds, Enum_DataRef_ObjType.eObjIsDT, dtIds);
            Cond(conds, Enum_DataRef_ObjType.eObjIsDF, dfIds);
            Cond(conds, Enum_DataRef_ObjType.eObjIsRT, rttIds);
            Cond(conds, Enum_DataRef_ObjType.eObjIsRF, rtfIds);
            if (conds.Count == 0) return items;
            var p = new cESParams();
            p.SetInt(0, "RefType", (int)refType);
            IESRecordset rs = m_oDba.ExecQuery("select distinct RefId, MainRefId from ES_DataRef where RefType = ? and (" + string.Join(" or ", conds) + ")", p);
            if (rs == null)
            {
                SetErr(m_oDba.errDescription);
                return null;
            }
            for (; !rs.eof; rs.MoveNext())
                items.Add(new RuleDiffListItem { SourceCondId = rs.get_fieldsText("RefId"), SourceFilterCondId = rs.get_fieldsText("MainRefId") });
            return items;
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }

    private static void Cond(List<string> conds, Enum_DataRef_ObjType objType, string ids)
    {
        int[] list = Pubfunc.ToIntArray(ids ?? "", ',');
        if (list.Length > 0) conds.Add("(ObjType = " + (int)objType + " and ObjId in (" + string.Join(",", list) + "))");
    }
}

/// <summary>One referring object: its id (RefId) and, for references kept per field, that field's id (MainRefId).</summary>
public class RuleDiffListItem
{
    public string SourceCondId = "";
    public string SourceFilterCondId = "";
}

public class RuleDiffListItems : BOList<RuleDiffListItem>
{
}
