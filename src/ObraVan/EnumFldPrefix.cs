namespace ObraVan
{
    /// <summary>Prefix put before column names.</summary>
    public enum EnumFldPrefix
    {
        none,
        tableAlias,
        tableName,
        noPrefix,
        NoPrefix
    }
}
