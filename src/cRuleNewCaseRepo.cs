/*
 * Stores and loads new-case rules. Each rule is a main rule row handled by cRuleBaseRepo, plus one
 * ES_RuleNewCase row and one ES_URuleFillRt row per field assignment, all tied by RuleId. Init_
 * declares these sub tables, _GetBO turns loaded rows into a cRuleNewCase, and _SetBO writes one
 * back into the same buffers. Add and Update share one sequence: reset errors, validate, rebuild
 * the spec, copy into the tables, then save, log and commit inside a transaction that EndTrans
 * closes on every path. All methods share the table buffers, so each resets them
 * (ClearValuesAndFilter, or ClearValues inside _SetBO) before use.
 */
using System;
using System.Collections.Generic;

using System.Data;
using ObraVan;
using System.Xml;

/// <summary>
/// cRuleNewCaseRepo 摘要说明
/// </summary>
public class cRuleNewCaseRepo : cRuleBaseRepo
{
    public cRuleNewCaseRepo()
    {
    }

    protected override void Init_()
    {
        base.Init_();

        #region ES_RuleNewCase
        // One row per rule (One2One), tied to the main row through the RuleId foreign key declared
        // below; RuleId is limited to 20 characters.
        AddSubTable("ES_RuleNewCase", "ES_v_RuleNewCase",
            "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_RuleNewCase", "RuleId", ObraVan.ESDataTypes.eString, "", "", 20, true, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_RuleNewCase", "RtIdDest", ObraVan.ESDataTypes.eString,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_RuleNewCase", "FillerType", ObraVan.ESDataTypes.eInteger,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_RuleNewCase", "FillerRtfId", ObraVan.ESDataTypes.eInteger,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_RuleNewCase", "IfQuickOpen", ObraVan.ESDataTypes.eInteger,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_RuleNewCase", "AutoCommit", ObraVan.ESDataTypes.eInteger,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_RuleNewCase", "DistinctFromSelf", ObraVan.ESDataTypes.eInteger,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_RuleNewCase", "UpdTime", ObraVan.ESDataTypes.eDateTime,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        // RtNameDest, like the ES_URuleFillRt fields below that pass true as the ninth argument,
        // is never written by _SetBO; _GetBO reads all of them except RtfNo.
        AddFldInSub("ES_RuleNewCase", "RtNameDest", ObraVan.ESDataTypes.eString,
            "", "", 0, false, CESEnum_SysId.none, true/*显示*/, "",
            true, "", false, false, false);
        // Cascade is given as the first delete action here, and Delete filters only the main
        // table.
        AddFk("ES_RuleNewCase", "RuleId", "RuleId",
            BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        #endregion

        #region ES_URuleFillRt
        // One row per assignment (One2Many); RtfIdDest identifies the destination field and Expr
        // holds up to 3000 characters.
        AddSubTable("ES_URuleFillRt", "ES_v_URuleFillRt",
            "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_URuleFillRt", "RuleId", ObraVan.ESDataTypes.eString,
            "", "", 20, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_URuleFillRt", "RtfIdDest", ObraVan.ESDataTypes.eInteger,
            "", "", 0, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_URuleFillRt", "Expr", ObraVan.ESDataTypes.eString,
            "", "", 3000, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_URuleFillRt", "IfIndex", ObraVan.ESDataTypes.eInteger,
            "", "", 0, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFldInSub("ES_URuleFillRt", "FldName", ObraVan.ESDataTypes.eString,
            "", "", 0, false, CESEnum_SysId.none, true/*显示*/, "",
            true, "", false, false, false);
        AddFldInSub("ES_URuleFillRt", "BaseType", ObraVan.ESDataTypes.eInteger,
            "", "", 0, false, CESEnum_SysId.none, true/*显示*/, "",
            true, "", false, false, false);
        AddFldInSub("ES_URuleFillRt", "RttId", ObraVan.ESDataTypes.eInteger,
            "", "", 0, false, CESEnum_SysId.none, true/*显示*/, "",
            true, "", false, false, false);
        AddFldInSub("ES_URuleFillRt", "Style", ObraVan.ESDataTypes.eInteger,
            "", "", 0, false, CESEnum_SysId.none, true/*显示*/, "",
            true, "", false, false, false);
        AddFldInSub("ES_URuleFillRt", "RtfNo", ObraVan.ESDataTypes.eInteger,
            "", "", 0, false, CESEnum_SysId.none, true/*显示*/, "",
            true, "", false, false, false);
        AddFldInSub("ES_URuleFillRt", "UpdTime", ObraVan.ESDataTypes.eDateTime,
            "", "", 0, false, CESEnum_SysId.none, false, "",
            true, "", false, false, false);
        AddFk("ES_URuleFillRt", "RuleId", "RuleId",
            BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        #endregion

    }

    /// <summary>
    /// Only defers to the base; GetOne, GetList and _RefreshSpec_ call the private _GetBO below
    /// directly.
    /// </summary>
    protected override void GetBO_()
    {
        base.GetBO_();
    }

    /// <summary>
    /// Builds the rule from main-table row r (default 0, the first row), then scans every loaded
    /// sub-table row and keeps those whose RuleId equals the rule's. This lets one multi-row load
    /// from GetList or _RefreshSpec_ serve each rule in turn. ExistsInDB is set true, which makes
    /// _Translate route the rule to Update.
    /// </summary>
    private cRuleNewCase _GetBO(int r = 0)
    {
        cRuleNewCase o = new cRuleNewCase();
        o.ExistsInDB = true;
        cRuleBase consO = o;
        this._GetBO0(ref consO, r, false);
        BOTable tSub = null;

        #region ES_RuleNewCase
        tSub = SubTable("ES_RuleNewCase");
        for (int i = 0; i < tSub.RecordNum; i++)
        {
            // Flags are stored as integers and only 1 reads as true, so 0 or any other value gives
            // false; the loop stops at the first match because the relation is one-to-one.
            if (tSub.GetFldValue<string>("RuleId", i) != o.RuleId) { continue; }
            o.RtIdDest = tSub.GetFldValue<string>("RtIdDest", i);
            o.FillerType = tSub.GetFldValue<int>("FillerType", i);
            o.FillerRtfId = tSub.GetFldValue<int>("FillerRtfId", i);
            o.IfQuickOpen = (tSub.GetFldValue<int>("IfQuickOpen", i) == 1);
            o.AutoCommit = (tSub.GetFldValue<int>("AutoCommit", i) == 1);
            o.DistinctFromSelf = (tSub.GetFldValue<int>("DistinctFromSelf", i) == 1);
            o.RtNameDest = tSub.GetFldValue<string>("RtNameDest", i);
            break;
        }
        #endregion

        #region ES_URuleFillRt
        tSub = SubTable("ES_URuleFillRt");
        CESType_URuleFillRt cst = null;
        for (int i = 0; i < tSub.RecordNum; i++)
        {
            if (tSub.GetFldValue<string>("RuleId", i) != o.RuleId) { continue; }
            cst = new CESType_URuleFillRt();
            cst.RtfIdDest = tSub.GetFldValue<int>("RtfIdDest", i);
            cst.Expr = tSub.GetFldValue<string>("Expr", i);
            cst.IfIndex = (tSub.GetFldValue<int>("IfIndex", i) == 1);
            cst.FldName = tSub.GetFldValue<string>("FldName", i);
            cst.BaseType = (CESEnum_BaseType)tSub.GetFldValue<int>("BaseType", i);
            cst.RttId = tSub.GetFldValue<int>("RttId", i);
            cst.Style = (CESEnum_TabStyle)tSub.GetFldValue<int>("Style", i);
            // Each assignment is keyed by its destination field id as text, e.g. RtfIdDest 12
            // under key "12"; IfIndex is read as 1 = true, and BaseType and Style are cast from
            // stored integers.
            o.FillManner.Add(cst.RtfIdDest.ToString(), cst, cst.RtfIdDest);
        }
        #endregion

        return o;
    }

    /// <summary>
    /// Only defers to the base; Add and Update call _SetBO directly.
    /// </summary>
    protected override void SetBO_()
    {
        base.SetBO_();
    }

    /// <summary>
    /// Writes the rule from scratch. ClearValues drops whatever earlier loads left, _SetBO0 fills
    /// the main row, then row 0 of ES_RuleNewCase and row i of ES_URuleFillRt for the i-th
    /// assignment are filled.
    /// </summary>
    private void _SetBO(cRuleNewCase o)
    {
        ClearValues();
        this._SetBO0(o);

        int r = 0;
        BOTable tSub = null;

        #region ES_RuleNewCase
        tSub = SubTable("ES_RuleNewCase");
        tSub.SetFldValue("RuleId", o.RuleId, o.OrgRuleId, r);
        tSub.SetFldValue("RtIdDest", o.RtIdDest, r);
        tSub.SetFldValue("FillerType", o.FillerType, r);
        tSub.SetFldValue("FillerRtfId", o.FillerRtfId, r);
        // Booleans are written as 1 or 0, the form _GetBO reads back.
        tSub.SetFldValue("IfQuickOpen", o.IfQuickOpen ? 1 : 0, r);
        tSub.SetFldValue("AutoCommit", o.AutoCommit ? 1 : 0, r);
        tSub.SetFldValue("DistinctFromSelf", o.DistinctFromSelf ? 1 : 0, r);
        #endregion

        #region ES_URuleFillRt
        tSub = SubTable("ES_URuleFillRt");
        CESType_URuleFillRt cst = null;
        // Only RuleId, RtfIdDest, Expr and IfIndex are written per row; FldName, BaseType, RttId
        // and Style are only read in _GetBO.
        for (int i = 0; i < o.FillManner.Count; i++)
        {
            cst = o.FillManner.Item(i);
            tSub.SetFldValue("RuleId", o.RuleId, o.OrgRuleId, i);
            tSub.SetFldValue("RtfIdDest", cst.RtfIdDest, i);
            tSub.SetFldValue("Expr", cst.Expr, i);
            tSub.SetFldValue("IfIndex", cst.IfIndex ? 1 : 0, i);
        }
        #endregion
    }

    /// <summary>
    /// Checks the assignments of a new-case rule before its spec is compiled: there must be one,
    /// each names its field of the new record and an expression, a field at most once. A fault is
    /// left in o.ErrInfo.
    /// </summary>
    private void _CheckFillManner(cRuleNewCase o)
    {
        if (o.FillManner.Count == 0)
        {
            o.SetErr(MsgKey("no_fill", o.RuleName), CESEnum_ErrType.Customed);
            return;
        }
        // Tracks destination ids already counted. HashSet.Add returns false for a repeat, so ids
        // 12, 15, 12 report not_unique on the third entry. An entry with id 0 or an expression
        // that is empty after trimming reports empty_fill instead and is not counted.
        var seen = new HashSet<int>();
        foreach (CESType_URuleFillRt f in o.FillManner)
        {
            if (f.RtfIdDest == 0 || string.IsNullOrEmpty((f.Expr ?? "").Trim()))
                o.SetErr(MsgKey("empty_fill", o.RuleName, f.FldName), CESEnum_ErrType.Customed);
            else if (!seen.Add(f.RtfIdDest))
                o.SetErr(MsgKey("not_unique", o.RuleName, f.FldName), CESEnum_ErrType.Customed);
        }
    }

    /// <summary>
    /// 新增，如果名称重复，则返回错误
    /// </summary>
    /// <param name="o"></param>
    /// <param name="dba"></param>
    /// <returns></returns>
    public bool Add(ref cRuleNewCase o, IDBAccessor dba = null)
    {
        // bSP records whether BeginTrans opened a transaction; the finally block hands it to
        // EndTrans on every exit, including the early false return after the base save fails.
        bool bSP = false;

        try
        {
            // With a caller's accessor, the save joins that transaction instead of running alone.
            if (dba != null) { JoinTrans(dba); }

            // Cleared first so errors left from an earlier attempt on the same object cannot fail
            // this one.
            o.ErrInfo.Reset();

            //规则正确性检查
            cRuleBase c = o;
            PrepareSave_(ref c);

            // Validation and spec generation both run before HasError is checked, so faults from
            // either step are reported together, and no transaction is opened when any exist.
            _CheckFillManner(o);
            //获取相关内容，放入MainTable中
            o.RuleSpec = o._GenSpec(m_oConnState);

            if (o.ErrInfo.HasError())
            {
                SetErr(o.ErrInfo);
                return false;
            }

            // The buffers are filled before BeginTrans; only the save, the log entry and the
            // commit run inside the transaction.
            _SetBO(o);

            BeginTrans(ref bSP);

            if (!Add(false, "", true))
            {
                return false;
            }

            //生成日志
            int lt = 35843;
            string sLog = GetErrMsg(35844, o.RuleName);

            this.LogAction(lt, sLog,
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation,
                "", "", "");

            bool bRet = CommitTrans(ref bSP);

            // _AfterSave is reached only after a successful commit.
            if (bRet)
            {
                o._AfterSave();
            }

            return bRet;
        }
        catch (Exception ex)
        {
            // Any exception, including one from _SetBO or the base save, becomes a Customed error
            // and a false result; EndTrans still runs.
            SetErr("Error in cRuleNewCase.Add: " + ex.Message, CESEnum_ErrType.Customed);

            return false;
        }
        finally
        {
            EndTrans(bSP);
        }
    }

    /// <summary>
    /// 根据ID获取
    /// </summary>
    /// <param name="id"></param>
    /// <param name="getMoreInfo2Export"></param>
    /// <returns></returns>
    public cRuleNewCase GetOne(string id, bool getMoreInfo2Export = false)
    {
        // Filters are cleared first so that a RuleName or RtId filter left by the other overload
        // cannot narrow this lookup by id.
        ClearValuesAndFilter();
        this.MainTable.SetFilter("RuleId", id);

        if (!GetOne(false))
        {
            return null;
        }

        cRuleNewCase cr = _GetBO();

        // Fills table and field names for the filler and each assignment from ES_v_Rtfs; a failed
        // read there throws, and GetOne does not catch it.
        if (getMoreInfo2Export)
        {
            _GetMoreInfo2Export(ref cr);
        }

        return cr;
    }

    /// <summary>
    /// 根据名称、日期类型获取一个
    /// </summary>
    /// <param name="name"></param>
    /// <param name="rtId"></param>
    /// <returns></returns>
    public cRuleNewCase GetOne(string name, string rtId)
    {
        // Looks a rule up by name together with RtId; export details are not loaded here.
        ClearValuesAndFilter();
        this.MainTable.SetFilter("RuleName", name);
        this.MainTable.SetFilter("RtId", rtId);

        if (!GetOne(false))
        {
            return null;
        }

        return _GetBO();
    }

    public bool Delete(string ruleId)
    {
        bool bSP = false;

        try
        {
            // Only the main table is filtered. The log message carries ruleId because no rule
            // object is loaded.
            ClearValuesAndFilter();
            this.MainTable.SetFilter("RuleId", ruleId);

            BeginTrans(ref bSP);
            if (!Delete(true))
            {
                return false;
            }

            //生成日志
            int lt = 35845;
            string sLog = GetErrMsg(35846, ruleId);

            this.LogAction(lt, sLog,
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation,
                "", "", "");

            bool bRet = CommitTrans(ref bSP);

            return bRet;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleNewCase.Delete: " + ex.Message, CESEnum_ErrType.Customed);

            return false;
        }
        finally
        {
            EndTrans(bSP);
        }
    }

    public bool Update(ref cRuleNewCase o, IDBAccessor dba = null,
        string replaceDtName = "", string replaceFldNames = "")
    {
        bool bSP = false;

        try
        {
            if (dba != null) { JoinTrans(dba); }

            o.ErrInfo.Reset();

            //规则正确性检查
            cRuleBase c = o;
            PrepareSave_(ref c);

            // Same checks as Add. replaceDtName and replaceFldNames then reach the spec build, so
            // a rule can be recompiled against renamed tables or fields.
            _CheckFillManner(o);

            //获取相关内容，放入MainTable中
            o.RuleSpec = o._GenSpec(m_oConnState, replaceDtName, replaceFldNames);

            if (o.ErrInfo.HasError())
            {
                SetErr(o.ErrInfo);
                return false;
            }

            _SetBO(o);

            BeginTrans(ref bSP);

            if (!Update(false))
            {
                return false;
            }

            //生成日志
            int lt = 35847;
            string sLog = GetErrMsg(35848, o.RuleName);

            this.LogAction(lt, sLog,
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation,
                "", "", "");

            bool bRet = CommitTrans(ref bSP);

            if (bRet)
            {
                o._AfterSave();
            }

            return bRet;

        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleNewCase.Update: " + ex.Message, CESEnum_ErrType.Customed);

            return false;
        }
        finally
        {
            EndTrans(bSP);
        }
    }

    /// <summary>
    /// 由于所选临床表的字段发生更新，需改新主动完成数据规则的specification
    /// </summary>
    /// <param name="rtId">规则ID，逗号分隔</param>
    /// <returns></returns>
    // The name the facade calls it by after tables or fields were renamed.
    internal bool asf(string ids, string replaceDtName = "", string replaceFldNames = "") => _RefreshSpec_(ids, replaceDtName, replaceFldNames);

    /// <summary>
    /// Recompiles the stored spec of each listed new-case rule; an empty id list means nothing to
    /// do and succeeds.
    /// </summary>
    internal bool _RefreshSpec_(string rtId,
        string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(rtId))
        {
            return true;
        }

        try
        {
            ClearValuesAndFilter();
            // The first id opens an "in" filter and the rest are appended, so "a,b,c" selects
            // RuleId a, b or c; the RuleType filter then skips ids of other rule kinds.
            string[] rta = rtId.Split(',');
            this.MainTable.SetFilter("RuleId", rta[0], "in");
            for (int i = 1; i < rta.Length; i++)
            {
                this.MainTable.AddValue2Filter("RuleId", rta[i]);
            }

            this.MainTable.SetFilter("RuleType", (int)Enum_RuleType.eRuleNewCase);

            if (!GetList(true, false))
            {
                return false;
            }

            cRuleNewCase o = null;
            List<cRuleNewCase> rc = new List<cRuleNewCase>();
            // All rules are built before any update, because each Update runs _SetBO, whose
            // ClearValues would wipe rows not yet read.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                o = _GetBO(i);
                rc.Add(o);
            }

            // Each Update commits on its own because no accessor is passed; the loop stops at the
            // first failure, and rules already committed are not rolled back here.
            for (int i = 0; i < rc.Count; i++)
            {
                o = rc[i];
                if (!Update(ref o, null, replaceDtName, replaceFldNames))
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleNewCase.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    public cRuleNewCases GetList(string ruleIds, bool containDisabled = false)
    {
        try
        {
            ClearValuesAndFilter();
            // ruleIds goes to SetFilterIn as given. Unless containDisabled is set, rules whose Op
            // matches the Disabled value are excluded by a "not like" filter.
            this.MainTable.SetFilterIn("RuleId", ruleIds);
            if (!containDisabled)
            {
                this.MainTable.SetFilter("Op", ((int)CESEnum_RuleOp.Disabled).ToString(), "not like");
            }

            // Null, here or from the catch, signals failure; otherwise each loaded main row
            // becomes one rule.
            if (!GetList(true, false))
            {
                return null;
            }

            cRuleNewCases crs = new cRuleNewCases();

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                crs.Add(_GetBO(i));
            }

            return crs;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleNewCaseRepo.GetList:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 获取导出的更多信息
    /// </summary>
    /// <param name="rule"></param>
    private void _GetMoreInfo2Export(ref cRuleNewCase rule)
    {
        // Collects the filler field id (skipped when 0) and every destination field id into one
        // comma list, e.g. filler 7 with assignments 12 and 15 gives 7,12,15; when the list is
        // empty, no query is made.
        string rtfIds = "";
        if (rule.FillerRtfId != 0)
        {
            Pubfunc.f_appItemToList(rule.FillerRtfId.ToString(), ref rtfIds, ",", false);
        }
        foreach (CESType_URuleFillRt cst in rule.FillManner)
        {
            Pubfunc.f_appItemToList(cst.RtfIdDest.ToString(), ref rtfIds, ",", false);
        }
        if (string.IsNullOrEmpty(rtfIds))
        {
            return;
        }

        // A standalone BOTable on the repository's connection reads RtfId, DtName and FldName from
        // the ES_v_Rtfs view; a failed read is thrown, not returned.
        BOTable t = new BOTable();
        t.Connect(m_oDba);
        t.SetTableName("ES_v_Rtfs");
        t.AddField("RtfId", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true,
            "", 0, "", "", false, false, true, true, "", false, false);
        t.AddField("DtName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true,
            "", 0, "", "", false, false, true, true, "", false, false);
        t.AddField("FldName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true,
            "", 0, "", "", false, false, true, true, "", false, false);
        t.SetFilterIn("RtfId", rtfIds);

        if (!t.GetList(false))
        {
            ThrowError(t.ErrInfo);
        }
        if (t.RecordNum == 0)
        {
            return;
        }

        int rtfId = 0;
        string dtName = "";
        string fldName = "";
        for (int i = 0; i < t.RecordNum; i++)
        {
            rtfId = t.GetFldValue<int>("RtfId", i);
            dtName = t.GetFldText("DtName", i);
            fldName = t.GetFldText("FldName", i);
            // One row can serve both the filler and an assignment; only the first assignment with
            // that id gets the table name.
            if (rule.FillerRtfId == rtfId)
            {
                rule.FillerFldName = fldName;
                rule.FillerDtName = dtName;
            }
            foreach (CESType_URuleFillRt cst in rule.FillManner)
            {
                if (cst.RtfIdDest == rtfId)
                {
                    cst.DtName = dtName;
                    break;
                }
            }
        }

    }

    /// <summary>
    /// Imports one rule element. With updId, the stored rule is loaded and overwritten; otherwise a
    /// new rule gets rtId. Attributes are copied, names are resolved to ids, and the rule is saved
    /// through Update or Add. Returns null when the stored rule is missing or the save fails.
    /// </summary>
    internal cRuleBase _Translate(XmlElement rule, string rtId, string updId = "")
    {
        cRuleNewCase cr = new cRuleNewCase();
        cr.RtId = rtId;

        if (!string.IsNullOrEmpty(updId))
        {
            cr = GetOne(updId);
            if (cr == null)
            {
                return null;
            }
        }

        cr.RuleName = Pubfunc.getNodeAttr(rule, "RuleName", "");
        cr.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(rule, "RuleType", 0);
        cr.FilterCond = Pubfunc.getNodeAttr(rule, "FilterCond", "");
        cr.Op = Pubfunc.getNodeAttr(rule, "Op", "");
        cr.AppOrder = Pubfunc.getNodeAttr(rule, "AppOrder", 0);
        cr.DbType = (DBMSTypes)Pubfunc.getNodeAttr(rule, "DBType", 0);
        // Integer flags in the XML count as true when nonzero, e.g. AppHide="2" is true.
        cr.AppHide = (Pubfunc.getNodeAttr(rule, "AppHide", 0) == 0) ? false : true;
        cr.AppMenu = (Pubfunc.getNodeAttr(rule, "AppMenu", 0) == 0) ? false : true;
        cr.AppVBA = (Pubfunc.getNodeAttr(rule, "AppVBA", 0) == 0) ? false : true;
        cr.UseIsNull = (Pubfunc.getNodeAttr(rule, "UseIsNull", 0) == 0) ? false : true;

        cr.RtNameDest = Pubfunc.getNodeAttr(rule, "RtNameDest", "");
        cTmpRepo tr = new cTmpRepo();
        tr.Connect(m_oDba);
        // The destination table is found by its name, RtNameDest, not read as an id.
        cr.RtIdDest = tr.GetRtId4RtNameAuto(cr.RtNameDest);
        cr.FillerType = Pubfunc.getNodeAttr(rule, "FillerType", 0);
        cr.IfQuickOpen = (Pubfunc.getNodeAttr(rule, "IfQuickOpen", 0) == 0) ? false : true;
        cr.AutoCommit = (Pubfunc.getNodeAttr(rule, "AutoCommit", 0) == 0) ? false : true;
        cr.FillerFldName = Pubfunc.getNodeAttr(rule, "rtfName", "");
        cr.RuleRemark = Pubfunc.getNodeAttr(rule, "RuleRemark", "");
        cr.ReSave = (Pubfunc.getNodeAttr(rule, "ReSave", 0) == 0) ? false : true;

        ESRtFieldRepo dr = new ESRtFieldRepo();
        dr.Connect(m_oDba);
        int rtfId = 0;
        // The filler field, named by rtfName and DTName, is resolved within the rtId argument;
        // without rtfName, FillerRtfId keeps its current value.
        if (!string.IsNullOrEmpty(cr.FillerFldName))
        {
            rtfId = dr.GetRtfId4(
                Pubfunc.getNodeAttr(rule, "DTName", ""),
                cr.FillerFldName, rtId);
            cr.FillerRtfId = rtfId;
        }
        cr.DistinctFromSelf = (Pubfunc.getNodeAttr(rule, "DistinctFromSelf", 0) == 0) ? false : true;

        // Existing assignments are cleared and replaced by the imported ones, resolved in the
        // destination table. An item whose table and field give id 0 is dropped; if none remain,
        // the check in Add or Update reports no_fill.
        XmlElement manners = (XmlElement)rule.SelectSingleNode("Manners");
        string fldName = "";
        cr.FillManner.Clear();
        foreach (XmlElement item in manners.ChildNodes)
        {
            fldName = Pubfunc.getNodeAttr(item, "FldName", "");
            rtfId = dr.GetRtfId4(
                Pubfunc.getNodeAttr(item, "DTName", ""),
                fldName, cr.RtIdDest);
            if (rtfId != 0)
            {
                cr.FillManner.Add(rtfId, fldName,
                    Pubfunc.getNodeAttr(item, "expr", ""),
                    (Pubfunc.getNodeAttr(item, "ifIndex", 0) == 0) ? false : true,
                    (CESEnum_BaseType)Pubfunc.getNodeAttr(item, "BaseType", 0));
            }
        }
        // Both descriptions are rebuilt after the assignments change and before the save.
        cr.FillManner.MakeDesc();

        cr.MakeDesc();

        bool bRes = false;
        // A rule loaded through GetOne carries ExistsInDB from _GetBO and is updated; a new object
        // is added.
        if (cr.ExistsInDB)
        {
            bRes = Update(ref cr);
        }
        else
        {
            bRes = Add(ref cr);
        }
        if (!bRes)
        {
            return null;
        }

        return cr;
    }


}
