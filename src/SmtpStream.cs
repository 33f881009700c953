using System;
using System.IO;
using System.Net.Security;
using System.Text;

/// <summary>
/// The command channel of an SMTP session: writes command lines and reads the (possibly
/// multi-line) replies; a TLS layer can be put over it (STARTTLS).
/// </summary>
public class SmtpStream : IDisposable
{
    private Stream m_stream;

    public SmtpStream(Stream stream) { m_stream = stream; }

    /// <summary>The code and text of the last reply.</summary>
    public int ReplyCode { get; private set; }
    public string ReplyText { get; private set; } = "";

    /// <summary>Wraps the channel in TLS, checking the server's certificate for host.</summary>
    public void StartTls(string host)
    {
        var ssl = new SslStream(m_stream, false);
        ssl.AuthenticateAsClient(host);
        m_stream = ssl;
    }

    private string ReadLine()
    {
        var sb = new StringBuilder();
        int b;
        while ((b = m_stream.ReadByte()) >= 0 && b != '\n') if (b != '\r') sb.Append((char)b);
        if (b < 0 && sb.Length == 0) throw new IOException("SMTP connection closed");
        return sb.ToString();
    }

    /// <summary>Reads one reply; it must have the expected code (0: any), else an exception carries the reply.</summary>
    public int Read(int expect = 0)
    {
        var text = new StringBuilder();
        string line;
        do
        {
            line = ReadLine();
            text.Append(line.Length > 4 ? line.Substring(4) : "").Append(' ');
        } while (line.Length > 3 && line[3] == '-');
        ReplyCode = line.Length >= 3 && int.TryParse(line.Substring(0, 3), out int c) ? c : -1;
        ReplyText = text.ToString().Trim();
        if (expect != 0 && ReplyCode != expect) throw new InvalidOperationException("SMTP " + ReplyCode + " " + ReplyText);
        return ReplyCode;
    }

    public void Write(string line)
    {
        byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
        m_stream.Write(data, 0, data.Length);
        m_stream.Flush();
    }

    /// <summary>Sends a command and reads its reply, which must have the expected code.</summary>
    public int Command(string line, int expect) { Write(line); return Read(expect); }

    public void Dispose() => m_stream.Dispose();
}
