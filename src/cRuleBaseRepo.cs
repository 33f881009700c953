using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

/// <summary>
/// The repository of the rules of all types (ES_Rules, one row per rule, keyed by RuleId): reads
/// them as cRuleBase objects (GetAll), deletes them, and gives the rule type repositories the
/// shared reading, writing and preparing of the ES_Rules columns. A rule type's repository adds
/// its own detail tables in its Init_ after base.Init_(). Rules are assigned to workflow tasks in
/// ES_WftRules.
/// </summary>
public class cRuleBaseRepo : BOSet
{
    /// <summary>Query (fill) rule types, SuperRuleType 1; every other type below 20 is an update rule, SuperRuleType 2.</summary>
    private static readonly Enum_RuleType[] s_queryTypes =
    {
        Enum_RuleType.eRuleQry, Enum_RuleType.eRuleQrySimple, Enum_RuleType.eRuleCaxQry,
        Enum_RuleType.eRuleWebApiReader, Enum_RuleType.eRuleProcedureQry
    };

    public cRuleBaseRepo()
    {
        Init_();
    }

    #region the names the rule type repositories use
    /// <summary>Filter operators.</summary>
    protected static class ESOperator
    {
        public const string IN = "in", NotLike = "not like";
    }
    // The disabled code of Op (Enum_esRuleOp.eDisabled) under the names the repositories give it.
    protected enum Enum_OpType { ruleDisabled = (int)Enum_esRuleOp.eDisabled }
    protected enum Enum_chgFilterOp { none = (int)Enum_esRuleOp.eDisabled }
    protected enum Enum_RuleOp { DisableByManual = (int)Enum_esRuleOp.eDisabled, 已禁用 = (int)Enum_esRuleOp.eDisabled }
    protected enum CESEnum_RuleOp { disabled = (int)Enum_esRuleOp.eDisabled, Disabled = (int)Enum_esRuleOp.eDisabled }
    protected enum CESEnum_RuleType { WebApiWriter = (int)Enum_RuleType.eRuleWebApiWriter }
    /// <summary>The log entries of the procedure rules: the number of the action and, after it, of its text (added, updated, deleted; OK and failed).</summary>
    protected enum CESEnum_LogNo
    {
        App87000 = 87000, App87001, App87002, App87003, App87004, App87005, App87006, App87007, App87008, App87009, App87010, App87011
    }
    #endregion

    protected override void Init_()
    {
        SetMainTable("ES_Rules", "", "", "", "RtId,AppOrder", "");
        AddFldInMain("RuleId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInMain("RtId", ESDataTypes.String, "", "", 20);
        AddFldInMain("RuleName", ESDataTypes.String, "", "", 100);
        AddFldInMain("RuleDesc", ESDataTypes.String);
        AddFldInMain("RuleType", ESDataTypes.Integer);
        AddFldInMain("RuleSpec", ESDataTypes.String);
        AddFldInMain("AppOrder", ESDataTypes.Integer);
        AddFldInMain("Op", ESDataTypes.String, "", "", 50);
        AddFldInMain("FilterCond", ESDataTypes.String);
        AddFldInMain("DbType", ESDataTypes.Integer);
        AddFldInMain("TIds", ESDataTypes.String, "", "", 500);
        AddFldInMain("CreTime", ESDataTypes.DateTime);
        AddFldInMain("CreUId", ESDataTypes.Integer);
        AddFldInMain("CreUName", ESDataTypes.String, "", "", 50);
        AddFldInMain("UpdTime", ESDataTypes.DateTime);
        AddFldInMain("UpdUId", ESDataTypes.Integer);
        AddFldInMain("UpdUName", ESDataTypes.String, "", "", 50);
        AddFldInMain("Ver", ESDataTypes.Integer);
        AddFldInMain("UseIsNull", ESDataTypes.Integer);
        AddFldInMain("NotAddRcIdRel", ESDataTypes.Integer);
        AddFldInMain("RuleRemark", ESDataTypes.String, "", "", 2000);
        AddFldInMain("AppHide", ESDataTypes.Integer);
        AddFldInMain("AppMenu", ESDataTypes.Integer);
        AddFldInMain("AppVBA", ESDataTypes.Integer);
        // A rule name is unique within its template.
        MainTable.AddAk("RtId,RuleName", 0);

        // Only filtered on (GetAll by workflow task); written by the workflow, removed with the rule.
        AddSubTable("ES_WftRules", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_WftRules", "TId", ESDataTypes.Integer, "", "", 0, true);
        AddFldInSub("ES_WftRules", "RuleId", ESDataTypes.String, "", "", 20, true);
        AddFk("ES_WftRules", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    /// <summary>The rule of MainTable row 0 as a base rule (GetBO_), or the one SetBO_ stages.</summary>
    protected cRuleBase m_oBO;

    /// <summary>Reads the common settings of MainTable row 0 into m_oBO (null when no row is loaded).</summary>
    protected override void GetBO_()
    {
        m_oBO = null;
        if (MainTable.RecordNum == 0) return;
        cRuleBase x = new cRuleBase();
        _GetBO0(ref x, 0);
        m_oBO = x;
    }

    /// <summary>Stages m_oBO's common settings in MainTable row 0.</summary>
    protected override void SetBO_()
    {
        if (m_oBO != null) _SetBO0(m_oBO);
    }

    #region reading and writing the common columns
    /// <summary>
    /// Fills the common settings of x from MainTable row. The stored key (OldRuleId, OldRuleName)
    /// is always set; markStored also marks x as stored.
    /// </summary>
    protected void _GetBO0(ref cRuleBase x, int row, bool markStored = true)
    {
        BOTable t = MainTable;
        x.RuleId = t.GetFldValue<string>("RuleId", row) ?? "";
        x.RtId = t.GetFldValue<string>("RtId", row) ?? "";
        x.RuleName = t.GetFldValue<string>("RuleName", row) ?? "";
        x.RuleDesc = t.GetFldValue<string>("RuleDesc", row) ?? "";
        x.RuleType = (Enum_RuleType)t.GetFldValue<int>("RuleType", row);
        x.RuleSpec = t.GetFldValue<string>("RuleSpec", row) ?? "";
        x.AppOrder = t.GetFldValue<int>("AppOrder", row);
        x.Op = t.GetFldValue<string>("Op", row) ?? "";
        x.FilterCond = t.GetFldValue<string>("FilterCond", row) ?? "";
        x.DbType = (DBMSTypes)t.GetFldValue<int>("DbType", row);
        x.TIds = t.GetFldValue<string>("TIds", row) ?? "";
        x.Ver = t.GetFldValue<int>("Ver", row);
        x.UseIsNull = t.GetFldValue<int>("UseIsNull", row) != 0;
        x.NotAddRcIdRel = t.GetFldValue<int>("NotAddRcIdRel", row) != 0;
        x.RuleRemark = t.GetFldValue<string>("RuleRemark", row) ?? "";
        x.AppHide = t.GetFldValue<int>("AppHide", row) != 0;
        x.AppMenu = t.GetFldValue<int>("AppMenu", row) != 0;
        x.AppVBA = t.GetFldValue<int>("AppVBA", row) != 0;
        x.CreTime = t.GetFldValue<DateTime>("CreTime", row);
        x.CreUid = t.GetFldValue<int>("CreUId", row);
        x.CreUName = t.GetFldValue<string>("CreUName", row) ?? "";
        x.UpdTime = t.GetFldValue<DateTime>("UpdTime", row);
        x.UpdUid = t.GetFldValue<int>("UpdUId", row);
        x.UpdUName = t.GetFldValue<string>("UpdUName", row) ?? "";
        x.OldRuleId = x.RuleId;
        x.OldRuleName = x.RuleName;
        if (markStored) x.ExistsInDB = true;
    }

    /// <summary>Clears the staged values and writes the common settings of x to MainTable row 0, keyed by its stored id.</summary>
    protected void _SetBO0(cRuleBase x)
    {
        ClearValues();
        BOTable t = MainTable;
        t.SetFldValue("RuleId", x.RuleId, string.IsNullOrEmpty(x.OldRuleId) ? x.RuleId : x.OldRuleId, 0);
        t.SetFldValue("RtId", x.RtId);
        t.SetFldValue("RuleName", x.RuleName);
        t.SetFldValue("RuleDesc", x.RuleDesc);
        t.SetFldValue("RuleType", (int)x.RuleType);
        t.SetFldValue("RuleSpec", x.RuleSpec);
        t.SetFldValue("AppOrder", x.AppOrder);
        t.SetFldValue("Op", x.Op);
        t.SetFldValue("FilterCond", x.FilterCond);
        t.SetFldValue("DbType", (int)x.DbType);
        t.SetFldValue("TIds", x.TIds);
        t.SetFldValue("Ver", x.Ver);
        t.SetFldValue("UseIsNull", x.UseIsNull ? 1 : 0);
        t.SetFldValue("NotAddRcIdRel", x.NotAddRcIdRel ? 1 : 0);
        t.SetFldValue("RuleRemark", x.RuleRemark);
        t.SetFldValue("AppHide", x.AppHide ? 1 : 0);
        t.SetFldValue("AppMenu", x.AppMenu ? 1 : 0);
        t.SetFldValue("AppVBA", x.AppVBA ? 1 : 0);
        t.SetFldValue("CreTime", x.CreTime);
        t.SetFldValue("CreUId", x.CreUid);
        t.SetFldValue("CreUName", x.CreUName);
        t.SetFldValue("UpdTime", x.UpdTime);
        t.SetFldValue("UpdUId", x.UpdUid);
        t.SetFldValue("UpdUName", x.UpdUName);
    }

    /// <summary>
    /// Before a rule is added or updated: a new rule gets an id (unless it has one) and, without
    /// an order, the place after the template's last rule; a stored rule's version goes up.
    /// Both get the designer and time of this change.
    /// </summary>
    protected void PrepareSave_(ref cRuleBase x)
    {
        if (!x.ExistsInDB)
        {
            if (string.IsNullOrEmpty(x.RuleId))
                x.RuleId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRuleId, 1);
            if (x.AppOrder <= 0)
                x.AppOrder = MaxAppOrder_(x.RtId) + 1;
        }
        else
        {
            x.Ver++;
        }
        x.RefreshDesigner_(m_oConnState);
    }

    /// <summary>
    /// Checks a rule's assignments before its spec is compiled: there must be one, and each must
    /// name its field and an expression, a field at most once. A fault is left in x.ErrInfo (the
    /// callers check it after compiling).
    /// </summary>
    protected void CheckExprAndFill_(cRuleBase x, cURule_SetManner sets)
    {
        if (sets == null || sets.Count == 0)
        {
            x.SetErr(MsgKey("no_fill", x.RuleName), CESEnum_ErrType.Customed);
            return;
        }
        var seen = new HashSet<int>();
        foreach (CESType_URuleFill f in sets)
        {
            if (string.IsNullOrEmpty(f.FldName) || string.IsNullOrEmpty((f.Expr ?? "").Trim()))
                x.SetErr(MsgKey("empty_fill", x.RuleName, f.FldName), CESEnum_ErrType.Customed);
            else if (!seen.Add(f.FldIdDest))
                x.SetErr(MsgKey("not_unique", x.RuleName, f.FldName), CESEnum_ErrType.Customed);
        }
    }
    protected void _ProcessBdVars(cRuleBase x, cURule_SetManner sets) => CheckExprAndFill_(x, sets);

    private int MaxAppOrder_(string rtId)
    {
        cESParams p = new cESParams();
        DBHelper.SetCol(ref p, "RtId", rtId ?? "", ESDataTypes.String);
        using (IESRecordset rs = m_oDba.ExecQuery("select max(AppOrder) from ES_Rules where RtId=?", p))
        {
            if (rs == null) throw new ESDBException(m_oDba.errDescription);
            return rs.eof ? 0 : rs.get_fieldsInt(0);
        }
    }

    /// <summary>
    /// True when no other rule of x's template has its name; otherwise false with the clash in
    /// msg (and in ErrInfo).
    /// </summary>
    public bool CheckUnique(cRuleBase x, ref string msg)
    {
        msg = "";
        cESParams p = new cESParams();
        DBHelper.SetCol(ref p, "RtId", x.RtId ?? "", ESDataTypes.String);
        DBHelper.SetCol(ref p, "RuleName", x.RuleName ?? "", ESDataTypes.String);
        DBHelper.SetCol(ref p, "RuleId", string.IsNullOrEmpty(x.OldRuleId) ? x.RuleId ?? "" : x.OldRuleId, ESDataTypes.String);
        using (IESRecordset rs = m_oDba.ExecQuery("select count(*) from ES_Rules where RtId=? and RuleName=? and RuleId<>?", p))
        {
            if (rs == null)
            {
                SetErr(m_oDba.errDescription);
                msg = ErrDescription;
                return false;
            }
            if (rs.get_fieldsInt(0) == 0) return true;
        }
        SetErr(MsgKey("not_unique", "ES_Rules", "RtId,RuleName", x.RuleName), CESEnum_ErrType.Customed);
        msg = ErrDescription;
        return false;
    }
    #endregion

    #region selecting rules
    /// <summary>
    /// Puts the rule filter on MainTable (and, for a workflow task, on ES_WftRules, in which case
    /// mainOnly becomes false so that the read applies the sub-table filter). Op, SuperRuleType
    /// and ContainDisabled are applied to the rules read (see Matches_).
    /// </summary>
    protected void AssignFilter_(CESType_FilterRule filter, ref bool mainOnly)
    {
        SetList_("RtId", filter.rtIds);
        SetList_("RuleId", filter.Ids);
        SetList_("RuleName", filter.Names);
        if (!string.IsNullOrEmpty(filter.RuleType))
            MainTable.SetFilterIn("RuleType", string.Join(",", filter.RuleType.Split(',').Select(s => int.Parse(s.Trim()).ToString())));
        if (filter.SuperRuleType == 1 || filter.SuperRuleType == 2)
        {
            var types = Enum.GetValues(typeof(Enum_RuleType)).Cast<Enum_RuleType>()
                .Where(t => (int)t < 20 && s_queryTypes.Contains(t) == (filter.SuperRuleType == 1)).Select(t => ((int)t).ToString());
            // Both lists apply: a RuleType list is narrowed to the family.
            string family = string.Join(",", types);
            if (!string.IsNullOrEmpty(filter.RuleType))
                family = string.Join(",", filter.RuleType.Split(',').Select(s => s.Trim()).Where(s => family.Split(',').Contains(s)));
            MainTable.SetFilterIn("RuleType", family);
        }
        if (filter.wftId != 0)
        {
            SubTable("ES_WftRules").SetFilter("TId", filter.wftId);
            mainOnly = false;
        }
    }

    private void SetList_(string fld, string csv)
    {
        if (string.IsNullOrEmpty(csv)) return;
        MainTable.SetFilterIn(fld, csv);
    }

    /// <summary>Disabled rules (code 9 in Op) are left out unless asked for; an Op filter keeps rules whose Op list holds one of its codes.</summary>
    private static bool Matches_(cRuleBase r, CESType_FilterRule filter)
    {
        var ops = (r.Op ?? "").Split(',').Select(s => s.Trim()).Where(s => s != "").ToList();
        if (!filter.ContainDisabled && ops.Contains(((int)Enum_esRuleOp.eDisabled).ToString())) return false;
        if (string.IsNullOrEmpty(filter.Op)) return true;
        return filter.Op.Split(',').Select(s => s.Trim()).Any(ops.Contains);
    }

    /// <summary>The rules the filter selects, in template and application order, keyed by RuleId; null with the error set when they cannot be read.</summary>
    public cRules GetAll(CESType_FilterRule filter)
    {
        try
        {
            ClearValuesAndFilter();
            bool mainOnly = true;
            AssignFilter_(filter, ref mainOnly);
            if (!GetList(mainOnly, false, "RtId,AppOrder"))
                return null;
            cRules rules = new cRules();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                cRuleBase r = new cRuleBase();
                _GetBO0(ref r, i);
                if (Matches_(r, filter) && !rules.ContainsKey(r.RuleId))
                    rules.Add(r.RuleId, r);
            }
            ReadDestinations_(rules);
            return rules;
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }

    /// <summary>
    /// Gives the rules of the types that write to another template (new and deleted records, inserted
    /// and deleted details, Word documents) that template's RtId, kept in their type's table: the rule
    /// engine reads it from the base rule.
    /// </summary>
    private void ReadDestinations_(cRules rules)
    {
        if (rules.Count == 0) return;
        var p = new cESParams();
        var marks = new List<string>();
        foreach (cRuleBase r in rules)
        {
            marks.Add("?");
            DBHelper.SetCol(ref p, "RuleId", r.RuleId, ESDataTypes.String);
        }
        string dest = string.Join(" union all ", new[] { "ES_RuleNewCase", "ES_RuleDelCase", "ES_RuleInsDetail", "ES_RuleDelDetail", "ES_RuleNewWord" }
            .Select(t => "select RuleId, RtIdDest from " + t));
        using (IESRecordset rs = m_oDba.ExecQuery("select RuleId, RtIdDest from (" + dest + ") d where RuleId in (" + string.Join(",", marks) + ")", p))
        {
            if (rs == null) throw new ESDBException(m_oDba.errDescription);
            for (; !rs.eof; rs.MoveNext())
            {
                cRuleBase r = rules.Find(x => x.RuleId == rs.get_fieldsText(0));
                if (r != null) r.RtIdDest = rs.get_fieldsText(1);
            }
        }
    }

    /// <summary>The rules of template rtId that run when a record is deleted (code eDel in Op), for workflow task wftId when not 0.</summary>
    public cRules aos(string rtId, int wftId = 0, bool containDisabled = false)
    {
        return GetAll(new CESType_FilterRule
        {
            rtIds = rtId,
            wftId = wftId,
            Op = ((int)Enum_esRuleOp.eDel).ToString(),
            SuperRuleType = 2,
            ContainDisabled = containDisabled
        });
    }

    /// <summary>
    /// Brings rules read earlier up to date: a rule whose stored version differs gets the stored
    /// spec and version again (its execution condition comes from the spec).
    /// </summary>
    public void aow(cRules rules)
    {
        if (rules == null || rules.Count == 0) return;
        string ids = string.Join(",", rules.Select(r => r.RuleId));
        cESParams p = new cESParams();
        var marks = new List<string>();
        foreach (string id in ids.Split(','))
        {
            marks.Add("?");
            DBHelper.SetCol(ref p, "RuleId", id, ESDataTypes.String);
        }
        using (IESRecordset rs = m_oDba.ExecQuery("select RuleId, Ver, RuleSpec from ES_Rules where RuleId in (" + string.Join(",", marks) + ")", p))
        {
            if (rs == null) throw new ESDBException(m_oDba.errDescription);
            while (!rs.eof)
            {
                cRuleBase r = rules.Find(x => x.RuleId == rs.get_fieldsText(0));
                if (r != null && r.Ver != rs.get_fieldsInt(1))
                {
                    r.Ver = rs.get_fieldsInt(1);
                    r.RuleSpec = rs.get_fieldsText(2);
                }
                rs.MoveNext();
            }
        }
    }
    #endregion

    #region deleting rules
    /// <summary>
    /// Deletes the rules of the list (comma list of RuleIds), narrowed to template rtId and to the
    /// rule types ruleTypes (comma list of numbers) when given, with their rows in the detail
    /// tables this repository declares; inside the caller's transaction when joined.
    /// </summary>
    public bool DeleteByRuleIds(string ruleIds, string rtId = "", string ruleTypes = "")
    {
        if (string.IsNullOrEmpty(ruleIds)) return true;
        bool started = false;
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilterIn("RuleId", ruleIds);
            if (!string.IsNullOrEmpty(rtId)) MainTable.SetFilter("RtId", rtId);
            if (!string.IsNullOrEmpty(ruleTypes)) MainTable.SetFilterIn("RuleType", ruleTypes);
            BeginTrans(ref started);
            if (!Delete(true, false, true))
                return false;
            return CommitTrans(ref started);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(started);
        }
    }

    /// <summary>Deletes all rules of template rtId (with the detail rows this repository declares).</summary>
    public bool aou(string rtId)
    {
        if (string.IsNullOrEmpty(rtId)) return true;
        bool started = false;
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId);
            BeginTrans(ref started);
            if (!Delete(true, false, true))
                return false;
            return CommitTrans(ref started);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(started);
        }
    }
    #endregion
}
