using System.Collections.Generic;

/// <summary>One mail for ESSmtpClient.Send: sender (with its display name), recipients separated by commas, subject, body and attached files.</summary>
public class ESMailMessage
{
    public string From = "";
    public string NickName = "";
    public string To = "";
    public string Subject = "";
    public string Body = "";
    public List<string> Attachments { get; } = new List<string>();

    public void AddAttachment(string fileName) => Attachments.Add(fileName);
}
