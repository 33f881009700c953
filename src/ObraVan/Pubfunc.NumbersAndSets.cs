using System;
using System.Globalization;
using System.Linq;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>The items of list a that list b holds too (both sep-separated), in a's order.</summary>
        public static string f_setMixed(string a, string b, char sep = ',')
        {
            var inB = (b ?? "").Split(sep).Where(x => x != "").ToList();
            return string.Join(sep.ToString(), (a ?? "").Split(sep).Where(x => x != "" && inB.Contains(x)).Distinct());
        }

        /// <summary>True when s reads as a number (digits with an optional sign, decimal point and exponent).</summary>
        public static bool IsNumeric(string s) =>
            !string.IsNullOrWhiteSpace(s) && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _);

        /// <summary>A number for a file name of its own: the time in ticks and five random digits.</summary>
        public static string RandomNo() => DateTime.Now.Ticks.ToString() + RandomNumberStr(5);
    }
}
