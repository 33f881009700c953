namespace ESMultiLanguage_VSNET
{
    /// <summary>Message texts by resource key, as the facade's hand-over names them: the key stands for its text (see em).</summary>
    public static class cESBaseMultiLang
    {
        public static string gby(string key, string defaultText = "") => ObraVan.em.gby(key, defaultText);
    }
}
