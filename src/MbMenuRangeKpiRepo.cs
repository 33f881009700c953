/*
 * Maps a menu-range record and its one-to-one ES_MbMenuRangeKPI row to MbMenuRangeKpi and back.
 * GetOne filters the main table and the sub-table on the same MRId and turns the loaded record
 * into an object through _GetBO. Save opens a transaction and sends the object to _Insert or
 * _Update according to its ExistsInDB flag. Both save paths fill the tables through _SetBO before
 * the base class adds or updates the record.
 */
using ObraVan;
using System;

/// <summary>
/// table: ES_MbMenuRangeKPI
/// </summary>
public class MbMenuRangeKpi : MbMenuRange
{
    #region properties
    private int kpId; public int KPId { get { return kpId; } set { kpId = value; } }
    #endregion
}

public class MbMenuRangeKpiRepo : MbMenuRangeRepo
{
    /// <summary>
    /// Calls base.Init_ first so the inherited table setup exists before the KPI sub-table is
    /// attached; GetOne and _SetBO both reach that sub-table by the name registered here.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();
        this.AddSubTable("ES_MbMenuRangeKPI", "ES_MbMenuRangeKPI", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
        this.AddFldInSub("ES_MbMenuRangeKPI", "MRId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_MbMenuRangeKPI", "KPId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
    }

    #region construct
    public MbMenuRangeKpiRepo() { Init_(); }
    /// <summary>
    /// Chains to the parameterless constructor, so Init_ has built the table layout before Connect
    /// runs.
    /// </summary>
    public MbMenuRangeKpiRepo(CESTypeConnState connState)
        : this()
    {
        this.Connect(connState);
    }
    #endregion
    #region private
    private MbMenuRangeKpi _GetBO(int recNo = 0)
    {
        MbMenuRangeKpi ret = new MbMenuRangeKpi();
        MbMenuRange item = ret;
        // item is passed by ref, so the base call may point it at another object; copying MRId and
        // MenuId from item below keeps ret correct either way.
        this._GetBO(ref item, recNo);
        BOTable oT = this.SubTable("ES_MbMenuRangeKPI");

        // Marks the object as loaded, so a later Save sends it to _Update rather than _Insert.
        ret.ExistsInDB = true;
        ret.MRId = item.MRId;

        ret.MenuId = item.MenuId;

        ret.KPId = oT.GetFldValue<int>("KPId", recNo);
        return ret;
    }

    private void _SetBO(MbMenuRangeKpi oBO, string allUpdTag = "", int recNo = 0)
    {
        MbMenuRange item = oBO;
        this._SetBO(ref item);
        BOTable oT = this.SubTable("ES_MbMenuRangeKPI");

        oT.SetFldValue("MRId", oBO.MRId, oBO.__OldMRId, recNo);

        oT.SetFldValue("KPId", oBO.KPId, recNo);
    }
    #endregion

    /// <summary>
    /// 根据menu range id返回信息
    /// </summary>
    /// <param name="mRId"></param>
    /// <returns></returns>
    public MbMenuRangeKpi GetOne(int mRId)
    {
        MbMenuRangeKpi ret = new MbMenuRangeKpi();
        // The repository keeps values and filters between calls, so they are cleared before this
        // MRId's filters are set.
        this.ClearValuesAndFilter();
        BOTable oT = this.SubTable("ES_MbMenuRangeKPI");
        oT.SetFilter("MRId", mRId);
        MainTable.SetFilter("MRId", mRId);
        if (!this.GetOne(false, "", "", true, false))
        {
            this.SetErr(MainTable.ErrInfo);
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
    public bool Save(MbMenuRangeKpi menu)
    {
        bool isHaveTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            // isHaveTrans goes to EndTrans in the finally block, which runs after a commit, a
            // failed commit or an exception.
            this.BeginTrans(ref isHaveTrans);

            if (!menu.ExistsInDB)
                this._Insert(menu);
            else
                this._Update(menu);

            return this.CommitTrans(ref isHaveTrans);
        }
        catch (Exception exp)
        {
            // A ThrowError raised in _Insert or _Update ends here, so the caller gets false and
            // the message instead of an exception.
            this.SetErr("Error in MbMenuRangeKPIRepo.Save:" + exp.Message, CESEnum_ErrType.Customed);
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
    private void _Insert(MbMenuRangeKpi oBO)
    {
        // The new MRId is taken before _SetBO, so the main table and the KPI sub-table receive the
        // same id.
        oBO.MRId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdMenuRangeId, 1, "");
        this._SetBO(oBO);
        if (!this.Add(true, "", true))
            this.ThrowError(this.ErrInfo);

        // Reached only after Add succeeded; a failed Add has already thrown.
        oBO.__n517a53d11601961337305597();
    }

    /// <summary>
    /// 更新菜单信息
    /// </summary>
    private void _Update(MbMenuRangeKpi oBO)
    {
        this._SetBO(oBO);
        if (!this.Update(true, "", false, ""))
            this.ThrowError(this.ErrInfo);
    }
    #endregion
}
