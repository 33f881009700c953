using System.Collections.Generic;

/// <summary>
/// The references (ES_v_DataRef: ES_DataRef and the rules' ES_RuleRel_*) of one kind to data tables, data fields, template tables or
/// template fields, for renaming what refers to them. SourceCondId is the referring object
/// (MainRefId, else RefId), SourceFilterCondId the reference itself (RefId).
/// </summary>
public class RuleDiffListRepo : BOSet
{
    /// <summary>The references of refType to the given ids (comma lists; empty lists take no part); null with the error set on failure.</summary>
    public RuleDiffListItems GetAll(Enum_DataRef_RefType refType, string dtIds, string dfIds, string rttIds, string rtfIds)
    {
        ClearErr();
        var p = new cESParams();
        DBHelper.SetCol(ref p, "RefType", (int)refType, ESDataTypes.eInteger);
        var ors = new List<string>();
        void Objs(Enum_DataRef_ObjType type, string ids)
        {
            var list = new List<string>();
            foreach (string id in (ids ?? "").Split(','))
                if (int.TryParse(id.Trim(), out int n)) { list.Add("?"); DBHelper.SetCol(ref p, "ObjId", n, ESDataTypes.eInteger); }
            if (list.Count > 0) ors.Add("(ObjType=" + (int)type + " and ObjId in (" + string.Join(",", list) + "))");
        }
        Objs(Enum_DataRef_ObjType.eObjIsDT, dtIds);
        Objs(Enum_DataRef_ObjType.eObjIsDF, dfIds);
        Objs(Enum_DataRef_ObjType.eObjIsRT, rttIds);
        Objs(Enum_DataRef_ObjType.eObjIsRF, rtfIds);
        var items = new RuleDiffListItems();
        if (ors.Count == 0) return items;
        IESRecordset rs = m_oDba.ExecQuery("select distinct RefId, MainRefId from ES_v_DataRef where RefType=? and (" + string.Join(" or ", ors) + ") order by RefId", p);
        if (rs == null) { SetErr(m_oDba.errDescription); return null; }
        for (; !rs.eof; rs.MoveNext())
        {
            string main = rs.get_fieldsText("MainRefId");
            items.Add(new RuleDiffListItem { SourceCondId = main == "" ? rs.get_fieldsText("RefId") : main, SourceFilterCondId = rs.get_fieldsText("RefId") });
        }
        return items;
    }
}
