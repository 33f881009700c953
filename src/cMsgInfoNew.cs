/// <summary>An operation message for the IM server (cIMA.SendMsgNotify): a cMsgInfo of the operation kind, whose operation and text the caller sets.</summary>
public class cMsgInfoNew
{
    public cMsgInfo MsgInfo { get; } = new cMsgInfo { MsgType = CESEnum_IMmsgType.msgEsop };
}
