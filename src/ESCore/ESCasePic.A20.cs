using ObraVan;

namespace ESCore
{
    public partial class ESCasePic
    {
        /// <summary>A query rule's fill: copies the pictures (isPic) or links numbered nos of this database into the local cache for kk; getLinkFile brings the link files too (ApplyFill_PicOrLink).</summary>
        internal bool bws(IDBAccessor localDba, string kk, string nos, bool isPic, bool getLinkFile)
            => ApplyFill_PicOrLink(localDba, kk, nos, isPic, getLinkFile);
    }
}
