using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ObraVan;

/// <summary>
/// The application server's start: reads server.ini, creates the schema in an empty database,
/// then listens on loopback for DBAgent clients.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        ServerIni ini = DBHelper.Settings;
        UseProgramDirectory();
        ESSchemaInstaller.Install(ini.Get("appDbs").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        Listen(ini.listenPort);
        Console.WriteLine("ESServer listening on 127.0.0.1:" + ini.listenPort);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Programs the code starts by name (ESUpgradeDB.exe) are found beside this one.</summary>
    public static void UseProgramDirectory()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory, path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.Split(Path.PathSeparator).Contains(dir)) Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
    }

    /// <summary>Starts answering DBAgent clients on 127.0.0.1:port (0 picks a free port).</summary>
    public static TcpListener Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }
            catch (SocketException) { }   // the listener was stopped
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
        return listener;
    }

    /// <summary>Answers one request line of a DBAgent (see DBAgent for the format).</summary>
    private static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream ns = client.GetStream())
        using (var reader = new StreamReader(ns, Encoding.ASCII))
        using (var writer = new StreamWriter(ns, Encoding.ASCII) { NewLine = "\n", AutoFlush = true })
        {
            try
            {
                string[] f = (reader.ReadLine() ?? "").Split('\t');
                switch (f[0])
                {
                    case "SHAKEHAND":
                        writer.WriteLine("OK");
                        break;
                    default:
                        writer.WriteLine("ERR\t" + DBAgent.Encode("-1") + "\t" + DBAgent.Encode("Unknown request: " + f[0]));
                        break;
                }
            }
            catch (Exception e)
            {
                writer.WriteLine("ERR\t" + DBAgent.Encode("-1") + "\t" + DBAgent.Encode(e.Message));
            }
        }
    }
}
