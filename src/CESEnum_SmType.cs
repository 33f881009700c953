/// <summary>What a queued short message is about (ES_SmQSend.SmType); work-item messages are SmType 1.</summary>
public enum CESEnum_SmType
{
    smDm = 0,
    smWi = 1,
    smQryRmd = 2,
    smVerify = 3
}
