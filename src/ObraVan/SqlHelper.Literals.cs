namespace ObraVan
{
    public static partial class SqlHelper
    {
        /// <summary>The text as it goes inside a quoted SQL literal: single quotes doubled.</summary>
        public static string gbp(string s) => (s ?? "").Replace("'", "''");
    }
}
