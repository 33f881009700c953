/// <summary>Who fills a receive-data task's records (attribute fillerOption of its XmlData para): the named user, else the user a main-table field names.</summary>
public enum CESEnum_fillereoption
{
    specifyThis = 0
}
