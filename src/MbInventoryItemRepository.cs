/*
 * Maps MbInventoryItem objects to the ES_MbInventoryItem table through BOSet. The constructor sets
 * the query flag before Init_ chooses the view and registers the seven columns. getRec_ and
 * setRec_ copy one MainTable row to or from an object. GetAll loads one list, Save adds one row,
 * and Delete removes a row by ItemId, with each write in its own transaction. ResetOrdNum followed
 * by Clear removes every row of a list that was not saved again with a nonzero OrdNum in between.
 */
using System;
using ObraVan;
using System.Collections.Generic;

public class MbInventoryItemRepository : BOSet {
	private bool FIsForQry;

	protected override void Init_() {
		MainTable.SetTableName("ES_MbInventoryItem", FIsForQry ? "ES_v_MbInventoryItemForQry" : "ES_v_MbInventoryItem", "", "", "");
		MainTable.AddField("ItemId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.SysIdMbInventoryItemId, false);
		MainTable.AddField("ListId", ESDataTypes.esdtInt, "", "", 0);
		MainTable.AddField("FldId", ESDataTypes.esdtInt, "", "", 0);
		MainTable.AddField("OrdNum", ESDataTypes.esdtInt, "", "", 0);
		MainTable.AddField("FldName", ESDataTypes.esdtString, "", "", 0, false, CESEnum_SysId.none, true);
		MainTable.AddField("TabId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, true);
		MainTable.AddField("SysVar", ESDataTypes.esdtString, "", "", 0);
	}
	public MbInventoryItemRepository(bool b=false) {
		FIsForQry = b; Init_();
	}

	/// <summary>
	/// Chains to the boolean constructor, so Init_ has already run when Connect is called.
	/// </summary>
	public MbInventoryItemRepository(CESTypeConnState b, bool c=false) : this(c) { Connect(b); }
	#region Load/Save/Delete Member items
	private MbInventoryItem getRec_(int i = 0) {
		MbInventoryItem x = new MbInventoryItem();
		x.ItemId=MainTable.GetFldValue<int>("ItemId", i);
		x.ListId=MainTable.GetFldValue<int>("ListId", i);
		x.FldId=MainTable.GetFldValue<int>("FldId", i);
		x.OrdNum=MainTable.GetFldValue<int>("OrdNum", i);
		x.FldName = MainTable.GetFldValue<string>("FldName", i);
		x.TabId = MainTable.GetFldValue<int>("TabId", i);
		x.SysVar = MainTable.GetFldValue<string>("SysVar", i);
		return x;
	}

	/// <summary>
	/// Writes only five of the seven registered columns. FldName and TabId are left out and appear
	/// only when reading.
	/// </summary>
	private void setRec_(MbInventoryItem x, int i = 0) {
		MainTable.SetFldValue("ItemId", x.ItemId, i);
		MainTable.SetFldValue("ListId", x.ListId, i);
		MainTable.SetFldValue("FldId", x.FldId, i);
		MainTable.SetFldValue("OrdNum", x.OrdNum, i);
		MainTable.SetFldValue("SysVar", x.SysVar, i);
	}

	public List<MbInventoryItem> GetAll(int listId) {
		List<MbInventoryItem> ret = new List<MbInventoryItem>();
		ClearValuesAndFilter();
		MainTable.SetFilter("ListId", listId);
		// Records the table's error before returning null, so a caller can tell a failed read
		// (null) from an empty list.
		if (!MainTable.GetList(false, "", "OrdNum")) { SetErr(MainTable.ErrInfo); return null; }
		for (int i = 0; i < MainTable.RecordNum; i++) {
			MbInventoryItem x = getRec_(i);
			ret.Add(x);
		}
		return ret;
	}

	public bool Save(MbInventoryItem x) {
		bool autotrans = false;
		try {
			BeginTrans(ref autotrans);
			ClearValuesAndFilter();
			setRec_(x, 0);
			// On failure the error from MainTable is kept and the transaction is ended in finally
			// without a commit call.
			if (!MainTable.Add2DB(-1, "", false, -1, false)) { SetErr(MainTable.ErrInfo); return false; }
			return CommitTrans(ref autotrans);
		} catch (Exception e) { SetErr("Error in MbInventoryItemRepository.Save: " + e.Message, CESEnum_ErrType.Customed); return false; } finally { EndTrans(autotrans); }
	}

	public bool Delete(MbInventoryItem item) {
		bool autotrans = false;
		try {
			BeginTrans(ref autotrans);
			ClearValuesAndFilter();
			// Filters on ItemId alone, so the other properties of item do not affect which rows
			// are deleted.
			MainTable.SetFilter("ItemId", item.ItemId);
			if (!MainTable.Delete()) { SetErr(MainTable.ErrInfo); return false; }
			return CommitTrans(ref autotrans);
		} catch (Exception e) { SetErr("Error in MbInventoryItemRepository.Delete: " + e.Message, CESEnum_ErrType.Customed); return false; } finally { EndTrans(autotrans); }
	}

	/// <summary>
	/// Zeroes OrdNum for the whole list. For example, rows 1, 2 and 3 all become 0, and a following
	/// Clear with the same listId removes them.
	/// </summary>
	public bool ResetOrdNum(int listId) {
		bool autotrans = false;
		try {
			BeginTrans(ref autotrans);
			cESParams oPrm = new cESParams(); oPrm.SetInt(0, "ListId", listId);
			m_oDba.ExecQuery("update ES_MbInventoryItem set OrdNum=0 where ListId=?", oPrm);
			return CommitTrans(ref autotrans);
		} catch (Exception e) { SetErr(e); return false; } finally { EndTrans(autotrans); }
	}

	public bool Clear(int listId) {
		bool autotrans = false;
		try {
			BeginTrans(ref autotrans);
			cESParams oPrm = new cESParams(); oPrm.SetInt(0, "ListId", listId);
			// Removes only zero-ordered rows of the given list. Rows saved with a nonzero OrdNum
			// after ResetOrdNum survive.
			m_oDba.ExecQuery("delete from ES_MbInventoryItem where ListId=? and OrdNum=0", oPrm);
			return CommitTrans(ref autotrans);
		} catch (Exception e) { SetErr(e); return false; } finally { EndTrans(autotrans); }
	}
	#endregion


	protected override void GetBO_() {
	}

	protected override void SetBO_() {
	}
}
