/*
 * Stores and loads destination-table rules (cRuleInsDT) by mapping each rule onto the base class's
 * main record and two sub-tables: one detail row in ES_RuleInsDT and one ES_URuleFill row per fill
 * manner. Reads go through ReadRule, which takes the shared main fields from the base class and
 * then scans the loaded sub-table rows for the matching RuleId. Writes go through WriteRule, which
 * fills the same tables before the base Add or Update runs inside a transaction. RefreshSpec and
 * ImportRule are built on top of Update and Add. A separate list class holds fill manners for
 * runtime fields, turns them into a text description and exports them to XML.
 */
#region
using System;
using System.Xml;
using ObraVan;
using System.Collections.Generic;
#endregion

/// <summary>
/// Repository for cRuleInsDT rules; the main rule record comes from cRuleBaseRepo, and this class
/// adds the destination-table detail and the fill manners.
/// </summary>
public class cRuleInsDTRepo : cRuleBaseRepo
{
    public cRuleInsDTRepo()
    {
    }

    /// <summary>
    /// Declares the two sub-tables and their columns after the base layout. ReadRule,
    /// ReadFillManners and WriteRule address these columns by the names given here, so a rename
    /// must be made in all of them.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();

        // The detail sub-table is read from the ES_v_RuleInsDt view; RuleId links each row to its
        // rule.
        AddSubTable("ES_RuleInsDT", "ES_v_RuleInsDt", "", "", true, BOSet.Enum_SaveAction.add_upd);
        AddFldInSub("ES_RuleInsDT", "RuleId", ESDataTypes.esText, "", "",
            20, true, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_RuleInsDT", "DtIdDest", ESDataTypes.esLong, "", "",
            0, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_RuleInsDT", "SDts", ESDataTypes.esText, "", "",
            500, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_RuleInsDT", "JoinCond", ESDataTypes.esText, "", "",
            1000, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_RuleInsDT", "AttRtfIds", ESDataTypes.esText, "", "",
            200, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_RuleInsDT", "AttForm", ESDataTypes.esLong, "", "",
            0, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_RuleInsDT", "AttPdf", ESDataTypes.esLong, "", "",
            0, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_RuleInsDT", "AttShowRtfIds", ESDataTypes.esText, "", "",
            2000, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_RuleInsDT", "MsgTarget", ESDataTypes.esText, "", "",
            20, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_RuleInsDT", "UpdWhenExists", ESDataTypes.esLong, "", "",
            0, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_RuleInsDT", "UpdTime", ESDataTypes.esDate, "", "",
            0, false, CESEnum_SysId.none, false, "", true, "", false,
            false);


        // DtName is read by ReadRule but never set by WriteRule, unlike the columns above it,
        // whose ninth argument is false.
        AddFldInSub("ES_RuleInsDT", "DtName", ESDataTypes.esText, "", "",
            0, false, CESEnum_SysId.none, true, "", true, "", false,
            false);

        // Ties detail rows to the rule by RuleId, with a cascade delete action declared for the
        // rule's removal.
        AddFk("ES_RuleInsDT", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // Declared One2Many: a rule can own any number of fill-manner rows, which WriteRule
        // numbers from 0.
        AddSubTable("ES_URuleFill", "ES_v_URuleFill", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many);
        AddFldInSub("ES_URuleFill", "RuleId", ESDataTypes.esText, "", "",
            20, true, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_URuleFill", "FldIdDest", ESDataTypes.esLong, "", "",
            0, true, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_URuleFill", "Expr", ESDataTypes.esText, "", "",
            3000, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_URuleFill", "IsUnique", ESDataTypes.esLong, "", "",
            0, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_URuleFill", "Ord", ESDataTypes.esLong, "", "",
            0, false, CESEnum_SysId.none, false, "", true, "", false,
            false);
        AddFldInSub("ES_URuleFill", "FldName", ESDataTypes.esText, "", "",
            0, false, CESEnum_SysId.none, true, "", true, "", false,
            false);
        AddFldInSub("ES_URuleFill", "BaseType", ESDataTypes.esLong, "", "",
            0, false, CESEnum_SysId.none, true, "", true, "", false,
            false);
        AddFldInSub("ES_URuleFill", "UpdTime", ESDataTypes.esDate, "", "",
            0, false, CESEnum_SysId.none, false, "", true, "", false,
            false);

        // FldName and BaseType above are read for non-user rules only and are not written back;
        // the cascade key mirrors the detail table's.
        AddFk("ES_URuleFill", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

    }

    protected override void GetBO_()
    {
        base.GetBO_();
    }

    /// <summary>
    /// Builds the rule at main-table record k. k is the record index, so GetList passes its loop
    /// counter and single-record reads use 0.
    /// </summary>
    private cRuleInsDT ReadRule(int k = 0)
    {
        cRuleInsDT x = new cRuleInsDT();

        // Marks the rule as loaded; ImportRule relies on this flag to choose Update over Add.
        x.ExistsInDB = true;

        cRuleBase y = x;

        this._GetBO0(ref y, k, false);

        BOTable sub = null;
        sub = SubTable("ES_RuleInsDT");

        // Takes the first sub-table row whose RuleId matches. If no row matches, the detail fields
        // keep the defaults of a new cRuleInsDT.
        for (int i = 0; i < sub.RecordNum; i++)
        {
            if (sub.GetFldValue<string>("RuleId", i, false) != x.RuleId)
            {
                continue;
            }

            x.DtIdDest = sub.GetFldValue<int>("DtIdDest", i, false);
            x.Dts = sub.GetFldValue<string>("SDts", i, false);
            x.JoinCond = sub.GetFldValue<string>("JoinCond", i, false);
            x.AttRtfIds = sub.GetFldValue<string>("AttRtfIds", i, false);
            // Only a stored 1 maps to true; 0 and any other value map to false.
            x.AttForm = sub.GetFldValue<int>("AttForm", i, false) == 1;
            x.AttPdf = sub.GetFldValue<int>("AttPdf", i, false) == 1;
            x.AttShowRtfIds = sub.GetFldValue<string>("AttShowRtfIds", i, false);

            // A user rule has no stored table name, so a fixed text from em.gby is used in place
            // of the view's DtName.
            if (x.RuleType == Enum_RuleType.eRuleUser)
            {
                x.DtNameDest = em.gby("35870", "用户表");
            }
            else
            {
                x.DtNameDest = sub.GetFldValue<string>("DtName", i, false);
            }

            x.MsgTarget = sub.GetFldValue<string>("MsgTarget", i, false);
            x.UpdWhenExists = sub.GetFldValue<int>("UpdWhenExists", i, false) == 1;

            break;
        }

        // Fill manners are loaded last because ReadFillManners uses RuleId and RuleType, which the
        // steps above set.
        ReadFillManners(ref x);

        return x;
    }

    /// <summary>
    /// Rebuilds x.SetManner from the ES_URuleFill rows that belong to x.RuleId.
    /// </summary>
    private void ReadFillManners(ref cRuleInsDT x)
    {
        ESDBTable dtDest = null;

        // For a user rule the field name and base type come from the generated user table and are
        // looked up by FldIdDest.
        if (x.RuleType == Enum_RuleType.eRuleUser)
        {
            dtDest = x.MakeRuleUserTable();
        }

        BOTable sub = null;

        sub = this.SubTable("ES_URuleFill");

        CESType_URuleFill one = null;

        // Cleared first so that reading the same rule again does not add its manners twice.
        x.SetManner.Clear();

        for (int i = 0; i < sub.RecordNum; i++)
        {
            if (sub.GetFldValue<string>("RuleId", i, false) != x.RuleId)
            {
                continue;
            }

            one = new CESType_URuleFill();

            one.FldIdDest = sub.GetFldValue<int>("FldIdDest", i, false);
            one.Expr = sub.GetFldValue<string>("Expr", i, false);
            one.IsUnique = sub.GetFldValue<int>("IsUnique", i, false) == 1;
            one.Ord = (CESEnum_OrdType)sub.GetFldValue<int>("Ord", i, false);

            // ItemById is called on dtDest only in this branch, which is the only branch where
            // dtDest was built.
            if (x.RuleType == Enum_RuleType.eRuleUser)
            {
                one.FldName = dtDest.Fields.ItemById(one.FldIdDest).Name;
                one.BaseType = dtDest.Fields.ItemById(one.FldIdDest).BaseType;
            }
            else
            {
                one.BaseType = (CESEnum_BaseType)sub.GetFldValue<int>("BaseType", i, false);
                one.FldName = sub.GetFldValue<string>("FldName", i, false);
            }

            // Each manner is keyed by its field name and carries the destination field id as its
            // id.
            x.SetManner.Add(one.FldName, one, one.FldIdDest);
        }
    }

    protected override void SetBO_()
    {
        base.SetBO_();

    }

    /// <summary>
    /// Copies x into the repository's tables so that the base Add or Update can save it; UpdTime
    /// and the view-only columns are left unset.
    /// </summary>
    private void WriteRule(cRuleInsDT x)
    {
        // Clears values left from an earlier read or write, so rows from another rule are not
        // saved with this one.
        ClearValues();

        this._SetBO0(x);

        int i = 0;
        BOTable sub = null;
        sub = SubTable("ES_RuleInsDT");

        // The detail table gets exactly one row, at index 0.
        sub.SetFldValue("RuleId", x.RuleId, x.guh, i);
        sub.SetFldValue("DtIdDest", x.DtIdDest, i);
        sub.SetFldValue("SDts", x.Dts, i);
        sub.SetFldValue("JoinCond", x.JoinCond, i);
        sub.SetFldValue("AttRtfIds", x.AttRtfIds, i);
        sub.SetFldValue("AttForm", x.AttForm ? 1 : 0, i);
        sub.SetFldValue("AttPdf", x.AttPdf ? 1 : 0, i);
        sub.SetFldValue("AttShowRtfIds", x.AttShowRtfIds, i);

        sub.SetFldValue("MsgTarget", x.MsgTarget, i);
        sub.SetFldValue("UpdWhenExists", x.UpdWhenExists ? 1 : 0, i);

        CESType_URuleFill one = null;

        // Manner j is written to row j. For example, three manners fill rows 0, 1 and 2, each
        // carrying this rule's RuleId.
        for (int j = 0; j < x.SetManner.Count; j++)
        {
            one = x.SetManner.Item(j);

            sub = SubTable("ES_URuleFill");

            sub.SetFldValue("RuleId", x.RuleId, x.guh, j);
            sub.SetFldValue("FldIdDest", one.FldIdDest, j);
            sub.SetFldValue("Expr", one.Expr, j);
            sub.SetFldValue("IsUnique", one.IsUnique ? 1 : 0, j);
            sub.SetFldValue("Ord", (int)one.Ord, j);

        }
    }

    public bool CheckUnique(cRuleInsDT x, ref string msg)
    {
        return base.CheckUnique(x, ref msg);
    }

    /// <summary>
    /// Inserts a new rule. A non-null dba joins the caller's transaction; otherwise the rule uses
    /// its own.
    /// </summary>
    public bool Add(ref cRuleInsDT x, IDBAccessor dba = null)
    {
        bool brt = false;

        try
        {
            // Joining is done before BeginTrans, so the write shares the caller's connection and
            // transaction.
            if (dba != null)
            {
                JoinTrans(dba);
            }

            x.ErrInfo.Reset();

            cRuleBase ruleBase = x;

            // PrepareSave_ works on the shared cRuleBase part, and arb then rebuilds RuleSpec. Any
            // problem either step records stops the save before a transaction is opened.
            PrepareSave_(ref ruleBase);

            x.RuleSpec = x.arb(m_oConnState);

            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }


            WriteRule(x);

            // brt records whether this call opened the transaction; the finally block passes it to
            // EndTrans on every path, including the early return after a failed Add.
            BeginTrans(ref brt);

            if (!Add(false, "", true))
            {
                return false;
            }

            LogAction(35837, GetErrMsg(35838, new string[] { x.RuleName }));

            // x.__n517a53d11601961337305597 is called only when the commit succeeds.
            bool bret = CommitTrans(ref brt);
            if (bret == true)
            {
                x.__n517a53d11601961337305597();
            }

            return bret;
        }
        catch (Exception ex)
        {
            SetErr("Error in RuleInsDetail.Add: " + ex.Message);

            return false;
        }
        finally
        {
            // Runs after success, failure or an exception, so the transaction state set up above
            // is always ended.
            EndTrans(brt);
        }
    }

    /// <summary>
    /// Loads one rule by id, or returns null if none is found. With getMoreInfo2Export it also
    /// fills AttNames and AttShowRtfNames for export.
    /// </summary>
    public cRuleInsDT GetOne(string id, bool getMoreInfo2Export = false)
    {
        ClearValuesAndFilter();

        MainTable.SetFilter("RuleId", id);

        if (GetOne(false, "", "", true, false) == false)
        {
            return null;
        }

        cRuleInsDT x = ReadRule();

        if (getMoreInfo2Export == false)
        {
            return x;
        }

        // With neither id list set there are no names to resolve, so the runtime-field repository
        // is not created.
        if (string.IsNullOrEmpty(x.AttRtfIds) && string.IsNullOrEmpty(x.AttShowRtfIds))
        {
            return x;
        }

        //export
        ESRtFieldRepo rtfRepo = new ESRtFieldRepo();
        rtfRepo.Connect(m_oDba);

        ESRtFields rtfs = null;

        if (!string.IsNullOrEmpty(x.AttRtfIds))
        {
            rtfs = rtfRepo.cks(x.AttRtfIds);

            foreach (ESRtField rtf in rtfs)
            {
                // Each resolved field is added to the comma-separated list as "table.field"; for
                // example, a field Total in table Orders adds "Orders.Total".
                Pubfunc.f_appItemToList(string.Format("{0}.{1}", rtf.DtName, rtf.Name), ref x.AttNames, ",");
            }
        }

        if (!string.IsNullOrEmpty(x.AttShowRtfIds))
        {
            rtfs = rtfRepo.cks(x.AttShowRtfIds);

            foreach (ESRtField rtf in rtfs)
            {
                Pubfunc.f_appItemToList(string.Format("{0}.{1}", rtf.DtName, rtf.Name), ref x.AttShowRtfNames, ",");
            }
        }

        return x;
    }

    /// <summary>
    /// Looks a rule up by its name within one RtId instead of by its id.
    /// </summary>
    public cRuleInsDT GetOne(string name, string rtId)
    {
        ClearValuesAndFilter();

        MainTable.SetFilter("RuleName", name);
        MainTable.SetFilter("RtId", rtId);

        if (GetOne(false, "", "", true, false) == false)
        {
            return null;
        }

        return ReadRule();
    }

    /// <summary>
    /// Loads the rules whose RuleId is in ids. Both a failed read and an exception return null,
    /// with the error recorded.
    /// </summary>
    public cRuleInsDTs GetList(string ids, bool containDisabled = false)
    {
        try
        {
            ClearValuesAndFilter();

            MainTable.SetFilterIn("RuleId", ids);
            if (containDisabled == false)
            {
                // Disabled rules are filtered out in the query itself; the filter-object overload
                // below does the same check in memory instead.
                MainTable.SetFilter("Op", ((int)CESEnum_RuleOp.disabled).ToString(), "not like");
            }

            if (GetList(true, false, "", false) == false)
            {
                return null;
            }

            cRuleInsDTs ls = new cRuleInsDTs();

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                ls.Add(ReadRule(i));
            }

            return ls;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleInsDTRepo.GetList:" + ex.Message);

            return null;
        }
    }

    /// <summary>
    /// Loads rules matching a filter object and returns them keyed by RuleId.
    /// </summary>
    public cRuleInsDTs GetList(CESType_FilterRule filter)
    {
        ClearValues();

        bool filterExists = true;

        // AssignFilter_ may clear filterExists, which then tells GetList whether to apply any
        // filter.
        this.AssignFilter_(filter, ref filterExists);

        if (GetList(filterExists, false, "", false) == false)
        {
            return null;
        }

        cRuleInsDTs ls = new cRuleInsDTs();
        cRuleInsDT arg = null;

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            arg = this.ReadRule(i);

            // Op can hold several operations, so a rule is skipped when the disabled value is one
            // of its items.
            if (filter.ContainDisabled == false)
            {
                if (Pubfunc.f_itemExists(((int)CESEnum_RuleOp.disabled).ToString(), arg.Op))
                {
                    continue;
                }
            }

            ls.Add(arg.RuleId, arg);
        }

        return ls;
    }

    /// <summary>
    /// Removes a rule by id inside its own transaction and logs the removal only after the delete
    /// succeeds.
    /// </summary>
    public bool Delete(string ruleId)
    {
        bool brt = false;

        try
        {
            ClearValuesAndFilter();

            // Filters by the single id so that only the rule with that id is removed.
            MainTable.SetFilter("RuleId", ruleId);

            BeginTrans(ref brt);

            if (!Delete(true))
            {
                return false;
            }

            this.LogAction(35839, GetErrMsg(35840, new string[] { ruleId }));


            return CommitTrans(ref brt);
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleQry.Delete: " + ex.Message);

            return false;
        }
        finally
        {
            EndTrans(brt);
        }
    }

    /// <summary>
    /// Saves changes to an existing rule, following the same steps as Add. The replace arguments
    /// are passed to arb so the rebuilt spec uses renamed table or field names.
    /// </summary>
    public bool Update(ref cRuleInsDT x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
    {
        bool brt = false;

        try
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }

            x.ErrInfo.Reset();

            cRuleBase c = x;

            PrepareSave_(ref c);

            x.RuleSpec = x.arb(m_oConnState, replaceDtName, replaceFldNames);

            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }


            WriteRule(x);

            BeginTrans(ref brt);

            if (!Update())
            {
                return false;
            }

            LogAction(35841, GetErrMsg(35842, new string[] { x.RuleName }));

            bool bret = CommitTrans(ref brt);
            if (bret == true)
            {
                x.__n517a53d11601961337305597();
            }

            return bret;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleInsDetail.Update: " + ex.Message);

            return false;
        }
        finally
        {
            EndTrans(brt);
        }
    }

    // The name the facade calls it by after tables or fields were renamed.
    internal bool arj(string ids, string replaceDtName = "", string replaceFldNames = "") => RefreshSpec(ids, replaceDtName, replaceFldNames);

    /// <summary>
    /// Rebuilds and saves the spec of each listed rule of the mail, update, message or user type.
    /// An empty id list returns true with nothing done.
    /// </summary>
    internal bool RefreshSpec(string ruleIds, string replaceDtName = "", string replaceFldNames = "")
    {
        // The list is split on commas below. For example, "12,15" gives the filter RuleId in (12,
        // 15).
        if (string.IsNullOrEmpty(ruleIds))
        {
            return true;
        }

        try
        {
            ClearValuesAndFilter();

            string[] ids = ruleIds.Split(',');

            // The first id opens the "in" filter, and each later id is appended to it.
            MainTable.SetFilter("RuleId", ids[0], "in");
            for (int i = 1; i < ids.Length; i++)
            {
                MainTable.AddValue2Filter("RuleId", ids[i]);
            }
            // Rules of any other type in the id list are not loaded and so are left unchanged.
            MainTable.SetFilter("RuleType", (int)Enum_RuleType.eRuleMail, "in");
            MainTable.AddValue2Filter("RuleType", (int)Enum_RuleType.eRuleUpd);
            MainTable.AddValue2Filter("RuleType", (int)Enum_RuleType.eRuleMessage);
            MainTable.AddValue2Filter("RuleType", (int)Enum_RuleType.eRuleUser);

            if (GetList(true, false, "", false) == false)
            {
                return false;
            }

            cRuleInsDT x = null;
            List<cRuleInsDT> ls = new List<cRuleInsDT>();

            // All rules are read out first because each Update rewrites the repository's tables
            // through WriteRule, which would replace the loaded records.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = this.ReadRule(i);

                ls.Add(x);
            }

            // Each Update commits on its own. If one fails, the method returns false at once, and
            // rules updated before it stay saved.
            for (int i = 0; i < ls.Count; i++)
            {
                x = ls[i];

                if (Update(ref x, null, replaceDtName, replaceFldNames) == false)
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleUpd.RefreshSpec_: " + ex.Message);

            return false;
        }
    }

    #region import/export
    /// <summary>
    /// Builds a rule from an XML element and saves it under rtid, or over the stored rule
    /// existRuleId. Returns the saved rule, or null if the lookup, the destination table or the
    /// save fails.
    /// </summary>
    internal cRuleBase ImportRule(XmlElement x, string rtid, string existRuleId = "")
    {
        cRuleInsDT y = new cRuleInsDT();
        y.RtId = rtid;
        if (string.IsNullOrEmpty(existRuleId) == false)
        {
            // The loaded rule replaces the new object, so its own RtId and ExistsInDB are kept,
            // and the save below becomes an Update.
            y = this.GetOne(existRuleId);
            if (y == null)
            {
                return null;
            }
        }

        y.RuleName = Pubfunc.getNodeAttr(x, "RuleName");
        // Missing numeric attributes read as 0; the flags below become true for any non-zero
        // value.
        y.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(x, "RuleType", 0);
        y.FilterCond = Pubfunc.getNodeAttr(x, "FilterCond");
        y.Op = Pubfunc.getNodeAttr(x, "Op");
        y.AppOrder = Pubfunc.getNodeAttr(x, "AppOrder", 0);
        y.DbType = (ObraVan.DBMSTypes)Pubfunc.getNodeAttr(x, "DBType", 0);
        y.AppHide = Pubfunc.getNodeAttr(x, "AppHide", 0) != 0;
        y.AppMenu = Pubfunc.getNodeAttr(x, "AppMenu", 0) != 0; ;
        y.AppVBA = Pubfunc.getNodeAttr(x, "AppVBA", 0) != 0; ;
        y.UseIsNull = Pubfunc.getNodeAttr(x, "UseIsNull", 0) != 0; ;

        y.RuleRemark = Pubfunc.getNodeAttr(x, "RuleRemark");

        y.DtNameDest = Pubfunc.getNodeAttr(x, "DtNameDest");

        //base on RuleType
        ESDBTableRepo tRepo = new ESDBTableRepo(); tRepo.Connect(m_oDba);
        ESDBTable t = null;
        // The destination table gives DtIdDest and the fields used to read the manners; for a user
        // rule it is generated rather than looked up by name.
        if (y.RuleType == Enum_RuleType.eRuleUser)
        {
            t = y.MakeRuleUserTable();
        }
        else
        {
            t = tRepo.GetOne(y.DtNameDest);
        }
        if (t == null)
        {
            SetErr(tRepo.ErrInfo);
            return null;
        }
        y.DtIdDest = t.Id;

        y.JoinCond = Pubfunc.getNodeAttr(x, "JoinCond");
        y.Dts = Pubfunc.getNodeAttr(x, "DTs");

        y.AttForm = Pubfunc.getNodeAttr(x, "AttForm", 0) != 0;
        y.AttPdf = Pubfunc.getNodeAttr(x, "AttPdf", 0) != 0;
        y.AttNames = Pubfunc.getNodeAttr(x, "AttRtfNames");
        y.AttShowRtfNames = Pubfunc.getNodeAttr(x, "AttShowRtfNames");

        y.MsgTarget = Pubfunc.getNodeAttr(x, "MsgTarget");
        y.UpdWhenExists = Pubfunc.getNodeAttr(x, "UpdWhenExists", 0) != 0;

        //att
        ESRtFieldRepo rtfRepo = new ESRtFieldRepo();
        rtfRepo.Connect(m_oDba);

        // Turns the exported "table.field" name lists back into runtime-field ids for the rule's
        // RtId.
        rtfRepo.clh(y.RtId, y.AttNames, ref y.AttRtfIds);
        rtfRepo.clh(y.RtId, y.AttShowRtfNames, ref y.AttShowRtfIds);

        XmlElement es = (XmlElement)x.SelectSingleNode("Manners");

        // The Manners child element is read against the destination table's fields.
        y.SetManner.alp(es, t.Fields);

        y.MakeDesc();

        bool bret = false;

        // ExistsInDB is true only when the rule was loaded through existRuleId above.
        if (y.ExistsInDB == true)
        {
            bret = Update(ref y);
        }
        else
        {
            bret = Add(ref y);
        }

        if (bret == false)
        {
            return null;
        }

        return y;
    }
    #endregion
}

/// <summary>
/// One fill manner for a runtime field: the destination field id, its name and expression, and the
/// table holding it.
/// </summary>
public class CESType_URuleFillRt
{
    internal string DtName = "";
    /// <summary>The destination field's table (DtName), as its repository sets it.</summary>
    internal ref string arl => ref DtName;

    public int RtfIdDest = 0;
    public bool IfIndex = false;
    public int RttId = 0;
    public string FldName = "";
    public string Expr = "";
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;
    public CESEnum_TabStyle Style = CESEnum_TabStyle.simple;
}

/// <summary>
/// List of runtime-field fill manners keyed by destination field id, with a cached text
/// description.
/// </summary>
public class ESRuleNewC_FillManner : BOList<CESType_URuleFillRt>
{
    string desc = "";

    public string Desc
    {
        get
        {
            // The description is built lazily, on the first read of a non-empty list. Add leaves
            // the cache as it is; MakeDesc or ReplaceNames rebuilds it.
            if ((this.Count > 0) && string.IsNullOrEmpty(desc))
            {
                MakeDesc();
            }

            return desc;
        }
    }

    /// <summary>
    /// Wraps the arguments in a new manner and stores it with the destination field id as both its
    /// key text and its id.
    /// </summary>
    public void Add(int rtfIdDest, string fldName, string expr, bool ifIndex, CESEnum_BaseType baseType, int rttId = 0, CESEnum_TabStyle style = CESEnum_TabStyle.simple)
    {
        CESType_URuleFillRt one = new CESType_URuleFillRt();

        one.RtfIdDest = rtfIdDest;
        one.FldName = fldName;
        one.Expr = expr;
        one.IfIndex = ifIndex;
        one.BaseType = baseType;
        one.RttId = rttId;
        one.Style = style;


        Add(rtfIdDest.ToString(), one, rtfIdDest);
    }

    /// <summary>
    /// Writes one indented "name = expr" line per manner, separated by newlines. For example, A
    /// with 1 and B with x+1 gives "    A = 1" and then "    B = x+1"; an empty list gives "".
    /// </summary>
    public void MakeDesc()
    {
        string d = "";
        string s = "";

        CESType_URuleFillRt one = null;

        for (int i = 0; i < this.Count; i++)
        {
            one = Item(i);

            s = string.Format("    {0} = {1}", one.FldName, one.Expr);

            if (i > 0)
            {
                d += System.Environment.NewLine;
            }

            d += s;
        }

        desc = d;
    }

    #region import/export
    /// <summary>
    /// Rewrites each manner's expression for renamed tables or fields, then rebuilds the
    /// description. With both arguments empty nothing changes.
    /// </summary>
    internal void ReplaceNames(string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
        {
            return;
        }

        string expr = "";

        CESType_URuleFillRt one = null;

        for (int i = 0; i < this.Count; i++)
        {
            one = Item(i);

            expr = RulePubFunc.ReplaceNameInExpr(one.Expr, replaceDtName, replaceFldNames);

            one.Expr = expr;
        }

        MakeDesc();
    }

    internal void _replaceNameInExpr(string replaceDtName = "", string replaceFldNames = "") => ReplaceNames(replaceDtName, replaceFldNames);
    internal XmlElement ToXmlElement(XmlDocument doc) => ExportManners(doc);

    /// <summary>
    /// Writes one Manner element per item under a new Manners element. RtfIdDest, RttId and Style
    /// are not included.
    /// </summary>
    internal XmlElement ExportManners(XmlDocument doc)
    {
        XmlElement xmlManners = doc.CreateElement("Manners");

        XmlElement xmlManner = null;

        foreach (CESType_URuleFillRt one in this)
        {
            xmlManner = doc.CreateElement("Manner");
            xmlManners.AppendChild(xmlManner);

            xmlManner.SetAttribute("FldName", one.FldName);
            xmlManner.SetAttribute("expr", one.Expr);
            xmlManner.SetAttribute("ifIndex", one.IfIndex ? "1" : "0");
            xmlManner.SetAttribute("BaseType", ((int)one.BaseType).ToString());
            // The table name is written under the attribute name DTName.
            xmlManner.SetAttribute("DTName", one.DtName);
        }

        return xmlManners;
    }
    #endregion
}
