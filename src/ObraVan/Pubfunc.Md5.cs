using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        private static string MD5Hex(string s)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))).Replace("-", "");
        }

        /// <summary>The MD5 of the UTF-8 text as upper-case hex (the form passwords are kept and compared in).</summary>
        public static string MD5_Str(string s) => MD5Hex(s);

        /// <summary>The MD5 of the UTF-8 text as lower-case hex (keys handed out to callers).</summary>
        public static string MD5_Str1(string s) => MD5Hex(s).ToLower();

        /// <summary>Removes every occurrence of item (also as [item]) from the sep-separated list.</summary>
        public static void f_removeItemFromList(string item, ref string list, string sep = ",")
        {
            if (string.IsNullOrEmpty(list)) return;
            list = string.Join(sep, list.Split(new[] { sep }, StringSplitOptions.None)
                .Where(x => !x.Trim('[', ']').Equals(item, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
