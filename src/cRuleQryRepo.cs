/*
 * Maps query rules between cRuleQry objects and a main rule table plus several sub tables, and
 * offers loading, saving, deleting, listing and XML import on top of that mapping. Init_ declares
 * the schema once, from the constructor. _GetBO turns one loaded main row into an object,
 * gathering that rule's sub rows by RuleId. _SetBO does the reverse, clearing the buffers and
 * writing one rule into them before Add, Update or CheckUnique hands them to the base set. Every
 * public operation works on the same shared buffers and filters, so each one resets them before it
 * sets filters or values.
 */
using System;
using System.Data;


using System.Xml;
using ObraVan;

/// <summary>
/// Repository for query rules built on BOSet. It holds one main table and seven sub tables, all
/// tied to the main row through RuleId.
/// </summary>
public class cRuleQryRepo : BOSet
{
    /// <summary>The disabled code of Op (Enum_esRuleOp.eDisabled).</summary>
    private enum Enum_Op { Off = (int)Enum_esRuleOp.eDisabled }
    /// <summary>The log entries of the query rules: the number of the action and, after it, of its text.</summary>
    private enum Enum_AppErrsEs
    {
        /// <summary>
        /// Because the members after the first take consecutive values, addRule is 35871, addRule_1
        /// is 35872, UpdateRule 35873 and so on up to deleteRule_1 at 35876. Add, Update and Delete
        /// pass the first of each pair to LogAction and the second to GetErrMsg.
        /// </summary>
        g1_logs_addRule = 35871, g1_logs_addRule_1, g1_logs_UpdateRule, g1_logs_UpdateRule_1, g1_logs_deleteRule, g1_logs_deleteRule_1
    }


    /// <summary>
    /// The field names registered here are the exact strings that _GetBO, _SetBO and the filters
    /// use. Renaming a field on only one side breaks the mapping at run time, not at compile time.
    /// </summary>
    protected override void Init_()
    {
        // Rules are written to ES_Rules but registered together with ES_v_RuleQry, and _GetBO
        // reads columns such as SDts, JoinCond, DtName and Style from the main row, columns that
        // _SetBO never writes to the main table.
        this.SetMainTable("ES_Rules", "ES_v_RuleQry", "", "", "RtId,AppOrder", "");


        // RuleId is the value every sub table's foreign key points back to. When it is empty, Add
        // fills it from DBHelper.GetSysId_s.
        this.AddFldInMain("RuleId", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20,true, CESEnum_SysId.none);
        this.AddFldInMain("RtId", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        this.AddFldInMain("RuleName", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        this.AddFldInMain("RuleDesc", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("RuleType", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("RuleSpec", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("AppOrder", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("Op", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        this.AddFldInMain("FilterCond", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("DbType", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        // TIds holds the comma list of ids that _SetBO copies from WftIds; the same ids are also
        // written as separate rows of ES_WftRules.
        this.AddFldInMain("TIds", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        this.AddFldInMain("CreTime", ObraVan.ESDataTypes.dateType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("CreUId", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("CreUName", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        this.AddFldInMain("UpdTime", ObraVan.ESDataTypes.dateType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("UpdUId", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("UpdUName", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        this.AddFldInMain("Ver", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("UseIsNull", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInMain("NotAddRcIdRel", ObraVan.ESDataTypes.intType, "", "");
        this.AddFldInMain("RuleRemark", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);
        // Main fields registered with the trailing true argument match columns that _SetBO writes
        // into the ES_RuleQry sub table rather than the main table, while _GetBO reads them back
        // from the main row.
        this.AddFldInMain("RttIdDest", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("SDts", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("JoinCond", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("SortFlds", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("InputVars", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("IsDistinct", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("TopN", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        // AppHide, AppMenu and AppVBA lack that trailing flag and are written straight into the
        // main row by _SetBO.
        this.AddFldInMain("AppHide", ObraVan.ESDataTypes.intType, "", "");
        this.AddFldInMain("AppMenu", ObraVan.ESDataTypes.intType, "", "");
        this.AddFldInMain("AppVBA", ObraVan.ESDataTypes.intType, "", "");
        this.AddFldInMain("ExecCondition", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("ExecConSpec", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("IfClearDataFld", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("IfDelRow", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("FillIfNotMatch", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("FillAtTop", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("IfReOrder", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        // DtName and Style are read by _GetBO into FillManner.DtNameDest and DestTabStyle, but
        // _SetBO writes neither of them anywhere.
        this.AddFldInMain("DtName", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("Style", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("DistinctFromSelf", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("HInterval", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("IntervalUnit", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("StartCondText", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("StartCondSpec", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("StopCondText", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("StopCondSpec", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("StopCondJudgeAt", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("CaxDocType", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("CaxDts", ObraVan.ESDataTypes.stringType, "", "", 500, false, CESEnum_SysId.none, true);
        this.AddFldInMain("CaxDtNames", ObraVan.ESDataTypes.stringType, "", "", 500, false, CESEnum_SysId.none, true);
        this.AddFldInMain("OptimizedManualSelection", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("Optimized", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("OrdBySpec", ObraVan.ESDataTypes.stringType, "", "", 3000, false, CESEnum_SysId.none, true);
        this.AddFldInMain("OrdBy", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("PageSize", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("IsNullLock", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInMain("IsUnLock", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);

        // RtId and RuleName together form the pair that GetOne(name, rtId) uses to find a rule.
        this.MainTable.AddAk("RtId,RuleName");

        // ES_RuleQry carries the query-specific columns, one row per rule, saved with add_upd and
        // related One2One. It is registered without a second name, unlike ES_RuleFill and
        // ES_WftRules.
        this.AddSubTable("ES_RuleQry", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        this.AddFldInSub("ES_RuleQry", "RuleId", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        this.AddFldInSub("ES_RuleQry", "RttIdDest", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "SDts", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        this.AddFldInSub("ES_RuleQry", "JoinCond", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000);
        this.AddFldInSub("ES_RuleQry", "SortFlds", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000);
        this.AddFldInSub("ES_RuleQry", "InputVars", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        this.AddFldInSub("ES_RuleQry", "IsDistinct", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "TopN", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "ExecCondition", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        this.AddFldInSub("ES_RuleQry", "ExecConSpec", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        this.AddFldInSub("ES_RuleQry", "IfClearDataFld", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "IfDelRow", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "FillIfNotMatch", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "FillAtTop", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "IfReOrder", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "DistinctFromSelf", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "HInterval", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "IntervalUnit", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "StartCondText", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        this.AddFldInSub("ES_RuleQry", "StartCondSpec", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        this.AddFldInSub("ES_RuleQry", "StopCondText", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        this.AddFldInSub("ES_RuleQry", "StopCondSpec", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        this.AddFldInSub("ES_RuleQry", "StopCondJudgeAt", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "CaxDocType", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "CaxDts", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        this.AddFldInSub("ES_RuleQry", "CaxDtNames", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        this.AddFldInSub("ES_RuleQry", "OptimizedManualSelection", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "Optimized", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "OrdBySpec", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 3000);
        this.AddFldInSub("ES_RuleQry", "OrdBy", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "PageSize", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "IsNullLock", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "IsUnLock", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleQry", "UpdTime", ObraVan.ESDataTypes.dateType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        // Marked cascade, so rows here are tied to the lifetime of the main rule row; Delete and
        // DeleteOnRtId act only on the main table filter.
        this.AddFk("ES_RuleQry", "RuleId", "RuleId", Enum_DelAction.cascade);

        // ES_RuleFill holds the fill items, many per rule, and is registered together with
        // ES_v_RuleFill, with "Num" as the last argument. The fields added with the trailing true
        // flag (FldName through SpecialBaseType) are read by FillFillItems but never written by
        // _SetBO.
        this.AddSubTable("ES_RuleFill", "ES_v_RuleFill", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "Num");
        this.AddFldInSub("ES_RuleFill", "RuleId", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        this.AddFldInSub("ES_RuleFill", "RtfIdDest", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        this.AddFldInSub("ES_RuleFill", "Expr", ObraVan.ESDataTypes.stringType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 5000);
        this.AddFldInSub("ES_RuleFill", "Op", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleFill", "Ord", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleFill", "Num", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleFill", "Locked", ObraVan.ESDataTypes.intType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleFill", "UpdTime", ObraVan.ESDataTypes.dateType, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        this.AddFldInSub("ES_RuleFill", "FldName", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_RuleFill", "BaseType", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_RuleFill", "HeadMark", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_RuleFill", "SheetId", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_RuleFill", "PicType", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_RuleFill", "SpecialBaseType", ObraVan.ESDataTypes.intType, "", "", 0, false, CESEnum_SysId.none, true);

        this.AddFk("ES_RuleFill", "RuleId", "RuleId", Enum_DelAction.cascade);

        // ES_WftRules links a rule to TId values. TName is registered with the trailing true flag
        // and is only read, giving FillWftInfo the names that go with the ids.
        this.AddSubTable("ES_WftRules", "ES_v_WftRules", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_WftRules", "RuleId", ObraVan.ESDataTypes.stringType, "", "", 0, false);
        this.AddFldInSub("ES_WftRules", "TId", ObraVan.ESDataTypes.intType, "", "", 0, false);
        this.AddFldInSub("ES_WftRules", "TName", ObraVan.ESDataTypes.stringType, "", "", 0, false, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_WftRules", "UpdTime", ObraVan.ESDataTypes.dateType, "", "", 0, false);
        this.AddFk("ES_WftRules", "RuleId", "RuleId", Enum_DelAction.cascade);

        // The four ES_RuleRel_* tables are filled by _SetBO from the comma lists in x.Rela and are
        // never read back by _GetBO.
        this.AddSubTable("ES_RuleRel_Dt", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_RuleRel_Dt", "RuleId", ObraVan.ESDataTypes.stringType, "", "", 20);
        this.AddFldInSub("ES_RuleRel_Dt", "DtId", ObraVan.ESDataTypes.intType, "", "");
        this.AddFldInSub("ES_RuleRel_Dt", "UpdTime", ObraVan.ESDataTypes.dateType, "", "");
        this.AddFk("ES_RuleRel_Dt", "RuleId", "RuleId", Enum_DelAction.cascade);

        this.AddSubTable("ES_RuleRel_DtFld", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_RuleRel_DtFld", "RuleId", ObraVan.ESDataTypes.stringType, "", "", 20);
        this.AddFldInSub("ES_RuleRel_DtFld", "FldId", ObraVan.ESDataTypes.intType, "", "");
        this.AddFldInSub("ES_RuleRel_DtFld", "UpdTime", ObraVan.ESDataTypes.dateType, "", "");
        this.AddFk("ES_RuleRel_DtFld", "RuleId", "RuleId", Enum_DelAction.cascade);

        this.AddSubTable("ES_RuleRel_Rtts", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_RuleRel_Rtts", "RuleId", ObraVan.ESDataTypes.stringType, "", "", 20);
        this.AddFldInSub("ES_RuleRel_Rtts", "RttId", ObraVan.ESDataTypes.intType, "", "");
        this.AddFldInSub("ES_RuleRel_Rtts", "UpdTime", ObraVan.ESDataTypes.dateType, "", "");
        this.AddFk("ES_RuleRel_Rtts", "RuleId", "RuleId", Enum_DelAction.cascade);

        this.AddSubTable("ES_RuleRel_Rtfs", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_RuleRel_Rtfs", "RuleId", ObraVan.ESDataTypes.stringType, "", "", 20);
        this.AddFldInSub("ES_RuleRel_Rtfs", "RtfId", ObraVan.ESDataTypes.intType, "", "");
        this.AddFldInSub("ES_RuleRel_Rtfs", "UpdTime", ObraVan.ESDataTypes.dateType, "", "");
        this.AddFk("ES_RuleRel_Rtfs", "RuleId", "RuleId", Enum_DelAction.cascade);
    }

    /// <summary>
    /// Left empty because the mapping needs a row index and a typed object; _GetBO does the real
    /// work.
    /// </summary>
    protected override void GetBO_()
    {
    }

    /// <summary>
    /// Builds a cRuleQry from main-table row index, then adds its workflow links and fill items
    /// from the sub tables. GetAll and RefreshSpec call it for each loaded row, and the GetOne
    /// methods call it for row 0.
    /// </summary>
    protected cRuleQry _GetBO(int index = 0)
    {
        cRuleQry x = new cRuleQry();
        // ImportFromXml checks ExistsInDB to choose Update over Add, so any object produced here
        // is treated as already stored.
        x.ExistsInDB = true;
        x.RuleId = MainTable.GetFldValue<string>("RuleId", index);
        // The load-time RuleId and RuleName are kept in the _0 fields, because _SetBO passes them
        // as the second value to SetFldValue for those two fields.
        x.RuleId_0 = x.RuleId;
        x.RtId = MainTable.GetFldValue<string>("RtId", index);
        x.RuleName = MainTable.GetFldValue<string>("RuleName", index);
        x.RuleName_0 = x.RuleName;
        x.RuleDesc = MainTable.GetFldValue<string>("RuleDesc", index);
        x.RuleType = (Enum_RuleType)MainTable.GetFldValue<int>("RuleType", index);
        x.RuleSpec = MainTable.GetFldValue<string>("RuleSpec", index);
        x.AppOrder = MainTable.GetFldValue<int>("AppOrder", index);
        x.Op = MainTable.GetFldValue<string>("Op", index);
        x.FilterCond = MainTable.GetFldValue<string>("FilterCond", index);
        x.DbType = (DBMSTypes)MainTable.GetFldValue<int>("DbType", index);
        // WftIds is taken from TIds here, but FillWftInfo then overwrites it with the ids gathered
        // from ES_WftRules, so the sub table rows decide the final value.
        x.WftIds = MainTable.GetFldValue<string>("TIds", index);
        x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
        x.CreUid = MainTable.GetFldValue<int>("CreUId", index);
        x.CreUName = MainTable.GetFldValue<string>("CreUName", index);
        x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
        x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
        x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
        x.Ver = MainTable.GetFldValue<int>("Ver", index);
        // Flags are decoded in two ways: "!= 0" treats any nonzero value as true, while "== 1"
        // accepts only 1. A stored 2 therefore gives UseIsNull true but IsNullLock false.
        x.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", index) != 0;
        x.NotAddRcIdRel = MainTable.GetFldValue<int>("NotAddRcIdRel", index) != 0;
        x.IsNullLock = MainTable.GetFldValue<int>("IsNullLock", index) == 1;
        x.IsUnLock = MainTable.GetFldValue<int>("IsUnLock", index) == 1;
        x.Dts = MainTable.GetFldValue<string>("SDts", index);
        x.JoinCond = MainTable.GetFldValue<string>("JoinCond", index);
        x.SortFlds = MainTable.GetFldValue<string>("SortFlds", index);
        x.InputVars = MainTable.GetFldValue<string>("InputVars", index);
        x.IsDistinct = MainTable.GetFldValue<int>("IsDistinct", index) != 0;
        x.TopN = MainTable.GetFldValue<int>("TopN", index);
        x.AppHide = MainTable.GetFldValue<int>("AppHide", index) == 1;
        x.AppVBA = MainTable.GetFldValue<int>("AppVBA", index) == 1;
        x.ExecCondition = MainTable.GetFldValue<string>("ExecCondition", index);
        x.ExecConSpec = MainTable.GetFldValue<string>("ExecConSpec", index);
        x.AppMenu = MainTable.GetFldValue<int>("AppMenu", index) == 1;
        x.IsDistinctFromSelf = MainTable.GetFldValue<int>("DistinctFromSelf", index) != 0;
        x.HInterval = MainTable.GetFldValue<int>("HInterval", index);
        x.IntervalUnit = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("IntervalUnit", index);
        x.StartCondText = MainTable.GetFldValue<string>("StartCondText", index);
        x.StartCondSpec = MainTable.GetFldValue<string>("StartCondSpec", index);
        x.StopCondText = MainTable.GetFldValue<string>("StopCondText", index);
        x.StopCondSpec = MainTable.GetFldValue<string>("StopCondSpec", index);
        x.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)MainTable.GetFldValue<int>("StopCondJudgeAt", index);
        x.CaxDocType = MainTable.GetFldValue<int>("CaxDocType", index);
        x.CaxDts = MainTable.GetFldValue<string>("CaxDts", index);
        x.CaxDtNames = MainTable.GetFldValue<string>("CaxDtNames", index);
        x.Optimized = MainTable.GetFldValue<int>("Optimized", index) != 0;
        x.OptimizedManualSelection = MainTable.GetFldValue<int>("OptimizedManualSelection", index);
        x.PageSize = MainTable.GetFldValue<int>("PageSize", index);
        x.RuleRemark = MainTable.GetFldValue<string>("RuleRemark", index);
        // These FillManner settings are read from the main row, yet _SetBO stores most of them in
        // ES_RuleQry, so a round trip reads them back the same way.
        x.FillManner.RttIdDest = MainTable.GetFldValue<int>("RttIdDest", index);
        x.FillManner.DtNameDest = MainTable.GetFldValue<string>("DtName", index);
        x.FillManner.DestTabStyle = (CESEnum_TabStyle)MainTable.GetFldValue<int>("Style", index);
        x.FillManner.IfClearDataFld = MainTable.GetFldValue<int>("IfClearDataFld", index) != 0;
        x.FillManner.IfDelRow = MainTable.GetFldValue<int>("IfDelRow", index) != 0;
        x.FillManner.FillIfNotMatch = MainTable.GetFldValue<int>("FillIfNotMatch", index) != 0;
        x.FillManner.FillAtTop = MainTable.GetFldValue<int>("FillAtTop", index) != 0;
        x.FillManner.IfReOrder = MainTable.GetFldValue<int>("IfReOrder", index) != 0;
        x.FillManner.DropdownOrdBy = MainTable.GetFldValue<string>("OrdBySpec", index);
        x.FillManner.DropdownOrd = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdBy", index);

        // Several rules can be loaded at once by GetAll, so the sub tables may hold rows of many
        // rules. Both helpers filter those rows by x.RuleId, and they must run after RuleId is
        // set.
        this.FillWftInfo(ref x);
        this.FillFillItems(ref x);
        return x;
    }

    /// <summary>
    /// Scans every ES_WftRules row and joins the TId and TName of rows matching x.RuleId into two
    /// parallel comma lists. For example, matching rows with TId 3 and 7 build ",3,7", which
    /// becomes "3,7". When no row matches, both lists stay empty.
    /// </summary>
    private void FillWftInfo(ref cRuleQry x)
    {
        string ids = "";
        string names = "";
        BOTable tb = this.SubTable("ES_WftRules");
        int row;
        for (row = 0; row < tb.RecordNum; row++)
        {
            // Compares the text form of the field with RuleId, so the match is an exact,
            // case-sensitive string equality.
            if (tb.GetFldText("RuleId", row) == x.RuleId)
            {
                ids = ids + "," + tb.GetFldText("TId", row);
                names = names + "," + tb.GetFldText("TName", row);
            }
        }
        // Each piece was added with a leading comma, and only the first character is cut. Names
        // are trimmed only when ids is non-empty, which holds whenever any row matched.
        if (!string.IsNullOrEmpty(ids))
        {
            ids = ids.Substring(1);
            names = names.Substring(1);
        }
        x.WftIds = ids;
        x.WftNames = names;
    }

    /// <summary>
    /// Adds one ESRuleQry_FillItem to x.FillManner for each ES_RuleFill row whose RuleId matches,
    /// in row order. FillManner is not cleared here, so this relies on x being the fresh object
    /// from _GetBO.
    /// </summary>
    private void FillFillItems(ref cRuleQry x)
    {
        BOTable tb = this.SubTable("ES_RuleFill");

        ESRuleQry_FillItem fi;
        int row;
        for (row = 0; row < tb.RecordNum; row++)
        {
            if (tb.GetFldText("RuleId", row) == x.RuleId)
            {
                fi = new ESRuleQry_FillItem();
                fi.RtfIdDest = tb.GetFldValue<int>("RtfIdDest", row, false);
                fi.Expr = tb.GetFldValue<string>("Expr", row, false);
                fi.Op = (Enum_RuleFillOp)tb.GetFldValue<int>("Op", row, false);
                fi.Ord = (CESEnum_OrdType)tb.GetFldValue<int>("Ord", row, false);
                fi.Num = tb.GetFldValue<int>("Num", row, false);
                // Only a stored 1 marks an item as locked; any other value leaves it unlocked.
                fi.Locked = tb.GetFldValue<int>("Locked", row, false) == 1;
                fi.FldName = tb.GetFldValue<string>("FldName", row, false);
                fi.BaseType = (CESEnum_BaseType)tb.GetFldValue<int>("BaseType", row, false);
                fi.HeadMark= tb.GetFldValue<int>("HeadMark", row, false);
                fi.SheetId= tb.GetFldValue<int>("SheetId", row, false);
                fi.PicType = tb.GetFldValue<string>("PicType", row, false);
                fi.SpecialBaseType = (CESEnum_SpecialBaseType)tb.GetFldValue<int>("SpecialBaseType", row, false);
                x.FillManner.Add(fi);
            }
        }
        // MakeDesc runs once, after every item is in place, so the description covers the whole
        // list.
        x.FillManner.MakeDesc();
    }

    /// <summary>
    /// Empty for the same reason as GetBO_: _SetBO takes the object to write as a parameter.
    /// </summary>
    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Writes one rule into the buffers. The main table and ES_RuleQry get row 0, each fill item
    /// gets its own ES_RuleFill row, and each id in a comma list gets one row in its link table. An
    /// empty or null list writes no rows to its table. A piece that is not an integer makes
    /// int.Parse throw, and the catch of the calling method receives it.
    /// </summary>
    protected void _SetBO(cRuleQry x)
    {
        int row;
        BOTable tb;
        int i;
        string[] rowsStr;
        // Starts from cleared values so that rows left by earlier reads, such as the AppOrder row
        // GetMaxAppOrder loads during Add, are not saved along with this rule.
        ClearValues();
        row = 0;
        // MainTable
        MainTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0, row);
        MainTable.SetFldValue("RtId", x.RtId, x.RtId, row);
        // RuleId and RuleName use the overload that also receives the values captured at load time
        // in RuleId_0 and RuleName_0. The remaining fields use the long overload with the same
        // fixed options.
        MainTable.SetFldValue("RuleName", x.RuleName, x.RuleName_0, row);
        MainTable.SetFldValue("RuleDesc", x.RuleDesc, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RuleType", x.RuleType, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RuleSpec", x.RuleSpec, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("AppOrder", x.AppOrder, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Op", x.Op, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("FilterCond", x.FilterCond, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("DbType", x.DbType, row, false, null, Enum_FldValueState.normal, true, false, true);
        // The workflow ids go both into TIds as text and, just below, into one ES_WftRules row
        // each.
        MainTable.SetFldValue("TIds", x.WftIds, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreTime", x.CreTime, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreUId", x.CreUid, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreUName", x.CreUName, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdTime", x.UpdTime, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdUId", x.UpdUid, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdUName", x.UpdUName, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Ver", x.Ver, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UseIsNull", x.UseIsNull ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("NotAddRcIdRel", x.NotAddRcIdRel ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("AppHide", x.AppHide ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("AppMenu", x.AppMenu ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("AppVBA", x.AppVBA ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RuleRemark", x.RuleRemark, row, false, null, Enum_FldValueState.normal, true, false, true);

        tb = null;

        // sub RuleWfts
        if (!string.IsNullOrEmpty(x.WftIds))
        {
            // For WftIds "3,7", row 0 gets TId 3 and row 1 gets TId 7, and both rows get x.RuleId.
            // A list such as "3,,7" contains an empty piece, which int.Parse rejects.
            tb = this.SubTable("ES_WftRules");
            rowsStr = x.WftIds.Split( ',');
            for (i = 0; i < rowsStr.Length; i++)
            {
                tb.SetFldValue("TId", int.Parse(rowsStr[i]), i, false, null, Enum_FldValueState.normal, true, false, true);
                tb.SetFldValue("RuleId", x.RuleId, i, false, null, Enum_FldValueState.normal, true, false, true);
            }
        }

        // ES_RuleQry表
        tb = this.SubTable("ES_RuleQry");
        // ES_RuleQry is One2One, so everything goes into row 0, reusing the row variable that is
        // still 0. Its RuleId also carries the original value, like the main table.
        tb.SetFldValue("RuleId", x.RuleId, x.RuleId_0, row);
        tb.SetFldValue("RttIdDest", x.FillManner.RttIdDest, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("SDts", x.Dts, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("JoinCond", x.JoinCond, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("SortFlds", x.SortFlds, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("InputVars", x.InputVars, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("IsDistinct", x.IsDistinct ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("TopN", x.TopN, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("ExecCondition", x.ExecCondition, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("ExecConSpec", x.ExecConSpec, row, false, null, Enum_FldValueState.normal, true, false, true);
        
        tb.SetFldValue("IfClearDataFld", x.FillManner.IfClearDataFld ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("IfDelRow", x.FillManner.IfDelRow ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("FillIfNotMatch", x.FillManner.FillIfNotMatch ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("FillAtTop", x.FillManner.FillAtTop ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("IfReOrder", x.FillManner.IfReOrder ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("DistinctFromSelf", x.IsDistinctFromSelf ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("HInterval", x.HInterval, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("IntervalUnit", (int)x.IntervalUnit, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("StartCondText", x.StartCondText, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("StartCondSpec", x.StartCondSpec, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("StopCondText", x.StopCondText, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("StopCondSpec", x.StopCondSpec, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("StopCondJudgeAt", (int)x.StopCondJudgeAt, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("CaxDocType", x.CaxDocType, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("CaxDts", x.CaxDts, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("CaxDtNames", x.CaxDtNames, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("OptimizedManualSelection", x.OptimizedManualSelection, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("Optimized", x.Optimized ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("OrdBySpec", x.FillManner.DropdownOrdBy, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("OrdBy", (int)x.FillManner.DropdownOrd, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("PageSize", x.PageSize, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("IsNullLock", x.IsNullLock ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        tb.SetFldValue("IsUnLock", x.IsUnLock ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);

        // Row starts at -1 and is raised before each write, so n fill items fill rows 0 to n-1.
        // Only the seven stored columns are written; the view-only ones are skipped.
        tb = this.SubTable("ES_RuleFill");
        row = -1;
        foreach(ESRuleQry_FillItem fi in x.FillManner) { 
            row++;
            tb.SetFldValue("RuleId", x.RuleId, row, false, null, Enum_FldValueState.normal, true, false, true);
            tb.SetFldValue("RtfIdDest", fi.RtfIdDest, row, false, null, Enum_FldValueState.normal, true, false, true);
            tb.SetFldValue("Expr", fi.Expr, row, false, null, Enum_FldValueState.normal, true, false, true);
            tb.SetFldValue("Op", fi.Op, row, false, null, Enum_FldValueState.normal, true, false, true);
            tb.SetFldValue("Ord", (int)fi.Ord, row, false, null, Enum_FldValueState.normal, true, false, true);
            tb.SetFldValue("Num", fi.Num, row, false, null, Enum_FldValueState.normal, true, false, true);
            tb.SetFldValue("Locked", fi.Locked? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        }

        // The four Rela lists follow the same split-and-parse pattern as WftIds. Each id becomes
        // one row at index i, carrying x.RuleId and the parsed integer.
        if (!string.IsNullOrEmpty(x.Rela.RelaRtts))
        {
            tb = this.SubTable("ES_RuleRel_Rtts");
            rowsStr = x.Rela.RelaRtts.Split( ',');
            for (i = 0; i < rowsStr.Length; i++)
            {
                tb.SetFldValue("RuleId", x.RuleId, i, false, null, Enum_FldValueState.normal, true, false, true);
                tb.SetFldValue("RttId", int.Parse(rowsStr[i]), i, false, null, Enum_FldValueState.normal, true, false, true);
            }
        }

        if (!string.IsNullOrEmpty(x.Rela.RelaRtfs))
        {
            tb = this.SubTable("ES_RuleRel_Rtfs");
            rowsStr = x.Rela.RelaRtfs.Split( ',');
            for (i = 0; i < rowsStr.Length; i++)
            {
                tb.SetFldValue("RuleId", x.RuleId, i, false, null, Enum_FldValueState.normal, true, false, true);
                tb.SetFldValue("RtfId", int.Parse(rowsStr[i]), i, false, null, Enum_FldValueState.normal, true, false, true);
            }
        }

        if (!string.IsNullOrEmpty(x.Rela.RelaDataTables))
        {
            tb = this.SubTable("ES_RuleRel_Dt");
            rowsStr = x.Rela.RelaDataTables.Split( ',');
            for (i = 0; i < rowsStr.Length; i++)
            {
                tb.SetFldValue("RuleId", x.RuleId, i, false, null, Enum_FldValueState.normal, true, false, true);
                tb.SetFldValue("DtId", int.Parse(rowsStr[i]), i, false, null, Enum_FldValueState.normal, true, false, true);
            }
        }

        if (!string.IsNullOrEmpty(x.Rela.RelaDataFields))
        {
            tb = this.SubTable("ES_RuleRel_DtFld");
            rowsStr = x.Rela.RelaDataFields.Split( ',');
            for (i = 0; i < rowsStr.Length; i++)
            {
                tb.SetFldValue("RuleId", x.RuleId, i, false, null, Enum_FldValueState.normal, true, false, true);
                tb.SetFldValue("FldId", int.Parse(rowsStr[i]), i, false, null, Enum_FldValueState.normal, true, false, true);
            }
        }
    }



    /// <summary>
    /// Init_ must run before any other call, because every method relies on the registered table
    /// and field names.
    /// </summary>
    public cRuleQryRepo()
    {
        this.Init_();
    }

    /// <summary>
    /// Loads one rule by RuleId. The result is null whenever the base GetOne reports false, so a
    /// caller cannot tell from the return value whether the rule was missing or the read failed;
    /// ErrInfo has to be checked for that.
    /// </summary>
    public cRuleQry GetOne(string id)
    {
        this.ClearValuesAndFilter();
        MainTable.SetFilter("RuleId", id);
        if (!this.GetOne(false,"","",true))
        {
            return null;
        }
        return this._GetBO();
    }

    /// <summary>
    /// Looks a rule up by name within one RtId, the same pair registered with AddAk. Both filters
    /// are set after ClearValuesAndFilter, so they apply together.
    /// </summary>
    public cRuleQry GetOne(string name,string rtId)
    {
        this.ClearValuesAndFilter();
        MainTable.SetFilter("RuleName", name);
        MainTable.SetFilter("RtId", rtId);
        if (!this.GetOne(false, "", "", true))
        {
            return null;
        }
        return this._GetBO();
    }

    /// <summary>
    /// Saves a new rule. The steps are: join the caller's transaction when dba is given, begin a
    /// transaction, regenerate the spec texts, assign an id or raise Ver, place the rule last in
    /// AppOrder, write the buffers, add, log, and commit. Every early return still passes through
    /// the finally block.
    /// </summary>
    public bool Add(ref cRuleQry x, IDBAccessor dba = null, string tabNames = "", string fldNames = "")
    {
        bool transStarted = false;
        string strRuleSpec;
        try
        {
            ClearErr();

            if (dba != null)
            {
                this.JoinTrans(dba);
            }
            // transStarted is passed by reference here and to CommitTrans, then handed to EndTrans
            // in finally. This makes the outcome of this call decide how the transaction is closed
            // on every exit path.
            this.BeginTrans(ref transStarted);

            // 生成规则说明。
            strRuleSpec = x.GetSpec_(this.m_oConnState, "", "");
            // GetSpec_ reports failure through x.ErrInfo rather than by its return value, so the
            // error is copied into this repository before returning false.
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }
            x.RuleSpec = strRuleSpec;

            // Unlike Update, the three condition specs are rebuilt only when their source text is
            // non-empty; otherwise x keeps whatever spec it already holds.
            if (!string.IsNullOrEmpty(x.ExecCondition))
            {
                x.ExecConSpec = x.MakeExecConSpec(this.m_oConnState, tabNames, fldNames);
                if (x.ErrInfo.HasError())
                {
                    SetErr(x.ErrInfo);
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(x.StartCondText))
            {
                x.StartCondSpec = x.MakeStartCondSpec(m_oConnState, tabNames, fldNames);
                if (x.ErrInfo.HasError())
                {
                    SetErr(x.ErrInfo);
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(x.StopCondText))
            {
                x.StopCondSpec = x.MakeStopCondSpec(m_oConnState, tabNames, fldNames);
                if (x.ErrInfo.HasError())
                {
                    SetErr(x.ErrInfo);
                    return false;
                }
            }

            // An empty RuleId gets a new system id. A rule that already has an id is treated as a
            // new version of it, and its Ver goes up by one.
            if (string.IsNullOrEmpty(x.RuleId))
            {
                x.RuleId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRuleId, 1);
            }
            else
            {
                x.Ver++;
            }
            // If the rules under this RtId have AppOrder 1 and 4, the new rule gets 5; if there
            // are none, it gets 1. This must run before _SetBO, because GetMaxAppOrder loads a row
            // into MainTable and _SetBO clears it.
            x.AppOrder = this.GetMaxAppOrder(x.RtId) + 1;
            _SetBO(x);
            // When the base Add fails, the method returns false without logging, and its own error
            // state stands.
            if (!this.Add(false, "", true))
            {
                return false;
            }

            // 记录新增规则日志。
            int iError1 = (int)Enum_AppErrsEs.g1_logs_addRule;
            // The log entry uses the add pair from Enum_AppErrsEs, formats the message with the
            // rule name, and passes RtId as the last argument.
            int iError2 = (int)Enum_AppErrsEs.g1_logs_addRule_1;
            LogAction(iError1,
                       GetErrMsg(iError2, x.RuleName),
                       CESEnum_AppNo.ExcelClient,
                       CESEnum_LogType.UserOperation,
                       x.RtId);

            // ResetOriginalValues runs only after a successful commit, so a failed save leaves the
            // object's original values as they were.
            bool functionReturnValue = this.CommitTrans(ref transStarted);
            if (functionReturnValue)
            {
                x.ResetOriginalValues();
            }
            return functionReturnValue;
        }
        catch (Exception ex)
        {
            // Any exception, including the ESProgException from GetMaxAppOrder or a
            // FormatException from _SetBO, is turned into a custom error, and the method returns
            // false.
            SetErr("Error in cRuleQry.Add: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(transStarted);
        }
    }

    /// <summary>
    /// Returns the highest AppOrder among the rules with this RtId, or 0 when there are none. It
    /// reads only AppOrder, ordered "AppOrder desc", so row 0 holds the largest value. It reuses
    /// MainTable and overwrites its values and filter.
    /// </summary>
    private int GetMaxAppOrder(string strRtId)
    {
        this.MainTable.ClearValuesAndFilter();
        this.MainTable.SetFilter("RtId", strRtId);
        if (!this.MainTable.GetList(false, "AppOrder", "AppOrder desc", false, 1))
        {
            // A read failure is thrown rather than returned, and the try block in Add catches it.
            throw (new ESProgException("Error in cRuleQry._GetMaxAppOrder: " + this.MainTable.ErrDescription));
        }
        if (MainTable.RecordNum == 0)
        {
            return 0;
        }

        return MainTable.GetFldValue<int>("AppOrder", 0);
    }

    /// <summary>
    /// Re-saves an existing rule inside a transaction. Unlike Add, all four spec texts are always
    /// rebuilt, and the replace names are passed into each, which lets RefreshSpec regenerate texts
    /// after tables or fields were renamed. AppOrder and RuleId are left as the object holds them.
    /// </summary>
    public bool Update(ref cRuleQry x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
    {
        bool transStarted = false;
        try
        {
            // Here the object's own ErrInfo is reset instead of calling ClearErr. Each generator
            // below signals failure through that ErrInfo.
            x.ErrInfo.Reset();

            if (dba != null)
            {
                this.JoinTrans(dba);
            }
            this.BeginTrans(ref transStarted);

            x.RuleSpec = x.GetSpec_(this.m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                // During a rename refresh the message gets the rule's identity appended, for
                // example "(R1,Q)" for RtId R1 and RuleName Q, so the caller can tell which of
                // many rules failed.
                if (replaceDtName != "" || replaceFldNames != "")
                {
                    x.ErrInfo.AppendErrMsg("(" + x.RtId + "," + x.RuleName + ")");
                }
                this.SetErr(x.ErrInfo);
                return false;
            }
            x.ExecConSpec = x.MakeExecConSpec(this.m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }
            x.StartCondSpec = x.MakeStartCondSpec(this.m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }
            x.StopCondSpec = x.MakeStopCondSpec(this.m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }

            // Ver is raised before the save is attempted, so it stays raised on the object even if
            // Update or the commit then fails.
            x.Ver++;
            _SetBO(x);
            // When the base Update returns false, the method stops before logging, and the finally
            // block closes the transaction.
            if (!this.Update(false, "", false, ""))
            {
                return false;
            }
            
            // 记录更新规则日志。
            int iError1 = (int)Enum_AppErrsEs.g1_logs_UpdateRule;
            int iError2 = (int)Enum_AppErrsEs.g1_logs_UpdateRule_1;
            this.LogAction(iError1,
                       this.GetErrMsg(iError2, x.RuleName),
                       CESEnum_AppNo.ExcelClient,
                       CESEnum_LogType.UserOperation,
                       x.RtId);

            // As in Add, original values are reset only once the commit has succeeded.
            bool functionReturnValue = this.CommitTrans(ref transStarted);
            if (functionReturnValue)
            {
                x.ResetOriginalValues();
            }
            return functionReturnValue;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleQry.Update: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(transStarted);
        }
    }

    /// <summary>
    /// Deletes one rule by id. It first reads RuleName and RtId, outside the transaction, so the
    /// log entry can name the rule after its row is gone. The RuleId filter set here stays in place
    /// for the base Delete.
    /// </summary>
    public bool Delete(string ruleId, IDBAccessor dba = null)
    {
        bool transStarted = false;
        string strRuleName;
        string strDtId;
        try
        {
            // 取出删除日志中要记录的规则名。
            this.ClearValuesAndFilter();
            MainTable.SetFilter("RuleId", ruleId);
            if (!MainTable.GetOne("RuleName,RtId",false))
            {
                // A failed lookup hands the table's ErrInfo to ThrowError; the catch below is what
                // turns any exception into a false result.
                ThrowError(MainTable.ErrInfo);
            }
            strRuleName = MainTable.GetFldValue<string>("RuleName", 0);
            strDtId = MainTable.GetFldValue<string>("RtId", 0);

            if (dba != null)
            {
                this.JoinTrans(dba);
            }
            this.BeginTrans(ref transStarted);

            // The base Delete works on the current main-table filter, which is the single RuleId
            // set above.
            if (!this.Delete(true, false, true))
            {
                return false;
            }

            // Logging comes after CommitTrans, and the method returns the commit result whatever
            // LogAction does. The RtId read earlier is passed as the log's last argument.
            bool functionReturnValue = this.CommitTrans(ref transStarted);

            // 记录删除规则日志。
            int iError1 = (int)Enum_AppErrsEs.g1_logs_deleteRule;
            int iError2 = (int)Enum_AppErrsEs.g1_logs_deleteRule_1;
            this.LogAction(iError1,
                       this.GetErrMsg(iError2, strRuleName),
                       CESEnum_AppNo.ExcelClient,
                       CESEnum_LogType.UserOperation,
                       strDtId);
            return functionReturnValue;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleQry.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(transStarted);
        }
    }

    /// <summary>
    /// Deletes every rule whose RtId matches, using the same filter-then-Delete sequence as Delete,
    /// and writes no log entry.
    /// </summary>
    public bool DeleteOnRtId(string rtId, IDBAccessor dba = null)
    {
        bool transStarted = false;
        try
        {
            this.ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId);

            if (dba != null)
            {
                this.JoinTrans(dba);
            }
            this.BeginTrans(ref transStarted);

            if (!this.Delete(true, false, true))
            {
                return false;
            }

            bool functionReturnValue = this.CommitTrans(ref transStarted);


            return functionReturnValue;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleQry.DeleteOnRtId: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(transStarted);
        }
    }

    /// <summary>
    /// Writes x into the buffers with _SetBO, then asks MainTable to check row 0. On failure the
    /// table's error text is copied into msg. The buffers are left holding x afterwards.
    /// </summary>
    public bool CheckUnique(cRuleQry x,ref string msg)
    {
        try
        {
            _SetBO(x);
            var functionReturnValue = MainTable.CheckUnique(0, false);
            if (!functionReturnValue)
            {
                SetErr(MainTable.ErrInfo);
                msg = MainTable.ErrDescription;
            }
            return functionReturnValue;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleQry.CheckUnique:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    // 从Xml节点读出规则，并保存到数据库。
    internal cRuleBase ImportFromXml(XmlElement node, string RtId, string RuleId = "")
    {
        // Reads one rule from an XML element and saves it. A fresh object is used unless RuleId is
        // given, in which case the stored rule replaces it. The RtId set next applies only to the
        // fresh object, yet the destination-table lookup below always uses the RtId argument.
        cRuleQry x = new cRuleQry();

        ///.设置ID、RtID
        x.RtId = RtId;
        // A RuleId that GetOne cannot find ends the import with null before anything is read from
        // the XML.
        if (!string.IsNullOrEmpty(RuleId))
        {
            x = this.GetOne(RuleId);
            if (x == null)
            {
                return null;
            }
        }

        ///.设置规则名称
        x.RuleName = Pubfunc.getNodeAttr(node, "RuleName");
        // Attribute names must match the XML exactly, and several differ in case from the
        // properties, such as "DBType", "DTs" and "hInterval". Each integer read gives the default
        // 0 argument.
        x.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(node, "RuleType", 0);
        x.FilterCond = Pubfunc.getNodeAttr(node, "FilterCond");
        x.Op = Pubfunc.getNodeAttr(node, "Op");
        x.AppOrder = Pubfunc.getNodeAttr(node, "AppOrder", 0);
        x.DbType = (DBMSTypes)Pubfunc.getNodeAttr(node, "DBType", 0);
        x.JoinCond = Pubfunc.getNodeAttr(node, "JoinCond");
        x.SortFlds = Pubfunc.getNodeAttr(node, "SortFlds");
        x.Dts = Pubfunc.getNodeAttr(node, "DTs");
        x.InputVars = Pubfunc.getNodeAttr(node, "InputVars");
        // IsDistinct is assigned again from the "IsDistinct" attribute further down, and that
        // later value is the one the object keeps.
        x.IsDistinct = Pubfunc.getNodeAttr(node, "", 0) != 0;
        x.TopN = Pubfunc.getNodeAttr(node, "TopN", 0);
        x.AppHide = Pubfunc.getNodeAttr(node, "AppHide", 0) != 0;
        x.AppMenu = Pubfunc.getNodeAttr(node, "AppMenu", 0) != 0;
        x.AppVBA = Pubfunc.getNodeAttr(node, "AppVBA", 0) != 0;
        x.ExecCondition = Pubfunc.getNodeAttr(node, "ExecCondition");
        x.UseIsNull = Pubfunc.getNodeAttr(node, "UseIsNull", 0) != 0;
        x.CaxDocType = Pubfunc.getNodeAttr(node, "CaxDocType", 0);
        x.CaxDts = Pubfunc.getNodeAttr(node, "CaxDts");
        x.CaxDtNames = Pubfunc.getNodeAttr(node, "CaxDtNames");
        x.IsDistinctFromSelf = Pubfunc.getNodeAttr(node, "IsDistinctFromSelf", 0) != 0;
        x.HInterval = Pubfunc.getNodeAttr(node, "hInterval", 0);
        x.StartCondText = Pubfunc.getNodeAttr(node, "StartCondText");
        x.IntervalUnit = (CESEnum_TimeUnit)Pubfunc.getNodeAttr(node, "IntervalUnit", 0);
        x.StopCondText = Pubfunc.getNodeAttr(node, "StopCondText");
        x.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)Pubfunc.getNodeAttr(node, "StopCondJudgeAt", 0);
        x.OptimizedManualSelection = Pubfunc.getNodeAttr(node, "OptimizedManualSelection", 0);
        x.Optimized = Pubfunc.getNodeAttr(node, "Optimized", 0) != 0;
        x.NotAddRcIdRel = Pubfunc.getNodeAttr(node, "NotAddRcIdRel", 0) != 0;
        x.PageSize = Pubfunc.getNodeAttr(node, "PageSize", 0);
        x.IsDistinct = Pubfunc.getNodeAttr(node, "IsDistinct", 0) != 0;
        x.IsNullLock = Pubfunc.getNodeAttr(node, "IsNullLock", 0) != 0;
        x.IsUnLock = Pubfunc.getNodeAttr(node, "IsUnLock", 0) != 0;
        x.RuleRemark = Pubfunc.getNodeAttr(node, "RuleRemark");

        //'.manners节点处理
        XmlElement manners = (XmlElement)node.SelectSingleNode("Manners");
        // The fill settings come from the Manners child element; its DtNameDest names the
        // destination table, which is resolved just below.
        x.FillManner.DtNameDest = Pubfunc.getNodeAttr(manners, "DtNameDest");
        //'.设置规则填充的目标数据表

        ESRtTableRepo RtRepo = new ESRtTableRepo();
        // The table repository is connected through this repository's m_oDba, so both read through
        // the same database accessor.
        RtRepo.Connect(m_oDba);

        //'.获取填充的目标数据表中心对象
        ESRtTable rt = RtRepo.GetByDtName(RtId, x.FillManner.DtNameDest);
        // If no destination table matches RtId and DtNameDest, the table repository's error is
        // copied here, and the import stops with null before any save.
        if (rt == null)
        {
            SetErr(RtRepo.ErrInfo);
            return null;
        }
        // The destination is stored by the resolved table's Id, not by its name.
        x.FillManner.RttIdDest = rt.Id;

        x.FillManner.IfClearDataFld = Pubfunc.getNodeAttr(manners, "IfClearDataFld", 0) != 0;
        x.FillManner.IfDelRow = Pubfunc.getNodeAttr(manners, "IfDelRow", 0) != 0;
        x.FillManner.FillIfNotMatch = Pubfunc.getNodeAttr(manners, "FillIfNotMatch", 0) != 0;
        x.FillManner.FillAtTop = Pubfunc.getNodeAttr(manners, "FillAtTop", 0) != 0;
        x.FillManner.IfReOrder = Pubfunc.getNodeAttr(manners, "IfReOrder", 0) != 0;
        x.FillManner.DestTabStyle = (CESEnum_TabStyle)Pubfunc.getNodeAttr(manners, "DestTabStyle", 0);
        x.FillManner.DropdownOrdBy = Pubfunc.getNodeAttr(manners, "OrdBySpec");
        x.FillManner.DropdownOrd = (CESEnum_OrdType)Pubfunc.getNodeAttr(manners, "OrdBy", 0);

        //'.处理填充字段节点

        x.FillManner.Clear();
        // Each child element of Manners becomes a fill item only if its FldName is a field of the
        // destination table with a nonzero Id. For example, children named A and Z against a table
        // holding only A give one item, and Z is dropped without an error.
        ESRtField fld = null;
        foreach (XmlElement  node2 in manners.ChildNodes)
        {
            if (rt.Fields.ContainsKey(Pubfunc.getNodeAttr(node2, "FldName")))
            {
                fld = rt.Fields.Item(Pubfunc.getNodeAttr(node2, "FldName"));
                if (fld != null && fld.Id != 0)
                    x.FillManner.Add(fld.Id, fld.Name, Pubfunc.getNodeAttr(node2, "expr"), (Enum_RuleFillOp)Pubfunc.getNodeAttr(node2, "Op", 0),
                        (CESEnum_OrdType)Pubfunc.getNodeAttr(node2, "ord", 0), Pubfunc.getNodeAttr(node2, "num", 0), Pubfunc.getNodeAttr(node2, "locked", 0) != 0,
                                fld.BaseType, Pubfunc.getNodeAttr(node2, "HeadMark", 0));
            }
        }
        // Both descriptions are rebuilt after the fill list is complete, before the save
        // regenerates the spec texts.
        x.FillManner.MakeDesc();
        x.MakeDesc();

        bool saved;
        // An object loaded through GetOne has ExistsInDB set by _GetBO and is updated; a fresh one
        // is added, getting a new id and the last AppOrder. Neither call passes a transaction or
        // replace names.
        if (x.ExistsInDB)
        {
            saved = Update(ref x);
        }
        else
        {
            saved = Add(ref x);
        }
        if (!saved)
        {
            return null;
        }
        return x;
    }

    #region GetAll


    /// <summary>
    /// Builds filters from the comma lists in filter and returns the matching rules keyed by
    /// RuleId. Empty lists add no condition. This overload has no try block, so a non-integer
    /// RuleType entry lets int.Parse throw straight to the caller.
    /// </summary>
    public cRuleQrys GetAll(CESType_FilterRule filter)
    {
        this.ClearValuesAndFilter();
        string[] fs=null;
        if (!string.IsNullOrEmpty(filter.rtIds))
        {
            fs = filter.rtIds.Split( ',');
            // The first value starts an "in" filter and the rest are appended to it, so rtIds
            // "R1,R2" selects rules whose RtId is R1 or R2.
            MainTable.SetFilter("RtId", fs[0],op:"in");
            for (int i = 1; i <fs.Length;i++)
                 MainTable.AddValue2Filter("RtId", fs[i]);
        }
        if (!string.IsNullOrEmpty(filter.Ids))
        {
            fs = filter.Ids.Split( ',');
            MainTable.SetFilter("RuleId", fs[0],op:"in");
            for (int i = 1; i < fs.Length; i++)
                MainTable.AddValue2Filter("RuleId", fs[i]);
        }
        if (!string.IsNullOrEmpty(filter.Names))
        {
            fs = filter.Names.Split( ',');
            MainTable.SetFilter("RuleName", fs[0],op:"in");
            for (int i = 1; i < fs.Length; i++)
                MainTable.AddValue2Filter("RuleName", fs[i]);
        }
        if (!string.IsNullOrEmpty(filter.Op))
        {
            fs = filter.Op.Split( ',');
            // Op values go into a "like" filter instead of "in", with the further values appended
            // in the same way.
            MainTable.SetFilter("Op", fs[0],op:"like");
            for (int i = 1; i < fs.Length; i++)
                MainTable.AddValue2Filter("Op", fs[i]);
        }
        if (!string.IsNullOrEmpty(filter.RuleType))
        {
            fs = filter.RuleType.Split( ',');
            // RuleType values are parsed to integers because the field is registered as intType.
            MainTable.SetFilter("RuleType", int.Parse(fs[0]),op:"in");
            for (int i = 1; i < fs.Length; i++)
                MainTable.AddValue2Filter("RuleType", int.Parse(fs[i]));
        }
        //.如果指定版式，取出引用本版式的所有规则。
        bool useSubTabFilter = true;
        // A nonzero wftId filters ES_WftRules on TId, and GetList then receives false instead of
        // true.
        if (filter.wftId != 0)
        {
            useSubTabFilter = false;
            BOTable tb = this.SubTable("ES_WftRules");
            tb.SetFilter("TId", filter.wftId);
        }
    // A failed list read returns null, which is distinct from an empty collection returned when
    // nothing matched.
    if (!GetList(useSubTabFilter))
    {
            return null;
    }

    var rules = new cRuleQrys();
    cRuleQry rule = null;
        // Each loaded row is mapped by _GetBO, so the sub tables loaded by GetList supply each
        // rule's workflow links and fill items.
        for (var i = 0; i < MainTable.RecordNum; i++)
    {
            rule = _GetBO(i);
            if (!filter.ContainDisabled)
        {
            // Op is treated as a comma list; a rule whose list contains the text of Enum_Op.Off is
            // skipped unless ContainDisabled is set.
            if (Pubfunc.f_itemExists(((int)(Enum_Op.Off)).ToString(), rule.Op, ","))
            {
                continue;                     //.不显示禁用的规则。
            }
        }
        rules.Add(rule.RuleId, rule);
    }
    return rules;
}

    /// <summary>
    /// Convenience overload that lists the query rules of one RtId. It fills a CESType_FilterRule
    /// and passes it to GetAll(filter), which clears values and filters again itself.
    /// </summary>
    public cRuleQrys GetAll(string rtId, int wftId = 0, bool includeCadReader = false, bool containDisabled = false)
    {
        this.ClearValuesAndFilter();
        CESType_FilterRule filter = new CESType_FilterRule();
        filter.rtIds = rtId;
        filter.wftId = wftId;
        filter.ContainDisabled = containDisabled;

        string atRuleType;
        int int3; int int1; int int2;
        // The type list is built as comma text from the enum codes, and GetAll(filter) parses it
        // back into integers.
        int1 = (int)(Enum_RuleType.eRuleQry);
        atRuleType = int1.ToString();

        int2 = (int)(Enum_RuleType.eRuleQrySimple);
        atRuleType = atRuleType + "," + int2.ToString();

        int3 = (int)(Enum_RuleType.eRuleQrySimple);
        atRuleType = atRuleType + "," + int3.ToString();

        // includeCadReader appends one more type code to the list.
        if (includeCadReader)
	    {
	    	atRuleType = atRuleType + "," + (9).ToString();
	    }
        filter.RuleType=atRuleType;
        
        return this.GetAll(filter);
    }

    #endregion

    // 按新的数据表名、字段名重新生成规则说明并保存。
    // The name the facade calls it by after tables or fields were renamed.
    internal bool awg(string ids, string replaceDtName = "", string replaceFldNames = "") => RefreshSpec(ids, replaceDtName, replaceFldNames);

    /// <summary>
    /// Reloads the rules whose ids are in the comma list and re-saves each through Update with the
    /// replace names, so their spec texts are regenerated. An empty list returns true with nothing
    /// done.
    /// </summary>
    internal bool RefreshSpec(string Ids, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(Ids))
        {
            return true;
        }
    try
    {
    string[] fs;
        this.ClearValuesAndFilter();

        fs = Ids.Split( ',');
        MainTable.SetFilter("RuleId", fs[0],op:"in");
        for (int i = 1; i < fs.Length; i++)
            MainTable.AddValue2Filter("RuleId", fs[i]);
        // The read passes true to GetList, so the sub tables are loaded along with the main rows
        // that _GetBO maps.
        if (!this.GetList(true))
        {
            return false;
        }
        cRuleQry rule = null;
        cRuleQrys Rules = new cRuleQrys();
        // All rules are mapped before any update begins, because each Update runs _SetBO, which
        // clears the buffers these rows are read from.
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            rule = _GetBO(i);
            Rules.Add(rule.RuleId, rule);
        }

    // Processing stops at the first failing rule. Each Update gets no dba, so rules saved before
    // that point are not undone by this method, and the failing rule's error stays on the
    // repository.
    for (int i = 0; i < Rules.Count; i++)
        {
            rule = Rules.Item(i);
            if (!this.Update(ref rule,null, replaceDtName, replaceFldNames))
            {
                return false;
            }
        }
    return true;
    }
    catch (Exception ex)
    {
        // Exceptions from loading or mapping become a custom error, and the method returns false.
        this.SetErr("Error in cRuleQry.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed);
        return false;
    }

}
}
