/*
 * Keeps a tree of view folders in ES_ViewClass, where each row points to its parent through
 * SuperId and SuperId plus ClassName is an alternate key. ESViewClassItem holds a folder plus
 * copies of its Id, Name and SuperId as they were when loaded or last saved, and SetBO sends both
 * the current and the copied values to MainTable. ESViewClassRepo writes inside a transaction and
 * runs the ES_p_AdjustViewClassPath procedure for the affected id before committing. It refreshes
 * the copies only after a commit succeeds. GetClassIdByName resolves a comma-separated folder path
 * one level at a time, creating any missing folder, and GetAll returns all folders ordered by
 * level and then OrdNum.
 */
using System;
using ObraVan;
using Newtonsoft.Json;

/// <summary>
/// 创建一个视图文件夹项BO
/// </summary>
public class ESViewClassItem
{
    public int Id
    {
        set { id = value; }
        get { return id; }
    }
    private int id;
    /// <summary>
    /// These snapshot fields are hidden from JSON. GetBO and SetValueBeforeChange fill them with
    /// the values the row had when it was loaded or last saved.
    /// </summary>
    [JsonIgnore]
    internal int Id_;
    public int SuperId;
    public string Name = "";
    [JsonIgnore]
    internal string Name_ = "";
    [JsonIgnore]
    internal int SuperId_;
    public string FullName = "";
    public string SuperFullName = "";
    public int OrdNum;
    public string Path = "";

    //所有属性的赋值完成后，复制改变之前的值
    internal void SetValueBeforeChange()
    {
        Id_ = Id;
        Name_ = Name;
        SuperId_ = SuperId;
    }
}

/// <summary>
/// 创建一个ESViewClass的BO
/// </summary>
public class ESViewClass : BOList<ESViewClassItem>
{
    public void Add(ESViewClassItem item)
    {
        // Keys each entry as "K" plus its Id, so Id 42 becomes key "K42".
        Add("K" + item.Id.ToString(), item);
    }
}

/// <summary>
/// 处理ES_ViewClass表的增删改查操作
/// </summary>
public class ESViewClassRepo : BOSet
{
    #region "基类中抽象类的实现"

    protected override void Init_()
    {
        SetMainTable("ES_ViewClass", "ES_v_ViewClass");

        AddFldInMain("ClassId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("ClassName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("SuperId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false, "", "ClassId", 59604);
        AddFldInMain("FullName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInMain("OrdNum", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Path", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("SuperFullName", ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Level", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        // SuperId plus ClassName form an alternate key, and CheckUnique below tests against it.
        this.MainTable.AddAk("SuperId,ClassName", 59616);

        // ES_ViewTable rows link to a folder through ClassId, using the foreign key declared
        // below.
        this.AddSubTable("ES_ViewTable");
        //表字段外键关联
        this.AddFldInSub("ES_ViewTable", "ClassId", ESDataTypes.esInt);
        this.AddFk("ES_ViewTable", "ClassId", "ClassId", Enum_DelAction.setdefault, Enum_DelAction.none);
    }

    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }

    private ESViewClassItem GetBO(int index = 0)
    {
        ESViewClassItem bo = new ESViewClassItem();
        // Each copy field is set equal to its current value, so a freshly loaded item matches its
        // snapshot.
        bo.Id = MainTable.GetFldValue<int>("ClassId", index);
        bo.Id_ = bo.Id;
        bo.SuperId = MainTable.GetFldValue<int>("SuperId", index);
        bo.SuperId_ = bo.SuperId;
        bo.Name = MainTable.GetFldValue<string>("ClassName", index);
        bo.Name_ = bo.Name;
        bo.FullName = MainTable.GetFldValue<string>("FullName", index);
        bo.OrdNum = MainTable.GetFldValue<int>("OrdNum", index);
        bo.Path = MainTable.GetFldValue<string>("Path", index);
        bo.SuperFullName = MainTable.GetFldValue<string>("SuperFullName", index);
        return bo;
    }

    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }

    private void SetBO(ESViewClassItem bo)
    {
        int i = 0;
        // ClassId, SuperId and ClassName are written with both the current value and the copy; the
        // other fields are written with the current value only.
        MainTable.SetFldValue("ClassId", bo.Id, bo.Id_, i);
        MainTable.SetFldValue("SuperId", bo.SuperId, bo.SuperId_, i);
        MainTable.SetFldValue("ClassName", bo.Name, bo.Name_, i);
        MainTable.SetFldValue("FullName", bo.FullName, i);
        MainTable.SetFldValue("OrdNum", bo.OrdNum, i);
        MainTable.SetFldValue("Path", bo.Path, i);
    }

    #endregion

    public ESViewClassRepo()
    {
        Init_();
    }

    /// <summary>
    /// 增加一个新的项
    /// </summary>
    /// <param name="m_item">当参数Id=0时，新Id自动生成</param>
    /// <returns></returns>
    public bool AddItem(ref ESViewClassItem m_item)
    {
        // Id 0 means a new folder. An id is taken from DBHelper.GetSysId for SysIdViewClass before
        // any write, and because the item is passed by ref the caller sees that id even if the
        // insert fails.
        if (m_item.Id == 0)
        {
            m_item.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdViewClass);
        }

        // Clears field values and filters left by earlier calls, so that only this item is staged.
        this.ClearValuesAndFilter();

        SetBO(m_item);

        bool blInTrans = false;
        try
        {
            BeginTrans(ref blInTrans);
            if (!Add(false, "", true))
            {
                return false;
            }
            else
            {
                // Called after the insert and before the commit, so the procedure runs while the
                // new row is part of the open transaction.
                AdjustViewClassPath(m_item.Id);
                bool b = CommitTrans(ref blInTrans);
                if (b)
                {
                    // The copies are refreshed only after a successful commit; after a failure the
                    // item keeps its earlier copies.
                    m_item.SetValueBeforeChange();
                }
                return b;
            }
        }
        catch (Exception ex)
        {
            SetErr(59614, new string[] { ex.Message });
            return false;
        }
        finally
        {
            EndTrans(blInTrans);
        }
    }

    private void AdjustViewClassPath(int id = 0)
    {
        // The two ? placeholders are bound in order: first the folder id (0 by default), then the
        // comma used as the split character.
        string sql = "exec ES_p_AdjustViewClassPath ?,?";
        cESParams ps = new cESParams();
        DBHelper.SetCol(ref ps, "id", id, ESDataTypes.esInt);
        DBHelper.SetCol(ref ps, "splitChar", ",", ESDataTypes.esVarChar);
        this.m_oDba.ExecSql(ref sql, ps);
    }

    /// <summary>
    /// 更新修改过的项目
    /// </summary>
    /// <param name="m_item"></param>
    /// <returns></returns>
    public bool Update(ref ESViewClassItem m_item)
    {
        this.ClearValuesAndFilter();
        SetBO(m_item);

        bool blInTrans = false;
        try
        {
            BeginTrans(ref blInTrans);
            // Returning here skips the path procedure and the commit; the finally block still ends
            // the transaction.
            if (!Update(false, "", false, ""))
            {
                return false;
            }
            else
            {
                AdjustViewClassPath(m_item.Id);
                bool b = CommitTrans(ref blInTrans);
                if (b)
                {
                    m_item.SetValueBeforeChange();
                }
                return b;
            }
        }
        catch (Exception ex)
        {
            SetErr(59602, new string[] { ex.Message });
            return false;
        }
        finally
        {
            EndTrans(blInTrans);
        }

    }

    /// <summary>
    /// 通过Id删除一项
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public bool DeleteItem(int id)
    {
        this.ClearValuesAndFilter();
        // Unlike AddItem and Update, this opens no transaction of its own; the base Delete is
        // called with both flags true.
        this.MainTable.SetFilter("ClassId", id);

        if (!Delete(true, true))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// 通过Id得到一项的BO对象
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public ESViewClassItem GetOne(int id)
    {
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ClassId", id);

        // A failed query and a missing row are handled apart: the first copies MainTable's error,
        // the second records error 59606.
        if (!this.MainTable.GetOne(""))
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            SetErr(59606, new string[0]);
            return null;
        }

        ESViewClassItem item = GetBO(0);
        return item;
    }

    /// <summary>
    /// 得到所有项
    /// </summary>
    /// <returns></returns>
    public ESViewClass GetAll()
    {
        try
        {
            this.ClearValuesAndFilter();
            // Rows are sorted by level first, then by OrdNum.
            if (!MainTable.GetList(false, "", "level,OrdNum", false, 0))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }

            ESViewClass bo = new ESViewClass();
            ESViewClassItem boItem = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                boItem = GetBO(i);
                bo.Add(boItem);
            }
            return bo;
        }
        catch (Exception ex)
        {
            SetErr(59605, new string[] { ex.Message });
            return null;
        }

    }

    /// <summary>
    /// 更改子类位置
    /// </summary>
    /// <param name="subIds"></param>
    /// <returns></returns>
    public bool UpdateSubOrder(int id,string subIds)
    {
        bool blInTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            // subIds lists the child ClassIds in their new order, and row i gets OrdNum i+1. For
            // example, "7,3,9" sets 7 to 1, 3 to 2 and 9 to 3.
            string[] ids = subIds.Split(',');
            int classId = 0;
            for (int i = 0; i < ids.Length; i++)
            {
                // A non-numeric entry makes int.Parse throw, and the catch turns that into SetErr,
                // a rollback and false.
                classId = int.Parse(ids[i]);
                MainTable.SetFldValue("ClassId", classId, classId, i);
                MainTable.SetFldValue("OrdNum", i + 1, i);
            }
            this.BeginTrans(ref blInTrans);
            // Values are staged before the transaction begins, then written for all rows in one
            // Update2DB call.
            if (!MainTable.Update2DB(-1, "ClassId", "OrdNum"))
            {
                this.SetErr(MainTable.ErrInfo);
                return false;
            }
            // The path procedure is run once for id, not once per reordered child.
            AdjustViewClassPath(id);
            bool b = this.CommitTrans(ref blInTrans);
            return b;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESViewClass.UpdateSubOrder: " + ex.Message);
            this.RollbackTrans(ref blInTrans);
            return false;
        }
        finally
        {
            EndTrans(blInTrans);
        }
    }

    /// <summary>
    /// 检查同一个SuperId下的名字是否重复
    /// </summary>
    /// <param name="superId"></param>
    /// <param name="className"></param>
    public bool CheckUnique(int superId,string className)
    {
        // Builds a throwaway item so that SetBO stages SuperId and ClassName (with ClassId 0) for
        // MainTable.CheckUnique. On a clash, the table's error is copied.
        ESViewClassItem bo = new ESViewClassItem();
        bo.SuperId = superId;
        bo.Name = className;
        this.ClearValuesAndFilter();
        SetBO(bo);
        bool b = MainTable.CheckUnique();
        if(!b)
        {
            this.SetErr(MainTable.ErrInfo);
        }
        return b;
    }

    #region "通过名称获取层级id"
    /// <summary>ESDBViewRepo's name for GetClassIdByName: the id of the folder path "A,B,C", made where missing.</summary>
    public int GetId(string fullName) => GetClassIdByName(fullName);

    //如果最后得到的文件夹不存在就新建
    internal int GetClassIdByName(string fullName)
    {
        // An empty path returns 0, the same id that the first level uses as its parent.
        if(string.IsNullOrEmpty(fullName))
        {
            return 0;
        }

        string[] arr = fullName.Split(',');
        ESViewClassItem bo = new ESViewClassItem();
        // superBo starts as a blank item with Id 0 and an empty FullName, so the first name is
        // looked up under SuperId 0.
        ESViewClassItem superBo = new ESViewClassItem();
        for (int j = 0; j < arr.Length; j++)
        {
            bo = new ESViewClassItem();
            bo.Name = arr[j];
            bo.SuperId = superBo.Id;
            // Example "A,B": if A exists with Id 5, it becomes the parent. If B is missing under
            // 5, it is created with SuperId 5 and a FullName of A's FullName plus ",B", and its
            // new Id is returned.
            bo = GetOne(bo.Name,bo.SuperId);
            if(bo != null)
            {
                superBo = bo;
            }
            else
            {
                bo = new ESViewClassItem();
                bo.Name = arr[j];
                bo.SuperId = superBo.Id;
                if(!string.IsNullOrEmpty(superBo.FullName))
                {
                    bo.FullName = superBo.FullName + "," + bo.Name;
                }
                else
                {
                    bo.FullName = bo.Name;
                }
                // A failed insert stops the walk and returns 0. Folders created for earlier levels
                // were already committed by their own AddItem calls.
                if (!AddItem(ref bo))
                {
                    return 0;
                }
                superBo = bo;
            }
        }
        return bo.Id;
    }

    private ESViewClassItem GetOne(string className,int superId)
    {
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ClassName", className);
        this.MainTable.SetFilter("SuperId", superId);
        // The lookup's return value is not checked and only RecordNum decides, so a failed query
        // also yields null.
        MainTable.GetOne("");
        if (MainTable.RecordNum == 0)
        {
            return null;
        }
        
        ESViewClassItem item = GetBO(0);
        return item;
    }
    #endregion
}
