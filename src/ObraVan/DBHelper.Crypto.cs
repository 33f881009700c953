using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>The key that EncryptSM4 callers pass for passwords, which the one-argument DecryptSM4 reads with.</summary>
        private const string PwdSM4Key = "<SM4_KEY>";

        private static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");

        /// <summary>The SM3 hash of the UTF-8 text, as upper-case hex.</summary>
        public static string SM3_Str(string s)
        {
            byte[] data = Encoding.UTF8.GetBytes(s ?? "");
            var d = new SM3Digest();
            d.BlockUpdate(data, 0, data.Length);
            var hash = new byte[d.GetDigestSize()];
            d.DoFinal(hash, 0);
            return Hex(hash);
        }

        /// <summary>A 16-byte key made from the key text (its MD5), as SM4 and two-key 3DES take.</summary>
        private static byte[] Key16(string key)
        {
            // The tree holds the password key only as placeholders spelled differently at different call sites
            // ("<SM4_KEY>", "SM4_KEY_PLACEHOLDER", ...): they name the one key the one-argument DecryptSM4 reads with.
            if (key != null && key.Contains("SM4_KEY")) key = PwdSM4Key;
            using (var md5 = MD5.Create()) return md5.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
        }

        private static byte[] SM4(bool encrypt, byte[] data, string key)
        {
            var c = new PaddedBufferedBlockCipher(new SM4Engine(), new Pkcs7Padding());
            c.Init(encrypt, new KeyParameter(Key16(key)));
            return c.DoFinal(data);
        }

        /// <summary>SM4 (ECB, PKCS#7) of the UTF-8 text under key, in Base64; empty text stays empty.</summary>
        public static string EncryptSM4(string plain, string key)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            return Convert.ToBase64String(SM4(true, Encoding.UTF8.GetBytes(plain), key));
        }

        /// <summary>The text EncryptSM4 made under key (by default the password key); empty stays empty.</summary>
        public static string DecryptSM4(string enc, string key = PwdSM4Key)
        {
            if (string.IsNullOrEmpty(enc)) return "";
            return Encoding.UTF8.GetString(SM4(false, Convert.FromBase64String(enc), key));
        }

        private static TripleDES TDes(string key)
        {
            var t = TripleDES.Create();
            t.Key = Key16(key);
            t.Mode = CipherMode.ECB;
            t.Padding = PaddingMode.PKCS7;
            return t;
        }

        /// <summary>3DES (ECB, PKCS#7) of the UTF-8 text under key, in Base64; empty text stays empty.</summary>
        public static string Encrypt3(string plain, string key)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            using (TripleDES t = TDes(key))
            {
                byte[] b = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(t.CreateEncryptor().TransformFinalBlock(b, 0, b.Length));
            }
        }

        /// <summary>The text Encrypt3 made under key; "" when enc is empty or was not made so.</summary>
        public static string Decrypt3(string enc, string key)
        {
            if (string.IsNullOrEmpty(enc)) return "";
            try
            {
                using (TripleDES t = TDes(key))
                {
                    byte[] b = Convert.FromBase64String(enc);
                    return Encoding.UTF8.GetString(t.CreateDecryptor().TransformFinalBlock(b, 0, b.Length));
                }
            }
            catch (FormatException) { return ""; }
            catch (CryptographicException) { return ""; }
        }

        /// <summary>Whether the code runs inside a web request (not in the application server).</summary>
        public static bool ExecOnWeb() => System.Web.HttpContext.Current != null;

        public static bool ExecOnWeb(CESTypeConnState st) => st.isWeb;

        /// <summary>The server's work directory for files (server.ini workDir), or its sub directory key; made when missing.</summary>
        public static string GetKKWkDir(CESTypeConnState st, string key = "")
        {
            string dir = Settings.Get("workDir", Path.Combine(Path.GetTempPath(), "es_work"));
            if (!string.IsNullOrEmpty(key)) dir = Path.Combine(dir, key);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Whether database db exists and holds the platform's tables (an application database made by ESSchemaInstaller).</summary>
        public static bool IsDBValid(IDBAccessor dba, string db)
        {
            var p = new cESParams();
            p.SetText(0, "db", (db ?? "").ToLower());
            IESRecordset rs = dba.ExecQuery("select 1 from information_schema.tables where table_schema=? and table_name='es_homeinfo'", p);
            return rs != null && !rs.eof;
        }
    }
}
