/// <summary>
/// How a business object is used (ES_BO.OpType); a filter value of -1 lists every kind. Banners are
/// objects for display; an object made without one keeps 0.
/// </summary>
public enum CESEnum_opType
{
    opDisplay = 1
}
