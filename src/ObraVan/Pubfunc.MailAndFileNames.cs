using System.Linq;
using System.Text.RegularExpressions;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>Whether the text is one mail address (name@domain.tld).</summary>
        public static bool IsMail(string s) =>
            !string.IsNullOrEmpty(s) && Regex.IsMatch(s.Trim(), @"^[^@\s,;<>]+@[^@\s,;<>]+\.[^@\s,;<>.]+$");

        /// <summary>The name without the characters a file name cannot hold (* ? " &lt; &gt; | and control characters), trimmed; path separators stay.</summary>
        public static string PureFileName(string name) =>
            new string((name ?? "").Where(c => c >= 32 && "*?\"<>|".IndexOf(c) < 0).ToArray()).Trim();
    }
}
