/*
 * Maps rows of the ES_MbMenuRangeFuncItem table, read through the ES_v_MbMenuRangeFuncItem view,
 * to MbMenuRangeFuncItem objects, and writes them back. GetAll and GetOne clear earlier filters,
 * load rows into MainTable and turn each record into an item with GetBO. Save runs in a
 * transaction and chooses between inserting and updating from the item's ExistsInDB flag. A new
 * item gets its ItemId from the SysIdMenuRangeGrpItemId counter and is marked as stored once Add
 * succeeds. SetBO writes only ItemId, MRId, RtId and OrdNum, so the other six properties are
 * loaded but never written by this class.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using System.Data;
using System.Linq;

/// <summary>
/// One function item of a range, tied to its range by MRId and ordered within it by OrdNum.
/// </summary>
public class MbMenuRangeFuncItem: BOItem
{
    /// <summary>
    /// ItemId as last loaded or stored. It is set by GetBO and by the method at the end of this
    /// class, and SetBO passes it to SetFldValue together with the current ItemId.
    /// </summary>
    internal int r_sItemID;
    private int m_ItemId;
    private int m_MRId;
    private string m_RtId;
    private string m_Name;
    private string m_IconProp;
    private string m_RangeTitle;
    private int m_OrdNum;
    private int m_FuncOpType;
    /// <summary>
    /// Stored as an int column. GetBO turns it into true only when the stored value is exactly 1.
    /// </summary>
    private bool m_DirectFill;
    /// <summary>
    /// Filled from the source of the image field converted to a string, not through GetFldValue
    /// like the other properties.
    /// </summary>
    private string m_Icon;

    public int ItemId
    {
        get
        {
            return m_ItemId;
        }

        set
        {
            m_ItemId = value;
        }
    }

    public int MRId
    {
        get
        {
            return m_MRId;
        }

        set
        {
            m_MRId = value;
        }
    }

    public string RtId
    {
        get
        {
            return m_RtId;
        }

        set
        {
            m_RtId = value;
        }
    }

    public string Name
    {
        get
        {
            return m_Name;
        }

        set
        {
            m_Name = value;
        }
    }

    public string IconProp
    {
        get
        {
            return m_IconProp;
        }

        set
        {
            m_IconProp = value;
        }
    }

    public string RangeTitle
    {
        get
        {
            return m_RangeTitle;
        }

        set
        {
            m_RangeTitle = value;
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

    public int FuncOpType
    {
        get
        {
            return m_FuncOpType;
        }

        set
        {
            m_FuncOpType = value;
        }
    }

    public bool DirectFill
    {
        get
        {
            return m_DirectFill;
        }

        set
        {
            m_DirectFill = value;
        }
    }

    public string Icon
    {
        get
        {
            return m_Icon;
        }

        set
        {
            m_Icon = value;
        }
    }

    /// <summary>
    /// Run by Save_New after a successful Add. It copies ItemId into r_sItemID and sets ExistsInDB,
    /// so a later Save of the same object takes the update path.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
        this.r_sItemID = this.ItemId;
        this.ExistsInDB = true;
    }
}

/// <summary>
/// Repository over a single main table; each public method resets the shared MainTable state before
/// it reads or writes.
/// </summary>
public class MbMenuRangeFuncItemRepo: BOSet
{
    protected override void Init_()
    {
        // The second name is the view from which GetBO reads the columns registered below with the
        // trailing true flag.
        MainTable.SetTableName("ES_MbMenuRangeFuncItem", "ES_v_MbMenuRangeFuncItem");

        // Key field, declared with the same system-id counter that Save_New draws new ItemId
        // values from.
        MainTable.AddField("ItemId", ESDataTypes.ESDataType_int, "", "", 0, true,
            CESEnum_SysId.SysIdMenuRangeGrpItemId, false, "");
        MainTable.AddField("MRId", ESDataTypes.ESDataType_int);
        MainTable.AddField("RtId", ESDataTypes.ESDataType_varchar);
        MainTable.AddField("Name", ESDataTypes.ESDataType_varchar,"","",0,false, CESEnum_SysId.none, true);
        MainTable.AddField("IconProp", ESDataTypes.ESDataType_varchar, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("RangeTitle", ESDataTypes.ESDataType_varchar, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("FuncOpType", ESDataTypes.ESDataType_int, "", "", 0, false, CESEnum_SysId.none, true);
        // Kept as int in storage, while the item exposes it as a bool.
        MainTable.AddField("DirectFill", ESDataTypes.ESDataType_int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("OrdNum", ESDataTypes.ESDataType_int);
        
        // Image field whose last argument is ".png"; GetBO reads it with GetFldSource rather than
        // GetFldValue.
        MainTable.AddField("Icon", ESDataTypes.ESDataType_image, "", "", 0, false, CESEnum_SysId.none, true,
            "", "", 0, false, true, "", 0, "", "", false, false, true, true, ".png");
    }

    public MbMenuRangeFuncItemRepo()
    {
        this.Init_();
    }

    /// <summary>
    /// Init_ runs first through this(), so the fields are registered before Connect is called.
    /// </summary>
    public MbMenuRangeFuncItemRepo(CESTypeConnState connState)
        : this()
    {
        this.Connect(connState);
    }

    /// <summary>
    /// Builds an item from record i of the loaded MainTable. i must be below RecordNum, and the
    /// default 0 serves GetOne's single row.
    /// </summary>
    private MbMenuRangeFuncItem GetBO(int i = 0)
    {
        var result = new MbMenuRangeFuncItem();
        result.ItemId = MainTable.GetFldValue<int>("ItemId", i);
        result.r_sItemID = result.ItemId;
        result.MRId = MainTable.GetFldValue<int>("MRId", i);
        result.RtId = MainTable.GetFldValue<string>("RtId", i);
        result.OrdNum = MainTable.GetFldValue<int>("OrdNum", i);

        //从view获取的数据
        result.RangeTitle = MainTable.GetFldValue<string>("RangeTitle", i);
        result.Name = MainTable.GetFldValue<string>("Name", i);
        result.IconProp = MainTable.GetFldValue<string>("IconProp", i);
        result.FuncOpType = MainTable.GetFldValue<int>("FuncOpType", i);
        // Any value other than 1, for example 0 or 2, gives false.
        result.DirectFill = MainTable.GetFldValue<int>("DirectFill", i)==1;
        result.Icon = MainTable.GetFldSource("Icon", i).ToString();
        return result;
    }

    /// <summary>
    /// Writes the item into record index, by default 0. ItemId gets both its current value and
    /// r_sItemID.
    /// </summary>
    void SetBO(MbMenuRangeFuncItem item, int index = 0)
    {
        this.MainTable.SetFldValue("ItemId", item.ItemId, item.r_sItemID, index);
        this.MainTable.SetFldValue("MRId", item.MRId, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("RtId", item.RtId, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("OrdNum", item.OrdNum, index, false, null, Enum_FldValueState.normal, true, false, true);
    }

    /// <summary>
    /// An mrId of 0 or below skips the filter and returns items of every range. On a read error it
    /// records MainTable's error and returns null. The result is sorted ascending by OrdNum, so
    /// OrdNum values 3, 1, 2 come back as 1, 2, 3.
    /// </summary>
    public List<MbMenuRangeFuncItem> GetAll(int mrId = 0)
    {
        var li = new List<MbMenuRangeFuncItem>();
        // Clears filters and values left by an earlier call; without this an MRId filter from a
        // previous query would still apply.
        this.ClearValuesAndFilter();
        if (mrId > 0)
        {
            this.MainTable.SetFilter("MRId", mrId);
        }

        if (!this.MainTable.GetList(false))
        {
            this.SetErr(MainTable.ErrInfo);
            return null;
        }

        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            li.Add(this.GetBO(i));
        }

        return li.OrderBy(x => x.OrdNum).ToList();
    }

    /// <summary>
    /// Returns null and records the error when no row can be read; otherwise it maps record 0.
    /// </summary>
    public MbMenuRangeFuncItem GetOne(int itemId)
    {
        MbMenuRangeFuncItem result = new MbMenuRangeFuncItem();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ItemId", itemId);
        if (!this.MainTable.GetOne())
        {
            this.SetErr(MainTable.ErrInfo);
            return null;
        }

        result = this.GetBO();

        return result;
    }

    /// <summary>
    /// Errors raised through ThrowError in Save_New or Save_Old land in the catch, are recorded,
    /// and yield false. The finally block passes bTrans to EndTrans whether the commit ran or not.
    /// </summary>
    public bool Save(MbMenuRangeFuncItem func)
    {
        bool bTrans = false;
        try
        {
            ClearValuesAndFilter();
            this.BeginTrans(ref bTrans);
            if (!func.ExistsInDB)
            {
                this.Save_New(func);
            }
            else
            {
                this.Save_Old(func);
            }

            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbMenuRangeFuncGrpRepo.Save:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Any ItemId already on the object is overwritten by a fresh counter value before the row is
    /// written.
    /// </summary>
    private void Save_New(MbMenuRangeFuncItem x)
    {
        x.ItemId = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdMenuRangeGrpItemId);
        this.SetBO(x);
        if (!this.Add(true))
        {
            ThrowError(ErrInfo);
        }

        x.__n517a53d11601961337305597();
    }

    /// <summary>
    /// Writes the current values of an item already marked as stored and updates its row.
    /// </summary>
    private void Save_Old(MbMenuRangeFuncItem x)
    {
        this.SetBO(x);
        if (!this.Update(true, "", false, ""))
        {
            ThrowError(ErrInfo);
        }
    }

    /// <summary>
    /// Takes a range id, not an item id. It deletes every item whose MRId matches, then runs the
    /// set-level Delete(true, true, true). Either failure returns false before the commit.
    /// </summary>
    public bool Delete(int mRId)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);

            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("MRId", mRId);
            if (!this.MainTable.Delete(true))
            {
                this.SetErr(MainTable.ErrInfo);
                return false;
            }

            if (!this.Delete(true, true, true))
            {
                return false;
            }

            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbMenuRangeFuncGrpRepo.Delete: " + ex.Message, CESEnum_ErrType.Customed);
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
