/// <summary>The kind of a data source (ES_DataSource.DsType); 0 is a database of the home server.</summary>
public enum CESEnum_DsType
{
    /// <summary>A database reached through a link server.</summary>
    ForeignDB = 1
}
