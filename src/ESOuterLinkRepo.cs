/*
 * Reads and writes outer links in table ES_OuterLink, with class name, full name and path read
 * from view ES_v_OuterLink. Each link object is returned with its access rules, fetched through
 * ESOuterLinkAclRepo. Add, Update and Delete write the link row first and then the rules, on the
 * same database handle and inside the same transaction through JoinTrans, so both commit or fail
 * together. Read methods return null and record the error through SetErr when anything fails.
 */
using System;
using ObraVan;
using System.Web;

public class ESOuterLinkRepo : BOSet
{
    public ESOuterLinkRepo()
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
        // The last three fields are registered with the final flag true because they come only
        // from the view, so they are read but never written.
        SetMainTable("ES_OuterLink", "ES_v_OuterLink", "", "", "");
        AddFldInMain("LinkId", ESDataTypes.esdtInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false);
        AddFldInMain("ClassId", ESDataTypes.esdtInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false);
        AddFldInMain("LinkName", ESDataTypes.esdtStrA, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false);
        AddFldInMain("LinkDesc", ESDataTypes.esdtStrA, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false);
        AddFldInMain("Url", ESDataTypes.esdtStrA, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false);
        AddFldInMain("CreUId", ESDataTypes.esdtInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false);
        AddFldInMain("creUName", ESDataTypes.esdtStrA, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false);
        AddFldInMain("CreTime", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false);
        AddFldInMain("IfShow", ESDataTypes.esdtInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false);
        AddFldInMain("IfOpen", ESDataTypes.esdtInt32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false);
        AddFldInMain("Paras", ESDataTypes.esdtStrA, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false);
        //从view表来的信息
        AddFldInMain("ClassName", ESDataTypes.esdtStrA, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FullName", ESDataTypes.esdtStrA, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Path", ESDataTypes.esdtStrA, "", "", 0, false, CESEnum_SysId.none, true);

        // LinkName is registered through AddAk, and GetOne(string) looks links up by it.
        MainTable.AddAk("LinkName");
    }

    /// <summary>
    /// 2.获取BO（不支持）
    /// </summary>
    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// 3.设置BO（不支持）
    /// </summary>
    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// 4.从dba的一条记录（当前行）中得到一个外部连接对象
    /// </summary>
    private ESOuterLink GetESOuterLinkFromRecord(int i = 0)
    {
        ESOuterLink mf = new ESOuterLink();
        mf.Id = MainTable.GetFldValue<int>("LinkId", i);
        mf.ExistsInDB = true;
        mf.Id0 = mf.Id;
        mf.Name = MainTable.GetFldValue<string>("LinkName", i);
        mf.Desc = MainTable.GetFldValue<string>("LinkDesc", i);
        mf.Url = MainTable.GetFldValue<string>("Url", i);
        // Any nonzero stored value reads as true. The same holds for IfOpen, and both are written
        // back as 1 or 0.
        mf.IfShow = MainTable.GetFldValue<int>("IfShow", i) == 0 ? false : true;
        mf.IfOpen = MainTable.GetFldValue<int>("IfOpen", i) == 0 ? false : true;
        mf.Paras = MainTable.GetFldValue<string>("Paras", i);
        mf.ClassId = MainTable.GetFldValue<int>("ClassId", i);
        mf.ClassName = MainTable.GetFldValue<string>("ClassName", i);
        mf.ClassFullName = MainTable.GetFldValue<string>("FullName", i);
        mf.Path = MainTable.GetFldValue<string>("Path",i);
        mf.CreUid = MainTable.GetFldValue<int>("CreUId", i);
        mf.CreUName = MainTable.GetFldValue<string>("creUName", i);
        mf.CreTime = MainTable.GetFldValue<DateTime>("CreTime", i);
        // Each record triggers a separate rule query, plus department queries, through GetAcl.
        // GetAll on n links therefore runs at least n extra queries.
        mf.Acl = GetAcl(mf.Id);
        return mf;
    }
    /// <summary>
    /// 5.把外部连接对象SetValue到记录集的指定行
    /// </summary>
    private void SetRecFromOuterLinkObject(ESOuterLink aobj, int i = 0)
    {

        // Id0 is passed as the previous key value, so an update can locate the row even if Id
        // changed.
        MainTable.SetFldValue("LinkId", aobj.Id,aobj.Id0, i);
        MainTable.SetFldValue("LinkName", aobj.Name, i);
        MainTable.SetFldValue("LinkDesc", aobj.Desc, i);
        MainTable.SetFldValue("Url", aobj.Url, i);
        MainTable.SetFldValue("IfShow", aobj.IfShow ? 1 : 0, i);
        MainTable.SetFldValue("IfOpen", aobj.IfOpen ? 1 : 0, i);
        MainTable.SetFldValue("Paras", aobj.Paras, i);
        MainTable.SetFldValue("ClassId", aobj.ClassId, i);
        MainTable.SetFldValue("CreUId", aobj.CreUid, i);
        MainTable.SetFldValue("creUName", aobj.CreUName, i);
        // A CreTime left at DateTime.MinValue, the default for an unset value, is replaced by the
        // current time when the row is written.
        if (aobj.CreTime == DateTime.MinValue)
        {
            MainTable.SetFldValueCurrentTime("CreTime", i);
        }
        else
        {
            MainTable.SetFldValue("CreTime", aobj.CreTime, i);
        }
    }
    #endregion

    /// <summary>
    /// 6.获取所有的外部连接列表
    /// </summary>
    /// <returns></returns>
    public ESOuterLinks GetAll()
    {
        bool existTrans = false;
        try
        {
            ClearFilter();
            ClearValues();

            // The read runs inside a transaction. EndTrans in finally receives the flag that
            // BeginTrans set.
            BeginTrans(ref existTrans);
            bool bret = GetList(true);
            if (!bret)
            {
                return null;
            }
            ESOuterLinks objs = new ESOuterLinks();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                ESOuterLink mf = GetESOuterLinkFromRecord(i);
                objs.Add(mf);
            }
            return objs;
        }
        catch (Exception ee)
        {
            SetErr(ee);
            return null;
        }
        finally
        {
            EndTrans(existTrans);
        }
    }
    /// <summary>
    /// 7.根据外部连接id得到外部连接
    /// </summary>
    /// <param name="linkId"></param>
    /// <returns></returns>
    public ESOuterLink GetOne(int linkId)
    {
        try
        {
            ClearFilter();
            ClearValues();
            MainTable.SetFilter("LinkId", linkId, "=");

            // If the base GetOne fails, the error is thrown and caught below, so the caller
            // receives null rather than an empty link.
            bool bret = GetOne(false);
            if (!bret)
            { //出错了
                ThrowError(ErrInfo);
            }
            ESOuterLink mf = GetESOuterLinkFromRecord(0);
            return mf;
        }
        catch (Exception ee)
        {
            SetErr(ee);
            return null;
        }
    }
    /// <summary>
    /// 8.根据外部连接名称得到外部连接
    /// </summary>
    /// <param name="linkName"></param>
    /// <returns></returns>
    public ESOuterLink GetOne(string linkName)
    {
        try
        {
            ClearFilter();
            ClearValues();
            MainTable.SetFilter("LinkName", linkName, "=");

            bool bret = GetOne(false);
            if (!bret)
            { //出错了
                ThrowError(ErrInfo);
            }
            ESOuterLink mf = GetESOuterLinkFromRecord(0);
            return mf;
        }
        catch (Exception ee)
        {
            SetErr(ee);
            return null;
        }
    }
    /// <summary>
    /// 9.保存创建一个外部连接
    /// </summary>
    /// <param name="outerlink"></param>
    /// <returns></returns>
    public bool Add(ESOuterLink outerlink)
    {
        bool existTrans = false;
        try
        {
            ClearValues();
            ClearFilter();

            BeginTrans(ref existTrans);

            // The new id is taken from DBHelper.GetSysId inside the transaction before the row is
            // written, and it overwrites any Id already on the object.
            outerlink.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdLinkId);
            SetRecFromOuterLinkObject(outerlink, 0);

            bool bret = Add(true, "", true);
            if (!bret)
            { //出错了
                ThrowError(ErrInfo);
            }
            ESOuterLinkAclRepo repo = new ESOuterLinkAclRepo();
            repo.Connect(m_oDba);
            // The rules repo works on this repo's database handle and transaction, so a failure
            // saving rules fails the whole add.
            repo.JoinTrans(this);
            // Each rule is stamped with the new link id, because Save deletes and inserts by the
            // first rule's LinkId. An empty list makes Save return true without writing anything.
            for (int i = 0; i < outerlink.Acl.Count; i++)
            {
                outerlink.Acl[i].LinkId = outerlink.Id;
            }
            if (!repo.Save(outerlink.Acl))
            {
                ThrowError(repo.ErrInfo);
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
            EndTrans(existTrans);
        }
    }
    /// <summary>
    /// 10.更新一个外部连接
    /// </summary>
    /// <param name="outerlink"></param>
    /// <returns></returns>
    public bool Update(ESOuterLink outerlink)
    {
        bool existTrans = false;
        try
        {
            ClearFilter();
            ClearValues();

            BeginTrans(ref existTrans);
            SetRecFromOuterLinkObject(outerlink, 0);
            // The link row is written from the object, with Id0 as the old key, before the rules
            // are replaced in the same transaction.
            bool bret = Update(true, "", false, "");
            if (!bret)
            { //出错了
                ThrowError(ErrInfo);
            }
            ESOuterLinkAclRepo repo = new ESOuterLinkAclRepo();
            repo.Connect(m_oDba);
            repo.JoinTrans(this);
            // Save skips an empty list, which names no link, so a link left with no rules has its
            // rows deleted by its id.
            if (!(outerlink.Acl.Count == 0 ? repo.Delete(outerlink.Id) : repo.Save(outerlink.Acl)))
            {
                ThrowError(repo.ErrInfo);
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
            EndTrans(existTrans);
        }
    }
    /// <summary>
    /// 11.删除一个外部连接
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public bool Delete(int id)
    {
        bool existTrans = false;
        try
        {
            ClearValues();
            ClearFilter();

            BeginTrans(ref existTrans);
            MainTable.SetFilter("LinkId", id, "=");
            bool bret = MainTable.Delete(true);
            if (!bret)
            { //出错了
                ThrowError(MainTable.ErrInfo);
            }
            // Rules are deleted after the link row, but in the same transaction, so a failure
            // there rolls both back through ThrowError and EndTrans.
            ESOuterLinkAclRepo repo = new ESOuterLinkAclRepo();
            repo.Connect(m_oDba);
            repo.JoinTrans(this);
            if (!repo.Delete(id))
            {
                ThrowError(repo.ErrInfo);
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
            EndTrans(existTrans);
        }
    }
    /// <summary>
    /// 12.设置acl
    /// </summary>
    /// <param name="acl"></param>
    /// <returns></returns>
    public bool SetAcl(ESOuterLinkAcl acl)
    {
        // Unlike Add and Update, this repo connects through the connection state st and does not
        // join this repo's transaction, so it commits on its own.
        ESOuterLinkAclRepo repo = new ESOuterLinkAclRepo();
        repo.Connect(st);

        if (!repo.Save(acl))
        {
            SetErr(repo.ErrInfo);
            return false;
        }
        return true;
    }
    /// <summary>
    /// 13.获取acl
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public ESOuterLinkAcl GetAcl(int id)
    {
        try
        {
            ESOuterLinkAclRepo repo = new ESOuterLinkAclRepo();
            repo.Connect(st);
            // repo.GetAll returns null on its own errors. A null result here can therefore mean a
            // failure in either repo.
            return repo.GetAll(id);
        }
        catch (Exception ee)
        {
            SetErr(ee);
            return null;
        }
    }

}
