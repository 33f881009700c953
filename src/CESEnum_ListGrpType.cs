/// <summary>Grouping of a list standard (ES_StdList.HasGrp): none, or by a tree bound to one of its fields.</summary>
public enum CESEnum_ListGrpType
{
    GrpNone = 0,
    GrpOther = 1
}
