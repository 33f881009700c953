/*
 * Stores and loads delete-detail rules: a main rule row plus one ES_RuleDelDetail row holding the
 * destination template and table. Init_ declares that sub-table and its RuleId link. getBO_ and
 * setBO_ copy values between the rule object and the table buffers. Add and Update compile the
 * rule spec first, then write inside a transaction and log the action. RefreshSpec_ recompiles
 * stored rules after renames, and _importRuleFromXml builds a rule from XML and saves it through
 * Add or Update.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ObraVan;

public class cRuleDelDetailRepo : cRuleBaseRepo
{
	public cRuleDelDetailRepo() {}

	protected override void Init_()
	{
		base.Init_();

		// The detail sub-table is related one-to-one to the main rule row. Rows are keyed by
		// RuleId, which is linked back to the main row below with the cascade delete action.
		AddSubTable("ES_RuleDelDetail", "ES_v_RuleDelDeta", "", "", true,
			BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
		AddFldInSub("ES_RuleDelDetail", "RuleId", ESDataTypes.ESVarchar, "", "", 20, true,
			CESEnum_SysId.none, false, "", true, "", false, false, false);
		AddFldInSub("ES_RuleDelDetail", "RtIdDest", ESDataTypes.ESVarchar, "", "", 20, false,
			CESEnum_SysId.none, false, "", true, "", false, false, false);
		AddFldInSub("ES_RuleDelDetail", "DtIdDest", ESDataTypes.ESInt, "", "", 0, false,
			CESEnum_SysId.none, false, "", true, "", false, false, false);
		AddFldInSub("ES_RuleDelDetail", "DtName", ESDataTypes.ESVarchar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
		AddFldInSub("ES_RuleDelDetail", "RtNameDest", ESDataTypes.ESVarchar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
		AddFldInSub("ES_RuleDelDetail", "UpdTime", ESDataTypes.ESDatetime, "", "", 0, false,
			CESEnum_SysId.none, false, "", true, "", false, false, false);


		AddFk("ES_RuleDelDetail", "RuleId", "RuleId",
			BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
	}

	protected override void GetBO_()
	{
		base.GetBO_();
	}
	//add suffix to avoid hiding functions in parent class
	private cRuleDelDetail getBO_cRuleDelDetail_(int col = 0)
	{
		cRuleDelDetail rc = new cRuleDelDetail();
		rc.ExistsInDB = true;
		cRuleBase x = rc;
		_GetBO0(ref x, col, false);
		
		BOTable sbt = null;

		sbt = SubTable("ES_RuleDelDetail");
		for (int i = 0; i < sbt.RecordNum; i++)
		{
			if (sbt.GetFldValue<string>("RuleId", i) != rc.RuleId)
				continue;

			rc.RtIdDest = sbt.GetFldValue<string>("RtIdDest", i);
			rc.DtIdDest = sbt.GetFldValue<int>("DtIdDest", i);
			rc.DtNameDest = sbt.GetFldValue<string>("DtName", i);
			rc.RtNameDest = sbt.GetFldValue<string>("RtNameDest", i);

			break;
		}		

		return rc;
	}

	protected override void SetBO_() => base.SetBO_();
	//add suffix to avoid hiding functions in parent class
	private void setBO_cRuleDelDetail_(cRuleDelDetail rc)
	{
		ClearValues();
		_SetBO0(rc);
		int col = 0;

		BOTable sbt = this.SubTable("ES_RuleDelDetail");
		
		sbt.SetFldValue("RuleId", rc.RuleId, rc.guh, col);
		sbt.SetFldValue("RtIdDest", rc.RtIdDest, col, false, fillDesc: true);
		sbt.SetFldValue("DtIdDest", rc.DtIdDest, col, false, fillDesc: true);
	}
	
	/// <summary>
	/// The spec is compiled and checked before any write, so a rule that does not compile never
	/// starts a transaction. When dba is given, the work joins that caller's transaction. transed
	/// records whether this call began a transaction, and EndTrans in finally always receives it.
	/// </summary>
	public bool Add(ref cRuleDelDetail x, ObraVan.IDBAccessor dba = null)
	{
		bool transed = false;

		try
		{
			if (dba != null)
				JoinTrans(dba);

			x.ErrInfo.Reset();
			cRuleBase tmpRbase = x;
			PrepareSave_(ref tmpRbase);            
			x.RuleSpec = x.setDetailSpec(m_oConnState);
			if (x.ErrInfo.HasError())
			{
				SetErr(x.ErrInfo);
				return false;
			}

			setBO_cRuleDelDetail_(x);

			BeginTrans(ref transed);

			if (!Add())
				return false;

			//检查表的合法性
			ESDBTableRepo delDtRepo = new ESDBTableRepo();
			delDtRepo.JoinTrans(m_oDba);
			if (!delDtRepo.ChkDSCond(x.DtNameDest, 2))
			{
				SetErr(delDtRepo.ErrInfo);
				return false;
			}

			//write to admin log
			LogAction(35825, GetErrMsg(35826, x.RuleName),
				CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation,
				"", "", "");

			bool r = CommitTrans(ref transed);
			// SaveComplete is called only after a successful commit, so a failed save leaves the
			// object's saved state unchanged.
			if (r)
				x.SaveComplete();

			return r;
		}
		catch (Exception et)
		{
			SetErr("Error in RuleInsDetail.Add: " + et.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{            
			EndTrans(transed);
		}
	}

	/// <summary>
	/// Returns null when no rule has this RuleId; the cause is then available from the repository's
	/// error state.
	/// </summary>
	public cRuleDelDetail GetOne(string id)
	{
		ClearValuesAndFilter();
		MainTable.SetFilter("RuleId", id, "=");
		if (!GetOne())
			return null;
		else
			return getBO_cRuleDelDetail_();

		
	}
	public cRuleDelDetail GetOne(string name, string rtId)
	{
		ClearValuesAndFilter();
		MainTable.SetFilter("RuleName", name, "=");
		MainTable.SetFilter("RtId", rtId, "=");
		if (!GetOne())
			return null;
		else
			return getBO_cRuleDelDetail_();

		
	}
	/// <summary>
	/// Filters by RuleId and deletes inside a transaction, logging only after the delete succeeds.
	/// </summary>
	public bool Delete(string ruleId)
	{
		bool transed = false;
		try
		{
			ClearValuesAndFilter();
			MainTable.SetFilter("RuleId", ruleId, "=");
			BeginTrans(ref transed);
			if (!Delete(true))
				return false;

			//write to admin log
			LogAction(35827, GetErrMsg(35828, ruleId),
				CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation,
				"", "", "");

			return CommitTrans(ref transed);
		}
		catch (Exception et)
		{
			SetErr("Error in cRuleInsDetail.Delete: " + et.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{            
			EndTrans(transed);
		}
	}

	/// <summary>
	/// Same sequence as Add, without the destination table check. The rename arguments are passed
	/// to setDetailSpec so the stored spec uses the new table and field names.
	/// </summary>
	public bool Update(ref cRuleDelDetail x, ObraVan.IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
	{
		bool transed = false;

		try
		{
			if (dba != null)
				JoinTrans(dba);

			x.ErrInfo.Reset();
			cRuleBase tmpRbase = x;
			PrepareSave_(ref tmpRbase);
			x.RuleSpec = x.setDetailSpec(m_oConnState, replaceDtName, replaceFldNames);
			if (x.ErrInfo.HasError())
			{
				SetErr(x.ErrInfo);
				return false;
			}

			setBO_cRuleDelDetail_(x);

			BeginTrans(ref transed);

			if (!Update())
				return false;

			//write to admin log
			LogAction(35829, GetErrMsg(35830, x.RuleName),
				CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation,
				"", "", "");

			bool r = CommitTrans(ref transed);
			if (r)
				x.SaveComplete();

			return r;
		}
		catch (Exception et)
		{
			SetErr("Error in cRuleDelDetail.Update: " + et.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			EndTrans(transed);
		}

	}
	//替换表名、域名后重新生成规则定义
	// The name the facade calls it by after tables or fields were renamed.
	internal bool aqe(string ids, string replaceDtName = "", string replaceFldNames = "") => RefreshSpec_(ids, replaceDtName, replaceFldNames);

	/// <summary>
	/// An empty id list is treated as nothing to refresh and succeeds. For "r1,r2", the first id
	/// opens an "in" filter, the second is appended to it, and the rule type limits the match to
	/// delete-detail rules.
	/// </summary>
	internal bool RefreshSpec_(string ruleIds, string replaceDtName = "", string replaceFldNames = "")
	{
		if (string.IsNullOrEmpty(ruleIds))
			return true;

		try
		{
			ClearValuesAndFilter();

			string[] arIds = ruleIds.Split(',');
			MainTable.SetFilter("RuleId", arIds[0], "in");
			for (int i = 1; i < arIds.Length; i++)
				MainTable.AddValue2Filter("RuleId", arIds[i]);
			MainTable.SetFilter("RuleType", (int)Enum_RuleType.eRuleDelDetail, "=");

			if (!GetList(true, false))
				return false;

			// Every rule is read into the list before any update, because Update calls setBO_,
			// which clears the buffers these rows are read from.
			cRuleDelDetail x = null;
			List<cRuleDelDetail> ls = new List<cRuleDelDetail>();
			for (int i = 0; i < MainTable.RecordNum; i++)
			{
				x = getBO_cRuleDelDetail_(i);
				ls.Add(x);
			}
			
			for (int i = 0; i < ls.Count; i++)
			{
				x = ls[i];
				// Stops at the first failure; updates already finished in this loop are not undone
				// here.
				if (!Update(ref x, null, replaceDtName, replaceFldNames))
					return false;
			}

			return true;
		}
		catch (Exception et)
		{
			SetErr("Error in cRuleDelDetail.RefreshSpec_: " + et.Message, CESEnum_ErrType.Customed);
			return false;
		}
	}
	public cRuleDelDetails GetList(string ruleIds, bool containDisabled = false)
	{
		try
		{
			ClearValuesAndFilter();
			MainTable.SetFilterIn("RuleId", ruleIds);
			// Unless disabled rules are wanted, rows whose Op is like the none value are filtered
			// out.
			if (!containDisabled)
				MainTable.SetFilter("Op", ((int)Enum_chgFilterOp.none).ToString(), "not like");
			
			if (!GetList(true, false))
				return null;

			cRuleDelDetails rls = new cRuleDelDetails();
			for (int i = 0; i < MainTable.RecordNum; i++)
				rls.Add(getBO_cRuleDelDetail_(i));

			return rls;
		}
		catch (Exception et)
		{
			SetErr(et);
			return null;
		}
	}

	//xno: the xml node of rule detailed infomation; 
	internal cRuleBase _importRuleFromXml(XmlElement xno, string rtid, string rtNameDest = "")
	{
		cRuleDelDetail r = new cRuleDelDetail();
		r.RtId = rtid;
		if (!string.IsNullOrEmpty(rtNameDest))
		{
			r = GetOne(rtNameDest);
			if (r == null)
				return null;
		}

		r.RuleName = Pubfunc.getNodeAttr(xno, "RuleName", "");
		r.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(xno, "RuleType", 0);
		r.FilterCond = Pubfunc.getNodeAttr(xno, "FilterCond", "");
		r.Op = Pubfunc.getNodeAttr(xno, "Op", "");
		r.AppOrder = Pubfunc.getNodeAttr(xno, "AppOrder", 0);
		r.DbType = (DBMSTypes)Pubfunc.getNodeAttr(xno, "DBType", 0);
		r.RtNameDest = Pubfunc.getNodeAttr(xno, "RtNameDest", "");
		// Numeric flags in the XML map to true when they are nonzero; missing attributes default
		// to 0.
		r.AppHide = Pubfunc.getNodeAttr(xno, "AppHide", 0) != 0;
		r.AppMenu = Pubfunc.getNodeAttr(xno, "AppMenu", 0) != 0;
		r.AppVBA = Pubfunc.getNodeAttr(xno, "AppVBA", 0) != 0;
		r.UseIsNull = Pubfunc.getNodeAttr(xno, "UseIsNull", 0) != 0;
		r.UpdTmpCase = Pubfunc.getNodeAttr(xno, "UpdTmpCase", 0) != 0;
		r.UpdWfHisData = Pubfunc.getNodeAttr(xno, "UpdWfHisData", 0) != 0;
		r.RuleRemark = Pubfunc.getNodeAttr(xno, "RuleRemark", "");

		cTmpRepo tmpRepo = new cTmpRepo();
		tmpRepo.Connect(m_oDba);
		// The destination template id is looked up by name, and the destination table must exist
		// and list that id in its comma-separated MapByRtIds; otherwise the error is set and null
		// is returned.
		r.RtIdDest = tmpRepo.GetTmpId(r.RtNameDest);

		r.DtNameDest = Pubfunc.getNodeAttr(xno, "DtNameDest", "");
		ESDBTableRepo dtRepo = new ESDBTableRepo();
		dtRepo.Connect(m_oDba);
		ESDBTable dt = dtRepo.GetOne(r.DtNameDest, true, true, false);
		if (dt == null)
		{
			SetErr(dtRepo.ErrInfo);
			return null;
		}
		if (!Pubfunc.f_itemExists(r.RtIdDest, dt.MapByRtIds, ","))
		{
			SetErr(string.Format("Table '{0}' is not defined on template '{1}'",
				r.DtNameDest, r.RtNameDest), CESEnum_ErrType.Customed);
			return null;
		}
		r.DtIdDest = dt.Id;

		r.MakeDesc();

		bool r2 = false;
		// A rule loaded from the database is updated; a new one is added. Either failure returns
		// null.
		if (r.ExistsInDB)
			r2 = Update(ref r);
		else
			r2 = Add(ref r);

		if (!r2)
			return null;

		return r;
	}
}
