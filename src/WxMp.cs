/// <summary>
/// Settings for one WeChat official account as stored in the ES_WxMp table.
/// </summary>
public class WxMp
{
    /// <summary>
    /// 微信公众号的编号
    /// </summary>
    private int id;
    /// <summary>
    /// 微信公众号的编号
    /// </summary>
    public int Id
    {
        get { return id; }
        set { id = value; }
    }

    /// <summary>
    /// Holds the Id as last loaded, so a save can still find the stored row after Id is changed; it
    /// stays 0 on new objects.
    /// </summary>
    private int id_0;
    public int Id_0
    {
        get { return id_0; }
        set { id_0 = value; }
    }


    /// <summary>
    /// 微信公众号的名称
    /// </summary>
    private string name;
    /// <summary>
    /// 微信公众号的名称
    /// </summary>
    public string Name
    {
        get { return name; }
        set { name = value; }
    }

    /// <summary>
    /// Links the account to a platform application and is used to filter GetAll.
    /// </summary>
    private int esAppId;
    public int EsAppId
    {
        get { return esAppId; }
        set { esAppId = value; }
    }

    /// <summary>
    /// Starts at 1 on new objects; the repository overwrites it with the stored value on load.
    /// </summary>
    private int mpType;
    public int MpType
    {
        get { return mpType; }
        set { mpType = value; }
    }
    /// <summary>
    /// 微信公众号的微信账号
    /// </summary>
    private string wxAccount;
    /// <summary>
    /// 微信公众号的微信账号
    /// </summary>
    public string WxAccount
    {
        get { return wxAccount; }
        set { wxAccount = value; }
    }
    /// <summary>
    /// 微信公众号的APPID
    /// </summary>
    private string wxAppId;
    /// <summary>
    /// 微信公众号的APPID
    /// </summary>
    public string WxAppId
    {
        get { return wxAppId; }
        set { wxAppId = value; }
    }
    /// <summary>
    /// 微信公众号的密钥
    /// </summary>
    private string wxAppSecret;
    /// <summary>
    /// 微信公众号的密钥
    /// </summary>
    public string WxAppSecret
    {
        get { return wxAppSecret; }
        set { wxAppSecret = value; }
    }
    /// <summary>
    /// 微信公众号的令牌
    /// </summary>
    private string token;
    /// <summary>
    /// 微信公众号的令牌
    /// </summary>
    public string Token
    {
        get { return token; }
        set { token = value; }
    }
    /// <summary>
    /// 微信公众号的EncodingAESKey
    /// </summary>
    private string encodingAESKey;
    /// <summary>
    /// 微信公众号的EncodingAESKey
    /// </summary>
    public string EncodingAESKey
    {
        get { return encodingAESKey; }
        set { encodingAESKey = value; }
    }
    /// <summary>
    /// 微信公众号的URL
    /// </summary>
    private string url;
    /// <summary>
    /// 微信公众号的URL
    /// </summary>
    public string Url
    {
        get { return url; }
        set { url = value; }
    }
    /// <summary>
    /// 微信公众号的默认回复
    /// </summary>
    private string defaultReply;
    /// <summary>
    /// 微信公众号的默认回复
    /// </summary>
    public string DefaultReply
    {
        get { return defaultReply; }
        set { defaultReply = value; }
    }
    
    /// <summary>
    /// Read from the table, but the repository never writes it back on save.
    /// </summary>
    private string db;
    /// <summary>
    /// 工程名，矩阵管理平台多租户中用到
    /// </summary>
    public string Db
    {
        get { return db; }
        set { db = value; }
    }
    

    /// <summary>
    /// New accounts default to MpType 1 unless set otherwise.
    /// </summary>
    public WxMp()
    {
        this.MpType = 1;
    }
}
