/*
 * Loads and saves rules of the insert-detail kind as cRuleInsDetail objects, on top of the base
 * rule repository. Init_ adds two sub-tables joined to the rule by RuleId: a one-to-one row
 * holding the destination template, table and matcher, and one-to-many rows holding the field fill
 * expressions. Reads set filters on the main table, load through the base GetOne or GetList, then
 * build each object from a record index with GetBO_, which matches sub-table rows to it by RuleId.
 * Add and Update validate the rule, rebuild its RuleSpec and copy it into row buffers with SetBO_,
 * then save and log inside a transaction. RefreshSpec_ and ImpFromXml save through Update or Add,
 * and most entry points clear the shared filters and buffers before they use them.
 */
using System;
using System.Xml;
using System.Data;
using System.Collections.Generic;

using ObraVan;

/**
 * SubClass cRuleInsDetailRepo
 * Inherit From : cRuleBaseRepo
 * 
 * Main Table : 
 * Identifier : RuleId
 * Sub Tables : 
 *      ES_RuleInsDetail
 *      ES_URuleFill
 * 
 * 
 * Generate at 2005-7-14 15:17:12
 */
 
public class cRuleInsDetailRepo : cRuleBaseRepo
{
    public cRuleInsDetailRepo()
    {
    }
    /// <summary>
    /// Runs the base setup first so the main rule table exists, then registers both sub-tables with
    /// their columns and a foreign key on RuleId.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();
        AddSubTable(
            "ES_RuleInsDetail",
            "ES_v_RuleInsDeta", "", "", true,
            BOSet.Enum_SaveAction.add_upd,
            BOSet.Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_RuleInsDetail", "RuleId", ESDataTypes.CHAR, "", "", 20, true);
        AddFldInSub("ES_RuleInsDetail", "RtIdDest", ESDataTypes.CHAR, "", "", 20, false);
        AddFldInSub("ES_RuleInsDetail", "DtIdDest", ESDataTypes.INT, "", "", 0, false);
        AddFldInSub("ES_RuleInsDetail", "Matcher", ESDataTypes.CHAR, "", "", 3000, false);
        AddFldInSub("ES_RuleInsDetail", "UpdTime", ESDataTypes.DATETIME, "", "", 0, false);
        // SetBO_ never writes DtName or RtNameDest, which take an extra trailing true; GetBO_ only
        // reads them back into DtNameDest and RtNameDest.
        AddFldInSub("ES_RuleInsDetail", "DtName", ESDataTypes.CHAR, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleInsDetail", "RtNameDest", ESDataTypes.CHAR, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleInsDetail", "DistinctFromSelf", ESDataTypes.INT, "", "", 0, false);

        AddFk("ES_RuleInsDetail", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        AddSubTable(
            "ES_URuleFill",
            "ES_v_URuleFill", "", "", true,
            BOSet.Enum_SaveAction.add_upd,
            BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_URuleFill", "RuleId", ESDataTypes.CHAR, "", "", 20, true);
        AddFldInSub("ES_URuleFill", "FldIdDest", ESDataTypes.INT, "", "", 0, true);
        AddFldInSub("ES_URuleFill", "Expr", ESDataTypes.CHAR, "", "", 3000, false);
        AddFldInSub("ES_URuleFill", "IsUnique", ESDataTypes.INT, "", "", 0, false);
        AddFldInSub("ES_URuleFill", "Ord", ESDataTypes.INT, "", "", 0, false);
        // As with the detail table, SetBO_ never writes FldName and BaseType; GetBO_SetMan only
        // reads them.
        AddFldInSub("ES_URuleFill", "FldName", ESDataTypes.CHAR, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_URuleFill", "BaseType", ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_URuleFill", "UpdTime", ESDataTypes.DATETIME, "", "", 0, false);
        AddFk("ES_URuleFill", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);    
    }
    protected override void GetBO_()
    {
        base.GetBO_();
    }

    #region re-encapulated
    /**
	 * GetBO
     * sucessive to cModBaseRepo
	 * @return	cRuleInsDetail
	 */
	private cRuleInsDetail GetBO_(int nRecord)
    {
        cRuleInsDetail x = new cRuleInsDetail();
        // Marked as stored because it is built from a loaded record; ImpFromXml uses this flag to
        // choose between Update and Add.
        x.ExistsInDB = true;
        // The ref parameter needs a variable of type cRuleBase, so the object is passed to _GetBO0
        // through this alias to fill the shared rule fields.
        cRuleBase yy = x;
        _GetBO0(ref yy, nRecord,false);
        BOTable t = null;

        // The sub-table can hold rows for every rule in the current load, so the loop takes the
        // first row whose RuleId matches. For example, with rules A and B loaded, GetBO_(1) for B
        // skips A's row. If no row matches, the destination fields keep their defaults.
        t = SubTable("ES_RuleInsDetail");
        for (int i2 = 0; i2 < t.RecordNum; i2++)
        {
            if (t.GetFldValue<string>("RuleId", i2) != x.RuleId)
                continue;

            x.RtIdDest = t.GetFldValue<string>("RtIdDest", i2);
            x.DtIdDest = t.GetFldValue<int>("DtIdDest", i2);
            x.Matcher = t.GetFldValue<string>("Matcher", i2);
            x.DtNameDest = t.GetFldValue<string>("DtName", i2);
            x.RtNameDest = t.GetFldValue<string>("RtNameDest", i2);
            // Any non-zero stored value counts as true here, while IsUnique below is true only for
            // exactly 1.
            x.DistinctFromSelf = t.GetFldValue<int>("DistinctFromSelf", i2) != 0;
            break;
        }

        GetBO_SetMan(ref x);
        return x;
	}

    /// <summary>
    /// Empties SetManner first, so calling it twice does not duplicate entries. It then adds each
    /// fill row whose RuleId matches, keyed by field name and destination field id, in buffer
    /// order.
    /// </summary>
    private void GetBO_SetMan(ref cRuleInsDetail obj)
    {
        BOTable t = null;


        // set
        t = SubTable("ES_URuleFill");
        CESType_URuleFill item = null;
        obj.SetManner.Clear();
        for (int i = 0; i < t.RecordNum; i++)
        {
            if (t.GetFldValue<string>("RuleId", i) != obj.RuleId)
                continue;

            item = new CESType_URuleFill();
            item.FldIdDest = t.GetFldValue<int>("FldIdDest", i);
            item.Expr = t.GetFldValue<string>("Expr", i);            
            item.IsUnique = t.GetFldValue<int>("IsUnique", i) == 1;
            item.Ord = (CESEnum_OrdType)t.GetFldValue<int>("Ord", i);
            item.BaseType = (CESEnum_BaseType)t.GetFldValue<int>("BaseType", i);
            item.FldName = t.GetFldValue<string>("FldName", i);
            obj.SetManner.Add(item.FldName, item, item.FldIdDest);
        }
    }
	/**
	 * SetBO
     * successive to cModBaseRepo
	 * @param		cRuleInsDetail
	 * @return	
	 */
    protected override void SetBO_()
    {
        base.SetBO_();
    }

    // cRuleIns -> DB
    private void SetBO_(cRuleInsDetail x)
	{  
        // Clears every buffered value so that rows from an earlier load are not saved with this
        // rule. The detail goes to record 0 and the fill rows to records 0 to Count-1; three
        // assignments, for example, fill records 0, 1 and 2.
        this.ClearValues();
        _SetBO0(x);

        int nRecord = 0;

        BOTable t = null;
        t = SubTable("ES_RuleInsDetail");
        t.SetFldValue("RuleId", x.RuleId, x.RefKey, nRecord);
        t.SetFldValue("RtIdDest", x.RtIdDest, nRecord);
        t.SetFldValue("DtIdDest", x.DtIdDest, nRecord);
        t.SetFldValue("Matcher", x.Matcher, nRecord);
        t.SetFldValue("DistinctFromSelf", x.DistinctFromSelf ? 1 : 0, nRecord);

        CESType_URuleFill obj = null;
        for (int i = 0; i < x.SetManner.Count; i++)
        {
            obj = x.SetManner.Item(i);

            t = SubTable("ES_URuleFill");
            t.SetFldValue("RuleId", x.RuleId, x.RefKey, i);
            t.SetFldValue("FldIdDest", obj.FldIdDest, i);
            t.SetFldValue("Expr", obj.Expr, i);
            t.SetFldValue("IsUnique", (obj.IsUnique ? 1 : 0), i);
            t.SetFldValue("Ord", (int)obj.Ord, i);
        }

	}  
	#endregion
	
	/**
	 * Add
	 * @param		x	
	 * @return	bool
	 */
	public bool Add(ref cRuleInsDetail x, IDBAccessor dba = null)
	{
		// bTrans records whether this call opened the transaction. The finally block passes it to
		// EndTrans on every exit, including early false returns and exceptions.
		bool bTrans = false;
		try
		{            
            // With an outside accessor, the save joins that accessor's transaction.
            if (dba != null)
                JoinTrans(dba);
            // Errors are reset so that only problems found during this save stop it.
            x.ErrInfo.Reset();

			cRuleBase rule= x;
			PrepareSave_(ref rule);
			CheckExprAndFill_((cRuleBase)x, x.SetManner);

            x.RuleSpec = x.GetDesc(m_oConnState);
            // Errors from preparation, expression checks or the description abort before anything
            // is buffered or a transaction begins.
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }

			SetBO_(x);

			BeginTrans(ref bTrans);
			// A failed insert returns false, and EndTrans in the finally block ends the open
			// transaction.
			if (!Add())
                return false;

            LogAction(35831, GetErrMsg(35832, x.RuleName),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

			bool success = CommitTrans(ref bTrans);
			// The object's own method is called only after a successful commit.
			if (success)
				x.__n517a53d11601961337305597();
            return success;
		}
		catch (Exception objException)
		{
			SetErr("Error in RuleInsDetail.Add: " + objException.Message);
			return false;
		}
		finally
		{
			EndTrans(bTrans);
		}
	}
	/**
	 * GetOne
	 * @param		id	string
	 * @return	cRuleInsDetail
	 */
	public cRuleInsDetail GetOne(string id)
	{
		// Filters the main table on RuleId and builds the object from record 0. The result is null
		// when nothing is loaded or the load fails.
		this.ClearValuesAndFilter();
        this.MainTable.SetFilter("RuleId", id);
		if (!GetOne())
			return null;
	    return GetBO_(0);
	}
	/**
	 * GetOne
	 * @param		name	string
	 * @param rtId
	 * @return	cRuleInsDetail
	 */
	public cRuleInsDetail GetOne(string name,string rtId)
	{
		// Both filters apply together, so the name is looked up only within the given template.
		this.ClearValuesAndFilter();
        this.MainTable.SetFilter("RuleName", name);
        this.MainTable.SetFilter("RtId", rtId);
		if (!GetOne())
			return null;
	    return GetBO_(0);
	}

    /**
     * Delete
     * @param		ruleId	string
     * @return	bool
     */
    public bool Delete(string ruleId)
    {
        bool bTrans = false;
        try
        {
            // Only the main table is filtered; this method itself deletes nothing from the
            // sub-tables.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RuleId", ruleId);

            BeginTrans(ref bTrans);
            if (!this.Delete())
                return false;

            // The action is logged before the commit, so a commit that fails still returns false.
            LogAction(35833, GetErrMsg(35834, ruleId),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            bool success = CommitTrans(ref bTrans);
            return success;
        }
        catch (Exception objException)
        {
            SetErr("Error in cRuleInsDetail.Delete: " + objException.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

	/**
	 * Update
	 * @param		cRuleInsDetail	x
	 * @return	bool
	 */
	public bool Update(ref cRuleInsDetail x, IDBAccessor dba = null     
        , string replaceDtName="",string replaceFldNames="")
	{
		bool bTrans = false;
		try
		{
            if (dba != null)
                JoinTrans(dba);
            x.ErrInfo.Reset();

			cRuleBase rule = x;
			PrepareSave_(ref rule);
            CheckExprAndFill_((cRuleBase)x, x.SetManner);

            // The replacement names go only to GetDesc. They change the RuleSpec text, not the
            // stored columns.
            x.RuleSpec = x.GetDesc(m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }

			SetBO_(x);

			BeginTrans(ref bTrans);
			if (!Update())
                return false;

            LogAction(35835, GetErrMsg(35836,x.RuleName),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

			bool success = CommitTrans(ref bTrans);
			if (success)
				x.__n517a53d11601961337305597();
            return success;
		}
		catch (Exception objException)
		{
			SetErr("Error in cRuleInsDetail.Update: " + objException.Message);
			return false;
		}
		finally
		{
			EndTrans(bTrans);
		}
	}

    // The names the facade calls them by: the refresh after renames, and a rule's assignments.
    internal bool aqv(string ids, string replaceDtName = "", string replaceFldNames = "") => RefreshSpec_(ids, replaceDtName, replaceFldNames);
    internal cURule_SetManner aqx(string ruleId) => GetSetMannerOfRule(ruleId);

    internal bool RefreshSpec_(string ids
        , string replaceDtName = "", string replaceFldNames = "")
    {
        // A null or empty list counts as success with nothing to do.
        if (string.IsNullOrEmpty(ids))
            return true;
        try
        {
            this.ClearValuesAndFilter();
            // Builds an IN filter from the comma-separated ids: the first id starts it and the
            // rest are appended. For example, "R1,R2,R3" filters on three ids.
            string[] items = ids.Split(',');
            this.MainTable.SetFilter("RuleId", items[0], ESOperator.IN);
            for (int i = 1; i < items.Length; i++)
                this.MainTable.AddValue2Filter("RuleId", items[i]);
            // Ids that belong to rules of another type are skipped without an error.
            this.MainTable.SetFilter("RuleType", (int)Enum_RuleType.eRuleInsDetail);

            if (!GetList())
                return false;

            cRuleInsDetail obj = null;
            List<cRuleInsDetail> buf = new List<cRuleInsDetail>();
            // Every object is built before any update because Update calls SetBO_, which clears
            // the buffered records these objects are read from.
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                obj = this.GetBO_(i);
                buf.Add(obj);
            }

            for (int i = 0; i < buf.Count; i++)
            {
                obj=buf[i];
                // Stops at the first failure. Rules updated before it have already gone through
                // their own Update call, since there is no transaction around the loop.
                if (!Update(ref obj, null, replaceDtName, replaceFldNames))
                    return false;
            }
            return true;
        }
        catch (Exception objException)
        {
            SetErr("Error in cRuleInsDetail.RefreshSpec_: " + objException.Message);
            return false;
        }
    }

    public cRuleInsDetails GetList(string ruleIds, bool containDisabled=false)
    {
        try
        {
            this.ClearValuesAndFilter();
            // When containDisabled is false, rules whose Op does not match the disabled code are
            // kept, using a NotLike filter in the query.
            this.MainTable.SetFilterIn("RuleId", ruleIds, false);
            if (!containDisabled)
            {
                MainTable.SetFilter("Op", ((int)Enum_OpType.ruleDisabled).ToString(), ESOperator.NotLike);
            }

            if (!GetList())
                return null;

            cRuleInsDetails objs = new cRuleInsDetails();
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                objs.Add(this.GetBO_(i));
            }
            return objs;
        }
        catch (Exception objException)
        {
            SetErr(objException);
            return null;
        }
    }

    public cRuleInsDetails GetAll(CESType_FilterRule filter)
    {
        this.ClearValuesAndFilter();
        bool md = true;
        // AssignFilter_ turns the filter into table filters and may change md, which is then
        // passed on to GetList.
        AssignFilter_(filter, ref md);

        if (!GetList(md))
            return null;

        cRuleInsDetails objs = new cRuleInsDetails();
        cRuleInsDetail item = null;
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            item = GetBO_(i);
            // Disabled rules are dropped in memory here, by checking whether the disabled code is
            // one of the items in Op. Results are keyed by RuleId.
            if (!filter.ContainDisabled && Pubfunc.f_itemExists(((int)Enum_OpType.ruleDisabled).ToString(), item.Op))
                continue;
            
            objs.Add(item.RuleId, item);
        }
        return objs;
    }

    internal cRuleBase ImpFromXml(XmlElement ruleEl, string rtId, string ruleId = "")
    {
        // Without a ruleId, a new unsaved rule is built on rtId. With one, the stored rule
        // replaces it, keeping its own RtId, and null is returned if it is not found.
        cRuleInsDetail o = new cRuleInsDetail();
        o.RtId = rtId;
        if (!string.IsNullOrEmpty(ruleId))
        {
            o = GetOne(ruleId);
            if (o == null)
                return null;
        }
        o.RuleName = Pubfunc.getNodeAttr(ruleEl, "RuleName");
        o.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleEl, "RuleType",0);
        o.FilterCond = Pubfunc.getNodeAttr(ruleEl, "FilterCond", "");
        o.Op = Pubfunc.getNodeAttr(ruleEl, "Op");
        o.AppOrder = Pubfunc.getNodeAttr(ruleEl, "AppOrder", 0);
        o.DbType = (ObraVan.DBMSTypes)Pubfunc.getNodeAttr(ruleEl, "DBType", 0);
        o.AppHide = Pubfunc.getNodeAttr(ruleEl, "AppHide", 0) != 0;
        o.AppMenu = Pubfunc.getNodeAttr(ruleEl, "AppMenu", 0) != 0;
        o.AppVBA = Pubfunc.getNodeAttr(ruleEl, "AppVBA", 0) != 0;
        o.UseIsNull = Pubfunc.getNodeAttr(ruleEl, "UseIsNull", 0) != 0;
        o.UpdTmpCase = Pubfunc.getNodeAttr(ruleEl, "UpdTmpCase", 0) != 0;
        o.UpdWfHisData = Pubfunc.getNodeAttr(ruleEl, "UpdWfHisData", 0) != 0;
        o.RuleRemark = Pubfunc.getNodeAttr(ruleEl, "RuleRemark","");
        o.DistinctFromSelf = Pubfunc.getNodeAttr(ruleEl, "DistinctFromSelf", 0) != 0;
        o.NotTriggerWi= Pubfunc.getNodeAttr(ruleEl, "NotTriggerWi", 0) != 0;
        o.ReSave = Pubfunc.getNodeAttr(ruleEl, "ReSave", 0) != 0;

        o.RtNameDest = Pubfunc.getNodeAttr(ruleEl, "RtNameDest");
        cTmpRepo _tmpRepo = new cTmpRepo();
        _tmpRepo.Connect(m_oDba);
        // The destination template id is looked up from the template name in the XML.
        o.RtIdDest = _tmpRepo.getTmpIdOfProductByTmpName(o.RtNameDest);

        o.DtNameDest = Pubfunc.getNodeAttr(ruleEl, "DtNameDest");
        ESDBTableRepo _dbTableRepo = new ESDBTableRepo();
        _dbTableRepo.Connect(m_oDba);
        // The destination table is loaded by name; if it is missing, that repository's error is
        // copied and null is returned.
        ESDBTable t = _dbTableRepo.GetOne(o.DtNameDest, true);
        if (t == null)
        {
            this.SetErr(_dbTableRepo.ErrInfo);
            return null;
        }
        // The table must be mapped to the resolved destination template, otherwise a custom error
        // naming both is set.
        if (!Pubfunc.f_itemExists(o.RtIdDest, t.MapByRtIds))
        {
            this.SetErr(string.Format("Table '{0}' is not defined on template '{1}'", o.DtNameDest,
                o.RtNameDest),
                CESEnum_ErrType.Customed);
            return null;
        }
        o.DtIdDest = t.Id;

        o.Matcher = Pubfunc.getNodeAttr(ruleEl, "Matcher");

        XmlElement _setManners = (XmlElement)ruleEl.SelectSingleNode("Manners");
        // Fill assignments are imported against the destination table's field list.
        o.SetManner.ImpFromXml(_setManners, t.Fields);
       
        o.MakeDesc();
      
        bool ok = false;
        // Only a rule loaded through GetOne has ExistsInDB set, so an import without a ruleId
        // always goes through Add.
        if (o.ExistsInDB)
        {
            ok = Update(ref o, null,"","");   
        }
        else
        { 
            ok = Add(ref o, null);
        }
        if (!ok)
            return null;

        return o;		   
    }

    internal cURule_SetManner GetSetMannerOfRule(string ruleId)
    {
        // Loads only the fill sub-table for this rule and leaves the main table alone. A failed
        // load is thrown, not returned.
        BOTable t = this.SubTable("ES_URuleFill");
        t.ClearValuesAndFilter();
        t.SetFilter("RuleId", ruleId);
        if (!t.GetList())
            ThrowError(t.ErrInfo);

        // A temporary rule holding just the RuleId lets GetBO_SetMan keep the loaded rows, because
        // it matches them on that id.
        cRuleInsDetail obj = new cRuleInsDetail();
        obj.RuleId = ruleId;

        GetBO_SetMan(ref obj);
        return obj.SetManner;
    }
}
