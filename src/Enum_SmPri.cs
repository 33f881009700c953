/// <summary>ES_SmQSend.Pri (sent highest first): ordinary messages are queued with 1, as the work-item and reminder messages are.</summary>
public enum Enum_SmPri
{
    medium = 1
}
