using System;
using System.IO;
using System.Security.Cryptography;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>The MD5 of a file's bytes as hex, upper-case when upper (else lower-case); "" when the file cannot be read.</summary>
        public static string MD5_File(string path, bool upper)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (FileStream fs = File.OpenRead(path))
                {
                    string hex = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
                    return upper ? hex : hex.ToLower();
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return "";
            }
        }

        /// <summary>A file's bytes as base64 ("" when the file cannot be read).</summary>
        public static string File2Base64(string path)
        {
            try { return Convert.ToBase64String(File.ReadAllBytes(path)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return "";
            }
        }

        /// <summary>Writes base64 data to path (its folder made as needed); false when the text is not base64 or the file cannot be written.</summary>
        public static bool Base642File(string base64, string path)
        {
            try
            {
                byte[] data = Convert.FromBase64String(base64 ?? "");
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(path, data);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return false;
            }
        }
    }
}
