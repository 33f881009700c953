using ObraVan;

/// <summary>
/// The platform settings (the one ES_SysInfo row of ESSystem) as ESSysSettingRepo reads and writes
/// them: login page, registration, SMS/IM/mail switches, time-out, log rights and the FW portal.
/// Image settings (LoginImage, CustomIcon, OtpConf, LoginHeaderImage) hold the file path.
/// </summary>
public class cESSysSetting : BOItem
{
    public int Id { get; set; }
    /// <summary>The Id as read, kept to find the stored row.</summary>
    public int gwy { get; set; }
    public bool UseSms { get; set; }
    public bool UseIm { get; set; }
    public bool UseSmtp { get; set; }
    public bool UseNfs { get; set; }
    public string Spec { get; set; } = "";
    public string SysPwd { get; set; } = "";
    public int TimeOut { get; set; }
    public string TimeOutExceptionUsers { get; set; } = "";
    public string LoginImage { get; set; } = "";
    public string LoginNewsUrl { get; set; } = "";
    public string LoginTitle { get; set; } = "";
    public string CustomIcon { get; set; } = "";
    public bool UseOtpAuth { get; set; }
    public string OtpConfName { get; set; } = "";
    public string OtpConf { get; set; } = "";
    public bool SavePwdAllowed { get; set; }
    public string LoginHeaderImage { get; set; } = "";
    public string LoginWindowCaption { get; set; } = "";
    public bool RegUserEnabled { get; set; }
    public bool RegEmailRequired { get; set; }
    public bool RegEmailNotify { get; set; }
    public bool ResetPwd { get; set; }
    public bool HasLoginTitle { get; set; }
    public bool ShowAutoLogin { get; set; }
    public bool ConsolidatedAccount { get; set; }
    public string DomainName { get; set; } = "";
    public string AllowUrlRequest { get; set; } = "";
    public int SmsVerifyType { get; set; }
    public int SmsVerifyLength { get; set; }
    public bool SmsVerifyIgnoreCase { get; set; }
    public bool LoginFp { get; set; }
    public string IpList { get; set; } = "";
    public bool MaintainUser { get; set; }
    public string Ads { get; set; } = "";
    public string TaskErrRemind { get; set; } = "";
    public bool SmsLogin { get; set; }
    public bool AdminCantViewLog { get; set; }
    public bool AdminCantDelLog { get; set; }
    public string FWSyscode { get; set; } = "";
    public string FWUrl { get; set; } = "";
}
