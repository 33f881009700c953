/*
 * Maps MbInventoryItemAdv objects to the ES_MbInventoryItemAdv table through the BOSet base class.
 * The constructor stores the query flag, then Init_ picks the view name and registers the columns.
 * getRec_ and setRec_ copy one row of MainTable to or from an object. GetAll reads the rows of one
 * list, and Save and Delete each run in their own transaction. ResetOrdNum and Clear act on a
 * whole list through direct SQL, and every write method reports failure by returning false after
 * recording an error.
 */
using System;
using ObraVan;
using System.Collections.Generic;

public class MbInventoryItemAdvRepository : BOSet {
	/// <summary>
	/// Init_ uses this flag to choose between the two view names, so it must be set before Init_
	/// runs, which the constructor does.
	/// </summary>
	private bool FIsForQry;

	protected override void Init_() {
		MainTable.SetTableName("ES_MbInventoryItemAdv", FIsForQry ? "ES_v_MbInventoryItemAdvForQry" : "ES_v_MbInventoryItemAdv", "", "", "");
		MainTable.AddField("ItemId", ESDataTypes.esdtInt, "", "", 0, true, CESEnum_SysId.SysIdMbInventoryItemAdvId, false);
		MainTable.AddField("ListId", ESDataTypes.esdtInt, "", "", 0);
		MainTable.AddField("FldId", ESDataTypes.esdtInt, "", "", 0);
		MainTable.AddField("OrdNum", ESDataTypes.esdtInt, "", "", 0);
		MainTable.AddField("FldName", ESDataTypes.esdtString, "", "", 0, false, CESEnum_SysId.none, true);
		MainTable.AddField("TabId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, true);
		MainTable.AddField("Title", ESDataTypes.esdtString, "", "", 0);
		MainTable.AddField("FontSize", ESDataTypes.esdtInt, "", "", 0);
		MainTable.AddField("ColSpan", ESDataTypes.esdtInt, "", "", 0);
		MainTable.AddField("HideLabel", ESDataTypes.esdtInt, "", "", 0);
		MainTable.AddField("Align", ESDataTypes.esdtString, "", "", 0);
		MainTable.AddField("ShowType", ESDataTypes.esdtInt, "", "", 0);
		MainTable.AddField("SysVar", ESDataTypes.esdtString, "", "", 0);
		MainTable.AddField("Style", ESDataTypes.esdtString, "", "", 0);
	}
	public MbInventoryItemAdvRepository(bool b=false) {
		FIsForQry = b; Init_();
	}

	/// <summary>
	/// Chains to the first constructor, so the table and its fields are set up before Connect is
	/// called.
	/// </summary>
	public MbInventoryItemAdvRepository(CESTypeConnState b, bool c=false) : this(c) { Connect(b); }
	#region Load/Save/Delete Member items
	private MbInventoryItemAdv getRec_(int i = 0) {
		MbInventoryItemAdv x = new MbInventoryItemAdv();
		x.ItemId=MainTable.GetFldValue<int>("ItemId", i);
		x.ListId=MainTable.GetFldValue<int>("ListId", i);
		x.FldId=MainTable.GetFldValue<int>("FldId", i);
		x.OrdNum=MainTable.GetFldValue<int>("OrdNum", i);
		x.FldName = MainTable.GetFldValue<string>("FldName", i);
		x.TabId = MainTable.GetFldValue<int>("TabId", i);
		x.Title = MainTable.GetFldValue<string>("Title", i);
		x.FontSize = MainTable.GetFldValue<int>("FontSize", i);
		x.ColSpan=MainTable.GetFldValue<int>("ColSpan", i);
		x.HideLabel=MainTable.GetFldValue<int>("HideLabel", i);
		x.Align = MainTable.GetFldValue<string>("Align", i);
		x.ShowType = (Enum_MbInventoryItemAdvShowType)MainTable.GetFldValue<int>("ShowType", i);
		x.SysVar = MainTable.GetFldValue<string>("SysVar", i);
		x.Style = MainTable.GetFldValue<string>("Style", i);
		return x;
	}

	/// <summary>
	/// FldName and TabId are not written here, so those two columns are only read back through
	/// getRec_.
	/// </summary>
	private void setRec_(MbInventoryItemAdv x, int i = 0) {
		MainTable.SetFldValue("ItemId", x.ItemId, i);
		MainTable.SetFldValue("ListId", x.ListId, i);
		MainTable.SetFldValue("FldId", x.FldId, i);
		MainTable.SetFldValue("OrdNum", x.OrdNum, i);
		MainTable.SetFldValue("Title", x.Title, i);
		MainTable.SetFldValue("FontSize", x.FontSize, i);
		MainTable.SetFldValue("ColSpan", x.ColSpan, i);
		MainTable.SetFldValue("HideLabel", x.HideLabel, i);
		MainTable.SetFldValue("Align", x.Align, i);
		MainTable.SetFldValue("ShowType", (int)x.ShowType, i);
		MainTable.SetFldValue("SysVar", x.SysVar, i);
		MainTable.SetFldValue("Style", x.Style, i);
	}

	/// <summary>
	/// Returns null when GetList fails and an empty list when the list has no rows. No error is
	/// recorded on the null path, so callers only see the null.
	/// </summary>
	public List<MbInventoryItemAdv> GetAll(int listId) {
		List<MbInventoryItemAdv> ret = new List<MbInventoryItemAdv>();
		// Clears earlier values and filters, so only the ListId filter applies to this read.
		ClearValuesAndFilter();
		MainTable.SetFilter("ListId", listId);
		if (!MainTable.GetList(false, "", "OrdNum")) { return null; }
		for (int i = 0; i < MainTable.RecordNum; i++) {
			MbInventoryItemAdv x = getRec_(i);
			ret.Add(x);
		}
		return ret;
	}

	public bool Save(MbInventoryItemAdv x) {
		bool autotrans = false;
		try {
			BeginTrans(ref autotrans);
			ClearValuesAndFilter();
			// The object goes into row 0 after the clear, so each call adds exactly one row.
			setRec_(x, 0);
			// Returning here skips CommitTrans, but the finally block still calls EndTrans with
			// the flag set by BeginTrans.
			if (!MainTable.Add2DB(-1, "", false, -1, false)) { SetErr(MainTable.ErrInfo); return false; }
			return CommitTrans(ref autotrans);
		} catch (Exception e) { SetErr("Error in MbInventoryItemAdvRepository.Save: " + e.Message, CESEnum_ErrType.Customed); return false; } finally { EndTrans(autotrans); }
	}

	public bool Delete(MbInventoryItemAdv item) {
		bool autotrans = false;
		try {
			BeginTrans(ref autotrans);
			ClearValuesAndFilter();
			// Only item.ItemId is used. A null item throws inside the try, so the call ends as
			// false with the custom error message.
			MainTable.SetFilter("ItemId", item.ItemId);
			if (!MainTable.Delete()) { SetErr(MainTable.ErrInfo); return false; }
			return CommitTrans(ref autotrans);
		} catch (Exception e) { SetErr("Error in MbInventoryItemAdvRepository.Delete: " + e.Message, CESEnum_ErrType.Customed); return false; } finally { EndTrans(autotrans); }
	}

	/// <summary>
	/// Sets OrdNum to 0 on every row of the list, so Clear will treat them all as removable.
	/// Example: list 5 has rows at OrdNum 1, 2 and 3. After this call all three are 0. A row saved
	/// next with OrdNum 1 keeps its value, and Clear(5) then deletes only the three old rows.
	/// </summary>
	public bool ResetOrdNum(int listId) {
		bool autotrans = false;
		try {
			BeginTrans(ref autotrans);
			cESParams oPrm = new cESParams(); oPrm.SetInt(0, "ListId", listId);
			// The listId is bound to the single ? placeholder at index 0. The method's result
			// comes from CommitTrans.
			m_oDba.ExecQuery("update ES_MbInventoryItemAdv set OrdNum=0 where ListId=?", oPrm);
			return CommitTrans(ref autotrans);
		} catch (Exception e) { SetErr(e); return false; } finally { EndTrans(autotrans); }
	}

	public bool Clear(int listId) {
		bool autotrans = false;
		try {
			BeginTrans(ref autotrans);
			cESParams oPrm = new cESParams(); oPrm.SetInt(0, "ListId", listId);
			// Deletes only rows of this list whose OrdNum is 0, so rows with any other order
			// number are kept.
			m_oDba.ExecQuery("delete from ES_MbInventoryItemAdv where ListId=? and OrdNum=0", oPrm);
			return CommitTrans(ref autotrans);
		} catch (Exception e) { SetErr(e); return false; } finally { EndTrans(autotrans); }
	}
	#endregion


	protected override void GetBO_() {
	}

	protected override void SetBO_() {
	}
}
