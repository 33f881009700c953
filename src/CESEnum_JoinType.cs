/// <summary>How a data source's tables are joined to the application's (ES_DataSource.JoinType), stored as its number.</summary>
public enum CESEnum_JoinType
{
}
