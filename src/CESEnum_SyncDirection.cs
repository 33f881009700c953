/// <summary>Which way a template's records travel (ES_SubscribeScope.Direction): from the publisher to a subscriber, back, or both.</summary>
public enum CESEnum_SyncDirection
{
    Main2Sub = 0,
    Sub2Main = 1,
    Both = 2
}
