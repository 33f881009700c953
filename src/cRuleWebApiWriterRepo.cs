/*
 * Maps a web-API writer rule between a business object and a main rule table plus two sub-tables
 * keyed by RuleId: a one-to-one detail row and one-to-many field fill rows. Reads set a filter on
 * the main table, load rows, then copy them into a cRuleWebApiWriter with GetBOFromWebApiWriter_.
 * Writes go the other way through SetBO2WebApiWriter_, followed by the base Add or Update inside a
 * transaction. Loaded values and filters are instance state, so each public method clears them
 * first. FromXml builds or loads a writer from an XML element, resolves its destination API by
 * name and saves it.
 */
using System;
using System.Collections.Generic;
using ObraVan;

public partial class cRuleWebApiWriterRepo : cRuleBaseRepo
{
    public cRuleWebApiWriterRepo()
    {
        
    }
    /// <summary>
    /// Runs the base setup first, then registers both sub-tables and their fields, so the read and
    /// write helpers below can address them by name.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();

        // The detail table holds one row per rule (One2One). It is read through the view named
        // second and saved with add_upd.
        AddSubTable("ES_RuleWebApiWriter", "ES_v_RuleWebApiWriter", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_RuleWebApiWriter", "RuleId", ESDataTypes.ESString, "", "", 20, true, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_RuleWebApiWriter", "WebApiIdDest",ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_RuleWebApiWriter", "DistinctFromSelf", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_RuleWebApiWriter", "ExecCond", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_RuleWebApiWriter", "SDts", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_RuleWebApiWriter", "JoinCond", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_RuleWebApiWriter", "UpdTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        // WebApiNameDest carries the same true flag as the fill fields TabType through BaseType.
        // None of these is ever written by SetBO2WebApiWriter_; they are only read back.
        AddFldInSub("ES_RuleWebApiWriter", "WebApiNameDest", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "");

        // Ties each detail row to its parent rule on RuleId. The first action given is cascade.
        AddFk("ES_RuleWebApiWriter", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // Fill rows are one-to-many per rule and are read through the view ES_v_URuleFillApi.
        AddSubTable("ES_URuleFillRt", "ES_v_URuleFillApi", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_URuleFillRt", "RuleId", ESDataTypes.ESString, "", "", 20, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_URuleFillRt", "RtfIdDest", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_URuleFillRt", "Expr", ESDataTypes.ESString, "", "", 3000, false, CESEnum_SysId.none, false, "", true, "");
        // Saving writes only RuleId, RtfIdDest and Expr for a fill row. The flagged fields here
        // are filled only when loading.
        AddFldInSub("ES_URuleFillRt", "TabType", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "");
        AddFldInSub("ES_URuleFillRt", "ApiTid", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "");
        AddFldInSub("ES_URuleFillRt", "FldName", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "");
        AddFldInSub("ES_URuleFillRt", "TabName", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "");
        AddFldInSub("ES_URuleFillRt", "BaseType", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "");
        AddFldInSub("ES_URuleFillRt", "UpdTime", ESDataTypes.ESDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");

        AddFk("ES_URuleFillRt", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

    protected override void GetBO_()
    {
        base.GetBO_();
    }
    /// <summary>
    /// Builds a writer from main-table row `row`. The sub-tables may hold rows for several loaded
    /// rules, so each scan keeps only rows whose RuleId matches the writer's.
    /// </summary>
    private cRuleWebApiWriter GetBOFromWebApiWriter_(int row=0)
    {
        cRuleWebApiWriter webApiWriter = new cRuleWebApiWriter();
        // Marks the object as already stored. FromXml relies on this flag to choose Update instead
        // of Add.
        webApiWriter.ExistsInDB = true;
        
        cRuleBase r1 = (webApiWriter as cRuleBase);

        // Fills the shared rule fields from main-table row `row`. The scans below match sub-table
        // rows against the RuleId the writer holds after this call.
        _GetBO0(ref r1,row);

        BOTable subTable = null;
        subTable = SubTable("ES_RuleWebApiWriter");
        for (int i = 0; i < subTable.RecordNum; i++)
        {
            if (subTable.GetFldValue<string>("RuleId", i, false) != webApiWriter.RuleId) continue;
            webApiWriter.WebApiIdDest = subTable.GetFldValue<int>("WebApiIdDest", i, false);
            // The flag is stored as an int, and only exactly 1 counts as true. SetBO2WebApiWriter_
            // writes back 1 or 0.
            webApiWriter.DistinctFromSelf = subTable.GetFldValue<int>("DistinctFromSelf", i) == 1;
            webApiWriter.WebApiNameDest = subTable.GetFldValue<string>("WebApiNameDest", i);
            webApiWriter.ExecCond = subTable.GetFldValue<string>("ExecCond", i);
            webApiWriter.Dts = subTable.GetFldValue<string>("SDts", i);
            webApiWriter.JoinCond = subTable.GetFldValue<string>("JoinCond", i);
            // Only the first matching detail row is used, which fits the One2One relation.
            break;
        }

        subTable = SubTable("ES_URuleFillRt");
        CESType_RuleFillApi_Req fldInfo = null;
        for (int i = 0; i < subTable.RecordNum; i++)
        {
            if (subTable.GetFldValue<string>("RuleId", i, false) != webApiWriter.RuleId) continue;
            fldInfo = new CESType_RuleFillApi_Req();
            fldInfo.WebApiApiFIdDest = subTable.GetFldValue<int>("RtfIdDest", i);
            fldInfo.Expr = subTable.GetFldValue<string>("Expr", i);
            fldInfo.WebApiApiTIdDest = subTable.GetFldValue<int>("ApiTid", i);
            fldInfo.TabType = (CESEnum_WebApiTabType)subTable.GetFldValue<int>("TabType", i);
            fldInfo.WebApiFldName = subTable.GetFldValue<string>("FldName", i);
            fldInfo.TabName = subTable.GetFldValue<string>("TabName", i);
            fldInfo.BaseType = (CESEnum_BaseType)subTable.GetFldValue<int>("BaseType", i);

            // Each entry is keyed by the destination field id as text; for example, id 57 gives
            // the key "57".
            webApiWriter.FillManner.Add(fldInfo.WebApiApiFIdDest.ToString(), fldInfo, fldInfo.WebApiApiFIdDest);
        }
        return webApiWriter;
    }

    protected override void SetBO_()
    {
        base.SetBO_();
    }

    /// <summary>
    /// ClearValues runs first so rows left over from an earlier load are not saved again. The base
    /// fields are written next, then detail row 0, then one fill row per FillManner entry.
    /// </summary>
    private void SetBO2WebApiWriter_(cRuleWebApiWriter webApiWriter)
    {
        ClearValues();

        _SetBO0(webApiWriter);

        int i = 0;
        BOTable bt = SubTable("ES_RuleWebApiWriter");
        // Passes both the current RuleId and OldRuleId for the key field.
        bt.SetFldValue("RuleId", webApiWriter.RuleId, webApiWriter.OldRuleId, i);
        bt.SetFldValue("WebApiIdDest", webApiWriter.WebApiIdDest, i);
        bt.SetFldValue("DistinctFromSelf", webApiWriter.DistinctFromSelf ? 1 : 0, i);
        bt.SetFldValue("ExecCond", webApiWriter.ExecCond, i);
        bt.SetFldValue("SDts", webApiWriter.Dts, i);
        bt.SetFldValue("JoinCond", webApiWriter.JoinCond, i);

        bt = SubTable("ES_URuleFillRt");
        CESType_RuleFillApi_Req fld=null;
        // The index i restarts at 0 for fill rows, one row per entry. Three entries fill rows 0, 1
        // and 2.
        for(i=0;i<webApiWriter.FillManner.Count;i++)
        {
            fld = webApiWriter.FillManner.Item(i);

            bt.SetFldValue("RuleId", webApiWriter.RuleId, webApiWriter.OldRuleId, i);
            bt.SetFldValue("RtfIdDest", fld.WebApiApiFIdDest, i);
            bt.SetFldValue("Expr", fld.Expr, i);
        }
    }

    /// <summary>
    /// Optionally joins the caller's transaction through dba, then resets errors and prepares the
    /// base fields. It builds RuleSpec and stops before any database work if that step reported
    /// errors. Finally it copies the object into the tables and saves inside a transaction.
    /// </summary>
    public bool Add(ref cRuleWebApiWriter x, IDBAccessor dba=null)
    {
        bool subTrans = false;

        try
        {
            if (dba != null) JoinTrans(dba);

            x.ErrInfo.Reset();

            cRuleBase r1 = (x as cRuleBase);
            PrepareSave_(ref r1);

            x.RuleSpec = x._MakeSpec(m_oConnState);
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }

            SetBO2WebApiWriter_(x);

            // BeginTrans sets subTrans by ref. The finally block passes subTrans to EndTrans on
            // every exit, including early returns and exceptions.
            BeginTrans(ref subTrans);

            // Returning here skips the log and the commit. EndTrans in the finally block still
            // runs.
            if (!Add(false, "", true)) return false;

            int n1 = 85901, n2 = 85902;
            LogAction(n1, GetErrMsg(n2, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            if (!CommitTrans(ref subTrans))
            {
                return false;
            }

            // Runs only after the commit succeeds.
            x.RecalcSpecSerial();
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleWebApiWriter.Add: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(subTrans);
        }
    }

    /// <summary>
    /// Returns null when no rule has this id. With getDestWebApi, a second repository connected
    /// through the same m_oConnState loads the destination API by WebApiIdDest.
    /// </summary>
    public cRuleWebApiWriter GetOne(string id, bool getDestWebApi=false)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleId", id, "=");

        if (!GetOne(false)) return null;

        cRuleWebApiWriter writer = GetBOFromWebApiWriter_();
        if (getDestWebApi)
        {
            ESWebApiRepo webApiRepo = new ESWebApiRepo();
            webApiRepo.Connect(m_oConnState);
            writer.WebApiDest = webApiRepo.GetOne(writer.WebApiIdDest);
        }
        return writer;
    }
    /// <summary>
    /// Both filters apply together, so the name is matched within the given RtId. The first loaded
    /// row is mapped.
    /// </summary>
    public cRuleWebApiWriter GetOne(string name, string rtId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleName", name, "=");
        MainTable.SetFilter("RtId", rtId, "=");

        if (!GetOne(false)) return null;

        return GetBOFromWebApiWriter_();
    }

    /// <summary>
    /// Filters by RuleId, runs the base delete in a transaction, logs the id and commits. An
    /// exception is recorded through SetErr and gives false.
    /// </summary>
    public bool Delete(string ruleId)
    {
        bool subTrans = false;
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleId", ruleId, "=");

            BeginTrans(ref subTrans);

            if (!Delete(true,false,true)) return false;

            int n1 = 85903, n2 = 85904;
            LogAction(n1, GetErrMsg(n2, ruleId), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            if (!CommitTrans(ref subTrans))
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleWebApiWriter.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(subTrans);
        }
    }

    /// <summary>
    /// Follows the same steps as Add, but passes replaceDtName and replaceFldNames to _MakeSpec so
    /// the spec is rebuilt with them.
    /// </summary>
    public bool Update(ref cRuleWebApiWriter x,IDBAccessor dba=null,string replaceDtName="",string replaceFldNames="")
    {
        bool subTrans = false;

        try
        {
            if (dba != null) JoinTrans(dba);

            x.ErrInfo.Reset();

            cRuleBase r1 = (x as cRuleBase);
            PrepareSave_(ref r1);

            x.RuleSpec = x._MakeSpec(m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }

            SetBO2WebApiWriter_(x);

            BeginTrans(ref subTrans);

            if (!Update(false,"",false,"")) return false;

            int n1 = 85905, n2 = 85906;
            LogAction(n1, GetErrMsg(n2, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            if (!CommitTrans(ref subTrans))
            {
                return false;
            }

            x.RecalcSpecSerial();
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleWebApiWriter.Update: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(subTrans);
        }
    }

    /// <summary>
    /// Re-saves each listed writer so its spec is rebuilt. An empty or null list does nothing and
    /// returns true.
    /// </summary>
    internal bool RefreshSpec_(string ruleIds,string replaceDtName="", string replaceFldNames="")
    {
        if (string.IsNullOrEmpty(ruleIds)) return true;

        try
        {
            ClearValuesAndFilter();
            string[] items = ruleIds.Split(',');
            // For "R1,R2,R3", R1 starts the "in" filter and R2 and R3 are appended. Parts are not
            // trimmed, so "R1, R2" adds " R2".
            MainTable.SetFilter("RuleId", items[0], "in");
            for (int i = 1; i < items.Length; i++)
            {
                MainTable.AddValue2Filter("RuleId", items[i]);
            }
            // Restricts the load to web-API writer rules, even when other ids are listed.
            MainTable.SetFilter("RuleType", (int)CESEnum_RuleType.WebApiWriter, "=");
            if (!GetList(true)) return false;

            cRuleWebApiWriter x = null;
            List<cRuleWebApiWriter> rules = new List<cRuleWebApiWriter>();
            // Every row is mapped before any Update, because Update calls SetBO2WebApiWriter_,
            // which clears the loaded values these rows are read from.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = GetBOFromWebApiWriter_(i);
                rules.Add(x);
            }

            for (int i = 0; i < rules.Count; i++)
            {
                x = rules[i];
                // Stops at the first failed Update. Each Update here is called without dba, so
                // writers updated before the failure keep their changes.
                if (!Update(ref x,null, replaceDtName, replaceFldNames)) return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleWebApiWriter.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// An empty ruleIds loads writers without an id filter. Unless containDisabled is set, rows are
    /// excluded with a "not like" filter on Op against the disabled code. Returns null when loading
    /// fails.
    /// </summary>
    public cRuleWebApiWriters GetList(string ruleIds="",bool containDisabled=false)
    {
        try
        {
            ClearValuesAndFilter();
            if (!string.IsNullOrEmpty(ruleIds)) MainTable.SetFilterIn("RuleId", ruleIds, false, ',');
            if (!containDisabled) MainTable.SetFilter("Op", ((int)CESEnum_RuleOp.disabled).ToString(), "not like");
            if (!GetList(true)) return null;

            cRuleWebApiWriters writers = new cRuleWebApiWriters();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                writers.Add(GetBOFromWebApiWriter_(i));
            }
            return writers;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleWebApiWriter.GetList:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    internal cRuleWebApiWriters GetRefRules(int webApiId)
    {
        try
        {
            ClearValuesAndFilter();
            // The filter sits on the detail table's WebApiIdDest, so the result holds the rules
            // whose destination is webApiId.
            BOTable bt = SubTable("ES_RuleWebApiWriter");
            bt.SetFilter("WebApiIdDest", webApiId, "=");
            if (!GetList(false)) return null;

            cRuleWebApiWriters writers = new cRuleWebApiWriters();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                writers.Add(GetBOFromWebApiWriter_(i));
            }
            return writers;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleWebApiWriter.GetRefRules:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Loads every web API up front so the destination and field names in the XML can be resolved
    /// to ids. With a ruleId, the stored rule replaces the new object, so rtId is not applied and a
    /// missing rule returns null.
    /// </summary>
    internal cRuleBase FromXml(System.Xml.XmlElement xn, string rtId,string ruleId="")
    {
        ESWebApis webApis;
        ESWebApiRepo webApiRepo = new ESWebApiRepo();

        webApiRepo.Connect(m_oConnState);
        CESType_FilterWebApi filter = new CESType_FilterWebApi();
        webApis = webApiRepo.GetAll(filter, true);

        cRuleWebApiWriter writer = new cRuleWebApiWriter();
        writer.RtId = rtId;

        if (!string.IsNullOrEmpty(ruleId))
        {
            writer = GetOne(ruleId);
            if (writer == null) return null;
        }

        writer.RuleName = Pubfunc.getNodeAttr(xn, "RuleName", "");
        // Missing attributes fall back to "" or 0, and the flag attributes count as true for any
        // nonzero value.
        writer.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(xn, "RuleType", 0);
        writer.FilterCond = Pubfunc.getNodeAttr(xn, "FilterCond", "");
        writer.ExecCond = Pubfunc.getNodeAttr(xn, "ExecCond", "");
        writer.JoinCond = Pubfunc.getNodeAttr(xn, "JoinCond", "");
        writer.Dts = Pubfunc.getNodeAttr(xn, "DTs", "");
        writer.Op = Pubfunc.getNodeAttr(xn, "Op", "");
        writer.AppOrder = Pubfunc.getNodeAttr(xn, "AppOrder", 0);
        writer.DbType = (DBMSTypes)Pubfunc.getNodeAttr(xn, "DBType", 0);
        writer.AppHide = Pubfunc.getNodeAttr(xn, "AppHide", 0) != 0;
        writer.AppMenu = Pubfunc.getNodeAttr(xn, "AppMenu", 0) != 0;
        writer.AppVBA = Pubfunc.getNodeAttr(xn, "AppVBA", 0) != 0;
        writer.UseIsNull = Pubfunc.getNodeAttr(xn, "UseIsNull", 0) != 0;
        writer.WebApiNameDest = Pubfunc.getNodeAttr(xn, "WebApiNameDest", "");

        // An unknown destination name records an error and returns null before anything is saved.
        if (webApis.Item(writer.WebApiNameDest) != null)
        {
            writer.WebApiIdDest = webApis.Item(writer.WebApiNameDest).Id;
        }
        else
        {
            SetErr("Error in " + GetErrMsg(6260, "WebApiNameDest: " + writer.WebApiNameDest), CESEnum_ErrType.Customed);
            return null;
        }

        writer.RuleRemark = Pubfunc.getNodeAttr(xn, "RuleRemark", "");
        writer.DistinctFromSelf = Pubfunc.getNodeAttr(xn, "DistinctFromSelf", 0) != 0;

        System.Xml.XmlNode nm = xn.SelectSingleNode("Manners");
        // Accepts either "Manners" or "MannersReq" as the element holding the fill items.
        if (nm == null) nm = xn.SelectSingleNode("MannersReq");
        System.Xml.XmlElement mannerNode = (System.Xml.XmlElement)nm;
        string fldName = "";
        // Cleared so that the fill rows of a loaded rule are replaced rather than merged.
        writer.FillManner.Clear();
        CESEnum_BaseType baseType = CESEnum_BaseType.esBaseTypeString;
        foreach (System.Xml.XmlElement itm in mannerNode.ChildNodes)
        {
            fldName = Pubfunc.getNodeAttr(itm, "FldName", "");
            // Resolves TabName and FldName on the destination API to a field id and updates
            // baseType by ref. A result of 0 drops the item without an error.
            int apiFldId = webApis.GetFldApiFId(writer.WebApiIdDest, Pubfunc.getNodeAttr(itm, "TabName", ""), fldName, ref baseType);
            if (apiFldId != 0)
            {
                writer.FillManner.Add(apiFldId, fldName, Pubfunc.getNodeAttr(itm, "expr", ""), baseType);
            }
        }
        // Descriptions are rebuilt after the fill list changes and before saving.
        writer.FillManner.MakeDesc();
        writer.MakeDesc();

        bool r1 = false;
        if (writer.ExistsInDB)
        {
            r1 = Update(ref writer);
        }
        else
        {
            r1 = Add(ref writer);
        }

        // A failed Add or Update returns null, and its error stays recorded on the repository.
        if (!r1) return null;

        return writer;
    }
}
