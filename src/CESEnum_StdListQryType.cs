/// <summary>How a list standard queries its data (ES_StdList.QryType), kept as the number stored.</summary>
public enum CESEnum_StdListQryType
{
}
