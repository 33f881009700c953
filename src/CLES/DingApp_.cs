/*
 * Holds the settings of one app record: database and corp identifiers, agent id, credentials,
 * callback settings, a custom-menu flag and a scan-login flag. Every field is exposed through a
 * plain get/set property except the stored key and a free-text value, which change only through
 * their setter methods.
 */
using Newtonsoft.Json;

namespace CLES
{
/// <summary>
/// 钉钉应用
/// </summary>
public class DingApp_
{
    /// <summary>
    /// id backs only the Id property. Existing reads id0 instead, so setting Id alone never makes
    /// the record count as existing.
    /// </summary>
    private int id=0;
    /// <summary>
    /// text starts as an empty string, not null. Text has no setter, so SetText is the only way to
    /// change it.
    /// </summary>
    private string text="";
    private int appId = 0;
    private string db;
    private string corpId;
    private long agentId;
    private string dingAppName; 
    private string secret;

    private string appKey;

    private string token;

    private string encodingAESKey;

    private int customMenu;

    private string url;

    /// <summary>
    /// scanLogin starts as false, so a new object reports ScanLogin off until it is set.
    /// </summary>
    private bool scanLogin=false;
    /// <summary>
    /// 主键
    /// </summary>
    public int Id
    {
        get { return id; }
        set { id = value; }
    }

    public int AppId
    {
        get { return appId; }
        set { appId = value; }
    }

    public string Db
    {
        get { return db; }
        set { db = value; }
    }

    public string CorpId
    {
        get { return corpId; }
        set { corpId = value; }
    }

    public long AgentId
    {
        get { return agentId; }
        set { agentId = value; }
    }

    public string DingAppName
    {
        get { return dingAppName; }
        set { dingAppName = value; }
    }

    public string Secret
    {
        get { return secret; }
        set { secret = value; }
    }

    public string AppKey
    {
        get { return appKey; }
        set { appKey = value; }
    }

    /// <summary>
    /// token
    /// </summary>
    public string Token
    {
        get { return token; }
        set { token = value; }
    }

    public string EncodingAESKey
    {
        get { return encodingAESKey; }
        set { encodingAESKey = value; }
    }

    public int CustomMenu
    {
        get { return customMenu; }
        set { customMenu = value; }
    }

    public string Url
    {
        get { return url; }
        set { url = value; }
    }

    public bool ScanLogin
    {
        get { return scanLogin; }
        set { scanLogin = value; }
    }

    /// <summary>
    /// A record counts as existing when its stored key Id0 is nonzero. Id0 is the stored key, and it is set
    /// only through SetKeyValue.
    /// </summary>
    public bool Existing
    {
        get { return id0 != 0; }
    }
    private int id0 = 0;
    public int Id0
    {
        get { return id0; }
    }
    /// <summary>
    /// The value is stored in id0 as given. Passing 0 turns Existing back to false, and any nonzero
    /// value such as 7 turns it true.
    /// </summary>
    public void SetKeyValue(int id)
    {
        id0 = id;
    }


    public string Text
    {
        get { return text; }
    }

    public void SetText(string s)
    {
        text = s;
    }
}
}
