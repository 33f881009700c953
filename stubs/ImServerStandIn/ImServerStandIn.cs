// Stand-in for the IM server (an outside service this tree does not hold): listens on loopback,
// takes the one-line messages cIMA sends ("MSG" and the message's fields in Base64 after tabs),
// keeps them in Received in arrival order and answers "OK".
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class ImServerStandIn : IDisposable
{
    private readonly TcpListener m_listener;

    /// <summary>Each message's fields, decoded: MsgType, ESop, FromJid, Subject, Body, ESRcId, ESWiId, BackWi, StopSesIds.</summary>
    public readonly ConcurrentQueue<string[]> Received = new ConcurrentQueue<string[]>();

    public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

    /// <summary>Starts listening on 127.0.0.1:port (0 picks a free port).</summary>
    public ImServerStandIn(int port = 0)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    private void Accept()
    {
        try
        {
            while (true)
                using (TcpClient c = m_listener.AcceptTcpClient())
                using (NetworkStream ns = c.GetStream())
                using (var reader = new StreamReader(ns, Encoding.ASCII))
                using (var writer = new StreamWriter(ns, Encoding.ASCII) { NewLine = "\n", AutoFlush = true })
                {
                    string[] f = (reader.ReadLine() ?? "").Split('\t');
                    if (f[0] != "MSG") { writer.WriteLine("ERR"); continue; }
                    var fields = new string[f.Length - 1];
                    for (int i = 1; i < f.Length; i++) fields[i - 1] = Encoding.UTF8.GetString(Convert.FromBase64String(f[i]));
                    Received.Enqueue(fields);
                    writer.WriteLine("OK");
                }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        // Stopped before the thread reached AcceptTcpClient (Mono says "Not listening").
        catch (InvalidOperationException) { }
    }

    public void Dispose() => m_listener.Stop();
}
