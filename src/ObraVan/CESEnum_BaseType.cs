namespace ObraVan
{
    /// <summary>Base type of a domain or report field, as stored in the baseType columns (6 = picture, 7 = link).</summary>
    public enum CESEnum_BaseType
    {
        esBaseTypeString = 1,
        esBaseTypeNum = 2,
        esBaseTypeDate = 3,
        esBaseTypeNText = 4,
        esBaseTypeFpTmp = 5,
        esBaseTypePic = 6,
        esBaseTypeLink = 7
    }
}
