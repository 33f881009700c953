namespace SpireHelper
{
    /// <summary>
    /// The office library's licence binding (cESM.BindSpireKey), which this tree does not hold: it
    /// refuses every key, as a licence stand-in must; the caller goes on without it.
    /// </summary>
    public static class SpireHelper
    {
        public static void BindSpireKey(string key) => throw new System.NotSupportedException();
    }
}
