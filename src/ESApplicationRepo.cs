/*
 * Keeps the register of applications in the ES_Application table of the ESSystem database and sets
 * up, restores, backs up and removes the per-application databases those rows name. Init_ declares
 * the main table and many sub tables only as field layouts. Later methods filter them, or
 * reconnect some of them to one application's own database, then read, update or delete rows.
 * ReadApp and WriteApp map a main-table row to and from cESApplication. Create, CreateWithDB,
 * Attach, Restore and Delete chain transactions, cIDBM database calls, an external upgrade tool
 * and a system-log entry in a fixed order. Connect has to run before any other call, because it
 * connects the base set and the three helper repositories.
 */
using ObraVan;
using System;
using System.IO;

/// <summary>
/// Set of business tables with ES_Application as the main table. Callers receive errors through
/// SetErr and ErrInfo, and get false, null or an empty string back instead of an exception.
/// </summary>
public class ESApplicationRepo : BOSet
{
    //加密密钥
    internal const string EncryptKey = "<ENCRYPT_KEY>";

    /// <summary>
    /// Database manager that Connect connects to "master". AddApp creates application databases
    /// through it, and Create's cleanup drops them through it.
    /// </summary>
    private cIDBM m_oDbManager = new cIDBM();
    /// <summary>
    /// Data source repository, used only after a restore, when f_RestoreDS checks the data sources
    /// of the restored database.
    /// </summary>
    private ESDataSourceRepo m_oDataSourceRepo = new ESDataSourceRepo();
    /// <summary>
    /// System log repository. It receives one user-operation entry after a create, attach, delete,
    /// rename, backup or restore succeeds.
    /// </summary>
    private ESSysLogRepo m_oSysLogRepo = new ESSysLogRepo();

    public ESApplicationRepo()
    {
        // Field definitions have to exist before any list, read or write call, so the constructor
        // builds them at once.
        this.Init_();
    }

    protected override void Init_()
    {
        // The main table is ES_Application. AppId is the only main field flagged true in the sixth
        // argument of AddFldInMain.
        this.SetMainTable("ES_Application", "", "", "", "", "");
        this.AddFldInMain("AppId", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, ObraVan.CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("AppName", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, ObraVan.CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("Alias", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, ObraVan.CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("Db", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, ObraVan.CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("DbPath", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, ObraVan.CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("CreTime", ObraVan.ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, ObraVan.CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("MultiPwd", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, ObraVan.CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("MaxUn", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, ObraVan.CESEnum_SysId.none, false, "", "", 0, false, true);
        // Icon is an Image field. ReadApp fetches it with GetFldSource, and WriteApp and Update
        // pass app.Icon as the fifth argument instead of as a plain value.
        this.AddFldInMain("Icon", ObraVan.ESDataTypes.Image, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", "", 0, false, true);
        // Alias and AppName are declared as alternate keys. CheckUnique fills exactly these two
        // fields before it calls MainTable.CheckUnique.
        this.MainTable.AddAk("Alias", 0);
        this.MainTable.AddAk("AppName", 0);
        // Each sub table below is declared as a One2Many sub table with save action none, and
        // methods later use it on its own through SubTable. ES_HomeInfo, ES_User, ES_Tmp,
        // ES_RepCase and ES_WorkItem are connected to an application database before use. The rest
        // are filtered on the ESSystem connection.
        this.AddSubTable("ES_AutoTask", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_AutoTask", "TaskId", ObraVan.ESDataTypes.Int32, "", "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "TaskName", ObraVan.ESDataTypes.String, "", "", 50, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "TaskDesc", ObraVan.ESDataTypes.String, "", "", 500, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "TaskType", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "CTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "SchType", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "Cycle", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "CycleNum", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "Wk", ObraVan.ESDataTypes.String, "", "", 7, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "Md", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "Tod", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "StartTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "InterValUnit", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "HInterval", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AutoTask", "SchDesc", ObraVan.ESDataTypes.String, "", "", 500, false, ObraVan.CESEnum_SysId.none, false, "", true);

        // In ES_TaskSche the key flag sits on SchNo, not on TaskId. Delete removes these rows by
        // the Db column, not by AppId.
        this.AddSubTable("ES_TaskSche", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_TaskSche", "TaskId", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TaskSche", "SchNo", ObraVan.ESDataTypes.Int32, "", "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TaskSche", "PTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TaskSche", "ETime", ObraVan.ESDataTypes.DateTime, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TaskSche", "State", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TaskSche", "Msg", ObraVan.ESDataTypes.String, "", "", 1000, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TaskSche", "AppId", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, true, "", true);
        this.AddFldInSub("ES_TaskSche", "Db", ObraVan.ESDataTypes.String, "", "", 256, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // ES_AfPlan and ES_DelStep only get field definitions here. None of the methods below
        // reads or deletes them.
        this.AddSubTable("ES_AfPlan", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_AfPlan", "TaskId", ObraVan.ESDataTypes.Int32, "", "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AfPlan", "UserId", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AfPlan", "RtIds", ObraVan.ESDataTypes.String, "", "", 200, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_AfPlan", "RtNames", ObraVan.ESDataTypes.String, "", "", 500, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddSubTable("ES_DelStep", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_DelStep", "TaskId", ObraVan.ESDataTypes.Int32, "", "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_DelStep", "StepNo", ObraVan.ESDataTypes.Int32, "", "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_DelStep", "RtId", ObraVan.ESDataTypes.String, "", "", 20, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_DelStep", "HasCond", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_DelStep", "CondExp", ObraVan.ESDataTypes.String, "", "", 1500, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_DelStep", "CondSpec", ObraVan.ESDataTypes.String, "", "", 1500, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // ES_TmpNotice rows belong to an application through AppId, and step 1.1 of Delete removes
        // them.
        this.AddSubTable("ES_TmpNotice", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_TmpNotice", "AppId", ObraVan.ESDataTypes.Int32, "", "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TmpNotice", "RtId", ObraVan.ESDataTypes.String, "", "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TmpNotice", "Expr", ObraVan.ESDataTypes.String, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TmpNotice", "Spec", ObraVan.ESDataTypes.String, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TmpNotice", "ExpHasDate", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TmpNotice", "HasEndTime", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_TmpNotice", "ValidDays", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // ES_SmCmd is removed by AppId in step 1.2 of Delete.
        this.AddSubTable("ES_SmCmd", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_SmCmd", "CmdId", ObraVan.ESDataTypes.Int32, "", "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SmCmd", "CmdName", ObraVan.ESDataTypes.String, "", "", 100, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SmCmd", "AppId", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SmCmd", "CmdType", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SmCmd", "CmdDesc", ObraVan.ESDataTypes.String, "", "", 200, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // ES_BkPlanApp links backup tasks to applications. Delete first removes this application's
        // links, then reads the TaskIds still linked to other applications.
        this.AddSubTable("ES_BkPlanApp", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_BkPlanApp", "TaskId", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_BkPlanApp", "AppId", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // ES_SesLog is removed by AppId in step 1.4 of Delete.
        this.AddSubTable("ES_SesLog", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_SesLog", "SesId", ObraVan.ESDataTypes.Int32, "", "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "AppId", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "Computer", ObraVan.ESDataTypes.String, "", "", 50, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "Ip", ObraVan.ESDataTypes.String, "", "", 200, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "BeginTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "UserLogin", ObraVan.ESDataTypes.String, "", "", 50, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "UserId", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "UserName", ObraVan.ESDataTypes.String, "", "", 300, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "AgentId", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "AgentName", ObraVan.ESDataTypes.String, "", "", 300, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "LastActTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "ModublName", ObraVan.ESDataTypes.String, "", "", 50, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SesLog", "LoginType", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // InitImUserOfApp builds the ImId of ES_ImUser as "login@db", plus one "__@db" row per
        // database. GetContainUserDbs and GetContainUserAppNames filter on the "login@" prefix.
        this.AddSubTable("ES_ImUser", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_ImUser", "ImId", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImUser", "AppId", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImUser", "UType", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImUser", "EsUserId", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImUser", "Pwd", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImUser", "PwdType", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_ImUser", "UpdTime", ObraVan.ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // Adds a foreign key from ES_ImUser.AppId to the main AppId, with cascade given as the
        // first delete action.
        this.AddFk("ES_ImUser", "AppId", "AppId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        // ES_BkPlan rows are removed in step 2.1 of Delete by the TaskId list gathered from
        // ES_BkPlanApp.
        this.AddSubTable("ES_BkPlan", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_BkPlan", "TaskId", ObraVan.ESDataTypes.Int32, "", "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_BkPlan", "Path", ObraVan.ESDataTypes.String, "", "", 500, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_BkPlan", "DelOld", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_BkPlan", "DelNum", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_BkPlan", "DelUnit", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_BkPlan", "BkNfsFile", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_BkPlan", "FilePath", ObraVan.ESDataTypes.String, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // ES_HomeInfo is read from each application's own database. SetHomeAppId writes AppId into
        // its row with id 1, and NFSExisted reads the two NFS flags.
        this.AddSubTable("ES_HomeInfo", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_HomeInfo", "Id", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_HomeInfo", "AppId", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_HomeInfo", "UseNfs", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_HomeInfo", "SaveFileInNfs", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // ES_User is read from an application database. InitImUserOfApp copies its rows into
        // ES_ImUser and writes the ImId back.
        this.AddSubTable("ES_User", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_User", "UserId", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_User", "UType", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_User_UType), "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_User", "UserLogin", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_User_UserLogin), "", 50, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_User", "UserPwd", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_User", "ImId", ObraVan.ESDataTypes.String, "", "", 50, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_User", "PwdType", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // ES_SyncSetting is the only sub table declared One2One and with true as the fifth
        // argument. ReadSyncRole matches its DB column against an application's Db.
        this.AddSubTable("ES_SyncSetting", "", "", "", true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One);
        this.AddFldInSub("ES_SyncSetting", "SyncId", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SyncSetting", "DB", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_SyncSetting", "SyncRole", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        // ES_Tmp, ES_RepCase and ES_WorkItem declare only the columns that f_RestoreTmp filters,
        // clears or deletes by.
        this.AddSubTable("ES_Tmp", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_Tmp", "IfCheckout", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_Tmp", "CheckoutBy", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_Tmp", "CheckoutByName", ObraVan.ESDataTypes.String, "", "", 50, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_Tmp", "CheckoutBySesId", ObraVan.ESDataTypes.String, "", "", 20, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddSubTable("ES_RepCase", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_RepCase", "State", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_RepCase", "OpenState", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_RepCase", "OpenBy", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_RepCase", "OpenByName", ObraVan.ESDataTypes.String, "", "", 50, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_RepCase", "OpenBySesId", ObraVan.ESDataTypes.String, "", "", 20, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddSubTable("ES_WorkItem", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
        this.AddFldInSub("ES_WorkItem", "State", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_WorkItem", "CheckoutBy", ObraVan.ESDataTypes.Int32, "", "", 0, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_WorkItem", "CheckoutByName", ObraVan.ESDataTypes.String, "", "", 50, false, ObraVan.CESEnum_SysId.none, false, "", true);
        this.AddFldInSub("ES_WorkItem", "CheckoutBySesId", ObraVan.ESDataTypes.String, "", "", 20, false, ObraVan.CESEnum_SysId.none, false, "", true);
    }

    /// <summary>
    /// Left empty. Loading into objects is done by ReadApp from the main table instead.
    /// </summary>
    protected override void GetBO_()
    {
    }

    /// <summary>
    /// Builds one cESApplication from a main-table row; row 0 is the default for single-record
    /// reads. Each Old* property receives the value just read, so a later WriteApp, Update or
    /// CheckUnique can pass both the stored and the edited value of AppId, AppName and Alias.
    /// </summary>
    private cESApplication ReadApp(int row = 0)
    {
        cESApplication app = new cESApplication();
        app.AppId = this.MainTable.GetFldValue<int>("AppId", row);
        app.OldAppId = app.AppId;
        app.AppName = this.MainTable.GetFldValue<string>("AppName", row);
        app.OldAppName = app.AppName;
        app.Alias = this.MainTable.GetFldValue<string>("Alias", row);
        app.OldAlias = app.Alias;
        app.Db = this.MainTable.GetFldValue<string>("Db", row);
        app.DbPath = this.MainTable.GetFldValue<string>("DbPath", row);
        app.CreTime = this.MainTable.GetFldValue<DateTime>("CreTime", row);
        // The flag is stored as an integer. Any nonzero value, for example 2, reads as true, and 0
        // reads as false.
        app.MultiPwd = (int)this.MainTable.GetFldValue<int>("MultiPwd", row) != 0;
        app.MaxUn = this.MainTable.GetFldValue<int>("MaxUn", row);
        app.Icon = this.MainTable.GetFldSource("Icon", row);
        // Fills SyncRole from whatever ES_SyncSetting rows are already in memory. ReadApp fetches
        // nothing from that sub table itself.
        this.ReadSyncRole(ref app);
        return app;
    }

    /// <summary>
    /// Scans every loaded ES_SyncSetting row and compares DB to app.Db with case-sensitive string
    /// equality. When several rows match, the last one wins. When none matches, SyncRole keeps the
    /// value the object already had.
    /// </summary>
    private void ReadSyncRole(ref cESApplication app)
    {
        BOTable syncTable = this.SubTable("ES_SyncSetting");
        // With no rows loaded, SyncRole is left at the default of a new cESApplication.
        if (syncTable.RecordNum == 0)
        {
            return;
        }
        for (int i = 0; i < syncTable.RecordNum; i++)
        {
            if (app.Db == syncTable.GetFldValue<string>("DB", i))
            {
                app.SyncRole = (CESEnum_SyncRole)syncTable.GetFldValue<int>("SyncRole", i);
            }
        }
    }

    /// <summary>
    /// Left empty. WriteApp is what copies a cESApplication into the main table.
    /// </summary>
    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Copies an application into one main-table row; AddApp calls it for row 0 before Add2DB.
    /// AppId and Alias are passed with their Old* values as well. The other fields use the long
    /// overload with state normal.
    /// </summary>
    private void WriteApp(cESApplication app, int row = 0)
    {
        this.MainTable.SetFldValue("AppId", app.AppId, app.OldAppId, row);
        this.MainTable.SetFldValue("AppName", app.AppName, row, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("Alias", app.Alias, app.OldAlias, row);
        this.MainTable.SetFldValue("Db", app.Db, row, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("DbPath", app.DbPath, row, false, null, Enum_FldValueState.normal, true, false, true);
        // A DateTime that was never set equals DateTime.MinValue. So a new application with no
        // CreTime is stamped with the current time, while a given CreTime is stored as is.
        if (app.CreTime == DateTime.MinValue)
        {
            this.MainTable.SetFldValueCurrentTime("CreTime", row);
        }
        else
        {
            this.MainTable.SetFldValue("CreTime", app.CreTime, row, false, null, Enum_FldValueState.normal, true, false, true);
        }
        this.MainTable.SetFldValue("MultiPwd", app.MultiPwd ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("MaxUn", app.MaxUn, row, false, null, Enum_FldValueState.normal, true, false, true);

        //克隆流
        this.MainTable.SetFldValue("Icon", "", row, false, app.Icon, Enum_FldValueState.normal, true, false, true);
    }

    /// <summary>
    /// The base set connects to the ESSystem database, and the template manager to "master". The
    /// log and data-source repositories use the same connection state. All later calls rely on
    /// this, including InitDB and Backup, which open their own cIDBM from this.st.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // 先联接数据库服务器
        base.Connect(st, "ESSystem", "");

        // 联接数据库模板管理器
        this.m_oDbManager.Connect(st, "master");

        // 联接日志管理器
        this.m_oSysLogRepo.Connect(st);

        // 联接数据源管理器
        this.m_oDataSourceRepo.Connect(st);

        // 记录KKWkDir
        string sKKWkDir = DBHelper.GetKKWkDir(st);
        // MainTable.guc receives the directory DBHelper.GetKKWkDir reports for this connection
        // state.
        this.MainTable.guc = sKKWkDir;
    }

    /// <summary>
    /// Loads every ES_Application row through the base GetList into a collection keyed by AppId as
    /// text. It returns null after setting the error if the query fails or throws.
    /// </summary>
    public cESApplications GetList()
    {
        cESApplications apps = new cESApplications();
        try
        {
            // Values and filters from an earlier call are cleared so that the list covers every
            // application.
            this.ClearValuesAndFilter();
            bool result = this.GetList(true, false, "", false, "", "", false, false);
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                cESApplication app = this.ReadApp(i);
                // Only the first row per AppId is kept. If two loaded rows both carry AppId 7, the
                // second is skipped instead of raising a duplicate-key error.
                if (!apps.ContainsKey(app.AppId.ToString()))
                {
                    apps.Add(app.AppId.ToString(), app);
                }
            }
            return apps;
        }
        catch (Exception ex) { SetErr(ex); return null; }
    }

    /// <summary>
    /// Fetches only the AppId column and appends each id to one string through
    /// Pubfunc.f_appItemToList. An empty string comes back both when no application exists and on
    /// failure; only the error state tells the two apart.
    /// </summary>
    public string GetAllAppIds()
    {
        try
        {
            string oRst = "";
            // Unlike GetList, this call does not clear values and filters first, so any filter
            // still set on MainTable applies.
            bool result = this.MainTable.GetList(false, "AppId");
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return "";
            }
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(this.MainTable.GetFldValue<int>("AppId", i).ToString(), ref oRst);
            }
            return oRst;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplicationRepo.GetAllAppIds:" + ex.Message,
                CESEnum_ErrType.Customed); return "";
        }
    }

    /// <summary>
    /// Same as GetAllAppIds, but it collects the Db column, giving the database names of the
    /// registered applications.
    /// </summary>
    public string GetAllAppDb()
    {
        try
        {
            string oRst = "";
            bool result = this.MainTable.GetList(false, "Db");
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return "";
            }
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(this.MainTable.GetFldValue<string>("Db", i), ref oRst);
            }
            return oRst;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplicationRepo.GetAllAppDb:" + ex.Message,
                CESEnum_ErrType.Customed); return "";
        }
    }

    /// <summary>
    /// Returns the Db of each application that has an ES_ImUser row for this login. The ImId filter
    /// is "login@", for example "bob@" for login bob, which matches ImId values built as
    /// "bob@App1".
    /// </summary>
    public string GetContainUserDbs(string userLogin)
    {
        try
        {
            // Clears any earlier error first, so that a stale error is not read as the result of
            // this call.
            this.ClearErr();
            string oRst = "";
            this.MainTable.ClearValuesAndFilter();
            BOTable oImUser = this.SubTable("ES_ImUser");
            oImUser.ClearValuesAndFilter();
            oImUser.SetFilter("ImId", userLogin + "@", "like");
            // The base GetList is asked only for the Db column, with ES_ImUser named as the
            // related table. This lets the ImId filter on that sub table decide which applications
            // are returned.
            bool result = this.GetList(false, false, "", true, "Db", "ES_ImUser", true, true);
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return "";
            }
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(this.MainTable.GetFldValue<string>("Db", i), ref oRst);
            }
            return oRst;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplicationRepo.GetContainUserDbs:" + ex.Message,
                CESEnum_ErrType.Customed); return "";
        }
    }

    /// <summary>
    /// Same lookup as GetContainUserDbs, but it collects AppName instead of Db.
    /// </summary>
    public string GetContainUserAppNames(string userLogin)
    {
        try
        {
            this.ClearErr();
            string oRst = "";
            this.MainTable.ClearValuesAndFilter();
            BOTable oImUser = this.SubTable("ES_ImUser");
            oImUser.ClearValuesAndFilter();
            oImUser.SetFilter("ImId", userLogin + "@", "like");
            bool result = this.GetList(false, false, "", true, "AppName", "ES_ImUser", true, true);
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return "";
            }
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                Pubfunc.f_appItemToList(this.MainTable.GetFldValue<string>("AppName", i), ref oRst);
            }
            return oRst;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplicationRepo.GetContainUserAppNames:" + ex.Message,
                CESEnum_ErrType.Customed); return "";
        }
    }

    /// <summary>
    /// Returns true as soon as one application's database has both UseNfs and SaveFileInNfs set to
    /// nonzero. A failure on any database stops the scan and returns false with the error set, so
    /// false alone does not prove that no application uses NFS.
    /// </summary>
    public bool NFSExisted()
    {
        try
        {
            this.ClearValuesAndFilter();
            bool result = this.MainTable.GetList(false);
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            BOTable oHomeInfo = this.SubTable("ES_HomeInfo");
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                // ES_HomeInfo is reconnected to each application database in turn. After the loop
                // it stays connected to the last database read; SetHomeAppId reconnects it before
                // it is used again.
                oHomeInfo.Connect(this.st, this.MainTable.GetFldValue<string>("Db", i));
                result = oHomeInfo.GetOne("UseNfs,SaveFileInNfs");
                if (!result)
                {
                    this.SetErr(oHomeInfo.ErrInfo);
                    return false;
                }
                // Both flags must be nonzero. UseNfs 1 with SaveFileInNfs 0 gives false, and the
                // loop moves on to the next application.
                bool useNfs = (oHomeInfo.GetFldValue<int>("UseNfs", 0) != 0
                    && oHomeInfo.GetFldValue<int>("SaveFileInNfs", 0) != 0);
                if (useNfs)
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESBackUpRepo.FindNFSServer:" + ex.Message,
                CESEnum_ErrType.Customed); return false;
        }
    }

    /// <summary>
    /// Like GetList, but it fetches only the main table and adds every row in order, with no
    /// duplicate check. It returns null on failure.
    /// </summary>
    public cESApplications GetAll()
    {
        try
        {
            this.ClearValuesAndFilter();
            if (!this.MainTable.GetList(false))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            cESApplications oRst = new cESApplications();
            cESApplication oApp;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                oApp = this.ReadApp(i);
                oRst.Add(oApp);
            }
            return oRst;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplicationRepo.GetAll:" + ex.Message,
                CESEnum_ErrType.Customed); return null;
        }
    }

    /// <summary>
    /// Writes MaxUn for a batch of applications in one transaction. Row i of the main table takes
    /// apps[i]'s AppId, paired with OldAppId, and its MaxUn. One Update2DB then writes MaxUn keyed
    /// by AppId. bTrans stays set until CommitTrans succeeds, so EndTrans in finally still sees an
    /// open transaction after any failure.
    /// </summary>
    public bool SetAppMaxUn(cESApplications apps)
    {
        bool bTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref bTrans);
            for (int i = 0; i < apps.Count; i++)
            {
                this.MainTable.SetFldValue("AppId", apps[i].AppId, apps[i].OldAppId, i);
                this.MainTable.SetFldValue("MaxUn", apps[i].MaxUn, i);
            }
            // The -1 row argument together with key AppId and update field MaxUn means only MaxUn
            // is written; the other columns of these rows are left as they are.
            bool result = this.MainTable.Update2DB(-1, "AppId", "MaxUn");
            if (!result)
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplicationRepo.SetAppMaxUn:" + ex.Message,
                CESEnum_ErrType.Customed); return false;
        }
        finally { EndTrans(bTrans); }
    }

    /// <summary>
    /// Reads one application by AppId and maps row 0 through ReadApp. It returns null with the
    /// error set when the query fails.
    /// </summary>
    public cESApplication GetOne(int appId)
    {
        try
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("AppId", appId);
            bool result = this.MainTable.GetOne();
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            return this.ReadApp(0);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplicationRepo.GetOne:" + ex.Message,
                CESEnum_ErrType.Customed); return null;
        }
    }

    /// <summary>
    /// With esByAlias the lookup filters on Alias. Every other key name filters on AppName.
    /// </summary>
    public cESApplication GetOne(CESEnum_KeyName keyName, string nameOrAlias)
    {
        try
        {
            this.ClearValuesAndFilter();
            if (keyName == CESEnum_KeyName.esByAlias)
            {
                this.MainTable.SetFilter("Alias", nameOrAlias);
            }
            else
            {
                this.MainTable.SetFilter("AppName", nameOrAlias);
            }
            bool result = this.MainTable.GetOne();
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            return this.ReadApp(0);
        }
        catch (Exception ex) { SetErr(ex); return null; }
    }

    /// <summary>
    /// Looks up the application whose Db column equals dbName, for callers that know only the
    /// database name.
    /// </summary>
    public cESApplication GetOne(string dbName)
    {
        try
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("Db", dbName);
            bool result = this.MainTable.GetOne();
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            return this.ReadApp(0);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplicationRepo.GetOne:" + ex.Message,
                CESEnum_ErrType.Customed); return null;
        }
    }

    /// <summary>
    /// Fills a freshly created application database with the content of the ESModel database. It
    /// backs ESModel up to a file named _ESModel.bak inside app.DbPath, then restores that file
    /// over app.Db. A DbPath of D:\Data gives D:\Data\_ESModel.bak. A separate cIDBM connected to
    /// master is used, not m_oDbManager.
    /// </summary>
    private bool InitDB(cESApplication app)
    {
        try
        {
            string str_backupFile = app.DbPath + "\\_ESModel.bak";
            cIDBM obj_dbm = new cIDBM();
            obj_dbm.Connect(this.st, "master");
            if (!obj_dbm.BackupDB("ESModel", str_backupFile))
            {
                this.SetErr(obj_dbm.ErrDescription, CESEnum_ErrType.Customed);
                return false;
            }
            if (!obj_dbm.RestoreDB(app.Db, str_backupFile))
            {
                this.SetErr(obj_dbm.ErrDescription, CESEnum_ErrType.Customed);
                return false;
            }
            // File.Delete works on this machine's file system. The backup file is therefore
            // removed only when the database server is the local host; otherwise it stays in
            // DbPath on the server.
            if (ComputerHelper.IsLocalHost(this.st.dbServer))
            {
                File.Delete(str_backupFile);
            }
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESApplicationRepo.InitDB:" + ex.Message,
                CESEnum_ErrType.Customed); return false;
        }
    }

    /// <summary>
    /// Registers an application and creates its database. The order is AddApp (row plus empty
    /// database), then, if needInit is set: InitDB, InitGlobalSafe, SetHomeAppId, InitImUserOfApp,
    /// a log entry, and the commit. Each step depends on the database that the one before it
    /// created or filled.
    /// </summary>
    public bool Create(cESApplication app, bool needInit = true)
    {
        bool bTrans = false, bDbMade = false;
        try
        {
            this.BeginTrans(ref bTrans);
            bool b = false;
            if (!this.AddApp(app, true))
            {
                return false;
            }
            // From here on the database exists. Any early return or exception before a successful
            // commit leaves bTrans set, and finally then drops the database.
            bDbMade = true;
            //如果不需要初始化，到这一步就可以直接算执行完毕了，直接提交就可以
            if (!needInit)
            {
                // With needInit false the new database stays as CreateDB left it. The ESModel
                // content, the home AppId and the ImUser rows are not set up.
                return this.CommitTrans(ref bTrans);
            }
            if (!this.InitDB(app))
            {
                return false;
            }
            // No result is checked here. A failure inside InitGlobalSafe surfaces as an exception,
            // which the catch below turns into false, and the rollback then drops the database.
            this.InitGlobalSafe(app.Db);
            if (!this.SetHomeAppId(app.Db, app.AppId))
            {
                return false;
            }
            if (!this.InitImUserOfApp(app.Db, app.AppId))
            {
                return false;
            }
            ESLogItem oLog = new ESLogItem(MsgRes.GetText(6609),
                MsgRes.FormatText(6610, new string[] { app.Db }),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            // Logging is part of success. If the log entry cannot be added, the create returns
            // false before the commit, and the new database is dropped.
            b = this.m_oSysLogRepo.Add(oLog);
            if (!b)
            {
                this.SetErr(this.m_oSysLogRepo.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex) { SetErr(ex); return false; }
        // The database was made outside the transaction: a rolled back create drops it again.
        finally { EndTrans(bTrans); if (bTrans && bDbMade) this.m_oDbManager.DropDB(app.Db); }
    }

    /// <summary>
    /// Registers an application for a database that already exists. AddApp runs with createDb
    /// false, so only the row is added. The database must pass DBHelper.IsDBValid, and it is run
    /// through ESUpgradeDB before the home AppId and ImUser rows are set up. Nothing is dropped on
    /// failure, because this method did not create the database.
    /// </summary>
    public bool CreateWithDB(cESApplication app)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            bool b = false;
            if (!this.AddApp(app, false))
            {
                return false;
            }
            // The check runs after the row is added but inside the transaction. A database that
            // fails it makes the method return before the commit, so the ES_Application row is not
            // kept.
            if (!DBHelper.IsDBValid(dba, app.Db))
            {
                this.SetErr(MsgRes.FormatText(MsgRes.GetText("6642", "数据库 @ 不是有效的Excel Server数据库"), new string[] { app.Db }), CESEnum_ErrType.Customed);
                return false;
            }
            // Blocks until the ESUpgradeDB tool exits, with the database name as its argument. The
            // tool's exit code is not read.
            this.f_RunExternalCmd("ESUpgradeDB", true, app.Db);
            if (!this.SetHomeAppId(app.Db, app.AppId))
            {
                return false;
            }
            if (!this.InitImUserOfApp(app.Db, app.AppId))
            {
                return false;
            }
            ESLogItem oLog = new ESLogItem(MsgRes.GetText(6609),
                MsgRes.FormatText(6610, new string[] { app.Db }),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            b = this.m_oSysLogRepo.Add(oLog);
            if (!b)
            {
                this.SetErr(this.m_oSysLogRepo.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex) { SetErr(ex); return false; }
        finally { EndTrans(bTrans); }
    }

    /// <summary>
    /// Writes row Id 1 of ES_GlobalSafe in the new application database. Its TmpProtectPwd holds
    /// the number of days from the fixed base date to the registration date, a "#", and ten random
    /// characters, all encrypted with EncryptKey.
    /// </summary>
    private void InitGlobalSafe(string dbName)
    {
        string key = EncryptKey;

        CoESDBWrapperLib.cESDBWrapperReg oRegObj = new CoESDBWrapperLib.cESDBWrapperReg();
        int iYear;
        int iMonth;
        int iDay;
        // The registration date comes from the COM object cESDBWrapperReg. If it cannot be read,
        // ThrowError raises, and Create's catch handles the exception.
        if (!oRegObj.GetRegDate(out iYear, out iMonth, out iDay))
        {
            this.ThrowError(oRegObj.errDescription + "(" + oRegObj.errNumber + ")");
        }

        BOTable tmpTable = new BOTable();
        // The ad-hoc table joins the current transaction through m_oDba, so a rollback of Create
        // also discards this row.
        tmpTable.JoinTrans(m_oDba);
        tmpTable.SetTableName("ES_GlobalSafe", "", "", "", dbName);

        tmpTable.AddField("Id", ObraVan.ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, ObraVan.CESEnum_SysId.none, false, "", "", 0, false, true);
        tmpTable.AddField("TmpProtectPwd", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, ObraVan.CESEnum_SysId.none, false, "");

        string hash = Pubfunc.RandomString(10);
        DateTime d1 = new DateTime(iYear, iMonth, iDay);
        DateTime d2 = new DateTime(1900, 1, 1);
        // Both dates are at midnight, so TotalDays is a whole number and prints without a
        // fraction. A registration date 10 days after the base date gives "10", and the plain text
        // becomes "10#" followed by the ten random characters.
        string ds = (d1 - d2).TotalDays.ToString();
        string hashedPwd = ds + "#" + hash;
        hashedPwd = DBHelper.Encrypt3(hashedPwd, key);
        // Id is given 1 as both the new and the old value on row 0, which makes the update address
        // the row whose Id is 1.
        tmpTable.SetFldValue("Id", 1, 1, 0);
        tmpTable.SetFldValue("TmpProtectPwd", hashedPwd);
        tmpTable.Update2DB();
    }

    /// <summary>
    /// Links a database's users to ESSystem in two transactions. The first replaces the rows for
    /// this database in ES_ImUser with a single "__@db" row of UType 1. The second copies each
    /// ES_User row of the database into ES_ImUser as "login@db" and writes that same ImId back into
    /// ES_User. Create, CreateWithDB and Restore call this method. Because it deletes before it
    /// adds, running it again for the same database replaces rows instead of duplicating them.
    /// </summary>
    private bool InitImUserOfApp(string dbName, int appId)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            bool flag = false;
            //step 1: set relate user realm for user in old table
            this.ClearValuesAndFilter();
            BOTable oImUser = this.SubTable("ES_ImUser");
            // For database App1 the pattern is "@App1". It removes the placeholder and the user
            // rows of that database before they are rebuilt.
            oImUser.SetFilter("imId", "@" + dbName, "like");
            flag = oImUser.Delete();
            if (!flag)
            {
                this.SetErr(oImUser.ErrInfo);
                return false;
            }
            oImUser.SetFldValue("AppId", appId);
            oImUser.SetFldValue("UType", 1);
            // The placeholder ImId is "__@" plus the database name, for example "__@App1". It is
            // stored with esUserId 0 and an empty pwd.
            oImUser.SetFldValue("imId", "__@" + dbName);
            oImUser.SetFldValue("esUserId", 0);
            oImUser.SetFldValue("pwd", "");
            flag = oImUser.Add2DB(-1, "AppId,UType,imId,esUserId,pwd", false);
            if (!flag)
            {
                this.SetErr(oImUser.ErrInfo);
                return false;
            }
            // Step 1 is committed on its own, so the placeholder row stays even if copying the
            // users in step 2 fails.
            flag = this.CommitTrans(ref bTrans);
            if (!flag)
            {
                return false;
            }
            //step 2: copy user in ES_User table into ES_ImUser table cause of realm,
            //        and change user realm format
            this.BeginTrans(ref bTrans);
            // Clears the values and filters left by step 1, so that the placeholder row and the
            // imId filter are not carried into the user copy.
            this.ClearValuesAndFilter();
            BOTable otab_user = this.SubTable("ES_User");
            // ES_User is read from the application database, while oImUser stays on the ESSystem
            // connection.
            otab_user.Connect(this.st, dbName);

            flag = otab_user.GetList(false);
            if (!flag)
            {
                this.SetErr(otab_user.ErrInfo);
                return false;
            }
            //copy 所有user到new table
            int iIterator;
            // Row i of ES_User fills row i of ES_ImUser. User bob with UserId 5 in App1 becomes
            // ImId "bob@App1", UType 0, EsUserId 5, with Pwd and PwdType copied unchanged.
            for (iIterator = 0; iIterator < otab_user.RecordNum; iIterator++)
            {
                oImUser.SetFldValue("AppId", appId, iIterator);
                oImUser.SetFldValue("UType", 0, iIterator);
                oImUser.SetFldValue("ImId", otab_user.GetFldValue<string>("UserLogin", iIterator) + "@" + dbName, iIterator);
                oImUser.SetFldValue("EsUserId", otab_user.GetFldValue<int>("UserId", iIterator), iIterator);
                oImUser.SetFldValue("Pwd", otab_user.GetFldValue<string>("UserPwd", iIterator), iIterator);
                oImUser.SetFldValue("PwdType", otab_user.GetFldValue<int>("PwdType", iIterator), iIterator);
                // The same "login@db" value is also set on the ES_User row, so that the later
                // Update2DB can store it in the application database.
                otab_user.SetFldValue("ImId", otab_user.GetFldValue<string>("UserLogin", iIterator) + "@" + dbName, iIterator);
            }
            //old data添加到新表
            flag = oImUser.Add2DB();
            if (!flag)
            {
                this.SetErr(oImUser.ErrInfo);
                return false;
            }
            //更新user中的imid
            flag = otab_user.Update2DB(-1, "UserId", "ImId");
            if (!flag)
            {
                this.SetErr(otab_user.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr(
                "Error in ESApplicationRepo.InitImUserOfApp:" + ex.Message,
                CESEnum_ErrType.Customed);
            return false;
        }
        finally { this.EndTrans(bTrans); }
    }

    /// <summary>
    /// Records in the application database which AppId owns it. The row with id 1 of its
    /// ES_HomeInfo is updated to the given AppId inside a transaction. The update addresses the id
    /// 1 row that is already there and does not add one.
    /// </summary>
    private bool SetHomeAppId(string dbName, int appId)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            BOTable oTable = this.SubTable("ES_HomeInfo");
            // ES_HomeInfo is connected to the target database each time. Earlier calls such as
            // NFSExisted may have left it connected to another database.
            oTable.Connect(this.st, dbName);
            oTable.SetFldValue("id", 1, 1, 0);
            oTable.SetFldValue("AppId", appId);
            bool result = oTable.Update2DB(-1, "id", "AppId");
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr(
                "Error in ESApplicationRepo.SetFldValue:" + ex.Message,
                CESEnum_ErrType.Customed);
            return false;
        }
        finally { this.EndTrans(bTrans); }
    }

    /// <summary>
    /// Removes an application in three phases. The first transaction deletes the related ESSystem
    /// rows, backup plans, schedules and sync settings. Then the database is dropped unless keepDB
    /// is set. A second transaction deletes the ES_Application row, and the operation is logged.
    /// </summary>
    public bool Delete(int appId, bool keepDB = false)
    {
        bool bTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref bTrans);
            string sTaskIds = "";
            ESAutoTaskRepo oPlan = new ESAutoTaskRepo();
            // An ESAutoTaskRepo is constructed and connected to this connection state with an
            // empty database name.
            oPlan.Connect(this.st, "");
            //1.删除相关表
            #region
            //1.1删除emailnotice
            BOTable oTable = this.SubTable("ES_TmpNotice");
            oTable.SetFilter("AppId", appId);
            bool result = oTable.Delete();
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            //1.2删除smscmd
            oTable = this.SubTable("ES_SmCmd");
            oTable.SetFilter("AppId", appId);
            result = oTable.Delete();
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            //1.3删除备份方案应用表
            oTable = this.SubTable("ES_BkPlanApp");
            oTable.SetFilter("AppId", appId);
            result = oTable.Delete();
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            //1.4删除登录日志表
            oTable = this.SubTable("ES_SesLog");
            oTable.SetFilter("AppId", appId);
            result = oTable.Delete();
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            //1.4删除ES_ImUser表
            oTable = this.SubTable("ES_ImUser");
            oTable.SetFilter("AppId", appId);
            result = oTable.Delete();
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            //2.删除autotask表
            //该应用系统备份方案应用情况
            ClearValuesAndFilter();
            oTable = this.SubTable("ES_BkPlanApp");
            // This application's links were already deleted in step 1.3. The rows read here are
            // the ones that still tie backup tasks to other applications.
            oTable.SetFilter("AppId", appId, "<>");
            result = oTable.GetList(true, "TaskId");
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            int iIterator;
            int nTaskId;
            for (iIterator = 0; iIterator < oTable.RecordNum; iIterator++)
            {
                nTaskId = oTable.GetFldValue<int>("TaskId", iIterator);
                Pubfunc.f_appItemToList(nTaskId.ToString(), ref sTaskIds);
            }
            //2.1删除备份方案表
            ClearValuesAndFilter();
            oTable = this.SubTable("ES_BkPlan");
            // The TaskIds still linked to other applications, together with SetFilterIn's third
            // argument true, select which ES_BkPlan rows are deleted. The same list also selects
            // the ES_AutoTask rows below.
            oTable.SetFilterIn("TaskId", sTaskIds, true);
            result = oTable.Delete();
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            //删除备份计划表
            ClearValuesAndFilter();
            oTable = this.SubTable("ES_AutoTask");
            // Only tasks of type BackupDB are considered. Other automatic task types are not
            // touched by this delete.
            oTable.SetFilter("TaskType", CESEnum_AutoTaskType.BackupDB);
            oTable.SetFilterIn("TaskId", sTaskIds, true);
            result = oTable.Delete();
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            //3.删除应用系统相关表
            //获取appname
            ClearValuesAndFilter();
            this.MainTable.SetFilter("AppId", appId);
            result = this.MainTable.GetOne("Db,AppName");
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            //记录被删除的AppName
            string sAppName = this.MainTable.GetFldValue<string>("AppName");
            string sDbName = this.MainTable.GetFldValue<string>("Db");
            //3.1删除临时表
            //删除应用库ES_TaskSche
            oTable = this.SubTable("ES_TaskSche");
            oTable.SetFilterIn("Db", sDbName, false);
            result = oTable.Delete();
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            //删除ES_SyncSetting from ESSystem
            oTable = this.SubTable("ES_SyncSetting");
            oTable.SetFilterIn("DB", sDbName, false);
            oTable.GetList(false);
            // SyncId is taken from the first ES_SyncSetting row fetched for this database, before
            // those rows are deleted, so that ES_SyncSche can be cleared for the same id.
            int nId = oTable.GetFldValue<int>("SyncId");
            result = oTable.Delete();
            if (!result)
            {
                this.SetErr(oTable.ErrInfo);
                return false;
            }
            //删除ESSystem.ES_SyncSche
            oTable = new BOTable();
            oTable.SetTableName("ES_SyncSche");
            oTable.AddField("SyncId", ObraVan.ESDataTypes.Int32, "", "", 0, false, CESEnum_SysId.none, false);
            oTable.SetFilter("SyncId", nId);
            oTable.JoinTrans(this);
            oTable.Delete();
            //commit
            CommitTrans(ref bTrans);
            //删除应用库,3.2删除应用库
            if (!keepDB)
            {
                cIDBM dbm = new cIDBM();
                dbm.Connect(this.st);
                if (!dbm.DropDB(sDbName))
                {
                    this.SetErr(dbm.ErrInfo);
                    return false;
                }
            }
            //3.3删除ESSystem.ES_Application
            ClearValuesAndFilter();
            // A new transaction covers only the delete of the main row.
            BeginTrans(ref bTrans);
            this.MainTable.SetFilter("AppId", appId);
            result = this.MainTable.Delete();
            if (!result)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            this.CommitTrans(ref bTrans);
            #endregion
            //记录操作日志
            string strModuleName = MsgRes.GetText("6611", "删除应用系统");
            string strContent = MsgRes.FormatText(MsgRes.GetText("R6643", "删除应用系统 @ - @"), new string[] { sAppName, MsgRes.GetText("R53161", "执行完毕") });
            ESLogItem oLog = new ESLogItem(strModuleName, strContent, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            // The log result is not checked. Once the main row is deleted, the method returns
            // true.
            this.m_oSysLogRepo.Add(oLog);
            return true;
        }
        catch (Exception ex)
        {
            SetErr(
                "Error in ESApplicationRepo.Delete:" + ex.Message,
                CESEnum_ErrType.Customed);
            return false;
        }
        finally { EndTrans(bTrans); }
    }

    /// <summary>
    /// Registers an application, unless one with the same AppName already exists, and then restores
    /// bakFile into app.Db. AppName, Db, DbPath and bakFile must all be non-empty, or error 6602 is
    /// set. The registration is committed before the restore, so a failed restore or log leaves the
    /// row and any newly created database in place.
    /// </summary>
    public bool Attach(cESApplication app, string bakFile)
    {
        bool bTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref bTrans);
            if (string.IsNullOrEmpty(app.AppName) || string.IsNullOrEmpty(app.Db) || string.IsNullOrEmpty(app.DbPath) || string.IsNullOrEmpty(bakFile))
            {
                this.SetErr(MsgRes.GetText(6602), CESEnum_ErrType.Customed);
                return false;
            }
            this.MainTable.SetFilter("AppName", app.AppName);
            bool result = this.MainTable.GetOne();
            if (!result)
            {
                // A failed lookup raises through ThrowError. The catch then reports it with the
                // Attach prefix, and EndTrans rolls the open transaction back.
                this.ThrowError(this.MainTable.ErrInfo);
            }
            // An existing application with this name is reused as it is: no row is added and no
            // database is created, and the restore targets app.Db as passed in.
            if (this.MainTable.RecordNum == 0 && !this.AddApp(app, true))
            {
                return false;
            }
            if (!this.CommitTrans(ref bTrans))
            {
                return false;
            }
            cIDBM udbm = new cIDBM();
            udbm.Connect(this.st);
            // This cIDBM connects with this.st as it is. Backup and InitDB, by contrast, connect
            // their manager to master.
            if (!udbm.RestoreDB(app.Db, bakFile))
            {
                this.ThrowError(udbm.ErrInfo);
            }
            ESLogItem oLog = new ESLogItem(MsgRes.GetText(6613),
                MsgRes.FormatText(6614, new string[] { app.AppName }),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            result = this.m_oSysLogRepo.Add(oLog);
            if (!result)
            {
                this.ThrowError(this.m_oSysLogRepo.ErrInfo);
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplicationRepo.Attach:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally { EndTrans(bTrans); }
    }

    /// <summary>
    /// Inserts a main-table row and optionally creates the database, inside the caller's
    /// transaction. AppName, Alias and Db must be non-empty, or error 6601 is set. A new AppId is
    /// drawn from DBHelper.GetSysId and stored on app, so callers see it after the call. A failed
    /// insert raises through ThrowError instead of returning false.
    /// </summary>
    private bool AddApp(cESApplication app, bool createDb = true)
    {
        if (string.IsNullOrEmpty(app.AppName) || string.IsNullOrEmpty(app.Alias) || string.IsNullOrEmpty(app.Db))
        {
            this.SetErr(6601, new string[0]);
            return false;
        }
        int appId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdDsId, 1);
        app.AppId = appId;
        this.WriteApp(app);
        bool flag = this.MainTable.Add2DB();
        if (!flag)
        {
            this.ThrowError(this.MainTable.ErrInfo);
        }
        // If the database cannot be created, the row just inserted is deleted again by AppId. The
        // manager's error is then reported, so no registration points at a missing database.
        if (createDb && !this.m_oDbManager.CreateDB(app.Db, app.DbPath))
        {
            this.MainTable.SetFilter("AppId", app.AppId);
            flag = this.MainTable.Delete();
            if (!flag)
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            this.SetErr(this.m_oDbManager.ErrInfo);
            return false;
        }
        // The connection state of app is set up only after both the row and the database exist.
        app.InitConnState();
        return true;
    }

    /// <summary>
    /// Writes AppName, MultiPwd and Icon of an existing application, matched on AppId with OldAppId
    /// as the previous value. Alias, Db, DbPath and MaxUn are not written here; MaxUn changes
    /// through SetAppMaxUn.
    /// </summary>
    public bool Update(cESApplication app)
    {
        bool bTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref bTrans);
            this.MainTable.SetFldValue("AppId", app.AppId, app.OldAppId, 0);
            this.MainTable.SetFldValue("AppName", app.AppName);
            this.MainTable.SetFldValue("MultiPwd", app.MultiPwd ? 1 : 0);
            this.MainTable.SetFldValue("Icon", "", 0, false, app.Icon);
            bool result = this.MainTable.Update2DB(-1, "AppId", "AppName,MultiPwd,Icon");
            if (!result)
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex) { SetErr("Error in ESApplicationRepo.Update:" + ex.Message, CESEnum_ErrType.Customed); return false; }
        finally { EndTrans(bTrans); }
    }

    /// <summary>
    /// Changes only AppName, with id given as both the new and the old key value. The rename is
    /// committed before the log entry is added, so a failing log makes the method return false even
    /// though the name is already changed.
    /// </summary>
    public bool ReName(int id, string appName)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            this.ClearValuesAndFilter();
            this.MainTable.SetFldValue("AppId", id, id, 0);
            this.MainTable.SetFldValue("AppName", appName);
            bool result = this.MainTable.Update2DB(-1, "AppId", "AppName");
            if (!result)
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            result = this.CommitTrans(ref bTrans);
            if (!result)
            {
                return false;
            }
            ESLogItem oLog = new ESLogItem(MsgRes.GetText(6619), MsgRes.FormatText(6620, new string[] { appName }),
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            result = this.m_oSysLogRepo.Add(oLog);
            if (!result)
            {
                this.ThrowError(this.m_oSysLogRepo.ErrInfo);
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplication.Rename:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally { this.EndTrans(bTrans); }
    }

    /// <summary>
    /// Row 0 is filled with AppName and Alias, each paired with its Old* value, and the table's
    /// uniqueness check runs on that row. On a clash, msg receives the table's error description
    /// for display, and the error is also set on this set.
    /// </summary>
    public bool CheckUnique(ref string msg, cESApplication app)
    {
        try
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFldValue("AppName", app.AppName, app.OldAppName);
            this.MainTable.SetFldValue("Alias", app.Alias, app.OldAlias);
            if (!this.MainTable.CheckUnique(0))
            {
                msg = this.MainTable.ErrDescription;
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            return true;
        }
        catch (Exception ex) { SetErr("Error in ESApplicationRepo.CheckUnique:" + ex.Message, CESEnum_ErrType.Customed); return false; }
    }

    /// <summary>
    /// Backs up the application's database through a cIDBM connected to master. The file name joins
    /// path, "\ESDBBak_", the local time as yyyyMMddHHmmss, "_", the database name and ".bak". For
    /// path D:\Bak and database App1 this gives D:\Bak\ESDBBak_ followed by the 14-digit time, then
    /// _App1.bak.
    /// </summary>
    public bool Backup(int appId, string path)
    {
        try
        {
            string oldName = this.GetDBNameByAppId(appId);
            // An unknown AppId or AppId 0 gives an empty name, with the error already set by
            // GetDBNameByAppId, so the method returns false without trying a backup.
            if (string.IsNullOrEmpty(oldName))
            {
                return false;
            }
            string bakName = path + "\\ESDBBak_" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + oldName + ".bak";
            cIDBM udbm = new cIDBM();
            udbm.Connect(this.st, "master");
            if (!udbm.BackupDB(oldName, bakName))
            {
                this.ThrowError(udbm.ErrInfo);
            }
            ESLogItem oLog = new ESLogItem(MsgRes.GetText(6615), MsgRes.FormatText(6616, new string[] { oldName }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            bool result = this.m_oSysLogRepo.Add(oLog);
            if (!result)
            {
                this.ThrowError(this.m_oSysLogRepo.ErrInfo);
            }
            return result;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESApplicationRepo.Backup:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Restores a backup over an application's existing database, then brings it back into line
    /// with ESSystem. In order it runs ESUpgradeDB, writes the home AppId, rebuilds the ImUser
    /// rows, re-registers enabled task schedules, logs, and resets checkout and open markers. Only
    /// a failed restore, SetHomeAppId or InitImUserOfApp makes it return false; the last three
    /// steps do not change the result.
    /// </summary>
    public bool Restore(int id, string bakFile)
    {
        string oldName = this.GetDBNameByAppId(id);
        cIDBM dbm = new cIDBM();
        CESTypeConnState cState = new CESTypeConnState();
        cState = this.st;
        // The restore connection is pointed at the master database, away from the database being
        // overwritten.
        cState.db = "master";
        dbm.Connect(cState);
        if (!dbm.RestoreDB(oldName, bakFile))
        {
            this.SetErr(dbm.ErrDescription, CESEnum_ErrType.Customed);
            return false;
        }
        this.f_RunExternalCmd("ESUpgradeDB", true, oldName);
        if (!this.SetHomeAppId(oldName, id))
        {
            return false;
        }
        if (!this.InitImUserOfApp(oldName, id))
        {
            return false;
        }

        // Schedules stored in the restored database are refreshed for enabled tasks only.
        this.f_RePersistBackEvent(oldName);
        ESLogItem oLog = new ESLogItem(MsgRes.GetText(6617), MsgRes.FormatText(6618, new string[] { oldName }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
        this.m_oSysLogRepo.Add(oLog);
        // Runs last, after the restored database has been upgraded and relinked. It clears
        // checkout and open markers that were captured in the backup.
        this.f_RestoreDataState(oldName);
        return true;
    }

    /// <summary>
    /// Loads every automatic task stored in dbName and calls RefreshSche for each enabled one. If
    /// the task list cannot be read, the error is set and no schedule is refreshed.
    /// </summary>
    private void f_RePersistBackEvent(string dbName)
    {
        ESAutoTaskRepo oTaskRep = new ESAutoTaskRepo();
        oTaskRep.Connect(st, dbName);

        ESAutoTasks oTasks = oTaskRep.GetAll();
        if (oTasks == null)
        {
            SetErr(oTaskRep.ErrInfo);
            return;
        }

        foreach (ESAutoTask oTask in oTasks)
        {
            if (oTask.Enable)
            {
                oTaskRep.RefreshSche(oTask);
            }
        }
    }

    /// <summary>
    /// Starts cmd plus ".exe" without the shell, passes param as the command line, and blocks until
    /// the process ends. isHide maps to CreateNoWindow. Standard output is not captured.
    /// </summary>
    private void f_RunExternalCmd(string cmd, bool isHide = true, string param = "")
    {
        System.Diagnostics.Process obj_p = new System.Diagnostics.Process();
        obj_p.StartInfo.FileName = cmd + ".exe";
        obj_p.StartInfo.UseShellExecute = false;
        obj_p.StartInfo.RedirectStandardInput = true;
        obj_p.StartInfo.RedirectStandardOutput = false;
        // Standard error is redirected and read to the end before waiting for the tool to exit.
        obj_p.StartInfo.RedirectStandardError = true;
        obj_p.StartInfo.CreateNoWindow = isHide;
        obj_p.StartInfo.Arguments = param;
        obj_p.Start();
        // Standard input is redirected with AutoFlush on, but nothing is written to it.
        obj_p.StandardInput.AutoFlush = true;
        // Draining standard error first keeps the child from stalling on a full error pipe, which
        // would otherwise keep WaitForExit from returning.
        obj_p.StandardError.ReadToEnd();
        obj_p.WaitForExit();
        obj_p.Close();
    }

    /// <summary>
    /// Runs the two clean-ups in order, data sources first and then the temporary tables. The first
    /// one that fails stops the sequence, and false is returned.
    /// </summary>
    private bool f_RestoreDataState(string DbName)
    {
        //1.恢复data source
        if (!f_RestoreDS(DbName))
        {
            return false;
        }
        //2.恢复ES_Tmp
        if (!f_RestoreTmp(DbName))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Gets the data sources of the database from m_oDataSourceRepo and passes each one to
    /// CheckValid. A failed lookup is detected through the repository's ErrNumber and copied into
    /// this set's error.
    /// </summary>
    private bool f_RestoreDS(string dbName)
    {
        try
        {
            cESDataSources dss = m_oDataSourceRepo.GetAppFDS(dbName);
            if (m_oDataSourceRepo.ErrNumber != 0)
            {
                this.SetErr(m_oDataSourceRepo.ErrInfo);
                return false;
            }
            for (int iIterator = 0; iIterator < dss.Count; iIterator++)
            {
                m_oDataSourceRepo.CheckValid(dss[iIterator]);
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESAppliationRepo.CheckDS:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Clears leftover state in the restored database inside one transaction. Checkout fields in
    /// ES_Tmp are reset. ES_RepCase and ES_WorkItem rows with State -1 are deleted, open markers
    /// are cleared, and work items at State 1 are set back to 0. Any failed step raises through
    /// ThrowError, the catch returns false, and EndTrans rolls the transaction back.
    /// </summary>
    private bool f_RestoreTmp(string DbName)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            //step 1: set relate es_tmp table data
            BOTable oTmpTable = SubTable("ES_Tmp");
            oTmpTable.Connect(this.st, DbName);
            oTmpTable.ClearValuesAndFilter();
            bool result = false;
            oTmpTable.SetFldValue("IfCheckout", 0);
            oTmpTable.SetFldValue("CheckoutBy", 0);
            oTmpTable.SetFldValue("CheckoutByName", "");
            oTmpTable.SetFldValue("CheckoutBySesId", "");
            // No key field is given, so the four checkout columns of ES_Tmp are the only ones
            // written by this update.
            result = oTmpTable.Update2DB(-1, "", "IfCheckout,CheckoutBy,CheckoutByName,CheckoutBySesId");
            if (!result)
            {
                ThrowError(oTmpTable.ErrInfo);
            }
            //step 2: 
            oTmpTable = this.SubTable("ES_RepCase");
            oTmpTable.Connect(this.st, DbName);
            oTmpTable.ClearValuesAndFilter();
            oTmpTable.SetFilter("State", -1);
            result = oTmpTable.Delete();
            if (!result)
            {
                ThrowError(oTmpTable.ErrInfo);
            }
            // Removes the State -1 filter that the delete used before the open markers are
            // written.
            oTmpTable.ClearValuesAndFilter();
            oTmpTable.SetFldValue("OpenState", 0);
            oTmpTable.SetFldValue("OpenBy", 0);
            oTmpTable.SetFldValue("OpenByName", "");
            oTmpTable.SetFldValue("OpenBySesId", "");
            result = oTmpTable.Update2DB(-1, "", "OpenState,OpenBy,OpenByName,OpenBySesId");
            if (!result)
            {
                ThrowError(oTmpTable.ErrInfo);
            }
            //step 3:
            oTmpTable = this.SubTable("ES_WorkItem");
            oTmpTable.Connect(this.st, DbName);
            oTmpTable.ClearValuesAndFilter();
            oTmpTable.SetFilter("State", -1);
            result = oTmpTable.Delete();
            if (!result)
            {
                ThrowError(oTmpTable.ErrInfo);
            }
            oTmpTable.ClearValuesAndFilter();
            // Only rows at State 1 are changed. A work item at State 1 comes back as State 0 with
            // no CheckoutBy, name or session id. Rows in any other state keep their values.
            oTmpTable.SetFilter("State", 1);
            //清动样例数据中的已被修改但未提交过造成的影响
            oTmpTable.SetFldValue("State", 0);
            oTmpTable.SetFldValue("CheckoutBy", 0);
            oTmpTable.SetFldValue("CheckoutByName", "");
            oTmpTable.SetFldValue("CheckoutBySesId", "");

            // UpdateByFilter writes the four listed fields to every row that matches the State 1
            // filter.
            result = oTmpTable.UpdateByFilter("State,CheckoutBy,CheckoutByName,CheckoutBySesId");
            if (!result)
            {
                ThrowError(oTmpTable.ErrInfo);
            }
            return this.CommitTrans(ref bTrans);

        }
        catch (Exception ex)
        {
            SetErr("Error in ESAppliationRepo.RestoreDataState:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }

    }

    /// <summary>
    /// Returns the Db of the given application. AppId 0 is rejected with "parameter is null", and
    /// an AppId with no row gives "rs is null"; both cases return an empty string. A failed query
    /// raises through ThrowError, and the catch turns it into an empty string as well.
    /// </summary>
    public string GetDBNameByAppId(int appId)
    {
        try
        {
            if (appId == 0)
            {
                SetErr("parameter is null", CESEnum_ErrType.Customed, "ESApplication.GetDBNameByAppId");
                return "";
            }
            ClearValuesAndFilter();
            this.MainTable.SetFilter("AppId", appId);
            bool result = this.MainTable.GetOne("Db");
            if (!result)
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            // A successful GetOne can still return no row, so an empty result is checked before Db
            // is read from row 0.
            if (this.MainTable.RecordNum == 0)
            {
                SetErr("rs is null", CESEnum_ErrType.Customed, "ESApplication.GetDBNameByAppId");
                return "";
            }
            return this.MainTable.GetFldValue<string>("Db");
        }
        catch (Exception ex) { SetErr("Error in ESApplicationRepo.GetDBNameByAppId:" + ex.Message, CESEnum_ErrType.Customed); return ""; }
    }

}
