/// <summary>Where a cross table puts its totals (ES_Rtts.StatisticPos), kept as the number stored.</summary>
public enum CESEnum_StatisticPos
{
}
