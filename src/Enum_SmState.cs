/// <summary>ES_SmQSend.State of a message queued to be sent: CESEnum_SmState.smwait, the state ESSmsQ sends from.</summary>
public enum Enum_SmState
{
    inited = (int)CESEnum_SmState.smwait
}
