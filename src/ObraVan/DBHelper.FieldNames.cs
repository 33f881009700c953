namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>A field or column name as SQL writes it (quoted as an identifier).</summary>
        public static string GetFldRealname(string name) => SqlHelper.AddSquareBrackets(name);
    }
}
