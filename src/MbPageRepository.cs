/*
 * Stores and reads ES_MbPage rows as MbPage objects straight through MainTable, with no
 * sub-tables. GetAll loads every page of one scenario, Save adds one page inside a transaction and
 * copies the resulting PageId onto the object, and Clear deletes every page of a scenario inside a
 * transaction. _GetBO and _SetBO convert between one table record and an MbPage.
 */
using ObraVan;
using System;
using System.Collections.Generic;

/// <summary>
/// table: ES_MbPage
/// </summary>
public class MbPage
{
    #region Properties
    private int pageId; public int PageId { get { return pageId; } set { pageId = value; } }
    private int scenarioId; public int ScenarioId { get { return scenarioId; } set { scenarioId = value; } }
    private string pageTitle; public string PageTitle { get { return pageTitle; } set { pageTitle = value; } }
    #endregion
}

public class MbPageRepository : BOSet
{
    protected override void Init_()
    {
        this.MainTable.SetTableName("ES_MbPage");
        // PageId is the key field and is tied to the SysIdMbPageId sequence; Save reads it back
        // from MainTable after Add2DB.
        this.MainTable.AddField("PageId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdMbPageId);
        this.MainTable.AddField("ScenarioId", ESDataTypes.Int);
        this.MainTable.AddField("PageTitle", ESDataTypes.Varchar);
        // UpdTime is registered, but neither _GetBO nor _SetBO maps it.
        this.MainTable.AddField("UpdTime", ESDataTypes.DateTime);
    }

    public MbPageRepository() { Init_(); }
    public MbPageRepository(CESTypeConnState connState) : this() { this.Connect(connState); }

    #region private
    private MbPage _GetBO(int recNo = 0)
    {
        MbPage ret = new MbPage();

        ret.PageId = this.MainTable.GetFldValue<int>("PageId", recNo);
        ret.ScenarioId = this.MainTable.GetFldValue<int>("ScenarioId", recNo);
        ret.PageTitle = this.MainTable.GetFldValue<string>("PageTitle", recNo);

        return ret;
    }

    private void _SetBO(MbPage oBO, string allUpdTag = "", int recNo = 0)
    {
        // Writes to the current record; allUpdTag and recNo are not used.
        this.MainTable.SetFldValue("PageId", oBO.PageId);
        this.MainTable.SetFldValue("ScenarioId", oBO.ScenarioId);
        this.MainTable.SetFldValue("PageTitle", oBO.PageTitle);
    }
    #endregion

    /// <summary>
    /// 按scenario id返回信息
    /// </summary>
    /// <param name="scenarioId"></param>
    /// <returns></returns>
    public List<MbPage> GetAll(int scenarioId)
    {
        List<MbPage> ret = new List<MbPage>();

        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ScenarioId", scenarioId);

        // A failed query returns the empty list, the same result as a scenario with no pages.
        if (!this.MainTable.GetList(false, "", "", false, 0, false))
            return ret;

        // Builds one MbPage per loaded record, in the order GetList returned them.
        for (int i = 0; i < MainTable.RecordNum; i++)
            ret.Add(this._GetBO(i));

        return ret;
    }

    /// <summary>
    /// 保存page到db
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Save(MbPage x)
    {
        bool isHaveTrans = false;
        try
        {
            BeginTrans(ref isHaveTrans);

            this.ClearValuesAndFilter();
            this._SetBO(x);
            // When Add2DB fails, the method returns false before CommitTrans, and the finally
            // block still calls EndTrans.
            if (!this.MainTable.Add2DB(-1, "", true, -1, false, true))
                return false;

            // Copies the PageId stored in MainTable by the add back onto the caller's object.
            x.PageId = this.MainTable.GetFldValue<int>("PageId");

            return this.CommitTrans(ref isHaveTrans);
        }
        catch (Exception e)
        {
            this.SetErr("Error in MbPageRepository.Save: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(isHaveTrans);
        }
    }

    /// <summary>
    /// 清理page数据
    /// </summary>
    /// <param name="scenarioId"></param>
    /// <returns></returns>
    public bool Clear(int scenarioId)
    {
        bool isHaveTrans = false;
        try
        {
            BeginTrans(ref isHaveTrans);

            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ScenarioId", scenarioId);
            // Deletes every row matching the ScenarioId filter set just above.
            if (!this.MainTable.Delete())
                return false;

            return this.CommitTrans(ref isHaveTrans);
        }
        catch (Exception e)
        {
            SetErr("Error in MbPageRepository.Clear: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(isHaveTrans);
        }
    }

    /// <summary>
    /// Left empty; record and object conversion goes through the private _GetBO and _SetBO instead.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
