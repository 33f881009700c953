namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>The text EncryptSM4 made under key: the decryption cNFSServer (and ESM) call by this name.</summary>
        public static string fzg(string cipher, string key) => DecryptSM4(cipher, key);
    }
}
