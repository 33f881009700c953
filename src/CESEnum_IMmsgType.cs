/// <summary>The kind of a message sent to the message server (cMsgInfo.MsgType).</summary>
public enum CESEnum_IMmsgType
{
    /// <summary>An operation notice about records and work items.</summary>
    msgEsop
}
