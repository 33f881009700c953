using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>Facts about this computer that a client sends at login, and whether a host name is this computer.</summary>
public static class ComputerHelper
{
    public static string GetComputerName() => Environment.MachineName;

    /// <summary>The IPv4 addresses of this computer's interfaces that are up, comma-separated (loopback when there is no other).</summary>
    public static string GetIps()
    {
        var ips = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).Select(a => a.ToString()).Distinct().ToList();
        return ips.Count == 0 ? IPAddress.Loopback.ToString() : string.Join(",", ips);
    }

    /// <summary>Whether host names this computer: empty, ".", localhost, a loopback address, its name or one of its addresses.</summary>
    public static bool IsLocalHost(string host)
    {
        if (string.IsNullOrEmpty(host) || host == "." || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        string name = host.Split('\\')[0];
        if (name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) || name.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) return true;
        if (!IPAddress.TryParse(name, out IPAddress ip)) return false;
        return IPAddress.IsLoopback(ip) || GetIps().Split(',').Contains(ip.ToString());
    }
}
