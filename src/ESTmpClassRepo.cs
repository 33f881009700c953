/*
 * Keeps a tree of categories in ES_TmpClass: it reads single categories, whole lists and per-user
 * trees, and it adds, updates, reorders and deletes categories. Every read or write first clears
 * the shared MainTable values and filter. It then fills that one table, row by row, through
 * SetValue or SetFldValue, and reads rows back through GetValue. Each write runs inside
 * BeginTrans/CommitTrans with EndTrans in finally, and the add, update and reorder paths also run
 * ES_p_AdjustClassPath in the same transaction. GetSuitableClassId turns a comma-separated folder
 * path into a class id, creating any missing tail categories through AddItem.
 */
using System;
using System.Linq;
using ObraVan;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

/// <summary>
/// 临时类Repository
/// </summary>
public class ESTmpClassRepo : BOSet
{
    //构造函数
    public ESTmpClassRepo()
    {
        // The table and field layout must be registered before any read or write, because every
        // other method looks fields up by name.
        Init_();
    }
    //初始化数据集
    protected override void Init_()
    {
        // The main table is ES_TmpClass, and ES_v_TmpClass is registered beside it.
        // GetSuitableClassId reads FullName and Level from that view.
        SetMainTable("ES_TmpClass", "ES_v_TmpClass", "", "", "", "");
        AddFldInMain("ClassId", ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        // SuperId points at a parent's ClassId. A root category stores null here, because SetValue
        // turns SuperId 0 into setnull.
        AddFldInMain("SuperId", ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "ClassId", (int)Enum_PubError.TmpClassHaveSubItems);
        AddFldInMain("ClassName", ObraVan.ESDataTypes.VARCHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none);
        AddFldInMain("OrdNum", ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("OrdPath", ObraVan.ESDataTypes.VARCHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none);
        AddFldInMain("Path", ObraVan.ESDataTypes.VARCHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none);
        AddFldInMain("FullName", ObraVan.ESDataTypes.VARCHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none);
        AddFldInMain("CreUId", ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("CreUName", ObraVan.ESDataTypes.VARCHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none);
        AddFldInMain("CreTime", ObraVan.ESDataTypes.DATETIME, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("UpdUId", ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("UpdUName", ObraVan.ESDataTypes.VARCHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none);
        AddFldInMain("UpdTime", ObraVan.ESDataTypes.DATETIME, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("OtherCanUpd", ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("SuperFullName", ObraVan.ESDataTypes.VARCHAR, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Level", ObraVan.ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, true);
        // The alternate key makes a ClassName unique among the children of one parent, which is
        // what CheckUnique tests.
        MainTable.AddAk("SuperId,ClassName");
        // This tree view supplies ChildPath and Level, and GetTree joins on it.
        AddSubTable("ES_v_TmpClassTree", "");
        AddFldInSub("ES_v_TmpClassTree", "ClassId", ObraVan.ESDataTypes.INT, "", "", 0, true, CESEnum_SysId.none, true, "", true);
        AddFldInSub("ES_v_TmpClassTree", "ClassName", ObraVan.ESDataTypes.VARCHAR, "", "", 50, false, CESEnum_SysId.none, true, "", true);
        AddFldInSub("ES_v_TmpClassTree", "SuperId", ObraVan.ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, true, "", true);
        AddFldInSub("ES_v_TmpClassTree", "ChildPath", ObraVan.ESDataTypes.VARCHAR, "", "", 200, false, CESEnum_SysId.none, true, "", true);
        AddFldInSub("ES_v_TmpClassTree", "Level", ObraVan.ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, true, "", true);
        AddFldInSub("ES_v_TmpClassTree", "OrdNum", ObraVan.ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, true, "", true);
        base.AddSubTable("ES_BO", "");
        AddFldInSub("ES_BO", "ClassId", ObraVan.ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        // ES_BO rows point at a category through ClassId, with setnull registered as the delete
        // action for that link.
        AddFk("ES_BO", "ClassId", "ClassId", Enum_DelAction.setnull, Enum_DelAction.none);
    }

    /// <summary>
    /// 从BO获取数据到表_MainTable
    /// </summary>
    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// 把数据从表_MainTable映射到BO
    /// </summary>
    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }

    //给crud set值
    private void SetValue(ESTmpClass obj)
    {
        // Every write here works on a single row, row 0.
        int k = 0;
        // ClassId, SuperId and ClassName are passed along with their _0 copies, the values as last
        // read, next to the current value.
        MainTable.SetFldValue("ClassId", obj.ClassId, obj.ClassId_0, k);
        MainTable.SetFldValue("SuperId", obj.SuperId, obj.SuperId_0, k, null, obj.SuperId == 0 ? Enum_FldValueState.setnull : Enum_FldValueState.normal);
        MainTable.SetFldValue("ClassName", obj.ClassName, obj.ClassName_0, k);
        MainTable.SetFldValue("OrdNum", obj.OrdNum, k);
        MainTable.SetFldValue("OrdPath", obj.OrdPath, k);
        MainTable.SetFldValue("Path", obj.Path, k);
        MainTable.SetFldValue("FullName", obj.FullName, k);
        MainTable.SetFldValue("CreUId", obj.CreUid, k);
        MainTable.SetFldValue("CreUName", obj.CreUName, k);
        // New rows get the current time for CreTime, while existing rows keep the time already set
        // on the object.
        if (!obj.ExistsInDB)
            MainTable.SetFldValueCurrentTime("CreTime", k);
        else MainTable.SetFldValue("CreTime", obj.CreTime, k);
        MainTable.SetFldValue("UpdUId", obj.UpdUid, k);
        MainTable.SetFldValue("UpdUName", obj.UpdUName, k);
        // UpdTime gets the current time on every save, whether the row is new or not.
        MainTable.SetFldValueCurrentTime("UpdTime", k);
        MainTable.SetFldValue("OtherCanUpd", obj.OtherCanUpd, k);
    }

    //从crud get值
    private ESTmpClass GetValue(int k = 0)
    {
        // The _0 copies are set equal to the values just read, so a later SetValue sees those
        // fields as unchanged until the caller edits them.
        ESTmpClass obj = new ESTmpClass();
        obj.ExistsInDB = true;
        obj.ClassId = MainTable.GetFldValue<int>("ClassId", k);
        obj.ClassId_0 = obj.ClassId;
        obj.SuperId = MainTable.GetFldValue<int>("SuperId", k);
        obj.SuperId_0 = obj.SuperId;
        obj.ClassName = MainTable.GetFldValue<string>("ClassName", k);
        obj.ClassName_0 = obj.ClassName;
        obj.OrdNum = MainTable.GetFldValue<int>("OrdNum", k);
        obj.OrdPath = MainTable.GetFldValue<string>("OrdPath", k);
        obj.Path = MainTable.GetFldValue<string>("Path", k);
        obj.FullName = MainTable.GetFldValue<string>("FullName", k);
        obj.CreTime = MainTable.GetFldValue<DateTime>("CreTime", k);
        obj.CreUid = MainTable.GetFldValue<int>("CreUId", k);
        obj.CreUName = MainTable.GetFldValue<string>("CreUName", k);
        obj.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", k);
        obj.UpdUid = MainTable.GetFldValue<int>("UpdUId", k);
        obj.UpdUName = MainTable.GetFldValue<string>("UpdUName", k);
        obj.OtherCanUpd = MainTable.GetFldValue<int>("OtherCanUpd", k);
        obj.SuperFullName = MainTable.GetFldValue<string>("SuperFullName", k);
        return obj;
    }

    /// <summary>
    /// Builds only ClassId, ClassName and SuperId from the tree sub-table, for row k.
    /// </summary>
    private ESTmpClass GetValueTreeItem(int k = 0)
    {
        BOTable s = this.SubTable("ES_v_TmpClassTree");
        ESTmpClass obj = new ESTmpClass();
        obj.ExistsInDB = true;
        obj.ClassId = s.GetFldValue<int>("ClassId", k);
        obj.ClassId_0 = obj.ClassId;
        obj.ClassName = s.GetFldValue<string>("ClassName", k);
        obj.SuperId = s.GetFldValue<int>("SuperId", k);
        return obj;
    }

    /// <summary>
    /// 获取分类
    /// </summary>
    /// <param name="classId"></param>
    /// <returns></returns>
    public ESTmpClass GetOne(int classId)
    {
        // Both a failed read and a read with zero rows give null.
        ClearValuesAndFilter();
        this.MainTable.SetFilter("ClassId", classId);
        bool getOk = this.GetOne();
        if (!getOk) return null;
        if (this.MainTable.RecordNum == 0) return null;
        ESTmpClass obj = GetValue();
        return obj;
    }

    /// <summary>
    /// 获取分类树
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="forDesign"></param>
    /// <returns></returns>
    public ESTmpClasss GetTree(int userId, bool forDesign = false)
    {
        bool useTrans = false;
        ESTmpClasss objs;
        try
        {
            ClearValuesAndFilter();
            string sql;
            // The designer tree matches on the tree view's ChildPath against the designer menu
            // Path. The plain tree matches ClassId against the user's MenuId.
            if (forDesign)
            {
                sql = @"select distinct t.ClassId,t.ClassName,t.SuperId,t.Level,t.OrdNum from ES_v_TmpClassTree t,ES_v_DesignerMenu m where t.ChildPath = m.Path and m.userId = ? Order by t.Level,t.OrdNum ";
            }
            else
            {
                // distinct folds duplicate menu rows for one class into a single row. Ordering by
                // Level, then OrdNum, means each parent comes before its children.
                sql = @"select distinct t.ClassId,t.ClassName,t.SuperId,t.Level,t.OrdNum from ES_v_TmpClassTree t,ES_v_UserMenu m where t.ClassId = m.MenuId and m.userId = ? Order by t.Level,t.OrdNum ";
            }
            cESParams Params = new cESParams();
            DBHelper.SetCol(ref Params, "userId", userId);
            IESRecordset rs = null;
            ESTmpClasss classs = new ESTmpClasss();
            rs = m_oDba.ExecQuery(sql, Params);
            while (!rs.eof)
            {
                ESTmpClass obj = new ESTmpClass();
                obj.ExistsInDB = true;
                obj.ClassId = rs.get_fieldsInt("ClassId");
                obj.ClassId_0 = obj.ClassId;
                obj.ClassName = rs.get_fieldsText("ClassName");
                obj.SuperId = rs.get_fieldsInt("SuperId");
                // Classes are keyed by their ClassId as a string.
                classs.Add(obj.ClassId.ToString(), obj);
                rs.MoveNext();
            }
            objs = classs;
        }
        catch (Exception e)
        {
            // On any exception the error is recorded and null is returned instead of a partial
            // tree.
            this.SetErr(e);
            return null;
        }
        finally
        {
            this.EndTrans(useTrans);
        }
        return objs;
    }

    /// <summary>The class a folder path names, made where missing (see GetSuitableClassId).</summary>
    internal int cwn(string fullClassPath) => GetSuitableClassId(fullClassPath);

    /// <summary>
    /// 假设逗号分隔的tmpClassName都从根节点开始配置。
    /// 查找ES_v_TmpClass中最匹配的项:最接近fullClassPath
    /// 如果有完全匹配的叶子节点则返回该节点，
    /// 否则返回最匹配的节点
    /// 如果最匹配的节点不为叶子节点，则剩余的节点都需要添加。
    /// </summary>
    /// <param name="fullClassPath"></param>
    /// <returns></returns>
    internal int GetSuitableClassId(string fullClassPath)
    {
        // A null or empty path maps to 0.
        if (string.IsNullOrEmpty(fullClassPath))
            return 0;
        this.ClearValuesAndFilter();
        cESParams Params = new cESParams();
        Params.SetText(0, "fullClassPath", fullClassPath);
        // Picks the deepest existing category whose FullName is a prefix of the path, e.g. "A,B"
        // for "A,B,C", so only the missing tail has to be created. Both sides end in a comma, so
        // only whole names match: "A,Bx" does not take "A,B" as its base.
        string sql = @"select top 1 * from ES_v_TmpClass where ?+',' like FullName+',%' order by [Level] desc, len(FullName) desc";
        // Appending a comma to both sides means "A,B,C," is matched against patterns such as
        // "A,B,%".
        IESRecordset rs = this.m_oDba.ExecQuery(sql, Params);
        string matchedFullName = "";
        int superId = 0;
        if (!rs.eof)
        {
            matchedFullName = rs.get_fieldsText("FullName");
            superId = rs.get_fieldsInt("ClassId");
            // An exact match means nothing needs creating.
            if (matchedFullName == fullClassPath)//完全匹配
                return superId;
        }

        // If nothing matched, matchedFullName stays "" and superId stays 0, so every segment is
        // created, starting at the root. Example: path "A,B,C" with an existing "A,B" of id 7.
        string[] tmpClassNames = fullClassPath.Split(',');
        string tmpFullName = "";
        ESTmpClass obj = null;
        this.MainTable.ClearValues();
        for (int i = 0; i < tmpClassNames.Length; i++)
        {
            if (i > 0) tmpFullName += ",";
            tmpFullName += tmpClassNames[i];
            // The length test skips the segments already covered by the match. In the example, "A"
            // (1) and "A,B" (3) are not longer than 3, so they are skipped. "A,B,C" (5) is longer,
            // so C is added under 7.
            if (tmpFullName.Length > matchedFullName.Length)
            {
                obj = new ESTmpClass();
                obj.ClassName = tmpClassNames[i];
                obj.SuperId = superId;
                // If an add fails, the id of the deepest category that does exist, matched or just
                // created, is returned.
                if (!this.AddItem(ref obj))
                    return superId;
                // Each new category becomes the parent of the next segment.
                superId = obj.ClassId;
            }
        }
        return obj.ClassId;
    }

    /// <summary>
    /// 添加分类
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool AddItem(ref ESTmpClass x)
    {
        // The new ClassId comes from the system id sequence before anything is written, so it is
        // known even if the insert later fails.
        x.ClassId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdTmpClass, 1);
        x.RefreshDesigner_(m_oConnState);
        this.ClearValues();
        // Root siblings are found with a null-or-empty filter, because a SuperId of 0 is stored as
        // null.
        if (x.SuperId == 0)
            this.MainTable.SetFilterNullOrEmpty("SuperId");
        else
            this.MainTable.SetFilter("SuperId", x.SuperId);
        // Siblings are read in descending OrdNum order, so the first row holds the highest order
        // number.
        if (!this.MainTable.GetList(true, "OrdNum", "OrdNum desc"))
        {
            this.SetErr(this.MainTable.ErrInfo);
            return false;
        }
        // The new class goes last among its siblings. For example, with siblings at 1, 2 and 5 it
        // gets 6. With no siblings, OrdNum keeps whatever x already carries.
        if (this.MainTable.RecordNum > 0)
            x.OrdNum = this.MainTable.GetFldValue<int>("OrdNum") + 1;
        // Only the new class is written: the siblings read for their order are let go.
        this.MainTable.ClearValues();
        SetValue(x);
        bool useTrans = false;
        try
        {
            this.BeginTrans(ref useTrans);
            if (!Add())
                return false;
            cESParams Params = new cESParams();
            // The procedure is given the parent's id here, whereas UpdateItem passes the class's
            // own id.
            Params.SetInt(0, "id", x.SuperId);
            Params.SetText(1, "splitChar", ",");
            string sql = "exec ES_p_AdjustClassPath ?,?";
            m_oDba.ExecSql(ref sql, Params);
            bool ok = this.CommitTrans(ref useTrans);
            if (!ok)
                return false;

            // The log entry is written only after a successful commit.
            LogAction(Enum_PubError.AddTmpClass, GetErrMsg(Enum_PubError.AddTmpClass) + x.ClassName, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            return true;
        }
        catch (Exception e)
        {
            this.SetErr("Error in ESTmpClass.AddItem: " + e.Message, CESEnum_ErrType.Customed);
            this.RollbackTrans(ref useTrans);
            return false;
        }
        finally
        {
            this.EndTrans(useTrans);
        }
    }

    public bool UpdateItem(ref ESTmpClass x)
    {
        // Admins, user 1 and the creator stored with the category may update it. Everyone else is
        // refused before any write is made.
        ClearValuesAndFilter();
        this.MainTable.SetFilter("ClassId", x.ClassId);
        if (!this.MainTable.GetOne("CreUid"))
        {
            this.SetErr(MainTable.ErrInfo);
            return false;
        }
        // If the row is not found, the CreUid carried on x is used for the permission check
        // instead.
        int creUid = this.MainTable.RecordNum == 0 ? x.CreUid : this.MainTable.GetFldValue<int>("CreUid");
        if (!st.loginInfo.isAdmin && st.loginInfo.userId != 1 && creUid != st.loginInfo.userId)
        {
            this.SetErr(Enum_PubError.NoUpdTmpClassPermission);
            return false;
        }
        // The whole object is written, so the caller must pass every field and not only the
        // changed ones.
        x.RefreshDesigner_(m_oConnState);
        this.ClearValues();
        this.SetValue(x);
        bool useTrans = false;
        try
        {
            this.BeginTrans(ref useTrans);
            if (!Update(true, "", false, ""))
                return false;
            cESParams Params = new cESParams();
            Params.SetInt(0, "id", x.ClassId);
            Params.SetText(1, "splitChar", ",");
            string sql = "exec ES_p_AdjustClassPath ?,?";
            // Running the procedure inside the same transaction means it commits or rolls back
            // together with the update.
            m_oDba.ExecSql(ref sql, Params);
            bool ok = this.CommitTrans(ref useTrans);
            if (!ok)
                return false;

            LogAction(Enum_PubError.UpdTmpClass, GetErrMsg(Enum_PubError.UpdTmpClass) + x.ClassName, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            return ok;
        }
        catch (Exception e)
        {
            this.SetErr("Error in ESTmpClass.UpdateItem: " + e.Message, CESEnum_ErrType.Customed);
            this.RollbackTrans(ref useTrans);
            return false;
        }
        finally
        {
            this.EndTrans(useTrans);
        }
    }

    public bool DeleteItem(int id)
    {
        ClearValuesAndFilter();

        this.MainTable.SetFilter("ClassId", id);
        // Only ClassName and CreUid are read, which is enough for the permission check and the log
        // message.
        if (!this.MainTable.GetOne("ClassName,CreUid"))
        {
            this.SetErr(MainTable.ErrInfo);
            return false;
        }
        // An id with no row counts as already deleted.
        if (this.MainTable.RecordNum == 0) return true;//无可删除对象，返回成功，符合合理性
        int creUid = this.MainTable.GetFldValue<int>("CreUid");
        if (!st.loginInfo.isAdmin && st.loginInfo.userId != 1 && creUid != st.loginInfo.userId)
        {
            this.SetErr(Enum_PubError.NoOperateTmpClassPermission);
            return false;
        }
        string className = this.MainTable.GetFldText("ClassName");

        ClearValuesAndFilter();
        this.MainTable.SetFilter("SuperId", id);
        // This read is checked through ErrNumber rather than a return value. Any child row blocks
        // the delete, so child categories must be removed first.
        this.MainTable.GetList(false, "ClassId");
        if (this.MainTable.ErrNumber != 0)
        {
            this.SetErr((int)Enum_PubError.DelTmpClassErr, className);
            return false;
        }
        if (this.MainTable.RecordNum > 0)
        {
            this.SetErr(Enum_PubError.TmpClassHaveSubItems);
            return false;
        }

        //删除类别则检查树形节点是否有子类，如果有则不能删除
        //同时需要删除类别对应的所有项
        bool useTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref useTrans);
            this.MainTable.SetFilter("ClassId", id);
            // Deleting the class is what can apply the setnull delete action to the ES_BO rows
            // linked to it.
            if (!this.Delete(true, true, true))
                return false;
            bool ok = CommitTrans(ref useTrans);
            // The class name read before the delete is used here, because the row no longer
            // exists.
            if (ok) LogAction(Enum_PubError.DelTmpClass, GetErrMsg(Enum_PubError.DelTmpClass, className), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            return ok;
        }
        catch (Exception e)
        {
            this.SetErr("Error in ESTmpClass.DeleteItem: " + e.Message, CESEnum_ErrType.Customed);
            this.RollbackTrans(ref useTrans);
            return false;
        }
        finally
        {
            this.EndTrans(useTrans);
        }
    }
    /// <summary>
    /// 返回分类
    /// </summary>
    /// <returns></returns>
    public ESTmpClasss GetAll(int superId = 0)
    {
        ClearValuesAndFilter();
        // With superId 0, every category is returned.
        if (superId != 0)
        {
            // Matches rows whose Path holds the id as a dot-delimited part. For example, 12 gives
            // "%.12.%", which does not match ".120.".
            this.MainTable.SetFilter("Path", string.Format("%.{0}.%", superId), "like");
        }
        // The rows come back ordered by Level, then OrdNum.
        bool ok = this.MainTable.GetList(false, "", "Level,OrdNum");
        if (!ok)
        {
            this.SetErr(this.MainTable.ErrInfo);
            return null;
        }
        ESTmpClasss objs = new ESTmpClasss();
        ESTmpClass obj = null;
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            obj = GetValue(i);
            objs.Add(obj);
        }
        return objs;
    }
    //更新子节点的OrdNum
    public bool UpdateSubOrder(int id, string subIds)
    {
        // An empty list counts as success and writes nothing.
        if (string.IsNullOrEmpty(subIds)) return true;
        this.ClearValuesAndFilter();
        // The list order becomes the order numbers. For example, "9,4,7" sets 9 to 1, 4 to 2 and 7
        // to 3.
        string[] ids = subIds.Split(',');
        int classId = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            // int.Parse runs before the try, so a non-numeric id throws out of this method before
            // any transaction begins.
            classId = int.Parse(ids[i]);
            // Giving ClassId the same value as its original marks it as the key of each row, not
            // as a change.
            this.MainTable.SetFldValue("ClassId", classId, classId, i);
            MainTable.SetFldValue("OrdNum", i + 1, i);
        }
        bool useTrans = false;
        try
        {
            this.BeginTrans(ref useTrans);
            // OrdNum is the only column named for writing, so the other fields of these rows are
            // left as they are.
            if (!this.MainTable.Update2DB(-1, "", "OrdNum"))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            cESParams Params = new cESParams();
            // The path procedure runs for the parent id, and in the same transaction as the new
            // order numbers.
            Params.SetInt(0, "id", id);
            Params.SetText(1, "splitChar", ",");
            string sql = "exec ES_p_AdjustClassPath ?,?";
            m_oDba.ExecSql(ref sql, Params);
            bool ok = this.CommitTrans(ref useTrans);
            if (!ok)
                return false;
            LogAction(Enum_PubError.UpdTmpClassOnDrag, GetErrMsg(Enum_PubError.UpdTmpClassOnDrag, subIds), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            return true;
        }
        catch (Exception e)
        {
            this.SetErr("Error in ESTmpClassRepo.UpdateSubOrder: " + e.Message, CESEnum_ErrType.Customed);
            this.RollbackTrans(ref useTrans);
            return false;
        }
        finally
        {
            this.EndTrans(useTrans);
        }
    }
    //判断是否唯一
    public bool CheckUnique(ESTmpClass tmpClass)
    {
        ClearValuesAndFilter();
        // SuperId is stored as null for 0, matching SetValue, so the uniqueness check compares the
        // same way the save does.
        MainTable.SetFldValue("SuperId", tmpClass.SuperId, tmpClass.SuperId_0, 0, null, tmpClass.SuperId == 0 ? Enum_FldValueState.setnull : Enum_FldValueState.normal);
        MainTable.SetFldValue("ClassName", tmpClass.ClassName, tmpClass.ClassName_0);
        // Passing ClassId with its original lets the check tell the row being edited apart from
        // other rows.
        MainTable.SetFldValue("ClassId", tmpClass.ClassId, tmpClass.ClassId_0);
        if (!this.MainTable.CheckUnique())
        {
            // A clash is reported as DupSameClassName, with the table's own description attached.
            this.SetErr((int)Enum_PubError.DupSameClassName, MainTable.ErrDescription);
            return false;
        }
        return true;
    }

}//end class ESTmpClassRepo
