using System;

namespace ObraVan
{
    /// <summary>
    /// The connection and login state a client carries. A value type: code copies it and changes
    /// db on the copy to reach another database.
    /// </summary>
    [Serializable]
    public struct CESTypeConnState
    {
        public string server;
        public int port;
        public string db;
        public string dbServer;
        public DBMSTypes dbmsType;
        public int dbMajorVersion;
        public string token;
        public ProxyInfo proxy;
        public int assigned;
        public bool isWeb;
        public int isLocal;
        public CESTypeLoginInfo loginInfo;
        public CESTypeClientInfo clientInfo;

        /// <summary>The connection for designer work, which keeps its tables in the system database.</summary>
        public CESTypeConnState GetDesignerConn()
        {
            CESTypeConnState st = this;
            st.db = "ESSystem";
            return st;
        }

        public ProxyInfo getProxyInfo() => proxy ?? new ProxyInfo();
    }

    [Serializable]
    public struct CESTypeLoginInfo
    {
        public int appId;
        public int appNo;
        public string appName;
        public string sesId;
        public int userId;
        public string userName;
        public string userLogin;
        public string workDir;
        public CESEnum_LoginType loginType;
        public int feature;
        public string featureName;
        public string openId;
        public bool isAdmin;
        public int agentId;
        public string agentLogin;
        public string agentName;
        public string authToken;
        public DateTime authTokenExpire;
        public bool loginOk;
    }

    [Serializable]
    public struct CESTypeClientInfo
    {
        public string computerName;
        public string ip;
        public string version;
        public int edition;
        public string caxAvailable;
        public int regState;
        public int rd;
    }
}
