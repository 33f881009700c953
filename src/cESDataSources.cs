/// <summary>The outside data sources (ES_DataSource) of an application, in the order read.</summary>
public class cESDataSources : BOList<cESDataSource>
{
}
