namespace ObraVan
{
    /// <summary>Which key a lookup uses.</summary>
    public enum CESEnum_KeyName
    {
        esById,
        esByNo,
        esbyname,
        esByDingUserId,
        esByWxUserId,
        esByWxMiniOpenId,
        esByAlias
    }
}
