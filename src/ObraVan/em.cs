using System.Linq;

namespace ObraVan
{
    // In ObraVan (imported everywhere) rather than the global namespace, so that a file's own alias
    // em (cESM.HandoverAndQueues.cs: ESMultiLanguage_VSNET.cESBaseMultiLang) takes precedence over it.
    /// <summary>
    /// Message texts by resource key. The texts are resources this tree does not hold, so a key
    /// stands for its text, with any arguments after it.
    /// </summary>
    public static class em
    {
        private static string Key(object key, params string[] args) =>
            args == null || args.Length == 0 ? key.ToString() : key + " " + string.Join(" ", args.Where(a => !string.IsNullOrEmpty(a)));

        public static string gby(string key, string defaultText = "") => Key(key);
        public static string gby(int key, string defaultText = "") => Key(key);
        public static string GetText(string key, string defaultText = "") => Key(key);
        public static string gbz(string key, params string[] args) => Key(key, args);
        public static string gbz(int key, params string[] args) => Key(key, args);
        public static string Ge(int key) => Key(key);
        public static string gcb(int key) => Key(key);
        public static string gca(int key, string defaultText = "") => Key(key);
    }
}
