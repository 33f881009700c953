using System;
using ObraVan;

/// <summary>
/// A login request: where the server is, who logs in with which password (MD5) into which
/// application database, and from which client. ESUserConnHelper carries it to the server.
/// </summary>
[Serializable]
public class CESTypeConnApplyInfo
{
    public string server = "";
    public int port;
    public ProxyInfo proxy;
    public string db = "";
    public string loginName = "";
    public string pwd = "";
    public CESEnum_AppNo AppNo;
    public string clnVersion = "";
    public int userVerifyLevel;
    public string ipAddr = "";
    public string hostname = "";
    public int errTimes;
    public bool changePwd;
    public string newPwd = "";
    public bool noAuthFromCmd;
    public int uidMatchedByFp;
    public string verCode = "";
    public string loginAddtional = "";
    public CESEnum_LoginType loginType;
    public string openId = "";
    /// <summary>Set on the server when the request came from a client too old to send its fields.</summary>
    public bool mustUpgrade;
}
