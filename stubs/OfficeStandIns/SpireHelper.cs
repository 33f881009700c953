// Stand-in for an office library this tree does not hold (see README, "Office libraries").
namespace SpireHelper
{
    /// <summary>
    /// The spreadsheet library's key holder. The library itself is not part of this tree: the key
    /// (ES_SysInfo.SpireKey) is kept for it and nothing is unlocked by it.
    /// </summary>
    public static class SpireHelper
    {
        public static string Key { get; private set; } = "";

        public static void BindSpireKey(string key) => Key = key ?? "";
    }
}
