using System;
using System.Linq;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>A name not used before, for keys and files: the time to the millisecond and four random digits.</summary>
        public static string GetRndName() => DateTime.Now.ToString("yyyyMMddHHmmssfff") + RandomNumberStr(4);

        /// <summary>Whether item is one of the items of the sep-separated list.</summary>
        public static bool ItemExists(string item, string list, string sep = ",") =>
            !string.IsNullOrEmpty(list) && list.Split(new[] { sep }, StringSplitOptions.None).Contains(item ?? "");

        /// <summary>The current time as digits (yyyyMMddHHmmssfff), for names that must differ between calls; callers pass 0 or nothing.</summary>
        public static string GetTimestamp(int kind = 0) => DateTime.Now.ToString("yyyyMMddHHmmssfff");

        /// <summary>Whether s is a whole number.</summary>
        public static bool IsInt(string s) => long.TryParse((s ?? "").Trim(), out _);
    }
}
