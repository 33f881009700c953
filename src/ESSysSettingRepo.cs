/*
 * Reads and writes the single system-settings row with Id 1 in table ES_SysInfo of the ESSystem
 * database, plus its child rows in ES_SysOpInterval. Init_ declares the column layout on the BOSet
 * base. Each public getter clears state, filters on Id = 1, loads a chosen column list with
 * GetOne, and maps the loaded record into a settings object through a private Read helper. Each
 * setter opens a transaction, fills fields with a Write helper that stamps Id = 1, and pushes only
 * the named columns with Update2DB keyed on Id; several setters also add an operation-log entry
 * before committing. Base-table failures become exceptions via ThrowError, which are caught,
 * recorded with SetErr, and returned as null, false or -1.
 */
using ObraVan;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using System.IO;
public class ESSysSettingRepo:BOSet
{
    /// <summary>
    /// Exact number of ES_SysOpInterval rows that GetSysOpInteval accepts. A result with fewer or
    /// more rows is reported as an error and returns null.
    /// </summary>
    const int m_Cnt = 6;
    /// <summary>
    /// Key that SetPwd and ForgotPwd pass to EncryptSM4 when they store the hashed system password
    /// in SysPwd.
    /// </summary>
    const string m_PwdKey = "<SM4_KEY>";

    /// <summary>
    /// Log repository that Connect binds to the same connection state. SetSmtp, SetIm, SetShareDoc,
    /// SetPwd and ForgotPwd add their operation entries through it. SaveSysOpInteval creates its
    /// own instance instead.
    /// </summary>
    ESSysLogRepo logRepo = new ESSysLogRepo();

    public ESSysSettingRepo()
    {
        // The table layout must exist before Connect or any query runs, so it is built here at
        // construction.
        Init_();
    }
    /// <summary>
    /// The base connection always targets the ESSystem database. This method does not forward
    /// otherDB or localDbKey to either connection.
    /// </summary>
    public void Connect(CESTypeConnState st,string otherDB = "", string localDbKey = "")
    {
        base.Connect(st,"ESSystem", "");
        // The log repository gets the same connection state and an empty database name, so its
        // writes go through the same session as this repository's updates.
        logRepo.Connect(st,"", "");
    }
    protected override void Init_()
    {
        // The main table is ES_SysInfo in ESSystem. Every getter below filters it on Id = 1, so
        // the repository works with a single row.
        SetMainTable("ES_SysInfo", "", "", "", "", "ESSystem");
        // Id is the key column that every Update2DB call below names. Each Write helper sets it to
        // 1 so updates land on the one settings row.
        AddFldInMain("Id", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false);
        AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false);
        AddFldInMain("Version", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        // Int flag columns like this one hold 0 or 1. The Read helpers turn them into bools and
        // the Write helpers turn them back.
        AddFldInMain("UseSmtp", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("SmtpServer", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("SmtpPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("SmtpAuth", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("SmtpUseSSL", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("SmtpMaxNum", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("EmailSender", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("EmailAddress", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        // EmailPassword is read back by ReadSmtp exactly as stored. WriteSmtp writes it through
        // the longer SetFldValue overload with every option given explicitly.
        AddFldInMain("EmailPassword", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("UseSMS", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("UseIM", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ImListenPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ImConnIpPort", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("ImFileSend", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ImScreenShot", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("EnableETalk", ESDataTypes.Int, "", "", 0);
        AddFldInMain("Spec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);
        AddFldInMain("SysPwd", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("TimeOut", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("TimeOutExceptionUsers", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000);
        // Img columns such as LoginImage, CustomIcon, OtpConf and LoginHeaderImage are read with
        // GetFldSource instead of GetFldValue. They are written by passing the source as the last
        // SetFldValue argument, with an empty value.
        AddFldInMain("LoginImage", ESDataTypes.Img, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "LoginImage");
        AddFldInMain("LoginNewsUrl", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("LoginTitle", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("CustomIcon", ESDataTypes.Img, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "formIcon.ico");
        AddFldInMain("UseOtpAuth", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("OtpConfName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
        AddFldInMain("OtpConf", ESDataTypes.Img, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "otpConf");
        AddFldInMain("SavePwd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("UseNFS", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("LoginHeaderImage", ESDataTypes.Img, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,true, "loginHeaderImage");
        AddFldInMain("LoginWindowCaption", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("RegUserEnabled", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("RegEmailRequired", ESDataTypes.Int, "", "", 0);
        AddFldInMain("RegEmailNotify", ESDataTypes.Int, "", "", 0);
        AddFldInMain("ResetPwd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("HasLoginTitle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ShowAutoLogin", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ConsolidatedAccount", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("NickName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("DomainName", ESDataTypes.String, "", "", 0);
        AddFldInMain("AllowUrlRequest", ESDataTypes.String, "", "", 0);
        AddFldInMain("SmsVerifyType", ESDataTypes.Int, "", "", 0);
        AddFldInMain("SmsVerifyLength", ESDataTypes.Int, "", "", 0);
        AddFldInMain("SmsVerifyIgnoreCase", ESDataTypes.Int, "", "", 0);
        AddFldInMain("LoginFp", ESDataTypes.Int, "", "", 0);
        AddFldInMain("IpList", ESDataTypes.String, "", "", 0);
        AddFldInMain("FWSyscode", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("FWUrl", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("MaintainUser", ESDataTypes.Int, "", "", 0);
        AddFldInMain("Ads", ESDataTypes.String, "", "", 0);
        AddFldInMain("TaskErrRemind", ESDataTypes.String, "", "", 2000);

        AddFldInMain("UseShareDoc", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ShareDocSvrListenPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ShareDocSvrIpPort", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("ShareDocUseSSL", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ShareDocSvrSSLPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("ShareDocSvrSSLIpPort", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInMain("ShareDocSvrSSLCertFile", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
        AddFldInMain("ShareDocSvrSSLKeyFile", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);

        AddFldInMain("SmsLogin", ESDataTypes.Int, "", "", 0);
        AddFldInMain("AdminCantViewLog", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("AdminCantDelLog", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);

        // One-to-many child table holding one interval per operation id. GetSysOpInteval reads it
        // and SaveSysOpInteval writes it, both through SubTable("ES_SysOpInterval").
        AddSubTable("ES_SysOpInterval", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        // OpId is cast to CESEnum_SysOpInterval when read, so each stored id should match a value
        // of that enum.
        AddFldInSub("ES_SysOpInterval", "OpId", ESDataTypes.Int, "", "", 0, true);
        AddFldInSub("ES_SysOpInterval", "Interval", ESDataTypes.Int);
        AddFldInSub("ES_SysOpInterval", "UpdTime", ESDataTypes.DateTime);
    }

    /// <summary>
    /// Left empty because the mapping between fields and objects is done explicitly by the Read and
    /// Write helpers in this class.
    /// </summary>
    protected override void SetBO_()
    {
    }

    protected override void GetBO_()
    {
    }
    /// <summary>
    /// Maps main-table record iRec (default 0) into a new cESSysSetting marked ExistsInDB, with gwy
    /// copied from Id. It reads every column it knows, so the caller's GetOne list decides which of
    /// them were actually loaded. For example, the web branch of GetOption leaves out LoginImage
    /// and LoginHeaderImage.
    /// </summary>
    cESSysSetting ReadSetting(int iRec = 0)
    {
        var ret = new cESSysSetting();
        ret.ExistsInDB = true;
        ret.Id = MainTable.GetFldValue<int>("Id", iRec);
        ret.gwy = ret.Id;
        // Any nonzero value counts as true here. A stored 2 therefore reads as enabled.
        ret.UseSms = MainTable.GetFldValue<int>("UseSMS", iRec) == 0 ? false : true;
        ret.UseIm = MainTable.GetFldValue<int>("UseIM", iRec) == 0 ? false : true;
        ret.UseSmtp = MainTable.GetFldValue<int>("UseSmtp", iRec) == 0 ? false : true;
        ret.Spec = MainTable.GetFldValue<string>("Spec", iRec);
        ret.SysPwd = MainTable.GetFldValue<string>("SysPwd", iRec);
        ret.TimeOut = MainTable.GetFldValue<int>("TimeOut", iRec);
        ret.TimeOutExceptionUsers = MainTable.GetFldValue<string>("TimeOutExceptionUsers", iRec);
        // The image source is turned into a string path. GetOption and GetMbOption treat an empty
        // string as "no custom image".
        ret.LoginImage = MainTable.GetFldSource("LoginImage", iRec).ToString();
        ret.LoginNewsUrl = MainTable.GetFldValue<string>("LoginNewsUrl", iRec);
        ret.LoginTitle = MainTable.GetFldValue<string>("LoginTitle", iRec);
        ret.CustomIcon = MainTable.GetFldSource("CustomIcon", iRec).ToString();
        ret.UseOtpAuth = MainTable.GetFldValue<int>("UseOtpAuth", iRec) == 0 ? false : true;
        ret.OtpConfName = MainTable.GetFldValue<string>("OtpConfName", iRec);
        ret.OtpConf = MainTable.GetFldSource("OtpConf", iRec).ToString();
        ret.SavePwdAllowed = MainTable.GetFldValue<int>("SavePwd", iRec) == 0 ? false : true;
        ret.UseNfs = MainTable.GetFldValue<int>("UseNFS", iRec) == 0 ? false : true;
        ret.LoginHeaderImage = MainTable.GetFldSource("LoginHeaderImage", iRec).ToString();
        ret.LoginWindowCaption = MainTable.GetFldValue<string>("LoginWindowCaption", iRec);
        ret.RegUserEnabled = MainTable.GetFldValue<int>("RegUserEnabled", iRec) == 0 ? false : true;
        ret.RegEmailRequired = MainTable.GetFldValue<int>("RegEmailRequired", iRec) == 0 ? false : true;
        ret.RegEmailNotify = MainTable.GetFldValue<int>("RegEmailNotify", iRec) == 0 ? false : true;
        ret.ResetPwd = MainTable.GetFldValue<int>("ResetPwd", iRec) == 0 ? false : true;
        ret.HasLoginTitle = MainTable.GetFldValue<int>("HasLoginTitle", iRec) == 0 ? false : true;
        ret.ShowAutoLogin = MainTable.GetFldValue<int>("ShowAutoLogin", iRec) == 0 ? false : true;
        ret.ConsolidatedAccount = MainTable.GetFldValue<int>("ConsolidatedAccount", iRec) == 0 ? false : true;
        ret.DomainName = MainTable.GetFldValue<string>("DomainName", iRec);
        ret.AllowUrlRequest = MainTable.GetFldValue<string>("AllowUrlRequest", iRec);
        ret.SmsVerifyType = MainTable.GetFldValue<int>("SmsVerifyType", iRec);
        ret.SmsVerifyLength = MainTable.GetFldValue<int>("SmsVerifyLength", iRec);
        // From here on, several flags test for exactly 1 rather than nonzero. A stored 2 reads as
        // false in these fields but as true in the nonzero checks above.
        ret.SmsVerifyIgnoreCase = MainTable.GetFldValue<int>("SmsVerifyIgnoreCase", iRec) == 1;
        ret.LoginFp= MainTable.GetFldValue<int>("LoginFp", iRec) == 1;
        ret.IpList = MainTable.GetFldValue<string>("IpList", iRec);
        ret.MaintainUser = MainTable.GetFldValue<int>("MaintainUser", iRec) == 1;
        ret.Ads = MainTable.GetFldValue<string>("Ads", iRec);
        ret.TaskErrRemind = MainTable.GetFldValue<string>("TaskErrRemind", iRec);
        ret.SmsLogin = MainTable.GetFldValue<int>("SmsLogin", iRec) == 1;
        ret.AdminCantViewLog = MainTable.GetFldValue<int>("AdminCantViewLog", iRec) == 1;
        ret.AdminCantDelLog = MainTable.GetFldValue<int>("AdminCantDelLog", iRec) == 1;
        return ret;
    }
    /// <summary>
    /// Maps the SMTP columns loaded by GetSmtp into an ESSmtpSetting. The EmailSender column feeds
    /// the EmailAccount property, and WriteSmtp reverses that pairing.
    /// </summary>
    ESSmtpSetting ReadSmtp(int iRec = 0)
    {
        var ret = new ESSmtpSetting();
        ret.UseSmtp = MainTable.GetFldValue<int>("UseSmtp", iRec) == 0 ? false : true;
        ret.SmtpServer = MainTable.GetFldValue<string>("SmtpServer", iRec);
        ret.SmtpPort = MainTable.GetFldValue<int>("SmtpPort", iRec);
        ret.SmtpAuth = MainTable.GetFldValue<int>("SmtpAuth", iRec);
        ret.UseSSL = MainTable.GetFldValue<int>("SmtpUseSSL", iRec) == 0 ? false : true;
        ret.EmailAccount = MainTable.GetFldValue<string>("EmailSender", iRec);
        ret.EmailAddress = MainTable.GetFldValue<string>("EmailAddress", iRec);
        ret.EmailPassword = MainTable.GetFldValue<string>("EmailPassword", iRec);
        ret.SmtpMaxNum = MainTable.GetFldValue<int>("SmtpMaxNum", iRec);
        ret.NickName = MainTable.GetFldValue<string>("NickName", iRec);
        return ret;
    }
    /// <summary>
    /// Returns a fresh cESSysSetting in which only FWSyscode and FWUrl are set. Every other
    /// property keeps its default, so the result should not be passed to SetOption.
    /// </summary>
    cESSysSetting ReadFw(int iRec = 0)
    {
        var ret = new cESSysSetting();
        ret.FWSyscode = MainTable.GetFldValue<string>("FWSyscode", iRec);
        ret.FWUrl = MainTable.GetFldValue<string>("FWUrl", iRec);
        return ret;
    }
    /// <summary>
    /// Maps the IM columns loaded by GetIm into an ESImSetting, with every flag true when its value
    /// is nonzero.
    /// </summary>
    ESImSetting ReadIm(int iRec = 0)
    {
        var ret = new ESImSetting();
        ret.UseIm = MainTable.GetFldValue<int>("UseIm", iRec) == 0 ? false : true;
        ret.ImListenPort = MainTable.GetFldValue<int>("ImListenPort", iRec);
        ret.ImConnIpPort = MainTable.GetFldValue<string>("ImConnIpPort", iRec);
        ret.EnableETalk = MainTable.GetFldValue<int>("EnableETalk", iRec) == 0 ? false : true; 
        ret.ImFileSend = MainTable.GetFldValue<int>("ImFileSend", iRec) == 0 ? false : true;
        ret.ImScreenShot = MainTable.GetFldValue<int>("ImScreenShot", iRec) == 0 ? false : true;
        return ret;
    }
    /// <summary>
    /// Maps the eight shared-document columns loaded by GetShareDocSetting into an
    /// ESShareDocSetting. Ports and address strings are copied as stored.
    /// </summary>
    ESShareDocSetting ReadShareDoc(int iRec = 0)
    {
        var ret = new ESShareDocSetting();
        ret.UseShareDoc = MainTable.GetFldValue<int>("UseShareDoc", iRec) == 0 ? false : true;
        ret.ShareDocSvrListenPort = MainTable.GetFldValue<int>("ShareDocSvrListenPort", iRec);
        ret.ShareDocSvrIpPort = MainTable.GetFldValue<string>("ShareDocSvrIpPort", iRec);
        ret.ShareDocUseSSL = MainTable.GetFldValue<int>("ShareDocUseSSL", iRec) == 0 ? false : true;
        ret.ShareDocSvrSSLPort = MainTable.GetFldValue<int>("ShareDocSvrSSLPort", iRec);
        ret.ShareDocSvrSSLIpPort = MainTable.GetFldValue<string>("ShareDocSvrSSLIpPort", iRec);
        ret.ShareDocSvrSSLCertFile = MainTable.GetFldValue<string>("ShareDocSvrSSLCertFile", iRec);
        ret.ShareDocSvrSSLKeyFile = MainTable.GetFldValue<string>("ShareDocSvrSSLKeyFile", iRec);
        return ret;
    }
    /// <summary>
    /// Fills the default record with the IM fields for SetIm, which must call ClearValuesAndFilter
    /// first so that no other column carries a stale value.
    /// </summary>
    void WriteIm(ESImSetting im)
    {
        // Id 1 makes the Update2DB call keyed on Id target the single settings row.
        MainTable.SetFldValue("Id", 1, (object)1);
        MainTable.SetFldValue("UseIm", im.UseIm ? 1 : 0);
        MainTable.SetFldValue("ImListenPort", im.ImListenPort);
        MainTable.SetFldValue("ImConnIpPort", im.ImConnIpPort);
        MainTable.SetFldValue("EnableETalk", im.EnableETalk ? 1 : 0);
        MainTable.SetFldValue("ImFileSend", im.ImFileSend?1:0);
        MainTable.SetFldValue("ImScreenShot", im.ImScreenShot ? 1 : 0);
    }
    /// <summary>
    /// Fills the default record with the shared-document fields for SetShareDoc, turning the two
    /// bools into 0/1 and copying ports, addresses and certificate paths unchanged.
    /// </summary>
    void WriteShareDoc(ESShareDocSetting x)
    {
        MainTable.SetFldValue("Id", 1, (object)1);
        MainTable.SetFldValue("UseShareDoc", x.UseShareDoc ? 1 : 0);
        MainTable.SetFldValue("ShareDocSvrListenPort", x.ShareDocSvrListenPort);
        MainTable.SetFldValue("ShareDocSvrIpPort", x.ShareDocSvrIpPort);
        MainTable.SetFldValue("ShareDocUseSSL", x.ShareDocUseSSL ? 1 : 0);
        MainTable.SetFldValue("ShareDocSvrSSLPort", x.ShareDocSvrSSLPort);
        MainTable.SetFldValue("ShareDocSvrSSLIpPort", x.ShareDocSvrSSLIpPort);
        MainTable.SetFldValue("ShareDocSvrSSLCertFile", x.ShareDocSvrSSLCertFile);
        MainTable.SetFldValue("ShareDocSvrSSLKeyFile", x.ShareDocSvrSSLKeyFile);
    }
    /// <summary>
    /// Writes the general settings into record iRec. SetOption then saves only the subset of these
    /// columns that its Update2DB list names.
    /// </summary>
    void WriteSetting(cESSysSetting setting,int iRec=0)
    {
        MainTable.SetFldValue("Id", 1, 1, iRec);
        MainTable.SetFldValue("UseSMS", setting.UseSms ? 1 : 0, iRec);
        MainTable.SetFldValue("UseIM", setting.UseIm ? 1 : 0, iRec);
        MainTable.SetFldValue("Spec", setting.Spec, iRec);
        // SysPwd is copied as given, with no hashing or encryption. Only SetPwd and ForgotPwd
        // produce the encrypted hash form that CheckPwd expects.
        MainTable.SetFldValue("SysPwd", setting.SysPwd, iRec);
        MainTable.SetFldValue("TimeOut", setting.TimeOut, iRec);
        MainTable.SetFldValue("TimeOutExceptionUsers", setting.TimeOutExceptionUsers, iRec);
        // For images, the value is empty and the path from the settings object is passed as the
        // source argument, matching how ReadSetting uses GetFldSource.
        MainTable.SetFldValue("LoginImage", "", iRec, false, setting.LoginImage);
        MainTable.SetFldValue("LoginNewsUrl", setting.LoginNewsUrl, iRec);
        MainTable.SetFldValue("LoginTitle", setting.LoginTitle, iRec);
        MainTable.SetFldValue("CustomIcon", "", iRec, false, setting.CustomIcon);
        MainTable.SetFldValue("UseOtpAuth", setting.UseOtpAuth ? 1 : 0, iRec);
        MainTable.SetFldValue("OtpConfName", setting.OtpConfName, iRec);
        MainTable.SetFldValue("OtpConf", "", iRec, false, setting.OtpConf);
        MainTable.SetFldValue("SavePwd", setting.SavePwdAllowed ? 1 : 0, iRec);
        MainTable.SetFldValue("UseNFS", setting.UseNfs ? 1 : 0, iRec);  
        MainTable.SetFldValue("LoginHeaderImage", "", iRec, false, setting.LoginHeaderImage);
        MainTable.SetFldValue("LoginWindowCaption", setting.LoginWindowCaption, iRec);
        MainTable.SetFldValue("RegUserEnabled", setting.RegUserEnabled ? 1 : 0, iRec);
        MainTable.SetFldValue("RegEmailRequired", setting.RegEmailRequired ? 1 : 0, iRec);
        MainTable.SetFldValue("RegEmailNotify", setting.RegEmailNotify ? 1 : 0, iRec);
        MainTable.SetFldValue("ResetPwd", setting.ResetPwd ? 1 : 0, iRec);
        MainTable.SetFldValue("HasLoginTitle", setting.HasLoginTitle ? 1 : 0, iRec);
        MainTable.SetFldValue("ShowAutoLogin", setting.ShowAutoLogin ? 1 : 0, iRec);
        MainTable.SetFldValue("ConsolidatedAccount", setting.ConsolidatedAccount ? 1 : 0, iRec);
        MainTable.SetFldValue("DomainName", setting.DomainName, iRec);
        MainTable.SetFldValue("AllowUrlRequest", setting.AllowUrlRequest, iRec);
        MainTable.SetFldValue("SmsVerifyType", setting.SmsVerifyType, iRec);
        MainTable.SetFldValue("SmsVerifyLength", setting.SmsVerifyLength, iRec);
        MainTable.SetFldValue("SmsVerifyIgnoreCase", setting.SmsVerifyIgnoreCase ? 1 : 0, iRec);
        MainTable.SetFldValue("LoginFp", setting.LoginFp ? 1 : 0, iRec);
        MainTable.SetFldValue("IpList", setting.IpList, iRec);
        MainTable.SetFldValue("Ads", setting.Ads, iRec);
        MainTable.SetFldValue("TaskErrRemind", setting.TaskErrRemind, iRec);
        MainTable.SetFldValue("SmsLogin", setting.SmsLogin ? 1 : 0, iRec);
        MainTable.SetFldValue("AdminCantViewLog", setting.AdminCantViewLog ? 1 : 0, iRec);
        MainTable.SetFldValue("AdminCantDelLog", setting.AdminCantDelLog ? 1 : 0, iRec);
    }

    /// <summary>
    /// Fills the default record with the SMTP fields for SetSmtp. EmailAccount goes to the
    /// EmailSender column, mirroring ReadSmtp.
    /// </summary>
    void WriteSmtp(ESSmtpSetting smtpSetting)
    {
        MainTable.SetFldValue("Id", 1, (object)1);
        MainTable.SetFldValue("UseSmtp", smtpSetting.UseSmtp ? 1 : 0);
        MainTable.SetFldValue("SmtpServer", smtpSetting.SmtpServer);
        MainTable.SetFldValue("SmtpPort", smtpSetting.SmtpPort);
        MainTable.SetFldValue("SmtpAuth", smtpSetting.SmtpAuth);
        MainTable.SetFldValue("SmtpUseSSL", smtpSetting.UseSSL ? 1 : 0);
        MainTable.SetFldValue("EmailSender", smtpSetting.EmailAccount);
        MainTable.SetFldValue("EmailAddress", smtpSetting.EmailAddress);
        MainTable.SetFldValue("EmailPassword", smtpSetting.EmailPassword, 0, false, null, Enum_FldValueState.normal, false);
        MainTable.SetFldValue("SmtpMaxNum", smtpSetting.SmtpMaxNum);
        MainTable.SetFldValue("NickName", smtpSetting.NickName);
    }

    /// <summary>
    /// Writes one child row per dictionary entry, starting at record 0 and following the
    /// dictionary's enumeration order. For example, {1:30, 2:60} produces row 0 (OpId 1, Interval
    /// 30) and row 1 (OpId 2, Interval 60). An empty dictionary writes no rows.
    /// </summary>
    void WriteOpIntervals(Dictionary<int, int> sysOpInteVal)
    {
        var subSet = SubTable("ES_SysOpInterval");
        int iRec = 0;
        foreach (var item in sysOpInteVal)
        {
            // OpId is set with the key passed twice, through the SetFldValue overload that also
            // takes a record index.
            subSet.SetFldValue("OpId", item.Key, item.Key, iRec);
            subSet.SetFldValue("Interval", item.Value, iRec);
            iRec++;
        }
    }
    /// <summary>
    /// Loads every ES_SysOpInterval row and returns a map from operation enum to interval. It
    /// returns null with an error set when the load fails, when the row count is not m_Cnt, or when
    /// any exception occurs.
    /// </summary>
    public Dictionary<CESEnum_SysOpInterval, int> GetSysOpInteval()
    {
        try
        {
            var subSet = SubTable("ES_SysOpInterval");
            if(!subSet.GetList(false, "", "", false))
            {
                ThrowError(subSet.ErrInfo);
            }
            // A mismatch in either direction fails: 5 rows or 7 rows both return null when m_Cnt
            // is 6.
            if(subSet.RecordNum!=m_Cnt)
            {
                SetErr("选项数量不足 @。", -1, CESEnum_ErrType.Customed);
                return null;
            }
            var ret = new Dictionary<CESEnum_SysOpInterval, int>();
            for (int i = 0; i < subSet.RecordNum; i++)
            {
                // A duplicate OpId makes Dictionary.Add throw. The catch below turns that into a
                // null result with the exception message.
                ret.Add((CESEnum_SysOpInterval)subSet.GetFldValue<int>("OpId", i), subSet.GetFldValue<int>("Interval", i));
            }
            return ret;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo.GetSysOpInteval:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
    /// <summary>
    /// Saves the child interval rows inside a transaction, logs the operation, then commits. Keys
    /// are plain ints here, while GetSysOpInteval returns them as enum values.
    /// </summary>
    public bool SaveSysOpInteval(Dictionary<int,int> sysOpInteVal)
    {
        bool bCM = false;
        try
        {
            // bCM is passed by reference to BeginTrans and CommitTrans, then to EndTrans in the
            // finally block, so EndTrans runs on every exit path, including exceptions.
            BeginTrans(ref bCM);
            // Clears values left by earlier calls so that only the rows written below are sent by
            // Update2DB.
            ClearValuesAndFilter();
            var subSet = SubTable("ES_SysOpInterval");
            WriteOpIntervals(sysOpInteVal);
            if (!subSet.Update2DB())
            {
                ThrowError(subSet.ErrInfo);
            }

            //记录操作日志
            var esLogRepo = new ESSysLogRepo();
            // This log repository is created and connected here with the inherited st, rather than
            // reusing the logRepo field.
            esLogRepo.Connect(st);
            ESLogItem item = new ESLogItem(CDispName.GetText(36619), CDispName.GetText(36619), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            esLogRepo.Add(item);

            // The log entry is added before CommitTrans, within the same transaction bracket as
            // the update.
            return CommitTrans(ref bCM);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo.SaveSysOpInteval:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bCM);
        }
    }
    /// <summary>
    /// Loads the SMTP columns of row Id = 1 and maps them through ReadSmtp. Returns null with an
    /// error set on failure.
    /// </summary>
    public ESSmtpSetting GetSmtp()
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1, "=");
            // This column list must cover every field that ReadSmtp reads, or those fields are
            // mapped without having been loaded.
            if (!MainTable.GetOne("UseSmtp,SmtpServer,SmtpPort,SmtpAuth,SmtpUseSSL,SmtpMaxNum,EmailSender,EmailAddress,EmailPassword,NickName"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return ReadSmtp();
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo.GetSmtp: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
    /// <summary>
    /// Saves the SMTP settings in a transaction, logs the change through logRepo, and commits. Any
    /// failure sets an error and returns false.
    /// </summary>
    public bool SetSmtp(ESSmtpSetting smtpSetting)
    {
        bool bCM = false;
        try
        {
            BeginTrans(ref bCM);
            ClearValuesAndFilter();
            WriteSmtp(smtpSetting);
            // Only the listed columns are written, and Id is the key, so the rest of the settings
            // row is left unchanged.
            if (!MainTable.Update2DB(-1, "Id", "UseSmtp,SmtpServer,SmtpPort,SmtpAuth,SmtpUseSSL,EmailSender,EmailAddress,EmailPassword,SmtpMaxNum,NickName"))
            {
                ThrowError(MainTable.ErrInfo);
            }

            //记录操作日志
            ESLogItem item = new ESLogItem(CDispName.GetText(36606), CDispName.GetText(36606), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            logRepo.Add(item);

            return CommitTrans(ref bCM);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo.SetSmtp:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bCM);
        }
    }

    /// <summary>
    /// Returns the stored TimeOut value, for example 30 when the row holds 30. It returns -1 on any
    /// failure, so callers cannot tell a failure from a stored -1.
    /// </summary>
    public int GetTimeOut()
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1, "=");
            if(!MainTable.GetOne("TimeOut"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return MainTable.GetFldValue<int>("TimeOut");
        }
        catch (Exception ex)
        {

            SetErr("Error in ESSysSettingRpo.GetTimeOut:" + ex.Message, CESEnum_ErrType.Customed);
            return -1;
        } 
    }

    /// <summary>
    /// Loads the IM columns of row Id = 1 and maps them through ReadIm. Returns null with an error
    /// set on failure.
    /// </summary>
    public ESImSetting GetIm()
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1, "=");
            if (!MainTable.GetOne("UseIm,ImListenPort,ImConnIpPort,ImFileSend,EnableETalk,ImScreenShot"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return ReadIm();
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo.GetIm: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Loads the eight shared-document columns of row Id = 1 and maps them through ReadShareDoc.
    /// Returns null with an error set on failure.
    /// </summary>
    public ESShareDocSetting GetShareDocSetting()
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1, "=");
            if (!MainTable.GetOne("UseShareDoc,ShareDocSvrListenPort,ShareDocSvrIpPort,ShareDocUseSSL,ShareDocSvrSSLPort,ShareDocSvrSSLIpPort,ShareDocSvrSSLCertFile,ShareDocSvrSSLKeyFile"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return ReadShareDoc();
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo.GetShareDocSetting: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
    /// <summary>
    /// Saves the IM settings with the same transaction, update and log pattern as SetSmtp, limited
    /// to the six IM columns.
    /// </summary>
    public bool SetIm(ESImSetting im)
    {
        bool bCM = false;
        try
        {
            BeginTrans(ref bCM);
            ClearValuesAndFilter();
            WriteIm(im);
            if (!MainTable.Update2DB(-1, "Id", "UseIm,ImListenPort,ImConnIpPort,ImFileSend,EnableETalk,ImScreenShot"))
            {
                ThrowError(MainTable.ErrInfo);
            }

            //记录操作日志
            ESLogItem item = new ESLogItem(CDispName.GetText(36608), CDispName.GetText(36608), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            logRepo.Add(item);

            return CommitTrans(ref bCM);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo.SetIm:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bCM);
        }
    }

    /// <summary>
    /// Saves the shared-document settings with the same transaction and log pattern. The log text
    /// comes from GetTextOrDefault, which falls back to an empty string.
    /// </summary>
    public bool SetShareDoc(ESShareDocSetting x)
    {
        bool bCM = false;
        try
        {
            BeginTrans(ref bCM);
            ClearValuesAndFilter();
            WriteShareDoc(x);
            if (!MainTable.Update2DB(-1, "Id", "UseShareDoc,ShareDocSvrListenPort,ShareDocSvrIpPort,ShareDocUseSSL,ShareDocSvrSSLPort,ShareDocSvrSSLIpPort,ShareDocSvrSSLCertFile,ShareDocSvrSSLKeyFile"))
            {
                ThrowError(MainTable.ErrInfo);
            }

            //记录操作日志
            ESLogItem item = new ESLogItem(CDispName.GetTextOrDefault(36623, ""), CDispName.GetTextOrDefault(36623, ""), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            // The entry goes through the shared logRepo field connected in Connect.
            logRepo.Add(item);

            return CommitTrans(ref bCM);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo.SetIm:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bCM);
        }
    }
    /// <summary>
    /// Verifies pwd against the stored SysPwd. When both are empty it returns true without
    /// comparing. Otherwise it decrypts the stored value and requires an exact match. On mismatch
    /// it sets error 30034, and on any exception it sets the message and returns false.
    /// </summary>
    public bool CheckPwd(string pwd, bool md5 = false)
    {
        try
        {

            ClearValuesAndFilter();
            MainTable.SetFldValue("Id", 1, 1, 0);
            if (!MainTable.GetOne("SysPwd"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            var pwd0 = MainTable.GetFldValue<string>("SysPwd");
            // The comparison runs when either side is non-empty. For example, an empty stored
            // value with a non-empty pwd still goes through decryption and comparison.
            if (!string.IsNullOrEmpty(pwd0) || !string.IsNullOrEmpty(pwd))
            {
                pwd0 = DBHelper.DecryptSM4(pwd0);
                // With md5 set, pwd is taken as an already hashed value and is only upper-cased.
                // Otherwise it is hashed here with SM3_Str. Either result must equal the decrypted
                // stored string exactly.
                if ((md5 ? pwd.ToUpper() : DBHelper.SM3_Str(pwd)) != pwd0)
                {
                    SetErr(30034, new string[]{ });
                    return false;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error In ES_SysInfoRepo.CheckPwd: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Changes the system password once the old one checks out. The new password is stored as its
    /// SM3 hash encrypted with SM4 under m_PwdKey, the form CheckPwd decrypts and compares.
    /// </summary>
    public bool SetPwd(string oldPwd, string newPwd)
    {
        bool bCM = false;
        try
        {
            // The check runs before BeginTrans, so a wrong old password writes nothing. Its own
            // error is replaced by code 36605.
            if(!CheckPwd(oldPwd))
            {
                SetErr(36605, new string[] { });
                return false;
            }
            BeginTrans(ref bCM);
            ClearValuesAndFilter();
            MainTable.SetFldValue("Id", 1, 1, 0);
            // The hash is computed before encryption. A password is therefore never stored in
            // plain form through this path.
            MainTable.SetFldValue("SysPwd", DBHelper.EncryptSM4(DBHelper.SM3_Str(newPwd), m_PwdKey), 0, false);
            if (!MainTable.Update2DB(-1, "Id", "SysPwd"))
            {
                ThrowError(MainTable.ErrInfo);
            }

            //记录操作日志
            ESLogItem item = new ESLogItem(CDispName.GetText(36609), CDispName.GetText(36609), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            logRepo.Add(item);

            return CommitTrans(ref bCM);

        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSetting.SetPwd: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bCM);
        }
    }

    /// <summary>
    /// Resets the system password without the old one. The caller must instead supply the database
    /// password, which is checked by opening a SQL Server connection to ESSystem with the server,
    /// port and user from server.ini.
    /// </summary>
    public bool ForgotPwd(string dbPwd,string newPwd)
    {
        bool bCM = false;
        try
        {
            var ini = new ServerIni();
            // server.ini is read from the application's base directory, and its EncryPwd turns
            // dbPwd into the form that CanConnect receives.
            ini.Read($@"{AppDomain.CurrentDomain.BaseDirectory}server.ini");
            var encryPwd = ini.EncryPwd(dbPwd);

            var agent = new DBAgent();
            bool isSuccess = agent.CanConnect(DBMSTypes.MS_SQL_Server, ini.dbServer, ini.dbPort,
                    "ESSystem", ini.dbUid, encryPwd, true);
            if (!isSuccess)
            {
                // A failed connection returns false with the agent's error before any transaction
                // starts, so SysPwd stays unchanged.
                SetErr(agent.ErrDesc, CESEnum_ErrType.Customed);
                return false;
            }
            BeginTrans(ref bCM);
            ClearValuesAndFilter();
            MainTable.SetFldValue("Id", 1, 1, 0);
            // Stored in the same hashed and encrypted form as in SetPwd, so CheckPwd accepts the
            // new password afterwards.
            MainTable.SetFldValue("SysPwd", DBHelper.EncryptSM4(DBHelper.SM3_Str(newPwd), m_PwdKey), 0, false);
            if (!MainTable.Update2DB(-1, "Id", "SysPwd"))
            {
                ThrowError(MainTable.ErrInfo);
            }

            //记录操作日志
            ESLogItem item = new ESLogItem(CDispName.GetText(36609), CDispName.GetText(36609), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            logRepo.Add(item);

            return CommitTrans(ref bCM);

        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSetting.ForgotPwd: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bCM);
        }
    }

    /// <summary>
    /// Loads the login-screen columns, copies the configured login image to IESWeb\loginImage under
    /// the base directory, and passes a cTpCustomSetting to CustomSetting.SetMbUiSetting. Returns
    /// false with an error set on any failure.
    /// </summary>
    public bool GetMbOption()
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1, "=");
            if (!MainTable.GetOne("LoginNewsUrl,LoginTitle,LoginWindowCaption,SavePwd,LoginImage,Version"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            // The source path of the stored image. An empty string means no custom image is
            // configured.
            var fullName = MainTable.GetFldSource("LoginImage").ToString();
            // Removes any previous copy first. File.Copy does not overwrite an existing target by
            // default, and with no image configured no stale file should remain.
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\IESWeb\\loginImage");
            if (fullName != "")
            {
                // CreateDirectory succeeds when the folder already exists, so this is safe to
                // repeat on every call.
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "IESWeb");
                File.Copy(fullName, AppDomain.CurrentDomain.BaseDirectory + "IESWeb\\loginImage");
            }
            var custom = new cTpCustomSetting
            {
                NewsUrl = MainTable.GetFldValue<string>("LoginNewsUrl"),
                WindowCaption = MainTable.GetFldValue<string>("LoginWindowCaption"),
                CustomNewsImg = !string.IsNullOrEmpty(fullName),
                Title = MainTable.GetFldValue<string>("LoginTitle"),
                ShowSavePwd = MainTable.GetFldValue<int>("SavePwd") == 0 ? false : true,
                Version = MainTable.GetFldValue<string>("Version"),
            };
            CustomSetting.SetMbUiSetting(custom);
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSetting.GetMbOption: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
    /// <summary>
    /// Loads the general settings of row Id = 1 and maps them through ReadSetting. When saveToFile
    /// is set, it also builds the login UI settings, with login types and visible ads, and hands
    /// them to CustomSetting.SetUiSetting.
    /// </summary>
    public cESSysSetting GetOption(bool saveToFile = false)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1, "=");
            bool re = false; 
            // On the web path, LoginImage and LoginHeaderImage are not loaded. The other path
            // includes them so that their sources can be read.
            if(DBHelper.ExecOnWeb())
            {
                re= MainTable.GetOne("UseSMS,UseIM,UseSmtp,Spec,SysPwd,TimeOut,LoginNewsUrl,LoginTitle,CustomIcon,"+
                    "UseOtpAuth,OtpConfName,OtpConf,"+
                    "SavePwd,UseNFS,LoginWindowCaption,RegUserEnabled,ResetPwd,HasLoginTitle,ShowAutoLogin,"+
                    "ConsolidatedAccount,DomainName,AllowUrlRequest,"+
                    "SmsVerifyType,SmsVerifyLength,SmsVerifyIgnoreCase,"+
                    "LoginFp,TimeOutExceptionUsers,IpList,MaintainUser,Ads,TaskErrRemind,"+
                    "RegEmailRequired,RegEmailNotify,SmsLogin,AdminCantViewLog,AdminCantDelLog");
            }
            else
            {
                re = MainTable.GetOne("UseSMS,UseIM,UseSmtp,Spec,SysPwd,TimeOut,LoginImage,LoginNewsUrl,LoginTitle,CustomIcon," +
                    "UseOtpAuth,OtpConfName,OtpConf," +
                    "SavePwd,UseNFS,LoginHeaderImage,LoginWindowCaption,RegUserEnabled,ResetPwd,HasLoginTitle,ShowAutoLogin," +
                    "ConsolidatedAccount,DomainName,AllowUrlRequest," +
                    "SmsVerifyType,SmsVerifyLength,SmsVerifyIgnoreCase," +
                    "LoginFp,TimeOutExceptionUsers,IpList,MaintainUser,Ads,TaskErrRemind," +
                    "RegEmailRequired,RegEmailNotify,SmsLogin,AdminCantViewLog,AdminCantDelLog");
            }
            if (!re)
            {
                ThrowError(MainTable.ErrInfo);
            }
            var setting = ReadSetting();
            if (saveToFile)
            {
                var custom = new cTpCustomSetting
                {
                    NewsUrl = setting.LoginNewsUrl,
                    WindowCaption = setting.LoginWindowCaption,
                    HasLoginTitle = setting.HasLoginTitle,
                    Title = setting.LoginTitle,
                    CustomIcon = !string.IsNullOrEmpty(setting.CustomIcon),
                    CustomNewsImg = !string.IsNullOrEmpty(setting.LoginImage),
                    CustomHeaderImg = !string.IsNullOrEmpty(setting.LoginHeaderImage),
                    ShowSavePwd = setting.SavePwdAllowed,
                    RegUseEnabled = setting.RegUserEnabled,
                    ResetPwd = setting.ResetPwd,
                    ShowAutoLogin = setting.ShowAutoLogin,
                    ConsolidatedAccount = setting.ConsolidatedAccount,
                    RegEmailRequired = setting.RegEmailRequired,
                    LoginTypes = GetLoginTypes(setting),
                    AdminCantViewLog = setting.AdminCantViewLog,
                    AdminCantDelLog = setting.AdminCantDelLog
                };

                // Ads holds a JSON list of Ad objects. Only entries with View == 0 are kept. For
                // example, three ads with View 0, 1, 0 produce a two-item list. When none remain,
                // custom.Ads is not set. Malformed JSON throws and the method returns null.
                if (!string.IsNullOrEmpty(setting.Ads))
                {
                    var ads = JsonConvert.DeserializeObject<List<Ad>>(setting.Ads);
                    ads = ads.Where(x => x.View == 0).ToList();
                    if (ads.Count > 0)
                    {
                        custom.Ads = JsonConvert.SerializeObject(ads);
                    }
                }

                CustomSetting.SetUiSetting(custom);
            }
            return setting;
        }
        catch (Exception ex)
        {
            SetErr("Error In ESSysSetting.GetOption: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Builds a single LoginType for the current server, port and app name. Types is a
    /// comma-prefixed list: ",sms" when SMS is enabled and SmsLogin is set, ",wx" and ",ding" when
    /// the matching app record for st.loginInfo.appId exists with a nonzero Id and ScanLogin. With
    /// all three enabled it is ",sms,wx,ding", and with none it is "".
    /// </summary>
    public List<LoginType> GetLoginTypes(cESSysSetting oSetting)
    {
        var volTypes = new List<LoginType>();
        var vTypes = "";
        if (oSetting.UseSms && oSetting.SmsLogin)
        {
            vTypes += ",sms";
        }
        var repo1 = new WxAppRepository();
        repo1.Connect(st);
        // GetOneByAppId may return null. The null check below covers that as well as an empty
        // record with Id 0.
        var app1 = repo1.GetOneByAppId(st.loginInfo.appId);
        if (app1 != null && app1.Id != 0 && app1.ScanLogin)
        {
            vTypes += ",wx";
        }
        var repo2 = new DingAppRepository();
        repo2.Connect(st);
        var app2 = repo2.GetOneByAppId(st.loginInfo.appId);
        if (app2 != null && app2.Id != 0 && app2.ScanLogin)
        {
            vTypes += ",ding";
        }
        // Always exactly one entry, even when Types is empty.
        volTypes.Add(new LoginType
        {
            Server = st.server,
            Port = st.port,
            AppName = st.loginInfo.appName,
            Types = vTypes,

        });
        return volTypes;
    }
    /// <summary>
    /// Saves the general settings in a transaction. Only the listed columns are written: ResetPwd
    /// and SmsLogin are filled by WriteSetting but left out of this list, and ResetPwd has its own
    /// method.
    /// </summary>
    public bool SetOption(cESSysSetting setting)
    {
        bool bCM = false;
        try
        {
            BeginTrans(ref bCM);
            ClearValuesAndFilter();
            WriteSetting(setting);
            if(!MainTable.Update2DB(-1,"Id","UseSMS,UseIM,Spec,SysPwd,TimeOut,LoginImage,LoginNewsUrl,LoginTitle,CustomIcon,"+
                "UseOtpAuth,OtpConfName,OtpConf,"+
                "SavePwd,UseNFS,LoginHeaderImage,LoginWindowCaption,RegUserEnabled,HasLoginTitle,ShowAutoLogin,"+
                "ConsolidatedAccount,DomainName,AllowUrlRequest,"+
                "SmsVerifyType,SmsVerifyLength,SmsVerifyIgnoreCase,"+
                "LoginFp,TimeOutExceptionUsers,IpList,Ads,TaskErrRemind,"+
                "RegEmailRequired,RegEmailNotify,AdminCantViewLog,AdminCantDelLog"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref bCM);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo :" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bCM);
        }
    }
    /// <summary>
    /// Stores the given string unchanged in TimeOutExceptionUsers, declared with length 4000 in
    /// Init_. No log entry is written.
    /// </summary>
    public bool SaveTimeOutExceptionUsers(string xml)
    {
        bool bCM = false;
        try
        {
            BeginTrans(ref bCM);
            ClearValuesAndFilter();
            MainTable.SetFldValue("Id", 1, 1, 0);
            MainTable.SetFldValue("TimeOutExceptionUsers", xml);
            if (!MainTable.Update2DB(-1, "Id", "TimeOutExceptionUsers"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref bCM);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo :" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bCM);
        }
    }

    /// <summary>
    /// Stores the ResetPwd flag as 1 or 0 on row Id = 1. The password itself is not changed here.
    /// </summary>
    public bool ResetPwd(bool resetValue)
    {
        bool bCM = false;
        try
        {
            BeginTrans(ref bCM);
            ClearValuesAndFilter();
            MainTable.SetFldValue("Id", 1, 1, 0);
            MainTable.SetFldValue("ResetPwd", resetValue ? 1 : 0);
            if (!MainTable.Update2DB(-1, "Id", "ResetPwd"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref bCM);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo :" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bCM);
        }
    }
    /// <summary>
    /// Loads a narrower set of general columns than GetOption and maps them through ReadSetting.
    /// Columns outside this list, such as DomainName, IpList and the SMS verification fields, are
    /// not loaded.
    /// </summary>
    public cESSysSetting GetOne()
    {
        try
        {
            // Clears any error left by an earlier call, so a successful read does not carry a
            // stale error.
            ClearErr();
            ClearValuesAndFilter();
            MainTable.SetFilter("Id",1,"=");
            if (!MainTable.GetOne("UseSMS,UseIM,UseSmtp,Spec,SysPwd,TimeOut,LoginImage,LoginNewsUrl,LoginTitle,CustomIcon," +
                    "UseOtpAuth,OtpConfName,OtpConf," +
                    "SavePwd,UseNFS,LoginHeaderImage,LoginWindowCaption,RegUserEnabled,ResetPwd,HasLoginTitle,ShowAutoLogin," +
                    "ConsolidatedAccount," +
                    "TaskErrRemind," +
                    "RegEmailRequired,RegEmailNotify,AdminCantViewLog,AdminCantDelLog"))
            {
                ThrowError(MainTable.ErrInfo);
            }

            var setting = ReadSetting();
            return setting;
        }
        catch (Exception ex)
        {
            SetErr("Error In ESSysSetting.GetOne: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Loads FWSyscode and FWUrl from row Id = 1 and returns them through ReadFw. Returns null with
    /// an error set on failure.
    /// </summary>
    public cESSysSetting GetFW()
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Id", 1, "=");
            if (!MainTable.GetOne("FWSyscode,FWUrl"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return ReadFw();
        }
        catch (Exception ex)
        {
            SetErr("Error in ESSysSettingRepo.GetFW: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
}
