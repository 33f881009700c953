/*
 * Stores the ranges of a menu in ES_MbMenuRange and maps each row to an MbMenuRange. GetAll and
 * GetOne load rows through MainTable and copy them with _GetBO, which also marks them as stored.
 * Save picks insert or update from ExistsInDB and draws new MRId values from the SysIdMenuRangeId
 * counter. ResetOrdNum and Clear run raw SQL. Clear removes only ranges of a menu whose OrdNum is
 * 0. After ResetOrdNum, that is every range of the menu not saved again with a nonzero OrdNum.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using System.Data;
using System.Linq;

/// <summary>
/// One range of a menu, linked to it by MenuId and ordered by OrdNum.
/// </summary>
public class MbMenuRange: BOItem
{
    /// <summary>
    /// MRId as last loaded or stored. SetBO sends it next to MRId, and Delete filters on it for
    /// stored objects.
    /// </summary>
    internal int r_sMRID;
    private int m_MRID;
    private int m_MenuId;
    /// <summary>
    /// Held in an int column; _GetBO casts the int to MbRangeType and _SetBO casts it back.
    /// </summary>
    private MbRangeType m_RangeType;
    private int m_OrdNum;
    private string m_Title;

    public int MRId
    {
        get
        {
            return m_MRID;
        }

        set
        {
            m_MRID = value;
        }
    }

    public int MenuId
    {
        get
        {
            return m_MenuId;
        }

        set
        {
            m_MenuId = value;
        }
    }

    public MbRangeType RangeType
    {
        get
        {
            return m_RangeType;
        }

        set
        {
            m_RangeType = value;
        }
    }

    public int OrdNum
    {
        get
        {
            return m_OrdNum;
        }

        set
        {
            m_OrdNum = value;
        }
    }

    public string Title
    {
        get
        {
            return m_Title;
        }

        set
        {
            m_Title = value;
        }
    }

    /// <summary>
    /// Run by Save_New after Add succeeds. It records MRId as the stored key and marks the object
    /// as stored, so the next Save updates it.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
        this.r_sMRID = this.MRId;
        this.ExistsInDB = true;
    }
}

public class MbMenuRangeRepo: BOSet
{
    protected override void Init_()
    {
        this.MainTable.SetTableName("ES_MbMenuRange");

        // Key field tied to the SysIdMenuRangeId counter, which Save_New also uses.
        this.MainTable.AddField("MRId", ESDataTypes.ESDataType_int, "", "", 0, true,
            CESEnum_SysId.SysIdMenuRangeId, false, "");
        this.MainTable.AddField("MenuId", ESDataTypes.ESDataType_int);
        this.MainTable.AddField("RangeType", ESDataTypes.ESDataType_int);
        this.MainTable.AddField("OrdNum", ESDataTypes.ESDataType_int);
        this.MainTable.AddField("Title", ESDataTypes.ESDataType_varchar);
    }

    public MbMenuRangeRepo()
    {
        this.Init_();
    }

    public MbMenuRangeRepo(CESTypeConnState connState)
        : this()
    {
        this.Connect(connState);
    }

    /// <summary>
    /// Fills the given object from record i and returns that same instance. It sets ExistsInDB to
    /// true, so a loaded range passed to Save is updated, not inserted.
    /// </summary>
    protected MbMenuRange _GetBO(ref MbMenuRange x, int i = 0)
    {
        x.MRId = this.MainTable.GetFldValue<int>("MRId", i);
        x.r_sMRID = x.MRId;
        x.ExistsInDB = true;
        x.MenuId = this.MainTable.GetFldValue<int>("MenuId", i);
        // A plain cast with no range check: an int with no named MbRangeType member still yields
        // an enum value.
        x.RangeType = (MbRangeType)this.MainTable.GetFldValue<int>("RangeType", i);
        x.OrdNum = this.MainTable.GetFldValue<int>("OrdNum", i);
        x.Title = this.MainTable.GetFldValue<string>("Title", i);
        return x;
    }

    /// <summary>
    /// Writes all five columns of x into record index. MRId gets both its current and its stored
    /// value.
    /// </summary>
    protected void _SetBO(ref MbMenuRange x, int index = 0)
    {
        MainTable.SetFldValue("MRId", x.MRId, x.r_sMRID, index);
        MainTable.SetFldValue("MenuId", x.MenuId, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RangeType", (int)x.RangeType, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("OrdNum", x.OrdNum, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Title", x.Title, index, false, null, Enum_FldValueState.normal, true, false, true);
    }


    /// <summary>
    /// A menuId of 0 or below loads every range. On a read error it returns null after recording
    /// the error; otherwise it returns the ranges sorted ascending by OrdNum.
    /// </summary>
    public virtual List<MbMenuRange> GetAll(int menuId = 0)
    {
        var li = new List<MbMenuRange>();
        this.ClearValuesAndFilter();
        if (menuId > 0)
        {
            this.MainTable.SetFilter("MenuId", menuId);
        }

        if (!this.MainTable.GetList(false))
        {
            this.SetErr(MainTable.ErrInfo);
            return null;
        }

        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            // A new object for each row is needed because _GetBO fills in place; reusing one
            // instance would fill the list with the same object.
            MbMenuRange x = new MbMenuRange();
            li.Add(this._GetBO(ref x, i));
        }

        return li.OrderBy(x => x.OrdNum).ToList();
    }

    /// <summary>
    /// Returns null and records the error when the range cannot be read; otherwise it maps record
    /// 0.
    /// </summary>
    public MbMenuRange GetOne(int mRId)
    {
        MbMenuRange result = new MbMenuRange();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("MRId", mRId);
        if (!this.MainTable.GetOne())
        {
            this.SetErr(MainTable.ErrInfo);
            return null;
        }

        result = this._GetBO(ref result);
        return result;
    }

    /// <summary>
    /// A single transaction around insert or update. An exception is recorded as a customised error
    /// and turns into false, and EndTrans always runs.
    /// </summary>
    public bool Save(MbMenuRange menu)
    {
        bool bTrans = false;
        try
        {
            ClearValuesAndFilter();
            this.BeginTrans(ref bTrans);
            if (!menu.ExistsInDB)
            {
                this.Save_New(menu);
            }
            else
            {
                this.Save_Old(menu);
            }

            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbMenuPageRangeRepo.Save:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Takes a fresh MRId from the counter, overwriting any value on x, then writes and adds the
    /// row and marks x as stored.
    /// </summary>
    private void Save_New(MbMenuRange x)
    {
        x.MRId = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdMenuRangeId);
        this._SetBO(ref x);
        if (!this.Add(true))
        {
            ThrowError(ErrInfo);
        }

        x.__n517a53d11601961337305597();
    }

    private void Save_Old(MbMenuRange x)
    {
        this._SetBO(ref x);
        if (!this.Update(true, "", false, ""))
        {
            ThrowError(ErrInfo);
        }
    }

    /// <summary>
    /// Filters on the stored key for loaded objects, so a range loaded with MRId 5 and then changed
    /// to 8 still deletes row 5. Only the ES_MbMenuRange row is deleted here; Clear is the method
    /// that also removes dependent rows.
    /// </summary>
    public bool Delete(MbMenuRange x)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);

            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("MRId", x.ExistsInDB ? x.r_sMRID : x.MRId);
            if (!this.MainTable.Delete(true))
            {
                this.SetErr(MainTable.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbMenuPageRangeRepo.Delete: "+ ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Sets OrdNum to 0 on every range of the menu in one statement, with MenuId bound to the
    /// single placeholder.
    /// </summary>
    public bool ResetOrdNum(int menuId)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            var ps = new cESParams();
            ps.SetInt(0, "MenuId", menuId);
            string strSql = "update ES_MbMenuRange set OrdNum=0 where MenuId=?";
            this.m_oDba.ExecSql(ref strSql, ps);
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Deletes dependent KPI, list, picture and function-item rows first, then the ranges
    /// themselves, all for ranges of menuId with OrdNum 0. The order matters: each child delete
    /// finds its MRIds through a subquery on ES_MbMenuRange, so deleting the ranges first would
    /// leave those subqueries empty. All five statements share one transaction.
    /// </summary>
    public bool Clear(int menuId)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            var ps = new cESParams();
            // The same parameter set is reused by every statement, each of which has one
            // placeholder for MenuId.
            ps.SetInt(0, "MenuId", menuId);

            string strSql = "delete from ES_MbMenuRangeKPI where MRId in " +
                "(Select MRId FROM ES_MbMenuRange WHERE MenuId=? and OrdNum=0)";
            this.m_oDba.ExecSql(ref strSql, ps);
            strSql = "delete from ES_MbMenuRangeList where MRId in " +
                "(Select MRId FROM ES_MbMenuRange WHERE MenuId=? and OrdNum=0)";
            this.m_oDba.ExecSql(ref strSql, ps);
            strSql = "delete from ES_MbMenuRangePic where MRId in " +
                "(Select MRId FROM ES_MbMenuRange WHERE MenuId=? and OrdNum=0)";
            this.m_oDba.ExecSql(ref strSql, ps);
            strSql = "delete from ES_MbMenuRangeFuncItem where MRId in " +
                "(Select MRId FROM ES_MbMenuRange WHERE MenuId=? and OrdNum=0)";
            this.m_oDba.ExecSql(ref strSql, ps);
            strSql = "delete from ES_MbMenuRange where MenuId=? and OrdNum=0";
            this.m_oDba.ExecSql(ref strSql, ps);
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
