/*
 * Holds one NFS server's fields as plain properties, plus Old copies of the id and name that
 * NFSServerRepo uses to tell an update from an insert and to pass prior values when writing a row.
 * The constructor starts strings as empty and numbers at zero. Two password helpers hand a value
 * and the class's constant key to DBHelper. cNFSServers is the list type that the repository
 * returns.
 */
using Newtonsoft.Json;
using ObraVan;


public class cNFSServer : BOItem
{
    const string SaltKey = "<SM4_KEY_PLACEHOLDER>";

    public cNFSServer()
    {
        this.ServerId = 0;
        this.OldServerId = 0;
        this.ServerName = "";
        this.OldServerName = "";
        this.Ip = "";
        this.Port = 0;
        this.ServerDesc = "";
        this.WinUser = "";
        this.WinUserPwd = "";
    }

    int serverId;
    public int ServerId
    {
        get { return serverId; }
        set { serverId = value; }
    }
    int oldServerId;
    /// <summary>
    /// Zero means not loaded from the database; Save and FillServerInRecord_ branch on this value.
    /// </summary>
    internal int OldServerId
    {
        get { return oldServerId; }
        set { oldServerId = value; }
    }
    string serverName;
    public string ServerName
    {
        get { return serverName; }
        set { serverName = value; }
    }
    string oldServerName;
    internal string OldServerName
    {
        get { return oldServerName; }
        set { oldServerName = value; }
    }
    string ip;
    public string Ip
    {
        get { return ip; }
        set { ip = value; }
    }
    int port;
    public int Port
    {
        get { return port; }
        set { port = value; }
    }
    string serverDesc;
    public string ServerDesc
    {
        get { return serverDesc; }
        set { serverDesc = value; }
    }
    string winUser;
    public string WinUser
    {
        get { return winUser; }
        set { winUser = value; }
    }
    string winUserPwd;
    public string WinUserPwd
    {
        get { return winUserPwd; }
        set { winUserPwd = value; }
    }

    internal override void __n517a53d11601961337305597()
    {
    }

    /// <summary>
    /// Returns the result of DBHelper.EncryptSM4 for pwd, using the SaltKey constant as the key.
    /// </summary>
    public string EncrpytWinUserPwd(string pwd) {
        return DBHelper.EncryptSM4(pwd, SaltKey);
    }

    /// <summary>
    /// Hands pwd and the same SaltKey constant to DBHelper.fzg and returns its result.
    /// </summary>
    public string DecrpytWinUserPwd(string pwd) {
        return DBHelper.fzg(pwd, SaltKey);
    }
}

public class cNFSServers : BOList<cNFSServer>
{
    public cNFSServers()
    {
    }
    
}
