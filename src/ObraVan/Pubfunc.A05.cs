namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>Splits s at the first sep into left and right; without sep all of s is left and right is empty.</summary>
        public static void SplitStr(string s, string sep, ref string left, ref string right)
        {
            s = s ?? "";
            int i = string.IsNullOrEmpty(sep) ? -1 : s.IndexOf(sep, System.StringComparison.Ordinal);
            left = i < 0 ? s : s.Substring(0, i);
            right = i < 0 ? "" : s.Substring(i + sep.Length);
        }
    }
}
