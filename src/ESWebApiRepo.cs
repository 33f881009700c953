/*
 * Stores web API definitions and, for APIs flagged as data sources, manages one physical table per
 * response tab. An API is a main ES_WebApi row plus request and response tab rows in ES_WebApiTab
 * and their field rows in ES_WebApiFld. Each physical table also gets ES_DataTable, ES_DataField
 * and ES_DtDesignAcl metadata rows. Init_ declares all tables once in the constructor, and every
 * method then shares the same row buffers, so GetOne, SetFromObj and ClearBOTables overwrite one
 * another's rows. GetFromDb turns loaded rows into an ESWebApi graph, and SetFromObj writes one
 * back after SetSysIdForNew has settled its ids, inside the transactions of Add, Update, Delete
 * and SaveAs. At run time _Call invokes an API, logs on its own connection, prunes old logs and
 * hands data-source responses to SaveResp2DB.
 */
using ObraVan;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

/// <summary>
/// WebApi
/// </summary>
public partial class ESWebApiRepo : BOSet
{
    /// <summary>
    /// Message numbers passed to LogAction, GetErrMsg and SetErr. Members without an explicit value
    /// take the previous one plus one, so upd_logFunc is 85802, upd_logDesc 85803, upd_error 85807
    /// and del_error 85808.
    /// </summary>
    private enum LogMsg
    {
        add_logFunc = 85800,
        add_logDesc = 85801,
        upd_logFunc,
        upd_logDesc,
        del_logFunc = 85804,
        del_logDesc = 85805,
        add_error = 85806,
        upd_error,
        del_error,
        Undefined = -1
    }

    /// <summary>
    /// Kept on the same connection as this repository: Connect and both JoinTrans overloads hand it
    /// the accessor or operator right after the base call.
    /// </summary>
    private cu transPartner = new cu();

    /// <summary>
    /// Column names of the four system columns that each data-source response table carries.
    /// _Create_Fields, _GetBOTabForBasetab, SaveResp2DB and DeleteData read them only through
    /// GetSysFldName, so a value here is the actual column name used in those tables.
    /// </summary>
    private Dictionary<CESEnum_SysFld_WebApi, string> sysFldNames = new Dictionary<CESEnum_SysFld_WebApi, string>
    {
        { CESEnum_SysFld_WebApi.sysUpdTime, em.gby("85823", "更新时间") },
        { CESEnum_SysFld_WebApi.sysRcId, em.gby("85826", "表单编号") },
        { CESEnum_SysFld_WebApi.sysPRN, em.gby("85828", "上级行号") },
        { CESEnum_SysFld_WebApi.sysRn, em.gby("85829", "行号") },
    };

    /// <summary>
    /// Looks a system field up in sysFldNames and gives an empty string for a key that is not
    /// there.
    /// </summary>
    private string GetSysFldName(CESEnum_SysFld_WebApi fldType)
    {
        string fldName = "";
        if (!sysFldNames.TryGetValue(fldType, out fldName))
        {
            // TryGetValue sets the out value to null when the key is absent; resetting it here
            // makes callers get an empty string instead of null.
            fldName = "";
        }
        return fldName;
    }

    /// <summary>
    /// Declares the main table, its sub-tables, their fields and the links between them; the
    /// constructor calls it, so every other method can reach a table by name through SubTable.
    /// </summary>
    protected override void Init_()
    {
        //主表
        SetMainTable("ES_WebApi", "ES_v_WebApi", "", "", "", "");
        // WebApiId and WebApiName have their own display names; CreUId through Method all pass
        // GetDisplayName(Enum_DispName.ES_HomeInfo_Id) and so share one.
        AddFldInMain("WebApiId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_WebApi_WebApiId), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "",false,false);
        AddFldInMain("WebApiName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_WebApi_WebApiName), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("CreUId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("CreUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("CreTime", ESDataTypes.esDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("UpdUId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("UpdUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("UpdTime", ESDataTypes.esDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("OtherCanUpd", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("ClassId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("RequestData", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("ResponseData", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("ApiUrl", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("StruType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("IsDataSource", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("Method", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        // Path and ClassFullName pass true as the eighth argument, like D in ES_WebApiFld and the
        // description columns of ES_WebApiLog. SetFromObj never writes any of these; GetAll
        // filters on Path and GetFromDb reads ClassFullName.
        AddFldInMain("Path", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "");
        AddFldInMain("ClassFullName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "");

        // CheckUnique later runs MainTable.CheckUnique(0) against the main row, which carries this
        // WebApiName registration.
        MainTable.AddAk("WebApiName");

        //header
        AddSubTable("ES_WebApiTab", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        // ES_WebApiTab holds one row per request or response tab and ES_WebApiFld one row per
        // field; both are declared with Enum_SaveAction.add_upd. ES_DataTable, ES_DataField,
        // ES_DtDesignAcl and ES_v_WebApiRef use none and are written, deleted or read only by
        // explicit calls in this class.
        AddFldInSub("ES_WebApiTab", "WebApiId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiTab", "ApiTId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiTab", "TabPath", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiTab", "TabName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiTab", "TabType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiTab", "IsRequest", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiTab", "DtId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiTab", "UpdTime", ESDataTypes.esDate, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");

        // Ties each tab row to its API row by WebApiId; GetFromDb matches on the same column when
        // it rebuilds the tabs.
        AddFk("ES_WebApiTab", "WebApiId", "WebApiId");

        //fld
        this.AddSubTable("ES_WebApiFld", "ES_v_WebApiFld", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_WebApiFld", "ApiTId", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "ApiFId", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "FldPath", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "FldName", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "DefaultVal", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "IsShow", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "SuccCode", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "UpdTime", ESDataTypes.esDate, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "BaseType", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "InnerType", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "DataType", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "L", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "FldId", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "IgnoreQuotation", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_WebApiFld", "D", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "");

        // Fields hang off tabs by ApiTId, the value SetSysIdForNew draws from the SysIdDtId
        // sequence for new tabs.
        this.AddFk("ES_WebApiTab", "ES_WebApiFld", "ApiTId", "ApiTId");

        //dt
        this.AddSubTable("ES_DataTable", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One, "", "");
        // ES_DataTable, ES_DataField and ES_DtDesignAcl describe the physical tables of
        // data-source response tabs. SetFromObj_Dt fills them, and _CreatePhysical,
        // _UpdatePhysical and _DropPhysical write or delete them one tab at a time.
        this.AddFldInSub("ES_DataTable", "DtId", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataTable", "DtName", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataTable", "State", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataTable", "RealName", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataTable", "UpdTime", ESDataTypes.esDate, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");

        // Links a response tab to its data table row through DtId, which SetSysIdForNew assigns
        // only when its invokeDt argument is true.
        this.AddFk("ES_WebApiTab", "ES_DataTable", "DtId", "DtId");

        //dtfld
        this.AddSubTable("ES_DataField", "ES_v_DataField", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_DataField", "FldId", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataField", "DataType", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataField", "DtId", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataField", "FldName", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataField", "FldNo", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataField", "BaseType", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataField", "InnerType", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataField", "RealName", ESDataTypes.esString, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataField", "L", ESDataTypes.esInt, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DataField", "UpdTime", ESDataTypes.esDate, (string)this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");

        // Data field rows belong to a data table by DtId; SetFromObj_Dt and _SetFromObj_DtExtend
        // put the tab's DtId on every field row they write.
        this.AddFk("ES_DataTable", "ES_DataField", "DtId", "DtId");

        //dtacl
        this.AddSubTable("ES_DtDesignAcl", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One, "", "");
        // SetFromObj_Dt writes one row here for st.loginInfo.userId with Qry set to 1.
        // _DropPhysical deletes by the same user and DtId.
        this.AddFldInSub("ES_DtDesignAcl", "UserId", ESDataTypes.esInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DtDesignAcl", "DtId", ESDataTypes.esInt, "", "", 0, true, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DtDesignAcl", "Qry", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DtDesignAcl", "ReWrite", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DtDesignAcl", "Map", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_DtDesignAcl", "UpdTime", ESDataTypes.esDate, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");

        this.AddFk("ES_DataTable", "ES_DtDesignAcl", "DtId", "DtId");

        //引用表
        this.AddSubTable("ES_v_WebApiRef", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        // Only read: GetRefInfo filters it by WebApiId, and Delete refuses to go on when that
        // returns any row.
        this.AddFldInSub("ES_v_WebApiRef", "WebApiId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        this.AddFldInSub("ES_v_WebApiRef", "RtName", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_Tmp_RtName), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        //日志表
        AddSubTable("ES_WebApiLog", "ES_v_WebApiLog");
        // Declared with ES_v_WebApiLog as its second name; _AddLog inserts into ES_WebApiLog with
        // plain SQL, GetLog and GetOpDesc read through this declaration, and ClearLog deletes by
        // LogId and OpTime.
        AddFldInSub("ES_WebApiLog", "LogId", ESDataTypes.esString, "", "", 0, true, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "WebApiId", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "State", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "OpTime", ESDataTypes.esDate, GetDisplayName(Enum_DispName.ES_Log_OpTime), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "UserId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "UserLogin", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "UserName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_Log_UserName), "", 300, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "Computer", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_Log_Computer), "", 50, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "Ip", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_Log_Ip), "", 300, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "OpDesc", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_Log_OpDesc), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "AppNo", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "AgentId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "AgentLogin", ESDataTypes.esString, "", "", 50, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "AgentName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_Log_AgentName), "", 300, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "LoginType", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLog", "WebApiName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_WebApi_WebApiName), "", 300, false, CESEnum_SysId.none, true, "", true, "");
        AddFldInSub("ES_WebApiLog", "LoginTypeDesc", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_Log_LoginTypeDesc), "", 0, false, CESEnum_SysId.none, true, "", true, "");
        AddFldInSub("ES_WebApiLog", "StateDesc", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_WebApiLog_StateDesc), "", 0, false, CESEnum_SysId.none, true, "", true, "");
        AddFldInSub("ES_WebApiLog", "AppName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_Log_AppName), "", 0, false, CESEnum_SysId.none, true, "", true, "");

        // The WebApiId link to the main table passes Enum_DelAction.cascade as its first delete
        // action.
        AddFk("ES_WebApiLog", "WebApiId", "WebApiId", Enum_DelAction.cascade, Enum_DelAction.none);


        //日志记录设置
        AddSubTable("ES_WebApiLogSetting");
        // A single settings row is used: GetLogSetting reads Id 1 and _SetLogSetting_FromObj
        // always writes Id 1.
        AddFldInSub("ES_WebApiLogSetting", "Id", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLogSetting", "KeepTimeDays", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLogSetting", "SaveResponse", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WebApiLogSetting", "UpdTime", ESDataTypes.esDate, "", "", 0, false, CESEnum_SysId.none, false, "", true, "");
    }

    /// <summary>
    /// Left empty; loading goes through GetOne and GetAll, which call GetFromDb themselves.
    /// </summary>
    protected override void GetBO_()
    {
    }

    /// <summary>
    /// Builds an ESWebApi from main row idx and from those loaded tab and field rows whose WebApiId
    /// and ApiTId match. ExistsInDB is set, and the _0 copies record the loaded values. Update and
    /// _Update_Refs compare against them to detect renames and a change of the data-source flag.
    /// The tab and field buffers are scanned in full on each call, so with GetAll the work grows
    /// with the number of rows times the number of APIs.
    /// </summary>
    private ESWebApi GetFromDb(int idx = 0)
    {
        ESWebApi _ret = new ESWebApi();

        _ret.ExistsInDB = true;
        _ret.Id = MainTable.GetFldValue<int>("WebApiId", idx);
        _ret.Id_0 = _ret.Id;
        _ret.Name = MainTable.GetFldValue<string>("WebApiName", idx);
        _ret.Name_0 = _ret.Name;
        _ret.CreUid = MainTable.GetFldValue<int>("CreUId", idx);
        _ret.CreUName = MainTable.GetFldValue<string>("CreUName", idx);
        _ret.CreTime = MainTable.GetFldValue<DateTime>("CreTime", idx);
        _ret.UpdUid = MainTable.GetFldValue<int>("UpdUId", idx);
        _ret.UpdUName = MainTable.GetFldValue<string>("UpdUName", idx);
        _ret.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", idx);
        // OtherCanUpd maps any nonzero value to true, while IsDataSource and the tab and field
        // flags below need exactly 1; a stored 2 reads as true here but as false there.
        _ret.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", idx) == 0 ? false : true;
        _ret.ClassId = MainTable.GetFldValue<int>("ClassId", idx);
        _ret.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", idx);
        _ret.RequestData = MainTable.GetFldValue<string>("RequestData", idx);
        _ret.RequestData_0 = _ret.RequestData;
        _ret.ResponseData = MainTable.GetFldValue<string>("ResponseData", idx);
        _ret.ResponseData_0 = _ret.ResponseData;
        _ret.ApiUrl = MainTable.GetFldValue<string>("ApiUrl", idx);
        _ret.IsDataSource = MainTable.GetFldValue<int>("IsDataSource", idx) == 1;
        _ret.IsDataSource_0 = _ret.IsDataSource;
        _ret.Method = MainTable.GetFldValue<string>("Method", idx);

        // Both buffers may hold rows of several APIs after GetAll, which is why each row is
        // matched by id below rather than taken by position.
        BOTable tab = this.SubTable("ES_WebApiTab");
        BOTable fld = this.SubTable("ES_WebApiFld");
        ESWebApiTab wt = null;
        ESWebApiFld wf = null;
        for (int i = 0; i < tab.RecordNum; i++)
        {
            if (tab.GetFldValue<int>("WebApiId", i) == _ret.Id)
            {
                wt = new ESWebApiTab();
                wt.WebApiId = _ret.Id;
                wt.ApiTId = tab.GetFldValue<int>("ApiTId", i);
                wt.ApiTId_0 = wt.ApiTId;
                wt.TabName = tab.GetFldValue<string>("TabName", i);
                wt.TabName_0 = wt.TabName;
                wt.TabPath = tab.GetFldValue<string>("TabPath", i);
                // TabType and BaseType below are stored as plain ints and cast back to their enums
                // without a range check.
                wt.TabType = (CESEnum_WebApiTabType)tab.GetFldValue<int>("TabType", i);
                wt.IsRequest = tab.GetFldValue<int>("IsRequest", i) == 1;
                wt.DtId = tab.GetFldValue<int>("DtId", i);

                for (int j = 0; j < fld.RecordNum; j++)
                {
                    // Fields are matched to the tab by ApiTId alone across all loaded field rows,
                    // not by their position in the buffer.
                    if (fld.GetFldValue<int>("ApiTId", j) == wt.ApiTId)
                    {
                        wf = new ESWebApiFld();
                        wf.ApiTId = wt.ApiTId;
                        wf.ApiFId = fld.GetFldValue<int>("ApiFId", j);
                        wf.ApiFId_0 = wf.ApiFId;
                        wf.FldName = fld.GetFldValue<string>("FldName", j);
                        wf.FldName_0 = wf.FldName;
                        wf.FldPath = fld.GetFldValue<string>("FldPath", j);
                        wf.DefaultVal = fld.GetFldValue<string>("DefaultVal", j);
                        wf.IsShow = fld.GetFldValue<int>("IsShow", j) == 1;
                        wf.SuccCode = fld.GetFldValue<string>("SuccCode", j);
                        wf.BaseType = (CESEnum_BaseType)fld.GetFldValue<int>("BaseType", j);
                        wf.DataType = fld.GetFldValue<string>("DataType", j);
                        wf.InnerType = fld.GetFldValue<string>("InnerType", j);
                        wf.InnerType_0 = wf.InnerType;
                        wf.L = fld.GetFldValue<int>("L", j);
                        wf.D = fld.GetFldValue<int>("D", j);
                        wf.FldId = fld.GetFldValue<int>("FldId", j);
                        wf.IgnoreQuotation = fld.GetFldValue<int>("IgnoreQuotation", j) == 1;

                        // Flds is keyed by both FldName and ApiFId; SetSysIdForNew calls AddId to
                        // register ids it assigns to new fields later.
                        wt.Flds.Add(wf.FldName, wf, wf.ApiFId);
                    }
                }
                // Request tabs are routed by exact TabName: headers, urlParam and pathParam fill
                // the three single-tab properties and any other name goes to RequestTabs. If two
                // loaded rows share one of those names, the later row replaces the earlier one.
                // Response tabs are not routed by name.
                if (wt.IsRequest)
                {
                    if (wt.TabName == "headers")
                    {
                        _ret.RequestHeaders = wt;
                    }
                    else if (wt.TabName == "urlParam")
                    {
                        _ret.RequestQueryParams = wt;
                    }
                    else if (wt.TabName == "pathParam")
                    {
                        _ret.PathParams = wt;
                    }
                    else
                    {
                        _ret.RequestTabs.Add(wt.TabName, wt, wt.ApiTId);
                    }
                }
                else
                {
                    _ret.ResponseTabs.Add(wt.TabName, wt, wt.ApiTId);
                }
            }
        }

        return _ret;
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Clears the buffers, then writes one ESWebApi into them: one main row at index 0, then tab
    /// rows and field rows numbered in a fixed group order. The order is request tabs, headers,
    /// query params, path params, response tabs. Two request tabs with 3 and 1 fields plus a
    /// headers tab with 2 fields fill tab rows 0 to 2 and field rows 0 to 5, the headers fields on
    /// rows 4 and 5. Rows are tied by ApiTId, not position, which is why Add and Update run
    /// SetSysIdForNew first.
    /// </summary>
    private void SetFromObj(ESWebApi item)
    {
        ClearValues();

        //主表
        int idx = 0;
        // WebApiId and WebApiName use the overload that also takes the loaded _0 value; the other
        // main fields use the row-index overload at row 0.
        MainTable.SetFldValue("WebApiId", item.Id, item.Id_0);
        MainTable.SetFldValue("WebApiName", item.Name, item.Name_0);
        MainTable.SetFldValue("CreUId", item.CreUid, idx, false, null, 0, true, false);
        MainTable.SetFldValue("CreUName", item.CreUName, idx, false, null, 0, true, false);
        MainTable.SetFldValue("CreTime", item.CreTime, idx, false, null, 0, true, false);
        MainTable.SetFldValue("UpdUId", item.UpdUid, idx, false, null, 0, true, false);
        MainTable.SetFldValue("UpdUName", item.UpdUName, idx, false, null, 0, true, false);
        MainTable.SetFldValue("UpdTime", item.UpdTime, idx, false, null, 0, true, false);
        MainTable.SetFldValue("OtherCanUpd", item.OtherCanDesign ? 1 : 0, idx, false, null, 0, true, false);
        MainTable.SetFldValue("ClassId", item.ClassId, idx, false, null, 0, true, false);
        MainTable.SetFldValue("RequestData", item.RequestData, idx, false, null, 0, true, false);
        MainTable.SetFldValue("ResponseData", item.ResponseData, idx, false, null, 0, true, false);
        MainTable.SetFldValue("ApiUrl", item.ApiUrl, idx, false, null, 0, true, false);
        MainTable.SetFldValue("IsDataSource", item.IsDataSource ? 1 : 0, idx, false, null, 0, true, false);
        MainTable.SetFldValue("Method", item.Method, idx, false, null, 0, true, false);

        BOTable tab = null;
        tab = this.SubTable("ES_WebApiTab");
        BOTable fld = this.SubTable("ES_WebApiFld");
        ESWebApiTab wt = null;
        ESWebApiFld wf = null;
        // i counts tab rows and j field rows; neither is reset between the tab groups, so each
        // group appends after the previous one.
        int i = 0;
        int j = 0;
        for (int m = 0; m < item.RequestTabs.Count; m++)
        {
            wt = item.RequestTabs.Item(m);

            tab.SetFldValue("WebApiId", item.Id, item.Id, i);
            tab.SetFldValue("ApiTId", wt.ApiTId, wt.ApiTId_0, i);
            tab.SetFldValue("TabName", wt.TabName, wt.TabName_0, i);
            tab.SetFldValue("TabPath", wt.TabPath, i, false, null, 0, true, false);
            tab.SetFldValue("TabType", (int)wt.TabType, i, false, null, 0, true, false);
            tab.SetFldValue("IsRequest", wt.IsRequest ? 1 : 0, i, false, null, 0, true, false);
            for (int k = 0; k < wt.Flds.Count; k++)
            {
                wf = wt.Flds.Item(k);

                fld.SetFldValue("ApiTId", wt.ApiTId, j, false, null, 0, true, false);
                fld.SetFldValue("ApiFId", wf.ApiFId, j, false, null, 0, true, false);
                fld.SetFldValue("FldName", wf.FldName, j, false, null, 0, true, false);
                fld.SetFldValue("FldPath", wf.FldPath, j, false, null, 0, true, false);
                fld.SetFldValue("DefaultVal", wf.DefaultVal, j, false, null, 0, true, false);
                fld.SetFldValue("IsShow", wf.IsShow ? 1 : 0, j, false, null, 0, true, false);
                fld.SetFldValue("SuccCode", wf.SuccCode, j, false, null, 0, true, false);
                fld.SetFldValue("DataType", wf.DataType, j, false, null, 0, true, false);
                fld.SetFldValue("BaseType", wf.BaseType, j, false, null, 0, true, false);
                fld.SetFldValue("InnerType", wf.InnerType, j, false, null, 0, true, false);
                fld.SetFldValue("L", wf.L, j, false, null, 0, true, false);
                fld.SetFldValue("IgnoreQuotation", wf.IgnoreQuotation ? 1 : 0, j, false, null, 0, true, false);

                j += 1;
            }
            i += 1;
        }

        // The three single request tabs are written only when present; each takes the next free
        // tab row, exactly like a RequestTabs entry.
        if (item.RequestHeaders != null)
        {
            wt = item.RequestHeaders;

            tab.SetFldValue("WebApiId", item.Id, item.Id, i);
            tab.SetFldValue("ApiTId", wt.ApiTId, wt.ApiTId_0, i);
            tab.SetFldValue("TabName", wt.TabName, wt.TabName_0, i);
            tab.SetFldValue("TabPath", wt.TabPath, i, false, null, 0, true, false);
            tab.SetFldValue("TabType", (int)wt.TabType, i, false, null, 0, true, false);
            tab.SetFldValue("IsRequest", wt.IsRequest ? 1 : 0, i, false, null, 0, true, false);
            for (int k = 0; k < wt.Flds.Count; k++)
            {
                wf = wt.Flds.Item(k);

                fld.SetFldValue("ApiTId", wt.ApiTId, j, false, null, 0, true, false);
                fld.SetFldValue("ApiFId", wf.ApiFId, j, false, null, 0, true, false);
                fld.SetFldValue("FldName", wf.FldName, j, false, null, 0, true, false);
                fld.SetFldValue("FldPath", wf.FldPath, j, false, null, 0, true, false);
                fld.SetFldValue("DefaultVal", wf.DefaultVal, j, false, null, 0, true, false);
                fld.SetFldValue("IsShow", wf.IsShow ? 1 : 0, j, false, null, 0, true, false);
                fld.SetFldValue("SuccCode", wf.SuccCode, j, false, null, 0, true, false);
                fld.SetFldValue("DataType", wf.DataType, j, false, null, 0, true, false);
                fld.SetFldValue("BaseType", wf.BaseType, j, false, null, 0, true, false);
                fld.SetFldValue("InnerType", wf.InnerType, j, false, null, 0, true, false);
                fld.SetFldValue("L", wf.L, j, false, null, 0, true, false);

                fld.SetFldValue("IgnoreQuotation", wf.IgnoreQuotation ? 1 : 0, j, false, null, 0, true, false);
                j += 1;
            }
            i += 1;
        }

        if (item.RequestQueryParams != null)
        {
            wt = item.RequestQueryParams;

            tab.SetFldValue("WebApiId", item.Id, item.Id, i);
            tab.SetFldValue("ApiTId", wt.ApiTId, wt.ApiTId_0, i);
            tab.SetFldValue("TabName", wt.TabName, wt.TabName_0, i);
            tab.SetFldValue("TabPath", wt.TabPath, i, false, null, 0, true, false);
            tab.SetFldValue("TabType", (int)wt.TabType, i, false, null, 0, true, false);
            tab.SetFldValue("IsRequest", wt.IsRequest ? 1 : 0, i, false, null, 0, true, false);
            for (int k = 0; k < wt.Flds.Count; k++)
            {
                wf = wt.Flds.Item(k);

                fld.SetFldValue("ApiTId", wt.ApiTId, j, false, null, 0, true, false);
                fld.SetFldValue("ApiFId", wf.ApiFId, j, false, null, 0, true, false);
                fld.SetFldValue("FldName", wf.FldName, j, false, null, 0, true, false);
                fld.SetFldValue("FldPath", wf.FldPath, j, false, null, 0, true, false);
                fld.SetFldValue("DefaultVal", wf.DefaultVal, j, false, null, 0, true, false);
                fld.SetFldValue("IsShow", wf.IsShow ? 1 : 0, j, false, null, 0, true, false);
                fld.SetFldValue("SuccCode", wf.SuccCode, j, false, null, 0, true, false);
                fld.SetFldValue("DataType", wf.DataType, j, false, null, 0, true, false);
                fld.SetFldValue("BaseType", wf.BaseType, j, false, null, 0, true, false);
                fld.SetFldValue("InnerType", wf.InnerType, j, false, null, 0, true, false);
                fld.SetFldValue("L", wf.L, j, false, null, 0, true, false);
                fld.SetFldValue("IgnoreQuotation", wf.IgnoreQuotation ? 1 : 0, j, false, null, 0, true, false);

                j += 1;
            }
            i += 1;
        }

        if (item.PathParams != null)
        {
            wt = item.PathParams;

            tab.SetFldValue("WebApiId", item.Id, item.Id, i);
            tab.SetFldValue("ApiTId", wt.ApiTId, wt.ApiTId_0, i);
            tab.SetFldValue("TabName", wt.TabName, wt.TabName_0, i);
            tab.SetFldValue("TabPath", wt.TabPath, i, false, null, 0, true, false);
            tab.SetFldValue("TabType", (int)wt.TabType, i, false, null, 0, true, false);
            tab.SetFldValue("IsRequest", wt.IsRequest ? 1 : 0, i, false, null, 0, true, false);
            for (int k = 0; k < wt.Flds.Count; k++)
            {
                wf = wt.Flds.Item(k);

                fld.SetFldValue("ApiTId", wt.ApiTId, j, false, null, 0, true, false);
                fld.SetFldValue("ApiFId", wf.ApiFId, j, false, null, 0, true, false);
                fld.SetFldValue("FldName", wf.FldName, j, false, null, 0, true, false);
                fld.SetFldValue("FldPath", wf.FldPath, j, false, null, 0, true, false);
                fld.SetFldValue("DefaultVal", wf.DefaultVal, j, false, null, 0, true, false);
                fld.SetFldValue("IsShow", wf.IsShow ? 1 : 0, j, false, null, 0, true, false);
                fld.SetFldValue("SuccCode", wf.SuccCode, j, false, null, 0, true, false);
                fld.SetFldValue("DataType", wf.DataType, j, false, null, 0, true, false);
                fld.SetFldValue("BaseType", wf.BaseType, j, false, null, 0, true, false);
                fld.SetFldValue("InnerType", wf.InnerType, j, false, null, 0, true, false);
                fld.SetFldValue("L", wf.L, j, false, null, 0, true, false);
                fld.SetFldValue("IgnoreQuotation", wf.IgnoreQuotation ? 1 : 0, j, false, null, 0, true, false);

                j += 1;
            }
            i += 1;
        }

        for (int m = 0; m < item.ResponseTabs.Count; m++)
        {
            wt = item.ResponseTabs.Item(m);

            tab.SetFldValue("WebApiId", item.Id, item.Id, i);
            tab.SetFldValue("ApiTId", wt.ApiTId, wt.ApiTId_0, i);
            tab.SetFldValue("TabName", wt.TabName, wt.TabName_0, i);
            tab.SetFldValue("TabPath", wt.TabPath, i, false, null, 0, true, false);
            tab.SetFldValue("TabType", (int)wt.TabType, i, false, null, 0, true, false);
            tab.SetFldValue("IsRequest", wt.IsRequest ? 1 : 0, i, false, null, 0, true, false);
            // Only response tab rows get DtId, and only their field rows get FldId below;
            // request-side rows leave both unset.
            tab.SetFldValue("DtId", wt.DtId, i, false, null, 0, true, false);
            for (int k = 0; k < wt.Flds.Count; k++)
            {
                wf = wt.Flds.Item(k);

                fld.SetFldValue("ApiTId", wt.ApiTId, j, false, null, 0, true, false);
                fld.SetFldValue("ApiFId", wf.ApiFId, j, false, null, 0, true, false);
                fld.SetFldValue("FldName", wf.FldName, j, false, null, 0, true, false);
                fld.SetFldValue("FldPath", wf.FldPath, j, false, null, 0, true, false);
                fld.SetFldValue("DefaultVal", wf.DefaultVal, j, false, null, 0, true, false);
                fld.SetFldValue("IsShow", wf.IsShow ? 1 : 0, j, false, null, 0, true, false);
                fld.SetFldValue("SuccCode", wf.SuccCode, j, false, null, 0, true, false);
                fld.SetFldValue("DataType", wf.DataType, j, false, null, 0, true, false);
                fld.SetFldValue("BaseType", wf.BaseType, j, false, null, 0, true, false);
                fld.SetFldValue("InnerType", wf.InnerType, j, false, null, 0, true, false);
                fld.SetFldValue("L", wf.L, j, false, null, 0, true, false);
                fld.SetFldValue("FldId", wf.FldId, j, false, null, 0, true, false);
                fld.SetFldValue("IgnoreQuotation", wf.IgnoreQuotation ? 1 : 0, j, false, null, 0, true, false);

                j += 1;
            }
            i += 1;
        }
    }

    /// <summary>
    /// Fills the metadata rows for one response tab's physical table. It writes one ES_DataTable
    /// row named after TabName with State 1 and one ES_DataField row per field numbered FldNo 1 to
    /// n. The system fields from ModifiedFlds follow, then one ES_DtDesignAcl row for the current
    /// user. _CreatePhysical and _UpdatePhysical call it right after ClearBOTables, so it writes
    /// into empty buffers.
    /// </summary>
    private void SetFromObj_Dt(ESWebApiTab item, int idx = 0)
    {
        BOTable dt = SubTable("ES_DataTable");
        BOTable fld = SubTable("ES_DataField");
        BOTable acl = SubTable("ES_DtDesignAcl");

        //dt
        dt.SetFldValue("DtId", item.DtId, item.DtId, idx);
        // DtName and RealName both take the current TabName.
        dt.SetFldValue("DtName", item.TabName, idx, false, null, 0, true, false);
        dt.SetFldValue("State", 1, idx, false, null, 0, true, false);
        dt.SetFldValue("RealName", item.TabName, idx, false, null, 0, true, false);

        // i lives outside the loop so that afterwards it equals Flds.Count and can be passed on as
        // the first free field row; with 5 fields the system fields start at row 5 with FldNo 6.
        int i = 0;
        for (i = 0; i < item.Flds.Count; i++)
        {
            ESWebApiFld rf = item.Flds.Item(i);
            fld.SetFldValue("FldId", rf.FldId, rf.FldId, i);
            fld.SetFldValue("DtId", item.DtId, item.DtId, i);
            fld.SetFldValue("FldName", rf.FldName, i, false, null, 0, true, false);
            fld.SetFldValue("FldNo", i + 1, i, false, null, 0, true, false);
            // RealName holds the name passed through SqlHelper.AddSquareBrackets, while FldName
            // keeps the plain one.
            fld.SetFldValue("RealName", SqlHelper.AddSquareBrackets(rf.FldName), i, false, null, 0, true, false);
            fld.SetFldValue("DataType", rf.DataType, i, false, null, 0, true, false);
            fld.SetFldValue("BaseType", rf.BaseType, i, false, null, 0, true, false);
            fld.SetFldValue("InnerType", rf.InnerType, i, false, null, 0, true, false);
            fld.SetFldValue("L", rf.L, i, false, null, 0, true, false);
        }

        _SetFromObj_DtExtend(item, i);

        // The acl row shares the tab's DtId; only Qry is set, while ReWrite and Map are left
        // unwritten.
        acl.SetFldValue("DtId", item.DtId, item.DtId, idx);
        acl.SetFldValue("UserId", st.loginInfo.userId, idx, false, null, 0, true, false);
        acl.SetFldValue("Qry", 1, idx, false, null, 0, true, false);
    }

    /// <summary>
    /// Appends the system fields held in item.ModifiedFlds to ES_DataField, starting at row idx.
    /// _CreatePhysical fills czb with the four fields from _Create_Fields before this runs.
    /// _UpdatePhysical does not fill it, so there czb holds whatever the tab already carries.
    /// </summary>
    private void _SetFromObj_DtExtend(ESWebApiTab item, int idx)
    {
        BOTable fld = SubTable("ES_DataField");

        //fld
        for (int i = 0; i < item.ModifiedFlds.Count; i++)
        {
            ESWebApiFld wf = item.ModifiedFlds.Item(i);

            // The row index continues from idx, so system fields follow the tab's own fields
            // without overwriting them, and FldNo stays one above the row: idx 5 and i 2 give row
            // 7 with FldNo 8.
            fld.SetFldValue("FldId", wf.FldId, wf.FldId, idx + i);
            fld.SetFldValue("DtId", item.DtId, item.DtId, idx + i);
            fld.SetFldValue("FldName", wf.FldName, idx + i, false, null, 0, true, false);
            fld.SetFldValue("FldNo", idx + i + 1, idx + i, false, null, 0, true, false);
            fld.SetFldValue("RealName", SqlHelper.AddSquareBrackets(wf.FldName), idx + i, false, null, 0, true, false);
            fld.SetFldValue("DataType", wf.DataType, idx + i, false, null, 0, true, false);
            fld.SetFldValue("BaseType", wf.BaseType, idx + i, false, null, 0, true, false);
            fld.SetFldValue("InnerType", wf.InnerType, idx + i, false, null, 0, true, false);
            fld.SetFldValue("L", wf.L, idx + i, false, null, 0, true, false);
        }
    }

    /// <summary>
    /// Empties the three metadata buffers and their filters so that each response tab handled in a
    /// loop starts with no rows. Without it, rows or filters left by the previous tab would still
    /// be in place when the next Add2DB, Update2DB or Delete runs.
    /// </summary>
    private void ClearBOTables()
    {
        BOTable dt = SubTable("ES_DataTable");
        dt.ClearValuesAndFilter();
        BOTable fld = SubTable("ES_DataField");
        fld.ClearValuesAndFilter();
        BOTable acl = SubTable("ES_DtDesignAcl");
        acl.ClearValuesAndFilter();
    }

    #region Repo

    /// <summary>
    /// Declares every table at construction, so the repository is ready to use once it is
    /// connected.
    /// </summary>
    public ESWebApiRepo() : base()
    {
        Init_();
    }

    /// <summary>
    /// Each of these entry points first runs the base method and then hands transPartner the same
    /// connection. Connect passes this repository, the accessor overload passes m_oDba, and the
    /// operator overload passes the same x.
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);

        transPartner.JoinTrans((BaseDBOperator)this);
    }
    /// <summary>
    /// m_oDba is read after the base join, so transPartner receives whatever accessor that join
    /// left there rather than dba itself.
    /// </summary>
    public new void JoinTrans(IDBAccessor dba)
    {
        base.JoinTrans(dba);

        transPartner.JoinTrans(m_oDba);
    }
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);

        transPartner.JoinTrans(x);
    }

    /// <summary>
    /// Gives ids to every tab and field whose id is still 0, in two passes. The first pass counts
    /// how many ids of each kind are needed, and the second hands out consecutive values starting
    /// from one DBHelper.GetSysId call per sequence. ApiTIds and, when invokeDt is true,
    /// response-tab DtIds come from SysIdDtId; ApiFIds and FldIds come from SysIdFldId. Nonzero ids
    /// are never changed, so a second call finds nothing to count and returns early.
    /// </summary>
    private void SetSysIdForNew(ref ESWebApi x, bool invokeDt = false)
    {
        int dtCount = 0;
        int fldCount = 0;
        foreach (ESWebApiTab wt in x.RequestTabs)
        {
            if (wt.ApiTId == 0)
            {
                dtCount += 1;
            }

            foreach (ESWebApiFld wf in wt.Flds)
            {
                if (wf.ApiFId == 0)
                {
                    fldCount += 1;
                }
            }
        }
        if (x.RequestHeaders != null)
        {
            if (x.RequestHeaders.ApiTId == 0)
            {
                dtCount += 1;
            }
            foreach (ESWebApiFld wf in x.RequestHeaders.Flds)
            {
                if (wf.ApiFId == 0)
                {
                    fldCount += 1;
                }
            }
        }

        if (x.RequestQueryParams != null)
        {
            if (x.RequestQueryParams.ApiTId == 0)
            {
                dtCount += 1;
            }
            foreach (ESWebApiFld wf in x.RequestQueryParams.Flds)
            {
                if (wf.ApiFId == 0)
                {
                    fldCount += 1;
                }
            }
        }

        if (x.PathParams != null)
        {
            if (x.PathParams.ApiTId == 0)
            {
                dtCount += 1;
            }
            foreach (ESWebApiFld wf in x.PathParams.Flds)
            {
                if (wf.ApiFId == 0)
                {
                    fldCount += 1;
                }
            }
        }

        foreach (ESWebApiTab wt in x.ResponseTabs)
        {
            if (wt.ApiTId == 0)
            {
                dtCount += 1;
            }
            // With invokeDt a response tab may need two values from this sequence (ApiTId and
            // DtId), and each of its fields two from SysIdFldId. The assigning pass below must
            // test the same conditions for the same objects, or the counts reserved will not match
            // the ids handed out.
            if (invokeDt && wt.DtId == 0)
            {
                dtCount += 1;
            }

            foreach (ESWebApiFld wf in wt.Flds)
            {
                if (wf.ApiFId == 0)
                {
                    fldCount += 1;
                }
                if (invokeDt && wf.FldId == 0)
                {
                    fldCount += 1;
                }
            }
        }

        // Nothing new to number, so neither sequence is touched.
        if (dtCount == 0 && fldCount == 0)
        {
            return;
        }

        {
            int fldId = 0;
            {
                int dtId = 0;

                // Worked case: two new request tabs, a new headers tab and one new response tab
                // with invokeDt and DtId 0 give dtCount 5. If GetSysId returns 100, the request
                // tabs get 100 and 101, headers 102, the response tab's ApiTId 103 and its DtId
                // 104.
                dtId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDtId, dtCount);
                fldId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId, fldCount);

                foreach (ESWebApiTab wt in x.RequestTabs)
                {
                    if (wt.ApiTId == 0)
                    {
                        wt.ApiTId = dtId;
                        // AddId registers the new ApiTId in RequestTabs under the tab name; the
                        // headers, query and path tabs below are single properties, so only their
                        // fields are registered.
                        x.RequestTabs.AddId(dtId, wt.TabName);
                        dtId += 1;
                    }

                    foreach (ESWebApiFld wf in wt.Flds)
                    {
                        if (wf.ApiFId == 0)
                        {
                            wf.ApiFId = fldId;
                            wt.Flds.AddId(fldId, wf.FldName);
                            fldId += 1;
                        }
                    }
                }
                if (x.RequestHeaders != null)
                {
                    if (x.RequestHeaders.ApiTId == 0)
                    {
                        x.RequestHeaders.ApiTId = dtId;
                        dtId += 1;
                    }
                    foreach (ESWebApiFld wf in x.RequestHeaders.Flds)
                    {
                        if (wf.ApiFId == 0)
                        {
                            wf.ApiFId = fldId;
                            x.RequestHeaders.Flds.AddId(fldId, wf.FldName);
                            fldId += 1;
                        }
                    }
                }

                if (x.RequestQueryParams != null)
                {
                    if (x.RequestQueryParams.ApiTId == 0)
                    {
                        x.RequestQueryParams.ApiTId = dtId;
                        dtId += 1;
                    }
                    foreach (ESWebApiFld wf in x.RequestQueryParams.Flds)
                    {
                        if (wf.ApiFId == 0)
                        {
                            wf.ApiFId = fldId;
                            x.RequestQueryParams.Flds.AddId(fldId, wf.FldName);
                            fldId += 1;
                        }
                    }
                }
                if (x.PathParams != null)
                {
                    if (x.PathParams.ApiTId == 0)
                    {
                        x.PathParams.ApiTId = dtId;
                        dtId += 1;
                    }
                    foreach (ESWebApiFld wf in x.PathParams.Flds)
                    {
                        if (wf.ApiFId == 0)
                        {
                            wf.ApiFId = fldId;
                            x.PathParams.Flds.AddId(fldId, wf.FldName);
                            fldId += 1;
                        }
                    }
                }

                foreach (ESWebApiTab wt in x.ResponseTabs)
                {
                    if (wt.ApiTId == 0)
                    {
                        wt.ApiTId = dtId;
                        x.ResponseTabs.AddId(dtId, wt.TabName);
                        dtId += 1;
                    }
                    // DtId is taken from the same running counter right after the tab's own
                    // ApiTId.
                    if (invokeDt && wt.DtId == 0)
                    {
                        wt.DtId = dtId;
                        dtId += 1;
                    }

                    foreach (ESWebApiFld wf in wt.Flds)
                    {
                        if (wf.ApiFId == 0)
                        {
                            wf.ApiFId = fldId;
                            wt.Flds.AddId(fldId, wf.FldName);
                            fldId += 1;
                        }

                        // FldId follows ApiFId from the same counter, so a new field of a
                        // data-source response tab takes two consecutive values, such as 200 for
                        // ApiFId and 201 for FldId.
                        if (invokeDt && wf.FldId == 0)
                        {
                            wf.FldId = fldId;
                            fldId += 1;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Inserts a new API. It allocates WebApiId when it is 0, fills missing tab and field ids and
    /// writes the object into the buffers. It then saves them in a transaction and, for data
    /// sources, creates one physical table per response tab. Update calls it with reCreate true
    /// after deleting the old rows. That passes false as the base Add's third argument and as
    /// _CreatePhysical's addBos, and skips the add log entry. Any exception becomes the add_error
    /// message and a false result.
    /// </summary>
    public bool Add(ref ESWebApi x, bool reCreate = false)
    {
        bool bTrans = false;
        try
        {
            if (x.Id == 0)
            {
                int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdWebApi, 1);
                x.Id = id;
            }

            // invokeDt follows IsDataSource, so only data-source APIs get DtId and FldId values,
            // which SetFromObj and _CreatePhysical then write.
            this.SetSysIdForNew(ref x, x.IsDataSource);

            // Runs before SetFromObj, so anything it sets on x is part of the rows written.
            x.RefreshDesigner_(m_oConnState);

            SetFromObj(x);

            BeginTrans(ref bTrans);
            // A false result from the inherited Add returns at once; CommitTrans is never reached
            // and finally still runs EndTrans.
            if (!this.Add(false, "", !reCreate))
            {
                return false;
            }

            // Physical tables are created after the rows are added and within the same
            // transaction; any failure there is raised by _CreatePhysical into the catch below
            // before CommitTrans is called.
            if (x.IsDataSource)
            {
                foreach (ESWebApiTab wt in x.ResponseTabs)
                {
                    _CreatePhysical(wt, true, !reCreate);
                }
            }

            bool ret = CommitTrans(ref bTrans);
            if (ret)
            {
                x.__n517a53d11601961337305597();
            }

            // Skipped when reCreate is true, since Update writes its own upd log entry for the
            // same save.
            if (ret && !reCreate)
            {
                LogAction(
                    (int)LogMsg.add_logFunc,
                   GetErrMsg((int)LogMsg.add_logDesc, x.Name));
            }
            return ret;
        }
        catch (Exception e)
        {
            SetErr((int)LogMsg.add_error, CESEnum_ErrType.Customed, e.Message, x.Name);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Saves changes to an existing API in one transaction. When x.czr() is true the API is deleted
    /// and added again under the same Id. Otherwise the rows are updated in place, and the physical
    /// tables follow the change of IsDataSource against the loaded IsDataSource_0. Either way,
    /// rules that reference the API are brought in line with renamed names and fields before the
    /// commit, and the upd log entry is written only after a successful commit.
    /// </summary>
    public bool Update(ref ESWebApi x)
    {
        bool bTrans = false;
        try
        {
            x.RefreshDesigner_(m_oConnState);

            BeginTrans(ref bTrans);

            //需要删除再重新插入
            if (x.czr())
            {
                // Runs without logging and without the reference check, so a referenced API can
                // still be rebuilt; x keeps its Id, so Add below reuses it instead of drawing a
                // new one.
                if (!Delete(x.Id, false, false))
                {
                    return false;
                }
                // Ids are filled here already; the same call inside Add then finds fewer or no
                // zero ids.
                SetSysIdForNew(ref x, x.IsDataSource);
                if (!Add(ref x, true))
                {
                    return false;
                }
            }
            else
            {
                // DtIds and FldIds are drawn only when the API becomes a data source now. Four
                // cases follow: false to true creates tables, true to false drops them and clears
                // the ids, true to true updates them in place, and false to false touches nothing
                // physical.
                SetSysIdForNew(ref x, x.IsDataSource && !x.IsDataSource_0);
                //"数据源"状态改变
                if (x.IsDataSource && !x.IsDataSource_0)
                {
                    foreach (ESWebApiTab wt in x.ResponseTabs)
                    {
                        _CreatePhysical(wt, true, true);
                    }
                }
                else if (!x.IsDataSource && x.IsDataSource_0)
                {
                    foreach (ESWebApiTab wt in x.ResponseTabs)
                    {
                        _DropPhysical(wt, true);
                        // _SetDtId runs before SetFromObj below, so the tab rows are saved with
                        // DtId 0 and a later switch back to data source gets fresh ids.
                        _SetDtId(wt);
                    }
                }
                else if (x.IsDataSource && x.IsDataSource_0)
                {
                    foreach (ESWebApiTab wt in x.ResponseTabs)
                    {
                        // Each response tab is updated separately; _UpdatePhysical clears the
                        // metadata buffers itself before filling them for that tab.
                        _UpdatePhysical(wt);
                    }
                }

                // Comes after the physical steps, which reuse the metadata buffers, and after
                // _SetDtId, so the tab and field rows carry the ids as they now stand.
                SetFromObj(x);
                if (!Update(false, "", false, ""))
                {
                    return false;
                }
            }

            //更新引用
            _Update_Refs(x);

            // The upd log entry is written only when the commit succeeds.
            var ret = CommitTrans(ref bTrans);
            if (ret)
            {
                x.__n517a53d11601961337305597();

                LogAction(
                    (int)LogMsg.upd_logFunc,
                   GetErrMsg((int)LogMsg.upd_logDesc, x.Name));
            }
            return ret;
        }
        catch (Exception e)
        {
            SetErr((int)LogMsg.upd_error, CESEnum_ErrType.Customed, e.Message, x.Name);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Brings rules that point at this API in step with its renames. Writer and reader rules get
    /// the new API name when Name differs from Name_0. Each fill entry whose target field, found by
    /// ApiFId through x.czq, was renamed gets the new field name. Only changed rules are saved,
    /// after MakeDesc. For data-source APIs, renamed response tabs and fields are then passed to
    /// cESM. Both helper repositories and cESM join this repository's transaction, and failures are
    /// raised with ThrowError for Update's catch.
    /// </summary>
    private void _Update_Refs(ESWebApi x)
    {
        //写入规则
        cRuleWebApiWriterRepo writerRepo = new cRuleWebApiWriterRepo();
        writerRepo.JoinTrans((BaseDBOperator)this);

        // A null result means the lookup failed, and ThrowError aborts with the writer
        // repository's error.
        cRuleWebApiWriters writers = writerRepo.GetRefRules(x.Id);
        if (writers == null)
        {
            ThrowError(writerRepo.ErrInfo);
        }

        bool needUpd = false;
        foreach (cRuleWebApiWriter writer in writers)
        {
            // Reset for each rule, so a rule is saved only when its own name or fill fields
            // changed.
            needUpd = false;
            if (x.Name != x.Name_0)
            {
                writer.WebApiNameDest = x.Name;
                needUpd = true;
            }

            foreach (CESType_RuleFillApi_Req fill in writer.FillManner)
            {
                // Fill entries whose target field no longer exists give null and are left as they
                // are.
                ESWebApiFld thisFld = x.czq(fill.WebApiApiFIdDest);
                if (thisFld != null && thisFld.FldName != thisFld.FldName_0)
                {
                    fill.WebApiFldName = thisFld.FldName;
                    needUpd = true;
                }
            }

            if (needUpd)
            {
                cRuleWebApiWriter item = writer;
                item.MakeDesc();
                if (!writerRepo.Update(ref item, null, "", ""))
                {
                    ThrowError(writerRepo.ErrInfo);
                }
            }
        }

        //读取规则
        cRuleWebApiReaderRepo readerRepo = new cRuleWebApiReaderRepo();
        readerRepo.JoinTrans((BaseDBOperator)this);

        // The reader rules follow the same pattern as the writer rules above, except that the fill
        // entries come from FillMannerReq.
        cRuleWebApiReaders readers = readerRepo.GetRefRules(x.Id);
        if (readers == null)
        {
            ThrowError(readerRepo.ErrInfo);
        }

        foreach (cRuleWebApiReader reader in readers)
        {
            needUpd = false;
            if (x.Name != x.Name_0)
            {
                reader.WebApiNameDest = x.Name;
                needUpd = true;
            }

            foreach (CESType_RuleFillApi_Req fill in reader.FillMannerReq)
            {
                ESWebApiFld thisFld = x.czq(fill.WebApiApiFIdDest);
                if (thisFld != null && thisFld.FldName != thisFld.FldName_0)
                {
                    fill.WebApiFldName = thisFld.FldName;
                    needUpd = true;
                }
            }

            if (needUpd)
            {
                cRuleWebApiReader item = reader;
                item.MakeDesc();
                if (!readerRepo.Update(ref item, null, "", ""))
                {
                    ThrowError(readerRepo.ErrInfo);
                }
            }
        }

        //数据源表、字段改名
        if (x.IsDataSource && x.ResponseTabs.Count > 0)
        {
            foreach (ESWebApiTab wt in x.ResponseTabs)
            {
                // Collects old:new pairs and the matching FldIds; a field renamed from amt to
                // amount with FldId 501 adds amt:amount and 501.
                string renamedFlds = "";
                string renamedFldIds = "";
                foreach (ESWebApiFld wf in wt.Flds)
                {
                    if (wf.FldName != wf.FldName_0)
                    {
                        Pubfunc.f_appItemToList(string.Format("{0}:{1}", wf.FldName_0, wf.FldName), ref renamedFlds);
                        Pubfunc.f_appItemToList(wf.FldId.ToString(), ref renamedFldIds);
                    }
                }

                // cESM is called only when a field or the tab itself was renamed; both the new and
                // the old tab name are passed, along with DtId.
                if (!string.IsNullOrEmpty(renamedFlds) || wt.TabName != wt.TabName_0)
                {
                    cESM esm = new cESM();
                    esm.JoinTrans((BaseDBOperator)this);
                    esm.yl(wt.TabName, wt.TabName_0, renamedFlds, wt.DtId, renamedFldIds, 0, "");
                }
            }
        }
    }

    /// <summary>
    /// 将原先假定生成的DTID设为0
    /// </summary>
    private void _SetDtId(ESWebApiTab item)
    {
        // SetSysIdForNew only fills ids that are 0, so clearing them here lets a later return to
        // data-source mode draw new DtId and FldId values.
        item.DtId = 0;
        foreach (ESWebApiFld field in item.Flds)
        {
            field.FldId = 0;
        }
    }

    /// <summary>
    /// Builds the four system fields for a new physical table from one block of four FldIds. If
    /// GetSysId returns 300, sysUpdTime gets 300, sysRcId 301, sysPRN 302 and sysRn 303. sysRcId is
    /// the only one with L set, to 20, the same 20 that _GetBOTabForBasetab gives that column.
    /// </summary>
    private ESWebApiFlds _Create_Fields()
    {
        int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId, 4);

        ESWebApiFlds _ret = new ESWebApiFlds();

        //sysUpdTime
        ESWebApiFld fld = new ESWebApiFld();
        fld.FldName = GetSysFldName(CESEnum_SysFld_WebApi.sysUpdTime);
        fld.FldId = id;
        fld.BaseType = CESEnum_BaseType.esBaseTypeDate;
        _ret.Add(fld);
        //sysRcId
        fld = new ESWebApiFld();
        fld.FldName = GetSysFldName(CESEnum_SysFld_WebApi.sysRcId);
        fld.FldId = id + 1;
        fld.BaseType = CESEnum_BaseType.esBaseTypeString;
        fld.L = 20;
        _ret.Add(fld);
        //sysPRN
        fld = new ESWebApiFld();
        fld.FldName = GetSysFldName(CESEnum_SysFld_WebApi.sysPRN);
        fld.FldId = id + 2;
        fld.BaseType = CESEnum_BaseType.esBaseTypeNum;
        _ret.Add(fld);
        //sysRn
        fld = new ESWebApiFld();
        fld.FldName = GetSysFldName(CESEnum_SysFld_WebApi.sysRn);
        fld.FldId = id + 3;
        fld.BaseType = CESEnum_BaseType.esBaseTypeNum;
        _ret.Add(fld);

        return _ret;
    }

    /// <summary>
    /// Creates everything for one data-source response tab. That is the metadata rows including the
    /// system fields from _Create_Fields, the table built by _GetBOTabForBasetab, and one seed row
    /// whose sysUpdTime is DateTime.MinValue. recreate goes to BOTable.Create and addBos to each
    /// metadata Add2DB. Each failure is raised with ThrowError, and the catch wraps any exception
    /// in a message naming this method and raises it again, so Add and Update see it in their own
    /// catch.
    /// </summary>
    private void _CreatePhysical(ESWebApiTab item, bool recreate = false, bool addBos = true)
    {
        try
        {
            // Add and Update call this once per response tab, so the buffers are emptied first.
            this.ClearBOTables();
            // ModifiedFlds is set on the tab object itself, so the system fields stay attached to
            // it after this call.
            item.ModifiedFlds = this._Create_Fields();
            this.SetFromObj_Dt(item);

            BOTable dtTab = this.SubTable("ES_DataTable");
            if (!dtTab.Add2DB(-1, "", addBos))
            {
                base.ThrowError(dtTab.ErrInfo);
            }
            dtTab = this.SubTable("ES_DataField");
            if (!dtTab.Add2DB(-1, "", addBos))
            {
                base.ThrowError(dtTab.ErrInfo);
            }
            dtTab = this.SubTable("ES_DtDesignAcl");
            if (!dtTab.Add2DB(-1, "", addBos))
            {
                base.ThrowError(dtTab.ErrInfo);
            }

            // The table is created from the unquoted names; the seed row below uses the quoted
            // variant from the same builder.
            BOTable bo = this._GetBOTabForBasetab(item);
            bo.JoinTrans(m_oDba);

            // recreate is passed straight through; Add and Update always pass true.
            bool ret = bo.Create(recreate, -1);
            if (!ret)
            {
                base.ThrowError(bo.ErrInfo);
            }

            BOTable bo2 = this._GetBOTabForBasetab(item, true);
            bo2.JoinTrans(m_oDba);
            // Only sysUpdTime is set, and Add2DB is told to write just that column; DeleteData
            // writes the same seed row after emptying a table.
            bo2.SetFldValue(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysUpdTime)), DateTime.MinValue);
            if (!bo2.Add2DB(-1, SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysUpdTime)), true))
            {
                base.ThrowError(bo2.ErrInfo);
            }
        }
        catch (Exception ex)
        {
            base.ThrowError("Error in ESWebApi._CreatePhysical: " + ex.Message);
        }
    }

    /// <summary>
    /// Updates the metadata rows of an existing data-source tab, changes the column of each field
    /// marked IsChanged_, and renames the table when TabName differs from TabName_0.
    /// </summary>
    private void _UpdatePhysical(ESWebApiTab item)
    {
        try
        {
            this.ClearBOTables();
            this.SetFromObj_Dt(item);

            BOTable dtTab = this.SubTable("ES_DataTable");
            if (!dtTab.Update2DB(-1, "", ""))
            {
                base.ThrowError(dtTab.ErrInfo);
            }
            dtTab = this.SubTable("ES_DataField");
            if (!dtTab.Update2DB(-1, "", ""))
            {
                base.ThrowError(dtTab.ErrInfo);
            }

            // Fields are altered on the table under its old name before the rename below; swapping
            // the two steps would point ModifyFldType at a table name that no longer exists.
            foreach (ESWebApiFld wf in item.Flds)
            {
                if (wf.IsChanged_)
                {
                    DBHelper.ModifyFldType(m_oDba, item.TabName_0, wf.FldName_0, wf.FldName, wf.InnerType, false);
                }
            }

            if (item.TabName_0 != item.TabName)
            {
                DBHelper.RenameTable(m_oDba, item.TabName_0, item.TabName);
            }
        }
        catch (Exception ex)
        {
            base.ThrowError("Error in ESWebApi._UpdatePhysical: " + ex.Message);
        }
    }

    /// <summary>
    /// Drops one response tab's physical table by TabName_0, the name loaded with the tab. With
    /// delBos true it first deletes the tab's ES_DataTable and ES_DataField rows by DtId and the
    /// current user's ES_DtDesignAcl row. Delete passes false and only drops the table, while
    /// Update passes true when an API stops being a data source.
    /// </summary>
    private void _DropPhysical(ESWebApiTab item, bool delBos = false)
    {
        try
        {
            if (delBos)
            {
                this.ClearBOTables();
                BOTable bo = this.SubTable("ES_DataTable");
                bo.SetFilter("DtId", item.DtId);
                if (!bo.Delete(true))
                {
                    base.ThrowError(bo.ErrInfo);
                }
                bo = this.SubTable("ES_DataField");
                bo.SetFilter("DtId", item.DtId);
                if (!bo.Delete(true))
                {
                    base.ThrowError(bo.ErrInfo);
                }
                bo = this.SubTable("ES_DtDesignAcl");
                bo.SetFilter("UserId", st.loginInfo.userId);
                bo.SetFilter("DtId", item.DtId);
                if (!bo.Delete(true))
                {
                    base.ThrowError(bo.ErrInfo);
                }
            }

            // A bare BOTable with only a table name is enough for Drop; it joins this transaction
            // first.
            BOTable tab = new BOTable();
            tab.SetTableName(item.TabName_0, "", "", "", "");
            tab.JoinTrans(m_oDba);
            if (!tab.Drop())
            {
                base.ThrowError(tab.ErrInfo);
            }
        }
        catch (Exception ex)
        {
            base.ThrowError("Error in ESWebApi._UpdatePhysical: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds an in-memory BOTable that describes a response tab's physical table. It has one
    /// column per field, typed by DBHelper.BaseType2DataType from BaseType, L and D, followed by
    /// the four system columns. With quote true, the table and column names pass through
    /// SqlHelper.AddSquareBrackets. SaveResp2DB, DeleteData and the seed insert use that form and
    /// set values under the same quoted names.
    /// </summary>
    private BOTable _GetBOTabForBasetab(ESWebApiTab item, bool quote = false)
    {
        BOTable result = new BOTable();

        result.SetTableName(quote ? SqlHelper.AddSquareBrackets(item.TabName) : item.TabName, "", "", "", "");

        ESDataTypes dataType = ESDataTypes.esString;
        foreach (ESWebApiFld wf in item.Flds)
        {
            dataType = DBHelper.BaseType2DataType(wf.BaseType, wf.L, wf.D);
            result.AddField(quote ? SqlHelper.AddSquareBrackets(wf.FldName) : wf.FldName,
                dataType, "", "", wf.L, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", wf.D, wf.InnerType, "", false, false);
        }

        //系统字段
        result.AddField(quote ? SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysUpdTime)) : this.GetSysFldName(CESEnum_SysFld_WebApi.sysUpdTime), ESDataTypes.esDate, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        result.AddField(quote ? SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysRcId)) : this.GetSysFldName(CESEnum_SysFld_WebApi.sysRcId), ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        result.AddField(quote ? SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysRn)) : this.GetSysFldName(CESEnum_SysFld_WebApi.sysRn), ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        result.AddField(quote ? SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysPRN)) : this.GetSysFldName(CESEnum_SysFld_WebApi.sysPRN), ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");

        return result;
    }

    /// <summary>
    /// Removes an API by id inside a transaction and, for data sources, drops its response tables.
    /// With checkRef true, any row from GetRefInfo aborts with a message. Update calls it with both
    /// flags false before re-adding. GetOne loads x for these checks and leaves the API's rows in
    /// the buffers. SetFilter then limits the inherited Delete to this WebApiId.
    /// </summary>
    public bool Delete(int id, bool bLog = true, bool checkRef = true)
    {
        bool bTrans = false;
        try
        {
            this.ClearFilter();

            // Returns null when no API has this id.
            ESWebApi x = this.GetOne(id);
            if (checkRef)
            {
                ObraVan.IESRecordset rs = this.GetRefInfo(x.Id);
                using (rs)
                {
                    if (!rs.eof)
                    {
                        base.ThrowError(em.gby("R85827", "此WebApi已被引用，不能删除。"));
                    }
                }
            }

            this.MainTable.SetFilter("WebApiId", id);
            base.BeginTrans(ref bTrans);

            if (!base.Delete(true))
            {
                return false;
            }

            // x was read before the delete, so its response tabs are still known after their rows
            // are gone.
            if (x.IsDataSource)
            {
                foreach (ESWebApiTab wt in x.ResponseTabs)
                {
                    this._DropPhysical(wt, false);
                }
            }

            bool ret = base.CommitTrans(ref bTrans);
            if (ret)
            {
                if (bLog)
                {
                    LogAction(
                       (int)LogMsg.del_logFunc,
                       GetErrMsg((int)LogMsg.del_logDesc, x.Name));
                }
            }
            return ret;
        }
        catch (Exception ex)
        {
            base.SetErr((int)LogMsg.del_error, CESEnum_ErrType.Customed, ex.Message);
            return false;
        }
        finally
        {
            base.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Saves a copy of x as a new API by zeroing every id so that Add allocates fresh ones.
    /// Ordinary request tabs and all response tabs get a numeric suffix, while headers, urlParam
    /// and pathParam keep their names. Response tabs also lose DtId and FldId, so a data-source
    /// copy gets its own physical tables under the new names. x itself is changed by this call.
    /// </summary>
    public bool SaveAs(ref ESWebApi x)
    {
        x.Id = 0;
        int i = 1;
        foreach (ESWebApiTab wt in x.RequestTabs)
        {
            wt.ApiTId = 0;
            if (wt.TabName != "headers"
                 && wt.TabName != "urlParam"
                 && wt.TabName != "pathParam")
            {
                // Only renamed request tabs advance the counter: body, headers and items become
                // body_1, headers and items_2.
                wt.TabName = wt.TabName + "_" + i.ToString();
                i++;
            }
            foreach (ESWebApiFld wf in wt.Flds)
            {
                wf.ApiFId = 0;
                wf.ApiTId = 0;
            }
        }
        if (x.RequestHeaders != null)
        {
            x.RequestHeaders.ApiTId = 0;
            foreach (ESWebApiFld wf in x.RequestHeaders.Flds)
            {
                wf.ApiFId = 0;
                wf.ApiTId = 0;
            }
        }
        if (x.RequestQueryParams != null)
        {
            x.RequestQueryParams.ApiTId = 0;
            foreach (ESWebApiFld wf in x.RequestQueryParams.Flds)
            {
                wf.ApiFId = 0;
                wf.ApiTId = 0;
            }
        }
        if (x.PathParams != null)
        {
            x.PathParams.ApiTId = 0;
            foreach (ESWebApiFld wf in x.PathParams.Flds)
            {
                wf.ApiFId = 0;
                wf.ApiTId = 0;
            }
        }

        // Response tabs count again from 1: list and detail become list_1 and detail_2.
        i = 1;
        foreach (ESWebApiTab wt in x.ResponseTabs)
        {
            wt.ApiTId = 0;
            wt.DtId = 0;
            wt.TabName = wt.TabName + "_" + i.ToString();
            ++i;
            foreach (ESWebApiFld wf in wt.Flds)
            {
                wf.ApiFId = 0;
                wf.ApiTId = 0;
                wf.FldId = 0;
            }
        }

        //保存
        return this.Add(ref x);
    }

    /// <summary>
    /// Loads one API with its tabs and fields. Old errors, values and filters are cleared first so
    /// that nothing from an earlier load leaks in. Returns null when the load fails or no main row
    /// matches.
    /// </summary>
    public ESWebApi GetOne(int id)
    {
        this.ClearErr();
        ESWebApi _ret = null;
        this.ClearValuesAndFilter();

        this.MainTable.SetFilter("WebApiId", id);
        if (!this.GetOne(false, "", "", true, false))
        {
            return null;
        }
        if (this.MainTable.RecordNum == 0)
        {
            return null;
        }

        _ret = this.GetFromDb();

        return _ret;
    }

    /// <summary>
    /// Same as the id overload but filtered on WebApiName, with only main row 0 turned into an
    /// object; FromXml uses it to skip names that already exist.
    /// </summary>
    public ESWebApi GetOne(string name)
    {
        this.ClearErr();
        ESWebApi _ret = null;
        this.ClearValuesAndFilter();

        this.MainTable.SetFilter("WebApiName", name);
        if (!this.GetOne(false, "", "", true, false))
        {
            return null;
        }
        if (this.MainTable.RecordNum == 0)
        {
            return null;
        }

        _ret = this.GetFromDb();
        return _ret;
    }

    /// <summary>
    /// Writes x into the buffers and runs the main table's CheckUnique on row 0, then tab.ne on
    /// every tab row except the three fixed request tab names. The first failure stops the check
    /// and copies that table's ErrDescription into msg. The buffers still hold x afterwards.
    /// </summary>
    public bool CheckUnique(ESWebApi x, ref string msg)
    {
        this.ClearErr();
        this.ClearValuesAndFilter();

        this.SetFromObj(x);
        bool ret = this.MainTable.CheckUnique(0);
        if (!ret)
        {
            msg = this.MainTable.ErrDescription;
            return ret;
        }

        BOTable tab = this.SubTable("ES_WebApiTab");
        for (int i = 0; i < tab.RecordNum; i++)
        {
            if (tab.GetFldText("TabName", i) == "headers"
                || tab.GetFldText("TabName", i) == "urlParam"
                || tab.GetFldText("TabName", i) == "pathParam")
            {
                continue;
            }
            ret = tab.ne("TabName", i, false, 0);
            if (!ret)
            {
                msg = tab.ErrDescription;
                return ret;
            }
        }

        return ret;
    }

    /// <summary>
    /// Lists APIs matching the filter, with tab and field detail when withDetail is true; it is
    /// passed inverted as GetList's fourth argument. Set filters combine. A ClassId of 7 becomes a
    /// Path LIKE '%.7.%' test, Ids and Names are comma lists turned into IN filters, and
    /// IsDataSource is parsed as an int. A parse error lands in the catch, which records it and
    /// returns null, and a failed GetList also gives null.
    /// </summary>
    public ESWebApis GetAll(CESType_FilterWebApi filter, bool withDetail = false)
    {
        try
        {
            ESWebApis result = new ESWebApis();
            ESWebApi api = null;
            this.ClearValuesAndFilter();
            //类型筛选
            if (filter.ClassId != 0)
            {
                this.MainTable.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
            }
            //id
            if (!string.IsNullOrEmpty(filter.Ids))
            {
                String[] aId = filter.Ids.Split(',');
                // The first value opens the in filter and the rest are added to it: Ids 3,5,9 give
                // WebApiId in 3, 5 and 9.
                MainTable.SetFilter("WebApiId", int.Parse(aId[0]), "in");
                for (int i = 1; i < aId.Length; i++)
                {
                    this.MainTable.AddValue2Filter("WebApiId", int.Parse(aId[i]));
                }
            }
            //name
            if (!string.IsNullOrEmpty(filter.Names))
            {
                String[] aId = filter.Names.Split(',');
                MainTable.SetFilter("WebApiName", aId[0], "in");
                for (int i = 1; i < aId.Length; i++)
                {
                    this.MainTable.AddValue2Filter("WebApiName", aId[i]);
                }
            }
            //IsDataSource
            if (!string.IsNullOrEmpty(filter.IsDataSource))
            {
                // An empty string leaves the flag unfiltered; otherwise it must parse as an int.
                this.MainTable.SetFilter("IsDataSource", int.Parse(filter.IsDataSource));
            }

            // With no designer id, or 0, every match is listed. Otherwise two queries run: APIs
            // that others may edit, then APIs created by DesignerId with OtherCanUpd 0. The second
            // GetList passes true as its second argument, and the loop below reads every main row
            // then in MainTable.
            if (string.IsNullOrEmpty(filter.DesignerId) || filter.DesignerId == "0")
            {
                if (!this.GetList(true, false, "", !withDetail, "", "", false, false))
                {
                    return null;
                }
            }
            else
            {
                //1、允许他人修改的
                this.MainTable.SetFilter("OtherCanUpd", 1);
                if (!this.GetList(true, false, "", !withDetail, "", "", false, false))
                {
                    return null;
                }
                //2、自己创建且不允许他人修改的
                this.MainTable.SetFilter("OtherCanUpd", 0);
                this.MainTable.SetFilter("CreUId", filter.DesignerId);
                if (!this.GetList(true, true, "", !withDetail, "", "", false, false))
                {
                    return null;
                }
            }

            //结果
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                // Each main row becomes one object keyed by name and id; GetFromDb picks its tab
                // and field rows by WebApiId.
                api = this.GetFromDb(i);
                result.Add(api.Name, api, api.Id);
            }
            return result;
        }
        catch (Exception e)
        {
            this.SetErr("Error in ESWebApiRepo.GetAll: " + e.Message);
            return null;
        }
    }


    /// <summary>
    /// Returns a recordset of just WebApiId and WebApiName for all APIs, after clearing filters; an
    /// error gives null with the message recorded.
    /// </summary>
    public ObraVan.IESRecordset GetRs()
    {
        this.ClearErr();
        this.ClearValuesAndFilter();
        ObraVan.IESRecordset _ret = null;

        try
        {
            _ret = this.MainTable.GetRs(false, "WebApiId,WebApiName");

            return _ret;
        }
        catch (Exception e)
        {
            this.SetErr("Error in ESWebApi.GetRs: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Exports as XML every API used by the rule template rtId. That covers APIs that are the
    /// direct target of a writer or reader rule, plus data-source APIs whose response tab name
    /// appears in a rule's SDts text. The ids are gathered, loaded with detail through GetAll, and
    /// serialized by czw into one WebApis element. Returns an empty string when nothing matches or
    /// when a step fails, recording the error in the second case.
    /// </summary>
    public string ToXml(string rtId)
    {
        try
        {
            this.ClearErr();
            string lBos = "";

            ObraVan.IESRecordset rs = null;
            string sql = "";
            sql = "SELECT api.WebApiId ";
            sql += "FROM ES_WebApi api, ES_RuleWebApiWriter rw, ES_Rules r, ES_Tmp rt ";
            sql += "WHERE api.WebApiId = rw.WebApiIdDest AND rw.RuleId = r.RuleId AND r.RtId = rt.RtId ";
            sql += "AND rt.RtId = ? ";
            // UNION drops duplicate ids, so an API reached through several rules is listed once.
            sql += "UNION ";
            sql += "SELECT api.WebApiId ";
            sql += "FROM ES_WebApi api, ES_WebApiTab wt, ES_RuleWebApiWriter rw, ES_Rules r, ES_Tmp rt ";
            // Tabs are matched by a LIKE test of the tab name inside the comma-wrapped SDts text,
            // and only response tabs of data-source APIs count.
            sql += "WHERE api.WebApiId = wt.WebApiId AND N',' + rw.SDts + N',' LIKE N'%' + wt.TabName + N'%' ";
            sql += "AND rw.RuleId = r.RuleId AND r.RtId = rt.RtId AND api.IsDataSource = 1 And wt.IsRequest = 0 ";
            sql += "AND rt.RtId = ? ";

            sql += "UNION ";
            sql += "SELECT api.WebApiId ";
            sql += "FROM ES_WebApi api, ES_RuleWebApiReader rw, ES_Rules r, ES_Tmp rt ";
            sql += "WHERE api.WebApiId = rw.WebApiIdDest AND rw.RuleId = r.RuleId AND r.RtId = rt.RtId ";
            sql += "AND rt.RtId = ? ";
            sql += "UNION ";
            sql += "SELECT api.WebApiId ";
            sql += "FROM ES_WebApi api, ES_WebApiTab wt, ES_RuleWebApiReader rw, ES_Rules r, ES_Tmp rt ";
            sql += "WHERE api.WebApiId = wt.WebApiId AND N',' + rw.SDts + N',' LIKE N'%' + wt.TabName + N'%' ";
            sql += "AND rw.RuleId = r.RuleId AND r.RtId = rt.RtId AND api.IsDataSource = 1 And wt.IsRequest = 0 ";
            sql += "AND rt.RtId = ? ";

            //参数
            ObraVan.cESParams ap = new ObraVan.cESParams();
            // One SetCol per ? placeholder in the order they appear, all bound to rtId.
            DBHelper.SetCol(ref ap, "rtId0", rtId, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "rtId1", rtId, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "rtId2", rtId, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "rtId3", rtId, ESDataTypes.esString);
            //执行语句
            rs = this.m_oDba.ExecQuery(sql, ap);
            while (!rs.eof)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsInt("WebApiId").ToString(), ref lBos);
                rs.MoveNext();
            }

            // No referencing rule means an empty result rather than an empty WebApis element.
            if (string.IsNullOrEmpty(lBos))
            {
                return "";
            }

            //查询
            CESType_FilterWebApi filter = new CESType_FilterWebApi();
            filter.Ids = lBos;

            // The id list goes to GetAll, which splits Ids on commas, with detail so that the tabs
            // and fields are serialized too.
            ESWebApis webApis = this.GetAll(filter, true);
            if (webApis == null)
            {
                return "";
            }

            if (webApis.Count == 0)
            {
                return "";
            }

            XmlDocument doc = new XmlDocument();
            XmlNode nodeWebApis = doc.CreateElement("WebApis");
            foreach (ESWebApi webApi in webApis)
            {
                nodeWebApis.AppendChild(webApi.czw(doc));
            }

            //结果
            return nodeWebApis.OuterXml;
        }
        catch (Exception e)
        {
            this.SetErr("Error in ESWebApiRepo.ToXml: " + e.Message);
            return "";
        }
    }

    /// <summary>
    /// Imports one API from an XML element, unless an API with the same Name exists; then it
    /// returns true and changes nothing. Missing attributes fall back to defaults: Method to POST,
    /// flags to 0. A ClassFullName is turned into a ClassId by
    /// ESWebApiClassRepo.AddWebApiClassByPath on a connection made from m_oConnState. Tabs are read
    /// from ReqTabs and ResTabs, and the object is saved through Add, which allocates all ids. Any
    /// exception is recorded and gives false.
    /// </summary>
    public bool FromXml(XmlElement node)
    {
        try
        {
            string name = Pubfunc.getNodeAttr(node, "Name", "");

            ESWebApi webApi = this.GetOne(name);
            if (webApi != null)
            {
                return true;
            }

            webApi = new ESWebApi();

            webApi.Name = name;
            webApi.OtherCanDesign = Pubfunc.getNodeAttr(node, "OtherCanDesign", 0) == 1;
            webApi.RequestData = Pubfunc.getNodeAttr(node, "RequestData", "");
            webApi.ResponseData = Pubfunc.getNodeAttr(node, "ResponseData", "");
            webApi.ApiUrl = Pubfunc.getNodeAttr(node, "ApiUrl", "");
            webApi.IsDataSource = Pubfunc.getNodeAttr(node, "IsDataSource", 0) == 1;
            webApi.Method = Pubfunc.getNodeAttr(node, "Method", "POST");

            webApi.ClassFullName = Pubfunc.getNodeAttr(node, "ClassFullName", "");
            if (!string.IsNullOrEmpty(webApi.ClassFullName))
            {
                ESWebApiClassRepo classRepo = new ESWebApiClassRepo();
                classRepo.Connect(this.m_oConnState);
                webApi.ClassId = classRepo.AddWebApiClassByPath(webApi.ClassFullName);
            }

            // Both child elements are required; a missing one gives a null node, _FromXml_Tabs
            // throws on it, and the catch below returns false.
            XmlElement reqTabs = (XmlElement)node.SelectSingleNode("ReqTabs");
            this._FromXml_Tabs(reqTabs, ref webApi, true);
            XmlElement resTabs = (XmlElement)node.SelectSingleNode("ResTabs");
            this._FromXml_Tabs(resTabs, ref webApi, false);

            if (!this.Add(ref webApi))
            {
                base.ThrowError(this.ErrInfo);
            }

            return true;
        }
        catch (Exception e)
        {
            this.SetErr(e);
            return false;
        }
    }

    /// <summary>
    /// Turns each child element of node into a tab and each of that tab's child elements into a
    /// field, leaving all ids 0 for Add to fill. Every child node must be an element, since the
    /// foreach casts each one to XmlElement. Request tabs are routed by name to the headers, query
    /// and path properties as GetFromDb does. The isRequest argument, not the IsRequest attribute,
    /// decides which side a tab goes to.
    /// </summary>
    private void _FromXml_Tabs(XmlElement node, ref ESWebApi webApi, bool isRequest)
    {
        ESWebApiTab wTab;
        ESWebApiFld wFld;
        foreach (XmlElement itemTab in node.ChildNodes)
        {
            wTab = new ESWebApiTab();
            wTab.TabName = Pubfunc.getNodeAttr(itemTab, "TabName", "");
            wTab.TabPath = Pubfunc.getNodeAttr(itemTab, "TabPath", "");
            wTab.TabType = (CESEnum_WebApiTabType)Pubfunc.getNodeAttr(itemTab, "TabType", 0);
            wTab.IsRequest = Pubfunc.getNodeAttr(itemTab, "IsRequest", 0) == 1;

            foreach (XmlElement itemFld in itemTab.ChildNodes)
            {
                wFld = new ESWebApiFld();
                wFld.FldName = Pubfunc.getNodeAttr(itemFld, "FldName", "");
                wFld.FldPath = Pubfunc.getNodeAttr(itemFld, "FldPath", "");
                wFld.DefaultVal = Pubfunc.getNodeAttr(itemFld, "DefaultVal", "");
                wFld.IsShow = Pubfunc.getNodeAttr(itemFld, "IsShow", 0) == 1;
                wFld.SuccCode = Pubfunc.getNodeAttr(itemFld, "SuccCode", "");
                wFld.DataType = Pubfunc.getNodeAttr(itemFld, "DataType", "");
                wFld.BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(itemFld, "BaseType", 0);
                wFld.InnerType = Pubfunc.getNodeAttr(itemFld, "InnerType", "");
                wFld.L = Pubfunc.getNodeAttr(itemFld, "L", 0);
                wFld.D = Pubfunc.getNodeAttr(itemFld, "D", 0);
                wFld.IgnoreQuotation = Pubfunc.getNodeAttr(itemFld, "IgnoreQuotation", 0) == 1;

                wTab.Flds.Add(wFld);
            }

            if (isRequest)
            {
                if (wTab.TabName == "headers")
                {
                    webApi.RequestHeaders = wTab;
                }
                else if (wTab.TabName == "urlParam")
                {
                    webApi.RequestQueryParams = wTab;
                }
                else if (wTab.TabName == "pathParam")
                {
                    webApi.PathParams = wTab;
                }
                else
                {
                    webApi.RequestTabs.Add(wTab);
                }
            }
            else
            {
                webApi.ResponseTabs.Add(wTab);
            }
        }
    }


    /// <summary>
    /// Returns the ES_v_WebApiRef rows of one API, which Delete treats as a reason to refuse; the
    /// caller owns the recordset, and an error gives null.
    /// </summary>
    public ObraVan.IESRecordset GetRefInfo(int webApiId)
    {
        BOTable tab = SubTable("ES_v_WebApiRef");
        tab.ClearValuesAndFilter();
        tab.SetFilter("WebApiId", webApiId);

        ObraVan.IESRecordset rs = null;
        try
        {
            rs = tab.GetRs(false);
            return rs;
        }
        catch (Exception e)
        {
            base.SetErr("Error in ESWebApiRepo.GetRefInfo: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// 执行api - 【用于测试】
    /// </summary>
    public string Execute(string apiName)
    {
        try
        {
            // Calls with an empty url, the stored RequestData and no headers, and returns the
            // response text, or the error text in place of an exception.
            ESWebApi webApi = this.GetOne(apiName);
            string xmlResponseData = "";
            string xmlRequestData = "";
            Dictionary<string, string> headers = new Dictionary<string, string>();
            webApi.Call("", webApi.RequestData, headers, ref xmlResponseData, ref xmlRequestData);

            return xmlResponseData;
        }
        catch (Exception e)
        {
            return "Error in ESWebApi.Execute: " + e.Message;
        }
    }


    /// <summary>
    /// Replaces the stored response rows for record rcId in every response table, inside one
    /// transaction. Old rows for rcId are deleted before the new ones are inserted, so repeated
    /// calls do not pile up rows. A TAB-type tab stores a single row with line 1 and parent line 1.
    /// Other tabs store one row per array element. The row count is the longest value list among
    /// the fields, and line numbers run 1..n. Parent line numbers come from the path of the field
    /// with the most values.
    /// </summary>
    public bool SaveResp2DB(ESWebApi x, string resp, string rcId)
    {
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);

            foreach (ESWebApiTab wt in x.ResponseTabs)
            {
                // Each response tab is written through a fresh quoted table description that joins
                // this transaction.
                var bo = _GetBOTabForBasetab(wt, true);
                bo.JoinTrans(m_oDba);
                // Collects the quoted column names that Add2DB writes, data fields first and the
                // four system columns appended after the branch.
                string fldNames = "";

                if (wt.TabType == CESEnum_WebApiTabType.TAB)
                {
                    foreach (ESWebApiFld wf in wt.Flds)
                    {
                        // A TAB-type tab takes one value per field path and fills row 0 only.
                        string s = ESJsonHelper.JsonSelectToken_1_String(resp, wf.FldPath);
                        bo.SetFldValue(
                            SqlHelper.AddSquareBrackets(wf.FldName),
                            s);

                        Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(wf.FldName), ref fldNames);
                    }
                    bo.SetFldValueCurrentTime(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysUpdTime)));
                    bo.SetFldValue(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysRcId)), rcId);
                    bo.SetFldValue(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysRn)), 1);//单笔的行号从1开始，和其他多笔保持一致
                    bo.SetFldValue(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysPRN)), 1);
                }
                else
                {
                    List<int> prns = null;
                    int rowCount = 0;
                    string prnPath = null;
                    foreach (ESWebApiFld wf in wt.Flds)
                    {
                        // prns is passed in null and is not read afterwards. Parent line numbers
                        // are fetched again below from the field with the most values.
                        List<object> lst = ESJsonHelper.JsonSelectToken_n_String(resp, wf.FldPath, ref prns);
                        for (int j = 0; j < lst.Count; j++)
                        {
                            bo.SetFldValue(SqlHelper.AddSquareBrackets(wf.FldName), lst[j], j, false);
                        }
                        Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(wf.FldName), ref fldNames);

                        // The strict comparison keeps the first field with the longest list.
                        // Fields a with 3 values and b with 2 give rowCount 3 and prnPath a's
                        // path, and b's third row stays unset.
                        if (lst.Count > rowCount)
                        {
                            rowCount = lst.Count;
                            prnPath = wf.FldPath;
                        }
                    }

                    // prns is refilled from that path and read once per row, so the selector has
                    // to return one parent line per value. When no field had any value, prnPath is
                    // null and the first field's path is used.
                    prns = new List<int>();
                    ESJsonHelper.JsonSelectToken_n_String(resp, prnPath ?? wt.Flds.Item(0).FldPath, ref prns);
                    // Row j gets line number j + 1, so lines run from 1 to rowCount.
                    for (int j = 0; j < rowCount; j++)
                    {
                        bo.SetFldValueCurrentTime(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysUpdTime)), j);
                        bo.SetFldValue(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysRcId)), rcId, j, false);
                        bo.SetFldValue(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysRn)), j + 1, j, false);
                        bo.SetFldValue(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysPRN)), prns[j], j, false);
                    }
                }
                Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysUpdTime)), ref fldNames);
                Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysRcId)), ref fldNames);
                Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysRn)), ref fldNames);
                Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysPRN)), ref fldNames);

                // The filter on sysRcId limits the delete to this record's earlier rows; rows of
                // other records stay.
                bo.SetFilter(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysRcId)), rcId);
                if (!bo.Delete(true))
                {
                    this.ThrowError(bo.ErrInfo);
                }
                // Only the columns listed in fldNames are inserted, for every row set above.
                if (!bo.Add2DB(-1, fldNames, false))
                {
                    this.ThrowError(bo.ErrInfo);
                }

                base.SetBOTable(bo);
            }

            if (!this.CommitTrans(ref bTrans))
            {
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            this.SetErr(e.Message);
            return false;
        }
        finally
        {
            base.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Builds request data for one key value. sql is not SQL text here but the key that
    /// _RequestDataForScan_Query matches against column kk. One DataTable per request tab, then
    /// headers, query and path params, goes into a DataSet. webApi.GreateRequestData turns that
    /// into xmlRequestData, lines and headers. An empty key skips all of this and returns true with
    /// the ref values untouched, and failures are recorded and give false.
    /// </summary>
    internal bool _RequestDataForScan(string sql, ESWebApi webApi, IDBAccessor dba, ref string xmlRequestData, ref string lines, ref Dictionary<string, string> headers)
    {
        try
        {
            if (!string.IsNullOrEmpty(sql))
            {
                DataSet ds = new DataSet();
                foreach (ESWebApiTab wt in webApi.RequestTabs)
                {
                    ds.Tables.Add(_RequestDataForScan_Query(wt, dba, sql));
                }
                if (webApi.RequestHeaders != null)
                {
                    ds.Tables.Add(_RequestDataForScan_Query(webApi.RequestHeaders, dba, sql));
                }
                if (webApi.RequestQueryParams != null)
                {
                    ds.Tables.Add(_RequestDataForScan_Query(webApi.RequestQueryParams, dba, sql));
                }
                if (webApi.PathParams != null)
                {
                    ds.Tables.Add(_RequestDataForScan_Query(webApi.PathParams, dba, sql));
                }

                // The DataSet tables are named by TabName and ordered as added above.
                if (!webApi.GreateRequestData(ds, ref xmlRequestData, ref lines, ref headers))
                {
                    this.ThrowError(webApi.ErrInfo);
                }
            }
            return true;
        }
        catch (Exception ep)
        {
            this.SetErr(ep);
            return false;
        }
    }

    /// <summary>
    /// 调用接口
    /// </summary>
    /// <returns></returns>
    internal bool _Call(string url, string reqData, Dictionary<string, string> headers, ESWebApi webApi, string rcId)
    {
        // Calls the API, logs the call, prunes old logs and, for data sources, stores the
        // response. The log row is written before a failed call is raised, so failures are logged
        // too, with state 0. Any exception is recorded and gives false.
        try
        {
            string xmlResponseData = "";
            string xmlDesc = "";
            bool ret = webApi.Call(url, reqData, headers, ref xmlResponseData, ref xmlDesc);

            //日志：
            //1、是否记录返回结果
            ESWebApiLogSetting logSetting = this.GetLogSetting();
            // dec is built even when it is not logged, because a failed call puts it into the
            // error raised below.
            string dec = "";
            string op = "";
            dec = em.gby("R85830", "\r\n\r\n  调用结果：") + xmlResponseData;
            op = xmlDesc;
            // A missing settings row counts as not saving responses and not pruning.
            if (logSetting != null && logSetting.SaveResponse)
            {
                op += dec;
            }
            //2、记录
            _AddLog(op, webApi.Id, ret ? 1 : 0);
            //3、清理日志
            if (logSetting != null && logSetting.KeepTimeDays > 0)
            {
                // ClearLog reports failure through its return value, which is not checked here, so
                // a pruning problem does not stop the call.
                ClearLog(logSetting.KeepTimeDays);
            }

            //调用错误抛出异常
            if (!ret)
            {
                // The error carries both the request description and the response text.
                this.ThrowError(xmlDesc + dec);
            }

            //返回数据写入db
            if (webApi.IsDataSource)
            {
                // Response rows are saved through a new connection and repo with their own
                // transaction, so they commit independently of the caller's transaction; the
                // connection is closed after the save.
                using IDBAccessor dba = DBHelper.CreateDba(st, "");
                ESWebApiRepo iRepository = new ESWebApiRepo();
                ((BOSet)iRepository).Connect(dba);
                if (!iRepository.SaveResp2DB(webApi, xmlResponseData, rcId))
                {
                    this.ThrowError(iRepository.ErrInfo);
                }
            }

            return true;
        }
        catch (Exception ep)
        {
            this.SetErr(ep);
            return false;
        }
    }

    /// <summary>
    /// Reads the rows prepared for one tab from the table named T followed by its ApiTId, such as
    /// T120 for ApiTId 120, where column kk equals the key. The rows go into a DataTable whose
    /// columns are named by wt.GetFldJsonName. Column types follow the field. Numeric fields are
    /// int when D is 0 and decimal otherwise, and dates are strings. String or text fields are bool
    /// when IgnoreQuotation is set and string otherwise, and any other base type is string.
    /// </summary>
    private DataTable _RequestDataForScan_Query(ESWebApiTab wt, IDBAccessor dba, string sql)
    {
        ObraVan.IESRecordset rs;
        string tSql = "";

        DataTable dt = new DataTable();
        dt.TableName = wt.TabName;
        foreach (ESWebApiFld wf in wt.Flds)
        {
            switch (wf.BaseType)
            {
                case CESEnum_BaseType.esBaseTypeNum:
                    if (wf.D == 0)
                    {
                        dt.Columns.Add(wt.GetFldJsonName(wf.ApiFId), typeof(int));
                    }
                    else
                    {
                        dt.Columns.Add(wt.GetFldJsonName(wf.ApiFId), typeof(decimal));
                    }
                    break;
                case CESEnum_BaseType.esBaseTypeDate:
                    //日期类型
                    dt.Columns.Add(wt.GetFldJsonName(wf.ApiFId), typeof(string));
                    break;
                case CESEnum_BaseType.esBaseTypeString:
                case CESEnum_BaseType.esBaseTypeNText:
                    if (wf.IgnoreQuotation)
                    {
                        dt.Columns.Add(wt.GetFldJsonName(wf.ApiFId), typeof(bool));
                    }
                    else
                    {
                        dt.Columns.Add(wt.GetFldJsonName(wf.ApiFId), typeof(string));
                    }
                    break;
                default:
                    dt.Columns.Add(wt.GetFldJsonName(wf.ApiFId), typeof(string));
                    break;
            }
        }

        // The key is bound as a parameter; only the ApiTId number is joined into the statement
        // text.
        tSql = "select * from T" + wt.ApiTId + " where kk=?";
        ObraVan.cESParams ap = new ObraVan.cESParams();
        DBHelper.SetCol(ref ap, "kk", sql, ESDataTypes.esString);
        rs = dba.ExecQuery(tSql, ap);
        using (rs)
        {
            while (!rs.eof)
            {
                DataRow newRow = dt.NewRow();
                // The loop stops one short of the last column, so the final column is never
                // copied. Of the rest, only columns whose names start with F are copied, each into
                // the DataTable column that GetFldJsonName gives for that name.
                for (int i = 0; i <= rs.fieldCount - 2; i++)
                {
                    if (rs.get_fieldName(i).StartsWith("F"))
                    {
                        object obj = rs.get_fields(i);
                        // Nulls become empty strings for string, date and memo columns and 0 for
                        // int and numeric ones; other types stay null.
                        if (obj == null)
                        {
                            //空白处理
                            switch (rs.get_fieldType(i))
                            {
                                case ESDataTypes.esString:
                                case ESDataTypes.esDate:
                                case ESDataTypes.esMemo:
                                    obj = "";
                                    break;
                                case ESDataTypes.esInt:
                                case ESDataTypes.esNumeric:
                                    obj = 0;
                                    break;
                            }
                        }

                        newRow[wt.GetFldJsonName(rs.get_fieldName(i))] = obj;
                    }
                }

                dt.Rows.Add(newRow);

                rs.MoveNext();
            }
            return dt;
        }
    }

    /// <summary>
    /// Creates, on the given accessor, the table that tab.CreateTempTab describes for every
    /// request-side tab: ordinary tabs, headers, query params and path params. Response tabs are
    /// not included.
    /// </summary>
    internal void _CreateWebApiDesignerAcls(ESWebApi api, IDBAccessor dba)
    {
        foreach (ESWebApiTab wt in api.RequestTabs)
        {
            this._CreateWebApiDesignerAcl(wt, dba);
        }
        if (api.RequestHeaders != null)
        {
            this._CreateWebApiDesignerAcl(api.RequestHeaders, dba);
        }
        if (api.RequestQueryParams != null)
        {
            this._CreateWebApiDesignerAcl(api.RequestQueryParams, dba);
        }
        if (api.PathParams != null)
        {
            this._CreateWebApiDesignerAcl(api.PathParams, dba);
        }
    }

    private void _CreateWebApiDesignerAcl(ESWebApiTab tab, IDBAccessor dba)
    {
        BOTable bo = new BOTable();
        bo = tab.CreateTempTab();
        bo.Connect(dba);
        // Create is called with true, and a failure is raised with that table's error.
        if (!bo.Create(true))
        {
            this.ThrowError(bo.ErrInfo);
        }
    }

    #region log

    /// <summary>
    /// Returns one page of log rows, newest first by OpTime, with the fixed column list passed
    /// through FldNames. rowCount and pageNo come back by ref from GetRsOnePage. A null result also
    /// records the table's error.
    /// </summary>
    public ObraVan.IESRecordset GetLog(ref int rowCount, int pageSize = 0, int pageNo = 0)
    {
        BOTable bo = SubTable("ES_WebApiLog");

        ObraVan.IESRecordset _ret = new ObraVan.IESRecordset();

        string fldsSelect = "LogId,OpTime,UserName,AppName,WebApiName,StateDesc,AgentName,LoginTypeDesc,Computer,Ip";
        fldsSelect = bo.FldNames(EnumFldPrefix.none, true, false, false, false, fldsSelect, true, false, false, false, false, true);

        bo.ClearValuesAndFilter();

        // The sort column is the quoted FldNameDisp of OpTime, looked up in Flds with a lower-case
        // key.
        string orderFldName = SqlHelper.AddSquareBrackets(bo.Flds["OpTime".ToLower()].FldNameDisp) + " desc";

        int rowPos = 0;
        _ret = bo.GetRsOnePage(pageSize, ref pageNo, ref rowPos, ref rowCount, fldsSelect, orderFldName, false);
        if (_ret == null)
        {
            this.SetErr(bo.ErrInfo);
        }

        return _ret;
    }

    /// <summary>
    /// Returns the stored description of one log entry, or an empty string when no row has that
    /// LogId. A load failure is raised with ThrowError rather than returned.
    /// </summary>
    public string GetOpDesc(string logId)
    {
        BOTable bo = SubTable("ES_WebApiLog");
        bo.ClearValuesAndFilter();
        bo.SetFilter("LogId", logId);
        if (!bo.GetOne("OpDesc"))
        {
            this.ThrowError(bo.ErrInfo);
        }

        if (bo.RecordNum == 0)
        {
            return "";
        }

        return bo.GetFldValue<string>("OpDesc");
    }

    /// <summary>
    /// Inserts the log row on its own new connection, commits it there and closes it. The log entry
    /// therefore survives even if the caller's transaction rolls back.
    /// </summary>
    private void _AddLog(string description, int webApiId, int state)
    {
        try
        {
            using IDBAccessor dba = DBHelper.CreateDba(st, "");

            // LogId comes from the string id sequence on the same new connection as the insert.
            string logId = DBHelper.GetSysId_s(dba, CESEnum_SysId.SysIdLogId, 1);

            // The fourteen placeholders are bound by the fourteen SetCol calls below in the same
            // column order; both lists must change together.
            string sql = "insert into ES_WebApiLog(LogId,WebApiId,State,UserId,UserLogin,UserName,Computer,Ip,AgentId,AgentLogin,AgentName,AppNo,LoginType,OpDesc) values (?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            ObraVan.cESParams ap = new ObraVan.cESParams();
            DBHelper.SetCol(ref ap, "LogId", logId, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "WebApiId", webApiId, ESDataTypes.esInt);
            DBHelper.SetCol(ref ap, "State", state, ESDataTypes.esInt);
            DBHelper.SetCol(ref ap, "UserId", st.loginInfo.userId, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "UserLogin", st.loginInfo.userLogin, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "UserName", st.loginInfo.userName, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "Computer", st.clientInfo.computerName, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "Ip", st.clientInfo.ip, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "AgentId", st.loginInfo.agentId, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "AgentLogin", st.loginInfo.agentLogin, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "AgentName", st.loginInfo.agentName, ESDataTypes.esString);
            DBHelper.SetCol(ref ap, "AppNo", st.loginInfo.appNo, ESDataTypes.esInt);
            DBHelper.SetCol(ref ap, "LoginType", (int)st.loginInfo.loginType, ESDataTypes.esInt);
            DBHelper.SetCol(ref ap, "OpDesc", description, ESDataTypes.esString);
            dba.ExecSql(ref sql, ap);

            dba.CommitTrans();
        }
        catch (Exception ex)
        {
            // Any failure, including the commit, is wrapped and rethrown; _Call does not catch it
            // at the call site, so its outer catch records it.
            throw new Exception("Error in ESWebApi.AddLog: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes log rows inside a transaction. The LogId &lt;&gt; '' filter selects every row with a
    /// nonempty id. A keepTimeDays above 0 adds an OpTime cutoff: 30 keeps the last 30 days counted
    /// from now and deletes older rows, while 0 deletes every such row.
    /// </summary>
    public bool ClearLog(int keepTimeDays = 0)
    {
        bool bTrans = false;
        try
        {
            this.ClearFilter();
            BOTable bo = SubTable("ES_WebApiLog");
            bo.SetFilter("LogId", "", "<>");

            if (keepTimeDays > 0)
            {
                DateTime now = DateTime.Now;
                DateTime dtTime = now.AddDays(keepTimeDays * -1);
                bo.SetFilter("OpTime", dtTime, "<");
            }
            base.BeginTrans(ref bTrans);
            //删除主表记录
            if (!bo.Delete(true))
            {
                SetErr(bo.ErrInfo);
                return false;
            }

            bool ret = base.CommitTrans(ref bTrans);

            return ret;
        }
        catch (Exception ex)
        {
            base.SetErr(ex.Message);
            return false;
        }
        finally
        {
            base.EndTrans(bTrans);
        }
    }
    #endregion

    /// <summary>
    /// Empties the physical tables of a data-source API without touching its definition. Each table
    /// is left holding the same single seed row that _CreatePhysical writes, with sysUpdTime set to
    /// DateTime.MinValue. An API that is not a data source returns true with nothing done.
    /// </summary>
    public bool DeleteData(int id)
    {
        ClearErr();
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);

            ESWebApi webApi = GetOne(id);
            if (!webApi.IsDataSource)
            {
                return true;
            }

            BOTable bo;

            foreach (ESWebApiTab wt in webApi.ResponseTabs)
            {
                // The table description is built fresh and gets no filter, so the delete below
                // removes all rows of the table.
                bo = _GetBOTabForBasetab(wt, true);
                bo.JoinTrans(m_oDba);
                //删除
                if (!bo.Delete(true))
                {
                    this.ThrowError(bo.ErrInfo);
                }

                //立即更新时间为最小
                bo.SetFldValue(SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysUpdTime)), DateTime.MinValue);
                if (!bo.Add2DB(-1, SqlHelper.AddSquareBrackets(this.GetSysFldName(CESEnum_SysFld_WebApi.sysUpdTime)), true))
                {
                    this.ThrowError(bo.ErrInfo);
                }
            }

            bool ret = CommitTrans(ref bTrans);

            return ret;
        }
        catch (Exception ex)
        {
            base.SetErr(ex.Message);
            return false;
        }
        finally
        {
            base.EndTrans(bTrans);
        }
    }

    #region 日志设置

    /// <summary>
    /// Reads the settings row with Id 1. Returns null when the read fails or the row is missing;
    /// _Call treats that as not logging responses and not pruning.
    /// </summary>
    public ESWebApiLogSetting GetLogSetting()
    {
        this.ClearErr();
        ESWebApiLogSetting _ret = null;
        this.ClearValuesAndFilter();

        BOTable obt = SubTable("ES_WebApiLogSetting");
        obt.SetFilter("Id", 1);
        if (!obt.GetOne(""))
        {
            return null;
        }
        if (obt.RecordNum == 0)
        {
            return null;
        }

        _ret = _GetLogSetting_FromDb();
        return _ret;
    }

    /// <summary>
    /// 更新记录设置
    /// </summary>
    /// <param name="setting"></param>
    /// <returns></returns>
    public bool SaveLogSetting(ESWebApiLogSetting setting)
    {
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);

            BOTable bo = SubTable("ES_WebApiLogSetting");
            // Cleared first so that only the single Id 1 row set next is written by Update2DB.
            bo.ClearValuesAndFilter();
            //Id必为1
            _SetLogSetting_FromObj(setting);
            //插入或更新
            if (!bo.Update2DB(-1, "", ""))
            {
                this.ThrowError(bo.ErrInfo);
            }

            if (!CommitTrans(ref bTrans))
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Turns row idx of the settings buffer into an object; SaveResponse is true only for a stored
    /// 1.
    /// </summary>
    private ESWebApiLogSetting _GetLogSetting_FromDb(int idx = 0)
    {
        BOTable obt = SubTable("ES_WebApiLogSetting");
        ESWebApiLogSetting _ret = new ESWebApiLogSetting();
        _ret.KeepTimeDays = obt.GetFldValue<int>("KeepTimeDays", idx);
        _ret.SaveResponse = obt.GetFldValue<int>("SaveResponse", idx) == 1;
        return _ret;
    }

    /// <summary>
    /// Writes the settings into row idx with Id fixed at 1 as both value and original value, so the
    /// row written is always the Id 1 row.
    /// </summary>
    private void _SetLogSetting_FromObj(ESWebApiLogSetting item, int idx = 0)
    {
        BOTable bo = SubTable("ES_WebApiLogSetting");
        bo.SetFldValue("Id", 1, 1, idx);
        bo.SetFldValue("KeepTimeDays", item.KeepTimeDays, idx, false, null, 0, true, false);
        bo.SetFldValue("SaveResponse", item.SaveResponse ? 1 : 0, idx, false, null, 0, true, false);
    }

    #endregion


    #endregion

}
