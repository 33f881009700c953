/*
 * Reads and writes the access rules of outer links in table ES_OuterLinkAcl, with RoleName read
 * from view ES_v_OuterLinkAcl. Save replaces a link's whole rule set by deleting its rows and
 * inserting the list inside one transaction. GetAll loads a link's rules and resolves department
 * names. Delete removes every rule of a link. ESOuterLinkRepo calls these inside its own
 * transactions by joining this repo to them.
 */
using System;
using System.Web;
using ObraVan;
using Newtonsoft.Json;

/// <summary>
/// 外部连接权限的存取
/// </summary>
public class ESOuterLinkAclRepo : BOSet
{
    public ESOuterLinkAclRepo()
    {
        Init_();
    }
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
    }
    #region BOSet的底层设置和操作

    /// <summary>
    /// 1.初始化本BOSet的主表和显示名称
    /// </summary>
    protected override void Init_()
    {
        // LinkId and RoleId are registered with the key flag set, and RoleName is registered with
        // the final flag true as a view-only value that is never written.
        SetMainTable("ES_OuterLinkAcl", "ES_v_OuterLinkAcl", "", "", "");
        AddFldInMain("LinkId", ESDataTypes.esdtInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false);
        AddFldInMain("RoleId", ESDataTypes.esdtInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false);
        AddFldInMain("DeptScope", ESDataTypes.esdtInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false);
        AddFldInMain("DeptIds", ESDataTypes.esdtStrA, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false);
        //从view表来的信息
        AddFldInMain("RoleName", ESDataTypes.esdtStrA, "", "", 0, false, CESEnum_SysId.none, true);

    }

    /// <summary>
    /// 2.获取BO（不支持）
    /// </summary>
    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// 3.把记录集的第i条记录转换成对象
    /// </summary>
    /// <param name="i"></param>
    /// <returns></returns>
    private CESType_OuterLinkAci GetAclFromRecord(int i)
    {
        CESType_OuterLinkAci aci = new CESType_OuterLinkAci();
        // ExistsInDB and the *0 copies mark the object as loaded, so SetAclToRecord can hand the
        // old key values back when the rule is saved.
        aci.ExistsInDB = true;
        aci.LinkId = MainTable.GetFldValue<int>("LinkId", i);
        aci.LinkId0 = aci.LinkId;
        aci.RoleId = MainTable.GetFldValue<int>("RoleId", i);
        aci.RoleId0 = aci.RoleId;
        aci.RoleName = MainTable.GetFldValue<string>("RoleName", i);
        aci.DeptIds = MainTable.GetFldValue<string>("DeptIds", i);
        // DeptScope 0 maps to AllDept true. Any other stored value, such as 1, means only the
        // departments listed in DeptIds.
        aci.AllDept = MainTable.GetFldValue<int>("DeptScope", i) == 0;
        if (!string.IsNullOrEmpty(aci.DeptIds))
        {
            // Each rule with departments opens its own ESDeptRepo on the same connection state and
            // looks up the names. Reading n such rules therefore runs n department queries.
            ESDeptRepo ddrRepo = new ESDeptRepo();
            ddrRepo.Connect(st);
            ESDepts depts = ddrRepo.GetList(aci.DeptIds);
            string s = "";
            foreach (ESDept item in depts)
            {
                // Names are joined into a single comma-separated string in the order the
                // department list returns them.
                Pubfunc.f_appItemToList(item.Name, ref s, ",");
            }
            aci.DeptNames = s;
        }

        return aci;
    }
    /// <summary>
    /// 4.设置BO（不支持）
    /// </summary>
    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// 5.把对象设置到记录集的第i条记录
    /// </summary>
    /// <param name="aci"></param>
    /// <param name="i"></param>
    private void SetAclToRecord(CESType_OuterLinkAci aci, int i)
    {
        MainTable.SetFldValue("LinkId", aci.LinkId,aci.LinkId0, i);
        MainTable.SetFldValue("RoleId", aci.RoleId, aci.RoleId0,i);
        // Writes 0 when AllDept is true and 1 otherwise, matching how GetAclFromRecord reads it.
        MainTable.SetFldValue("DeptScope", aci.AllDept ? 0 : 1, i);
        MainTable.SetFldValue("DeptIds", aci.DeptIds, i);
    }
    #endregion

    /// <summary>
    /// 6.保存
    /// </summary>
    /// <param name="acl"></param>
    /// <returns></returns>
    public bool Save(ESOuterLinkAcl acl)
    {
        bool existTrans = false;
        try
        {
            // An empty list names no link, so it returns success without deleting anything; to clear
            // all of a link's rules, call Delete with the link id (as ESOuterLinkRepo.Update does).
            if (acl.Count == 0)
            {
                return true;
            }
            ClearValues();
            ClearFilter();

            BeginTrans(ref existTrans);
            // All existing rows are deleted by the link id of the first item only. Every item in
            // the list is expected to carry that same link id.
            MainTable.SetFilter("LinkId", acl[0].LinkId, "=");
            bool bret = MainTable.Delete(true);
            if (!bret)
            { //出错了
                ThrowError(MainTable.ErrInfo);
            }
            ClearFilter();
            ClearValues();

            // Row i of MainTable receives item i, so the list is inserted as one batch by the
            // single Add call that follows.
            for (int i = 0; i < acl.Count; i++)
            {
                SetAclToRecord(acl[i], i);
            }
            bret = Add(true, "", false);
            if (!bret)
            {
                // An insert failure returns false without committing. The finally block still
                // hands existTrans to EndTrans.
                return false;
            }
            return CommitTrans(ref existTrans);
        }
        catch (Exception ee)
        {
            SetErr(ee);
            return false;
        }
        finally
        {
            // EndTrans receives the flag set by BeginTrans and runs on every exit path, including
            // success, early return and exception.
            EndTrans(existTrans);
        }
    }

    /// <summary>
    /// 7.获取
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public  ESOuterLinkAcl GetAll(int id)
    {
        try
        {
            ClearFilter();
            ClearValues();
            MainTable.SetFilter("LinkId", id, "=");
            // Any error is raised with MainTable.ErrInfo, then caught, recorded, and turned into a
            // null result.
            bool bret = MainTable.GetList(false);
            if (!bret)
            { //出错了
                ThrowError(MainTable.ErrInfo);
            }

            ESOuterLinkAcl acl = new ESOuterLinkAcl();
            // A link with no rules yields an empty list, not null. Null means the read failed.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                acl.Add(GetAclFromRecord(i));
            }
            return acl;
        }
        catch (Exception ee)
        {
            SetErr(ee);
            return null;
        }
    }
    /// <summary>
    /// 8.删除
    /// </summary>
    /// <param name="linkId"></param>
    /// <returns></returns>
    public bool Delete(int linkId)
    {
        bool existTrans = false;
        try
        {
            ClearFilter();
            ClearValues();

            // Deletes every rule of the link in its own transaction. When called from
            // ESOuterLinkRepo after JoinTrans, it runs inside that repo's transaction instead.
            BeginTrans(ref existTrans);
            MainTable.SetFilter("LinkId", linkId, "=");
            bool bret = MainTable.Delete(true);
            if (!bret)
            { //出错了
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref existTrans);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(existTrans);
        }
    }
}
