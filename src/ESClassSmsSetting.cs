/*
 * Holds the single SMS modem configuration and moves it between a cESSmsSetting object and the
 * ES_SMSModem table. The UseSms and SmsLogin flags are kept on row Id 1 of ES_SysInfo.
 * ESSmsSettingRepo declares both tables in Init_, and GetOne filters on ModemName 1 and maps the
 * row into an object through GetSbuSetusot. Save writes an object back through SetFldValue inside
 * a transaction, choosing insert or update from the object's state, then marks it stored and logs
 * the action through a second repo. MakeSmsTxt reads the same settings to build the text of a
 * plain verification SMS.
 */
using System;
using System.Xml;
using ObraVan;

public class cESSmsSetting : BOItem
{
    /// <summary>
    /// Every string starts as empty rather than null and ModemType starts as isGSM; SmsLogin is not
    /// set here and keeps the bool default of false.
    /// </summary>
    public cESSmsSetting()
    {
        ModemName = "";
        OldModemName = "";
        CommPort = 0;
        Settings = "";
        HandShaking = 0;
        SmsCCode = "";
        MaxLen = 0;
        IfUse = false;
        Interval = 0;
        RegionCode = "";
        KeepTime = 0;
        KeepTimeUnit = 0;
        TimeSpace = 0;
        MaxNum = 0;
        ModemType = CESEnum_ModemType.isGSM;
        SmsSenderType = 0;
        SendSmsToUrl = "";
        SuccessFlag = "";
        EncodeUrl = false;
        PlatformInfo = "";
    }

    public string ModemName { get; set; }
    /// <summary>
    /// Holds the name the row was last loaded or saved with; Save treats a non-empty value as a
    /// stored row, and SetFldValue passes it alongside the current name.
    /// </summary>
    internal string OldModemName { get; set; }
    public int CommPort { get; set; }
    public string Settings { get; set; }
    public int HandShaking { get; set; }
    public string SmsCCode { get; set; }
    public int MaxLen { get; set; }
    public bool IfUse { get; set; }
    public int Interval { get; set; }
    public string RegionCode { get; set; }
    public int KeepTime { get; set; }
    public int KeepTimeUnit { get; set; }
    public int TimeSpace { get; set; }
    public int MaxNum { get; set; }
    public CESEnum_ModemType ModemType { get; set; }
    public int SmsSenderType { get; set; }
    public string SendSmsToUrl { get; set; }
    public string SuccessFlag { get; set; }
    public bool EncodeUrl { get; set; }
    public string PlatformInfo { get; set; }
    public bool SmsLogin { get; set; }

    /// <summary>
    /// Called by Save after a commit: copying ModemName into OldModemName and setting ExistsInDB
    /// sends the next Save of the same object down the update path instead of inserting again.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
        OldModemName = ModemName;
        ExistsInDB = true;
    }
}

// Repo
public class ESSmsSettingRepo : BOSet
{
    /// <summary>
    /// Separate repo for the system log; Connect points it at ESSystem along with this repo, and
    /// Save adds its log entry through it.
    /// </summary>
    ESSysLogRepo _log = new ESSysLogRepo();
    public ESSmsSettingRepo()
    {
        Init_();
    }

    /// <summary>
    /// Registers the ES_SMSModem columns with their types and string lengths, plus the ES_SysInfo
    /// sub-table columns. IfUse and EncodeUrl are declared as dtInt columns and converted to and
    /// from 0/1 in GetSbuSetusot and SetFldValue; ModemType is also stored as an int.
    /// </summary>
    protected override void Init_()
    {
        this.SetMainTable("ES_SMSModem");


        this.AddFldInMain("ModemName", ObraVan.ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        this.AddFldInMain("CommPort", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("Settings", ObraVan.ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        this.AddFldInMain("HandShaking", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("SmsCCode", ObraVan.ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        this.AddFldInMain("MaxLen", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("IfUse", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("Interval", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("RegionCode", ObraVan.ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        this.AddFldInMain("KeepTime", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("KeepTimeUnit", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("TimeSpace", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("MaxNum", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("ModemType", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        this.AddFldInMain("SmsSenderType", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("SendSmsToUrl", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        this.AddFldInMain("SuccessFlag", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        this.AddFldInMain("EncodeUrl", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("PlatformInfo", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);

        // Only the ES_SysInfo row with Id 1 is read and written here, for its UseSms and SmsLogin
        // flags.
        this.AddSubTable("ES_SysInfo");
        this.AddFldInSub("ES_SysInfo", "Id", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SysInfo", "UseSms", ObraVan.ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SysInfo", "SmsLogin", ObraVan.ESDataTypes.dtInt, "");
        this.AddFldInSub("ES_SysInfo", "UpdTime", ObraVan.ESDataTypes.dtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Connects this repo and the log repo with the same connection state, both to ESSystem.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "ESSystem", "");
        _log.Connect(st, "ESSystem", "");
    }

    #region ########## base methods ##########
    /// <summary>
    /// Builds an object from row rowNo of the main table, which the caller has already loaded, and
    /// marks it ExistsInDB with OldModemName equal to the loaded name. Stored ints map to bools in
    /// two ways: IfUse and EncodeUrl are true for any non-zero value, while SmsLogin is true only
    /// for exactly 1. A stored 2 therefore gives IfUse true but SmsLogin false.
    /// </summary>
    private cESSmsSetting GetSbuSetusot(int rowNo = 0)
    {
        cESSmsSetting m = new cESSmsSetting();
        m.ExistsInDB = true;
        m.ModemName = this.MainTable.GetFldValue<string>("ModemName", rowNo);
        m.OldModemName = m.ModemName;
        m.CommPort = this.MainTable.GetFldValue<int>("CommPort", rowNo);
        m.Settings = this.MainTable.GetFldValue<string>("Settings", rowNo);
        m.HandShaking = this.MainTable.GetFldValue<int>("HandShaking", rowNo);
        m.SmsCCode = this.MainTable.GetFldValue<string>("SmsCCode", rowNo);
        m.MaxLen = this.MainTable.GetFldValue<int>("MaxLen", rowNo);
        m.IfUse = this.MainTable.GetFldValue<int>("IfUse", rowNo)==0?false:true;
        m.Interval = this.MainTable.GetFldValue<int>("Interval", rowNo);
        m.RegionCode = this.MainTable.GetFldValue<string>("RegionCode", rowNo);
        m.KeepTime = this.MainTable.GetFldValue<int>("KeepTime", rowNo);

        m.KeepTimeUnit = this.MainTable.GetFldValue<int>("KeepTimeUnit", rowNo);
        m.TimeSpace = this.MainTable.GetFldValue<int>("TimeSpace", rowNo);
        
        m.MaxNum = this.MainTable.GetFldValue<int>("MaxNum", rowNo);
        m.ModemType = (CESEnum_ModemType)this.MainTable.GetFldValue<int>("ModemType", rowNo);

        m.SmsSenderType = MainTable.GetFldValue<int>("SmsSenderType", rowNo);
        m.SendSmsToUrl = MainTable.GetFldValue<string>("SendSmsToUrl", rowNo);
        m.SuccessFlag = MainTable.GetFldValue<string>("SuccessFlag", rowNo);
        m.EncodeUrl = MainTable.GetFldValue<int>("EncodeUrl", rowNo)==0?false:true;
        m.PlatformInfo = MainTable.GetFldValue<string>("PlatformInfo", rowNo);

        // SmsLogin comes from a separate query on ES_SysInfo filtered to Id 1 that fetches only
        // that column; its first row is read.
        BOTable t = this.SubTable("ES_SysInfo");
        t.SetFilter("Id", 1, "=");
        t.GetOne("SmsLogin");
        m.SmsLogin = t.GetFldValue<int>("SmsLogin", 0) == 1;

        return m;
    }

    /// <summary>
    /// The reverse of GetSbuSetusot: copies an object into row rowNo of the main table and into row
    /// 0 of ES_SysInfo.
    /// </summary>
    private void SetFldValue(cESSmsSetting m, int rowNo = 0)
    {
        // The old name is passed together with the new one for the ModemName column.
        this.MainTable.SetFldValue("ModemName", m.ModemName, m.OldModemName, rowNo);
        this.MainTable.SetFldValue("CommPort", m.CommPort, rowNo);
        this.MainTable.SetFldValue("Settings", m.Settings, rowNo);
        this.MainTable.SetFldValue("HandShaking", m.HandShaking, rowNo);
        this.MainTable.SetFldValue("SmsCCode", m.SmsCCode, rowNo);
        this.MainTable.SetFldValue("MaxLen", m.MaxLen, rowNo);
        this.MainTable.SetFldValue("IfUse", m.IfUse?1:0, rowNo);
        this.MainTable.SetFldValue("Interval", m.Interval, rowNo);
        this.MainTable.SetFldValue("RegionCode", m.RegionCode, rowNo);
        this.MainTable.SetFldValue("KeepTime", m.KeepTime, rowNo);

        this.MainTable.SetFldValue("KeepTimeUnit", m.KeepTimeUnit, rowNo);
        this.MainTable.SetFldValue("TimeSpace", m.TimeSpace, rowNo);

        this.MainTable.SetFldValue("MaxNum", m.MaxNum, rowNo);
        this.MainTable.SetFldValue("ModemType", m.ModemType, rowNo);
        this.MainTable.SetFldValue("SmsSenderType", m.SmsSenderType, rowNo);
        this.MainTable.SetFldValue("SendSmsToUrl", m.SendSmsToUrl, rowNo);
        this.MainTable.SetFldValue("SuccessFlag", m.SuccessFlag, rowNo);
        this.MainTable.SetFldValue("EncodeUrl", m.EncodeUrl?1:0, rowNo);
        this.MainTable.SetFldValue("PlatformInfo", m.PlatformInfo, rowNo);

        BOTable t = this.SubTable("ES_SysInfo");
        // UseSms mirrors IfUse, so the enabled flag is stored twice: in ES_SMSModem and in
        // ES_SysInfo row Id 1.
        t.SetFldValue("Id", 1, 1, 0);
        t.SetFldValue("UseSms", m.IfUse ? 1 : 0, 0);
        t.SetFldValue("SmsLogin", m.SmsLogin ? 1 : 0, 0);
    }
    #endregion

    #region ########## ESSmsSetting -> Excel 记录===============================================
    /// <summary>
    /// Returns the stored settings, or a fresh default object when no row has ModemName 1. Returns
    /// null after recording the error through SetErr if the query fails. A default object has an
    /// empty OldModemName, so Save takes the insert path for it unless ExistsInDB is set.
    /// </summary>
    public cESSmsSetting GetOne()
    {
        try
        {
            // Clearing earlier values and filters first keeps a previous call's filter from
            // narrowing this query.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ModemName", 1, "=");
            bool f = this.MainTable.GetOne();
            if (!f)
            {
                this.ThrowError(MainTable.ErrInfo);
            }
            if (MainTable.RecordNum == 0)
            {
                cESSmsSetting m = new cESSmsSetting();
                return m;
            }

            return GetSbuSetusot(0);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSmsSettingRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }

    }

    /// <summary>
    /// Only type 0 is handled; any other type, like any exception, records an error and returns an
    /// empty string. When SmsSenderType is 0 or PlatformInfo is empty, message 21213 is filled with
    /// sign, verCode and validPeriod. Otherwise PlatformInfo is parsed as XML, and the root's
    /// platformId attribute (read with a default argument of 0) picks message 21233 with verCode
    /// and appName for 6, or message 21232 with verCode and validPeriod for any other value.
    /// </summary>
    public string MakeSmsTxt(int type, string sign, string verCode, int validPeriod, string appName)  // sign 是短信签名; validPeriod 验证码满足的时间
    {
        string smsTxt = "";
        try
        {
            cESSmsSetting setting = GetOne();

            //如果是普通短信
            if (type == 0)
            {
                if(setting.SmsSenderType==0||string.IsNullOrEmpty(setting.PlatformInfo))
                    smsTxt = GetErrMsg2(21213, new string[] { sign, verCode, validPeriod.ToString() });
                else
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, external resources referenced by the XML are not fetched
                    // while loading.
                    doc.XmlResolver = null;
                    doc.LoadXml(setting.PlatformInfo);

                    XmlElement root = (XmlElement)doc.SelectSingleNode("root");
                    int platformId = Pubfunc.getNodeAttr(root, "platformId", 0);
                    if(platformId==6)
                        smsTxt = GetErrMsg2(21233, new string[] { verCode, appName });
                    else
                        smsTxt = GetErrMsg2(21232, new string[] { verCode, validPeriod.ToString() });
                }                
            }
            else
            {
                throw new Exception("unknow type");
            }
        }
        catch (Exception ex)
        {
            SetErr("Error in MakeSmsTxt:" + ex.Message, CESEnum_ErrType.Customed);
            smsTxt = "";
        }

        return smsTxt;
    }

    /// <summary>
    /// Writes one settings object inside a transaction. localTrans is shared by reference between
    /// BeginTrans, CommitTrans and EndTrans, and EndTrans runs in finally on every exit path.
    /// Returns false when the commit fails or any step throws, recording the message through
    /// SetErr.
    /// </summary>
    public bool Save(cESSmsSetting smsSetting) // 针对一条记录的保存
    {
        bool localTrans = false;
        try
        {
            this.ClearValuesAndFilter();

            this.BeginTrans(ref localTrans);
            // An object counts as stored if ExistsInDB is set or it carries an OldModemName;
            // otherwise it is inserted.
            if (smsSetting.ExistsInDB || !string.IsNullOrEmpty(smsSetting.OldModemName))
                _saveOne(smsSetting);
            else
                _insertOne(smsSetting);


            if (!this.CommitTrans(ref localTrans))
            {
                return false;
            }
            // Only reached after a successful commit, so a failed save leaves the object's state
            // unchanged and a retry takes the same path.
            smsSetting.__n517a53d11601961337305597();

            // Both text arguments of the log entry come from message 36607.
            ESLogItem log = new ESLogItem(GetErrMsg2(36607, ""), GetErrMsg2(36607, ""), CESEnum_AppNo.ExcelClient,
                 CESEnum_LogType.UserOperation);
            _log.Add(log);

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSmsSettingRepo.Save:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(localTrans);
        }
    }

    private void _insertOne(cESSmsSetting smsSetting)
    {
        // The single row is always keyed by ModemName 1, the value GetOne filters on, overwriting
        // any name the caller set.
        smsSetting.ModemName = "1";
        this.SetFldValue(smsSetting);
        if (!this.MainTable.Add2DB(-1, "", true, -1, false, true))
        {
            this.ThrowError(this.MainTable.ErrInfo);
        }
        BOTable t = this.SubTable("ES_SysInfo");
        // ES_SysInfo is written with the same Update2DB call as in _saveOne, keyed on Id and
        // limited to UseSms and SmsLogin.
        if (!t.Update2DB(-1, "Id", "UseSms,SmsLogin"))
        {
            this.ThrowError(t.ErrInfo);
        }
    }

    /// <summary>
    /// Updates the main row, then the ES_SysInfo flags; any failure throws so that Save can record
    /// it and end the transaction.
    /// </summary>
    private void _saveOne(cESSmsSetting smsSetting)
    {
        this.SetFldValue(smsSetting);
        if (!this.MainTable.Update2DB())
        {
            this.ThrowError(this.MainTable.ErrInfo);
        }

        BOTable t = this.SubTable("ES_SysInfo");
        if (!t.Update2DB(-1, "Id", "UseSms,SmsLogin"))
        {
            this.ThrowError(t.ErrInfo);
        }
    }
    #endregion
}

/// <summary>
/// Plain holder of SMTP values; nothing in this file reads or writes it.
/// </summary>
public class ESSmtpSetting
{
    public bool UseSmtp;
    public string SmtpServer = "";
    public int SmtpPort;
    public int SmtpAuth;
    public string EmailAccount = "";
    public string EmailAddress = "";
    public string EmailPassword = "";
    public string NickName = "";
    public bool UseSSL;
    public int SmtpMaxNum;
}
