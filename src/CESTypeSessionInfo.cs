using System;
using ObraVan;

/// <summary>
/// The server's reply to a login (ESUserConnHelper.SessionInfoSeria): the new session and user,
/// the application database, and on failure why (error count, expiry, result).
/// </summary>
[Serializable]
public class CESTypeSessionInfo
{
    /// <summary>Edition of the server.</summary>
    public int e;
    public int rd;
    public int regState;
    public int pwdErrTimes;
    public bool pwdExpired;
    public bool useOTPAuth;
    public string otpTokenId = "";
    public string sesId = "";
    public int userId;
    public CESEnum_UserType uType;
    public string userLogin = "";
    public string userName = "";
    public int un;
    public string version = "";
    public int appId;
    public bool htdp;
    public bool hcw;
    public string db = "";
    public string licUserName = "";
    public string cax = "";
    public CESEnum_LoginErrResult loginErrResult;
    public string fpTemplates = "";
    public string fpUserIds = "";
    public CESEnum_LoginType loginType;
    public string dbServer = "";
    public DBMSTypes dbmsType;
    public int bit;
    public string authToken = "";
    public DateTime authTokenExpire;
}
