/*
 * Keeps separator-joined lists and makes random strings. Items are appended to a list, and
 * duplicates are skipped unless allowDup is set. Random digit or letter strings are all drawn from
 * one shared generator.
 */
using System;
using System.Linq;
using System.Text;

namespace ObraVan
{
    /// <summary>General string and list helpers.</summary>
    public static partial class Pubfunc
    {
        /// <summary>
        /// Random is not thread-safe, so every draw from this one shared instance is made under a
        /// lock on it.
        /// </summary>
        private static readonly Random s_rnd = new Random();

        /// <summary>Appends item to the sep-separated list; an item already there is added again only when allowDup.</summary>
        public static void f_appItemToList(string item, ref string list, string sep = ",", bool allowDup = false)
        {
            if (string.IsNullOrEmpty(item)) return;
            if (string.IsNullOrEmpty(list)) { list = item; return; }
            // The duplicate check is exact and case-sensitive, so "A" is still appended to "a,b".
            if (!allowDup && list.Split(new[] { sep }, StringSplitOptions.None).Contains(item)) return;
            list += sep + item;
        }

        public static string RandomNumberStr(int length) => Random(length, "0123456789");

        public static string RandomString(int length) => Random(length, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789");

        private static string Random(int length, string chars)
        {
            var sb = new StringBuilder(length);
            // The lock covers the whole loop, so one string is never interleaved with another
            // thread's draws.
            lock (s_rnd)
                for (int i = 0; i < length; i++) sb.Append(chars[s_rnd.Next(chars.Length)]);
            return sb.ToString();
        }
    }
}
