using System;
using System.Text;

namespace ObraVan
{
    /// <summary>
    /// Password helpers: SM3 hashing (GB/T 32905-2016) and SM4 encryption (GB/T 32907-2016,
    /// ECB with PKCS#7 padding), written from the published algorithm specifications.
    /// </summary>
    public static partial class DBHelper
    {
        /// <summary>
        /// The tree holds the password key only as placeholders, spelled differently at different
        /// call sites ("&lt;SM4_KEY&gt;", "SM4_KEY_PLACEHOLDER", ...). They name the one key, which
        /// DecryptSM4 without a key uses too.
        /// </summary>
        internal const string PwdSM4Key = "<SM4_KEY>";

        /// <summary>SM3 digest of the text's UTF-8 bytes, as 64 lower-case hex digits.</summary>
        public static string SM3_Str(string text) => Hex(SM3(Encoding.UTF8.GetBytes(text ?? "")));

        /// <summary>SM4 encryption of the text's UTF-8 bytes, as upper-case hex.</summary>
        public static string EncryptSM4(string text, string key = PwdSM4Key)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            int pad = 16 - data.Length % 16;
            byte[] block = new byte[data.Length + pad];
            Buffer.BlockCopy(data, 0, block, 0, data.Length);
            for (int i = data.Length; i < block.Length; i++) block[i] = (byte)pad;
            uint[] rk = SM4Keys(key);
            for (int i = 0; i < block.Length; i += 16) SM4Block(block, i, rk, false);
            return Hex(block).ToUpperInvariant();
        }

        /// <summary>The text EncryptSM4 was given; "" for an empty or malformed cipher text.</summary>
        public static string DecryptSM4(string cipher, string key = PwdSM4Key)
        {
            if (string.IsNullOrEmpty(cipher) || cipher.Length % 32 != 0) return "";
            byte[] block = new byte[cipher.Length / 2];
            for (int i = 0; i < block.Length; i++)
                if (!byte.TryParse(cipher.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber, null, out block[i])) return "";
            uint[] rk = SM4Keys(key);
            for (int i = 0; i < block.Length; i += 16) SM4Block(block, i, rk, true);
            int pad = block[block.Length - 1];
            if (pad < 1 || pad > 16) return "";
            return Encoding.UTF8.GetString(block, 0, block.Length - pad);
        }

        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        private static uint Rol(uint x, int n) => (x << n) | (x >> (32 - n));

        #region SM3
        private static readonly uint[] SM3IV = { 0x7380166f, 0x4914b2b9, 0x172442d7, 0xda8a0600, 0xa96f30bc, 0x163138aa, 0xe38dee4d, 0xb0fb0e4e };

        private static uint P0(uint x) => x ^ Rol(x, 9) ^ Rol(x, 17);
        private static uint P1(uint x) => x ^ Rol(x, 15) ^ Rol(x, 23);

        internal static byte[] SM3(byte[] msg)
        {
            long bits = (long)msg.Length * 8;
            int len = ((msg.Length + 8) / 64 + 1) * 64;
            byte[] m = new byte[len];
            Buffer.BlockCopy(msg, 0, m, 0, msg.Length);
            m[msg.Length] = 0x80;
            for (int i = 0; i < 8; i++) m[len - 1 - i] = (byte)(bits >> (8 * i));
            uint[] v = (uint[])SM3IV.Clone();
            uint[] w = new uint[68], w1 = new uint[64];
            for (int off = 0; off < len; off += 64)
            {
                for (int j = 0; j < 16; j++) w[j] = (uint)(m[off + 4 * j] << 24 | m[off + 4 * j + 1] << 16 | m[off + 4 * j + 2] << 8 | m[off + 4 * j + 3]);
                for (int j = 16; j < 68; j++) w[j] = P1(w[j - 16] ^ w[j - 9] ^ Rol(w[j - 3], 15)) ^ Rol(w[j - 13], 7) ^ w[j - 6];
                for (int j = 0; j < 64; j++) w1[j] = w[j] ^ w[j + 4];
                uint a = v[0], b = v[1], c = v[2], d = v[3], e = v[4], f = v[5], g = v[6], h = v[7];
                for (int j = 0; j < 64; j++)
                {
                    uint t = j < 16 ? 0x79cc4519u : 0x7a879d8au;
                    uint ss1 = Rol(Rol(a, 12) + e + Rol(t, j % 32), 7);
                    uint ss2 = ss1 ^ Rol(a, 12);
                    uint ff = j < 16 ? a ^ b ^ c : (a & b) | (a & c) | (b & c);
                    uint gg = j < 16 ? e ^ f ^ g : (e & f) | (~e & g);
                    uint tt1 = ff + d + ss2 + w1[j];
                    uint tt2 = gg + h + ss1 + w[j];
                    d = c; c = Rol(b, 9); b = a; a = tt1;
                    h = g; g = Rol(f, 19); f = e; e = P0(tt2);
                }
                v[0] ^= a; v[1] ^= b; v[2] ^= c; v[3] ^= d; v[4] ^= e; v[5] ^= f; v[6] ^= g; v[7] ^= h;
            }
            byte[] r = new byte[32];
            for (int i = 0; i < 8; i++) { r[4 * i] = (byte)(v[i] >> 24); r[4 * i + 1] = (byte)(v[i] >> 16); r[4 * i + 2] = (byte)(v[i] >> 8); r[4 * i + 3] = (byte)v[i]; }
            return r;
        }
        #endregion

        #region SM4
        private static readonly byte[] SBox =
        {
            0xd6, 0x90, 0xe9, 0xfe, 0xcc, 0xe1, 0x3d, 0xb7, 0x16, 0xb6, 0x14, 0xc2, 0x28, 0xfb, 0x2c, 0x05,
            0x2b, 0x67, 0x9a, 0x76, 0x2a, 0xbe, 0x04, 0xc3, 0xaa, 0x44, 0x13, 0x26, 0x49, 0x86, 0x06, 0x99,
            0x9c, 0x42, 0x50, 0xf4, 0x91, 0xef, 0x98, 0x7a, 0x33, 0x54, 0x0b, 0x43, 0xed, 0xcf, 0xac, 0x62,
            0xe4, 0xb3, 0x1c, 0xa9, 0xc9, 0x08, 0xe8, 0x95, 0x80, 0xdf, 0x94, 0xfa, 0x75, 0x8f, 0x3f, 0xa6,
            0x47, 0x07, 0xa7, 0xfc, 0xf3, 0x73, 0x17, 0xba, 0x83, 0x59, 0x3c, 0x19, 0xe6, 0x85, 0x4f, 0xa8,
            0x68, 0x6b, 0x81, 0xb2, 0x71, 0x64, 0xda, 0x8b, 0xf8, 0xeb, 0x0f, 0x4b, 0x70, 0x56, 0x9d, 0x35,
            0x1e, 0x24, 0x0e, 0x5e, 0x63, 0x58, 0xd1, 0xa2, 0x25, 0x22, 0x7c, 0x3b, 0x01, 0x21, 0x78, 0x87,
            0xd4, 0x00, 0x46, 0x57, 0x9f, 0xd3, 0x27, 0x52, 0x4c, 0x36, 0x02, 0xe7, 0xa0, 0xc4, 0xc8, 0x9e,
            0xea, 0xbf, 0x8a, 0xd2, 0x40, 0xc7, 0x38, 0xb5, 0xa3, 0xf7, 0xf2, 0xce, 0xf9, 0x61, 0x15, 0xa1,
            0xe0, 0xae, 0x5d, 0xa4, 0x9b, 0x34, 0x1a, 0x55, 0xad, 0x93, 0x32, 0x30, 0xf5, 0x8c, 0xb1, 0xe3,
            0x1d, 0xf6, 0xe2, 0x2e, 0x82, 0x66, 0xca, 0x60, 0xc0, 0x29, 0x23, 0xab, 0x0d, 0x53, 0x4e, 0x6f,
            0xd5, 0xdb, 0x37, 0x45, 0xde, 0xfd, 0x8e, 0x2f, 0x03, 0xff, 0x6a, 0x72, 0x6d, 0x6c, 0x5b, 0x51,
            0x8d, 0x1b, 0xaf, 0x92, 0xbb, 0xdd, 0xbc, 0x7f, 0x11, 0xd9, 0x5c, 0x41, 0x1f, 0x10, 0x5a, 0xd8,
            0x0a, 0xc1, 0x31, 0x88, 0xa5, 0xcd, 0x7b, 0xbd, 0x2d, 0x74, 0xd0, 0x12, 0xb8, 0xe5, 0xb4, 0xb0,
            0x89, 0x69, 0x97, 0x4a, 0x0c, 0x96, 0x77, 0x7e, 0x65, 0xb9, 0xf1, 0x09, 0xc5, 0x6e, 0xc6, 0x84,
            0x18, 0xf0, 0x7d, 0xec, 0x3a, 0xdc, 0x4d, 0x20, 0x79, 0xee, 0x5f, 0x3e, 0xd7, 0xcb, 0x39, 0x48,
        };

        private static readonly uint[] FK = { 0xa3b1bac6, 0x56aa3350, 0x677d9197, 0xb27022dc };

        private static uint Tau(uint a) =>
            (uint)(SBox[a >> 24] << 24 | SBox[(a >> 16) & 0xff] << 16 | SBox[(a >> 8) & 0xff] << 8 | SBox[a & 0xff]);

        /// <summary>
        /// The 32 round keys. A key of 32 hex digits is used as it is; any other key text (the
        /// placeholders above) gives its key as the first 16 bytes of its SM3 digest.
        /// </summary>
        private static uint[] SM4Keys(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Contains("SM4_KEY")) key = PwdSM4Key;
            byte[] mk = new byte[16];
            bool hex = key.Length == 32;
            for (int i = 0; hex && i < 16; i++)
                hex = byte.TryParse(key.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber, null, out mk[i]);
            if (!hex) Buffer.BlockCopy(SM3(Encoding.UTF8.GetBytes(key)), 0, mk, 0, 16);
            uint[] k = new uint[36], rk = new uint[32];
            for (int i = 0; i < 4; i++) k[i] = (uint)(mk[4 * i] << 24 | mk[4 * i + 1] << 16 | mk[4 * i + 2] << 8 | mk[4 * i + 3]) ^ FK[i];
            for (int i = 0; i < 32; i++)
            {
                uint ck = 0;
                for (int j = 0; j < 4; j++) ck = ck << 8 | (uint)((4 * i + j) * 7 % 256);
                uint b = Tau(k[i + 1] ^ k[i + 2] ^ k[i + 3] ^ ck);
                rk[i] = k[i + 4] = k[i] ^ b ^ Rol(b, 13) ^ Rol(b, 23);
            }
            return rk;
        }

        /// <summary>Encrypts (or, with the round keys reversed, decrypts) the 16 bytes at off in place.</summary>
        private static void SM4Block(byte[] d, int off, uint[] rk, bool decrypt)
        {
            uint[] x = new uint[36];
            for (int i = 0; i < 4; i++) x[i] = (uint)(d[off + 4 * i] << 24 | d[off + 4 * i + 1] << 16 | d[off + 4 * i + 2] << 8 | d[off + 4 * i + 3]);
            for (int i = 0; i < 32; i++)
            {
                uint b = Tau(x[i + 1] ^ x[i + 2] ^ x[i + 3] ^ rk[decrypt ? 31 - i : i]);
                x[i + 4] = x[i] ^ b ^ Rol(b, 2) ^ Rol(b, 10) ^ Rol(b, 18) ^ Rol(b, 24);
            }
            for (int i = 0; i < 4; i++)
            {
                uint y = x[35 - i];
                d[off + 4 * i] = (byte)(y >> 24); d[off + 4 * i + 1] = (byte)(y >> 16); d[off + 4 * i + 2] = (byte)(y >> 8); d[off + 4 * i + 3] = (byte)y;
            }
        }
        #endregion
    }
}
