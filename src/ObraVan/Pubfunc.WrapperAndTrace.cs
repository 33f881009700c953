using System;
using System.Linq;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>Writes a trace line (with detail) to the debug output.</summary>
        public static void debug_log(string msg, string detail = "") =>
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + msg + (string.IsNullOrEmpty(detail) ? "" : ": " + detail));

        /// <summary>s without the wrapper around it ("[a]" with "[" and "]" gives "a"); s as it is when not wrapped.</summary>
        public static string RemoveWrapper(string s, string left, string right)
        {
            s = s ?? "";
            if (s.Length >= left.Length + right.Length && s.StartsWith(left, StringComparison.Ordinal) && s.EndsWith(right, StringComparison.Ordinal))
                return s.Substring(left.Length, s.Length - left.Length - right.Length);
            return s;
        }
    }
}
