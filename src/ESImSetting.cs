/// <summary>Instant-messaging settings of the platform (ES_SysInfo): whether IM is on, where its server listens and what clients may do.</summary>
public class ESImSetting
{
    public bool UseIm;
    public int ImListenPort;
    public string ImConnIpPort = "";
    public bool EnableETalk;
    public bool ImFileSend;
    public bool ImScreenShot;
}
