public partial class ESTmpWordRepo
{
    /// <summary>The id of the Word template named rtName, "" when there is none (SearchRtId_ByTmpName).</summary>
    internal string cxy(string rtName) => SearchRtId_ByTmpName(rtName);
}
