/// <summary>Base types of template fields (ES_Rtfs.BaseType) the template lists ask for: picture and link areas.</summary>
public enum enumBType
{
    TabImage = ObraVan.CESEnum_BaseType.esBaseTypePic,
    TabLink = ObraVan.CESEnum_BaseType.esBaseTypeLink
}
