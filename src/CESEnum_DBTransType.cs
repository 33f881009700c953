/// <summary>How a data source takes part in transactions (ES_DataSource.SupportTrans), stored as its number.</summary>
public enum CESEnum_DBTransType
{
}
