/*
 * Loads and stores one mobile list screen row together with its two child entry collections, using
 * one main table and two child repositories. Both children get the same query flag as the list.
 * Connect and JoinTrans point them at this repository's database accessor, so their reads and
 * writes share its connection and transaction. GetOne reads the main row by id and then each
 * child's entries. Save writes the main row, clears an existing list's child rows, and saves every
 * entry again, all inside one transaction.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Reads and writes the list screens of mobile functions (ES_MbInventoryList) with their field
/// entries (ES_MbInventoryItem) and display entries (ES_MbInventoryItemAdv). A query-mode list
/// (constructed with true) reads its entries through the query views.
/// </summary>
public class MbInventoryListRepository : BOSet
{
    private readonly bool m_forQry;
    /// <summary>
    /// The child repositories must follow this repository's accessor, as Connect and JoinTrans
    /// arrange; otherwise their writes would fall outside Save's transaction.
    /// </summary>
    private readonly MbInventoryItemRepository m_items;
    private readonly MbInventoryItemAdvRepository m_itemAdvs;

    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbInventoryList", "", "", "", "");
        MainTable.AddField("ListId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.SysIdMbListId, false);
        MainTable.AddField("ShowType", ESDataTypes.esdtInt, "", "", 0);
        MainTable.AddField("TitleFldId", ESDataTypes.esdtInt, "", "", 0);
        MainTable.AddField("IconFldId", ESDataTypes.esdtInt, "", "", 0);
        MainTable.AddField("LocFldId", ESDataTypes.esdtInt, "", "", 0);
        MainTable.AddField("FldTitlePos", ESDataTypes.esdtInt, "", "", 0);
        MainTable.AddField("ColNumEachRow", ESDataTypes.esdtInt, "", "", 0);
        MainTable.AddField("SysVar", ESDataTypes.esdtString, "", "", 0);
        MainTable.AddField("MultiFldArrange", ESDataTypes.esdtInt, "", "", 0);
        MainTable.AddField("ContainTitle", ESDataTypes.esdtInt, "", "", 0);
    }

    public MbInventoryListRepository(bool forQry = false)
    {
        m_forQry = forQry;
        m_items = new MbInventoryItemRepository(forQry);
        m_itemAdvs = new MbInventoryItemAdvRepository(forQry);
        Init_();
    }

    public MbInventoryListRepository(CESTypeConnState st, bool forQry = false) : this(forQry)
    {
        Connect(st);
    }

    /// <summary>
    /// Because this method is declared with new it hides the base Connect. A call made through a
    /// BOSet reference connects only the main table and leaves the children unjoined.
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        m_items.JoinTrans(m_oDba);
        m_itemAdvs.JoinTrans(m_oDba);
    }

    /// <summary>
    /// Re-points both children at whatever accessor the main table now uses, so an outer caller's
    /// transaction also covers the entry rows.
    /// </summary>
    public override void JoinTrans(IDBAccessor dba)
    {
        base.JoinTrans(dba);
        m_items.JoinTrans(m_oDba);
        m_itemAdvs.JoinTrans(m_oDba);
    }

    /// <summary>
    /// Row i is mapped into a new object. Stored integers are cast to the enum types without a
    /// range check, and ContainTitle is true for any nonzero value. The object's internal
    /// after-load hook then runs, the same hook Save calls after a commit.
    /// </summary>
    private MbInventoryList getRec_(int i = 0)
    {
        var x = new MbInventoryList();
        x.ListId = MainTable.GetFldValue<int>("ListId", i);
        x.ShowType = (Enum_MbInventoryShowType)MainTable.GetFldValue<int>("ShowType", i);
        x.TitleFldId = MainTable.GetFldValue<int>("TitleFldId", i);
        x.IconFldId = MainTable.GetFldValue<int>("IconFldId", i);
        x.LocFldId = MainTable.GetFldValue<int>("LocFldId", i);
        x.FldTitlePos = (Enum_RangeFldTitlePos)MainTable.GetFldValue<int>("FldTitlePos", i);
        x.ColNumEachRow = MainTable.GetFldValue<int>("ColNumEachRow", i);
        x.SysVar = MainTable.GetFldValue<string>("SysVar", i);
        x.MultiFldArrange = (Enum_MbInventoryMultiFldArrange)MainTable.GetFldValue<int>("MultiFldArrange", i);
        x.ContainTitle = MainTable.GetFldValue<int>("ContainTitle", i) != 0;
        x.__n517a53d11601961337305597();
        return x;
    }

    /// <summary>
    /// Always writes row 0, so only one list is staged at a time. A null SysVar is stored as empty,
    /// and ContainTitle is stored as 1 or 0.
    /// </summary>
    private void setRec_(MbInventoryList x)
    {
        MainTable.SetFldValue("ListId", x.ListId, x.ListId_0, 0);
        MainTable.SetFldValue("ShowType", (int)x.ShowType, 0);
        MainTable.SetFldValue("TitleFldId", x.TitleFldId, 0);
        MainTable.SetFldValue("IconFldId", x.IconFldId, 0);
        MainTable.SetFldValue("LocFldId", x.LocFldId, 0);
        MainTable.SetFldValue("FldTitlePos", (int)x.FldTitlePos, 0);
        MainTable.SetFldValue("ColNumEachRow", x.ColNumEachRow, 0);
        MainTable.SetFldValue("SysVar", x.SysVar ?? "", 0);
        MainTable.SetFldValue("MultiFldArrange", (int)x.MultiFldArrange, 0);
        MainTable.SetFldValue("ContainTitle", x.ContainTitle ? 1 : 0, 0);
    }

    /// <summary>The list with its entries in order, or null (ErrInfo set) when it is not found or cannot be read.</summary>
    public MbInventoryList GetOne(int listId)
    {
        try
        {
            // Clearing the previous values and filter keeps an earlier call from narrowing this
            // read.
            ClearValuesAndFilter();
            MainTable.SetFilter("ListId", listId);
            if (!MainTable.GetList(false, "", "")) { SetErr(MainTable.ErrInfo); return null; }
            // No matching row is reported as not_found, not as an empty list.
            if (MainTable.RecordNum == 0) { SetErr(BaseDBOperator.MsgKey("not_found", "ES_MbInventoryList", listId.ToString())); return null; }
            MbInventoryList x = getRec_(0);
            // A null from a child read becomes an empty list, so callers can iterate Items and
            // ItemAdvs without a null check.
            x.Items = m_items.GetAll(listId) ?? new List<MbInventoryItem>();
            x.ItemAdvs = m_itemAdvs.GetAll(listId) ?? new List<MbInventoryItemAdv>();
            return x;
        }
        catch (Exception e)
        {
            SetErr("Error in MbInventoryListRepository.GetOne: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Adds the list (a new one gets its id) or updates it, with its entries: each entry takes the
    /// list's id and its position (OrdNum from 1); entries no longer in the list are removed.
    /// </summary>
    public bool Save(MbInventoryList x)
    {
        bool trans = false;
        try
        {
            // BeginTrans sets trans only when this call opens the transaction. EndTrans in the
            // finally block runs on every path, including the early error returns, which leave it
            // uncommitted.
            BeginTrans(ref trans);
            ClearValuesAndFilter();
            // An object with ExistsInDB true but ListId 0 is added under a fresh id. An unstored
            // object with ListId 57 is added keeping 57.
            bool isNew = !x.ExistsInDB || x.ListId == 0;
            if (isNew && x.ListId == 0) x.ListId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdMbListId);
            setRec_(x);
            if (isNew ? !MainTable.Add2DB(-1, "", false, -1, false) : !MainTable.Update2DB(-1, "", ""))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            // The conditions short-circuit, so when the items call fails the display entries are
            // not touched. The reported error is taken from whichever child holds one, checking
            // the items first.
            if (!isNew && (!m_items.ResetOrdNum(x.ListId) || !m_itemAdvs.ResetOrdNum(x.ListId)))
                return Fail(m_items.ErrInfo.HasError() ? m_items.ErrInfo : m_itemAdvs.ErrInfo);
            if (!isNew && (!m_items.Clear(x.ListId) || !m_itemAdvs.Clear(x.ListId)))
                return Fail(m_items.ErrInfo.HasError() ? m_items.ErrInfo : m_itemAdvs.ErrInfo);
            // Positions restart at 1 in list order and overwrite any earlier OrdNum: three entries
            // become 1, 2 and 3.
            int n = 0;
            foreach (MbInventoryItem item in x.Items)
            {
                item.ListId = x.ListId;
                item.OrdNum = ++n;
                if (!m_items.Save(item)) return Fail(m_items.ErrInfo);
            }
            n = 0;
            foreach (MbInventoryItemAdv item in x.ItemAdvs)
            {
                item.ListId = x.ListId;
                item.OrdNum = ++n;
                if (!m_itemAdvs.Save(item)) return Fail(m_itemAdvs.ErrInfo);
            }
            bool ok = CommitTrans(ref trans);
            // The hook is skipped while an outer caller owns the transaction, because its commit
            // has not happened yet.
            if (ok && !m_bInTransTriggerByOther) x.__n517a53d11601961337305597();
            return ok;
        }
        catch (Exception e)
        {
            SetErr("Error in MbInventoryListRepository.Save: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    /// <summary>
    /// Copies a child's error into this repository's ErrInfo and returns false, so Save can return
    /// it in a single expression.
    /// </summary>
    private bool Fail(ESErrInfo e)
    {
        SetErr(e);
        return false;
    }

    /// <summary>
    /// Left empty because row mapping is done by getRec_ and setRec_.
    /// </summary>
    protected override void GetBO_() { }
    protected override void SetBO_() { }
}
