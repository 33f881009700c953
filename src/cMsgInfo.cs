/// <summary>
/// A message to the ES message server (cIMA.SendMsg): its kind, sender id, the operation on
/// records and work items it tells clients about, and its text.
/// </summary>
public class cMsgInfo
{
    public CESEnum_IMmsgType MsgType;
    /// <summary>The sender, as cSendMessage.ConJid builds it (uid@server|db/sesId).</summary>
    public string FromJid = "";
    public CESEnum_IMesop ESop;
    public string ESRcId = "";
    public string ESWiId = "";
    public string Subject = "";
    public string Body = "";
    /// <summary>Work items sent back, as a list.</summary>
    public string BackWi = "";
    /// <summary>Sessions to be ended, as a list.</summary>
    public string StopSesIds = "";
}
