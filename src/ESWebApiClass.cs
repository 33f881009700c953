/*
 * Maintains a tree of Web API categories, each row pointing at its parent through SuperId, and
 * maps each row to and from an ESWebApiClassItem. Every public operation first calls
 * ClearValuesAndFilter, because the repository's MainTable values and filters carry over between
 * calls. Writes go through Save, which sends new items (Id 0) to Insert and others to Update. Both
 * write row 0 through SetInMain, run the path procedure and log the action inside one transaction,
 * then refresh the item's snapshot on commit. Reads go through GetFromMain, and
 * AddWebApiClassByPath builds missing levels of a comma-separated path one parent at a time.
 */
using System;
using ObraVan;

/// <summary>
/// One category node. Id, SuperId and Name each have a snapshot field that SetInMain passes
/// alongside the current value; FullName, OrdNum and Path have none and are written by value only.
/// GetFromMain never fills SuperFullName.
/// </summary>
public class ESWebApiClassItem
{
    /// <summary>
    /// 类型Id
    /// </summary>
    public int Id { get; set; }
    /// <summary>
    /// Snapshot of Id as last loaded or saved; GetFromMain and _oldValFromCur are what set it.
    /// </summary>
    internal int _oldId;
    /// <summary>
    /// 父类型Id;
    /// </summary>
    public int SuperId;
    internal int _oldSuperId;
    /// <summary>
    /// 类型名
    /// </summary>
    public string Name = "";
    internal string _oldName = "";
    /// <summary>
    /// 路径
    /// </summary>
    public string Path = "";
    /// <summary>
    /// 类型全名
    /// </summary>
    public string FullName = "";
    /// <summary>
    /// 父类型全名
    /// </summary>
    public string SuperFullName = "";
    /// <summary>
    /// 排序值
    /// </summary>
    public int OrdNum;

    /// <summary>
    /// Insert and Update call this only after CommitTrans returns true, so a failed save leaves the
    /// previous snapshot in place for the next attempt.
    /// </summary>
    internal void _oldValFromCur()
    {
        this._oldId = this.Id;
        this._oldName = this.Name;
        this._oldSuperId = this.SuperId;
    }
}

/// <summary>
/// 类别对象集合，用Json返回时，注意解析js可能出问题
/// </summary>
public class ESWebApiClass : BOList<ESWebApiClassItem>
{
    public void Add(ESWebApiClassItem x)
    {
        // The key is "K" followed by the Id, so an item with Id 12 is stored under "K12".
        this.Add("K" + x.Id, x, x.Id);
    }
}

/// <summary>
/// 类别库
/// </summary>
public class ESWebApiClassRepo : BOSet
{
    protected override void Init_()
    {
        //主表		
        this.SetMainTable("ES_WebApiClass", "ES_v_WebApiClass", "", "", "", "");
        // Defines ES_WebApiClass with the view ES_v_WebApiClass. ClassId is the only field here
        // given true in the sixth argument.
        this.AddFldInMain("ClassId", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("SuperId", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "ClassId", 59604, false, true, "", false, false);
        this.AddFldInMain("ClassName", ESDataTypes.Str, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("FullName", ESDataTypes.Str, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("OrdNum", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Path", ESDataTypes.Str, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        //辅助字段
        this.AddFldInMain("SuperFullName", ESDataTypes.Str, "", "", 0, false, CESEnum_SysId.none, true, "");
        ///当前层(初始值为0)
        this.AddFldInMain("Level", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "");
        this.AddFldInMain("UpdTime", ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        // SuperId together with ClassName form the alternate key, and that pair is what
        // CheckUnique tests.
        this.MainTable.AddAk("SuperId,ClassName");

        //子表
        this.AddSubTable("ES_WebApi");//Api
        this.AddFldInSub("ES_WebApi", "ClassId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        // Links ES_WebApi.ClassId to this table's ClassId; setdefault is the first delete action
        // given.
        this.AddFk("ES_WebApi", "ClassId", "ClassId", Enum_DelAction.setdefault, Enum_DelAction.none);
    }

    protected override void GetBO_()
    {
    }

    private ESWebApiClassItem GetFromMain(int rowIndex = 0)
    {
        // Id, SuperId and Name are copied into both their current and snapshot fields, so a
        // freshly loaded item carries no pending key change.
        ESWebApiClassItem item = new ESWebApiClassItem();
        item.Id = this.MainTable.GetFldValue<int>("ClassId", rowIndex);
        item._oldId = item.Id;
        item.SuperId = this.MainTable.GetFldValue<int>("SuperId", rowIndex);
        item._oldSuperId = item.SuperId;
        item.Name = this.MainTable.GetFldValue<string>("ClassName", rowIndex);
        item._oldName = item.Name;
        item.FullName = this.MainTable.GetFldValue<string>("FullName", rowIndex);
        item.OrdNum = this.MainTable.GetFldValue<int>("OrdNum", rowIndex);
        item.Path = this.MainTable.GetFldValue<string>("Path", rowIndex);

        return item;
    }

    protected override void SetBO_()
    {
    }

    private void SetInMain(ESWebApiClassItem item)
    {
        // Always row 0. Callers clear the table first, so only this item's values are present when
        // the row is written.
        int rowIndex = 0;
        this.MainTable.SetFldValue("ClassId", item.Id, item._oldId, rowIndex);
        this.MainTable.SetFldValue("SuperId", item.SuperId, item._oldSuperId, rowIndex);
        this.MainTable.SetFldValue("ClassName", item.Name, item._oldName, rowIndex);
        this.MainTable.SetFldValue("FullName", item.FullName, rowIndex);
        this.MainTable.SetFldValue("OrdNum", item.OrdNum, rowIndex);
        this.MainTable.SetFldValue("Path", item.Path, rowIndex);
    }

    public ESWebApiClassRepo()
    {
        // The field layout must exist before any read or write, so the constructor builds it at
        // once.
        Init_();
    }

    public bool Save(ref ESWebApiClassItem x)
    {
        // An Id of 0 marks a new item. Passing by ref lets the caller see the Id that Insert
        // assigns.
        bool blnRet = false;

        if (x.Id == 0)
        {
            blnRet = this.Insert(ref x);
            if (!blnRet)
            {
                // Insert takes a new Id before it writes, so after a failure the Id is reset to 0
                // and the item still reads as new on the next Save.
                x.Id = 0;
            }
        }
        else
        {
            blnRet = this.Update(ref x);
        }

        return blnRet;
    }

    private bool Insert(ref ESWebApiClassItem x)
    {
        // The Id is drawn before the transaction starts and is written into the row by SetInMain.
        x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdClass);
        this.ClearValuesAndFilter();
        this.SetInMain(x);
        bool bLocalTrans = false;

        try
        {
            // bLocalTrans records whether this call opened the transaction; EndTrans in finally
            // receives the same flag.
            this.BeginTrans(ref bLocalTrans);

            // On failure the method returns without committing, and the finally block still runs
            // EndTrans.
            if (!this.Add(false))
            {
                return false;
            }

            // Runs inside the same transaction, after the row exists, with the new Id.
            this.AdjustWebApiClassPath(x.Id);

            //日志
            this.LogAction(85809,
                this.GetErrMsg(85809) + x.Name,
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            bool blnRet = this.CommitTrans(ref bLocalTrans);
            
            if (blnRet)
            {
                // The snapshot is refreshed only when the commit succeeds.
                x._oldValFromCur();
            }
            return blnRet;
        }
        catch (Exception ex)
        {
            this.SetErr(85812, ex.Message);
            return false;
        }
        finally
        {
            this.EndTrans(bLocalTrans);
        }
    }

    private void AdjustWebApiClassPath(int id=0)
    {
        // Calls the stored procedure ES_p_AdjustWebApiClassPath with the id and a comma separator
        // on m_oDba. A comma is also the separator AddWebApiClassByPath uses to build FullName.
        string sql = "exec ES_p_AdjustWebApiClassPath ?,?";
        cESParams parms = new cESParams();
        DBHelper.SetCol(ref parms, "id", id, ESDataTypes.Int, false, null, false, -1);
        DBHelper.SetCol(ref parms, "splitChar", ",", ESDataTypes.Str, false, null, false, -1);
        this.m_oDba.ExecSql(ref sql, parms);
    }

    private bool Update(ref ESWebApiClassItem x)
    {
        // Same sequence as Insert, except the existing Id is kept. The snapshot values tell
        // SetFldValue what the key fields held before.
        this.ClearValuesAndFilter();
        this.SetInMain(x);
        bool bLocalTrans = false;

        try
        {
            this.BeginTrans(ref bLocalTrans);

            if (!this.Update(false))
            {
                return false;
            }

            this.AdjustWebApiClassPath(x.Id);

            //日志
            this.LogAction(85810,
                this.GetErrMsg(85810) + x.Name,
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            bool blnRet = this.CommitTrans(ref bLocalTrans);
            if (blnRet)
            {
                x._oldValFromCur();
            }
            return blnRet;
        }
        catch (Exception ex)
        {
            this.SetErr(85813, ex.Message);
            return false;
        }
        finally
        {
            this.EndTrans(bLocalTrans);
        }
    }

    public bool DeleteItem(int id)
    {
        // Deletes by ClassId and returns the result of Delete. Unlike Insert and Update, it opens
        // no transaction here and does not run the path procedure.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ClassId", id);

        if (!this.Delete(true, true,true))
        {
            return false;
        }

        return true;
    }

    public ESWebApiClass GetAll()
    {
        try
        {
            this.ClearValuesAndFilter();
            // Rows are ordered by level and then by OrdNum, so a shallower level comes first and
            // siblings follow their saved order. On failure the table's error is copied and null
            // is returned.
            if (!this.MainTable.GetList(false, "", "level,OrdNum"))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            ESWebApiClass ret = new ESWebApiClass();
            ESWebApiClassItem item = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                item = this.GetFromMain(i);
                // Each item is keyed "K" plus its Id by ESWebApiClass.Add.
                ret.Add(item);
            }

            return ret;
        }
        catch (Exception ex)
        {
            this.SetErr(ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }

    public ESWebApiClassItem GetOne(int id)
    {
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ClassId", id);

        // A failed query and an empty result both return null, but each sets a different error.
        if (!this.MainTable.GetOne("", false))
        {
            this.SetErr(this.MainTable.ErrInfo);
            return null;
        }
        if (this.MainTable.RecordNum == 0)
        {
            this.SetErr(85814);
            return null;
        }

        ESWebApiClassItem ret = GetFromMain(0);

        return ret;
    }

    /// <summary>
    ///修改顺序
    /// </summary>
    /// <param name="id">本节点ID</param>
    /// <param name="subIds">新的子节点顺序</param>
    /// <returns></returns>
    public bool UpdateSubOrder(int id, string subIds)
    {
        // blnRet is the transaction flag passed to BeginTrans, CommitTrans, RollbackTrans and
        // EndTrans, not the method's result.
        bool blnRet = false;
        try
        {
            this.ClearValuesAndFilter();

            // Position gives the order. For "7,3,9", row 0 gets ClassId 7 with OrdNum 1, row 1
            // gets 3 with 2, and row 2 gets 9 with 3. An empty or non-numeric entry makes
            // int.Parse throw, which the catch turns into a rollback and false.
            string[] subArr = subIds.Split(',');
            int intId = 0;
            for (int i = 0; i < subArr.Length; i++)
            {
                intId = int.Parse(subArr[i]);
                // The new and old ClassId are the same value, so the row is identified without its
                // key changing.
                this.MainTable.SetFldValue("ClassId", intId, intId, i);
                this.MainTable.SetFldValue("OrdNum", i + 1, i);
            }

            this.BeginTrans(ref blnRet);
            if (!this.MainTable.Update2DB(-1, "ClassId", "OrdNum"))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            //重新调整所有类别的路径
            this.AdjustWebApiClassPath(id);

            this.LogAction(85815, this.GetErrMsg(85815, subIds), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            return this.CommitTrans(ref blnRet);
        }
        catch (Exception ex)
        {
            // The exception path rolls back before finally runs EndTrans.
            this.SetErr("Error in ESWebApiClass.UpdateSubOrder: " + ex.Message, CESEnum_ErrType.Customed, "");
            this.RollbackTrans(ref blnRet);
            return false;
        }
        finally
        {
            this.EndTrans(blnRet);
        }

    }

    public bool CheckUnique(int superId, string className)
    {
        // The temporary item carries only SuperId and Name, the two alternate-key fields, with Id
        // left at 0.
        ESWebApiClassItem item = new ESWebApiClassItem();
        item.SuperId = superId;
        item.Name = className;
        this.ClearValuesAndFilter();
        this.SetInMain(item);
        if (!this.MainTable.CheckUnique())
        {
            this.SetErr(this.MainTable.ErrInfo);
            return false;
        }
        return true;
    }

    /// <summary>
    /// 根据类别路径字符串确定类别Id，路径字段的值不存在的，会创建
    /// </summary>
    /// <param name="path">类别路径字符串，类别用逗号分隔，例：类型1,类型2</param>
    /// <returns>类别Id编号</returns>
    internal int AddWebApiClassByPath(string path)
    {
        // A null or empty path yields 0 without touching the database.
        if (string.IsNullOrEmpty(path))
        {
            return 0;
        }
        // For "A,B": the first pass looks up A under SuperId 0, because superItem starts with Id
        // 0, and inserts it with FullName "A" if it is missing. The second pass looks up B under
        // A's Id, and a new B gets FullName "A,B". Existing levels are reused unchanged.
        string[] classArr = path.Split(',');
        ESWebApiClassItem classItem = new ESWebApiClassItem();
        ESWebApiClassItem superItem = new ESWebApiClassItem();
        for (int i = 0; i < classArr.Length; i++)
        {
            classItem = new ESWebApiClassItem();
            classItem.Name = classArr[i];
            classItem.SuperId = superItem.Id;
            // The lookup replaces classItem and returns null when no row matches.
            classItem = this.GetOneByNameSuperId(classItem.Name, classItem.SuperId);
            if (classItem != null)
            {
                superItem = classItem;
            }
            else
            {
                classItem = new ESWebApiClassItem();
                classItem.Name = classArr[i];
                classItem.SuperId = superItem.Id;
                // A child's FullName is its parent's FullName, a comma and its own name. A
                // top-level class uses its name alone.
                if (!string.IsNullOrEmpty(superItem.FullName))
                {
                    classItem.FullName = superItem.FullName + "," + classItem.Name;
                }
                else
                {
                    classItem.FullName = classItem.Name;
                }
                // If Insert fails, no deeper level is built and 0 is returned.
                if (!this.Insert(ref classItem))
                {
                    return 0;
                }
                superItem = classItem;
            }
        }

        // Id of the deepest level, whether found or newly created.
        return classItem.Id;
    }

    private ESWebApiClassItem GetOneByNameSuperId(string name, int superId)
    {
        // Filters on both alternate-key columns. The result of GetOne is not checked; a RecordNum
        // of 0 is what produces null.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ClassName", name);
        this.MainTable.SetFilter("SuperId", superId);
        this.MainTable.GetOne();
        if (this.MainTable.RecordNum == 0)
        {
            return null;
        }
        else
        {
            return this.GetFromMain();
        }
    }

}
