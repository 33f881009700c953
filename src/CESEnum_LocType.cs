/// <summary>Kind of a location (longitude/latitude) domain, stored as a number in ES_DataDomain.LocType.</summary>
public enum CESEnum_LocType
{
    other = 0
}
