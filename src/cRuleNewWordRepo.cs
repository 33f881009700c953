/*
 * Loads, saves, deletes and imports cRuleNewWord rules. Init_ adds two sub-tables to the base
 * repository's main table, both linked by RuleId with cascade delete: ES_RuleNewWord holds one row
 * of target settings per rule, and ES_URuleFillRt holds one row per fill item. ReadRule turns a
 * loaded main-table row and its matching sub-table rows into a rule, and WriteRule does the
 * reverse before a save. Add and Update recompile the rule's spec, write it, then run the base
 * save, log and commit, and EndTrans always closes the transaction. RefreshSpec and ImportFromXml
 * build on these to re-save stored rules or create them from XML.
 */
using ObraVan;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;

public class cRuleNewWordRepo : cRuleBaseRepo
{
	public cRuleNewWordRepo()
	{
	}

	protected override void Init_()
	{
		base.Init_();
		// Registered under the name that ReadRule and WriteRule pass to SubTable. One2One means
		// one row per rule, so WriteRule fills only row 0.
		this.AddSubTable("ES_RuleNewWord", "ES_v_RuleNewWord", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
		this.AddFldInSub("ES_RuleNewWord", "RuleId", ESDataTypes.@string, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
		this.AddFldInSub("ES_RuleNewWord", "RtIdDest", ESDataTypes.@string, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
		this.AddFldInSub("ES_RuleNewWord", "DistinctFromSelf", ESDataTypes.@int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
		this.AddFldInSub("ES_RuleNewWord", "IfQuickOpen", ESDataTypes.@int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
		this.AddFldInSub("ES_RuleNewWord", "ExecCond", ESDataTypes.@string, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
		this.AddFldInSub("ES_RuleNewWord", "UpdTime", ESDataTypes.datetime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
		this.AddFldInSub("ES_RuleNewWord", "RtNameDest", ESDataTypes.@string, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
		// Cascading on RuleId ties the target settings to the rule's main row.
		this.AddFk("ES_RuleNewWord", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
		// One2Many: a rule may have any number of fill rows, one per target field.
		this.AddSubTable("ES_URuleFillRt", "ES_v_URuleFillRt", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
		this.AddFldInSub("ES_URuleFillRt", "RuleId", ESDataTypes.@string, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
		this.AddFldInSub("ES_URuleFillRt", "RtfIdDest", ESDataTypes.@int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
		this.AddFldInSub("ES_URuleFillRt", "Expr", ESDataTypes.@string, "", "", 3000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
		this.AddFldInSub("ES_URuleFillRt", "IfIndex", ESDataTypes.@int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
		// FldName, BaseType, RttId, Style and RtfNo, like RtNameDest above, are read by ReadRule
		// but never set by WriteRule.
		this.AddFldInSub("ES_URuleFillRt", "FldName", ESDataTypes.@string, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
		this.AddFldInSub("ES_URuleFillRt", "BaseType", ESDataTypes.@int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
		this.AddFldInSub("ES_URuleFillRt", "RttId", ESDataTypes.@int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
		this.AddFldInSub("ES_URuleFillRt", "Style", ESDataTypes.@int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
		this.AddFldInSub("ES_URuleFillRt", "RtfNo", ESDataTypes.@int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
		this.AddFldInSub("ES_URuleFillRt", "UpdTime", ESDataTypes.datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
		this.AddFk("ES_URuleFillRt", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
	}

	protected override void GetBO_()
	{
		base.GetBO_();
	}

	private cRuleNewWord ReadRule(int row = 0)
	{
		cRuleNewWord cRuleNewWord1 = new cRuleNewWord();
		// Marked as stored because it comes from a load; ImportFromXml relies on this to choose
		// Update over Add.
		cRuleNewWord1.ExistsInDB = true;
		cRuleBase cRuleBase = cRuleNewWord1;
		// The rule's base fields are filled from main-table row "row" before the sub-tables are
		// searched.
		this._GetBO0(ref cRuleBase, row, false);
		BOTable bOTable = null;
		bOTable = base.SubTable("ES_RuleNewWord");
		int num = 0;
		// The sub-tables hold rows for every rule loaded by a list query, so rows are matched by
		// RuleId instead of by index. The first match wins, and if nothing matches, the target
		// settings keep their defaults.
		while (num < bOTable.RecordNum)
		{
			if (bOTable.GetFldValue<string>("RuleId", num, false) != cRuleNewWord1.RuleId)
			{
				num++;
			}
			else
			{
				cRuleNewWord1.RtIdDest = bOTable.GetFldValue<string>("RtIdDest", num, false);
				// Flags are stored as integers, and only the value 1 reads as true.
				cRuleNewWord1.DistinctFromSelf = (bOTable.GetFldValue<int>("DistinctFromSelf", num, false) == 1);
				cRuleNewWord1.RtNameDest = bOTable.GetFldValue<string>("RtNameDest", num, false);
				cRuleNewWord1.IfQuickOpen = (bOTable.GetFldValue<int>("IfQuickOpen", num, false) == 1);
				cRuleNewWord1.ExecCond = bOTable.GetFldValue<string>("ExecCond", num, false);
				break;
			}
		}
		bOTable = base.SubTable("ES_URuleFillRt");
		CESType_URuleFillRt cESType_URuleFillRt = null;
		for (int i = 0; i < bOTable.RecordNum; i++)
		{
			// Every fill row of this rule is added, keyed by its RtfIdDest as text.
			if (!(bOTable.GetFldValue<string>("RuleId", i, false) != cRuleNewWord1.RuleId))
			{
				cESType_URuleFillRt = new CESType_URuleFillRt();
				cESType_URuleFillRt.RtfIdDest = bOTable.GetFldValue<int>("RtfIdDest", i, false);
				cESType_URuleFillRt.Expr = bOTable.GetFldValue<string>("Expr", i, false);
				cESType_URuleFillRt.IfIndex = (bOTable.GetFldValue<int>("IfIndex", i, false) == 1);
				cESType_URuleFillRt.FldName = bOTable.GetFldValue<string>("FldName", i, false);
				cESType_URuleFillRt.BaseType = (CESEnum_BaseType)bOTable.GetFldValue<int>("BaseType", i, false);
				cESType_URuleFillRt.RttId = bOTable.GetFldValue<int>("RttId", i, false);
				cESType_URuleFillRt.Style = (CESEnum_TabStyle)bOTable.GetFldValue<int>("Style", i, false);
				cRuleNewWord1.FillManner.Add(cESType_URuleFillRt.RtfIdDest.ToString(), cESType_URuleFillRt, cESType_URuleFillRt.RtfIdDest);
			}
		}
		return cRuleNewWord1;
	}

	protected override void SetBO_()
	{
		base.SetBO_();
	}

	private void WriteRule(cRuleNewWord rule)
	{
		// Values left from an earlier load or save are cleared so that rows of other rules are not
		// saved with this one.
		this.ClearValues();
		this._SetBO0(rule);
		int num = 0;
		BOTable bOTable = base.SubTable("ES_RuleNewWord");

		// The single target-settings row is always row 0; RtNameDest is not written.
		bOTable.SetFldValue("RuleId", rule.RuleId, rule.guh, num, null, Enum_FldValueState.normal, true, false);
		bOTable.SetFldValue("RtIdDest", rule.RtIdDest, num, false, null, Enum_FldValueState.normal, true, false, true);
		bOTable.SetFldValue("DistinctFromSelf", (rule.DistinctFromSelf ? 1 : 0), num, false, null, Enum_FldValueState.normal, true, false, true);
		bOTable.SetFldValue("IfQuickOpen", (rule.IfQuickOpen ? 1 : 0), num, false, null, Enum_FldValueState.normal, true, false, true);
		bOTable.SetFldValue("ExecCond", rule.ExecCond, num, false, null, Enum_FldValueState.normal, true, false, true);
		bOTable = base.SubTable("ES_URuleFillRt");
		CESType_URuleFillRt cESType_URuleFillRt = null;
		for (int i = 0; i < rule.FillManner.Count; i++)
		{
			cESType_URuleFillRt = rule.FillManner.Item(i);
			// Fill row i mirrors FillManner item i; only RtfIdDest, Expr and IfIndex are written
			// for it.
			bOTable.SetFldValue("RuleId", rule.RuleId, rule.guh, i, null, Enum_FldValueState.normal, true, false);
			bOTable.SetFldValue("RtfIdDest", cESType_URuleFillRt.RtfIdDest, i, false, null, Enum_FldValueState.normal, true, false, true);
			bOTable.SetFldValue("Expr", cESType_URuleFillRt.Expr, i, false, null, Enum_FldValueState.normal, true, false, true);
			bOTable.SetFldValue("IfIndex", (cESType_URuleFillRt.IfIndex ? 1 : 0), i, false, null, Enum_FldValueState.normal, true, false, true);
		}
	}

	public bool Add(ref cRuleNewWord x, ObraVan.IDBAccessor dba = null)
	{
		bool notJoined = false;
		bool flag;
		try
		{
			// With an accessor given, JoinTrans is called first so the save uses the caller's
			// transaction.
			if (dba != null)
			{
				this.JoinTrans(dba);
			}
			// Errors from an earlier call are cleared so they cannot fail this save.
			x.ErrInfo.Reset();
			cRuleBase cRuleBase = x;
			this.PrepareSave_(ref cRuleBase);
			// The spec is rebuilt from the current rule with no name replacement. Any error it
			// reports ends the save before anything is written.
			x.RuleSpec = x.asn(this.m_oConnState, "", "");
			if (x.ErrInfo.HasError())
			{
				this.SetErr(x.ErrInfo);
				flag = false;
			}
			else
			{
				// Rows are written before the transaction starts, and the base Add then saves
				// them.
				this.WriteRule(x);
				this.BeginTrans(ref notJoined);
				if (!this.Add(false, "", true))
				{
					flag = false;
				}
				else
				{
					this.LogAction(35864, this.GetErrMsg(35865, new string[]
					{
						x.RuleName
					}), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
					// The log entry is written inside the same transaction, so it is committed
					// only with the rule. The rule's post-commit call runs only when the commit
					// succeeds.
					bool flag2 = this.CommitTrans(ref notJoined);
					if (flag2)
					{
						x.__n517a53d11601961337305597();
					}
					flag = flag2;
				}
			}
		}
		catch (Exception ex)
		{
			this.SetErr("Error in cRuleNewWord.Add: " + ex.Message, CESEnum_ErrType.Customed, "");
			flag = false;
		}
		finally
		{
			// Runs on every path, including failures and exceptions, with the notJoined value that
			// BeginTrans set.
			this.EndTrans(notJoined);
		}
		return flag;
	}

	public cRuleNewWord GetOne(string id, bool getMoreInfo2Export = false)
	{
		this.ClearValuesAndFilter();
		this.MainTable.SetFilter("RuleId", id, "=", null);
		if (!this.GetOne(false, "", "", true, false))
		{
			return null;
		}
		// The rule is read from the first loaded main-table row.
		cRuleNewWord cRuleNewWord = this.ReadRule(0);
		if (getMoreInfo2Export)
		{
			// For export, each fill item also gets the name of its target table.
			this.LoadDestTableNames(ref cRuleNewWord);
		}
		return cRuleNewWord;
	}

	public cRuleNewWord GetOne(string name, string rtId)
	{
		this.ClearValuesAndFilter();
		// The name and RtId filters are combined, so a rule is found by its name within one RtId.
		this.MainTable.SetFilter("RuleName", name, "=", null);
		this.MainTable.SetFilter("RtId", rtId, "=", null);
		if (!this.GetOne(false, "", "", true, false))
		{
			return null;
		}
		return this.ReadRule(0);
	}

	public bool Delete(string ruleId)
	{
		bool notJoined = false;
		bool flag;
		try
		{
			this.ClearValuesAndFilter();
			this.MainTable.SetFilter("RuleId", ruleId, "=", null);
			this.BeginTrans(ref notJoined);
			// The notJoined flag set by BeginTrans goes to CommitTrans and EndTrans. False is
			// returned when the base delete or the commit fails.
			if (!this.Delete(true, false, true))
			{
				flag = false;
			}
			else
			{
				this.LogAction(35866, this.GetErrMsg(35867, new string[]
				{
					ruleId
				}), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
				flag = this.CommitTrans(ref notJoined);
			}
		}
		catch (Exception ex)
		{
			this.SetErr("Error in cRuleNewWord.Delete: " + ex.Message, CESEnum_ErrType.Customed, "");
			flag = false;
		}
		finally
		{
			this.EndTrans(notJoined);
		}
		return flag;
	}

	public bool Update(ref cRuleNewWord x, ObraVan.IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
	{
		bool notJoined = false;
		bool flag;
		try
		{
			if (dba != null)
			{
				this.JoinTrans(dba);
			}
			x.ErrInfo.Reset();
			cRuleBase cRuleBase = x;
			this.PrepareSave_(ref cRuleBase);
			// Unlike Add, this call passes replaceDtName and replaceFldNames on to asn while the
			// spec is rebuilt.
			x.RuleSpec = x.asn(this.m_oConnState, replaceDtName, replaceFldNames);
			if (x.ErrInfo.HasError())
			{
				this.SetErr(x.ErrInfo);
				flag = false;
			}
			else
			{
				this.WriteRule(x);
				this.BeginTrans(ref notJoined);
				// WriteRule has already written the rows that this base Update saves.
				if (!this.Update(false, "", false, ""))
				{
					flag = false;
				}
				else
				{
					this.LogAction(35868, this.GetErrMsg(35869, new string[]
					{
						x.RuleName
					}), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
					bool flag2 = this.CommitTrans(ref notJoined);
					if (flag2)
					{
						x.__n517a53d11601961337305597();
					}
					flag = flag2;
				}
			}
		}
		catch (Exception ex)
		{
			this.SetErr("Error in cRuleNewWord.Update: " + ex.Message, CESEnum_ErrType.Customed, "");
			flag = false;
		}
		finally
		{
			this.EndTrans(notJoined);
		}
		return flag;
	}

	internal bool RefreshSpec(string ruleIdsToRefresh, string oldInfo = "", string newInfo = "")
	{
		// An empty id list means nothing to refresh, which counts as success.
		if (string.IsNullOrEmpty(ruleIdsToRefresh))
		{
			return true;
		}
		bool flag2;
		try
		{
			this.ClearValuesAndFilter();
			string[] array = ruleIdsToRefresh.Split(new char[]
			{
				','
			});
			// Example: "R1,R2" sets RuleId in (R1) and adds R2 to the same filter; only rows with
			// RuleType 2 are kept.
			this.MainTable.SetFilter("RuleId", array[0], "in", null);
			for (int num = 1; num < array.Length; num++)
			{
				this.MainTable.AddValue2Filter("RuleId", array[num]);
			}
			this.MainTable.SetFilter("RuleType", 2, "=", null);
			if (!this.GetList(true, false, "", false, "", "", false, false))
			{
				return false;
			}
			cRuleNewWord cRuleNewWord = null;
			List<cRuleNewWord> list = new List<cRuleNewWord>();
			// All rules are read before any is updated. Each Update clears and rewrites the
			// repository's tables through WriteRule, which would lose the loaded rows still to be
			// read.
			for (int i = 0; i < this.MainTable.RecordNum; i++)
			{
				cRuleNewWord = this.ReadRule(i);
				list.Add(cRuleNewWord);
			}
			flag2 = true;
			for (int num3 = 0; num3 < list.Count; num3++)
			{
				cRuleNewWord = list[num3];
				// The first failed update stops the loop and the method returns false; rules
				// updated before it are not rolled back here.
				if (!this.Update(ref cRuleNewWord, null, oldInfo, newInfo))
				{
					flag2 = false;
					break;
				}
			}
		}
		catch (Exception ex)
		{
			// Exceptions are reported through SetErr and give false. No transaction is opened
			// here, since each Update manages its own.
			this.SetErr("Error in cRuleNewWord.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed, "");
			flag2 = false;
		}
		return flag2;
	}

	public cRuleNewWords GetList(string ruleIds, bool containDisabled = false)
	{
		cRuleNewWords cRuleNewWords2;
		int i;

		try
		{
			this.ClearValuesAndFilter();
			// ruleIds is a comma-separated list of rule ids.
			this.MainTable.SetFilterIn("RuleId", ruleIds, false, ',');
			// Unless containDisabled is true, rules whose Op matches "9" are left out.
			if (!containDisabled)
			{
				this.MainTable.SetFilter("Op", 9.ToString(), "not like", null);
			}
			if (!this.GetList(true, false, "", false, "", "", false, false))
			{
				// A failed load gives null rather than an empty collection; an empty result gives
				// an empty cRuleNewWords.
				cRuleNewWords2 = null;
			}
			else
			{
				cRuleNewWords cRuleNewWords = new cRuleNewWords();

				for (i = 0; i < this.MainTable.RecordNum; i++)
				{
					cRuleNewWords.Add(this.ReadRule(i));
				}
				cRuleNewWords2 = cRuleNewWords;
			}
		}
		catch (Exception ex)
		{
			this.SetErr("Error in cRuleNewWordRepo.GetList:" + ex.Message, CESEnum_ErrType.Customed, "");
			cRuleNewWords2 = null;
		}
		return cRuleNewWords2;
	}

	private void LoadDestTableNames(ref cRuleNewWord cRuleNewWord)
	{
		string text = "";

		// Example: fill items with targets 12 and 15 give "12,15" for the query below. A rule with
		// no fill items returns here unchanged.
		foreach (CESType_URuleFillRt current in cRuleNewWord.FillManner)
		{
			Pubfunc.f_appItemToList(current.RtfIdDest.ToString(), ref text, ",", false);
		}
		if (string.IsNullOrEmpty(text))
		{
			return;
		}
		BOTable bOTable = new BOTable();
		bOTable.Connect(this.m_oDba);
		bOTable.SetTableName("ES_v_Rtfs", "", "", "", "");
		bOTable.AddField("RtfId", ESDataTypes.@int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		bOTable.AddField("DtName", ESDataTypes.@string, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		bOTable.AddField("FldName", ESDataTypes.@string, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		// Each target field id is looked up in ES_v_Rtfs to get its table name.
		bOTable.SetFilterIn("RtfId", text, false, ',');
		if (!bOTable.GetList(false, "", "", false, 0, false))
		{
			// A failed query raises its error through ThrowError instead of returning.
			this.ThrowError(bOTable.ErrInfo);
		}
		if (bOTable.RecordNum == 0)
		{
			return;
		}
		int num = 0;
		string dtName = "";
		for (int i = 0; i < bOTable.RecordNum; i++)
		{
			num = bOTable.GetFldValue<int>("RtfId", i, false);
			dtName = bOTable.GetFldText("DtName", i);
			bOTable.GetFldText("FldName", i);
			// Each returned row sets arl on the first fill item with the same RtfIdDest.
			foreach (CESType_URuleFillRt current2 in cRuleNewWord.FillManner)
			{
				if (current2.RtfIdDest == num)
				{
					current2.arl = dtName;
					break;
				}
			}
		}
	}

	internal cRuleBase ImportFromXml(XmlElement xe, string rtId, string ruleId = "")
	{
		cRuleNewWord cRuleNewWord = new cRuleNewWord();
		cRuleNewWord.RtId = rtId;
		if (!string.IsNullOrEmpty(ruleId))
		{
			cRuleNewWord = this.GetOne(ruleId, false);
			if (cRuleNewWord == null)
			{
				return null;
			}
		}
		cRuleNewWord.RuleName = Pubfunc.getNodeAttr(xe, "RuleName", "");
		// Missing attributes fall back to "" or 0, so a missing flag reads as false.
		cRuleNewWord.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(xe, "RuleType", 0);
		cRuleNewWord.FilterCond = Pubfunc.getNodeAttr(xe, "FilterCond", "");
		cRuleNewWord.ExecCond = Pubfunc.getNodeAttr(xe, "ExecCond", "");
		cRuleNewWord.Op = Pubfunc.getNodeAttr(xe, "Op", "");
		cRuleNewWord.AppOrder = Pubfunc.getNodeAttr(xe, "AppOrder", 0);
		cRuleNewWord.DbType = (ObraVan.DBMSTypes)Pubfunc.getNodeAttr(xe, "DBType", 0);
		cRuleNewWord.AppHide = (Pubfunc.getNodeAttr(xe, "AppHide", 0) != 0);
		cRuleNewWord.AppMenu = (Pubfunc.getNodeAttr(xe, "AppMenu", 0) != 0);
		cRuleNewWord.AppVBA = (Pubfunc.getNodeAttr(xe, "AppVBA", 0) != 0);
		cRuleNewWord.UseIsNull = (Pubfunc.getNodeAttr(xe, "UseIsNull", 0) != 0);
		cRuleNewWord.RuleRemark = Pubfunc.getNodeAttr(xe, "RuleRemark", "");
		cRuleNewWord.RtNameDest = Pubfunc.getNodeAttr(xe, "RtNameDest", "");
		ESTmpWordRepo eSTmpWordRepo = new ESTmpWordRepo();
		eSTmpWordRepo.Connect(this.m_oDba);
		// The target id comes from cxy given the target's name, so the rule is tied to its target
		// through RtNameDest rather than through an id in the XML.
		cRuleNewWord.RtIdDest = eSTmpWordRepo.cxy(cRuleNewWord.RtNameDest);
		ESRtFieldRepo eSRtFieldRepo = new ESRtFieldRepo();
		eSRtFieldRepo.Connect(this.m_oDba);
		int rtfIdDest = 0;
		cRuleNewWord.DistinctFromSelf = (Pubfunc.getNodeAttr(xe, "DistinctFromSelf", 0) != 0);
		cRuleNewWord.IfQuickOpen = (Pubfunc.getNodeAttr(xe, "IfQuickOpen", 0) != 0);
		XmlElement xmlElement = (XmlElement)xe.SelectSingleNode("Manners");
		string fldName = "";
		// Existing fill items are dropped, so the imported fill rows replace the stored ones
		// instead of merging with them.
		cRuleNewWord.FillManner.Clear();
		foreach (XmlElement xmlElement2 in xmlElement.ChildNodes)
		{
			fldName = Pubfunc.getNodeAttr(xmlElement2, "FldName", "");
			// Each Manners child names a table and a field, and cld turns them into a field id
			// within RtIdDest. Entries for which cld returns 0 are skipped. XML attribute names
			// are case-sensitive, so "expr" and "ifIndex" must be lower-case.
			rtfIdDest = eSRtFieldRepo.cld(Pubfunc.getNodeAttr(xmlElement2, "DTName", ""), fldName, cRuleNewWord.RtIdDest);
			if (rtfIdDest != 0)
			{
				cRuleNewWord.FillManner.Add(rtfIdDest, fldName, Pubfunc.getNodeAttr(xmlElement2, "expr", ""), Pubfunc.getNodeAttr(xmlElement2, "ifIndex", 0) != 0, (CESEnum_BaseType)Pubfunc.getNodeAttr(xmlElement2, "BaseType", 0), 0, CESEnum_TabStyle.simple);
			}
		}
		// The descriptions are rebuilt from the imported values, fill set first, before the save.
		cRuleNewWord.FillManner.MakeDesc();
		cRuleNewWord.MakeDesc();
		bool flag;

		// A rule loaded by id was marked ExistsInDB by ReadRule and is updated; a new rule is
		// added.
		if (cRuleNewWord.ExistsInDB)
		{
			flag = this.Update(ref cRuleNewWord, null, "", "");
		}
		else
		{
			flag = this.Add(ref cRuleNewWord, null);
		}
		if (!flag)
		{
			return null;
		}
		return cRuleNewWord;
	}
}
