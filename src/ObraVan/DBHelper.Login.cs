namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>The state of a client that has not logged in yet: the server it talks to and the database it reaches, no session.</summary>
        public static CESTypeConnState GetConnBeforeLogin(string server, int port, string db, string token = "", ProxyInfo proxy = null) =>
            new CESTypeConnState { server = server, port = port, db = db, token = token ?? "", proxy = proxy ?? new ProxyInfo() };
    }
}
