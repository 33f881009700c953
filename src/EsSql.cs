/// <summary>Helpers for SQL text the code builds itself.</summary>
public static class EsSql
{
    /// <summary>The text as it goes inside a quoted SQL literal: single quotes doubled.</summary>
    public static string Escape(string s) => (s ?? "").Replace("'", "''");
}
