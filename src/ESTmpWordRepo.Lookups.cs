public partial class ESTmpWordRepo
{
    /// <summary>The id of the Word template named rtName, "" when there is none (SearchRtId_ByTmpName).</summary>
    internal string cxy(string rtName) => SearchRtId_ByTmpName(rtName);

    /// <summary>Before a Word template's data is filled or saved: its definition and local tables in the cache are refreshed when its version changed (DownloadTmpName).</summary>
    internal void cyf(LocalDB localdb, string rtId) => DownloadTmpName(localdb, rtId);

    /// <summary>The user's rights on the Word template as XML, "" without any (GetUserWordAuth).</summary>
    internal string cyh(string rtId, int userId) => GetUserWordAuth(rtId, userId);
}
