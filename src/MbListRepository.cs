/*
 * Reads, saves and deletes list records in ES_MbList and, through a connected item repository,
 * their items. It also keeps the table.field references in item content up to date.
 * MbListRepository runs each write inside BeginTrans/CommitTrans/EndTrans and cascades it to the
 * items. SaveFormList also points a function record at the list and records which tables and
 * fields the items reference. CbuModByTblFldSwitch rewrites item content when table or field ids
 * are renumbered. MainTable is shared state across calls, so the query and write methods start
 * with ClearValuesAndFilter. MbListItemGridRepository maps ES_MbListItemGrid rows to
 * MbListItemGrid objects.
 */
using System;
using System.Collections.Generic;
using ObraVan;

using System.Text.RegularExpressions;


public class MbListRepository : BOSet
{
    /// <summary>
    /// Only the connecting constructor creates this item repository, with the same connection.
    /// Every method that loads, saves or deletes items depends on it.
    /// </summary>
    MbListItemRepository _subRepo = null;
    /// <summary>
    /// Used by SaveFormList to point a function record's FormList at the saved list.
    /// </summary>
    MbFuncInfoRepository _funcBus = new MbFuncInfoRepository();
    /// <summary>
    /// Records the tables and fields referenced by a form list's items. It is connected through
    /// m_oDba rather than the connection object.
    /// </summary>
    RuleRelationRepository _ruleRela = new RuleRelationRepository();

    #region 派生函数====================
    public MbListRepository()
    {
        Init_();
    }
    /// <summary>
    /// Chains to the parameterless constructor so the table layout from Init_ exists before Connect
    /// runs.
    /// </summary>
    public MbListRepository(CESTypeConnState conn)
         : this()
    {

        this.Connect(conn);
        _funcBus.Connect(conn);
        _subRepo = new MbListItemRepository(conn);
        _ruleRela.Connect(m_oDba);
    }
    protected override void Init_()
    {
        // Columns ShowType, State and UpdTime are declared, but ReadList does not map them into
        // MbList.
        this.MainTable.SetTableName("ES_MbList", "", "", "", "");
        this.MainTable.AddField("ListId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdMbListId);
        this.MainTable.AddField("ApplyTo", ESDataTypes.Int, "", "", 0);
        this.MainTable.AddField("ListItemMaxHeight", ESDataTypes.Int, "", "", 0);
        this.MainTable.AddField("ShowType", ESDataTypes.Int, "", "", 0);
        this.MainTable.AddField("State", ESDataTypes.Int, "", "", 0);
        this.MainTable.AddField("UpdTime", ESDataTypes.DateTime, "", "", 0);
    }
    #endregion

    #region 功能函数
    /// <summary>
    /// Builds an MbList from row index of MainTable. It fills only ListId, ApplyTo and
    /// ListItemMaxHeight, so it must run after a successful GetOne or GetList.
    /// </summary>
    MbList ReadList(int index = 0)
    {
        MbList _list = new MbList();
        _list.ListId = MainTable.GetFldValue<int>("ListId", index);
        _list.ApplyTo = MainTable.GetFldValue<Enum_ListApplyTo>("ApplyTo", index);
        _list.ListItemMaxHeight = MainTable.GetFldValue<int>("ListItemMaxHeight", index);
        return _list;
    }
    /// <summary>
    /// 根据ListId返回MbList
    /// </summary>
    /// <param name="listId"></param>
    /// <returns></returns>
    public MbList GetOne(int listId, int LinkType = 0)
    {
        // A listId of 0 returns null without querying, and so does a failed lookup, which also
        // leaves MainTable's error in ErrInfo.
        ClearErr();
        if (listId == 0) return null;
        MbList _list = new MbList();

        ClearValuesAndFilter();
        MainTable.SetFilter("ListId", listId);
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        _list = ReadList(0);
        // LinkType is passed straight to the item repository. MaxY and MaxH are then taken from
        // whatever items it returns.
        List<MbListItem> _items = _subRepo.GetAll(_list.ListId, LinkType);
        _list.Items = _items;
        int maxY = 0;
        int maxH = 0;
        GetMaxYAndH(_items, out maxY, out maxH);
        _list.MaxH = maxH;
        _list.MaxY = maxY;
        return _list;
    }
    /// <summary>
    /// Finds the largest Y and the largest H independently. For items (Y=10,H=40) and (Y=50,H=20),
    /// this gives maxY 50 and maxH 40, not a bottom edge. Null or negative values leave both at 0.
    /// </summary>
    private void GetMaxYAndH(List<MbListItem> layouts, out int maxY, out int maxH)
    {
        maxY = 0;
        maxH = 0;
        if (layouts == null)
            return;

        foreach (MbListItem item in layouts)
        {
            if (item.Y > maxY)
            {
                maxY = item.Y;
            }
            if (item.H > maxH)
            {
                maxH = item.H;
            }
        }
    }

    /// <summary>
    /// 以指定索引给MainTable赋值
    /// </summary>
    /// <param name="x"></param>
    void WriteList(MbList x, int index = 0)
    {
        MainTable.SetFldValue("ListId", x.ListId, x.ListId, index);
        MainTable.SetFldValue("ApplyTo", x.ApplyTo, index, false);
        MainTable.SetFldValue("ListItemMaxHeight", x.ListItemMaxHeight, index, false);
        MainTable.SetFldValue("ShowType", 0, index, false);
        MainTable.SetFldValue("State", 0, index, false);
    }

    /// <summary>
    /// 保存表单列表及其列表项，并更新功能信息和关联关系
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool SaveFormList(MbList x, int funcId)
    {
        // BeginTrans sets bNewTrans by reference, and the same flag goes to CommitTrans and
        // EndTrans. Every exit, including early returns and caught exceptions, reaches EndTrans in
        // finally.
        bool bNewTrans = false;
        try
        {
            this.BeginTrans(ref bNewTrans);
            ClearValuesAndFilter();
            WriteList(x, 0);
            // A ListId of 0 means a new row. The id is read back from MainTable after Add2DB and
            // written into x, so the items and the function record below get the real id.
            if (x.ListId == 0)
            {
                if (!MainTable.Add2DB())
                {
                    this.SetErr(MainTable.ErrInfo);
                    return false;
                }
                x.ListId = MainTable.GetFldValue<int>("ListId", 0);
            }
            else
            {
                if (!MainTable.Update2DB())
                {
                    this.SetErr(MainTable.ErrInfo);
                    return false;
                }
            }
            // The function record is updated after the list row exists, so FormList never points
            // at id 0.
            var funcInfo = _funcBus.GetOne(funcId);
            funcInfo.FormList = x.ListId;
            if (!_funcBus.Save(ref funcInfo, false))
            {
                this.SetErr(_funcBus.ErrInfo);
                return false;
            }
            // Each item gets the list's id before saving. The first failing item stops the loop
            // and the method returns false before committing.
            foreach (MbListItem item in x.Items)
            {
                item.ListId = x.ListId;
                if (!_subRepo.Save(item))
                {
                    this.SetErr(_subRepo.ErrInfo);
                    return false;
                }
            }

            // 关联关系
            if (funcInfo.LinkType == 0)
            {
                // References are gathered only for function records with LinkType 0, and saved
                // only when at least one table or field id was found.
                var relaRtRef = GetRelaRefResult(x);
                if (!(string.IsNullOrEmpty(relaRtRef.RelaRtts) && string.IsNullOrEmpty(relaRtRef.RelaRtfs)))
                {
                    RelaRtRefToRelaTableRef(relaRtRef, funcInfo.LinkId);
                    if (!_ruleRela.SaveRuleRelation(Enum_DataRef_RefType.eRefInMbList, x.ListId.ToString(), relaRtRef.RelaRtts, relaRtRef.RelaRtfs, relaRtRef.RelaDataTables, relaRtRef.RelaDataFields))
                    {
                        this.SetErr(_ruleRela.ErrInfo);
                        return false;
                    }
                }
            }
            return this.CommitTrans(ref bNewTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbListRepository.SaveFormList: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bNewTrans);
        }
    }

    /// <summary>
    /// Converts the table and field ids found in item content into data-table and base-field ids.
    /// It appends them to relaRtRef.RelaDataTables and RelaDataFields in place. Tables are looked
    /// up among those loaded for relaRtId, which SaveFormList passes as funcInfo.LinkId. A
    /// non-numeric id makes int.Parse throw, which reaches SaveFormList's catch.
    /// </summary>
    private void RelaRtRefToRelaTableRef(ESType_RuleRelation relaRtRef, string relaRtId)
    {
        var tableBus = new ESRtTableRepo();
        tableBus.Connect(st);
        ESRtTables tables = tableBus.GetRtTablesOnRt(relaRtId);

        if (!string.IsNullOrEmpty(relaRtRef.RelaRtts))
        {
            string[] temp_Rtts = relaRtRef.RelaRtts.Split(',');
            foreach (string rtt in temp_Rtts)
            {
                int dtId = tables.ItemById(int.Parse(rtt)).DtId;
                Pubfunc.f_appItemToList(dtId.ToString(), ref relaRtRef.RelaDataTables, ",", false);
            }
        }
        if (!string.IsNullOrEmpty(relaRtRef.RelaRtfs))
        {
            string[] temp_Rtfs = relaRtRef.RelaRtfs.Split(',');
            foreach (string rtf in temp_Rtfs)
            {
                Pubfunc.f_appItemToList(tables.FindFld(int.Parse(rtf)).BaseFldId.ToString(), ref relaRtRef.RelaDataFields, ",", false);
            }
        }
    }

    /// <summary>
    /// Collects the table and field ids used by the list items into comma lists. Default items
    /// contribute their TabId and FldId. Custom items contribute every numeric {table.field}
    /// placeholder in CustomContentInnerSpec, so "{12.34} {12.35}" adds tables 12,12 and fields
    /// 34,35. Other modes add nothing.
    /// </summary>
    private ESType_RuleRelation GetRelaRefResult(MbList mbList)
    {
        ESType_RuleRelation result = new ESType_RuleRelation();

        foreach (var item in mbList.Items)
        {
            if (item.Mode == Enum_MbListItemMode.Default)
            {
                int tabId = item.TabId;
                Pubfunc.f_appItemToList(tabId.ToString(), ref result.RelaRtts, ",", false);

                int fldId = item.FldId;
                Pubfunc.f_appItemToList(fldId.ToString(), ref result.RelaRtfs, ",", false);
            }
            else if (item.Mode == Enum_MbListItemMode.Custom)
            {
                Regex regex = new Regex("\\{(?<tab>\\d+)\\.(?<fld>\\d+)\\}");
                MatchCollection matchs = regex.Matches(item.CustomContentInnerSpec);
                foreach (Match mc in matchs)
                {
                    Pubfunc.f_appItemToList(mc.Result("${tab}"), ref result.RelaRtts, ",", false);
                    Pubfunc.f_appItemToList(mc.Result("${fld}"), ref result.RelaRtfs, ",", false);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Rewrites table.field references in value. oldNewRtt is "old:new" for one table and
    /// oldNewRtfs is comma-separated "table.old:new" field entries. Plain values must be a whole
    /// "table.field", while isCustom rewrites each {table.field} placeholder. With oldNewRtt
    /// "12:15", "12.34" becomes "15.34". The table switch runs first, so field entries must name
    /// the new table id.
    /// </summary>
    private string CbpTblFldInRtt(string value, string oldNewRtt, string oldNewRtfs, bool isCustom = false)
    {
        if (!string.IsNullOrEmpty(oldNewRtt))
        {
            // The lazy groups with ^ and $ split at the first colon, so "12:15" gives old 12 and
            // new 15.
            Match mc = Regex.Match(oldNewRtt, @"^(?<old>.*?):(?<new>.*?)$");
            if (mc.Success)
            {
                if (!isCustom)
                {
                    Match mcValue = Regex.Match(value, @"^(?<tbl>.*?)\.(?<fld>.*?)$");
                    if (mcValue.Success && mcValue.Result("${tbl}") == mc.Result("${old}"))
                        value = mc.Result("${new}") + "." + mcValue.Result("${fld}");
                }
                else
                {
                    MatchCollection mcValues = Regex.Matches(value, @"\{(?<tbl>.*?)\.(?<fld>.*?)\}");
                    foreach (Match mcValue in mcValues)
                    {
                        // Replace changes every occurrence of the matched placeholder text, so
                        // repeated copies of one reference are all rewritten.
                        if (mcValue.Result("${tbl}") == mc.Result("${old}"))
                            value = value.Replace(mcValue.Value, "{" + mc.Result("${new}") + "." + mcValue.Result("${fld}") + "}");
                    }
                }
            }
        }

        if (!string.IsNullOrEmpty(oldNewRtfs))
        {
            string[] temp_Rtfs = oldNewRtfs.Split(',');
            foreach (string tempRtf in temp_Rtfs)
            {
                // An entry such as "15.34:40" turns "15.34" into "15.40". Entries without a dot
                // and colon are skipped.
                Match mc = Regex.Match(tempRtf, @"^(?<tbl>.*?)\.(?<old>.*?):(?<new>.*?)$");
                if (mc.Success)
                {
                    if (!isCustom)
                    {
                        Match mcValue = Regex.Match(value, @"^(?<tbl>.*?)\.(?<fld>.*?)$");
                        if (mcValue.Success && mcValue.Result("${tbl}") == mc.Result("${tbl}") && mcValue.Result("${fld}") == mc.Result("${old}"))
                            value = mc.Result("${tbl}") + "." + mc.Result("${new}");
                    }
                    else
                    {
                        MatchCollection mcValues = Regex.Matches(value, @"\{(?<tbl>.*?)\.(?<fld>.*?)\}");
                        foreach (Match mcValue in mcValues)
                        {
                            if (mcValue.Result("${tbl}") == mc.Result("${tbl}") && mcValue.Result("${fld}") == mc.Result("${old}"))
                                value = value.Replace(mcValue.Value, "{" + mc.Result("${tbl}") + "." + mc.Result("${new}") + "}");
                        }
                    }
                }
            }
        }
        return value;
    }

    /// <summary>
    /// Applies a table or field renumbering to each item's stored content. Grid items are skipped.
    /// Default items have PreviewContent treated as a whole reference. Custom items have
    /// PreviewContent and CustomContent rewritten placeholder by placeholder. UpdateContent is
    /// called only when some text actually changed.
    /// </summary>
    internal void CbuModByTblFldSwitch(MbList mbList, string oldNewRtt, string oldNewRtfs)
    {
        foreach (var item in mbList.Items)
        {
            if (item.ShowType == Enum_ListItemType.Grid)
                continue;

            if (item.Mode == Enum_MbListItemMode.Default)
            {
                string previewContent = item.PreviewContent;
                item.PreviewContent = CbpTblFldInRtt(item.PreviewContent, oldNewRtt, oldNewRtfs);
                if (previewContent != item.PreviewContent)
                    _subRepo.UpdateContent(item);
            }
            else if (item.Mode == Enum_MbListItemMode.Custom)
            {
                string previewContent = item.PreviewContent;
                item.PreviewContent = CbpTblFldInRtt(item.PreviewContent, oldNewRtt, oldNewRtfs, true);

                string customContent = item.CustomContent;
                item.CustomContent = CbpTblFldInRtt(item.CustomContent, oldNewRtt, oldNewRtfs, true);

                if (previewContent != item.PreviewContent || customContent != item.CustomContent)
                    _subRepo.UpdateContent(item);
            }
        }
    }

    /// <summary>
    /// listIds is a comma list. Parts that are not integers, or lists GetOne cannot load, are
    /// skipped, so "3,x,7" processes lists 3 and 7. Lists are loaded with LinkType 0.
    /// </summary>
    internal void CbuModByTblFldSwitch(string listIds, string oldNewRtt, string oldNewRtfs)
    {
        int listId = 0;
        foreach (string id in listIds.Split(','))
        {
            if (int.TryParse(id, out listId))
            {
                var mbList = this.GetOne(listId);
                if (mbList != null)
                    CbuModByTblFldSwitch(mbList, oldNewRtt, oldNewRtfs);
            }
        }
    }

    /// <summary>
    /// Unlike SaveFormList, this always inserts a new row, whatever x.ListId holds. It writes the
    /// new id back through ref and saves the items under it. It does not touch function records or
    /// rule relations.
    /// </summary>
    public bool SaveDetailList(ref MbList x)
    {
        bool bNewTrans = false;
        try
        {
            this.BeginTrans(ref bNewTrans);
            ClearValuesAndFilter();
            WriteList(x, 0);
            if (!MainTable.Add2DB(-1, "", false, -1))
            {
                this.SetErr(MainTable.ErrInfo);
                return false;
            }
            x.ListId = MainTable.GetFldValue<int>("ListId");
            foreach (MbListItem item in x.Items)
            {
                item.ListId = x.ListId;
                if (!_subRepo.Save(item))
                {
                    this.SetErr(_subRepo.ErrInfo);
                    return false;
                }
            }
            return this.CommitTrans(ref bNewTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbListRepository.SaveDetailList: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bNewTrans);
        }
    }

    /// <summary>
    /// Deletes the list row and then the items passed in x.Items, not items reloaded from storage.
    /// </summary>
    public bool Delete(MbList x)
    {
        bool bNewTrans = false;
        try
        {
            this.BeginTrans(ref bNewTrans);

            ClearValuesAndFilter();
            MainTable.SetFilter("ListId", x.ListId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            // The item repository joins this transaction, so item deletions commit or end together
            // with the list row.
            _subRepo.JoinTrans(dba);
            if (!DeleteListLayoutItems(x.Items))
            {
                return false;
            }
            return this.CommitTrans(ref bNewTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbListRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bNewTrans);
        }
    }

    /// <summary>
    /// Deletes items one by one and stops at the first failure, copying the item repository's
    /// error. It opens no transaction of its own, and an empty list returns true.
    /// </summary>
    public bool DeleteListLayoutItems(List<MbListItem> items)
    {
        foreach (MbListItem item in items)
        {
            if (!_subRepo.Delete(item))
            {
                this.SetErr(_subRepo.ErrInfo);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// 删除v_List及子表
    /// </summary>
    /// <param name="ListId"></param>
    /// <returns></returns>
    public bool Delete(int ListId)
    {
        bool bNewTrans = false;
        try
        {
            this.BeginTrans(ref bNewTrans);

            ClearValuesAndFilter();
            MainTable.SetFilter("ListId", ListId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            _subRepo.JoinTrans(dba);
            List<MbListItem> items = _subRepo.GetAll(ListId);
            if (items != null)
            {
                foreach (MbListItem item in items)
                {
                    if (!_subRepo.Delete(item))
                    {
                        this.SetErr(_subRepo.ErrInfo);
                        return false;
                    }
                }
            }
            return this.CommitTrans(ref bNewTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbListRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bNewTrans);
        }
    }
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
    #endregion
}

public class MbListItemGridRepository : BOSet
{
    /// <summary>
    /// ListItemId, TabId and FldId are declared with the same extra flag, and Delete uses exactly
    /// those three as its filter. FldName is read by ReadItemGrid but never written by
    /// WriteItemGrid.
    /// </summary>
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbListItemGrid", "ES_v_MbListItemGrid", "", "", "");

        MainTable.AddField("ListItemId", ESDataTypes.Int, "", "", 0, true);
        MainTable.AddField("FldIndex", ESDataTypes.Int, "", "", 0);
        MainTable.AddField("TabId", ESDataTypes.Int, "", "", 0, true);
        MainTable.AddField("FldId", ESDataTypes.Int, "", "", 0, true);
        MainTable.AddField("FldName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("UpdTime", ESDataTypes.DateTime, "", "", 0);
    }

    /// <summary>
    /// Same columns as Init_, but read through the ES_v_MbListItemGridForQry view. Nothing here
    /// restores the Init_ layout, so later calls on the same instance keep that view.
    /// </summary>
    private void InitForQry()
    {
        MainTable.SetTableName("ES_MbListItemGrid", "ES_v_MbListItemGridForQry", "", "", "");

        MainTable.AddField("ListItemId", ESDataTypes.Int, "", "", 0, true);
        MainTable.AddField("FldIndex", ESDataTypes.Int, "", "", 0);
        MainTable.AddField("TabId", ESDataTypes.Int, "", "", 0, true);
        MainTable.AddField("FldId", ESDataTypes.Int, "", "", 0, true);
        MainTable.AddField("FldName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField("UpdTime", ESDataTypes.DateTime, "", "", 0);
    }

    #region 派生函数====================
    public MbListItemGridRepository()
    {
        Init_();
    }
    public MbListItemGridRepository(CESTypeConnState conn)
        : this()
    {
        this.Connect(conn);
    }
    #endregion

    #region 功能函数
    MbListItemGrid ReadItemGrid(int index = 0)
    {
        MbListItemGrid _itemGrid = new MbListItemGrid();
        _itemGrid.ListItemId = MainTable.GetFldValue<int>("ListItemId", index);
        _itemGrid.FldIndex = MainTable.GetFldValue<int>("FldIndex", index);
        _itemGrid.TabId = MainTable.GetFldValue<int>("TabId", index);
        _itemGrid.FldId = MainTable.GetFldValue<int>("FldId", index);
        _itemGrid.FldName = MainTable.GetFldValue<string>("FldName", index);
        return _itemGrid;
    }

    /// <summary>
    /// 以指定索引给MainTable赋值
    /// </summary>
    /// <param name="x"></param>
    void WriteItemGrid(MbListItemGrid x, int index = 0)
    {
        MainTable.SetFldValue("ListItemId", x.ListItemId, index, false);
        MainTable.SetFldValue("FldIndex", x.FldIndex, index, false);
        MainTable.SetFldValue("TabId", x.TabId, index, false);
        MainTable.SetFldValue("FldId", x.FldId, index, false);
    }
    /// <summary>
    /// 根据ListItemId返回MbListItemGrid列表
    /// </summary>
    /// <param name="listItemId"></param>
    /// <returns></returns>
    public List<MbListItemGrid> GetAll(int listItemId, int LinkType = 0)
    {
        if (LinkType == 1)
            InitForQry();
        List<MbListItemGrid> items = new List<MbListItemGrid>();
        ClearValuesAndFilter();
        MainTable.SetFilter("ListItemId", listItemId);
        if (!MainTable.GetList(false, "", "FldIndex", false))
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
            items.Add(ReadItemGrid(i));
        return items;
    }
    /// <summary>
    /// Always inserts; there is no update path. An existing grid row has to be removed with Delete
    /// before it is saved again.
    /// </summary>
    public bool Save(MbListItemGrid x)
    {
        bool bNewTrans = false;
        try
        {
            this.BeginTrans(ref bNewTrans);
            ClearValuesAndFilter();
            WriteItemGrid(x, 0);
            if (!MainTable.Add2DB(-1, "", true, -1))
            {
                this.SetErr(MainTable.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref bNewTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbListItemGridRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bNewTrans);
        }
    }

    public bool Delete(MbListItemGrid item)
    {
        bool bNewTrans = false;
        try
        {
            this.BeginTrans(ref bNewTrans);

            ClearValuesAndFilter();
            // A grid row is identified by list item, table and field together, so only that exact
            // combination is removed.
            MainTable.SetFilter("ListItemId", item.ListItemId);
            MainTable.SetFilter("TabId", item.TabId);
            MainTable.SetFilter("FldId", item.FldId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return this.CommitTrans(ref bNewTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbListItemGridRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bNewTrans);
        }
    }
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
    #endregion
}
