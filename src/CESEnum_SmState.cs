/// <summary>
/// State of a short message. Waiting messages are State 1 in the send queue; a sent message is
/// archived with smSucc, a failed one with smwait (ESSmsQ.Remove), so smFail is never stored.
/// Received messages start at 0 and are parsed into smRecv or smCmd.
/// </summary>
public enum CESEnum_SmState
{
    none = 0,
    smwait = 1,
    smSucc = 2,
    smFail = 3,
    smRecv = -1,
    smCmd = -2
}
