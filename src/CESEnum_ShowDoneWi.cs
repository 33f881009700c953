/// <summary>Which completed work items the home page shows (ES_HomeInfo.ShowDoneWi); the code names no value, it keeps the number.</summary>
public enum CESEnum_ShowDoneWi
{
}
