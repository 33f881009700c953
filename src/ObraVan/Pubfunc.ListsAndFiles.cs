using System;
using System.IO;
using System.Linq;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>The integers of a list separated by sep; entries that are not integers are left out.</summary>
        public static int[] ToIntArray(string list, char sep = ',') =>
            (list ?? "").Split(sep).Select(s => int.TryParse(s.Trim().Trim('\''), out int n) ? (int?)n : null).Where(n => n.HasValue).Select(n => n.Value).ToArray();

        /// <summary>Takes the items of minus out of the list set (both separated by sep).</summary>
        public static void f_setMinus(ref string set, string minus, char sep = ',')
        {
            var drop = (minus ?? "").Split(sep);
            set = string.Join(sep.ToString(), (set ?? "").Split(sep).Where(s => s != "" && !drop.Contains(s)));
        }

        /// <summary>A random number of the given count of digits, as text (the first digit is not 0).</summary>
        public static string RandomNumber(int length) =>
            length <= 0 ? "" : Random(1, "123456789") + RandomNumberStr(length - 1);

        /// <summary>The file name of a path, with its extension; dir receives the folder.</summary>
        public static string GetPureFileName(string path, ref string dir)
        {
            path = (path ?? "").Replace('\\', '/');
            int i = path.LastIndexOf('/');
            dir = i < 0 ? "" : path.Substring(0, i);
            return path.Substring(i + 1);
        }

        /// <summary>The extension of a file name (with its dot unless withDot is false), or dft when it has none.</summary>
        public static string GetFileExtend(string fileName, bool withDot = true, string dft = "")
        {
            string ext = Path.GetExtension(fileName ?? "");
            if (ext == "") return dft;
            return withDot ? ext : ext.Substring(1);
        }

        /// <summary>The seconds since 1970-01-01 UTC, as text.</summary>
        public static string GetTimeStamp() => ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
    }
}
