/// <summary>What a watermark row is for (ES_TmpWaterMarking.UseFor); the sheet properties read and replace the UseFor 0 rows, which they write as customPrint.</summary>
public enum CESEnum_WaterMarkingUseFor
{
    customPrint = 0,
    Export = 1,
    App = 2
}
