using System;
using System.Collections.Generic;

namespace ESCore
{
    /// <summary>The picture import the user and department properties (ESUserRepo, ESDeptRepo) use for their picture fields.</summary>
    public partial class ESCasePic
    {
        /// <summary>Readies the picture table for an import: nothing left of an earlier use.</summary>
        internal void SetCasePicTable() => ClearValuesAndFilter();
        internal void BuildSql_Imp() => ClearValuesAndFilter();

        /// <summary>
        /// Replaces the pictures of each record key (e.g. "12_APF03") by the listed file, inside the
        /// caller's transaction; an entry without a file only removes the old picture. False with
        /// the error when a write fails.
        /// </summary>
        internal bool AddCasePicOrders_UsingListStr(List<CESType_PicOrLinkInfo> picsOrLinks)
        {
            try
            {
                return SavePicsOfList(picsOrLinks);
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
        }
        internal bool ImpPicOrLinks(List<CESType_PicOrLinkInfo> picsOrLinks) => AddCasePicOrders_UsingListStr(picsOrLinks);
    }
}
