using ObraVan;

namespace ESCore
{
    /// <summary>The names the workflow engine and the query rules call ESCasePic's members by (the facade's are in ESCasePic.FacadeNames.cs).</summary>
    public partial class ESCasePic
    {
        /// <summary>A query rule's fill: copies the pictures (isPic) or links numbered nos of this database into the local cache for kk; getLinkFile brings the link files too (ApplyFill_PicOrLink).</summary>
        internal bool bws(IDBAccessor localDba, string kk, string nos, bool isPic, bool getLinkFile)
            => ApplyFill_PicOrLink(localDba, kk, nos, isPic, getLinkFile);

        /// <summary>Readies the store for the workflow's copies: the default file-server folder (InitNfsFolder).</summary>
        internal void bxh() => InitNfsFolder();

        /// <summary>Copies the pictures or links of record fromRcId to toRcId (CopyPicLinkOfRc); with no and toRtfId only that file, into that field.</summary>
        internal void CopyCasePics(string fromRcId, string toRcId, string rtId, string kk, CESEnum_PicOrLink kind, string no = "", int toRtfId = 0)
            => CopyPicLinkOfRc(fromRcId, toRcId, rtId, kk, kind, no, toRtfId);
        internal void bxx(string fromRcId, string toRcId, string rtId, string kk, CESEnum_PicOrLink kind, string no = "", int toRtfId = 0)
            => CopyPicLinkOfRc(fromRcId, toRcId, rtId, kk, kind, no, toRtfId);
    }
}
