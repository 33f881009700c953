/*
 * Maps rule-procedure objects (cRuleProcedure) to and from the ES_Rules main table and its
 * sub-tables, and wraps the loads and saves with filters, transactions and action logging. Init_
 * registers the schema once; _GetBO turns a loaded main-table row, plus the matching sub-table
 * rows, into an object, and _SetBO writes an object back into the row buffers before base.Add or
 * base.Update persists them. Every public method shares the same MainTable and sub-table buffers,
 * so each one clears values or filters before it starts, and any step that reloads the buffers
 * must run before _SetBO. GetSqlObjectInfo reads SQL Server catalog views to fill a rule's
 * parameters and result columns. ImportRule builds a rule from XML and saves it through Add or
 * Update.
 */
using System;
using System.Text;
using System.Data;
using ObraVan;
using System.Xml;

/// <summary>
/// table:ES_Rules
/// </summary>
public class cRuleProceduresRepo : cRuleBaseRepo
{
    /// <summary>
    /// Init_ must run before any query or save, because every other method reads and writes fields
    /// by the names it registers.
    /// </summary>
    public cRuleProceduresRepo()
    {
        Init_();
    }
    /// <summary>
    /// The main-table fields come first, then five groups of sub-tables, each tied back to the rule
    /// through RuleId. In the main block, every field passed false in the eighth argument is
    /// written to the main row by _SetBO, and every field passed true is not. ProcedureName and the
    /// fields after it are instead written to the ES_RuleProcedure sub-table or are only read, so a
    /// new persisted setting needs an entry in both places.
    /// </summary>
    protected override void Init_()
    {
        // Registers ES_Rules together with ES_v_RuleProcedure and the column list RtId,AppOrder.
        // _GetBO reads columns such as ProcedureName and RecordsetCols from the main table even
        // though they are stored in ES_RuleProcedure.
        base.SetMainTable("ES_Rules", "ES_v_RuleProcedure", "", "", "RtId,AppOrder", "");

        // MainTable;
        base.AddFldInMain("RuleId", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("RtId", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("RuleName", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("RuleDesc", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("RuleType", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("RuleSpec", ObraVan.ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("AppOrder", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("Op", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("FilterCond", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("TIds", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("CreTime", ObraVan.ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("CreUId", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("CreUName", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("UpdTime", ObraVan.ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("UpdUId", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("UpdUName", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("Ver", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("UseIsNull", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        base.AddFldInMain("RuleRemark", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true);

        // These three fields are read by _GetBO into SqlObjectInfo, but _SetBO writes them only to
        // the ES_RuleProcedure row.
        base.AddFldInMain("ProcedureName", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true);
        base.AddFldInMain("SqlObjectType", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true);
        base.AddFldInMain("RecordsetCols", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true);

        //2020-11-26
        base.AddFldInMain("RttIdDest", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true);
        // SDts is read into the rule's Dts property, and _SetBO writes Dts back to the SDts column
        // of ES_RuleProcedure rather than to the main row.
        base.AddFldInMain("SDts", ObraVan.ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true);
        base.AddFldInMain("JoinCond", ObraVan.ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true);
        // AppHide, AppMenu and AppVBA are passed false here, and _SetBO writes them straight into
        // the main row as 1 or 0.
        base.AddFldInMain("AppHide", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false);
        base.AddFldInMain("AppMenu", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false);
        base.AddFldInMain("AppVBA", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false);

        //2021-06-15
        base.AddFldInMain("IfClearDataFld", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true);
        // The four fill-manner flags are read from the main row as booleans, where any nonzero
        // value counts as true, and are written to ES_RuleProcedure.
        base.AddFldInMain("IfDelRow", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true);
        base.AddFldInMain("FillIfNotMatch", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true);
        base.AddFldInMain("FillAtTop", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true);
        // 2021-06-17 目标表名称以前未存。
        this.AddFldInMain("DtName", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true);

        //2022-02-26
        this.AddFldInMain("Style", ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true);

        // 2022-06-24;(8);规则执行时间可设置、使用规则条件函数：
        this.AddFldInMain("HInterval", ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true);
        // The scheduling and condition fields follow the same split: they are read from the main
        // row, and _SetBO writes them to ES_RuleProcedure.
        this.AddFldInMain("IntervalUnit", ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("StartCondText", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("StartCondSpec", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("StopCondText", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("StopCondSpec", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("StopCondJudgeAt", ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true);

        // The pair RtId,RuleName is registered as a key on the main table; GetOne(name, rtId)
        // looks a rule up by this same pair.
        MainTable.AddAk("RtId,RuleName", 0);

        #region ; ESRuleProcedure;

        // This One2One sub-table carries the procedure-specific columns of a rule; _SetBO fills
        // only its row 0, keyed by RuleId.
        base.AddSubTable("ES_RuleProcedure", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        base.AddFldInSub("ES_RuleProcedure", "RuleId", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "RttIdDest", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "SDts", ObraVan.ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "JoinCond", ObraVan.ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", true);
        // 2022-06-24;(8);规则执行时间可设置、使用规则条件函数：
        base.AddFldInSub("ES_RuleProcedure", "HInterval", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "IntervalUnit", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "StartCondText", ObraVan.ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "StartCondSpec", ObraVan.ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "StopCondText", ObraVan.ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "StopCondSpec", ObraVan.ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "StopCondJudgeAt", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);

        base.AddFldInSub("ES_RuleProcedure", "ProcedureName", ESDataTypes.dt_string, "", "", 500, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "SqlObjectType", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "RecordsetCols", ESDataTypes.dt_string, "", "", 4000, false, CESEnum_SysId.none, false, "", true);

        //2021-06-15
        base.AddFldInSub("ES_RuleProcedure", "IfClearDataFld", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "IfDelRow", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "FillIfNotMatch", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedure", "FillAtTop", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        //2021-06-16
        base.AddFldInSub("ES_RuleProcedure", "UpdTime", ObraVan.ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);

        // Each sub-table is linked to the main table on RuleId, with Enum_DelAction.cascade as the
        // first delete action.
        base.AddFk("ES_RuleProcedure", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        #endregion ~; ESRuleProcedure;
        #region ; ESRuleProcedureParam;

        // This One2Many table holds one row per procedure parameter and is read through
        // ES_v_RuleProcedureParam, with Num passed as the last argument; _SetSubTable_ParamSet
        // reads it back.
        base.AddSubTable("ES_RuleProcedureParam", "ES_v_RuleProcedureParam", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "Num");
        base.AddFldInSub("ES_RuleProcedureParam", "RuleId", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedureParam", "Name", ESDataTypes.dt_string, "", "", 100, true, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedureParam", "DataType", ESDataTypes.dt_string, "", "", 100, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedureParam", "L", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedureParam", "D", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedureParam", "IsOutput", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedureParam", "InputExpr", ESDataTypes.dt_string, "", "", 4000, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedureParam", "Num", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedureParam", "RtfIdDest", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleProcedureParam", "UpdTime", ObraVan.ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);

        // FldName and BaseType are passed true and only read: _SetSubTable_ParamSet copies them
        // into each parameter's FillItem, but _SetBO never writes them.
        base.AddFldInSub("ES_RuleProcedureParam", "FldName", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true, "", true);
        base.AddFldInSub("ES_RuleProcedureParam", "BaseType", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true, "", true);

        base.AddFk("ES_RuleProcedureParam", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        #endregion ~; ESRuleProcedureParam;
        #region ; ESRuleFill;

        // This table holds one row per fill item, read through ES_v_RuleFill. _SetBO writes
        // RuleId, RtfIdDest, Expr, Op, Num and Locked.
        base.AddSubTable("ES_RuleFill", "ES_v_RuleFill", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "Num");
        base.AddFldInSub("ES_RuleFill", "RuleId", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleFill", "RtfIdDest", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleFill", "Expr", ESDataTypes.dt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 5000, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleFill", "Op", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleFill", "Num", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleFill", "Locked", ObraVan.ESDataTypes.dt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleFill", "UpdTime", ObraVan.ESDataTypes.dt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);

        // FldName, BaseType, HeadMark, SheetId and SpecialBaseType are read into fill items by
        // _SetSubTable_FillManner and are not written by _SetBO.
        base.AddFldInSub("ES_RuleFill", "FldName", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true, "", true);
        base.AddFldInSub("ES_RuleFill", "BaseType", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true, "", true);
        base.AddFldInSub("ES_RuleFill", "HeadMark", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true, "", true);
        // 2021-05-20 
        base.AddFldInSub("ES_RuleFill", "SheetId", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true, "", true);
        // 2021-09-27
        base.AddFldInSub("ES_RuleFill", "SpecialBaseType", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, true, "", true);
        
        base.AddFk("ES_RuleFill", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        #endregion ~; ESRuleFill;
        #region ; ESRuleWftLimit;

        // Links a rule to TId values. _SetBO builds its rows from the comma list WftIds, and
        // _SetSubTable_ProBO rebuilds WftIds and WftNames from them, with TName read through
        // ES_v_WftRules.
        base.AddSubTable("ES_WftRules", "ES_v_WftRules", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        base.AddFldInSub("ES_WftRules", "RuleId", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_WftRules", "TId", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);

        base.AddFldInSub("ES_WftRules", "TName", ESDataTypes.dt_string, "", "", 0, false, CESEnum_SysId.none, true, "", true);
        base.AddFldInSub("ES_WftRules", "UpdTime", ObraVan.ESDataTypes.dt_datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true);

        base.AddFk("ES_WftRules", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        #endregion ~; ESRuleWftLimit;
        #region ; ESRuleRelation;

        // The four relation tables below are written by _SetBO from the comma lists in the rule's
        // Rela property; _GetBO does not read them back.
        base.AddSubTable("ES_RuleRel_Dt", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        base.AddFldInSub("ES_RuleRel_Dt", "RuleId", ObraVan.ESDataTypes.dt_string, "", "", 20, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleRel_Dt", "DtId", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleRel_Dt", "UpdTime", ObraVan.ESDataTypes.dt_datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFk("ES_RuleRel_Dt", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        base.AddSubTable("ES_RuleRel_DtFld", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        base.AddFldInSub("ES_RuleRel_DtFld", "RuleId", ObraVan.ESDataTypes.dt_string, "", "", 20, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleRel_DtFld", "FldId", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleRel_DtFld", "UpdTime", ObraVan.ESDataTypes.dt_datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFk("ES_RuleRel_DtFld", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        base.AddSubTable("ES_RuleRel_Rtts", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        base.AddFldInSub("ES_RuleRel_Rtts", "RuleId", ObraVan.ESDataTypes.dt_string, "", "", 20, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleRel_Rtts", "RttId", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleRel_Rtts", "UpdTime", ObraVan.ESDataTypes.dt_datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFk("ES_RuleRel_Rtts", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        base.AddSubTable("ES_RuleRel_Rtfs", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        base.AddFldInSub("ES_RuleRel_Rtfs", "RuleId", ObraVan.ESDataTypes.dt_string, "", "", 20, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleRel_Rtfs", "RtfId", ObraVan.ESDataTypes.dt_int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFldInSub("ES_RuleRel_Rtfs", "UpdTime", ObraVan.ESDataTypes.dt_datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        base.AddFk("ES_RuleRel_Rtfs", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        #endregion ~; ESRuleRelation;
    }
    /// <summary>
    /// This repository has no parameterless load; callers use _GetBO with a row index instead.
    /// </summary>
    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Builds a rule from row index of the main table after a GetOne or GetList has filled the
    /// buffers; index 0 is the single row left by GetOne. ExistsInDB is set true here, which is the
    /// flag ImportRule checks to choose Update over Add. RuleId_0 and RuleName_0 keep the loaded
    /// values, and _SetBO later passes them alongside the current values.
    /// </summary>
    protected cRuleProcedure _GetBO(int index = 0)
    {
        cRuleProcedure entity = new cRuleProcedure();

        entity.ExistsInDB = true;
        entity.RuleId = MainTable.GetFldValue<string>("RuleId",index);
        entity.RuleId_0 = entity.RuleId;
        entity.RtId = MainTable.GetFldValue<string>("RtId", index);
        entity.RuleName = MainTable.GetFldValue<string>("RuleName", index);
        entity.RuleName_0 = entity.RuleName;
        entity.RuleDesc = MainTable.GetFldValue<string>("RuleDesc", index);
        // The stored integer is cast to Enum_RuleType without a range check, so an unknown value
        // still produces an enum value.
        entity.RuleType = (Enum_RuleType)MainTable.GetFldValue<int>("RuleType", index);
        entity.RuleSpec = MainTable.GetFldValue<string>("RuleSpec", index);
        entity.AppOrder = MainTable.GetFldValue<int>("AppOrder", index);
        entity.Op = MainTable.GetFldValue<string>("Op", index);
        entity.FilterCond = MainTable.GetFldValue<string>("FilterCond", index);
        // This value from TIds is overwritten by _SetSubTable_ProBO below with the list rebuilt
        // from the ES_WftRules rows.
        entity.WftIds = MainTable.GetFldValue<string>("TIds", index);
        entity.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
        entity.CreUid = MainTable.GetFldValue<int>("CreUId", index);
        entity.CreUName = MainTable.GetFldValue<string>("CreUName", index);
        entity.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
        entity.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
        entity.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
        entity.Ver = MainTable.GetFldValue<int>("Ver", index);
        // UseIsNull treats any nonzero value as true, while AppHide, AppVBA and AppMenu need
        // exactly 1; a stored 2 would give UseIsNull true but AppHide false.
        entity.UseIsNull = (MainTable.GetFldValue<int>("UseIsNull", index) == 0) ? false : true;
        entity.Dts = MainTable.GetFldValue<string>("SDts", index);
        entity.JoinCond = MainTable.GetFldValue<string>("JoinCond", index);
        entity.AppHide = MainTable.GetFldValue<int>("AppHide", index) == 1;
        entity.AppVBA = MainTable.GetFldValue<int>("AppVBA", index) == 1;
        entity.AppMenu = MainTable.GetFldValue<int>("AppMenu", index) == 1;
        // 2022-06-24;(8);规则执行时间可设置、使用规则条件函数：
        entity.HInterval = MainTable.GetFldValue<int>("HInterval", index);
        entity.IntervalUnit = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("IntervalUnit", index);
        entity.StartCondText = MainTable.GetFldValue<string>("StartCondText", index);
        entity.StartCondSpec = MainTable.GetFldValue<string>("StartCondSpec", index);
        entity.StopCondText = MainTable.GetFldValue<string>("StopCondText", index);
        entity.StopCondSpec = MainTable.GetFldValue<string>("StopCondSpec", index);
        entity.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)MainTable.GetFldValue<int>("StopCondJudgeAt", index);

        entity.RuleRemark = MainTable.GetFldValue<string>("RuleRemark", index);
        // The SqlObjectInfo parts are read from the main row even though _SetBO stores them in
        // ES_RuleProcedure.
        entity.SqlObjectInfo.Name = MainTable.GetFldValue<string>("ProcedureName", index);
        entity.SqlObjectInfo.Type = (Enum_SqlObjectType)MainTable.GetFldValue<int>("SqlObjectType", index);
        entity.SqlObjectInfo.RecordsetCols = MainTable.GetFldValue<string>("RecordsetCols", index);

        entity.RttIdDest = MainTable.GetFldValue<int>("RttIdDest", index);
        // 2021-06-17;目标表名称以前未存。
        entity.DtNameDest = MainTable.GetFldValue<string>("DtName", index);
        entity.DestTabStyle = (CESEnum_TabStyle)MainTable.GetFldValue<int>("Style", index);

        // Any nonzero value maps to true for these four flags; _SetBO writes them back as 1 or 0.
        entity.FillManner.IfClearDataFld = (MainTable.GetFldValue<int>("IfClearDataFld", index) == 0) ? false : true;
        entity.FillManner.IfDelRow = (MainTable.GetFldValue<int>("IfDelRow", index) == 0) ? false : true;
        entity.FillManner.FillIfNotMatch = (MainTable.GetFldValue<int>("FillIfNotMatch", index) == 0) ? false : true;
        entity.FillManner.FillAtTop = (MainTable.GetFldValue<int>("FillAtTop", index) == 0) ? false : true;

        // Each helper scans its whole sub-table and keeps only the rows whose RuleId matches,
        // because after GetList the buffers hold the rows of every loaded rule.
        _SetSubTable_ProBO(ref entity);
        _SetSubTable_ParamSet(ref entity);
        _SetSubTable_FillManner(ref entity);

        return entity;
    }
    /// <summary>
    /// Rebuilds WftIds and WftNames as parallel comma lists from the matching ES_WftRules rows. For
    /// example, rows with TId 3 and 7 first give ",3,7", and the leading comma is then cut to give
    /// "3,7". With no matching rows, both lists become empty.
    /// </summary>
    private void _SetSubTable_ProBO(ref cRuleProcedure proBO)
    {
        string tmpRttIds = "";
        string tmpRttNames = "";
        BOTable tabWft = SubTable("ES_WftRules");
        for (int j = 0; j < tabWft.RecordNum; j++)
        {
            // The comparison uses the text of RuleId, so a row is kept only when its text equals
            // the rule's RuleId exactly.
            if (tabWft.GetFldText("RuleId", j) != proBO.RuleId) continue;

            tmpRttIds = tmpRttIds + "," + tabWft.GetFldText("TId", j);
            tmpRttNames = tmpRttNames + "," + tabWft.GetFldText("TName", j);
        }
        // Both lists gain one leading comma per row in the same loop, so checking only the id list
        // is enough to know that the name list also starts with a comma.
        if (!string.IsNullOrEmpty(tmpRttIds))
        {
            tmpRttIds = tmpRttIds.Substring(1);
            tmpRttNames = tmpRttNames.Substring(1);
        }
        proBO.WftIds = tmpRttIds;
        proBO.WftNames = tmpRttNames;
    }
    /// <summary>
    /// Fills the rule's FillManner from the ES_RuleFill rows of this rule, in buffer order, then
    /// builds its description once all items are in.
    /// </summary>
    private void _SetSubTable_FillManner(ref cRuleProcedure proBO)
    {
        BOTable tab = SubTable("ES_RuleFill");
        int rtf;
        ESRuleQry_FillItem itm;
        for (rtf = 0; rtf < tab.RecordNum; rtf++)
        {
            if (tab.GetFldText("RuleId", rtf) != proBO.RuleId) continue;
            itm = new ESRuleQry_FillItem();
            itm.RtfIdDest = tab.GetFldValue<int>("RtfIdDest", rtf);
            itm.Expr = tab.GetFldValue<string>("Expr", rtf);
            itm.Op = (Enum_RuleFillOp)tab.GetFldValue<int>("Op", rtf);
            itm.Num = tab.GetFldValue<int>("Num", rtf);
            itm.FldName = tab.GetFldValue<string>("FldName", rtf);
            itm.BaseType = (CESEnum_BaseType)tab.GetFldValue<int>("BaseType", rtf);
            itm.HeadMark = tab.GetFldValue<int>("HeadMark", rtf);
            itm.SheetId = tab.GetFldValue<int>("SheetId", rtf);
            // 2021-09-27
            itm.SpecialBaseType = (CESEnum_SpecialBaseType)tab.GetFldValue<int>("SpecialBaseType", rtf);
            // Each item is added with its Expr as the first argument; GetSqlObjectInfo later
            // matches fill items to result columns by that expression.
            proBO.FillManner.Add(itm.Expr, itm, 0);
        }
        // MakeDesc runs once after the loop, so the description covers every item added.
        proBO.FillManner.MakeDesc();
    }
    /// <summary>
    /// Fills ParamSet from the matching ES_RuleProcedureParam rows. The destination field data read
    /// from the view goes into each parameter's nested FillItem.
    /// </summary>
    private void _SetSubTable_ParamSet(ref cRuleProcedure proBO)
    {
        BOTable tab = SubTable("ES_RuleProcedureParam");
        ESRuleProcedure_Param param;
        for (int rtf = 0; rtf < tab.RecordNum; rtf++)
        {
            if (tab.GetFldText("RuleId", rtf) != proBO.RuleId) continue;
            param = new ESRuleProcedure_Param();
            param.Name = tab.GetFldValue<string>("Name", rtf);
            param.DataType = tab.GetFldValue<string>("DataType", rtf);
            param.L = tab.GetFldValue<int>("L", rtf);
            param.D = tab.GetFldValue<int>("D", rtf);
            // IsOutput is true only when the stored value is exactly 1.
            param.IsOutput = tab.GetFldValue<int>("IsOutput", rtf) == 1;
            param.InputExpr = tab.GetFldValue<string>("InputExpr", rtf);
            param.Num = tab.GetFldValue<int>("Num", rtf);
            // Only RtfIdDest of these three FillItem values is written back by _SetBO; FldName and
            // BaseType come from the view.
            param.FillItem.RtfIdDest = tab.GetFldValue<int>("RtfIdDest", rtf);
            param.FillItem.FldName = tab.GetFldValue<string>("FldName", rtf);
            param.FillItem.BaseType = (CESEnum_BaseType)tab.GetFldValue<int>("BaseType", rtf);
            proBO.ParamSet.Add(param);
        }
        // The description is built after every parameter is added.
        proBO.ParamSet.MakeDesc();
    }
    /// <summary>
    /// This repository has no parameterless write; _SetBO(x) is used instead.
    /// </summary>
    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// Writes the rule into row 0 of the main table and of ES_RuleProcedure, and into rows 0 to n-1
    /// of each list sub-table. For example, WftIds "3,7" becomes ES_WftRules rows 0 and 1 with TId
    /// 3 and 7. A list element that is not an integer makes int.Parse throw, and the calling
    /// method's catch turns that into an error result.
    /// </summary>
    protected void _SetBO(cRuleProcedure x)
    {
        int rtf = 0;

        // Every row index below starts at 0, so the buffers are cleared first; otherwise rows from
        // an earlier load beyond the new count could remain beside the rule being written.
        ClearValues();

        // RuleId and RuleName are passed with both their current value and the _0 copy taken by
        // _GetBO.
        base.MainTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0, rtf);
        base.MainTable.SetFldValue("RtId", x.RtId, x.RtId, rtf);
        base.MainTable.SetFldValue("RuleName", x.RuleName, x.RuleName_0, rtf);
        base.MainTable.SetFldValue("RuleDesc", x.RuleDesc, rtf, false);
        base.MainTable.SetFldValue("RuleType", x.RuleType, rtf, false);
        base.MainTable.SetFldValue("RuleSpec", x.RuleSpec, rtf, false);
        base.MainTable.SetFldValue("AppOrder", x.AppOrder, rtf, false);
        base.MainTable.SetFldValue("Op", x.Op, rtf, false);
        base.MainTable.SetFldValue("FilterCond", x.FilterCond, rtf, false);
        base.MainTable.SetFldValue("TIds", x.WftIds, rtf, false);
        base.MainTable.SetFldValue("CreTime", x.CreTime, rtf, false);
        base.MainTable.SetFldValue("CreUId", x.CreUid, rtf, false);
        base.MainTable.SetFldValue("CreUName", x.CreUName, rtf, false);
        base.MainTable.SetFldValue("UpdTime", x.UpdTime, rtf, false);
        base.MainTable.SetFldValue("UpdUId", x.UpdUid, rtf, false);
        base.MainTable.SetFldValue("UpdUName", x.UpdUName, rtf, false);
        base.MainTable.SetFldValue("Ver", x.Ver, rtf, false);
        // Booleans are stored as 1 or 0, which is what _GetBO reads back.
        base.MainTable.SetFldValue("UseIsNull", x.UseIsNull ? 1 : 0, rtf, false);

        base.MainTable.SetFldValue("AppHide", x.AppHide ? 1 : 0, rtf, false);
        base.MainTable.SetFldValue("AppMenu", x.AppMenu ? 1 : 0, rtf, false);
        base.MainTable.SetFldValue("AppVBA", x.AppVBA ? 1 : 0, rtf, false);

        base.MainTable.SetFldValue("RuleRemark", x.RuleRemark, rtf, false);

        BOTable tbe = null;
        // When WftIds is empty, no ES_WftRules rows are written.
        if (!string.IsNullOrEmpty(x.WftIds))
        {
            tbe = SubTable("ES_WftRules");
            string[] wfts = x.WftIds.Split(new char[] { ',' });
            for (int j = 0; j < wfts.Length; j++)
            {
                tbe.SetFldValue("TId", int.Parse(wfts[j]), j, false);
                tbe.SetFldValue("RuleId", x.RuleId, j, false);
            }
        }

        #region ; ESRuleProcedure;

        // ES_RuleProcedure is One2One, so all of its values go to row 0, alongside the main row.
        tbe = SubTable("ES_RuleProcedure");
        tbe.SetFldValue("RuleId", x.RuleId, x.RuleId_0, rtf);
        tbe.SetFldValue("RttIdDest", x.RttIdDest, rtf, false);
        tbe.SetFldValue("SDts", x.Dts, rtf, false);
        tbe.SetFldValue("JoinCond", x.JoinCond, rtf, false);
        // 2022-06-24;(8);规则执行时间可设置、使用规则条件函数：
        tbe.SetFldValue("HInterval", x.HInterval, rtf, false);
        tbe.SetFldValue("IntervalUnit", (int)x.IntervalUnit, rtf, false);
        tbe.SetFldValue("StartCondText", x.StartCondText, rtf, false);
        tbe.SetFldValue("StartCondSpec", x.StartCondSpec, rtf, false);
        tbe.SetFldValue("StopCondText", x.StopCondText, rtf, false);
        tbe.SetFldValue("StopCondSpec", x.StopCondSpec, rtf, false);
        tbe.SetFldValue("StopCondJudgeAt", (int)x.StopCondJudgeAt, rtf, false);

        tbe.SetFldValue("ProcedureName", x.SqlObjectInfo.Name, rtf, false);
        tbe.SetFldValue("SqlObjectType", (int)x.SqlObjectInfo.Type, rtf, false);
        tbe.SetFldValue("RecordsetCols", x.SqlObjectInfo.RecordsetCols, rtf, false);

        //2021-06-15
        tbe.SetFldValue("IfClearDataFld", x.FillManner.IfClearDataFld ? 1 : 0, rtf, false);
        tbe.SetFldValue("IfDelRow", x.FillManner.IfDelRow ? 1 : 0, rtf, false);
        tbe.SetFldValue("FillIfNotMatch", x.FillManner.FillIfNotMatch ? 1 : 0, rtf, false);
        tbe.SetFldValue("FillAtTop", x.FillManner.FillAtTop ? 1 : 0, rtf, false);

        #endregion ~; ESRuleProcedure;
        #region ; ESRuleProcedureParam;

        // The counter starts at -1 and is incremented first, so the first parameter lands in row 0
        // and each later one in the next row.
        rtf = -1;
        tbe = SubTable("ES_RuleProcedureParam");
        // Parameters are written in ParamSet order, which becomes their row order.
        foreach (ESRuleProcedure_Param prm in x.ParamSet)
        {
            rtf++;
            tbe.SetFldValue("RuleId", x.RuleId, rtf, false);
            tbe.SetFldValue("Name", prm.Name, rtf, false);
            tbe.SetFldValue("DataType", prm.DataType, rtf, false);
            tbe.SetFldValue("L", prm.L, rtf, false);
            tbe.SetFldValue("D", prm.D, rtf, false);
            tbe.SetFldValue("IsOutput", prm.IsOutput, rtf, false);
            tbe.SetFldValue("InputExpr", prm.InputExpr, rtf, false);
            tbe.SetFldValue("Num", prm.Num, rtf, false);
            tbe.SetFldValue("RtfIdDest", prm.FillItem.RtfIdDest, rtf, false);
        }

        #endregion
        #region ; ESRuleFill;

        // The counter is reset the same way for the fill items.
        rtf = -1;
        tbe = SubTable("ES_RuleFill");
        foreach (ESRuleQry_FillItem itm in x.FillManner)
        {
            rtf++;
            tbe.SetFldValue("RuleId", x.RuleId, rtf, false);
            tbe.SetFldValue("RtfIdDest", itm.RtfIdDest, rtf, false);
            tbe.SetFldValue("Expr", itm.Expr, rtf, false);
            tbe.SetFldValue("Op", itm.Op, rtf, false);
            tbe.SetFldValue("Num", itm.Num, rtf, false);
            // Locked is written as 0 for every fill item.
            tbe.SetFldValue("Locked", 0, rtf, false);
        }

        #endregion ~; ESRuleFill;
        #region ; ESRuleRelation;

        #region ; Rtts;

        // Each Rela list is split on commas into one row per id, with row j taking element j, and
        // an empty list writes no rows. RelaRtfs, RelaDataTables and RelaDataFields below follow
        // the same pattern.
        if (!string.IsNullOrEmpty(x.Rela.RelaRtts))
        {
            tbe = SubTable("ES_RuleRel_Rtts");
            string[] tobjs = x.Rela.RelaRtts.Split(new char[] { ',' });
            for (int j = 0; j < tobjs.Length; j++)
            {
                tbe.SetFldValue("RuleId", x.RuleId, j, false);
                tbe.SetFldValue("RttId", int.Parse(tobjs[j]), j, false);
            }
        }
        #endregion ~; Rtts;
        #region ; Rtfs;

        if (!string.IsNullOrEmpty(x.Rela.RelaRtfs))
        {
            tbe = SubTable("ES_RuleRel_Rtfs");
            string[] tobjs = x.Rela.RelaRtfs.Split(new char[] { ',' });
            for (int j = 0; j < tobjs.Length; j++)
            {
                tbe.SetFldValue("RuleId", x.RuleId, j, false);
                tbe.SetFldValue("RtfId", int.Parse(tobjs[j]), j, false);
            }
        }

        #endregion ~; Rtfs;

        #region ; DataTables;

        if (!string.IsNullOrEmpty(x.Rela.RelaDataTables))
        {
            tbe = SubTable("ES_RuleRel_Dt");
            string[] tobjs = x.Rela.RelaDataTables.Split(new char[] { ',' });
            for (int j = 0; j < tobjs.Length; j++)
            {
                tbe.SetFldValue("RuleId", x.RuleId, j, false);
                tbe.SetFldValue("DtId", int.Parse(tobjs[j]), j, false);
            }
        }

        #endregion ; DataTables ~
        #region ; DataFields;

        if (!string.IsNullOrEmpty(x.Rela.RelaDataFields))
        {
            tbe = SubTable("ES_RuleRel_DtFld");
            string[] tobjs = x.Rela.RelaDataFields.Split(new char[] { ',' });
            for (int j = 0; j < tobjs.Length; j++)
            {
                tbe.SetFldValue("RuleId", x.RuleId, j, false);
                tbe.SetFldValue("FldId", int.Parse(tobjs[j]), j, false);
            }
        }
        #endregion ~; DataFields;

        #endregion ~; ESRuleRelation;
    }
    //2021-04-10 ESRuleFilter；
    public cRuleProcedure GetOne(string id)
    {
        // Filters on RuleId alone and returns null when base.GetOne reports no row or fails.
        // Otherwise row 0 becomes the rule.
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleId", id, "=");
        if (!base.GetOne(false)) return null;
        return _GetBO();
    }
    // 2021-05-10
    public cRuleProcedure GetOne(string name, string rtId)
    {
        // Looks a rule up by its name within one RtId, the same pair registered as a key in Init_.
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("RuleName", name, "=");
        this.MainTable.SetFilter("RtId", rtId, "=");
        if (!this.GetOne(false))
        {
            return null;
        }
        return _GetBO();
    }
    /// <summary>
    /// Loads many rules in one query. ruleIds is a comma list given to SetFilterIn, and an empty
    /// list means no id filter. Returns null on failure, with the message set through SetErr. The
    /// rules are added without a key, unlike the filter overload, which keys them by RuleId.
    /// </summary>
    public cRuleProcedures GetList(string ruleIds = "", bool containDisabled = false)
    {
        try
        {
            ClearValuesAndFilter();

            if (!string.IsNullOrEmpty(ruleIds))
                base.MainTable.SetFilterIn("RuleId", ruleIds, false);

            if (!containDisabled)
            {
                // Op is compared as text using "not like" against the integer of Enum_RuleOp.已禁用
                // written as a string; this filter is only added when containDisabled is false.
                base.MainTable.SetFilter("Op", ((int)Enum_RuleOp.已禁用).ToString(), "not like");
            }


            if (!base.GetList(true)) return null;

            cRuleProcedures rules = new cRuleProcedures();
            for (int j = 0; j < base.MainTable.RecordNum; j++)
            {
                rules.Add(_GetBO(j));
            }

            return rules;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleProcedure.GetList:" + ex.Message);
            return null;
        }

    }
    /// <summary>
    /// AssignFilter_ decides the query filter and may clear the filtered flag passed to
    /// base.GetList. The disabled check runs in memory here rather than in SQL. Exceptions are not
    /// caught in this overload.
    /// </summary>
    public cRuleProcedures GetList(CESType_FilterRule filter)
    {
        ClearValues();
        bool filtered = true;
        AssignFilter_(filter, ref filtered);
        if (!base.GetList(filtered)) return null;

        cRuleProcedures rules = new cRuleProcedures();
        cRuleProcedure r = null;
        for (int j = 0; j < base.MainTable.RecordNum; j++)
        {
            r = _GetBO(j);
            if (!filter.ContainDisabled)
            {
                // f_itemExists is asked whether the integer text of Enum_RuleOp.已禁用 is among the
                // items of r.Op; when it is, the rule is skipped.
                if (Pubfunc.f_itemExists(((int)Enum_RuleOp.已禁用).ToString(), r.Op)) continue;
            }
            rules.Add(r.RuleId, r);
        }

        return rules;
    }
    /// <summary>
    /// Saves a new rule. The step order matters: the specs are built and checked first; then the id
    /// or Ver is set; then _GetMaxAppOrder, which reuses and clears the main-table buffers, runs
    /// before _SetBO fills them. Every early return and every exception passes through the finally
    /// block, which hands started to EndTrans.
    /// </summary>
    public bool Add(ref cRuleProcedure x, ObraVan.IDBAccessor dba = null, string tabNames = "", string fldNames = "")
    {
        bool started = false;
        try
        {
            this.ClearErr();

            // When a caller supplies an accessor, it is joined before BeginTrans, so this save
            // runs together with the caller's work.
            if (dba != null)
            { this.JoinTrans(dba); }

            this.BeginTrans(ref started);

            // The spec is built with empty replacement names, so nothing is substituted; an error
            // stored on the rule's ErrInfo is copied to the repository before returning false.
            string spec = x.GetSpec_(m_oConnState, "", "", false);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }
            x.RuleSpec = spec;

            // 2022-06-24;(8);规则执行时间可设置、使用规则条件函数：
            if (!string.IsNullOrEmpty(x.StartCondText))
            {
                x.StartCondSpec = x.GetStartCondSpec1(m_oConnState, tabNames, fldNames);
                if (x.ErrInfo.HasError())
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(x.StopCondText))
            {
                x.StopCondSpec = x.GetStopCondSpec1(m_oConnState, tabNames, fldNames);
                if (x.ErrInfo.HasError())
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
            }

            // A missing RuleId is taken from the system id sequence; a rule that already has an id
            // only gets its Ver raised by one.
            if (string.IsNullOrEmpty(x.RuleId))
            {
                x.RuleId = DBHelper.GetSysId_s(this.m_oDba, CESEnum_SysId.SysIdRuleId, 1);
            }
            else
            {
                x.Ver += 1;
            }

            // AppOrder is always reset to one past the highest order among rules with the same
            // RtId: existing orders up to 5 give 6, and no rules give 1. Any AppOrder set on the
            // rule beforehand, such as one from XML, is replaced.
            x.AppOrder = this._GetMaxAppOrder(x.RtId) + 1;

            _SetBO(x);

            if (!base.Add(false)) return false;

            int logNo_OK, logNo_Err;
            // Query-type rules and other rule types are logged under different pairs of log
            // numbers.
            if (x.RuleType == Enum_RuleType.eRuleProcedureQry)
            {
                logNo_OK = (int)CESEnum_LogNo.App87000;
                logNo_Err = (int)CESEnum_LogNo.App87001;
            }
            else
            {
                logNo_OK = (int)CESEnum_LogNo.App87006;
                logNo_Err = (int)CESEnum_LogNo.App87007;
            }
            // The log entry is written before CommitTrans, inside the same transaction.
            this.LogAction(logNo_OK, this.GetErrMsg(logNo_Err, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, x.RtId);

            // JustSaved is called only when the commit succeeds.
            bool ok = this.CommitTrans(ref started);
            if (ok)
            {
                x.JustSaved();
            }
            return ok;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleProcedure.Add: " + ex.Message);
            return false;
        }
        finally
        {
            this.EndTrans(started);
        }
    }

    /// <summary>
    /// Returns the largest AppOrder among the rules whose RtId equals the argument, or 0 when there
    /// are none. The query selects only AppOrder, sorted descending, and row 0 holds the largest
    /// value. It clears the shared main-table buffers and filter, and it throws on failure, which
    /// the catch in Add turns into an error.
    /// </summary>
    private int _GetMaxAppOrder(string rttids)
    {
        base.MainTable.ClearValuesAndFilter();
        base.MainTable.SetFilter("RtId", rttids);
        if (!base.MainTable.GetList(false, "AppOrder", "AppOrder desc", false, 1, false))
            throw new ESProgException("Error in cRuleProcedure._GetMaxAppOrder: " + base.MainTable.ErrDescription);

        if (base.MainTable.RecordNum == 0)
            return 0;

        return base.MainTable.GetFldValue<int>("AppOrder", 0);
    }

    /// <summary>
    /// Saves an existing rule. Unlike Add, it always rebuilds the start and stop condition specs,
    /// always raises Ver by one and leaves AppOrder unchanged. replaceDtName and replaceFldNames
    /// are passed on to the spec builders; RefreshSpec_ uses them when re-saving many rules.
    /// </summary>
    public bool Update(ref cRuleProcedure x, ObraVan.IDBAccessor dba = null
        , string replaceDtName = "",string replaceFldNames = ""
        )
    {
        bool started = false;
        try
        {
            x.ErrInfo.Reset();

            if (dba != null)
            {
                JoinTrans(dba);
            }

            BeginTrans(ref started);

            x.RuleSpec = x.GetSpec_(m_oConnState, replaceDtName, replaceFldNames, false);
            if (x.ErrInfo.HasError())
            {
                // When replacement names were given, the error is tagged with "(RtId,RuleName)" so
                // that a failure in a batch re-save shows which rule caused it.
                if (replaceDtName !="" || replaceFldNames !="")
                    x.ErrInfo.AppendErrMsg("(" + x.RtId + "," + x.RuleName + ")");
                SetErr(x.ErrInfo);
                return false;
            }

            // 2022-06-24;(8);规则执行时间可设置、使用规则条件函数：
            x.StartCondSpec = x.GetStartCondSpec1(m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }
            x.StopCondSpec = x.GetStopCondSpec1(m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }

            // Ver is raised before _SetBO so that the raised value is written into the main row.
            x.Ver += 1;
            _SetBO(x);
            // This is the base update; it persists the buffers that _SetBO has just filled.
            if (!Update(false)) return false;

            // The log numbers are chosen by rule type, as in Add, but with the update pair.
            int logNo_OK, logNo_Err;
            if (x.RuleType == Enum_RuleType.eRuleProcedureQry)
            {
                logNo_OK = (int)CESEnum_LogNo.App87004;
                logNo_Err = (int)CESEnum_LogNo.App87005;
            }
            else
            {
                logNo_OK = (int)CESEnum_LogNo.App87010;
                logNo_Err = (int)CESEnum_LogNo.App87011;
            }
            this.LogAction(logNo_OK, this.GetErrMsg(logNo_Err, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, x.RtId);

            // JustSaved runs only after a successful commit.
            bool ok = this.CommitTrans(ref started);
            if (ok)
            {
                x.JustSaved();
            }
            return ok;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleProcedure.Update: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(started);
        }
        
    }

    /// <summary>
    /// Reads RuleName, RtId and RuleType before deleting, because the log entry needs them and the
    /// row is gone afterwards. A missing or unreadable rule raises an error through ThrowError, and
    /// the catch returns false.
    /// </summary>
    public bool Delete(string ruleId, ObraVan.IDBAccessor dba = null)
    {
        bool started = false;
        try
        {
            ClearValuesAndFilter();
            base.MainTable.SetFilter("RuleId", ruleId);
            if (!base.MainTable.GetOne("RuleName,RtId,RuleType", false)) this.ThrowError(base.MainTable.ErrInfo);

            string ruleName = base.MainTable.GetFldValue<string>("RuleName", 0);
            string rtId = base.MainTable.GetFldValue<string>("RtId", 0);
            Enum_RuleType ruleType = (Enum_RuleType)base.MainTable.GetFldValue<int>("RuleType", 0);

            if (dba != null)
            {
                JoinTrans(dba);
            }

            // The transaction starts only after the lookup, so the read happens outside it.
            BeginTrans(ref started);

            // base.Delete会自动删除子表记录
            if (!base.Delete(true)) return false;

            // The log entry is written after CommitTrans, and the method returns the commit
            // result.
            bool ok = this.CommitTrans(ref started);
            if (ruleType == Enum_RuleType.eRuleProcedureQry)
            {
                this.LogAction((int)CESEnum_LogNo.App87002, GetErrMsg((int)CESEnum_LogNo.App87003, ruleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, rtId);
            }
            else
            {
                this.LogAction((int)CESEnum_LogNo.App87008, GetErrMsg((int)CESEnum_LogNo.App87009, ruleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, rtId);
            }
            return ok;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleProcedure.Delete: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(started);
        }
    }
    /// <summary>
    /// Deletes every rule whose RtId matches, in one base.Delete call. Unlike Delete, it reads
    /// nothing first and writes no log entry.
    /// </summary>
    public bool DeleteOnRtId(string rtId, ObraVan.IDBAccessor dba = null)
    {
        bool started = false;
        try
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RtId", rtId);

            if (dba != null)
            {
                JoinTrans(dba);
            }

            BeginTrans(ref started);

            // base.Delete会自动删除子表记录
            if (!base.Delete(true)) return false;

            return this.CommitTrans(ref started);
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleProcedure.DeleteOnRtId: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(started);
        }
    }
    
    // 检验对象在数据库中的合法性
    public bool CheckUnique(cRuleProcedure x, ref string msg)
    {
        try
        {
            _SetBO(x);

            bool ok = MainTable.CheckUnique(0,false);
            if (!ok)
            {
                this.SetErr(base.MainTable.ErrInfo);
                msg = base.MainTable.ErrDescription;
            }

            return ok;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleProcedure.CheckUnique:" + ex.Message);
            return false;
        }

    }

    // 从xml导入规则
    internal cRuleBase ImportRule(XmlElement xmlRule_Item, string rtId, string ruleId = "")
    {
        // Starts from a new rule with the given rtId. When ruleId is given, the stored rule
        // replaces it and null is returned if none is found. The XML attributes then overwrite its
        // fields. Because only _GetBO sets ExistsInDB, a loaded rule is saved with Update and a
        // new one with Add.
        cRuleProcedure rule = new cRuleProcedure();
        rule.RtId = rtId;
        if (!string.IsNullOrEmpty(ruleId))
        {
            rule = this.GetOne(ruleId);
            if (rule == null) return rule;
        }

        rule.RuleName = Pubfunc.getNodeAttr(xmlRule_Item, "RuleName");
        rule.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(xmlRule_Item, "RuleType", 0);
        rule.FilterCond = Pubfunc.getNodeAttr(xmlRule_Item, "FilterCond");

        rule.Op = Pubfunc.getNodeAttr(xmlRule_Item, "Op");
        // The AppOrder read here survives only on the Update path, because Add resets AppOrder to
        // one past the maximum for the RtId.
        rule.AppOrder = Pubfunc.getNodeAttr(xmlRule_Item, "AppOrder", 0);
        rule.DbType = (DBMSTypes)Pubfunc.getNodeAttr(xmlRule_Item, "DBType", 0);

        rule.JoinCond = Pubfunc.getNodeAttr(xmlRule_Item, "JoinCond");
        rule.Dts = Pubfunc.getNodeAttr(xmlRule_Item, "DTs");
        rule.AppHide = (Pubfunc.getNodeAttr(xmlRule_Item, "AppHide", 0) == 0) ? false : true;
        rule.AppMenu = (Pubfunc.getNodeAttr(xmlRule_Item, "AppMenu", 0) == 0) ? false : true;
        rule.AppVBA = (Pubfunc.getNodeAttr(xmlRule_Item, "AppVBA", 0) == 0) ? false : true;
        rule.UseIsNull = (Pubfunc.getNodeAttr(xmlRule_Item, "UseIsNull", 0) == 0) ? false : true;
        // 2022-06-24;(8);规则执行时间可设置、使用规则条件函数：
        rule.HInterval = Pubfunc.getNodeAttr(xmlRule_Item, "hInterval", 0);
        rule.IntervalUnit = (CESEnum_TimeUnit)Pubfunc.getNodeAttr(xmlRule_Item, "IntervalUnit",0);
        rule.StartCondText = Pubfunc.getNodeAttr(xmlRule_Item, "StartCondText");
        rule.StopCondText = Pubfunc.getNodeAttr(xmlRule_Item, "StopCondText");
        rule.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)Pubfunc.getNodeAttr(xmlRule_Item, "StopCondJudgeAt", 0);

        rule.RuleRemark = Pubfunc.getNodeAttr(xmlRule_Item, "RuleRemark");

        rule.SqlObjectInfo.Name = Pubfunc.getNodeAttr(xmlRule_Item, "ProcedureName");
        rule.SqlObjectInfo.Type = (Enum_SqlObjectType)Pubfunc.getNodeAttr(xmlRule_Item, "SqlObjectType", 0);
        rule.SqlObjectInfo.RecordsetCols = Pubfunc.getNodeAttr(xmlRule_Item, "RecordsetCols");

        rule.DtNameDest = Pubfunc.getNodeAttr(xmlRule_Item, "DtNameDest");

        rule.FillManner.IfClearDataFld = (Pubfunc.getNodeAttr(xmlRule_Item, "IfClearDataFld", 0) == 0) ? false : true;
        rule.FillManner.IfDelRow = (Pubfunc.getNodeAttr(xmlRule_Item, "IfDelRow", 0) == 0) ? false : true;
        rule.FillManner.FillIfNotMatch = (Pubfunc.getNodeAttr(xmlRule_Item, "FillIfNotMatch", 0) == 0) ? false : true;
        rule.FillManner.FillAtTop = (Pubfunc.getNodeAttr(xmlRule_Item, "FillAtTop", 0) == 0) ? false : true;

        string fldName = "";
        ESRtField fld = null;
        ESRtTable tt = null;
        // Only query-type rules resolve a destination table by RtId and DtNameDest. Its Id and
        // Style are copied to the rule, and its fields are used below to match fill items and
        // parameters.
        if (rule.RuleType == Enum_RuleType.eRuleProcedureQry)
        {
            //2021-06-17
            ESRtTableRepo tabTabs = new ESRtTableRepo();
            tabTabs.Connect(this.m_oDba);
            tt = tabTabs.GetOneByName(rtId,rule.DtNameDest);
            // A missing destination table ends the import with null, carrying the lookup's error.
            if (tt == null)
            {
                this.SetErr(tabTabs.ErrInfo);
                return null;
            }

            rule.RttIdDest = tt.Id;
            rule.DestTabStyle = tt.Style;

            // The fill items are cleared and rebuilt from the children of the Manners element. A
            // child whose FldName is not a field of the destination table, or whose field has Id
            // 0, is skipped.
            rule.FillManner.Clear();
            if (xmlRule_Item.SelectSingleNode("Manners") != null)
            {
                XmlElement nodes = (XmlElement)xmlRule_Item.SelectSingleNode("Manners");
                foreach (XmlElement node in nodes.ChildNodes)
                {
                    fldName = Pubfunc.getNodeAttr(node, "FldName");

                    if (tt.Fields.ContainsKey(fldName))
                    {
                        fld = tt.Fields.Item(fldName);
                        if (fld != null && fld.Id != 0)
                        {
                            rule.FillManner.Add(fld.Id, fld.Name, Pubfunc.getNodeAttr(node, "expr"), (Enum_RuleFillOp)Pubfunc.getNodeAttr(node, "Op", 0),
                                                CESEnum_OrdType.eOrderByNone, Pubfunc.getNodeAttr(node, "num", 0), false, fld.BaseType,
                                                Pubfunc.getNodeAttr(node, "HeadMark", 0));
                        }
                    }
                }

                rule.FillManner.MakeDesc();
            }
        }

        // The parameters are always cleared. When a Params element exists, they are rebuilt from
        // its children, in XML order.
        rule.ParamSet.Clear();
        ESRuleQry_FillItem itm;
        if (xmlRule_Item.SelectSingleNode("Params") != null)
        {
            XmlElement nds = (XmlElement)xmlRule_Item.SelectSingleNode("Params");
            foreach (XmlElement nod in nds.ChildNodes)
            {
                itm = new ESRuleQry_FillItem();
                // Only query-type rules map a parameter's FldName to a destination field, which is
                // where tt has been set; other rule types get an empty FillItem.
                if (rule.RuleType == Enum_RuleType.eRuleProcedureQry)
                {
                    fldName = Pubfunc.getNodeAttr(nod, "FldName");
                    if (tt.Fields.ContainsKey(fldName))
                    {
                        fld = tt.Fields.Item(fldName);
                        itm.RtfIdDest = fld.Id;
                        itm.FldName = fld.Name;
                        itm.BaseType = fld.BaseType;
                    }
                }

                // IsOutput is true only when the attribute text is exactly "1"; a missing
                // attribute gives the default "0", which is false.
                rule.ParamSet.Add(Pubfunc.getNodeAttr(nod, "Name"), Pubfunc.getNodeAttr(nod, "DataType"), Pubfunc.getNodeAttr(nod, "L", 0), Pubfunc.getNodeAttr(nod, "D", 0), Pubfunc.getNodeAttr(nod, "IsOutput", "0") == "1", Pubfunc.getNodeAttr(nod, "InputExpr"), Pubfunc.getNodeAttr(nod, "Num", 0), itm);
            }

            rule.ParamSet.MakeDesc();
        }

        // The rule's description is built before the save, and the save path depends on
        // ExistsInDB: Update when the rule was loaded, Add otherwise.
        rule.MakeDesc();
        {
            bool ok;
            if (rule.ExistsInDB)
            {
                ok = this.Update(ref rule);
            }
            else
            {
                ok = this.Add(ref rule);
            }
            if (!ok) return null;
            return rule;
        }
    }

    /// <summary>
    /// Re-saves each listed rule through Update so that its specs are rebuilt, optionally with
    /// replacement table and field names. An empty list returns true at once. All rules are loaded
    /// into a collection before the first Update, because each Update refills the shared buffers
    /// through _SetBO.
    /// </summary>
    internal bool RefreshSpec_(string ruleIds, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(ruleIds))
        {
            return true;
        }

        try
        {
            string[] rids;

            //2019-10-18
            this.ClearValuesAndFilter();
            rids = ruleIds.Split(',');

            // The first id starts an "in" filter, and every later id is added to it, so "a,b,c"
            // loads all three rules in one query.
            this.MainTable.SetFilter("RuleId", rids[0], "in");
            for (int j = 1; j < rids.Length; j++)
            {
                this.MainTable.AddValue2Filter("RuleId", rids[j]);
            }

            if (!base.GetList(true)) return false;

            cRuleProcedure rule;
            rule = null;
            cRuleProcedures rules = new cRuleProcedures();

            for (int j = 0; j < this.MainTable.RecordNum; j++)
            {
                rule = _GetBO(j);
                rules.Add(rule.RuleId, rule);
            }

            for (int j = 0; j < rules.Count; j++)
            {
                rule = rules.Item(j);
                // Each Update gets no accessor. The first failure returns false, and rules already
                // updated by this loop are not revisited.
                if (!this.Update(ref rule, null,  replaceDtName,  replaceFldNames)) return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleProcedure.RefreshSpec_: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Fills r from SQL Server catalog views in three steps: the object type, then the parameter
    /// list, then, for query rules only, the result columns. An unknown name sets message R87016
    /// and returns false. Parameters and fill items already on r keep their settings when a
    /// parameter name or column name matches.
    /// </summary>
    public bool GetSqlObjectInfo(string name,ref cRuleProcedure r)
    {
        this.ClearErr();
        try
        {
            ObraVan.cESParams param = new ObraVan.cESParams();
            string sql;
            // Single quotes are doubled so that the name can sit inside a SQL string literal;
            // "a'b" becomes "a''b", and null becomes an empty name.
            string sqlName = (name ?? "").Replace("'", "''");

            sql = string.Format("select type from sys.all_objects where name=N'{0}'", sqlName);
            // An empty result means no object of that name exists. Otherwise SetType interprets
            // the catalog type text.
            using (ObraVan.IESRecordset rst = this.m_oDba.ExecQuery(sql, param))
            {
                if (rst.eof)
                {
                    this.SetErr(ESMsg.FormatMsg(ESMsg.GetMsg("R87016", "存储过程/函数 @ 不存在"), name), CESEnum_ErrType.Customed);
                    return false;
                }

                r.SqlObjectInfo.Name = name;
                r.SqlObjectInfo.SetType(rst.get_fieldsText("type"));
            }

            // Joins each parameter to its object and its type, leaving out rows with an empty
            // parameter name.
            StringBuilder sql2 = new StringBuilder();
            sql2.Append("select o.name,o.object_id,o.type ");
            sql2.Append(",p.name as pname,p.is_output,p.user_type_id,typ.name as dataType,p.max_length,p.precision ");
            sql2.Append("from sys.all_objects o,sys.all_parameters p,sys.types typ ");
            sql2.Append("where p.object_id = o.object_id ");
            sql2.Append("and p.user_type_id=typ.user_type_id ");
            sql2.Append("and p.name <> ''");// 2021-04-15
            sql2.Append(string.Format("and o.name = '{0}' ", sqlName));

            using (ObraVan.IESRecordset rst = this.m_oDba.ExecQuery(sql2.ToString(), param))
            {
                // An object with no named parameters leaves ParamSet empty.
                if (rst.eof)
                {
                    r.ParamSet.Clear();
                }
                else
                {
                    string tmpParamName = "";
                    ESRuleProcedure_Param param2;
                    // The existing parameters are copied aside before ParamSet is cleared, so that
                    // their InputExpr and FillItem can be found again by name.
                    ESRuleProcedure_ParamSet tmpSet = new ESRuleProcedure_ParamSet();
                    //2020-06-08:当已经存在规则时。
                    foreach (ESRuleProcedure_Param i in r.ParamSet)
                    {
                        tmpSet.Add(i);
                    }
                    r.ParamSet.Clear();

                    // Num is renumbered from 1 in the order the catalog query returns the
                    // parameters, not taken from the stored rows.
                    int tmpNum=1;
                    while (!rst.eof)
                    {
                        tmpParamName = rst.get_fieldsText("pname");

                        param2 = tmpSet.FindByName(tmpParamName);

                        // A parameter found in the old set keeps its InputExpr and FillItem; a new
                        // one gets an empty expression and a new FillItem.
                        r.ParamSet.Add(tmpParamName, rst.get_fieldsText("dataType"), rst.get_fieldsInt("max_length"), rst.get_fieldsInt("precision"), rst.get_fieldsInt("is_output") != 0, param2 == null ? "" : param2.InputExpr, tmpNum, param2 == null ? new ESRuleQry_FillItem() : param2.FillItem);
                        tmpNum++;
                        rst.MoveNext();
                    }
                }
            }

            try
            {
                // For query rules, the object is run with the parameter set's default values just
                // to learn its result columns. Table functions are selected from, scalar functions
                // are called with the dbo. prefix, and procedures are run with exec, so a
                // procedure really executes here.
                if (r.RuleType == Enum_RuleType.eRuleProcedureQry)
                {
                    string vals = r.ParamSet.DefaultValueList();
                    string quotedName = _QuoteIdentifier(r.SqlObjectInfo.Name);
                    //2020-9-27:
                    if (r.SqlObjectInfo.IsTableFunction)
                    {
                        sql = string.Format("select * from {0}({1})", quotedName, vals);
                    }
                    else if (r.SqlObjectInfo.IsScalarFunction)
                    {
                        sql = string.Format("select dbo.{0}({1}) as col", quotedName, vals);
                    }
                    else if (r.SqlObjectInfo.IsProcedure)
                    {
                        sql = string.Format("exec {0} {1}", quotedName, vals);
                    }

                    using (ObraVan.IESRecordset rst = this.m_oDba.ExecQuery(sql))
                    {
                        // Fill items are kept aside by expression, then rebuilt in result-column
                        // order. A column whose name matches an old expression keeps that item;
                        // any other column gets a new item whose Expr is the column name.
                        ESRuleQry_FillSet oldSet = new ESRuleQry_FillSet();
                        foreach (ESRuleQry_FillItem i in r.FillManner)
                        {
                            oldSet.AddWithExprKey(i);
                        }
                        r.FillManner.Clear();
                        // RecordsetCols is cleared and rebuilt as a comma list of the column
                        // names.
                        r.SqlObjectInfo.RecordsetCols = "";
                        if (rst.fieldCount > 0)
                        {
                            string colName = "";
                            for (int j = 0; j < rst.fieldCount; j++)
                            {
                                colName = rst.get_fieldName(j);
                                // A scalar-function result column with no name is recorded as
                                // "col", the alias used in its select.
                                if (r.SqlObjectInfo.Type == Enum_SqlObjectType.FN && string.IsNullOrEmpty(colName))
                                    colName = "col";

                                Pubfunc.f_appItemToList(colName, ref r.SqlObjectInfo.RecordsetCols, ",", false);
                                if (oldSet.ContainsKey(colName))
                                {
                                    r.FillManner.AddWithExprKey(oldSet.Item(colName));
                                }
                                else
                                {
                                    r.FillManner.AddWithExprKey(new ESRuleQry_FillItem() { Expr = colName });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while running the object are reported with message R87017, kept apart
                // from the outer catch's generic message.
                this.SetErr(ESMsg.GetMsg("R87017", "获取存储过程/函数的返回记录集时出错：") + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleProcedure.GetSqlObjectInfo: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Wraps a name in square brackets and doubles any closing bracket, so "a]b" becomes "[a]]b]"
    /// and null becomes "[]".
    /// </summary>
    private static string _QuoteIdentifier(string name)
    {
        return "[" + (name ?? "").Replace("]", "]]") + "]";
    }

}
