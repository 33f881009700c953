/*
 * Gives the facade short and alternative names for members of ESCasePic. Each one forwards its
 * arguments unchanged to a single member of the class and returns that member's result, with no
 * state or checks of its own. Some targets have two names: RmTmps and the first bxa both reach
 * CollectNfsFilesToDel, bxe and RollBPic both reach CancelApplyPicLinkRefresh, and
 * bxj/SavePicOrLinks and byi/SaveFlushNo are interchangeable pairs.
 */
using ObraVan;

namespace ESCore
{
    /// <summary>
    /// The members the facade (cESM) calls by their short names, and by the names of its rewritten
    /// parts (cESM.CaseCommit), each the member of this class that does the work.
    /// </summary>
    public partial class ESCasePic
    {
        /// <summary>
        /// This bxa and the next differ only in parameter types, so a call takes a string of record
        /// ids or an ESRtField and the compiler picks the target from that.
        /// </summary>
        internal void bxa(string rcIds, bool noMerge = false, string excludeNos = "", CESEnum_PicOrLink kind = CESEnum_PicOrLink.none) => CollectNfsFilesToDel(rcIds, noMerge, excludeNos, kind);
        internal void bxa(ESRtField field, bool delete = true) => DelFilesOfField(field, delete);
        /// <summary>
        /// RmTmps passes only rcIds, so the other parameters take CollectNfsFilesToDel's own
        /// defaults rather than the ones bxa declares.
        /// </summary>
        internal void RmTmps(string rcIds) => CollectNfsFilesToDel(rcIds);
        internal void bxd() => EndApplyPicLinkRefresh();
        internal void bxe() => CancelApplyPicLinkRefresh();
        internal void RollBPic() => CancelApplyPicLinkRefresh();
        internal bool bxf() => BeginApplyPicLinkRefresh();
        /// <summary>
        /// When a caller omits them, append and makeThumb are false and updateLocal is true; these
        /// defaults are set here, so they apply whatever SavePicOrLinkIntoDB declares.
        /// </summary>
        internal bool bxj(CESEnum_PicOrLink kind, string kk, string rtId, string rcId, string rtfIds, ESRtTables rtts, bool append = false, bool makeThumb = false, bool updateLocal = true) =>
            SavePicOrLinkIntoDB(kind, kk, rtId, rcId, rtfIds, rtts, append, makeThumb, updateLocal);
        internal bool SavePicOrLinks(CESEnum_PicOrLink kind, string kk, string rtId, string rcId, string rtfIds, ESRtTables rtts, bool append = false, bool makeThumb = false, bool updateLocal = true) =>
            SavePicOrLinkIntoDB(kind, kk, rtId, rcId, rtfIds, rtts, append, makeThumb, updateLocal);
        internal void bxk(CESEnum_PicOrLink kind, string rcId, string useNo = "") => DelOldRecord(kind, rcId, useNo);
        internal bool bxs(string rcId, ref string fileName, string dir) => GetRcFile(rcId, ref fileName, dir);
        internal void bxw(string kk, string rcId, string no, ref string path, bool byFromNo = false) => LinkFile2Local(kk, rcId, no, ref path, byFromNo);
        /// <summary>
        /// An omitted sh, rtfId, r or c is 0 and an omitted timeout is 1, as supplied here.
        /// </summary>
        internal void bxz(CESEnum_PicOrLink kind, ref string toNo, string fromNo, string rtId, string fromRcId, string kk, bool fromDb, string toRcId, int sh = 0, int rtfId = 0, int r = 0, int c = 0, int timeout = 1) =>
            CopyFileTo_(kind, ref toNo, fromNo, rtId, fromRcId, kk, fromDb, toRcId, sh, rtfId, r, c, timeout);
        internal string bya(string rtId) => GetRcIdsSavedInDb(rtId);
        internal string byb(string rtId) => GetRcIdsSavedInNfs(rtId);
        internal bool byc(CESEnum_PicOrLink kind, string no, ref string path) => GetFileToLocal(kind, no, ref path);
        internal string bye() => GetSysPwd();
        internal bool byf(string rtId, string rcId, bool isPic = true) => MoveDb2Nfs(rtId, rcId, isPic);
        internal bool byg(string rtId, string rcId, bool isPic = true) => MoveNfs2Db(rtId, rcId, isPic);
        internal bool byi() => ApplySaveIntoChange();
        internal bool SaveFlushNo() => ApplySaveIntoChange();
        internal void byk(string kk, string no, ref string path, int byFromNo = 0, bool toGivenPath = false) => SrcPic2Local_(kk, no, ref path, byFromNo, toGivenPath);
        internal bool byl(CESType_PicOrLinkInfo[,] infos, int picCount, int linkCount) => BatchInsPicOrLink(infos, picCount, linkCount);
        internal string byn(string picNo) => Pic2Link(picNo);
    }
}
