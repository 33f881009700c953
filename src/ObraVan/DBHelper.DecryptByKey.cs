namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>The text EncryptSM4 made under key (a function map's layout, a stored Windows password).</summary>
        public static string fzg(string enc, string key) => DecryptSM4(enc, key);
    }
}
