using System;
using ObraVan;

/// <summary>
/// Checks the data references an object has just written (ES_DataRef): every referenced data
/// table and data field must still exist, that is, resolve to a named object (ObjName) in
/// ES_v_DataRef. Joined to the caller's transaction, so the check sees the new links before they
/// are committed.
/// </summary>
internal class cu : BOSet
{
    /// <summary>
    /// True when all data table and data field references of refType held by refId resolve; false
    /// with an error naming the dangling objects (type:id) otherwise, or when the check cannot be read.
    /// </summary>
    public bool cvy(Enum_DataRef_RefType refType, string refId)
    {
        try
        {
            ClearErr();
            string sql = "select r.ObjType, r.ObjId from ES_DataRef r where r.RefType=? and r.RefId=? and r.ObjType in (?,?) and not exists ("
                + "select 1 from ES_v_DataRef v where v.RefType=r.RefType and v.RefId=r.RefId and v.ObjType=r.ObjType "
                + "and v.ObjId=r.ObjId and v.ObjName is not null) order by r.ObjType, r.ObjId";
            cESParams prms = new cESParams();
            DBHelper.SetCol(ref prms, "RefType", (int)refType, ESDataTypes.otInt);
            DBHelper.SetCol(ref prms, "RefId", refId ?? "", ESDataTypes.otString);
            DBHelper.SetCol(ref prms, "Dt", (int)Enum_DataRef_ObjType.eObjIsDT, ESDataTypes.otInt);
            DBHelper.SetCol(ref prms, "Df", (int)Enum_DataRef_ObjType.eObjIsDF, ESDataTypes.otInt);
            string dangling = "";
            using (IESRecordset rs = m_oDba.ExecQuery(sql, prms))
            {
                if (rs == null)
                {
                    SetErr(m_oDba.errDescription);
                    return false;
                }
                while (!rs.eof)
                {
                    Pubfunc.f_appItemToList(rs.get_fieldsInt(0) + ":" + rs.get_fieldsInt(1), ref dangling);
                    rs.MoveNext();
                }
            }
            if (dangling == "")
                return true;
            SetErr("Error in cu.cvy: " + dangling, CESEnum_ErrType.Customed);
            return false;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }
}
