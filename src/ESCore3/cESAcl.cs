using ObraVan;

/// <summary>A user's access to a template, as the template code asks for it before handing out design data.</summary>
public static class cESAcl
{
    /// <summary>
    /// The user's access level on the template in database db: 0 none, 1 read (R or export), 2 fill
    /// (C, U or D) or design; an administrator has 2. Read from ES_v_TmpAclUser, the rows of every
    /// grant the user holds on the template, and from its designers (ES_DesignAcl).
    /// </summary>
    public static int f_getAclLevel(ref CESTypeConnState st, string db, string rtId, int userId)
    {
        if (st.loginInfo.isAdmin) return 2;
        var p = new cESParams();
        DBHelper.SetCol(ref p, "RtId", rtId);
        DBHelper.SetCol(ref p, "UserId", userId, ESDataTypes.Int);
        DBHelper.SetCol(ref p, "RtId2", rtId);
        DBHelper.SetCol(ref p, "UserId2", userId, ESDataTypes.Int);
        IDBAccessor dba = DBHelper.CreateDba(st, db);
        using (IESRecordset rs = dba.ExecQuery("select max(Lvl) as Lvl from (select case when C=1 or U=1 or D=1 then 2 when R=1 or Export=1 then 1 else 0 end as Lvl"
            + " from ES_v_TmpAclUser where RtId=? and UserId=? union all select 2 from ES_DesignAcl d join ES_Tmp t on t.ObjId=d.ObjId"
            + " where t.RtId=? and d.UserId=? and d.Dgn=1) x", p))
        {
            if (rs == null) throw new ESCustomedException(dba.errDescription);
            return rs.eof ? 0 : rs.get_fieldsInt("Lvl", 0);
        }
    }

    /// <summary>True when the level lets the user see the template's design data.</summary>
    public static bool f_isPermitted(string db, int lvl) => lvl > 0;
}
