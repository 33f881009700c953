/*
 * Maps rows of table ES_MbRange to MbRange objects and back, with MbRangeItem as the plain item
 * holder attached to each range. ReadRange and WriteRange are the only places where columns meet
 * properties. The query methods filter MainTable and call ReadRange once per row. Items are loaded
 * either one query per range or in one batched query grouped by RangeId. Save, Delete, Clear and
 * Update each run inside a BeginTrans/CommitTrans/EndTrans bracket, and two child repositories for
 * items and detail lists share this repository's connection and transaction.
 */
using System;
using ObraVan;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// MainTable holds both the fetched rows and the values to write, so every query and write method
/// except Clear starts with ClearValuesAndFilter before setting its own filter or fields.
/// </summary>
public class MbRangeRepository : BOSet
{
    #region 初始化
    /// <summary>
    /// Declares the ES_MbRange columns for this instance. The names given here are the ones
    /// ReadRange and WriteRange use, so a column added here also needs a line in both methods
    /// before it is loaded or saved.
    /// </summary>
    protected override void Init_()
    {
        this.MainTable.SetTableName("ES_MbRange", "", "", "", "");
        // RangeId is the only field flagged as key and the only one tied to a system-id sequence
        // (SysIdMbRangeId); every other column passes CESEnum_SysId.none.
        this.MainTable.AddField("RangeId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdMbRangeId, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 主键，数据仓库Id
        this.MainTable.AddField("PageId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 场景或页面Id
        this.MainTable.AddField("RangeShowTitle", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 数据仓库显示标题
        this.MainTable.AddField("RangeTitle", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 数据仓库标题内容
        this.MainTable.AddField("TabId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 事项Id
        this.MainTable.AddField("ShowType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 展示类型（Enum_RangeShowType）
        this.MainTable.AddField("ListId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 关联列表ID
        this.MainTable.AddField("RangeOrder", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 数据仓库排序
        this.MainTable.AddField("AutoExpend", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 是否自动展开数据仓库
        this.MainTable.AddField("TitleStyle", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 标题样式
        this.MainTable.AddField("UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 修改时间
        this.MainTable.AddField("ScenarioId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 场景ID
        this.MainTable.AddField("RecLayout", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 仓库的布局
        this.MainTable.AddField("HideLabel", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 0/1  0：不隐藏；1：隐藏
        this.MainTable.AddField("ColNumEachNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        this.MainTable.AddField("FldTitlePos", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // Enum_RangeFldTitlePos
        this.MainTable.AddField("FstRowLabel", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 第一行显示标签，0/1：不显示/显示标签
        this.MainTable.AddField("DftState", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 空行状态，0/1：空行/非空行
        this.MainTable.AddField("LeftFixColNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 单表样式：左冻结列数
        this.MainTable.AddField("ListTitleFldId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 列表中哪个字段应该用里面内容作为标题
        this.MainTable.AddField("FldsInList", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // fld1,fld2,fld3  多选列表里面字段哪个显示，哪个不显示
        this.MainTable.AddField("FldsInGrid", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // fld1,fld2,fld3  表格里面字段哪个显示，哪个不显示
        this.MainTable.AddField("FontSize", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 每个数据仓库中可以设置文字大小
        this.MainTable.AddField("CrossMark", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 交叉符号
        this.MainTable.AddField("Style", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 样式
        this.MainTable.AddField("MultiFldArrange", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 多个主指标是否并列展示（Enum_MbInventoryMultiFldArrange）
        this.MainTable.AddField("ContainTitle", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false); // 展示的数据是否包含数据的标题内容
    }
    #endregion
    #region 构造函数
    /// <summary>
    /// Only defines the table, so the child repositories stay null. ReadRange, Save, Delete and
    /// JoinTrans reach those repositories, so they need an instance built with the connState
    /// overload.
    /// </summary>
    public MbRangeRepository() { Init_(); }

    /// <summary>
    /// Child repositories for range items and detail lists, built from the same connState as this
    /// repository and moved onto its transaction by JoinTrans.
    /// </summary>
    MbRangeItemRepository rangeItemRepository;
    MbListRepository listRepository;
    /// <summary>
    /// Connects first and then builds both child repositories from the same connState passed to
    /// Connect.
    /// </summary>
    public MbRangeRepository(CESTypeConnState connState)
        : this()
    {
        this.Connect(connState, "", "");
        rangeItemRepository = new MbRangeItemRepository(connState);
        listRepository = new MbListRepository(connState);
    }
    #endregion
    #region 基础方法
    /// <summary>
    /// Moves this repository and both child repositories onto the given operator, so item and list
    /// writes made through them fall inside the same transaction as the range row.
    /// </summary>
    public void JoinTrans(BaseDBOperator dba)
    {
        base.JoinTrans(dba);
        this._ConnectTablesToDba();
        rangeItemRepository.JoinTrans(dba);
        listRepository.JoinTrans(dba);
    }

    /// <summary>
    /// Builds an MbRange from row 'row' of the last fetched result. linkType is passed only to
    /// listRepository.GetOne for the detail list. When withItems is true it runs one item query for
    /// this range; GetAll(pageId) and GetOne use that, while the scenario overloads pass false and
    /// attach items from a single batched query.
    /// </summary>
    private MbRange ReadRange(int row = 0, int linkType = 0, bool withItems = true)
    {
        MbRange range = new MbRange();
        range.RangeId = this.MainTable.GetFldValue<int>("RangeId", row);
        range.PageId = this.MainTable.GetFldValue<int>("PageId", row);
        range.RangeShowTitle = this.MainTable.GetFldValue<int>("RangeShowTitle", row);
        range.RangeTitle = this.MainTable.GetFldValue<string>("RangeTitle", row);
        range.TabId = this.MainTable.GetFldValue<int>("TabId", row);
        range.ShowType = (Enum_RangeShowType)this.MainTable.GetFldValue<int>("ShowType", row);
        range.ListId = this.MainTable.GetFldValue<int>("ListId", row);
        range.RangeOrder = this.MainTable.GetFldValue<int>("RangeOrder", row);
        range.AutoExpend = this.MainTable.GetFldValue<int>("AutoExpend", row);
        range.TitleStyle = this.MainTable.GetFldValue<string>("TitleStyle", row);
        range.ScenarioId = this.MainTable.GetFldValue<int>("ScenarioId", row);
        range.RecLayout = this.MainTable.GetFldValue<int>("RecLayout", row);
        range.HideLabel = this.MainTable.GetFldValue<int>("HideLabel", row);
        range.ColNumEachNum = this.MainTable.GetFldValue<int>("ColNumEachNum", row);
        range.FldTitlePos = (Enum_RangeFldTitlePos)this.MainTable.GetFldValue<int>("FldTitlePos", row);
        range.FstRowLabel = this.MainTable.GetFldValue<int>("FstRowLabel", row);
        range.DftState = this.MainTable.GetFldValue<int>("DftState", row);
        range.LeftFixColNum = this.MainTable.GetFldValue<int>("LeftFixColNum", row);
        range.ListTitleFldId = this.MainTable.GetFldValue<int>("ListTitleFldId", row);
        range.FldsInList = this.MainTable.GetFldValue<string>("FldsInList", row);
        range.FldsInGrid = this.MainTable.GetFldValue<string>("FldsInGrid", row);
        range.FontSize = this.MainTable.GetFldValue<int>("FontSize", row);
        range.CrossMark = this.MainTable.GetFldValue<int>("CrossMark", row);
        range.Style = this.MainTable.GetFldValue<string>("Style", row);
        range.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)this.MainTable.GetFldValue<int>("MultiFldArrange", row);
        // Stored as an int, and only 1 maps to true, so 0 or any other value reads as false;
        // WriteRange writes it back as 1 or 0.
        range.ContainTitle = this.MainTable.GetFldValue<int>("ContainTitle", row) == 1;
        // A ListId of 0 means no detail list, so no list lookup is made and DetailList is not set
        // here.
        if (range.ListId != 0)
        {
            range.DetailList = listRepository.GetOne(range.ListId, linkType);
        }
        if (withItems)
        {
            range.Items = rangeItemRepository.GetAll(range.RangeId);
        }
        return range;
    }

    /// <summary>
    /// Copies the mapped properties of an MbRange into MainTable's current values, so callers clear
    /// values first. FldTitlePos and MultiFldArrange are cast to int and ContainTitle becomes 1 or
    /// 0. Items and DetailList are not written here; Save handles them separately.
    /// </summary>
    private void WriteRange(MbRange range)
    {
        this.MainTable.SetFldValue("RangeId", range.RangeId, range.RangeId, 0, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("PageId", range.PageId, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("RangeShowTitle", range.RangeShowTitle, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("RangeTitle", range.RangeTitle, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("TabId", range.TabId, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("ShowType", range.ShowType, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("ListId", range.ListId, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("RangeOrder", range.RangeOrder, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("AutoExpend", range.AutoExpend, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("TitleStyle", range.TitleStyle, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("ScenarioId", range.ScenarioId, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("RecLayout", range.RecLayout, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("HideLabel", range.HideLabel, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("ColNumEachNum", range.ColNumEachNum, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("FldTitlePos", (int)range.FldTitlePos, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("FstRowLabel", range.FstRowLabel, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("DftState", range.DftState, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("LeftFixColNum", range.LeftFixColNum, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("ListTitleFldId", range.ListTitleFldId, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("FldsInList", range.FldsInList, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("FldsInGrid", range.FldsInGrid, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("FontSize", range.FontSize, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("CrossMark", range.CrossMark, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("Style", range.Style, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("MultiFldArrange", (int)range.MultiFldArrange, 0, false, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("ContainTitle", range.ContainTitle ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true, false);
    }
    #endregion

    #region 查询方法
    /// <summary>
    /// 根据页面Id查询数据仓库（返回包含 数据仓库本身，数据仓库对应标准，子表；数据仓库对应的列表标准，子表）
    /// </summary>
    /// <param name="pageId"></param>
    /// <param name="LinkType"></param>
    /// <returns></returns>
    public List<MbRange> GetAll(int pageId, int LinkType = 0)
    {
        // With a single int argument, C# overload resolution picks GetAll(int scenarioId) because
        // it needs no default value. This page overload is reached only when LinkType is given
        // explicitly, e.g. GetAll(pageId, 0).
        List<MbRange> cs = new List<MbRange>();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("PageId", pageId);
        // On a failed query the error is copied onto this repository and an empty list is
        // returned, so only the error state tells failure apart from a page without ranges.
        if (!this.MainTable.GetList())
        {
            this.SetErr(this.MainTable.ErrInfo);
            return cs;
        }
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            // Each row runs its own item query, plus a list query when ListId is set, so N ranges
            // cost at least N extra lookups.
            cs.Add(ReadRange(i, LinkType, true));
        }
        return cs;
    }

    /// <summary>
    /// 查询场景内所有仓库，场景内的所有仓库条目
    /// </summary>
    /// <param name="scenarioId"></param>
    /// <returns></returns>
    public List<MbRange> GetAll(int scenarioId)
    {
        // Loads a scenario's ranges with their items using one item query for all range ids
        // instead of one per range. On a failed range query it records the error and returns an
        // empty list.
        List<MbRange> ret = new List<MbRange>();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ScenarioId", scenarioId);
        if (!this.MainTable.GetList())
        {
            this.SetErr(this.MainTable.ErrInfo);
            return ret;
        }

        // 获取ES_MbRange数据
        List<int> rangeIds = new List<int>();
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            rangeIds.Add(this.MainTable.GetFldValue<int>("RangeId", i));
        }

        // Range ids are joined as a comma list, e.g. ids 4, 7 and 9 become "4,7,9", so all
        // matching items come back in one call.
        List<MbRangeItem> items = this.rangeItemRepository.GetAll(string.Join(",", rangeIds));
        // Every range row of the scenario is included, whether or not it has items.
        if (rangeIds.Count > 0)
        {
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                MbRange rng = ReadRange(i, 0, false);
                // Items are matched back to their range by RangeId; a range without items gets an
                // empty list rather than null.
                rng.Items = items.Where(t => t.RangeId == rng.RangeId).ToList();
                ret.Add(rng);
            }
        }
        return ret;
    }

    /// <summary>
    /// Does the same batched load as the scenario overload, but for several scenarios given as a
    /// comma list for an IN filter, e.g. "3,5". Unlike the other overloads it returns null when the
    /// range or item query fails, and an empty list when no range matches.
    /// </summary>
    public List<MbRange> GetAll(string scenarioIds)
    {
        List<MbRange> ret = new List<MbRange>();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilterIn("ScenarioId", scenarioIds);
        if (!this.MainTable.GetList())
        {
            this.SetErr(this.MainTable.ErrInfo);
            return null;
        }

        // 获取ES_MbRange数据
        List<int> rangeIds = new List<int>();
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            rangeIds.Add(this.MainTable.GetFldValue<int>("RangeId", i));
        }
        if (rangeIds.Count > 0)
        {
            List<MbRangeItem> items = this.rangeItemRepository.GetAll(string.Join(",", rangeIds));
            // A null item list counts as a failure of the item repository, and its error is
            // carried over.
            if (items == null)
            {
                this.SetErr(this.rangeItemRepository.ErrInfo);
                return null;
            }
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                MbRange rng = ReadRange(i, 0, false);
                rng.Items = items.Where(t => t.RangeId == rng.RangeId).ToList();
                ret.Add(rng);
            }
        }
        return ret;
    }

    /// <summary>
    /// 根据仓库ID查数据仓库
    /// </summary>
    /// <param name="rangeId"></param>
    /// <returns></returns>
    public MbRange GetOne(int rangeId)
    {
        // When MainTable.GetOne reports failure it returns null with the error set. Otherwise row
        // 0 is read with its items and, when ListId is set, its detail list with link type 0.
        MbRange x = new MbRange();
        ClearValuesAndFilter();
        MainTable.SetFilter("RangeId", rangeId);
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        x = ReadRange(0, 0);
        return x;
    }
    #endregion

    #region 保存/修改/删除方法
    /// <summary>
    /// 保存数据仓库
    /// </summary>
    /// <param name="x"></param>
    public bool Save(MbRange x)
    {
        // rt is handed by reference to BeginTrans and CommitTrans. Every return, including the
        // early false returns and the catch, passes through EndTrans(rt) in finally.
        bool rt = false;
        try
        {
            BeginTrans(ref rt);
            this.ClearValuesAndFilter();

            // Only the two detail show types own a list. It is saved first so that its ListId,
            // which may be new, is copied onto the range before the range row is written.
            if (x.ShowType == Enum_RangeShowType.DetailTabShowFlds || x.ShowType == Enum_RangeShowType.DetailTabShowList)
            {
                MbList l = x.DetailList;
                if (!SaveDetailList(ref l))
                {
                    return false;
                }
                else
                {
                    x.ListId = l.ListId;
                }
            }
            this.WriteRange(x);
            // The last argument is true exactly when the range has no id yet (RangeId 0).
            // Afterwards the stored RangeId is read back from row 0 so the items below point at
            // the right range.
            if (!this.MainTable.Add2DB(-1, "", true, -1, false, x.RangeId == 0))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            x.RangeId = this.MainTable.GetFldValue<int>("RangeId", 0);

            // 生成子项ID
            int ItemId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdMbRangeItemId, x.Items.Count);

            // One block of ids is reserved for all items and handed out in order: with 3 items and
            // a first id of 100, they get 100, 101 and 102. Each item also gets the parent
            // RangeId, and the first failing item stops the loop and returns false.
            foreach (MbRangeItem item in x.Items)
            {
                item.RangeId = x.RangeId;
                item.ItemId = ItemId;
                if (!rangeItemRepository.Save(item))
                {
                    SetErr(rangeItemRepository.ErrInfo);
                    return false;
                }
                ItemId++;
            }
            return CommitTrans(ref rt);
        }
        catch (Exception e)
        {
            SetErr($"Error in MbRangeRepository.Save: {e.Message}", CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(rt);
        }
    }

    /// <summary>
    /// Wraps listRepository.SaveDetailList and copies its error onto this repository on failure. l
    /// is passed by reference, so the caller sees the list as it stands after saving, including its
    /// ListId.
    /// </summary>
    private bool SaveDetailList(ref MbList l)
    {
        if (!listRepository.SaveDetailList(ref l))
        {
            SetErr(listRepository.ErrInfo);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Deletes the range row, then each item in x.Items, then the detail list when ListId is
    /// non-zero, all in one transaction. Items come from the passed object and are not reloaded, so
    /// with Items null only the range row and the list are removed.
    /// </summary>
    public bool Delete(MbRange x)
    {
        bool rt = false;
        try
        {
            BeginTrans(ref rt);
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RangeId", x.RangeId);
            if (!this.MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            // 删除仓库对应的数据条目
            if (x.Items != null)
            {
                foreach (MbRangeItem rngItem in x.Items)
                {
                    if (!rangeItemRepository.Delete(rngItem))
                    {
                        SetErr(rangeItemRepository.ErrInfo);
                        return false;
                    }
                }
            }
            if (x.ListId != 0)
            {
                listRepository.Delete(x.ListId);
            }
            return CommitTrans(ref rt);
        }
        catch (Exception e)
        {
            SetErr($"Error in MbChartItemRepository.Delete: {e.Message}", CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(rt);
        }
    }

    /// <summary>
    /// Removes a scenario's chart items, charts, range items and ranges with direct SQL in one
    /// transaction. Order matters: the chart rows are found through ES_MbRangeItem and the range
    /// items through ES_MbRange, so each table looked through must still hold its rows when those
    /// statements run.
    /// </summary>
    public bool Clear(int scenarioId)
    {
        bool rt = false;
        try
        {
            BeginTrans(ref rt);
            // One parameter object feeds the single ? placeholder in each of the four statements
            // below and is reused for all of them.
            ObraVan.cESParams p = new ObraVan.cESParams();
            p.SetInt(0, "ScenarioId", scenarioId, false, null);

            // 清除表格图
            string executeSql = "delete from ES_MbChartItem where ChartId In (select ChartId from ES_MbRangeItem where RangeId In (select RangeId from ES_MbRange where ScenarioId=?) and ChartId > 0)";
            // Runs the chart-item delete first; ChartId > 0 in its subquery skips range items that
            // reference no chart.
            m_oDba.ExecSql(ref executeSql, p);

            // 清除图
            executeSql = "delete from ES_MbChart where ChartId In (select ChartId from ES_MbRangeItem where RangeId In (select RangeId from ES_MbRange where ScenarioId=?) and ChartId > 0)";
            m_oDba.ExecSql(ref executeSql, p);

            // 清除数据仓库条目
            executeSql = "delete from ES_MbRangeItem where RangeId In (select RangeId from ES_MbRange where ScenarioId=?)";
            // Range items go after both chart deletes, because those deletes find their charts
            // through these rows.
            m_oDba.ExecSql(ref executeSql, p);

            // 清除数据仓库
            executeSql = "delete from ES_MbRange where ScenarioId=?";
            // Ranges go last, since the item delete above selects its RangeIds from them.
            m_oDba.ExecSql(ref executeSql, p);

            return CommitTrans(ref rt);
        }
        catch (Exception e)
        {
            this.SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(rt);
        }
    }

    /// <summary>
    /// Writes only the range row's columns. Items and DetailList are not touched, and unlike Save,
    /// no detail list is saved even for detail show types.
    /// </summary>
    public bool Update(MbRange x)
    {
        bool rt = false;
        try
        {
            BeginTrans(ref rt);
            ClearValuesAndFilter();
            this.WriteRange(x);
            if (!this.MainTable.Update2DB())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref rt);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(rt);
        }
    }
    #endregion
}

/// <summary>
/// Plain property bag for one item of a range with no logic of its own; MbRangeRepository.Save
/// fills RangeId and ItemId before passing each item to the item repository.
/// </summary>
public class MbRangeItem
{
    private int itemId;
    public int ItemId { get { return this.itemId; } set { this.itemId = value; } }
    private int rangeId;
    /// <summary>
    /// Set by MbRangeRepository.Save to the owning range's id; the scenario loaders group items
    /// into ranges by this value.
    /// </summary>
    public int RangeId { get { return this.rangeId; } set { this.rangeId = value; } }
    private int rtfId;
    public int RtfId { get { return this.rtfId; } set { this.rtfId = value; } }
    private string title;
    public string Title { get { return this.title; } set { this.title = value; } }
    private int fldOrder;
    public int FldOrder { get { return this.fldOrder; } set { this.fldOrder = value; } }
    private int rttId;
    public int RttId { get { return this.rttId; } set { this.rttId = value; } }
    private int listId;
    public int ListId { get { return this.listId; } set { this.listId = value; } }
    private MbList stdList;
    public MbList StdList { get { return this.stdList; } set { this.stdList = value; } }
    private string style;
    public string Style { get { return this.style; } set { this.style = value; } }
    private string attrs;
    public string Attrs { get { return this.attrs; } set { this.attrs = value; } }
    private int onlyCamera;
    public int OnlyCamera { get { return this.onlyCamera; } set { this.onlyCamera = value; } }
    private int baseType;
    public int BaseType { get { return this.baseType; } set { this.baseType = value; } }
    private int hidden;
    public int Hidden { get { return this.hidden; } set { this.hidden = value; } }
    private int colSpan;
    public int ColSpan { get { return this.colSpan; } set { this.colSpan = value; } }
    private string inputStyle;
    public string InputStyle { get { return this.inputStyle; } set { this.inputStyle = value; } }
    private string dynamicLayout;
    public string DynamicLayout { get { return this.dynamicLayout; } set { this.dynamicLayout = value; } }
    private int hideLabel;
    public int HideLabel { get { return this.hideLabel; } set { this.hideLabel = value; } }
    private int headMark;
    public int HeadMark { get { return this.headMark; } set { this.headMark = value; } }
    private bool notNull;
    public bool NotNull { get { return this.notNull; } set { this.notNull = value; } }
    private int stdId;
    public int StdId { get { return this.stdId; } set { this.stdId = value; } }
    private CESEnum_StdType stdType;
    public CESEnum_StdType StdType { get { return this.stdType; } set { this.stdType = value; } }
    private string aliasOrName;
    // 字段的别名或Name
    public string fldAliasOrName { get { return this.aliasOrName; } set { this.aliasOrName = value; } }
    private Enum_MbInventoryItemAdvShowType showType;
    public Enum_MbInventoryItemAdvShowType ShowType { get { return showType; } set { showType = value; } }
    private string dataType;
    // 字段的数据类型
    public string DataType { get { return this.dataType; } set { this.dataType = value; } }
    private int chartId;
    // 仓库图Id
    public int ChartId { get { return chartId; } set { chartId = value; } }
    private string switchOpt;
    // 隐藏开关选项
    public string SwitchOpt { get { return switchOpt; } set { switchOpt = value; } }
    private string taOpt;
    // 展示方式选项
    public string TAOpt { get { return taOpt; } set { taOpt = value; } }
    private string styleFactor;
    public string StyleFactor { get { return styleFactor; } set { styleFactor = value; } }
}
