using ObraVan;

namespace ESCore
{
    /// <summary>The names the facade (cESM), the workflow engine and the query rules call ESCasePic's members by.</summary>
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

        // A save or delete of records runs between bxf (begin: file-server changes are collected) and, after
        // the commit, byi (records whose template moved between database and file server follow it) and
        // bxd (the collected file-server files are removed); bxe undoes what a failed run left behind.
        internal bool bxf() => BeginApplyPicLinkRefresh();
        internal bool byi() => ApplySaveIntoChange();
        internal bool SaveFlushNo() => ApplySaveIntoChange();
        internal void bxd() => EndApplyPicLinkRefresh();
        internal void bxe() => CancelApplyPicLinkRefresh();
        internal void RollBPic() => CancelApplyPicLinkRefresh();

        /// <summary>Collects the file-server files of records rcIds (or, excluding excludeNos, of one kind) to remove at bxd (CollectNfsFilesToDel).</summary>
        internal void bxa(string rcIds, bool noMerge = false, string excludeNos = "", CESEnum_PicOrLink kind = CESEnum_PicOrLink.none)
            => CollectNfsFilesToDel(rcIds, noMerge, excludeNos, kind);
        internal void RmTmps(string rcIds) => CollectNfsFilesToDel(rcIds);

        /// <summary>The pictures or links of a field go with it (DelFilesOfField).</summary>
        internal void bxa(ESRtField field, bool delete = true) => DelFilesOfField(field, delete);

        /// <summary>Stores the pictures or links the local cache holds for kk as those of record rcId (SavePicOrLinkIntoDB).</summary>
        internal bool SavePicOrLinks(CESEnum_PicOrLink kind, string kk, string rtId, string rcId, string rtfIds, ESRtTables rtts, bool append = false, bool makeThumb = false, bool updateLocal = true)
            => SavePicOrLinkIntoDB(kind, kk, rtId, rcId, rtfIds, rtts, append, makeThumb, updateLocal);

        /// <summary>A field emptied: the record's picture or link numbered no goes (DelOldRecord).</summary>
        internal void bxk(CESEnum_PicOrLink kind, string rcId, string no) => DelOldRecord(kind, rcId, no);

        internal bool bxs(string rcId, ref string fileName, string dir) => GetRcFile(rcId, ref fileName, dir);
        internal void bxw(string kk, string rcId, string no, ref string path, bool byFromNo = false) => LinkFile2Local(kk, rcId, no, ref path, byFromNo);
        internal bool byc(CESEnum_PicOrLink kind, string no, ref string path) => GetFileToLocal(kind, no, ref path);

        internal void bxz(CESEnum_PicOrLink kind, ref string toNo, string fromNo, string rtId, string fromRcId, string kk, bool fromDb, string toRcId, int sh = 0, int rtfId = 0, int r = 0, int c = 0, int timeout = 1)
            => CopyFileTo_(kind, ref toNo, fromNo, rtId, fromRcId, kk, fromDb, toRcId, sh, rtfId, r, c, timeout);

        /// <summary>The records of template rtId with pictures or links kept in the database (bya) or on the file server (byb).</summary>
        internal string bya(string rtId) => GetRcIdsSavedInDb(rtId);
        internal string byb(string rtId) => GetRcIdsSavedInNfs(rtId);
        internal bool byf(string rtId, string rcId, bool isPic = true) => MoveDb2Nfs(rtId, rcId, isPic);
        internal bool byg(string rtId, string rcId, bool isPic = true) => MoveNfs2Db(rtId, rcId, isPic);

        internal string bye() => GetSysPwd();
        internal bool byl(CESType_PicOrLinkInfo[,] infos, int picCount, int linkCount) => BatchInsPicOrLink(infos, picCount, linkCount);
    }
}
