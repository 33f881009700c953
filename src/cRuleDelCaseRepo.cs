/*
 * Stores and loads delete-case rules. Each rule's fields are kept in the base rule tables, and a
 * one-to-one sub-table, ES_RuleDelCase, holds the rule's destination template. To read a rule, a
 * method filters the main table, loads the matching records through the base class and then calls
 * GetCurRule_, which rebuilds each rule from a record and its sub-table row. Add and Update first
 * compile the rule's spec and stop if the rule reports an error. They then fill the tables through
 * PrepareSave_ and save inside a transaction, log the action and commit. The tables, values and
 * filters are instance state that each public method clears before use, so calls on one instance
 * must not overlap.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using System.Xml;
using Newtonsoft.Json.Linq;

public class cRuleDelCaseRepo : cRuleBaseRepo
{

    public cRuleDelCaseRepo() : base()
    {
      
    }

    protected override void Init_()
    {
        base.Init_();

        // ES_RuleDelCase is read through the ES_v_RuleDelCase view and is linked one-to-one with
        // the rule.
        AddSubTable("ES_RuleDelCase", "ES_v_RuleDelCase", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One);

        // RuleId is the 20-character key that ties the row to its rule. RtNameDest is registered
        // with the final flag set and PrepareSave_ never writes it, so it only comes back on
        // reads.
        AddFldInSub("ES_RuleDelCase", "RuleId", ESDataTypes.eString, "", "", 20, true);
        AddFldInSub("ES_RuleDelCase", "RtIdDest", ESDataTypes.eString, "", "", 20);
        AddFldInSub("ES_RuleDelCase", "RtNameDest", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleDelCase", "UpdTime", ESDataTypes.eDateTime);

        // Links the sub-table row to its rule by RuleId, with a cascade action on one side.
        AddFk("ES_RuleDelCase", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

    protected override void GetBO_()
    {
        base.GetBO_();
    }

    /// <summary>
    /// Builds a rule from record recordNdx of the loaded result. _GetBO0 fills the base fields,
    /// then the sub-table is scanned for the first row with the same RuleId to get the destination
    /// fields. If no row matches, RtIdDest and RtNameDest keep their defaults. ExistsInDB is set so
    /// that ImportDesignRuleSpec treats the rule as stored.
    /// </summary>
    private cRuleDelCase GetCurRule_(int recordNdx = 0)
    {
        cRuleDelCase x = new cRuleDelCase();

        x.ExistsInDB = true;

        cRuleBase bs_ = x as cRuleBase;

        _GetBO0(ref bs_,recordNdx);

        BOTable oSub = null;
        oSub = SubTable("ES_RuleDelCase");

        for (int i = 0; i < oSub.RecordNum; i++)
        {
            if (oSub.GetFldValue<string>("RuleId", i) != x.RuleId)
                continue;

            x.RtIdDest  = oSub.GetFldValue<string>("RtIdDest",i);
            x.RtNameDest  = oSub.GetFldValue<string>("RtNameDest",i);
            break;
        }
        return x;
    }

    protected override void SetBO_()
    {
        base.SetBO_();
    }
     

    /// <summary>
    /// Clears earlier values and writes the base fields. RuleId and RtIdDest then go into row 0 of
    /// the sub-table, because each rule has a single sub-table row.
    /// </summary>
    private void PrepareSave_(cRuleDelCase x)
    {
        ClearValues();
 
        _SetBO0(x);

        int ndx = 0;

        BOTable oSub = null;
        oSub = SubTable("ES_RuleDelCase");

        oSub.SetFldValue("RuleId",x.RuleId,x.RuleIdSngLine,ndx,null,Enum_FldValueState.normal,true);
        oSub.SetFldValue("RtIdDest", x.RtIdDest, ndx, false, null);
    }
    

    /// <summary>
    /// Joins the caller's transaction when dba is given; otherwise BeginTrans may open a local one,
    /// which EndTrans in finally closes. The spec is compiled before any table is filled, so a rule
    /// error returns false with nothing written.
    /// </summary>
    public bool Add(ref cRuleDelCase x, IDBAccessor dba = null)
    {
        bool bLocalTrans = false;
        try
        {
            if(dba != null)
            {
                JoinTrans(dba);
            }

            x.ErrInfo.Reset();

            cRuleBase bs_ = x as cRuleBase;
            PrepareSave_(ref bs_);
            // MakeSpec reports problems through x.ErrInfo, which is why the check below is needed.
            x.RuleSpec = x.MakeSpec(base.m_oConnState);
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }

            PrepareSave_(x);

            BeginTrans(ref bLocalTrans);

            if (!this.Add(false))
            {
                return false;
            }

            LogAction(35819, GetErrMsg(35820, x.RuleName),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            bool b = CommitTrans(ref bLocalTrans);
            if (b)
            {
                // Runs only after a successful commit.
                x.RestoreState();
            }

            return b;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleDelCase.Add: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bLocalTrans);
        }
    }

    /// <summary>
    /// Returns null when no rule has that id.
    /// </summary>
    public cRuleDelCase GetOne(string id)
    {
        ClearValuesAndFilter();

        MainTable.SetFilter("RuleId", id);

        if (!GetOne(false))
        {
            return null;
        }
        else
        {
            return GetCurRule_();
        }
    }

    /// <summary>
    /// Filters on both RuleName and RtId, and returns null when nothing matches.
    /// </summary>
    public cRuleDelCase GetOne(string name,string rtId)
    {
        ClearValuesAndFilter();

        MainTable.SetFilter("RuleName", name);
        MainTable.SetFilter("RtId", rtId);

        if (!GetOne(false))
        {
            return null;
        }
        else
        {
            return GetCurRule_();
        }
    }


    /// <summary>
    /// Deletes the rule that matches the RuleId filter, logs the action and commits. Any failure
    /// returns false, and EndTrans closes a local transaction.
    /// </summary>
    public bool Delete(string ruleId)
    {
        bool bLocalTrans = false;

        try
        {
            ClearValuesAndFilter();

            MainTable.SetFilter("RuleId", ruleId);

            BeginTrans(ref bLocalTrans);

            if (!this.Delete(true))
            {
                return false;
            }

            LogAction(35821, GetErrMsg(35822, ruleId),
                 CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            return CommitTrans(ref bLocalTrans);

        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleDelCase.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bLocalTrans);
        }
    }

    /// <summary>
    /// Follows the same flow as Add, but passes replaceDtName and replaceFldNames to MakeSpec so
    /// the spec is recompiled with the new table or field names.
    /// </summary>
    public bool Update(ref cRuleDelCase x, IDBAccessor dba = null,
        string replaceDtName = "", string replaceFldNames = "")
    {
        bool bLocalTrans = false;
        try
        {
            if(dba != null)
            {
                JoinTrans(dba);
            }

            x.ErrInfo.Reset();

            cRuleBase bs_ = x as cRuleBase;

            PrepareSave_(ref bs_);
            x.RuleSpec = x.MakeSpec(base.m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }

            PrepareSave_(x);

            BeginTrans(ref bLocalTrans);

            if (!this.Update(false))
            {
                return false;
            }

            LogAction(35823, GetErrMsg(35824, x.RuleName),
                 CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            bool b = CommitTrans(ref bLocalTrans);
            if (b)
            {
                x.RestoreState();
            }
            return b;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleDelCase.Update: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bLocalTrans);
        }
    }


    /// <summary>
    /// Recompiles and re-saves every delete-case rule in the comma-separated ruleIds. A null or
    /// empty list counts as success. Processing stops at the first failed Update, so rules after it
    /// keep their old specs.
    /// </summary>
    // The name the facade calls it by after tables or fields were renamed.
    internal bool apu(string ids, string replaceDtName = "", string replaceFldNames = "") => RefreshSpec_(ids, replaceDtName, replaceFldNames);

    internal bool RefreshSpec_(string ruleIds, string replaceDtName = "", string replaceFldNames = "")
    {
        if(string.IsNullOrEmpty(ruleIds))
        {
            return true;
        }

        try
        {
            ClearValuesAndFilter();

            string[] ids = ruleIds.Split(',');

            // The first id opens an "in" filter and the rest are added to it. For example, "A,B,C"
            // filters RuleId in A, B, C. Ids are not trimmed, so "A, B" yields " B".
            MainTable.SetFilter("RuleId", ids[0], "in");
            for (int i = 1; i < ids.Length; i++)
            {
                MainTable.AddValue2Filter("RuleId", ids[i]);
            }

            // Only delete-case rules are loaded, so ids of other rule types are ignored.
            MainTable.SetFilter("RuleType", (int)Enum_RuleType.eRuleDelCase);

            if (!GetList(true))
            {
                return false;
            }

            cRuleDelCase x = null;

            // All rules are read into this list before any Update runs. Update clears and refills
            // this repository's tables through PrepareSave_, which would overwrite the loaded
            // records.
            List<cRuleDelCase> list = new List<cRuleDelCase>();

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = GetCurRule_(i);
                list.Add(x);
            }

            for (int i = 0; i < list.Count; i++)
            {
                x = list[i];
                if (!Update(ref x, null, replaceDtName, replaceFldNames))
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleDelCase.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        

    }

    /// <summary>
    /// Returns null on failure and an empty list when no rule matches.
    /// </summary>
    public cRuleDelCases GetList(string ruleIds, bool containDisabled = false)
    {
        try
        {
            ClearValuesAndFilter();

            MainTable.SetFilterIn("RuleId", ruleIds, false, ',');

            if (!containDisabled)
            {
                // Unless containDisabled is true, rows whose Op is like "9" are left out.
                MainTable.SetFilter("Op", 9.ToString(), "not like");
            }

            if (!GetList(true))
            {
                return null;
            }

            cRuleDelCases list = new cRuleDelCases();

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                list.Add(GetCurRule_(i));
            }

            return list;
        }
        catch (Exception ex)
        {
            SetErr(ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// With a ruleId, the stored rule is loaded and then overwritten from the node, and the rtId
    /// argument is not applied to it; an unknown id returns null. Without a ruleId, a new rule in
    /// template rtId is built. Attributes missing from the node fall back to empty or 0, and the
    /// numeric flags count any non-zero value as true.
    /// </summary>
    internal cRuleBase ImportDesignRuleSpec(XmlElement node, string rtId, string ruleId = "")
    {
        cRuleDelCase x = new cRuleDelCase();
        x.RtId = rtId;

        if (!string.IsNullOrEmpty(ruleId))
        {
            x = GetOne(ruleId);
            if (x == null)
            {
                return null;
            }
        }

        x.RuleName = Pubfunc.getNodeAttr(node, "RuleName", "");
        x.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(node, "RuleType", 0);
        x.FilterCond = Pubfunc.getNodeAttr(node, "FilterCond", "");
        x.Op = Pubfunc.getNodeAttr(node, "Op", "");
        x.AppOrder = Pubfunc.getNodeAttr(node, "AppOrder", 0);
        x.DbType = (DBMSTypes)Pubfunc.getNodeAttr(node, "DBType", 0);
        x.AppHide = Pubfunc.getNodeAttr(node, "AppHide", 0) != 0;
        x.AppMenu = Pubfunc.getNodeAttr(node, "AppMenu", 0) != 0;
        x.AppVBA = Pubfunc.getNodeAttr(node, "AppVBA", 0) != 0;
        x.UseIsNull = Pubfunc.getNodeAttr(node, "UseIsNull", 0) != 0;
        x.RuleRemark = Pubfunc.getNodeAttr(node, "RuleRemark", "");
        x.RtNameDest = Pubfunc.getNodeAttr(node, "RtNameDest", "");

        // The destination template id is looked up by its name through a repository on the same
        // accessor.
        cTmpRepo tmpRepo = new cTmpRepo();
        tmpRepo.Connect(m_oDba);
        x.RtIdDest = tmpRepo.GetRtIdByName(x.RtNameDest);

        x.MakeDesc();

        bool b = false;
        // A rule loaded by GetOne has ExistsInDB set by GetCurRule_, so it goes through Update.
        if (x.ExistsInDB)
        {
            b = Update(ref x);
        }
        else
        {
            b = Add(ref x);
        }

        if (!b)
        {
            return null;
        }

        return x;
    }
}
