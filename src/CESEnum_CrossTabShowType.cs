/// <summary>How a cross table shows its data (ES_Rtts.ShowType), kept as the number stored.</summary>
public enum CESEnum_CrossTabShowType
{
}
