/// <summary>
/// Relative date range of a filter item (attribute itemData). A filter written without itemData
/// reads as 0 and uses the values typed by the user.
/// </summary>
public enum CesEnum_FilterDateType
{
    CesUserDefined = 0,
    CesToday = 1,
    CesYesterday = 2,
    CesWeek = 3,
    CesMonth = 4,
    CesQuarter = 5,
    CesYear = 6
}
