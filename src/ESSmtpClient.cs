/*
 * Opens a TCP connection to an SMTP server, wraps it in TLS either at once or after STARTTLS, and
 * drives login and sending through SmtpStream. Connect must run before Authenticate or Send, which
 * reach the stream through Smtp. Close sends QUIT, ignores any failure, and drops both stream and
 * socket, so Connect can run again. Send builds the whole message in memory and then writes it
 * line by line.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// A small SMTP client: Connect (TLS from the start when EnableSSL, or by STARTTLS when
/// UseStartTls too), Authenticate (AUTH LOGIN), Send (MIME, UTF-8, attachments in Base64), Close.
/// A refused step throws with the server's reply.
/// </summary>
public class ESSmtpClient : ISmtpConnection
{
    private TcpClient m_tcp;
    private SmtpStream m_smtp;

    public string Host = "";
    public int Port = 25;
    public bool EnableSSL;
    public bool UseStartTls;

    /// <summary>
    /// EnableSSL off gives None whatever UseStartTls says. With both on it gives StartTls, and with
    /// only EnableSSL it gives SslOnConnect.
    /// </summary>
    public SecureSocketOptions Security => !EnableSSL ? SecureSocketOptions.None : UseStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect;

    public void Connect() => m_smtp = ((ISmtpConnection)this).Connect(Host, Port);

    SmtpStream ISmtpConnection.Connect(string host, int port)
    {
        // Ends any previous session first, so reconnecting does not leave the old socket open.
        Close();
        m_tcp = new TcpClient();
        // Port 0 chooses a default: 465 for SslOnConnect, and 25 otherwise, including for
        // STARTTLS.
        m_tcp.Connect(host, port == 0 ? (Security == SecureSocketOptions.SslOnConnect ? 465 : 25) : port);
        Stream s = m_tcp.GetStream();
        if (Security == SecureSocketOptions.SslOnConnect)
        {
            var ssl = new SslStream(s, false);
            ssl.AuthenticateAsClient(host);
            s = ssl;
        }
        var smtp = new SmtpStream(s);
        smtp.Read(220);
        smtp.Command("EHLO " + Environment.MachineName, 250);
        if (Security == SecureSocketOptions.StartTls)
        {
            smtp.Command("STARTTLS", 220);
            smtp.StartTls(host);
            // EHLO is sent again because an SMTP session restarts after STARTTLS and the earlier
            // capability list no longer holds.
            smtp.Command("EHLO " + Environment.MachineName, 250);
        }
        return smtp;
    }

    private SmtpStream Smtp => m_smtp ?? throw new InvalidOperationException("SMTP client is not connected");

    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));

    public void Authenticate(string userName, string password)
    {
        Smtp.Command("AUTH LOGIN", 334);
        // The server prompts with 334 for the user name and then for the password. Each is sent as
        // UTF-8 Base64, and 235 means login succeeded.
        Smtp.Command(B64(userName), 334);
        Smtp.Command(B64(password), 235);
    }

    /// <summary>
    /// Printable ASCII is kept as is. Anything else becomes a UTF-8 encoded-word, so "Ü" gives
    /// "=?UTF-8?B?w5w=?=".
    /// </summary>
    private static string Header(string s) => s.All(c => c >= 32 && c < 127) ? s : "=?UTF-8?B?" + B64(s) + "?=";

    public void Send(ESMailMessage msg)
    {
        // Recipients may be separated by commas or semicolons. "a@x; ,b@y" yields two addresses,
        // and a blank list throws before any command is sent.
        string[] to = (msg.To ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x != "").ToArray();
        if (to.Length == 0) throw new InvalidOperationException("SMTP: no recipient");
        Smtp.Command("MAIL FROM:<" + msg.From + ">", 250);
        foreach (string r in to) Smtp.Command("RCPT TO:<" + r + ">", 250);
        Smtp.Command("DATA", 354);
        var sb = new StringBuilder();
        sb.Append("From: ").Append(string.IsNullOrEmpty(msg.NickName) ? "" : Header(msg.NickName) + " ").Append('<').Append(msg.From).Append(">\r\n");
        sb.Append("To: ").Append(string.Join(", ", to)).Append("\r\n");
        sb.Append("Subject: ").Append(Header(msg.Subject ?? "")).Append("\r\n");
        sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
        sb.Append("MIME-Version: 1.0\r\n");
        // A body whose first non-space character is "<" is sent as HTML.
        string type = (msg.Body ?? "").TrimStart().StartsWith("<") ? "text/html" : "text/plain";
        string boundary = "=_es_" + Guid.NewGuid().ToString("N");
        // Only with attachments is the body wrapped in multipart/mixed, opened by the first
        // boundary.
        if (msg.Attachments.Count > 0)
            sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n--").Append(boundary).Append("\r\n");
        sb.Append("Content-Type: ").Append(type).Append("; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
        sb.Append(Wrap(Convert.ToBase64String(Encoding.UTF8.GetBytes(msg.Body ?? ""))));
        foreach (string file in msg.Attachments)
        {
            string name = Path.GetFileName(file);
            sb.Append("--").Append(boundary).Append("\r\nContent-Type: application/octet-stream; name=\"").Append(Header(name)).Append("\"\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"").Append(Header(name)).Append("\"\r\n\r\n");
            sb.Append(Wrap(Convert.ToBase64String(File.ReadAllBytes(file))));
        }
        if (msg.Attachments.Count > 0) sb.Append("--").Append(boundary).Append("--\r\n");
        foreach (string line in sb.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None))
            Smtp.Write(line.StartsWith(".") ? "." + line : line);
        // A line holding only "." ends DATA, and 250 means the message was accepted.
        Smtp.Command(".", 250);
    }

    private static string Wrap(string b64)
    {
        var sb = new StringBuilder();
        // Cuts Base64 into lines of at most 76 characters. For example, 200 characters give lines
        // of 76, 76 and 48.
        for (int i = 0; i < b64.Length; i += 76) sb.Append(b64, i, Math.Min(76, b64.Length - i)).Append("\r\n");
        return sb.ToString();
    }

    public void Close()
    {
        // A failed QUIT is ignored so that the stream and socket are still released.
        try { if (m_smtp != null) m_smtp.Command("QUIT", 221); }
        catch (Exception) { }
        m_smtp?.Dispose();
        m_tcp?.Close();
        m_smtp = null;
        m_tcp = null;
    }
}
