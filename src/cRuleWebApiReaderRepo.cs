/*
 * Moves web-API-reader rules between cRuleWebApiReader objects and a set of database tables: one
 * main rule table read through a view, a one-to-one detail table, and several one-to-many child
 * tables keyed by RuleId. Init_ declares that layout; ReadRow turns a loaded main row plus its
 * matching child rows into an object, and WriteRow stages an object back into the same tables
 * before the base class saves them. Add and Update compute the rule's spec strings first, then
 * call WriteRow and run the base save inside a transaction that EndTrans closes in a finally
 * block. GetOne, GetList and GetRefRules load rows and call ReadRow, while RefreshSpecs and
 * ImportFromXml reuse Update and Add. Every method works on the same MainTable and sub-table
 * buffers of this instance, so loaded rows must be read out before another load or WriteRow clears
 * them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ObraVan;

/// <summary>
/// Repository for rules of type eRuleWebApiReader, built on the table-mapping services of
/// cRuleBaseRepo.
/// </summary>
public class cRuleWebApiReaderRepo : cRuleBaseRepo
{
    public cRuleWebApiReaderRepo()
    {

    }

    /// <summary>
    /// Declares the table layout. The field names used here are the exact strings that ReadRow,
    /// WriteRow and the filters use later, so a rename has to be made in all of those places. Main
    /// rows are read from ES_v_RuleWebApiReader and ordered by RtId then AppOrder, and every
    /// sub-table links back to the main row through RuleId with a cascade delete.
    /// </summary>
    protected override void Init_()
    {
        //主表查询缺省设置
        SetMainTable("ES_Rules", "ES_v_RuleWebApiReader", "", "", "RtId,AppOrder", "");

        // RuleId is the value that ReadWfts, ReadFillItems and ReadFillReqs compare against each
        // sub-table row to find the rows that belong to one rule.
        AddFldInMain("RuleId", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInMain("RtId", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInMain("RuleName", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInMain("RuleDesc", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("RuleType", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("RuleSpec", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("AppOrder", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Op", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("FilterCond", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("DbType", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("TIds", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("CreTime", ObraVan.ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CreUId", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CreUName", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("UpdTime", ObraVan.ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UpdUId", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UpdUName", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("Ver", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UseIsNull", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("RuleRemark", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);

        //从databview_s_sys_ruleCloud_preferRtf刷的字段
        AddFldInMain("RttIdDest", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        // These columns, marked with the trailing true flag and no display name, are only read
        // into the object by ReadRow. WriteRow never writes them to the main table: their values
        // are stored through the ES_RuleWebApiReader detail row, and DtName, Style and
        // WebApiNameDest are not written anywhere in this class.
        AddFldInMain("SDts", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("JoinCond", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("InputVars", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IsDistinct", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("TopN", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        // AppHide, AppMenu and AppVBA lack the read-only flag, and WriteRow writes them to the
        // main table as 1 or 0.
        AddFldInMain("AppHide", ESDataTypes.esInt);
        AddFldInMain("AppMenu", ESDataTypes.esInt);
        AddFldInMain("AppVBA", ESDataTypes.esInt);
        AddFldInMain("ExecCondition", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ExecConSpec", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IfClearDataFld", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IfDelRow", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FillIfNotMatch", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FillAtTop", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IfReOrder", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DtName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Style", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DistinctFromSelf", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("HInterval", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IntervalUnit", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("StartCondText", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("StartCondSpec", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("StopCondText", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("StopCondSpec", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("StopCondJudgeAt", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdBySpec", ESDataTypes.esString, "", "", 3000, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdBy", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IsNullLock", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IsUnLock", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("WebApiIdDest", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("WebApiNameDest", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);


        //主表唯一性约束
        MainTable.AddAk("RtId,RuleName");

        //子表查询缺省设置
        // 子表的数据和子类对象值的双向传送。
        // 用什么表做子表
        // 子表要在数据库中建立指向主记录Id的外键，这是唯一的用以联系主子表的方式。但并不是所有的子表设置都需要进行Add和 Save等
        //子表的最大记录数（缺省值）
        //子表和父对象的关系（缺省：1＋对1）
        AddSubTable("ES_RuleWebApiReader", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");

        // One-to-one detail table that holds the reader settings. WriteRow always fills its row 0,
        // and after a load the same values come back through the view columns declared above.
        AddFldInSub("ES_RuleWebApiReader", "RuleId", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInSub("ES_RuleWebApiReader", "RttIdDest", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "WebApiIdDest", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "SDts", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInSub("ES_RuleWebApiReader", "JoinCond", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000);
        AddFldInSub("ES_RuleWebApiReader", "InputVars", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInSub("ES_RuleWebApiReader", "IsDistinct", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "TopN", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "ExecCondition", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInSub("ES_RuleWebApiReader", "ExecConSpec", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInSub("ES_RuleWebApiReader", "IfClearDataFld", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "IfDelRow", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "FillIfNotMatch", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "FillAtTop", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "IfReOrder", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "DistinctFromSelf", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "HInterval", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "IntervalUnit", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "StartCondText", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInSub("ES_RuleWebApiReader", "StartCondSpec", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInSub("ES_RuleWebApiReader", "StopCondText", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInSub("ES_RuleWebApiReader", "StopCondSpec", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInSub("ES_RuleWebApiReader", "StopCondJudgeAt", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "OrdBySpec", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 3000);
        AddFldInSub("ES_RuleWebApiReader", "OrdBy", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "IsNullLock", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "IsUnLock", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleWebApiReader", "UpdTime", ObraVan.ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // Cascade delete means that removing a main rule row also removes its detail row, as with
        // the other AddFk calls below.
        AddFk("ES_RuleWebApiReader", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade);

        //填表规则
        AddSubTable("ES_RuleFill", "ES_v_RuleFill", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "Num");
        // Fill items, one row per target field, loaded through the ES_v_RuleFill view. WriteRow
        // writes only RuleId through Locked; FldName and the columns after it are read-only view
        // columns that ReadFillItems reads back.
        AddFldInSub("ES_RuleFill", "RuleId", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInSub("ES_RuleFill", "RtfIdDest", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_RuleFill", "Expr", ObraVan.ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 5000);
        AddFldInSub("ES_RuleFill", "Op", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleFill", "Ord", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleFill", "Num", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleFill", "Locked", ObraVan.ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleFill", "UpdTime", ObraVan.ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_RuleFill", "FldName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleFill", "BaseType", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleFill", "HeadMark", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleFill", "SheetId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleFill", "PicType", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleFill", "SpecialBaseType", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFk("ES_RuleFill", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade);

        //关联流程
        AddSubTable("ES_WftRules", "ES_v_WftRules", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        // Linked workflows. TName comes only from the view and is joined into WftNames by
        // ReadWfts; WriteRow writes only TId and RuleId.
        AddFldInSub("ES_WftRules", "RuleId", ObraVan.ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_WftRules", "TId", ObraVan.ESDataTypes.esInt, "");
        AddFldInSub("ES_WftRules", "TName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_WftRules", "UpdTime", ObraVan.ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        //外键
        AddFk("ES_WftRules", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade);

        //WebApi请求的填写规则
        AddSubTable("ES_URuleFillRt", "ES_v_URuleFillApi", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        // Request fill items for the target web API, read through ES_v_URuleFillApi. Here
        // RtfIdDest holds the web API field id, and TabType, ApiTid, FldName, TabName and BaseType
        // are read-only view columns.
        AddFldInSub("ES_URuleFillRt", "RuleId", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_URuleFillRt", "RtfIdDest", ObraVan.ESDataTypes.esInt);
        AddFldInSub("ES_URuleFillRt", "Expr", ObraVan.ESDataTypes.esString, "", "", 3000);
        AddFldInSub("ES_URuleFillRt", "TabType", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_URuleFillRt", "ApiTid", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_URuleFillRt", "FldName", ObraVan.ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_URuleFillRt", "TabName", ObraVan.ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_URuleFillRt", "BaseType", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_URuleFillRt", "UpdTime", ObraVan.ESDataTypes.esDateTime);
        //外键
        AddFk("ES_URuleFillRt", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade);

        //关联数据表的Id，通过组件来做
        AddSubTable("ES_RuleRel_Dt", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        // The relation tables below have no view and are written only from the comma lists in
        // x.Rela; ReadRow does not read them back into the object.
        AddFldInSub("ES_RuleRel_Dt", "RuleId", ObraVan.ESDataTypes.esString, "", "", 20);
        AddFldInSub("ES_RuleRel_Dt", "DtId", ObraVan.ESDataTypes.esInt);
        AddFldInSub("ES_RuleRel_Dt", "UpdTime", ObraVan.ESDataTypes.esDateTime);
        //外键
        AddFk("ES_RuleRel_Dt", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade);

        //关联数据字段的Id，通过组件来做
        AddSubTable("ES_RuleRel_DtFld", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_RuleRel_DtFld", "RuleId", ObraVan.ESDataTypes.esString, "", "", 20);
        AddFldInSub("ES_RuleRel_DtFld", "FldId", ObraVan.ESDataTypes.esInt);
        AddFldInSub("ES_RuleRel_DtFld", "UpdTime", ObraVan.ESDataTypes.esDateTime);
        //外键
        AddFk("ES_RuleRel_DtFld", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade);

        //这两个逻辑上可以合并，但考虑到性能，还是先这样
        //这里用来存 单据类型集合 的关系
        AddSubTable("ES_RuleRel_Rtts", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        // Relation rows for the document types named in x.Rela.RelaRtts.
        AddFldInSub("ES_RuleRel_Rtts", "RuleId", ObraVan.ESDataTypes.esString, "", "", 20);
        AddFldInSub("ES_RuleRel_Rtts", "RttId", ObraVan.ESDataTypes.esInt);
        AddFldInSub("ES_RuleRel_Rtts", "UpdTime", ObraVan.ESDataTypes.esDateTime);
        //外键
        AddFk("ES_RuleRel_Rtts", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade);

        //这里用来存 报表类型集合 的关系
        AddSubTable("ES_RuleRel_Rtfs", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        // Relation rows for the report types named in x.Rela.RelaRtfs.
        AddFldInSub("ES_RuleRel_Rtfs", "RuleId", ObraVan.ESDataTypes.esString, "", "", 20);
        AddFldInSub("ES_RuleRel_Rtfs", "RtfId", ObraVan.ESDataTypes.esInt);
        AddFldInSub("ES_RuleRel_Rtfs", "UpdTime", ObraVan.ESDataTypes.esDateTime);
        //外键
        AddFk("ES_RuleRel_Rtfs", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade);
    }

    /// <summary>
    /// Adds nothing to the base behaviour; kept as an override point.
    /// </summary>
    protected override void GetBO_()
    {
        base.GetBO_();
    }

    /// <summary>
    /// 将主子表数据转入 ES{0}Repo
    /// 针对特定表记录：ruleId or use for list
    /// </summary>
    /// <param name="rowInd"></param>
    /// <returns></returns>
    cRuleWebApiReader ReadRow(int rowInd = 0)
    {
        // Builds one object from main row rowInd and from the sub-table rows already loaded with
        // it, so it needs a prior GetOne or GetList. ExistsInDB is set because the data came from
        // the database; ImportFromXml relies on this flag to choose Update over Add.
        cRuleWebApiReader x = new cRuleWebApiReader();

        x.ExistsInDB = true;

        x.RuleId = MainTable.GetFldValue<string>("RuleId", rowInd, false);
        // guh keeps the RuleId as loaded; WriteRow passes it next to the current RuleId when it
        // sets the key fields.
        x.guh = x.RuleId;

        x.RtId = MainTable.GetFldValue<string>("RtId", rowInd, false);

        x.RuleName = MainTable.GetFldValue<string>("RuleName", rowInd, false);
        // RuleName_0 keeps the loaded name, and WriteRow passes it next to the current name.
        x.RuleName_0 = x.RuleName;

        x.RuleDesc = MainTable.GetFldValue<string>("RuleDesc", rowInd, false);

        // Integer columns are cast straight to enums, and a C# cast accepts any int, so an unknown
        // stored value becomes an undefined enum value instead of an error.
        x.RuleType = (Enum_RuleType)MainTable.GetFldValue<int>("RuleType", rowInd, false);

        //规则描述串 是由子表的数据字段部分生成的
        x.RuleSpec = MainTable.GetFldValue<string>("RuleSpec", rowInd, false);

        x.AppOrder = MainTable.GetFldValue<int>("AppOrder", rowInd, false);
        x.Op = MainTable.GetFldValue<string>("Op", rowInd, false);
        x.FilterCond = MainTable.GetFldValue<string>("FilterCond", rowInd, false);
        x.DbType = (ObraVan.DBMSTypes)MainTable.GetFldValue<int>("DbType", rowInd, false);
        // ReadWfts below replaces this with ids rebuilt from the ES_WftRules rows, and it sets an
        // empty string when no rows match.
        x.WftIds = MainTable.GetFldValue<string>("TIds", rowInd, false);
        x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", rowInd, false);
        x.CreUid = MainTable.GetFldValue<int>("CreUId", rowInd, false);
        x.CreUName = MainTable.GetFldValue<string>("CreUName", rowInd, false);
        x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", rowInd, false);
        x.UpdUid = MainTable.GetFldValue<int>("UpdUId", rowInd, false);
        x.UpdUName = MainTable.GetFldValue<string>("UpdUName", rowInd, false);
        x.Ver = MainTable.GetFldValue<int>("Ver", rowInd, false);

        // UseIsNull treats any nonzero value as true, while IsNullLock and IsUnLock below need
        // exactly 1; a stored 2 reads as true here but as false there.
        x.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", rowInd, false) == 0 ? false : true;

        //new 
        x.IsNullLock = MainTable.GetFldValue<int>("IsNullLock", rowInd, false) == 1;
        x.IsUnLock = MainTable.GetFldValue<int>("IsUnLock", rowInd, false) == 1;

        // The SDts column maps to the Dts property.
        x.Dts = MainTable.GetFldValue<string>("SDts", rowInd, false);
        x.JoinCond = MainTable.GetFldValue<string>("JoinCond", rowInd, false);
        x.InputVars = MainTable.GetFldValue<string>("InputVars", rowInd, false);
        x.IsDistinct = MainTable.GetFldValue<int>("IsDistinct", rowInd, false) == 0 ? false : true;
        x.TopN = MainTable.GetFldValue<int>("TopN", rowInd, false);

        // AppHide, AppVBA and AppMenu are true only for a stored 1, the same as the values
        // WriteRow stores.
        x.AppHide = MainTable.GetFldValue<int>("AppHide", rowInd, false) == 1 ? true : false;
        x.AppVBA = MainTable.GetFldValue<int>("AppVBA", rowInd, false) == 1 ? true : false;
        x.ExecCondition = MainTable.GetFldValue<string>("ExecCondition", rowInd, false);
        x.ExecConSpec = MainTable.GetFldValue<string>("ExecConSpec", rowInd, false);
        x.AppMenu = MainTable.GetFldValue<int>("AppMenu", rowInd, false) == 1;

        x.IsDistinctFromSelf = MainTable.GetFldValue<int>("DistinctFromSelf", rowInd, false) == 0 ? false : true;
        x.HInterval = MainTable.GetFldValue<int>("HInterval", rowInd, false);
        x.IntervalUnit = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("IntervalUnit", rowInd, false);
        x.StartCondText = MainTable.GetFldValue<string>("StartCondText", rowInd, false);
        x.StartCondSpec = MainTable.GetFldValue<string>("StartCondSpec", rowInd, false);
        x.StopCondText = MainTable.GetFldValue<string>("StopCondText", rowInd, false);
        x.StopCondSpec = MainTable.GetFldValue<string>("StopCondSpec", rowInd, false);
        x.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)MainTable.GetFldValue<int>("StopCondJudgeAt", rowInd, false);
        x.RuleRemark = MainTable.GetFldValue<string>("RuleRemark", rowInd, false);

        // WebApiNameDest is filled only on read; ImportFromXml uses the name to look up
        // WebApiIdDest.
        x.WebApiIdDest = MainTable.GetFldValue<int>("WebApiIdDest", rowInd, false);
        x.WebApiNameDest = MainTable.GetFldValue<string>("WebApiNameDest", rowInd, false);


        // FillManner settings come from the detail columns that the view exposes on the main row.
        x.FillManner.RttIdDest = MainTable.GetFldValue<int>("RttIdDest", rowInd, false);
        x.FillManner.DtNameDest = MainTable.GetFldValue<string>("DtName", rowInd, false);
        x.FillManner.DestTabStyle = (CESEnum_TabStyle)MainTable.GetFldValue<int>("Style", rowInd, false);
        x.FillManner.IfClearDataFld = MainTable.GetFldValue<int>("IfClearDataFld", rowInd, false) == 0 ? false : true;
        x.FillManner.IfDelRow = MainTable.GetFldValue<int>("IfDelRow", rowInd, false) == 0 ? false : true;
        x.FillManner.FillIfNotMatch = MainTable.GetFldValue<int>("FillIfNotMatch", rowInd, false) == 0 ? false : true;
        x.FillManner.FillAtTop = MainTable.GetFldValue<int>("FillAtTop", rowInd, false) == 0 ? false : true;
        x.FillManner.IfReOrder = MainTable.GetFldValue<int>("IfReOrder", rowInd, false) == 0 ? false : true;

        // OrdBySpec and OrdBy map to the dropdown sort text and sort type of FillManner.
        x.FillManner.DropdownOrdBy = MainTable.GetFldValue<string>("OrdBySpec", rowInd, false);
        x.FillManner.DropdownOrd = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdBy", rowInd, false);

        //获取关联的流程
        ReadWfts(ref x);

        //获取填表规则
        ReadFillItems(ref x);

        // Runs after ReadFillItems, which has already finished FillManner with MakeDesc. Request
        // items go into the separate FillMannerReq collection.
        ReadFillReqs(ref x);

        return x;
    }

    void ReadWfts(ref cRuleWebApiReader x)
    {
        // Builds the comma lists by putting a comma in front of each item and then dropping the
        // first character. For example, TIds 5 and 9 give ",5,9", which becomes "5,9". Rows of
        // other rules that a list load brought in are skipped by the RuleId text comparison.
        string wfts = "", wftsNames = "";
        BOTable subTab = SubTable("ES_WftRules");
        for (int j = 0; j < subTab.RecordNum; j++)
        {
            if (subTab.GetFldText( "RuleId", j) == x.RuleId)
            {
                wfts = wfts + "," + subTab.GetFldText( "TId", j);
                wftsNames = wftsNames + "," + subTab.GetFldText( "TName", j);
            }
        }

        // Both strings are trimmed in the same branch because they grow in step, one entry each
        // per matching row.
        if (!String.IsNullOrEmpty(wfts))
        {
            wfts = wfts.Substring(1);
            wftsNames = wftsNames.Substring(1);
        }
        x.WftIds = wfts;
        x.WftNames = wftsNames;
    }

    void ReadFillItems(ref cRuleWebApiReader x )
    {
        // Adds one new item per matching ES_RuleFill row, in sub-table order.
        ESRuleQry_FillItem fillItem = null;
        BOTable subTab = SubTable("ES_RuleFill");
        for (int j = 0; j < subTab.RecordNum; j++)
        {
            if (subTab.GetFldText("RuleId", j) == x.RuleId)
            {
                fillItem = new ESRuleQry_FillItem();

                fillItem.RtfIdDest = subTab.GetFldValue<int>("RtfIdDest", j, false);
                fillItem.Expr = subTab.GetFldValue<string>("Expr", j, false);
                fillItem.Op = (Enum_RuleFillOp)subTab.GetFldValue<int>("Op", j, false);
                fillItem.Ord = (CESEnum_OrdType)subTab.GetFldValue<int>("Ord", j, false);
                fillItem.Num = subTab.GetFldValue<int>("Num", j, false);
                // Locked is true only for a stored 1.
                fillItem.Locked = subTab.GetFldValue<int>("Locked", j, false) == 1;

                fillItem.FldName = subTab.GetFldValue<string>("FldName", j, false);
                fillItem.BaseType = (CESEnum_BaseType)subTab.GetFldValue<int>("BaseType", j, false);
                fillItem.HeadMark = subTab.GetFldValue<int>("HeadMark", j, false);
                fillItem.SheetId = subTab.GetFldValue<int>("SheetId", j, false);
                fillItem.PicType = subTab.GetFldValue<string>("PicType", j, false);
                fillItem.SpecialBaseType = (CESEnum_SpecialBaseType)subTab.GetFldValue<int>("SpecialBaseType", j, false);

                x.FillManner.Add(fillItem);
            }
        }

        // MakeDesc runs once, after every item of this rule has been added.
        x.FillManner.MakeDesc();
    }

    void ReadFillReqs(ref cRuleWebApiReader x)
    {
        // Collects this rule's rows from ES_URuleFillRt into FillMannerReq.
        BOTable subTab = SubTable("ES_URuleFillRt");
        CESType_RuleFillApi_Req reqFill = null;
        for (int j = 0; j < subTab.RecordNum; j++)
        {
            if (subTab.GetFldValue<string>("RuleId", j, false) == x.RuleId)
            {
                reqFill = new CESType_RuleFillApi_Req();
                reqFill.WebApiApiFIdDest = subTab.GetFldValue<int>("RtfIdDest", j, false);
                reqFill.Expr = subTab.GetFldValue<string>("Expr", j, false);
                reqFill.WebApiApiTIdDest = subTab.GetFldValue<int>("ApiTid", j, false);
                reqFill.TabType = (CESEnum_WebApiTabType)subTab.GetFldValue<int>("TabType", j, false);
                reqFill.WebApiFldName = subTab.GetFldValue<string>("FldName", j, false);
                reqFill.TabName = subTab.GetFldValue<string>("TabName", j, false);
                reqFill.BaseType = (CESEnum_BaseType)subTab.GetFldValue<int>("BaseType", j, false);

                // The key is the decimal text of the web API field id. For example, field 42 is
                // added under "42" with the int 42 as the third argument.
                x.FillMannerReq.Add(reqFill.WebApiApiFIdDest.ToString(), reqFill, reqFill.WebApiApiFIdDest);
            }
        }
    }

    /// <summary>
    /// Adds nothing to the base behaviour.
    /// </summary>
    protected override void SetBO_()
    {
        base.SetBO_();
    }

    /// <summary>
    /// 将ES{0}类放入主子表里待存储
    /// </summary>
    /// <param name="x">目标类</param>
    private void WriteRow(cRuleWebApiReader x)
    {
        // Clears every staged value first, so rows left from an earlier load or write cannot be
        // saved with this rule. This also discards any rows that have not yet been read out with
        // ReadRow.
        ClearValues();

        //主表
        int rowInd = 0;
        // The loaded key (guh) is passed beside the current RuleId, and RuleName below follows the
        // same pattern with RuleName_0.
        MainTable.SetFldValue("RuleId", x.RuleId, x.guh, rowInd);

        MainTable.SetFldValue("RtId", x.RtId, x.RtId, rowInd);
        MainTable.SetFldValue("RuleName", x.RuleName, x.RuleName_0, rowInd);
        MainTable.SetFldValue("RuleDesc", x.RuleDesc, rowInd);
        MainTable.SetFldValue("RuleType", x.RuleType, rowInd);

        MainTable.SetFldValue("RuleSpec", x.RuleSpec, rowInd);

        MainTable.SetFldValue("AppOrder", x.AppOrder, rowInd);
        MainTable.SetFldValue("Op", x.Op, rowInd);
        MainTable.SetFldValue("FilterCond", x.FilterCond, rowInd);
        MainTable.SetFldValue("DbType", x.DbType, rowInd);
        MainTable.SetFldValue("TIds", x.WftIds, rowInd);
        MainTable.SetFldValue("CreTime", x.CreTime, rowInd);
        MainTable.SetFldValue("CreUId", x.CreUid, rowInd);
        MainTable.SetFldValue("CreUName", x.CreUName, rowInd);
        MainTable.SetFldValue("UpdTime", x.UpdTime, rowInd);
        MainTable.SetFldValue("UpdUId", x.UpdUid, rowInd);
        MainTable.SetFldValue("UpdUName", x.UpdUName, rowInd);
        MainTable.SetFldValue("Ver", x.Ver, rowInd);
        // Booleans are stored as 1 or 0, which is what ReadRow expects when it reads them back.
        MainTable.SetFldValue("UseIsNull", x.UseIsNull ? 1 : 0, rowInd);

        MainTable.SetFldValue("AppHide", x.AppHide ? 1 : 0, rowInd);

        MainTable.SetFldValue("AppMenu", x.AppMenu ? 1 : 0, rowInd);
        MainTable.SetFldValue("AppVBA", x.AppVBA ? 1 : 0, rowInd);
        MainTable.SetFldValue("RuleRemark", x.RuleRemark, rowInd);

        //关联的流程
        BOTable subTab;
        // Writes one row per comma-separated workflow id, at row indexes 0, 1 and so on. For
        // example, "5,9" gives TId 5 in row 0 and 9 in row 1. An entry that int.Parse rejects,
        // such as the empty middle item in "5,,9", throws, and the catch in Add or Update turns
        // that into a false result. An empty WftIds writes no workflow rows.
        if (!String.IsNullOrEmpty(x.WftIds))
        {
            subTab = SubTable("ES_WftRules");

            string[] wfts = x.WftIds.Split(',');
            for (int i = 0; i < wfts.Length; i++)
            {
                subTab.SetFldValue("TId", int.Parse(wfts[i]), i);
                subTab.SetFldValue("RuleId", x.RuleId, i);
            }
        }

        //关联填表规则的子对象
        subTab = SubTable("ES_RuleWebApiReader");
        // The detail table always uses row 0 because its relation is one-to-one. Unlike the main
        // table, enum values here are cast to int before storing.
        subTab.SetFldValue("RuleId", x.RuleId, x.guh, rowInd);
        subTab.SetFldValue("RttIdDest", x.FillManner.RttIdDest, rowInd);
        subTab.SetFldValue("WebApiIdDest", x.WebApiIdDest, rowInd);

        subTab.SetFldValue("SDts", x.Dts, rowInd);
        subTab.SetFldValue("JoinCond", x.JoinCond, rowInd);
        subTab.SetFldValue("InputVars", x.InputVars, rowInd);
        subTab.SetFldValue("IsDistinct", x.IsDistinct ? 1 : 0, rowInd);
        subTab.SetFldValue("TopN", x.TopN, rowInd);
        subTab.SetFldValue("ExecCondition", x.ExecCondition, rowInd);
        subTab.SetFldValue("ExecConSpec", x.ExecConSpec, rowInd);
        subTab.SetFldValue("IfClearDataFld", x.FillManner.IfClearDataFld ? 1 : 0, rowInd);
        subTab.SetFldValue("IfDelRow", x.FillManner.IfDelRow ? 1 : 0, rowInd);
        subTab.SetFldValue("FillIfNotMatch", x.FillManner.FillIfNotMatch ? 1 : 0, rowInd);
        subTab.SetFldValue("FillAtTop", x.FillManner.FillAtTop ? 1 : 0, rowInd);
        subTab.SetFldValue("IfReOrder", x.FillManner.IfReOrder ? 1 : 0, rowInd);
        subTab.SetFldValue("DistinctFromSelf", x.IsDistinctFromSelf ? 1 : 0, rowInd);
        subTab.SetFldValue("HInterval", x.HInterval, rowInd);
        subTab.SetFldValue("IntervalUnit", (int)x.IntervalUnit, rowInd);
        subTab.SetFldValue("StartCondText", x.StartCondText, rowInd);
        subTab.SetFldValue("StartCondSpec", x.StartCondSpec, rowInd);
        subTab.SetFldValue("StopCondText", x.StopCondText, rowInd);
        subTab.SetFldValue("StopCondSpec", x.StopCondSpec, rowInd);
        subTab.SetFldValue("StopCondJudgeAt", (int)x.StopCondJudgeAt, rowInd);
        subTab.SetFldValue("OrdBySpec", x.FillManner.DropdownOrdBy, rowInd);
        subTab.SetFldValue("OrdBy", (int)x.FillManner.DropdownOrd, rowInd);

        //new 
        subTab.SetFldValue("IsNullLock", x.IsNullLock ? 1 : 0, rowInd);
        subTab.SetFldValue("IsUnLock", x.IsUnLock ? 1 : 0, rowInd);

        //填表规则
        subTab = SubTable("ES_RuleFill");
        // rowInd starts at -1 and is incremented at the top of the loop, so the first fill item
        // lands in row 0.
        rowInd = -1;
        foreach (ESRuleQry_FillItem item in x.FillManner)
        {
            rowInd++;

            subTab.SetFldValue("RuleId", x.RuleId, rowInd);
            subTab.SetFldValue("RtfIdDest", item.RtfIdDest, rowInd);
            subTab.SetFldValue("Expr", item.Expr, rowInd);
            subTab.SetFldValue("Op", item.Op, rowInd);
            subTab.SetFldValue("Ord", (int)item.Ord, rowInd);
            subTab.SetFldValue("Num", item.Num, rowInd);
            subTab.SetFldValue("Locked", item.Locked ? 1 : 0, rowInd);
        }

//        === 下面都是跟数据取得做关联的
        {
            //关联单据类型
            if (!String.IsNullOrEmpty(x.Rela.RelaRtts))
            {
                // The relation lists below are split and parsed the same way as WftIds, with the
                // row index taken from the list position.
                subTab = SubTable("ES_RuleRel_Rtts");

                string[] arr = x.Rela.RelaRtts.Split(',');
                for (int i = 0; i < arr.Length; i++)
                {
                    subTab.SetFldValue("RuleId", x.RuleId, i);
                    subTab.SetFldValue("RttId", int.Parse(arr[i]), i);
                }
            }

            {
                //关联报表类型
                if (!String.IsNullOrEmpty(x.Rela.RelaRtfs))
                {
                    subTab = SubTable("ES_RuleRel_Rtfs");

                    string[] arr = x.Rela.RelaRtfs.Split(',');
                    for (int i = 0; i < arr.Length; i++)
                    {
                        subTab.SetFldValue("RuleId", x.RuleId, i);
                        subTab.SetFldValue("RtfId", int.Parse(arr[i]), i);
                    }
                }
            }


            //关联数据表
            if (!String.IsNullOrEmpty(x.Rela.RelaDataTables))
            {
                subTab = SubTable("ES_RuleRel_Dt");

                string[] arr = x.Rela.RelaDataTables.Split(',');
                for (int i = 0; i < arr.Length; i++)
                {
                    subTab.SetFldValue("RuleId", x.RuleId, i);
                    subTab.SetFldValue("DtId", int.Parse(arr[i]), i);
                }
            }


            //关联数据字段
            if (!String.IsNullOrEmpty(x.Rela.RelaDataFields))
            {
                subTab = SubTable("ES_RuleRel_DtFld");

                string[] arr = x.Rela.RelaDataFields.Split(',');
                for (int i = 0; i < arr.Length; i++)
                {
                    subTab.SetFldValue("RuleId", x.RuleId, i);
                    subTab.SetFldValue("FldId", int.Parse(arr[i]), i);
                }
            }

            // Request items are written by position through Item(i). Only RuleId, RtfIdDest and
            // Expr are set; the other columns of this table are view columns that are only read.
            subTab = SubTable("ES_URuleFillRt");
            CESType_RuleFillApi_Req fillItemReq = null;
            for (int i = 0; i < x.FillMannerReq.Count; i++)
            {
                fillItemReq = x.FillMannerReq.Item(i);

                subTab.SetFldValue("RuleId", x.RuleId, x.guh, i);
                subTab.SetFldValue("RtfIdDest", fillItemReq.WebApiApiFIdDest, i);
                subTab.SetFldValue("Expr", fillItemReq.Expr, i);
            }

        }
    }

    /// <summary>
    /// 增加记录
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Add(ref cRuleWebApiReader x, ObraVan.IDBAccessor dba = null)
    {
        // rst is passed by ref through BeginTrans, CommitTrans and EndTrans. A return before
        // BeginTrans still reaches the finally block with rst still false. Steps run in this
        // order: join the caller's accessor, reset errors, prepare, load the target web API,
        // compute the spec strings, stage the rows, save, log, commit.
        bool rst = false;

        try
        {
            // 将连接对象交接过来。高级应用：连接由取用者负责关闭
            if (dba != null)
            {
                JoinTrans(dba);
            }

            // Errors from the spec builders are gathered in x.ErrInfo instead of being thrown, so
            // the error state has to start empty before they run.
            x.ErrInfo.Reset();

            // A ref argument must have exactly the parameter's type, so the object is passed
            // through a cRuleBase variable. Any reassignment of x0 inside PrepareSave_ would not
            // reach x.
            cRuleBase x0 = x;
            PrepareSave_(ref x0);

            // 取目标webapi
            ESWebApiRepo daWebApi = new ESWebApiRepo();
            daWebApi.Connect(this.st);
            // If GetOne yields null, the loop below throws on ResponseTabs, and the catch turns
            // that into false plus the error message.
            x.WebApiDest = daWebApi.GetOne(x.WebApiIdDest);

            // Dts_Resp starts as a copy of Dts, and the table name of each response table of the
            // target web API is then passed with it, by ref, to Pubfunc.f_appItemToList.
            x.Dts_Resp = x.Dts;
            foreach (var tabItem in x.WebApiDest.ResponseTabs)
            {
                Pubfunc.f_appItemToList(tabItem.TabName, ref x.Dts_Resp);
            }

            // Each spec builder is followed by a HasError check, which copies the object's errors
            // to this repository and stops before anything is staged or saved.
            x.RuleSpec = x.GetSpec_(m_oConnState);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }

            // In Add, a condition spec is rebuilt only when its text is non-empty; otherwise the
            // spec the object already holds is kept. Update instead rebuilds all four specs
            // without this check.
            if (!String.IsNullOrEmpty(x.ExecCondition))
            {
                x.ExecConSpec = x.GetSpecExecCondition(m_oConnState);
                if (x.ErrInfo.HasError())
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
            }

            if (!String.IsNullOrEmpty(x.StartCondText))
            {
                x.StartCondSpec = x.GetSpecStartCond(m_oConnState);
                if (x.ErrInfo.HasError())
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
            }

            if (!String.IsNullOrEmpty(x.StopCondText))
            {
                x.StopCondSpec = x.GetSpecStopCond(m_oConnState);
                if (x.ErrInfo.HasError())
                {
                    this.SetErr(x.ErrInfo);
                    return false;
                }
            }

            // Must come after all the spec builders, because WriteRow copies RuleSpec and the
            // three condition specs into the staged rows.
            WriteRow(x);

            // The transaction is opened only after every check has passed, so the earlier returns
            // never leave an open transaction.
            this.BeginTrans(ref rst);  // 开启事勿，要控制同步所有相关对象表

            // The base Add saves the staged main and sub-table rows inside the transaction.
            if (!Add(false))
            {
                return false;
            }

            //记录日志
            this.LogAction(85907, this.GetErrMsg(85908, new string[] { x.RuleName }), CESEnum_AppNo.ExcelClient
                    , CESEnum_LogType.UserOperation, "", "", "", false, "");

            // The method's result is the commit result, and the follow-up call on x happens only
            // when the commit succeeds.
            bool rstCommit = this.CommitTrans(ref rst);

            if (rstCommit)
            {
                x.__n517a53d11601961337305597();

            }

            return rstCommit;

        }
        catch (Exception ex)
        {
            // Any exception, including an int.Parse failure inside WriteRow, is turned into a
            // custom error and a false result.
            this.SetErr("Error in cRuleWebApiReader.Add: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(rst);  // 不需要做事勿时，要ROLLBACK
        }

    }

    /// <summary>
    /// 根据条件获取一个  两种方式
    /// </summary>
    /// <param name="id"></param>
    /// <param name="getDestWebApi"></param>
    /// <returns></returns>
    public cRuleWebApiReader GetOne(string id, bool getDestWebApi = false)
    {
        // Loads by exact RuleId. It returns null when the base GetOne fails, and otherwise builds
        // the object from row 0. The target web API is loaded only when getDestWebApi is true, so
        // x.WebApiDest is left unset by default.
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleId", id, "=");
        if (!GetOne(false))
        {
            return null;
        }

        cRuleWebApiReader x = ReadRow();


        if (getDestWebApi)
        {
            ESWebApiRepo daWebApier = new ESWebApiRepo();
            daWebApier.Connect(m_oConnState);
            x.WebApiDest = daWebApier.GetOne(x.WebApiIdDest);
        }


        return x;
    }

    public cRuleWebApiReader GetOne(string name, string rtId)
    {
        // Looks a rule up by the same RtId and RuleName pair that Init_ declares as the main
        // table's unique key.
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleName", name, "=");
        MainTable.SetFilter("RtId", rtId, "=");
        if (!GetOne(false))
        {
            return null;
        }

        return ReadRow();

    }

    /// <summary>
    /// 是否已存在？
    /// </summary>
    /// <param name="x"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public bool CheckUnique(cRuleWebApiReader x, ref string msg)
    {
        // Stages x with WriteRow and asks the main table whether it would break a unique key.
        // Staging clears any loaded rows. msg is set only on a key conflict; an exception returns
        // false and leaves msg unchanged.
        try
        {
            //检查能否增加
            ClearErr();

            // 设置主表记录存贮值
            WriteRow(x);

            // 只对主表记录做判断
            if (!MainTable.CheckUnique())
            {
                SetErr(MainTable.ErrInfo);
                msg = MainTable.ErrDescription;
                return false;
            }

            return true;

        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleWebApiReaderRepo.CheckUnique:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }

    }


    /// <summary>
    /// 删除记录。
    /// </summary>
    /// 
    /// <param name="ruleId"></param>
    /// 
    /// <returns></returns>
    public bool Delete(string ruleId)
    {
        // Filters on one RuleId and deletes it with the base Delete. The sub-table rows are
        // covered by the cascade foreign keys declared in Init_. The log entry is written inside
        // the same transaction before the commit.
        bool rst = false;

        try
        {
            ClearValuesAndFilter();

            MainTable.SetFilter("RuleId", ruleId, "=");

            BeginTrans(ref rst);  // 开启事勿，要控制同步所有相关对象表

            if (!Delete(true))
            {
                return false;
            }

            //记录日志
            this.LogAction(85909, this.GetErrMsg(85910, ruleId), CESEnum_AppNo.ExcelClient
                    , CESEnum_LogType.UserOperation, "", "", "", false, "");

            return CommitTrans(ref rst);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleWebApiReader.Delete: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(rst);
        }

    }

    /// <summary>
    /// 修改记录、子类记录。
    /// </summary>
    /// 
    /// <param name="x"></param>
    /// <param name="dba"></param>
    /// 
    /// <returns></returns>
    public bool Update(ref cRuleWebApiReader x, ObraVan.IDBAccessor dba = null
        , string replaceDtName = "", string replaceFldNames = "")
    {
        // Follows the same sequence as Add. In addition, replaceDtName and replaceFldNames are
        // passed to every spec builder, and all four spec strings are rebuilt whether or not their
        // text is empty.
        bool rst = false;

        try
        {
            // 将连接对象交接过来。高级应用：连接由取用者负责关闭
            if (dba != null)
            {
                this.JoinTrans(dba);
            }

            x.ErrInfo.Reset();

            cRuleBase x0 = x;
            PrepareSave_(ref x0);

            // 取目标webapi
            ESWebApiRepo daWebApi = new ESWebApiRepo();
            daWebApi.Connect(this.st);
            x.WebApiDest = daWebApi.GetOne(x.WebApiIdDest);

            x.Dts_Resp = x.Dts;
            foreach (var tabItem in x.WebApiDest.ResponseTabs)
            {
                Pubfunc.f_appItemToList(tabItem.TabName, ref x.Dts_Resp);
            }

            x.RuleSpec = x.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }

            // Rebuilt even when ExecCondition is empty, and the same applies to the start and stop
            // conditions below.
            x.ExecConSpec = x.GetSpecExecCondition(m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }

            x.StartCondSpec = x.GetSpecStartCond(m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }

            x.StopCondSpec = x.GetSpecStopCond(m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                this.SetErr(x.ErrInfo);
                return false;
            }


            WriteRow(x);

            BeginTrans(ref rst);  // 开启事勿，要控制同步所有相关对象表

            // The base Update saves the staged rows inside the transaction opened just above.
            if (!Update(false))
            {
                return false;
            }

            this.LogAction(85911, this.GetErrMsg(85912, x.RuleName), CESEnum_AppNo.ExcelClient
                    , CESEnum_LogType.UserOperation, "", "", "", false, "");

            // The result is the commit result, and the follow-up call on x happens only after a
            // successful commit.
            bool rstCommit = this.CommitTrans(ref rst);

            if (rstCommit)
            {
                x.__n517a53d11601961337305597();

            }

            return rstCommit;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleWebApiReader.Update: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            this.EndTrans(rst);
        }
    }

    ////////////////////////////////////////////

    internal bool RefreshSpecs(string ruleIds
        , string replaceDtName = "", string replaceFldNames = "")
    {
        // Reloads the listed rules and saves each one again through Update, so their spec strings
        // are rebuilt with the optional replacement names. An empty or null ruleIds list returns
        // true with nothing done.
        if (String.IsNullOrEmpty(ruleIds))
        {
            return true;
        }

        try
        {
            ClearValuesAndFilter();

            // The first id opens an "in" filter and each later id is added to it. For example,
            // "R1,R2,R3" sets R1, then adds R2 and R3. The RuleType filter then drops any id that
            // belongs to another rule type.
            var arrIds = ruleIds.Split(',');
            MainTable.SetFilter("RuleId", arrIds[0], "in");
            for (int i = 1; i < arrIds.Length; i++)
            {
                MainTable.AddValue2Filter("RuleId", arrIds[i]);
            }

            MainTable.SetFilter("RuleType", (int)Enum_RuleType.eRuleWebApiReader, "=");
            if (!GetList(true))
            {
                return false;
            }

            // 必须先将记录抽取出来呀，否则更新时，MainBOTable.CurRowIndex为最末编号了
            cRuleWebApiReader x = null;
            // All rows are copied into objects first, because each Update calls WriteRow, and
            // WriteRow clears the loaded table buffers.
            List<cRuleWebApiReader> xMap = new List<cRuleWebApiReader>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = ReadRow(i);

                xMap.Add(x);
            }

            for (int i = 0; i < xMap.Count; i++)
            {
                x = xMap[i];

                // Stops at the first failed Update. Each Update runs its own BeginTrans and
                // CommitTrans, so rules saved before the failure are not rolled back here.
                if (!Update(ref x, null, replaceDtName, replaceFldNames))
                {
                    return false;
                }
            }


        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleWebApiReader.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }

        return true;

    }



    #region 自定义获取记录集

    /// <param name="ruleIds"></param>
    /// <param name="containDisabled"></param>
    /// <returns></returns>
    public cRuleWebApiReaders GetList(string ruleIds = "", bool containDisabled = false)
    {
        // Lists rules, optionally limited to a comma list of ids. Unless containDisabled is true,
        // rows whose Op text matches the DisableByManual value are excluded with "not like". It
        // returns null on failure, not an empty collection.
        try
        {
            ClearValuesAndFilter();

            if (!String.IsNullOrEmpty(ruleIds))
            {
                this.MainTable.SetFilterIn("RuleId", ruleIds);
            }

            if (!containDisabled)
            {
                this.MainTable.SetFilter("Op", ((int)Enum_RuleOp.DisableByManual).ToString(), "not like");
            }

            if (!GetList(true))
            {
                return null;
            }

            cRuleWebApiReaders xMap = new cRuleWebApiReaders();
            for (int j = 0; j < MainTable.RecordNum; j++)
            {
                // Each ReadRow call scans the whole of every loaded sub-table, so the cost grows
                // with rules times sub-table rows.
                xMap.Add(ReadRow(j));
            }

            return xMap;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleWebApiReader.GetList:" + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }

    /// <summary>
    /// 这个是为了WebApi反查关联的查询
    /// </summary>
    /// <param name="webApiId"></param>
    /// <returns></returns>
    internal cRuleWebApiReaders GetRefRules(int webApiId)
    {
        try
        {
            // The filter is set on the detail table, not the main table, so the result is the
            // rules whose ES_RuleWebApiReader row points to webApiId. It returns null on failure.
            ClearValuesAndFilter();

            var daTab = SubTable("ES_RuleWebApiReader");
            daTab.SetFilter("WebApiIdDest", webApiId, "=");
            if (!GetList(false))
            {
                return null;
            }


            cRuleWebApiReaders xMap = new cRuleWebApiReaders();
            for (int j = 0; j < MainTable.RecordNum; j++)
            {
                xMap.Add(ReadRow(j));
            }

            return xMap;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in cRuleWebApiReader.GetRefRules:" + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }

    #endregion

    #region 导入导出

    internal cRuleBase ImportFromXml(XmlElement reqNode, string rtId, string ruleId="")
    {
        // ==============
        // 先取子类，再取主类
        // ==============

        ESWebApis webApiSet;
        // Every web API is loaded up front, so that the target name and the request field names in
        // the XML can be turned into ids.
        ESWebApiRepo webApi = new ESWebApiRepo();
        webApi.Connect(st);
        CESType_FilterWebApi filter = new CESType_FilterWebApi();
        webApiSet = webApi.GetAll( filter, true);
        
        cRuleWebApiReader pptReg;
        pptReg = new cRuleWebApiReader();

        // When ruleId is given, the loaded rule replaces this new object, so it keeps its stored
        // RtId; rtId is then used only for the target table lookup below.
        pptReg.RtId = rtId;

        if (!String.IsNullOrEmpty(ruleId))
        {
            pptReg = GetOne(ruleId , false);
            if (pptReg == null)
            {
                return null;
            }
        }

        // Missing attributes fall back to the given defaults: "" for text and 0 for numbers and
        // flags, which makes a missing flag false.
        pptReg.RuleName = Pubfunc.getNodeAttr(reqNode, "RuleName", "");

        pptReg.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(reqNode, "RuleType", 0);
        pptReg.FilterCond = Pubfunc.getNodeAttr(reqNode, "FilterCond", "");

        pptReg.Op = Pubfunc.getNodeAttr(reqNode, "Op", "");
        pptReg.AppOrder = Pubfunc.getNodeAttr(reqNode, "AppOrder", 0);

        pptReg.DbType = (ObraVan.DBMSTypes)Pubfunc.getNodeAttr(reqNode, "DBType", 0);

        pptReg.JoinCond = Pubfunc.getNodeAttr(reqNode, "JoinCond", "");
        pptReg.Dts = Pubfunc.getNodeAttr(reqNode, "DTs", "");
        pptReg.InputVars = Pubfunc.getNodeAttr(reqNode, "InputVars", "");
        pptReg.IsDistinct = Pubfunc.getNodeAttr(reqNode, "", 0) == 0 ? false : true;
        pptReg.TopN = Pubfunc.getNodeAttr(reqNode, "TopN", 0);

        pptReg.AppHide = Pubfunc.getNodeAttr(reqNode, "AppHide", 0) == 0 ? false : true;
        pptReg.AppMenu = Pubfunc.getNodeAttr(reqNode, "AppMenu", 0) == 0 ? false : true;
        pptReg.AppVBA = Pubfunc.getNodeAttr(reqNode, "AppVBA", 0) == 0 ? false : true;
        pptReg.ExecCondition = Pubfunc.getNodeAttr(reqNode, "ExecCondition", "");

        pptReg.UseIsNull = Pubfunc.getNodeAttr(reqNode, "UseIsNull", 0) == 0 ? false : true;
        pptReg.IsDistinctFromSelf = Pubfunc.getNodeAttr(reqNode, "IsDistinctFromSelf", 0) == 0 ? false : true;
        pptReg.HInterval = Pubfunc.getNodeAttr(reqNode, "hInterval", 0);
        pptReg.StartCondText = Pubfunc.getNodeAttr(reqNode, "StartCondText", "");
        pptReg.IntervalUnit = (CESEnum_TimeUnit)Pubfunc.getNodeAttr(reqNode, "IntervalUnit", 0);
        pptReg.StopCondText = Pubfunc.getNodeAttr(reqNode, "StopCondText", "");
        pptReg.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)Pubfunc.getNodeAttr(reqNode, "StopCondJudgeAt", 0);
        pptReg.IsDistinct = Pubfunc.getNodeAttr(reqNode, "IsDistinct", 0) == 0 ? false : true;

        //new
        pptReg.IsNullLock = Pubfunc.getNodeAttr(reqNode, "IsNullLock", 0) == 0 ? false : true;
        pptReg.IsUnLock = Pubfunc.getNodeAttr(reqNode, "IsUnLock", 0) == 0 ? false : true;

        pptReg.RuleRemark = Pubfunc.getNodeAttr(reqNode, "RuleRemark", "");

        pptReg.WebApiNameDest = Pubfunc.getNodeAttr(reqNode, "WebApiNameDest", "");
        // The target web API is matched by name. If the name is not found, an error is set and
        // null is returned before anything is saved.
        var webApiDest = webApiSet.Item(pptReg.WebApiNameDest);
        if (webApiDest == null)
        {
            this.SetErr("Error in cRuleWebApiReader.ImportFromXml: web API not found: " + pptReg.WebApiNameDest, CESEnum_ErrType.Customed, "");
            return null;
        }
        pptReg.WebApiIdDest = webApiDest.Id;

        //--------

        // Manners
        XmlElement pptRes = (XmlElement)reqNode.SelectSingleNode("Manners");

        // DestTabId
        // DestTabName
        pptReg.FillManner.DtNameDest = Pubfunc.getNodeAttr(pptRes, "DtNameDest", "");
        // Resolves the target table from rtId and DtNameDest. A null result copies the lookup's
        // error and stops the import.
        ESRtTableRepo dtRt = new ESRtTableRepo();
        dtRt.Connect(m_oDba);
        ESRtTable dtRtype = dtRt.cor(rtId, pptReg.FillManner.DtNameDest);
        if (dtRtype == null)
        {
            SetErr(dtRt.ErrInfo);
            return null;
        }

        pptReg.FillManner.RttIdDest = dtRtype.Id;

        pptReg.FillManner.IfClearDataFld = Pubfunc.getNodeAttr(pptRes, "IfClearDataFld", 0) == 0 ? false : true;
        pptReg.FillManner.IfDelRow = Pubfunc.getNodeAttr(pptRes, "IfDelRow", 0) == 0 ? false : true;
        pptReg.FillManner.FillIfNotMatch = Pubfunc.getNodeAttr(pptRes, "FillIfNotMatch", 0) == 0 ? false : true;
        pptReg.FillManner.FillAtTop = Pubfunc.getNodeAttr(pptRes, "FillAtTop", 0) == 0 ? false : true;
        pptReg.FillManner.IfReOrder = Pubfunc.getNodeAttr(pptRes, "IfReOrder", 0) == 0 ? false : true;

        pptReg.FillManner.DestTabStyle = (CESEnum_TabStyle)Pubfunc.getNodeAttr(pptRes, "DestTabStyle", 0);

        pptReg.FillManner.DropdownOrdBy = Pubfunc.getNodeAttr(pptRes, "OrdBySpec", "");
        pptReg.FillManner.DropdownOrd = (CESEnum_OrdType)Pubfunc.getNodeAttr(pptRes, "OrdBy", 0);

        // Empties the fill items, including a loaded rule's stored items, before the XML children
        // are added. The manner flags set above are assigned before this call.
        pptReg.FillManner.Clear();

        ESRtField dtFld = null;
        // The foreach casts every child to XmlElement, so a non-element child such as a comment
        // would throw InvalidCastException.
        foreach (XmlElement node in pptRes.ChildNodes)
        {
            // A child is kept only if its FldName is a field of the target table with a nonzero
            // Id; other children are skipped without an error. BaseType comes from the table
            // field, not from the XML.
            if (dtRtype.Fields.ContainsKey(Pubfunc.getNodeAttr(node, "FldName", "")))
            {
                dtFld = dtRtype.Fields.Item(Pubfunc.getNodeAttr(node, "FldName", ""));
                //为了兼容，如果工程文档没有rtf的标志，就过滤此行数据
                if (dtFld != null && dtFld.Id != 0)
                {
                    pptReg.FillManner.Add(dtFld.Id, dtFld.Name, Pubfunc.getNodeAttr(node, "expr", "")
                    , (Enum_RuleFillOp)Pubfunc.getNodeAttr(node, "Op", 0)
                    , (CESEnum_OrdType)Pubfunc.getNodeAttr(node, "ord", 0)
                    , Pubfunc.getNodeAttr(node, "num", 0)
                    , Pubfunc.getNodeAttr(node, "locked", 0) == 0 ? false : true
                    , dtFld.BaseType
                    , Pubfunc.getNodeAttr(node, "HeadMark", 0)
                    );
                }
            }
        }

        // Builds the fill description after all items are in place.
        pptReg.FillManner.MakeDesc();

        // --- Reqs
        // 请求内容
        {
            // If the MannersReq element is missing, SelectSingleNode returns null, and reading
            // ChildNodes then throws. Nothing in this method catches that exception.
            XmlElement fillNode = (XmlElement)reqNode.SelectSingleNode("MannersReq");
            string fld = "";
            pptReg.FillMannerReq.Clear();

            CESEnum_BaseType fldBt = CESEnum_BaseType.esBaseTypeString;
            foreach (XmlElement node in fillNode.ChildNodes)
            {
                fld = Pubfunc.getNodeAttr(node, "FldName", "");

                // Resolves the web API id, table name and field name to a field id and returns the
                // field's base type through fldBt. An id of 0 means no match, and that request row
                // is skipped.
                int fId = webApiSet.GetFldApiFId(pptReg.WebApiIdDest, Pubfunc.getNodeAttr(node, "TabName", ""), fld, ref fldBt);
                if (fId != 0)
                {
                    pptReg.FillMannerReq.Add(fId, fld
                        , Pubfunc.getNodeAttr(node, "expr", "")
                        , fldBt
                        );
                }
            }

            // 将function这些中文的转为英文的
            pptReg.FillMannerReq.MakeDesc();


            // ---- 保存rule
            pptReg.MakeDesc();

            // ExistsInDB is true only for a rule loaded through GetOne, so an import with a ruleId
            // updates that rule and an import without one adds a new rule. Both are called without
            // an outside accessor, so they open and commit their own transaction.
            bool rst = false;
            if (pptReg.ExistsInDB)
            {
                rst = Update(ref pptReg);
            }
            else
            {
                rst = Add(ref pptReg);
            }

            // A failed save returns null. The error has already been recorded on this repository
            // by Add or Update.
            if (!rst)
            {
                return null;
            }

            return pptReg;

        }

    }
    #endregion

}
