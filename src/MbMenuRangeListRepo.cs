/*
 * Reads menu-range records joined one-to-one with rows from ES_v_MbMenuRangeList into
 * MbMenuRangeList objects and saves them back. GetOne clears earlier state, filters the main table
 * and the sub-table on one MRId, loads the record and builds the object in _GetBO. Save wraps
 * _Insert or _Update in a transaction; the choice rests on ExistsInDB, which _GetBO sets to true.
 * _SetBO writes the inherited fields through the base class and then MRId, FuncId and RecNum into
 * the sub-table.
 */
using ObraVan;
using System;

/// <summary>
/// view: ES_v_MbMenuRangeList
/// </summary>
public class MbMenuRangeList : MbMenuRange
{
    #region properties
    private int funcId; public int FuncId { get { return funcId; } set { funcId = value; } }
    private int recNum; public int RecNum { get { return recNum; } set { recNum = value; } }
    private string linkId; public string LinkId { get { return linkId; } set { linkId = value; } }
    private int showType; public int ShowType { get { return showType; } set { showType = value; } }
    private string linkName; public string LinkName { get { return linkName; } set { linkName = value; } }
    #endregion
}

public class MbMenuRangeListRepo : MbMenuRangeRepo
{
    protected override void Init_()
    {
        base.Init_();
        // Registers the sub-table under the key ES_MbMenuRangeList while the second argument names
        // the source ES_v_MbMenuRangeList; every later call reaches it by the key.
        this.AddSubTable("ES_MbMenuRangeList", "ES_v_MbMenuRangeList", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
        this.AddFldInSub("ES_MbMenuRangeList", "MRId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_MbMenuRangeList", "FuncId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_MbMenuRangeList", "RecNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // Title, LinkId, ShowType and LinkName are registered with true in the ninth argument
        // where MRId, FuncId and RecNum have false; _GetBO reads LinkId, ShowType and LinkName,
        // but _SetBO writes none of them.
        this.AddFldInSub("ES_MbMenuRangeList", "Title", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_MbMenuRangeList", "LinkId", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_MbMenuRangeList", "ShowType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_MbMenuRangeList", "LinkName", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
    }

    #region construct
    public MbMenuRangeListRepo() { Init_(); }
    public MbMenuRangeListRepo(CESTypeConnState connState)
        : this()
    {
        this.Connect(connState);
    }
    #endregion
    #region private
    private MbMenuRangeList _GetBO(int recNo = 0)
    {
        MbMenuRangeList ret = new MbMenuRangeList();
        MbMenuRange item = ret;
        // Because item is passed by ref, MRId is copied from item below rather than assumed to be
        // on ret already.
        this._GetBO(ref item, recNo);
        BOTable oT = this.SubTable("ES_MbMenuRangeList");

        // Lets a later Save of this object take the _Update path.
        ret.ExistsInDB = true;
        ret.MRId = item.MRId;

        // recNo selects the loaded record; 0, the default, is the first one.
        ret.FuncId = oT.GetFldValue<int>("FuncId", recNo);
        ret.RecNum = oT.GetFldValue<int>("RecNum", recNo);
        ret.LinkId = oT.GetFldValue<string>("LinkId", recNo);
        ret.ShowType = oT.GetFldValue<int>("ShowType", recNo);
        ret.LinkName = oT.GetFldValue<string>("LinkName", recNo);
        return ret;
    }

    private void _SetBO(MbMenuRangeList oBO, string allUpdTag = "", int recNo = 0)
    {
        MbMenuRange item = oBO;
        // The base overload fills the inherited menu-range fields before the sub-table columns are
        // set.
        this._SetBO(ref item);
        BOTable oT = this.SubTable("ES_MbMenuRangeList");

        // MRId is written together with __OldMRId, while FuncId and RecNum take only the new
        // value.
        oT.SetFldValue("MRId", oBO.MRId, oBO.__OldMRId, recNo);

        oT.SetFldValue("FuncId", oBO.FuncId, recNo);
        oT.SetFldValue("RecNum", oBO.RecNum, recNo);
    }
    #endregion

    /// <summary>
    /// 根据menu range id返回信息
    /// </summary>
    /// <param name="mRId"></param>
    /// <returns></returns>
    public MbMenuRangeList GetOne(int mRId)
    {
        MbMenuRangeList ret = new MbMenuRangeList();
        // Clears values and filters left on this instance by an earlier GetOne or Save.
        this.ClearValuesAndFilter();
        BOTable oT = this.SubTable("ES_MbMenuRangeList");
        oT.SetFilter("MRId", mRId);
        MainTable.SetFilter("MRId", mRId);
        if (!this.GetOne(false, "", "", true, false))
        {
            // A failed load returns null without setting any error text here.
            return null;
        }

        ret = this._GetBO();
        return ret;
    }

    /// <summary>
    /// 保存Menu
    /// </summary>
    /// <param name="menu"></param>
    /// <returns></returns>
    public bool Save(MbMenuRangeList menu)
    {
        bool isHaveTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref isHaveTrans);

            // A new MbMenuRangeList has ExistsInDB false, so it takes _Insert and receives a new
            // MRId; an object from GetOne takes _Update.
            if (!menu.ExistsInDB)
                this._Insert(menu);
            else
                this._Update(menu);

            return this.CommitTrans(ref isHaveTrans);
        }
        catch (Exception exp)
        {
            this.SetErr("Error in MbMenuRangeListRepo.Save:" + exp.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(isHaveTrans);
        }
    }

    #region SubSave:_Insert, _Update
    /// <summary>
    /// 新建菜单
    /// </summary>
    private void _Insert(MbMenuRangeList oBO)
    {
        // The id comes from the SysIdMenuRangeId sequence, one value at a time, and is set before
        // _SetBO copies it into the tables.
        oBO.MRId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdMenuRangeId, 1, "");
        this._SetBO(oBO);
        // A failed Add is turned into an exception that Save's catch block converts into false and
        // an error message.
        if (!this.Add(true, "", true))
            this.ThrowError(this.ErrInfo);

        // Runs only after the row was added.
        oBO.__n517a53d11601961337305597();
    }

    /// <summary>
    /// 更新菜单信息
    /// </summary>
    private void _Update(MbMenuRangeList oBO)
    {
        // The object keeps its MRId; _SetBO rewrites all mapped columns before Update runs.
        this._SetBO(oBO);
        if (!this.Update(true, "", false, ""))
            this.ThrowError(this.ErrInfo);
    }
    #endregion
}
