using System;
using System.IO;
using System.Linq;
using System.Net;
using ObraVan;

/// <summary>Creates accessors for a client: whether the server is this machine, and local database files beside the program.</summary>
public class cDBAccessorCreator
{
    /// <summary>Whether server names this machine (a loopback address, localhost, its name or one of its addresses).</summary>
    public bool CheckIsLocal(string server)
    {
        if (string.IsNullOrEmpty(server)) return true;
        if (server.Equals("localhost", StringComparison.OrdinalIgnoreCase) || server == ".") return true;
        if (IPAddress.TryParse(server, out IPAddress ip) && IPAddress.IsLoopback(ip)) return true;
        if (server.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase) || server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        try { return ip != null && Dns.GetHostAddresses(Dns.GetHostName()).Contains(ip); }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    /// <summary>An accessor to the local database file name beside the program (a path is taken as it is).</summary>
    public IDBAccessor CreateAccessor_Local(string name, object o2 = null) =>
        DBHelper.CreateDba2Local(name, Path.IsPathRooted(name) ? name : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
}
