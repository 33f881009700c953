/*
 * Reads and writes the site-wide settings record with Id 1 in ES_HomeInfo. It maps that record's
 * columns onto an ESHome object and the ESUiOption it holds, and mirrors the DirectSql flag in a
 * one-to-one ES_GlobalSafe row. Init_ declares the columns once, from the constructor; GetBO_
 * turns a loaded row into objects and InsertBO_ turns an object back into pending column values.
 * The public methods wrap those steps in a transaction and add side writes: the root department's
 * name in ES_Dept, per-user copies in ES_UserOption and ES_User, and an operation log entry. The
 * field m_oHm carries the object from Save, SetBatchOption or SaveGlobal into SetBO_, so it must
 * be assigned before SetBO_ runs.
 */
using System;
using System.Linq;
using ObraVan;

/// <summary>
/// Repository built on BOSet. Members used here but not declared in this class, such as MainTable,
/// SubTable, m_oDba, m_oConnState, st and the transaction calls, come from that base. This class
/// itself only declares the schema and the mapping between columns and objects.
/// </summary>
public class ESHomeRepo : BOSet
{
    #region Bo

    /// <summary>
    /// Holds only an Undefined = -1 entry; the display names passed in Init_ come from
    /// Enum_DispName instead.
    /// </summary>
    enum Enum_HomeDispName
    {
        Undefined = -1,
    }

    /// <summary>
    /// Base number for this repository's messages; the log text in Save and SaveGlobal is fetched
    /// with GetErrMsg(55601), one above this base.
    /// </summary>
    const int _coBegin = 55600;

    /// <summary>
    /// Registers the main table, every column with its data type and text length, and the
    /// ES_GlobalSafe sub-table with its foreign key. It runs once from the constructor. Each column
    /// name that GetBO_, InsertBO_, SetBatchOption or UpdateToken reads or writes by string must be
    /// registered here with the same spelling, and the field-name lists built in GetOne and Save
    /// are produced from these registrations.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_HomeInfo", "ES_v_HomeInfo", "", "", "", "");
        //注意：关键字段，反而无法访问
        AddFldInMain("Id", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("UpdTime", ObraVan.ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        // For text columns the number after the empty string is the declared length, for example
        // 100 for CompanyName, 200 for Address and 4000 for WorkSectionPromptStyle; Int and
        // DateTime columns pass 0 or leave it out.
        AddFldInMain("CompanyName", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInMain("Address", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("Zip", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 10);
        AddFldInMain("Tel", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 40);
        AddFldInMain("Fax", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInMain("Email", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("WebUrl", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInMain("BankName", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInMain("BankAccount", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("TaxNo", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("JPerson", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);

        // AcctMonth_Type is stored as an int and cast to CESEnum_FiscalMonthInYear in GetBO_; note
        // that the column name carries an underscore while the ESHome property is AcctMonthType.
        AddFldInMain("AcctMonth_Type", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("AcctMonth", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("AcctDay", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("AcctTime", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CaseDesc", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("DBName", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);

        // Flags from here on are stored as Int values: GetBO_ turns them into bools and InsertBO_
        // turns them back into 1 or 0. LdPort and SmsValidPeriod are plain integers, not flags.
        AddFldInMain("DomainUser", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("RoleGrp", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("AllowOuter", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("LdEnable", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("LdHost", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInMain("LdPort", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("LdBaseDn", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 255);
        AddFldInMain("LdBindDn", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 255);
        AddFldInMain("LdPasswd", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 255);
        AddFldInMain("LDUidFirst", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("LDLoginNameProp", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("LDFilter", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);

        AddFldInMain("AttLimit", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInMain("MenuStyle", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("HideHead", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("HideGridline", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("HideEditbox", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("WorkSectionPromptStyle", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000);
        AddFldInMain("FillCaseOpenPrompt", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ExecRulePrompt", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("FillSecurity", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("WfConExec", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("AppTitle", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("AppWindowCaption", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);

        AddFldInMain("UseFingerPrint", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UseNfs", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("SaveFileInNfs", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("NfsMenuEnable", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        AddFldInMain("SmsVerify", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("SmsValidPeriod", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        AddFldInMain("PrimaryTitle", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100); //原来前导不能为数字
        AddFldInMain("PrimaryContentType", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("PrimaryContent", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("DisplayAssistant", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("AssistantTitle", ObraVan.ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInMain("AssistantContentType", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("AssistantContent", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CustomAppTitle", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // AppBackgroundImage and DirLogoImgData are Image columns declared with the long overload
        // whose last argument is a file name. They are read back with GetFldSource rather than
        // GetFldValue, and InsertBO_ writes them as an empty value plus a source argument.
        AddFldInMain("AppBackgroundImage", ObraVan.ESDataTypes.Image, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "AppBackgroundImage");
        // DirectSql passes true as the eighth argument, as do the UseSmtp through SyncRole columns
        // further down; the same column is also declared on the ES_GlobalSafe sub-table.
        AddFldInMain("DirectSql", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, true);
        // From here most columns use the short overload with no display name; the UI options among
        // them are mapped onto ESUiOption rather than onto ESHome itself.
        AddFldInMain("TodoOrderBy", ObraVan.ESDataTypes.Int);
        AddFldInMain("TodoOrd", ObraVan.ESDataTypes.Int);
        AddFldInMain("MultiPage", ObraVan.ESDataTypes.Int);
        AddFldInMain("PageSize", ObraVan.ESDataTypes.Int);
        AddFldInMain("ShowDoneWi", ObraVan.ESDataTypes.Int);
        AddFldInMain("WiDateUnit", ObraVan.ESDataTypes.Int);
        AddFldInMain("WiDateNum", ObraVan.ESDataTypes.Int);
        AddFldInMain("ShowRecentUse", ObraVan.ESDataTypes.Int);
        AddFldInMain("RecentUseNum", ObraVan.ESDataTypes.Int);
        AddFldInMain("ShowTodo", ObraVan.ESDataTypes.Int);
        AddFldInMain("ShowDoing", ObraVan.ESDataTypes.Int);
        AddFldInMain("ShowOffLineFillIn", ObraVan.ESDataTypes.Int);
        AddFldInMain("MbFirstPage", ObraVan.ESDataTypes.Int);
        AddFldInMain("UseDateObj", ObraVan.ESDataTypes.Int);
        AddFldInMain("UseTreeObj", ObraVan.ESDataTypes.Int);
        AddFldInMain("UsePicObj", ObraVan.ESDataTypes.Int);
        AddFldInMain("GridStyle", ObraVan.ESDataTypes.NVarChar, "", "", 500);
        AddFldInMain("DirLogoImgData", ESDataTypes.Image, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "DirLogoImgData.png");
        AddFldInMain("CloseBookAutoRefresh", ObraVan.ESDataTypes.Int);
        AddFldInMain("DftBanner", ObraVan.ESDataTypes.Int);
        AddFldInMain("DftRtId", ObraVan.ESDataTypes.NVarChar, "", "", 20);
        AddFldInMain("EnableUserAutoTask", ObraVan.ESDataTypes.Int);
        AddFldInMain("TmpFirst", ObraVan.ESDataTypes.Int);
        AddFldInMain("TodoShowTmpClass", ObraVan.ESDataTypes.Int);
        AddFldInMain("UseBI", ObraVan.ESDataTypes.Int);
        AddFldInMain("BIUrl", ObraVan.ESDataTypes.NVarChar, "", "", 1500);
        AddFldInMain("WebSetting", ObraVan.ESDataTypes.NVarChar, "", "", 0);
        AddFldInMain("UseNotice", ObraVan.ESDataTypes.Int);
        AddFldInMain("TencentCloudSecretId", ObraVan.ESDataTypes.NVarChar, "", "", 100);
        AddFldInMain("TencentCloudSecretKey", ObraVan.ESDataTypes.NVarChar, "", "", 100);
        AddFldInMain("WaterMarkingUseforWeb", ObraVan.ESDataTypes.Int, "");
        AddFldInMain("EnableWebApi", ObraVan.ESDataTypes.Int);
        AddFldInMain("WebApiAppKey", ObraVan.ESDataTypes.NVarChar, "", "", 100);
        AddFldInMain("WebApiAppSecret", ObraVan.ESDataTypes.NVarChar, "", "", 100);
        AddFldInMain("WebApiAllowObjIds", ObraVan.ESDataTypes.NVarChar, "", "", 4000);
        AddFldInMain("WebApiToken", ObraVan.ESDataTypes.NVarChar, "", "", 100);
        AddFldInMain("WebApiTokenExpDate", ObraVan.ESDataTypes.DateTime);
        AddFldInMain("WebApiNames", ObraVan.ESDataTypes.NVarChar, "", "", 4000);

        AddFldInMain("SynLogin", ObraVan.ESDataTypes.Int, "");
        AddFldInMain("ExitOnNewLogin", ObraVan.ESDataTypes.Int, "");
        AddFldInMain("UseSmtp", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("UseSms", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("UseOtpAuth", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("RegUserEnabled", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ResetPwd", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ConsolidatedAccount", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("MaintainUser", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("SmsLogin", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("AdminCantViewLog", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("AdminCantDelLog", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("MultiPwd", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("UseSync", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("SyncRole", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);

        // ES_GlobalSafe is attached with save action add_upd and a one-to-one relation; InsertBO_
        // fills its Id and DirectSql columns for the same record.
        AddSubTable("ES_GlobalSafe", "", "", "", false, BOSet.Enum_SaveAction.add_upd, Enum_RelaType.One2One);
        //注意：关键字段，反而无法访问
        AddFldInSub("ES_GlobalSafe", "Id", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        // GetBO_ reads DirectSql from the main table, while InsertBO_ writes it only into this
        // sub-table column.
        AddFldInSub("ES_GlobalSafe", "DirectSql", ObraVan.ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        //必须，否则虽然会更新从表，但不会更新主表
        AddFk("ES_GlobalSafe", "Id", "Id", Enum_DelAction.restrict, Enum_DelAction.none);
    }

    /// <summary>
    /// Builds a new ESHome from row recIdx of the already loaded main table, so callers must load
    /// first, as GetOne does. Int flags become bools, enum columns are cast from int, and UI
    /// settings go into a fresh ESUiOption. When checkFeature is true and the login's feature value
    /// is zero or less, five features are switched off in the returned object only; the stored row
    /// is not changed.
    /// </summary>
    ESHome GetBO_(int recIdx = 0, bool checkFeature = true)
    {
        ESHome oHm = new ESHome();
        // ExistsInDB is set because the object is built from a row that was read, not created new.
        oHm.ExistsInDB = true;
        oHm.Id = MainTable.GetFldValue<int>("Id", recIdx);
        oHm.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", recIdx);
        oHm.CompanyName = MainTable.GetFldValue<string>("CompanyName", recIdx);
        oHm.Address = MainTable.GetFldValue<string>("Address", recIdx);
        oHm.Zip = MainTable.GetFldValue<string>("Zip", recIdx);
        oHm.Tel = MainTable.GetFldValue<string>("Tel", recIdx);
        oHm.Fax = MainTable.GetFldValue<string>("Fax", recIdx);
        oHm.Email = MainTable.GetFldValue<string>("Email", recIdx);
        oHm.WebUrl = MainTable.GetFldValue<string>("WebUrl", recIdx);
        oHm.BankName = MainTable.GetFldValue<string>("BankName", recIdx);
        oHm.BankAccount = MainTable.GetFldValue<string>("BankAccount", recIdx);
        oHm.TaxNo = MainTable.GetFldValue<string>("TaxNo", recIdx);
        oHm.JPerson = MainTable.GetFldValue<string>("JPerson", recIdx);

        // A C# enum cast does not validate, so an int that matches no CESEnum_FiscalMonthInYear
        // member is still accepted here; the same holds for the other enum casts below.
        oHm.AcctMonthType = (CESEnum_FiscalMonthInYear)MainTable.GetFldValue<int>("AcctMonth_Type", recIdx);
        oHm.AcctMonth =MainTable.GetFldValue<int>("AcctMonth", recIdx);
        oHm.AcctDay = MainTable.GetFldValue<int>("AcctDay", recIdx);
        oHm.AcctTime = MainTable.GetFldValue<int>("AcctTime", recIdx);
        oHm.DBName = MainTable.GetFldValue<string>("DBName", recIdx);

        // Most flags test == 1, so a stored 2 reads as false. LDUidFirst, UseBI, UseSync and
        // WaterMarkingUseforWeb test != 0 instead, so the same stored 2 reads as true for them.
        oHm.DomainUser = MainTable.GetFldValue<int>("DomainUser", recIdx) == 1;
        oHm.AllowRoleGrp = MainTable.GetFldValue<int>("RoleGrp", recIdx) == 1;
        oHm.AllowOuter = MainTable.GetFldValue<int>("AllowOuter", recIdx) == 1;
        oHm.LDEnable = MainTable.GetFldValue<int>("LdEnable", recIdx) == 1;
        oHm.LDHost = MainTable.GetFldValue<string>("LdHost", recIdx);
        oHm.LDPort = MainTable.GetFldValue<int>("LdPort", recIdx);
        oHm.LDBaseDN = MainTable.GetFldValue<string>("LdBaseDn", recIdx);
        oHm.LDBindDN = MainTable.GetFldValue<string>("LdBindDn", recIdx);
        oHm.LDPasswd = MainTable.GetFldValue<string>("LdPasswd", recIdx);
        oHm.LDUidFirst = MainTable.GetFldValue<int>("LDUidFirst", recIdx) != 0;
        oHm.LDLoginNameProp = MainTable.GetFldValue<string>("LDLoginNameProp", recIdx);
        oHm.LDFilter = MainTable.GetFldValue<string>("LDFilter", recIdx);
        oHm.AttLimit = MainTable.GetFldValue<string>("AttLimit", recIdx);
        oHm.MenuStyle = (CESEnum_MenuStyle)MainTable.GetFldValue<int>("MenuStyle", recIdx);
        oHm.HideHead = MainTable.GetFldValue<int>("HideHead", recIdx) == 1;
        oHm.HideGridline = MainTable.GetFldValue<int>("HideGridline", recIdx) == 1;
        oHm.HideEditbox = MainTable.GetFldValue<int>("HideEditbox", recIdx) == 1;
        oHm.WorkSectionPromptStyle = MainTable.GetFldValue<string>("WorkSectionPromptStyle", recIdx);
        oHm.FillCaseOpenPrompt = MainTable.GetFldValue<int>("FillCaseOpenPrompt", recIdx) == 1;
        oHm.ExecRulePrompt = MainTable.GetFldValue<int>("ExecRulePrompt", recIdx) == 1;
        oHm.Security = MainTable.GetFldValue<int>("FillSecurity", recIdx) == 1;
        oHm.WfConExec = MainTable.GetFldValue<int>("WfConExec", recIdx) == 1;
        oHm.UseFingerPrint = MainTable.GetFldValue<int>("UseFingerPrint", recIdx) == 1;
        oHm.NFSEnable = MainTable.GetFldValue<int>("UseNfs", recIdx) == 1;
        oHm.SaveFileInNFS = MainTable.GetFldValue<int>("SaveFileInNfs", recIdx) == 1;
        oHm.NFSMenuEnable = MainTable.GetFldValue<int>("NfsMenuEnable", recIdx) == 1;

        oHm.SmsVerify = MainTable.GetFldValue<int>("SmsVerify", recIdx) == 1;
        oHm.SmsValidPeriod = MainTable.GetFldValue<int>("SmsValidPeriod", recIdx);

        oHm.EnableWebApi = MainTable.GetFldValue<int>("EnableWebApi", recIdx) == 1;
        oHm.WebApiAppKey = MainTable.GetFldValue<string>("WebApiAppKey", recIdx);
        // An empty stored key is replaced by a newly generated CreateAppKey value in the returned
        // object only; the new key reaches the database only if this object is saved later.
        if (oHm.WebApiAppKey == "")
        {
            oHm.WebApiAppKey = oHm.CreateAppKey();
        }
        oHm.WebApiAppSecret = MainTable.GetFldValue<string>("WebApiAppSecret", recIdx);
        oHm.WebApiAllowObjIds = MainTable.GetFldValue<string>("WebApiAllowObjIds", recIdx);
        oHm.WebApiToken = MainTable.GetFldValue<string>("WebApiToken", recIdx);
        oHm.WebApiTokenExpDate = MainTable.GetFldValue<DateTime>("WebApiTokenExpDate", recIdx);
        oHm.WebApiNames = MainTable.GetFldValue<string>("WebApiNames", recIdx);

        #region UiOption
        // The ESUiOption is attached to oHm before it is filled. HasAppTitle and the items after
        // it are set on oHm again, not on oOpt.
        ESUiOption oOpt = new ESUiOption();
        oHm.UiOption = oOpt;
        oOpt.PrimaryTitle = MainTable.GetFldValue<string>("PrimaryTitle", recIdx);
        oOpt.PrimaryContentType = (CESEnum_UserContentType)MainTable.GetFldValue<int>("PrimaryContentType", recIdx);
        oOpt.PrimaryContent = MainTable.GetFldValue<int>("PrimaryContent", recIdx);
        oOpt.AdminDisplayAssistant = MainTable.GetFldValue<int>("DisplayAssistant", recIdx) == 1;
        oOpt.AssistantTitle = MainTable.GetFldValue<string>("AssistantTitle", recIdx);
        oOpt.AssistantContentType = (CESEnum_UserContentType)MainTable.GetFldValue<int>("AssistantContentType", recIdx);
        oOpt.AssistantContent = MainTable.GetFldValue<int>("AssistantContent", recIdx);

        oOpt.ShowRecentUse = MainTable.GetFldValue<int>("ShowRecentUse", recIdx) == 1;
        oOpt.RecentUseNum = MainTable.GetFldValue<int>("RecentUseNum", recIdx);
        oOpt.ShowTodo = MainTable.GetFldValue<int>("ShowTodo", recIdx) == 1;
        oOpt.ShowDoing = MainTable.GetFldValue<int>("ShowDoing", recIdx) == 1;
        oOpt.ShowDoneWi = (CESEnum_ShowDoneWi)MainTable.GetFldValue<int>("ShowDoneWi", recIdx);
        oOpt.TodoOrderBy = MainTable.GetFldValue<int>("TodoOrderBy", recIdx);
        oOpt.TodoOrd = MainTable.GetFldValue<int>("TodoOrd", recIdx);
        oOpt.WiDateNum = MainTable.GetFldValue<int>("WiDateNum", recIdx);
        oOpt.WiDateUnit = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("WiDateUnit", recIdx);
        oOpt.MultiPage = MainTable.GetFldValue<int>("MultiPage", recIdx) == 1;
        oOpt.PageSize = MainTable.GetFldValue<int>("PageSize", recIdx);
        oOpt.ShowOffLineFillIn = MainTable.GetFldValue<int>("ShowOffLineFillIn", recIdx);
        oOpt.MbFirstPage = (CESEnum_MbFirstPage)MainTable.GetFldValue<int>("MbFirstPage", recIdx);
        oOpt.UseDateObj = MainTable.GetFldValue<int>("UseDateObj", recIdx) == 1;
        oOpt.UseTreeObj = MainTable.GetFldValue<int>("UseTreeObj", recIdx) == 1;
        oOpt.UsePicObj = MainTable.GetFldValue<int>("UsePicObj", recIdx) == 1;
        oOpt.GridStyle = MainTable.GetFldValue<string>("GridStyle", recIdx);
        // GetFldSource gives the source of the image column. DirLogoPath is overwritten only when
        // that text is non-empty; otherwise it keeps whatever ESUiOption starts with.
        string strPath = MainTable.GetFldSource("DirLogoImgData", recIdx).ToString();
        if (!string.IsNullOrEmpty(strPath))
        {
            oOpt.DirLogoPath = strPath;
        }
        oOpt.CloseBookAutoRefresh = MainTable.GetFldValue<int>("CloseBookAutoRefresh", recIdx) == 1;
        oOpt.DftBanner = MainTable.GetFldValue<int>("DftBanner", recIdx);
        oOpt.DftRtId = MainTable.GetFldValue<string>("DftRtId", recIdx);
        oOpt.SynLogin = MainTable.GetFldValue<int>("SynLogin", recIdx) == 1;
        oOpt.ExitOnNewLogin = MainTable.GetFldValue<int>("ExitOnNewLogin", recIdx) == 1;
        oHm.HasAppTitle = MainTable.GetFldValue<int>("CustomAppTitle", recIdx) == 1;

        oHm.AppTitle = MainTable.GetFldValue<string>("AppTitle", recIdx);
        oHm.AppWindowCaption = MainTable.GetFldValue<string>("AppWindowCaption", recIdx);
        // Unlike DirLogoPath, AppBackgroundImage takes the source text even when that text is
        // empty.
        oHm.AppBackgroundImage = MainTable.GetFldSource("AppBackgroundImage", recIdx).ToString();
        oHm.DirectSql = MainTable.GetFldValue<int>("DirectSql", recIdx) == 1;
        oHm.UseSms = MainTable.GetFldValue<int>("UseSms") == 1;
        oHm.UseSmtp = MainTable.GetFldValue<int>("UseSmtp") == 1;
        oHm.UseOtpAuth = MainTable.GetFldValue<int>("UseOtpAuth") == 1;
        oHm.MultiPwd = MainTable.GetFldValue<int>("MultiPwd") == 1;
        oHm.RegUserEnabled = MainTable.GetFldValue<int>("RegUserEnabled") == 1;
        oHm.ResetPwd = MainTable.GetFldValue<int>("ResetPwd") == 1;
        oHm.ConsolidatedAccount = MainTable.GetFldValue<int>("ConsolidatedAccount") == 1;
        oHm.MaintainUser = MainTable.GetFldValue<int>("MaintainUser") == 1;
        oHm.AdminCantViewLog = MainTable.GetFldValue<int>("AdminCantViewLog") == 1;
        oHm.AdminCantDelLog = MainTable.GetFldValue<int>("AdminCantDelLog") == 1;
        oHm.EnableUserAutoTask = MainTable.GetFldValue<int>("EnableUserAutoTask") == 1;
        oHm.TmpFirst = MainTable.GetFldValue<int>("TmpFirst") == 1;
        oHm.TodoShowTmpClass = MainTable.GetFldValue<int>("TodoShowTmpClass") == 1;
        oHm.UseBI = MainTable.GetFldValue<int>("UseBI", recIdx) != 0;
        oHm.BIUrl = MainTable.GetFldValue<string>("BIUrl", recIdx);
        oHm.WebSetting = MainTable.GetFldValue<string>("WebSetting", recIdx);
        oHm.UseNotice = MainTable.GetFldValue<int>("UseNotice", recIdx) == 1 ;
        oHm.TencentCloudId = MainTable.GetFldValue<string>("TencentCloudSecretId", recIdx);
        oHm.TencentCloudKey = MainTable.GetFldValue<string>("TencentCloudSecretKey", recIdx);
        oHm.UseSync = MainTable.GetFldValue<int>("UseSync", recIdx) != 0;
        oHm.SyncRole = (CESEnum_SyncRole)MainTable.GetFldValue<int>("SyncRole", recIdx);
        oHm.WaterMarkingUseforWeb = MainTable.GetFldValue<int>("WaterMarkingUseforWeb", recIdx) != 0;
        oHm.SmsLogin = MainTable.GetFldValue<int>("SmsLogin") == 1;
        //开始检查特征码
        if (m_oConnState.loginInfo.feature <= 0)
        {
            // When feature is zero or less and checkFeature is true, UseFingerPrint, UseBI,
            // UseSms, UseSmtp and NFSEnable are forced to false. For example, feature 0 clears all
            // five, while feature 3 keeps the stored values. Passing checkFeature false returns
            // the stored values whatever the feature is.
            if (checkFeature)
            {
                oHm.UseFingerPrint = false;
                oHm.UseBI = false;
                oHm.UseSms = false;
                oHm.UseSmtp = false;
                oHm.NFSEnable = false;
            }
        }
        #endregion

        return oHm;
    }

    /// <summary>
    /// Base-class hook: loads record 0 into the shared m_oHm, with the feature check on by default.
    /// </summary>
    protected override void GetBO_()
    {
        m_oHm = GetBO_(0);
    }

    /// <summary>
    /// Copies every mapped property of b, including its UiOption, into pending values for MainTable
    /// row recIdx and for the ES_GlobalSafe row; it writes nothing to the database itself.
    /// b.UiOption must not be null, because its properties are read directly. AcctMonthType,
    /// ShowDoneWi, WiDateUnit and MbFirstPage are cast to int. MenuStyle, PrimaryContentType and
    /// AssistantContentType are passed as enum values.
    /// </summary>
    void InsertBO_(ESHome b, int recIdx = 0)
    {
        // Pending values are cleared first, and each column below is then set from b.
        ClearValues();
        //原则：除了有默认值则用值
        #region MainTable
        MainTable.SetFldValue("Id", 1, (object)1);
        // UpdTime is stamped with the current time on every write; b.UpdTime is not used here.
        MainTable.SetFldValueCurrentTime("UpdTime", recIdx);
        MainTable.SetFldValue("CompanyName", b.CompanyName, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("Address", b.Address, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("Zip", b.Zip, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("Tel", b.Tel, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("Fax", b.Fax, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("Email", b.Email, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WebUrl", b.WebUrl, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("BankName", b.BankName, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("BankAccount", b.BankAccount, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("TaxNo", b.TaxNo, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("JPerson", b.JPerson, recIdx, false, null, Enum_FldValueState.normal, true);

        // AcctMonthType goes back as an int, matching the cast in GetBO_.
        MainTable.SetFldValue("AcctMonth_Type", (int)b.AcctMonthType, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("AcctMonth", b.AcctMonth, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("AcctDay", b.AcctDay, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("AcctTime", b.AcctTime, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("DBName", b.DBName, recIdx, false, null, Enum_FldValueState.normal, true);

        // The ?: 1 : 0 pattern stores each bool as 1 or 0, which both the == 1 and the != 0 tests
        // in GetBO_ read back unchanged.
        MainTable.SetFldValue("DomainUser", b.DomainUser == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("RoleGrp", b.AllowRoleGrp == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("AllowOuter", b.AllowOuter == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("LdEnable", b.LDEnable == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("LdHost", b.LDHost, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("LdPort", b.LDPort, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("LdBaseDn", b.LDBaseDN, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("LdBindDn", b.LDBindDN, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("LdPasswd", b.LDPasswd, recIdx, false, null, Enum_FldValueState.normal, false);
        MainTable.SetFldValue("LDUidFirst", b.LDUidFirst == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("LDLoginNameProp", b.LDLoginNameProp, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("LDFilter", b.LDFilter, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("AttLimit", b.AttLimit, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("MenuStyle", b.MenuStyle, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("HideHead", b.HideHead == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("HideGridline", b.HideGridline == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("HideEditbox", b.HideEditbox == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WorkSectionPromptStyle", b.WorkSectionPromptStyle, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("FillCaseOpenPrompt", b.FillCaseOpenPrompt == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("ExecRulePrompt", b.ExecRulePrompt == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("FillSecurity", b.Security == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WfConExec", b.WfConExec == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("AppTitle", b.AppTitle, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("AppWindowCaption", b.AppWindowCaption, recIdx, false, null, Enum_FldValueState.normal, true);

        MainTable.SetFldValue("UseFingerPrint", b.UseFingerPrint == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("UseNfs", b.NFSEnable == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("SaveFileInNfs", b.SaveFileInNFS == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("NfsMenuEnable", b.NFSMenuEnable == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);

        MainTable.SetFldValue("SmsVerify", b.SmsVerify == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("SmsValidPeriod", b.SmsValidPeriod, recIdx, false, null, Enum_FldValueState.normal, true);

        MainTable.SetFldValue("WaterMarkingUseforWeb", b.WaterMarkingUseforWeb == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("EnableWebApi", b.EnableWebApi == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WebApiAppKey", b.WebApiAppKey, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WebApiAppSecret", b.WebApiAppSecret, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WebApiAllowObjIds", b.WebApiAllowObjIds, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WebApiToken", b.WebApiToken, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WebApiTokenExpDate", b.WebApiTokenExpDate, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WebApiNames", b.WebApiNames, recIdx, false, null, Enum_FldValueState.normal, true);
        #endregion

        #region UiOption
        // oUi is the same ESUiOption instance that b holds; this method only reads from it.
        ESUiOption oUi = b.UiOption;
        MainTable.SetFldValue("PrimaryTitle", oUi.PrimaryTitle, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("PrimaryContentType", oUi.PrimaryContentType, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("PrimaryContent", oUi.PrimaryContent, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("DisplayAssistant", oUi.AdminDisplayAssistant == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("AssistantTitle", oUi.AssistantTitle, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("AssistantContentType",oUi.AssistantContentType, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("AssistantContent", oUi.AssistantContent, recIdx, false, null, Enum_FldValueState.normal, true);

        MainTable.SetFldValue("CustomAppTitle", b.HasAppTitle == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        // Image columns get an empty value and their path in the fifth argument, which mirrors the
        // GetFldSource read in GetBO_.
        MainTable.SetFldValue("AppBackgroundImage", "", recIdx, false, b.AppBackgroundImage, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("TodoOrderBy", oUi.TodoOrderBy, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("TodoOrd", oUi.TodoOrd, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("MultiPage", oUi.MultiPage == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("PageSize", oUi.PageSize, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("ShowDoneWi", (int)oUi.ShowDoneWi, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WiDateUnit", (int)oUi.WiDateUnit, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WiDateNum", oUi.WiDateNum, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("ShowRecentUse", oUi.ShowRecentUse == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("RecentUseNum", oUi.RecentUseNum, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("ShowTodo", oUi.ShowTodo == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("ShowDoing", oUi.ShowDoing == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("ShowOffLineFillIn", oUi.ShowOffLineFillIn, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("MbFirstPage", (int)oUi.MbFirstPage, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("UseDateObj", oUi.UseDateObj == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("UseTreeObj", oUi.UseTreeObj == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("UsePicObj", oUi.UsePicObj == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("GridStyle", oUi.GridStyle, recIdx, false, null, Enum_FldValueState.normal, true);
        // DirLogoPath is passed the same way as AppBackgroundImage above, as the source of an
        // Image column.
        MainTable.SetFldValue("DirLogoImgData", "", recIdx, false, oUi.DirLogoPath, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("CloseBookAutoRefresh", oUi.CloseBookAutoRefresh == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("DftBanner", oUi.DftBanner, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("DftRtId", oUi.DftRtId, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("SynLogin", oUi.SynLogin == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("ExitOnNewLogin", oUi.ExitOnNewLogin == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);

        MainTable.SetFldValue("EnableUserAutoTask", b.EnableUserAutoTask == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("TmpFirst", b.TmpFirst == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("TodoShowTmpClass", b.TodoShowTmpClass == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("UseBI", b.UseBI == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("BIUrl", b.BIUrl, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WebSetting", b.WebSetting, recIdx, false, null, Enum_FldValueState.normal, true);
        
        MainTable.SetFldValue("UseNotice", b.UseNotice , recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("TencentCloudSecretId", b.TencentCloudId, recIdx, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("TencentCloudSecretKey", b.TencentCloudKey, recIdx, false, null, Enum_FldValueState.normal, true);
        // The sub-table row gets Id 1, the same key as the main row, which the foreign key
        // registered in Init_ uses to link the two.
        BOTable safeTbl = SubTable("ES_GlobalSafe");
        safeTbl.SetFldValue("Id", 1, (object)1);
        safeTbl.SetFldValue("DirectSql", b.DirectSql == true ? 1 : 0, recIdx, false, null, Enum_FldValueState.normal, true);
        #endregion
    }

    /// <summary>
    /// Base-class hook: pushes the shared m_oHm into row 0 of the tables, so callers must assign
    /// m_oHm first.
    /// </summary>
    protected override void SetBO_()
    {
        InsertBO_(m_oHm, 0);
    }
    #endregion

    /// <summary>
    /// Shared object: Save, SetBatchOption and SaveGlobal assign it, SetBO_ reads it, and the
    /// GetBO_ override fills it. GetOne does not change it.
    /// </summary>
    ESHome m_oHm = new ESHome();

    //构造函数
    public ESHomeRepo()
    {
        // The schema must be registered before any load or save, so the constructor runs Init_
        // once for each instance.
        Init_(); 
    }

    /// <summary>
    /// Loads the record with Id 1 and returns it as a new ESHome, or null when the query fails or
    /// finds no row; checkFeature is passed on to GetBO_.
    /// </summary>
    public ESHome GetOne(bool checkFeature = true, bool byClient = false)
    {
        ClearErr();
        // The filter fixes the query to Id 1, the only key used for the home record anywhere in
        // this class.
        MainTable.SetFilter("Id", 1);
        string strFldNames = MainTable.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
        // With byClient set, WebSetting is removed from the comma-separated list of columns to
        // select.
        if (byClient)
        {
            Pubfunc.f_removeItemFromList("WebSetting", ref strFldNames);
        }
        // The base overload runs the query; when it returns false the error is already recorded
        // and this method only returns null.
        bool bOk = GetOne(false, "", strFldNames, true, false);//有可能不是由本bo引起的错误，所以要检查错误信息
        if (!bOk)
        {
            return null;
        }
        // A query that succeeds but returns zero rows is treated as an error: code 24609 with the
        // text AppId is recorded before returning null. Callers can tell this case from a failed
        // query only through the recorded error.
        if (MainTable.RecordNum == 0)
        {
            //如果没有找到记录
            SetErr(24609, "AppId");
            return null;
        }
        //得到数据
        ESHome m_oHm;
        // This local hides the field of the same name, so the shared m_oHm stays as it was; the
        // ESHome created here is replaced at once by the result of GetBO_.
        m_oHm = new ESHome();
        m_oHm = GetBO_(0, checkFeature);
        return m_oHm;
    }

    /// <summary>
    /// Writes the whole object x in one transaction: main and sub-table columns, the root
    /// department's name, optional copies of UI options into ES_UserOption, and a log entry.
    /// byClient removes WebSetting from the field list passed to Update. applyUiOption2AllUsers
    /// copies eight home-page fields, and gridStyle2AllUsers copies GridStyle. The result is
    /// whatever CommitTrans returns.
    /// </summary>
    public bool Save(ESHome x, bool applyUiOption2AllUsers = false, bool gridStyle2AllUsers = false, bool byClient = false)
    {
        // m_oHm must hold x before SetBO_ runs, because SetBO_ reads the field rather than taking
        // a parameter.
        m_oHm = x;
        SetBO_();
        bool bl = false;
        try
        {
            // bl is passed by reference to BeginTrans and CommitTrans and then handed to EndTrans
            // in the finally block. That block runs on every exit, including an exception from any
            // write below.
            BeginTrans(ref bl);
            string strFldNames = MainTable.FldNames(EnumFldPrefix.none, false, false, true, false, "", false, false , true, false , false, true);
            if (byClient)
            {
                Pubfunc.f_removeItemFromList("WebSetting", ref strFldNames);
            }
            // Update receives the explicit field list built above, so only those columns are
            // included in this update.
            Update(false, "", false, strFldNames);

            //修改根目录部门的底限名称，如果有的话
            BOTable deptTbl = new BOTable();
            // Only a non-empty CompanyName renames the department; when CompanyName is null or
            // empty, ES_Dept is left alone.
            if (!string.IsNullOrEmpty(x.CompanyName))
            {
                deptTbl.SetTableName("ES_Dept");
                deptTbl.AddField("DeptNo", ESDataTypes.NVarChar);
                deptTbl.AddField("DeptName", ESDataTypes.NVarChar);
                deptTbl.AddField("FullName", ESDataTypes.NVarChar);
                // The row is addressed by DeptNo _root: Update2DB uses DeptNo as the key and
                // writes only DeptName and FullName, both set to the company name. SaveGlobal does
                // the same for the _groot row.
                deptTbl.SetFldValue("DeptNo", "_root", "_root");
                deptTbl.SetFldValue("DeptName", x.CompanyName);
                deptTbl.SetFldValue("FullName", x.CompanyName);
                // JoinTrans attaches this standalone table to the repository's m_oDba, so its
                // write is part of the transaction begun above.
                deptTbl.JoinTrans(m_oDba);
                deptTbl.Update2DB(-1, "DeptNo", "DeptName,FullName");
            }

            #region global active
            // A fresh BOTable is used here for ES_UserOption. Each flag adds its own
            // columns and values before it is written.
            deptTbl = new BOTable();
            deptTbl.SetTableName("ES_UserOption");
            // With this flag set, eight UI columns are written at row 0 and Update2DB is called
            // with an empty key and an empty field list; the flag's name describes the result as
            // applying to all users.
            if (applyUiOption2AllUsers)
            {

                deptTbl.AddField("PrimaryTitle", ESDataTypes.NVarChar);
                deptTbl.AddField("PrimaryContentType", ESDataTypes.Int);
                deptTbl.AddField("PrimaryContent", ESDataTypes.Int);
                deptTbl.AddField("DisplayAssistant", ESDataTypes.Int);
                deptTbl.AddField("AssistantTitle", ESDataTypes.NVarChar);
                deptTbl.AddField("AssistantContentType", ESDataTypes.Int);
                deptTbl.AddField("AssistantContent", ESDataTypes.Int);
                deptTbl.AddField("ShowOffLineFillIn", ESDataTypes.Int);

                ESUiOption oOpt = x.UiOption;
                deptTbl.SetFldValue("PrimaryTitle", oOpt.PrimaryTitle, 0, false, null, Enum_FldValueState.normal, true);
                deptTbl.SetFldValue("PrimaryContentType", (int)oOpt.PrimaryContentType, 0, false, null, Enum_FldValueState.normal, true);
                deptTbl.SetFldValue("PrimaryContent", oOpt.PrimaryContent, 0, false, null, Enum_FldValueState.normal,true);
                deptTbl.SetFldValue("DisplayAssistant", oOpt.AdminDisplayAssistant == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal,true);
                deptTbl.SetFldValue("AssistantTitle", oOpt.AssistantTitle, 0, false, null, Enum_FldValueState.normal,true);
                deptTbl.SetFldValue("AssistantContentType", (int)oOpt.AssistantContentType, 0, false, null, Enum_FldValueState.normal,true);
                deptTbl.SetFldValue("AssistantContent", oOpt.AssistantContent, 0, false, null, Enum_FldValueState.normal,true);
                deptTbl.SetFldValue("ShowOffLineFillIn", oOpt.ShowOffLineFillIn, 0, false, null, Enum_FldValueState.normal, true);

                deptTbl.JoinTrans(m_oDba);
                deptTbl.Update2DB(-1, "", "");
            }
            // GridStyle is copied to ES_UserOption under its own flag, so it can be pushed without
            // the other UI options and the other way round.
            if (gridStyle2AllUsers)
            {
                deptTbl.SetTableName("ES_UserOption");
                deptTbl.AddField("GridStyle", ESDataTypes.NVarChar);
                deptTbl.SetFldValue("GridStyle", x.UiOption.GridStyle, 0, false, null, Enum_FldValueState.normal, true);
                deptTbl.JoinTrans(m_oDba);
                deptTbl.Update2DB(-1, "", "");
            }
            #endregion
            // The log entry uses message 55601 for both its title and its detail and is tagged as
            // a user operation from ExcelClient. It is written through m_oDba before the commit.
            ESLogItem logItem = new ESLogItem(GetErrMsg(55601), GetErrMsg(55601), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
            DBHelper.LogAction(logItem, m_oDba, m_oConnState);

            return CommitTrans(ref bl);
        }
        finally
        {
            EndTrans(bl);
        }

    }

    /// <summary>
    /// 批量设置
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool SetBatchOption(ESHome x)
    {
        m_oHm = x;
        SetBO_();
        bool bl = false;
        try
        {
            BeginTrans(ref bl);
            // These 21 columns must match the two tables below: 19 of them go to ES_UserOption,
            // and SynLogin and ExitOnNewLogin go to ES_User. A new batch option therefore has to
            // be added in all three places.
            string strFldNames = "TodoOrderBy,TodoOrd,MultiPage,PageSize,ShowDoneWi,WiDateUnit,WiDateNum,ShowRecentUse,ShowTodo,ShowDoing,ShowOffLineFillIn,MbFirstPage,UseDateObj,UseTreeObj,UsePicObj,RecentUseNum,CloseBookAutoRefresh,SynLogin,ExitOnNewLogin";
            strFldNames += ",DftBanner,DftRtId";
            // Update2DB with Id as the key writes just the listed columns of the home row.
            MainTable.Update2DB(-1, "Id",strFldNames);
            //Update()会有检查支持Oracle的功能 , exception thrown in TcpServerClass.AcceptCallback()

            BOTable deptTbl = new BOTable();
            // Values are placed at row 0 of a fresh table, and Update2DB is called with no key and
            // no field list, as in the all-users branch of Save.
            deptTbl.SetTableName("ES_UserOption");
            deptTbl.AddField("TodoOrderBy", ESDataTypes.Int);
            deptTbl.AddField("TodoOrd", ESDataTypes.Int);
            deptTbl.AddField("MultiPage", ESDataTypes.Int);
            deptTbl.AddField("PageSize", ESDataTypes.Int);
            deptTbl.AddField("ShowDoneWi", ESDataTypes.Int);
            deptTbl.AddField("WiDateUnit", ESDataTypes.Int);
            deptTbl.AddField("WiDateNum", ESDataTypes.Int);
            deptTbl.AddField("ShowRecentUse", ESDataTypes.Int);
            deptTbl.AddField("RecentUseNum", ESDataTypes.Int);
            deptTbl.AddField("ShowTodo", ESDataTypes.Int);
            deptTbl.AddField("ShowDoing", ESDataTypes.Int);
            deptTbl.AddField("ShowOffLineFillIn", ESDataTypes.Int);
            deptTbl.AddField("MbFirstPage", ESDataTypes.Int);
            deptTbl.AddField("UseDateObj", ESDataTypes.Int);
            deptTbl.AddField("UseTreeObj", ESDataTypes.Int);
            deptTbl.AddField("UsePicObj", ESDataTypes.Int);
            deptTbl.AddField("CloseBookAutoRefresh", ESDataTypes.Int);
            deptTbl.AddField("DftBanner", ESDataTypes.Int);
            deptTbl.AddField("DftRtId", ESDataTypes.NVarChar);
            ESUiOption oOpt = x.UiOption;
            deptTbl.SetFldValue("TodoOrderBy", oOpt.TodoOrderBy, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("TodoOrd", oOpt.TodoOrd, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("MultiPage", oOpt.MultiPage == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("PageSize", oOpt.PageSize, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("ShowDoneWi", (int)oOpt.ShowDoneWi, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("WiDateUnit", (int)oOpt.WiDateUnit, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("WiDateNum", oOpt.WiDateNum, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("ShowRecentUse", oOpt.ShowRecentUse == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("RecentUseNum", oOpt.RecentUseNum, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("ShowTodo", oOpt.ShowTodo == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("ShowDoing", oOpt.ShowDoing == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("ShowOffLineFillIn", oOpt.ShowOffLineFillIn, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("MbFirstPage", (int)oOpt.MbFirstPage, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("UseDateObj", oOpt.UseDateObj == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("UseTreeObj", oOpt.UseTreeObj == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("UsePicObj", oOpt.UsePicObj == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("CloseBookAutoRefresh", oOpt.CloseBookAutoRefresh == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("DftBanner", oOpt.DftBanner, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("DftRtId", oOpt.DftRtId, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.JoinTrans(m_oDba);
            deptTbl.Update2DB(-1, "", "");

            // A new BOTable replaces the previous one, so the ES_User write carries only these two
            // columns.
            deptTbl = new BOTable();
            deptTbl.SetTableName("ES_User");
            deptTbl.AddField("SynLogin", ESDataTypes.Int);
            deptTbl.AddField("ExitOnNewLogin", ESDataTypes.Int);
            deptTbl.SetFldValue("SynLogin", oOpt.SynLogin == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.SetFldValue("ExitOnNewLogin", oOpt.ExitOnNewLogin == true ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true);
            deptTbl.JoinTrans(m_oDba);
            deptTbl.Update2DB(-1, "", "");

            return CommitTrans(ref bl);
        }
        finally
        {
            EndTrans(bl);
        }
    }

    /// <summary>
    /// 2020.01.03:开启webapi权限时自动生产token
    /// </summary>
    /// <param name="token"></param>
    /// <param name="expDate"></param>
    /// <returns></returns>
    public bool UpdateToken(string token, DateTime expDate)
    {
        //执行
        ClearErr();
        // Pending values are cleared, the filter is set to Id 1, and Id plus the two token columns
        // are set. The update below then writes only the token and its expiry date, keyed by Id.
        ClearValues();
        MainTable.SetFilter("Id", 1);
        MainTable.SetFldValue("Id", 1, (object)1);
        MainTable.SetFldValue("WebApiToken", token, 0, false, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("WebApiTokenExpDate", expDate, 0, false, null,Enum_FldValueState.normal,true);
        bool bl = false;
        try
        {
            BeginTrans(ref bl);
            // Only these two columns are written; the rest of the home row keeps its stored
            // values.
            string fldNames = "WebApiToken,WebApiTokenExpDate";
            //Update()会有检查支持Oracle的功能
            MainTable.Update2DB(-1, "Id", fldNames);

            return CommitTrans(ref bl);
        }
        finally
        {
            EndTrans(bl);
        }
    }

    /// <summary>
    /// 专属于平台级
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool SaveGlobal(ESHome x)
    {
        // Platform-level save with the same SetBO_ preparation as Save. Here the main table is
        // written with Update2DB and empty key and field arguments, the department row is _groot
        // instead of _root, no user-option copies are made, and the log goes through a separate
        // ESSysLogRepo tagged AdminConsole.
        m_oHm = x;
        SetBO_();
        bool bl = false;
        try
        {
            BeginTrans(ref bl);
            // Unlike the Id-keyed Update2DB calls in SetBatchOption and UpdateToken, this call
            // passes empty key and field arguments.
            MainTable.Update2DB(-1, "", "");

            //修改根目录部门的底限名称，如果有的话
            BOTable deptTbl = new BOTable();
            if (!string.IsNullOrEmpty(x.CompanyName))
            {
                deptTbl.SetTableName("ES_Dept");
                deptTbl.AddField("DeptNo", ESDataTypes.NVarChar);
                deptTbl.AddField("DeptName", ESDataTypes.NVarChar);
                deptTbl.AddField("FullName", ESDataTypes.NVarChar);
                deptTbl.SetFldValue("DeptNo", "_groot", "_groot");
                deptTbl.SetFldValue("DeptName", x.CompanyName);
                deptTbl.SetFldValue("FullName", x.CompanyName);
                deptTbl.JoinTrans(m_oDba);
                deptTbl.Update2DB(-1, "DeptNo", "DeptName,FullName");
            }

            // The log entry is added through a new ESSysLogRepo connected with st, using the same
            // message 55601 that Save uses.
            ESSysLogRepo repo = new ESSysLogRepo();
            repo.Connect(st);
            repo.Add(new ESLogItem(GetErrMsg(55601), GetErrMsg(55601), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation, ""));

            return CommitTrans(ref bl);
        }
        finally
        {
            EndTrans(bl);
        }

    }

    /// <summary>
    /// 平台同步到应用
    /// </summary>
    /// <param name="glbHome"></param>
    /// <param name="db"></param>
    /// <returns></returns>
    public bool SyncGlobalToApp(ESHome glbHome,string db)
    {
        // Switches this repository's connection to database db, loads that app's home record,
        // copies the company and accounting fields from glbHome, saves, and switches back to
        // ESSystem.
        Connect(st, db);
        ESHome h = GetOne();
        // When the app's home record cannot be read, the connection is set back to ESSystem before
        // returning false, so later calls on this instance do not run against db.
        if (h == null)
        {
            Connect(st, "ESSystem");
            return false;
        }

        // Only company identity and accounting-period fields come from glbHome; every other
        // setting of the app's record, UI options included, stays as loaded by GetOne.
        h.AcctDay = glbHome.AcctDay;
        h.AcctMonth = glbHome.AcctMonth;
        h.AcctMonthType = glbHome.AcctMonthType;
        h.AcctTime = glbHome.AcctTime;
        h.Address = glbHome.Address;
        h.CompanyName = glbHome.CompanyName;
        h.BankAccount = glbHome.BankAccount;
        h.BankName = glbHome.BankName;
        h.Zip = glbHome.Zip;
        h.Tel = glbHome.Tel;
        h.Fax = glbHome.Fax;
        h.Email = glbHome.Email;
        h.WebUrl = glbHome.WebUrl;
        h.BankName = glbHome.BankName;
        h.TaxNo = glbHome.TaxNo;
        h.JPerson = glbHome.JPerson;
        h.WebUrl = glbHome.WebUrl;
        // Save runs with its default arguments: nothing is copied into ES_UserOption, and byClient
        // is false, so WebSetting stays in the updated columns.
        Save(h);
        //除错后要切回
        Connect(st, "ESSystem");
        return true;
    }
}
