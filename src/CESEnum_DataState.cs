/// <summary>The edit state an entry of a list carries (ESUserRole.State); a removed entry is left out when the list is saved.</summary>
public enum CESEnum_DataState
{
    remove = 3,
}
