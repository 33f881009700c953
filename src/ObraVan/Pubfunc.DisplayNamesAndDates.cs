using System;
using System.Globalization;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>A display name of the system's resources, which this tree does not hold: the key itself.</summary>
        public static string GetSysDisName(string key) => BaseDBOperator.MsgKey(key);

        /// <summary>A display text of the system's resources with its argument: the key and the argument.</summary>
        public static string GetSysDetailDisName(string key, string arg) => BaseDBOperator.MsgKey(key, arg);

        /// <summary>Whether s reads as a date (and time), as IsDate of VB does.</summary>
        public static bool IsDate(string s) =>
            !string.IsNullOrWhiteSpace(s) && (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out _)
                || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
    }
}
