namespace ESCore
{
    /// <summary>The names the case facade's start-up and Word files (cESM.cs, cESM.3.cs) call ESCasePic's members by.</summary>
    public partial class ESCasePic
    {
        internal bool bxj(CESEnum_PicOrLink kind, string kk, string rtId, string rcId, string rtfIds, ESRtTables rtts, bool append = false, bool makeThumb = false, bool updateLocal = true)
            => SavePicOrLinkIntoDB(kind, kk, rtId, rcId, rtfIds, rtts, append, makeThumb, updateLocal);

        internal string byn(string picNo) => Pic2Link(picNo);

        internal void byk(string kk, string no, ref string path, int byFromNo = 0, bool toGivenPath = false)
            => SrcPic2Local_(kk, no, ref path, byFromNo, toGivenPath);
    }
}
