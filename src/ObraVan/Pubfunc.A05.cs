using System;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>Splits s at the first sep into left and right; false (left all of s, right empty) when s has no sep.</summary>
        public static bool SplitStr(string s, string sep, ref string left, ref string right)
        {
            s = s ?? "";
            int i = string.IsNullOrEmpty(sep) ? -1 : s.IndexOf(sep, StringComparison.Ordinal);
            left = i < 0 ? s : s.Substring(0, i);
            right = i < 0 ? "" : s.Substring(i + sep.Length);
            return i >= 0;
        }
    }
}
