/// <summary>The shared-document server settings of ES_SysInfo (ESSysSettingRepo.GetShareDocSetting).</summary>
public class ESShareDocSetting
{
    /// <summary>
    /// A plain settings holder with no logic. Each string member below starts as an empty string,
    /// so it is never null unless a caller assigns null.
    /// </summary>
    public bool UseShareDoc { get; set; }
    public int ShareDocSvrListenPort { get; set; }
    public string ShareDocSvrIpPort { get; set; } = "";
    public bool ShareDocUseSSL { get; set; }
    public int ShareDocSvrSSLPort { get; set; }
    public string ShareDocSvrSSLIpPort { get; set; } = "";
    public string ShareDocSvrSSLCertFile { get; set; } = "";
    public string ShareDocSvrSSLKeyFile { get; set; } = "";
}
