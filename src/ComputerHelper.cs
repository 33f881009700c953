using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>Facts about this machine: its name, its addresses, and whether a server name means it.</summary>
public static class ComputerHelper
{
    public static string GetComputerName() => Environment.MachineName;

    /// <summary>The IPv4 addresses of this machine's working network interfaces, comma separated.</summary>
    public static string GetIps() => string.Join(",", Addresses().Select(a => a.ToString()));

    private static IPAddress[] Addresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(u => u.Address))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Distinct().ToArray();
        }
        catch (NetworkInformationException)
        {
            return new IPAddress[0];
        }
    }

    /// <summary>
    /// Whether server (a database server as written in a connection: a name or an address,
    /// perhaps with \instance or ,port) is this machine.
    /// </summary>
    public static bool IsLocalHost(string server)
    {
        string host = (server ?? "").Trim();
        int cut = host.IndexOfAny(new[] { '\\', ',' });
        if (cut >= 0) host = host.Substring(0, cut);
        if (host == "" || host == "." || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
            || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!IPAddress.TryParse(host, out IPAddress ip))
        {
            try { ip = Dns.GetHostAddresses(host).FirstOrDefault(); }
            catch (SocketException) { return false; }
            if (ip == null) return false;
        }
        return IPAddress.IsLoopback(ip) || Addresses().Contains(ip);
    }
}
