/// <summary>Which totals a cross table computes (ES_Rtts.StatisticType), kept as the number stored.</summary>
public enum CESEnum_StatisticType
{
}
