using ObraVan;

/// <summary>SQL text helpers of the template code.</summary>
public static class cESBase
{
    /// <summary>The parameter placeholder for SQL sent through the accessor: "?" on every database (the accessor binds the places in order).</summary>
    public static string f_getPortablePlaceholder(string dbProp) => "?";
}
