namespace ObraVan
{
    /// <summary>SQL helpers called on a string.</summary>
    public static class SqlStringExt
    {
        public static string AddSquareBrackets(this string name) => SqlHelper.AddSquareBrackets(name);
    }
}
