/// <summary>Where a receive-data task's rows come from (attribute ds of its XmlData para): a table of the database, else a file.</summary>
public enum CESEnum_SourceDataFrom
{
    DataBase = 0
}
