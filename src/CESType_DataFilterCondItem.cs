/// <summary>
/// One condition of a data filter: the column TName.FName (TRealName is the table's real name), the
/// operator op ("=", "like", "between", "is null", ...; "count" makes it a condition on the number of
/// records, v then holding the comparison, e.g. ">3"), the values v and v1, the brackets around it and
/// the logic (and/or) joining it to the next condition.
/// </summary>
public class CESType_DataFilterCondItem
{
    public string TName = "";
    public string TRealName = "";
    public string FName = "";
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;
    public string op = "=";
    public string v = "";
    public string v1 = "";
    /// <summary>For a date condition, the relative range (today, this week, ...) or user defined (v, v1).</summary>
    public CesEnum_FilterDateType DateValueType = CesEnum_FilterDateType.CesUserDefined;
    public string LeftBracket = "";
    public string RightBracket = "";
    public string Logic = "and";

    /// <summary>True for a condition on the number of records (op "count").</summary>
    internal bool IsCount => string.Equals(op?.Trim(), "count", System.StringComparison.OrdinalIgnoreCase);
}
