using System.Collections.Generic;
using ObraVan;

namespace ESCore
{
    public partial class ESCasePic
    {
        /// <summary>A query rule's fill: copies the pictures (isPic) or links numbered nos of this database into the local cache for kk; getLinkFile brings the link files too (ApplyFill_PicOrLink).</summary>
        internal bool bws(IDBAccessor localDba, string kk, string nos, bool isPic, bool getLinkFile)
            => ApplyFill_PicOrLink(localDba, kk, nos, isPic, getLinkFile);

        /// <summary>Readies the picture table (ES_CasePic) and the default file-server folder for storing pictures of added properties.</summary>
        internal void SetCasePicTable()
        {
            ClearValuesAndFilter();
            InitNfsFolder();
        }

        internal void BuildSql_Imp() => SetCasePicTable();

        /// <summary>Stores the pictures of added properties: each record's old pictures go, the ones whose file exists are saved under their numbers (SavePicsOfList).</summary>
        internal bool AddCasePicOrders_UsingListStr(List<CESType_PicOrLinkInfo> picsOrLinks) => SavePicsOfList(picsOrLinks);

        internal bool ImpPicOrLinks(List<CESType_PicOrLinkInfo> picsOrLinks) => SavePicsOfList(picsOrLinks);
    }
}
