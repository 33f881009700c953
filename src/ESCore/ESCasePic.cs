/*
 * Keeps picture and link files in ES_CasePic and ES_CaseLink, moving them between server blob
 * columns, NFS folders and the local case_pic and case_link tables keyed by kk. Save methods read
 * local rows or source files and write server rows, choosing NFS or blob storage per template
 * through IsSaveInNfs and the folder cached by InitNfsFolder; load methods extract files into a kk
 * work directory and fill local rows. Between BeginApplyPicLinkRefresh and EndApplyPicLinkRefresh
 * or CancelApplyPicLinkRefresh, NFS files to delete and new uploads are tracked so the end step
 * can drop or keep them. Saved template and record pairs feed ApplySaveIntoChange.
 */
using ObraVan;
using ESCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ClESNfs;
using ESBasic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace ESCore
{
    public partial class ESCasePic : BOSet1
    {
         /// <summary>
         /// NFS command object taken from the shared NFSCmd.g_oNFSCmd by SetNfsCmd; most methods
         /// here that download, upload, copy or delete NFS files call SetNfsCmd just before using
         /// it.
         /// </summary>
         ClESNfs.NFS_Cmd nfsCmd;
        /// <summary>
        /// 默认的NFS目录
        /// </summary>
       NfsFolderInfo nfsFolder;
   /// <summary>
   /// True between BeginApplyPicLinkRefresh and EndApplyPicLinkRefresh or
   /// CancelApplyPicLinkRefresh. While it is false, CollectNfsFilesToDel and AddNfsNewFile return
   /// at once, so NFS files are tracked only inside a refresh cycle, and BeginApplyPicLinkRefresh
   /// refuses to start a second cycle while it is true.
   /// </summary>
   private bool m_bApplyRefreshView;
   /// <summary>
   /// Gives access to the local tables case_pic and case_link through GetLocalTable; it is
   /// connected in Connect and again in JoinTrans with the connection state and m_sLocalDbKey.
   /// </summary>
   LocalDB LocalDb = new LocalDB();
   /// <summary>
   /// NFS files to delete when EndApplyPicLinkRefresh runs. Each entry is five parts joined by '|':
   /// ip, port, WinUser, WinUserPwd and the path FolderPath\RelaFolder\file, for example
   /// h|0|u|p|F\R\P_R1_P9.png; EndApplyPicLinkRefresh splits on '|' and parses the second part as
   /// the port. Every adder checks Contains first, so each entry appears once.
   /// </summary>
   private List<string> m_lNfsDelFile = new List<string>();
   /// <summary>
   /// Comma list of record ids merged in by CollectNfsFilesToDel (unless noMerge) and by
   /// AddRemainApplyNo; BeginApplyPicLinkRefresh, EndApplyPicLinkRefresh and
   /// CancelApplyPicLinkRefresh reset it to empty.
   /// </summary>
   private string m_sRemainApplyNo = "";
   /// <summary>
   /// Local files downloaded by MoveNfs2Db with the NFS2DB_ prefix; EndApplyPicLinkRefresh deletes
   /// those still on disk, while CancelApplyPicLinkRefresh and BeginApplyPicLinkRefresh only clear
   /// the list.
   /// </summary>
   private List<string> m_lLocalTmpFile = new List<string>();
   /// <summary>
   /// Maps a template id (rtId) to a comma list of record ids saved or copied under it; filled by
   /// AddRtIdRcId and read by ApplySaveIntoChange, which clears it after every pair has been moved.
   /// </summary>
   private Dictionary<string, string> m_dRtIdAndRcIds = new Dictionary<string, string>();
   /// <summary>
   /// Files uploaded to NFS during the current refresh cycle: the key has the same five-part
   /// ip|port|user|password|path form as m_lNfsDelFile, the value is the PicNo or LinkNo of the
   /// record. CancelApplyPicLinkRefresh deletes the files whose number is not found in the
   /// database; EndApplyPicLinkRefresh just clears the map.
   /// </summary>
   private Dictionary<string, string> m_dNfsNewFile = new Dictionary<string, string>();


    /// <summary>
    /// Defines the main table, sub-tables and their fields through Init_ before any query can be
    /// built from them.
    /// </summary>
    public ESCasePic()
    {
        Init_();
    }


    /// <summary>
    /// Joins another operator's transaction through the base class, then resets the cached NFS
    /// folder and reconnects LocalDb, so the local tables and the default folder follow that
    /// transaction's connection state rather than an earlier one.
    /// </summary>
    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        nfsFolder = null; //根据事务中的st环境重取NFS环境
        LocalDb.Connect(st, m_sLocalDbKey);
    }

    /// <summary>
    /// Connects through the base class, then connects LocalDb only when m_sLocalDbKey is non-empty
    /// after the base call; with an empty key the local tables stay unconnected, and methods such
    /// as Db2Local_ later build m_oDba2Local themselves or raise an error.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        if (!string.IsNullOrEmpty(m_sLocalDbKey))
        {
            LocalDb.Connect(st, m_sLocalDbKey);
        }
    }

    /// <summary>
    /// 初始化BO
    /// </summary>
    protected override void Init_()
    {
        // Reads in this class select from the view ViewName, which carries the FolderPath, Ip,
        // Port, WinUser and WinUserPwd columns used to reach NFS, while new and changed rows are
        // written to ES_CasePic.
        SetMainTable("ES_CasePic", "ES_v_CasePic", "", "", "", "");
        this.AddFldInMain("PicNo", ObraVan.ESDataTypes.esVarChar, "", "", 50, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", true, false);
        this.AddFldInMain("RcId", ObraVan.ESDataTypes.esVarChar, "", "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Img", ObraVan.ESDataTypes.esImage, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("FileType", ObraVan.ESDataTypes.esVarChar, "", "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("RtfId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Sh", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("R", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("C", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("IsNew", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", true, false);
        this.AddFldInMain("Rng", ObraVan.ESDataTypes.esVarChar, "", "", 20, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);

        this.AddFldInMain("Style", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("HeadMark", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("SaveInto", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("NfsFolderId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("NfsFolder", ObraVan.ESDataTypes.esVarChar, "", "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("RelaFolder", ObraVan.ESDataTypes.esVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("PhyFilename", ObraVan.ESDataTypes.esVarChar, "", "", 256, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("HaveThumbnail", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("ThumbnailName", ObraVan.ESDataTypes.esVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Thumbnail", ObraVan.ESDataTypes.esImage, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("FolderPath", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Ip", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Port", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("WinUser", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("WinUserPwd", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("No", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        // Img1 is computed: it returns Img only when HaveThumbnail is not 1, so a picture that has
        // a thumbnail is read without its full image. FlsOfGetAndReCopy selects Img1 by default,
        // and Db2Local_ swaps it for Img when originals are needed.
        this.AddFldInMain("Img1", ObraVan.ESDataTypes.esImage, "Img", "Img", 0, false, CESEnum_SysId.none, true, "case HaveThumbnail when 1 then null else Img end", "", 0, false, true, "", false, false);
        AddFldInMain("UseFor", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        // Link records: one row per LinkNo under a RcId, with the file in Data or on NFS and
        // Display holding the shown name, or the address itself for URL links.
        AddSubTable("ES_CaseLink", "ES_v_CaseLink", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_CaseLink", "LinkNo", ObraVan.ESDataTypes.esVarChar, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, true, false);
        this.AddFldInSub("ES_CaseLink", "RcId", ObraVan.ESDataTypes.esVarChar, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "Data", ObraVan.ESDataTypes.esImage, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        this.AddFldInSub("ES_CaseLink", "FileType", ObraVan.ESDataTypes.esVarChar, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "RtfId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "Sh", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "R", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "C", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "IsNew", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, true, false);
        this.AddFldInSub("ES_CaseLink", "Display", ObraVan.ESDataTypes.esVarChar, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "FileName", ObraVan.ESDataTypes.esVarChar, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "SaveInto", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "NfsFolderId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "NfsFolder", ObraVan.ESDataTypes.esVarChar, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "RelaFolder", ObraVan.ESDataTypes.esVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "PhyFileName", ObraVan.ESDataTypes.esVarChar, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "Img", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "Rng", ObraVan.ESDataTypes.esInt, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        this.AddFldInSub("ES_CaseLink", "Style", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "HeadMark", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "FolderPath", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "Ip", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "Port", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "WinUser", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "WinUserPwd", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_CaseLink", "No", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);

        // Read only by GetSysPwd, which takes SysPwd of the row whose Id is 1.
        AddSubTable("ES_SysInfo", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem", "");
        this.AddFldInSub("ES_SysInfo", "Id", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_SysInfo", "SysPwd", ObraVan.ESDataTypes.esVarChar, "", "", 0, false,CESEnum_SysId.none, false, "", true, "", false, false, false);

        // Describes the default NFS folder and its server; InitNfsFolder copies its first row into
        // nfsFolder.
        this.AddSubTable("ES_v_DftNFSFolder", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_DftNFSFolder", "SaveFileInNFS", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "FolderId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "IsHostDir", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "ServerId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "FolderName", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "Path", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "UseFor", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "DftAttSpace", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "HostDirId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "ServerName", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "WinUser", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "WinUserPwd", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "Ip", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DftNFSFolder", "Port", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        // Per-record attachment file: SaveRcFile_ writes it and GetRcFile reads it, from the
        // XlsFile blob or from NFS when SaveInto is 1.
        this.AddSubTable("ES_RcAdd", "ES_v_RcAdd", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_RcAdd", "RcId", ObraVan.ESDataTypes.esVarChar, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "XlsFile", ObraVan.ESDataTypes.esImage, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "FileType", ObraVan.ESDataTypes.esVarChar, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "SaveInto", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "NfsFolderId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "NfsFolder", ObraVan.ESDataTypes.esVarChar, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "RelaFolder", ObraVan.ESDataTypes.esVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "PhyFileName", ObraVan.ESDataTypes.esVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "FolderPath", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "Ip", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "Port", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "WinUser", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        this.AddFldInSub("ES_RcAdd", "WinUserPwd", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
    }

    /// <summary>
    /// Doubles every single quote so a value can sit between quotes in the SQL text built below,
    /// for example a'b becomes a''b; null is returned as null.
    /// </summary>
    private static string SqlText(string value)
    {
        return value == null ? null : value.Replace("'", "''");
    }

    /// <summary>
    /// 从服务器上将记录集应用到本地数据库中,展开图片对应的源数据
    /// </summary>
    /// <param name="localDba">描述即将被刷新或创建的数据库</param>
    /// <param name="kk"></param>
    /// <param name="rcIds"></param>
    /// <param name="getOri"></param>
    /// <param name="getThumb"></param>
    /// <returns></returns>
    internal bool ApplyFill_PicOrLink(ObraVan.IDBAccessor localDba, string kk, string rcIds, bool getOri = false, bool getThumb = false)
    {
        // Fills the local case_pic (getOri) or case_link table for kk from the server rows whose
        // No is in the comma list rcIds. Each row's file is written into the kk work directory,
        // the local rows are updated by kk, name, state and path, and leftover rows of kk without
        // a path are deleted. An empty rcIds returns true without touching anything; any exception
        // is recorded through SetErr and turns into false.
        try
        {
            if (string.IsNullOrEmpty(rcIds)) return true;

            // Same test as IsPhone: appNo 2 or 3.
            bool isKK = this.m_oConnState.loginInfo.appNo == 2 || this.m_oConnState.loginInfo.appNo == 3;
            // Whole files are fetched for originals, or for links when getThumb is set; otherwise
            // links get only their local row and name.
            bool getWholeFile = getOri ? true : getThumb;
            BOTable table = getOri ? this.MainTable : this.SubTable("ES_CaseLink");
            // Field list handed back to FldNames below; Img and Img1 are taken out of it in the
            // cases that follow.
            string failFlds = table.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);

            // Logins of type psbus or higher always receive whole files.
            if (this.st.loginInfo.loginType >= EnumLoginType.psbus)
            {
                getWholeFile = true;
            }

            // Without whole files the Img column is removed from the list.
            if (!getWholeFile) Pubfunc.f_removeItemFromList("Img", ref failFlds, ",");
            if (getOri)
            {
                // For appNo 2 or 3 the thumbnail columns are replaced by constants, so
                // HaveThumbnail reads 0 and every row goes through Get1SrcFromDBRs with its full
                // image.
                if (isKK)
                {
                    table.Flds["HaveThumbnail".ToLower()].FldExpr = "0";
                    table.Flds["ThumbnailName".ToLower()].FldExpr = "''";
                    table.Flds["Thumbnail".ToLower()].FldExpr = "''";
                    Pubfunc.f_removeItemFromList("Img1", ref failFlds, ",");
                }
                else
                {
                    // Otherwise Img is read only for pictures without a thumbnail; rows with
                    // HaveThumbnail 1 take Get1PicFromNFS for just the thumbnail.
                    table.Flds["Img".ToLower()].FldExpr = "case HaveThumbnail when 1 then null else Img end";
                }
            }
            string views = table.FldNames(EnumFldPrefix.none, true, true, false, false, failFlds, true, false, false, true, false, true);
            string sql = "select " + views;
            sql += " from " + table.ViewName;

            // Each id becomes a No = '...' term joined with or, so ids R1,R2 give where No = 'R1'
            // or No = 'R2'.
            string nos = "";
            foreach (string no in rcIds.Split(','))
            {
                Pubfunc.f_appItemToList("No = '" + SqlText(no) + "'", ref nos, " or ", false);
            }
            sql += " where " + nos;

            ObraVan.IESRecordset rs = m_oDba.ExecQuery(sql);

            // A null recordset means the query failed; the exception is caught below and reported
            // through SetErr.
            if (rs == null)
            {
                throw new ESProgException(m_oDba.errDescription);
            }

            // The local table joins the caller's local transaction through localDba, and
            // ClearValues starts it with no pending rows.
            BOTable lTable = LocalDb.GetLocalTable(getOri ? "case_pic" : "case_link");
            lTable.JoinTrans(localDba);
            lTable.ClearValues();

           // Files are written into the work directory of kk.
           string kkDir = DBHelper.GetKKWkDir(m_oConnState,kk);
            bool isNfs = false;
            string thumbPath = "";
            string fileNameThumb = "";
            bool isNull = false;
            string fileName = "";
            string filePath = "";
            string fileType="";
            string display = "";
            string name = "";
            // Index of the last local row written; it is incremented before each row is set, so
            // the first kept row is 0, and it stays -1 when every file was null, which skips
            // Update2DB and changes the delete filter below.
            int c = -1;

            string copyFlds = "path,type,SaveInto,NFSFolderId,NFSFolder,RelaFolder,PhyFileName,FolderPath,Ip,Port,FromNo,WinUser,WinUserPwd";
            if (getOri)
            {
                copyFlds += ",HaveThumbnail,ThumbnailName,ThumbnailPath";
            }
            else
            {
                copyFlds += ",Display,FileName";
            }
            while (!rs.eof)
            {
                fileNameThumb = "";
                thumbPath = "";
                fileType = "";
                fileName = "";
                filePath = "";
                display = "";

                if (getOri)
                {
                    // Only pictures can take the thumbnail route, and never for appNo 2 or 3; for
                    // links isNfs stays false.
                    isNfs = !isKK && rs.get_fieldsInt("HaveThumbnail", 0) == 1;
                }

                if (isNfs)
                {
                    // thumbPath goes in as the directory and comes back as the full thumbnail
                    // path; filePath stays empty so the local path is stored as null.
                    thumbPath = kkDir;
                    Get1PicFromNFS(rs, ref isNull, ref fileNameThumb, ref thumbPath);
                    fileType = rs.get_fieldsText("FileType", "");
                }
                else
                {
                    // filePath goes in as the directory and comes back as the full file path, the
                    // link address for URL links, or empty for links fetched without the whole
                    // file.
                    filePath = kkDir;
                    Get1SrcFromDBRs(rs, ref isNull, ref fileType, ref fileName, ref filePath, ref display, getWholeFile, getOri, true);
                }

                // Rows whose blob was null are skipped and get no local row.
                if (!isNull)
                {
                    name = rs.get_fieldsText("No");
                    c++;
                    lTable.SetFldValue("kk", kk, kk, c);
                    lTable.SetFldValue("state", 1, 1, c);
                    lTable.SetFldValue("name", name, name, c);
                    // An empty path is stored as null, not as an empty string.
                    lTable.SetFldValue("path", filePath, "", c, null, string.IsNullOrEmpty(filePath) ? Enum_FldValueState.isNull : Enum_FldValueState.normal);
                    lTable.SetFldValue("type", fileType, c, false);
                    lTable.SetFldValue("SaveInto", rs.get_fieldsInt("SaveInto", 0), c, false);
                    lTable.SetFldValue("NFSFolderId", rs.get_fieldsInt("NFSFolderId", 0), c, false);
                    lTable.SetFldValue("NFSFolder", rs.get_fieldsText("NFSFolder", ""), c, false);
                    lTable.SetFldValue("RelaFolder", rs.get_fieldsText("RelaFolder", ""), c, false);
                    lTable.SetFldValue("PhyFileName", rs.get_fieldsText("PhyFileName", ""), c, false);
                    lTable.SetFldValue("FolderPath", rs.get_fieldsText("FolderPath", ""), c, false);
                    lTable.SetFldValue("Ip", rs.get_fieldsText("Ip", ""), c, false);
                    lTable.SetFldValue("Port", rs.get_fieldsInt("Port", 0), c, false);
                    // FromNo repeats the server No, the same value written to name.
                    lTable.SetFldValue("FromNo", name, c, false);
                    lTable.SetFldValue("WinUser", rs.get_fieldsText("WinUser", ""), c, false);
                    lTable.SetFldValue("WinUserPwd", rs.get_fieldsText("WinUserPwd", ""), c, false);


                    // Pictures carry the thumbnail columns; links carry Display and FileName.
                    if (getOri)
                    {
                        lTable.SetFldValue("HaveThumbnail", rs.get_fieldsInt("HaveThumbnail", 0), c, false);
                        lTable.SetFldValue("ThumbnailName", fileNameThumb, c, false);
                        lTable.SetFldValue("ThumbnailPath", thumbPath, c, false);
                    }
                    else
                    {
                        lTable.SetFldValue("Display", display, c, false);
                        lTable.SetFldValue("FileName", fileName, c, false);
                    }
                }

                rs.MoveNext();
            }

            // Nothing is written when no row produced a file.
            if (c >= 0)
            {
                // kk, name, state and path match the local rows to update, and copyFlds are the
                // columns written.
                if (!lTable.Update2DB(-1, "kk,name,state,path", copyFlds))
                {
                    throw new ESProgException(lTable.ErrDescription);
                }
            }
            // Deletes kk rows in state 1 whose path filter matches an empty value; once rows were
            // written, a FromNo filter narrows the delete further, and with c at -1 it is left
            // off.
            lTable.ClearFilter();
            lTable.SetFilter("kk", kk, "=");
            lTable.SetFilter("state", 1, "=");
            lTable.SetFilter("path", "", "=");
            if (c >= 0)
            {
                lTable.SetFilter("FromNo", "", "=");
            }
            if (!lTable.Delete(true, 0, -1))
            {
                throw new ESProgException(lTable.ErrDescription);
            }
            
            return true;
        }
        catch (Exception ex)
        {
            // The message is recorded and false returned, so the caller decides whether to stop.
            SetErr("Error in ApplyFill_PicOrLink: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Writes one picture's thumbnail into the directory given in thumbPath and returns the full
    /// path in thumbPath and the file name in fileNameThumb. A missing ThumbnailName falls back to
    /// No plus _1.jpg, so No P3 gives P3_1.jpg. SaveInto 0 reads the Thumbnail blob and sets
    /// isNull; otherwise the file is downloaded from FolderPath\RelaFolder\ThumbnailName on the
    /// row's server, and a failed download throws ESProgException with the NFS error text.
    /// </summary>
    private void Get1PicFromNFS(ObraVan.IESRecordset rs, ref bool isNull, ref string fileNameThumb, ref string thumbPath)
    {
            string sNo = rs.get_fieldsText("No", "");
            fileNameThumb = rs.get_fieldsText("ThumbnailName", "");
            if (string.IsNullOrEmpty(fileNameThumb)) fileNameThumb = sNo + "_1.jpg";                 
            string localPath = thumbPath;  
            thumbPath = thumbPath + "\\" + fileNameThumb;
            // The target directory is created when missing so the blob read or download has a
            // place to write.
            if (!Directory.Exists(localPath)) Directory.CreateDirectory(localPath);       

            int iSaveInto = rs.get_fieldsInt("SaveInto", 0);
            if (iSaveInto == 0)
            {
                rs.ReadBlobToFile("Thumbnail", thumbPath, ref isNull);
                return;
            }
            // NFS downloads need the shared command object.
            SetNfsCmd();
         
            // The remote path uses the ThumbnailName column as stored, while the local file is
            // named fileNameThumb.
            string splitPath = string.Format("{0}\\{1}\\{2}", rs.get_fieldsText("FolderPath", ""), rs.get_fieldsText("RelaFolder", ""), rs.get_fieldsText("ThumbnailName", ""));
            string ip = rs.get_fieldsText("Ip");
            int port = rs.get_fieldsInt("Port", 0);
            int state = 0;
            if (!nfsCmd.Download(rs.get_fieldsText("Ip", ""), rs.get_fieldsInt("Port", 0), rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("WinUserPwd", ""),
                splitPath, localPath, fileNameThumb, false, ref state))
            {
                throw new ESProgException(43702, new string[] { nfsCmd.ErrDesc });
            }
    }

    /// <summary>
    /// Writes one picture or link file from the current recordset row into the directory given in
    /// filePath. GetT1FileWithName decides the name and full path and, for links, spots URLs, whose
    /// path is the address and which are never downloaded. With getWholeFile the file comes from
    /// the Img blob when SaveInto is 0 or from NFS otherwise, and for pictures on appNo 2 or 3 a
    /// 100 by 100 _1 copy is made when makeMini is set. display is read only for links.
    /// </summary>
    private void Get1SrcFromDBRs(ObraVan.IESRecordset rs, ref bool isNull, ref string fileType, ref string fileName, ref string filePath, ref string display, bool getWholeFile = false, bool getOri = false, bool makeMini = true)
    {
            string sNo = rs.get_fieldsText("No", "");
            fileType = rs.get_fieldsText("FileType", "");

            if (!getOri)
            {
                display = rs.get_fieldsText("Display", "");
            }
            // localPath keeps the directory because filePath is overwritten with the full file
            // path next.
            string localPath = filePath;
            if (!Directory.Exists(localPath)) Directory.CreateDirectory(localPath);
            bool isUrl = false;

            GetT1FileWithName(ref fileName, ref filePath, ref isUrl, localPath, sNo, ref fileType, display, getOri);
            // Links fetched without their file keep no local path.
            if (!getOri && !getWholeFile)
            {
                filePath = "";
            }
            if (getWholeFile)
            {
                // Pictures are always fetched here; links only when they are not URLs.
                if (getOri || !isUrl)
                {
                    int iSaveInto = rs.get_fieldsInt("SaveInto", 0);
                    if (iSaveInto == 0)
                    {
                        // ReadBlobToFile sets isNull, which callers use to skip rows; the NFS
                        // branch leaves isNull as it came in.
                        rs.ReadBlobToFile("Img", filePath, ref isNull);
                    }
                    else
                    {
                        SetNfsCmd();
                        string splitPath = string.Format("{0}\\{1}\\{2}", rs.get_fieldsText("FolderPath", ""), rs.get_fieldsText("RelaFolder", ""), rs.get_fieldsText("PhyFileName", ""));
                        string ip = rs.get_fieldsText("Ip");
                        int port = rs.get_fieldsInt("Port", 0);
                        int state = 0;
                        // The download goes into localPath under fileName, so the file lands at
                        // the same filePath that GetT1FileWithName computed.
                        if (!nfsCmd.Download(rs.get_fieldsText("Ip", ""), rs.get_fieldsInt("Port", 0), rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("WinUserPwd", ""),
                            splitPath, localPath, fileName, false, ref state))
                        {
                            throw new ESProgException(43702, new string[] { nfsCmd.ErrDesc });
                        }
                    }
                    // MiniPic writes the small copy next to filePath, so dir\P1.jpg also gives
                    // dir\P1_1.jpg.
                    if (getOri && this.IsPhone())
                    {
                        if (makeMini)
                        {
                            this.MiniPic(filePath, 100, 100);
                        }
                    }
                }
            }
    }

    /// <summary>
    /// Makes a w by h thumbnail of the file at relaFolder, which holds a full file path here, and
    /// writes it with _1 before the last dot: a\P1.png becomes a\P1_1.png, and a name without a dot
    /// just gets _1 appended.
    /// </summary>
    private void MiniPic(string relaFolder, int w, int h)
    {

        int pre = relaFolder.LastIndexOf(".");
        string preFileName = "";
        if (pre >= 0)
        {
            preFileName = relaFolder.Substring(0, pre) + "_1" + relaFolder.Substring(pre);
        }
        else
        {
            preFileName = relaFolder + "_1";
        }

        ESThumbnail.MakeThnumbnail(relaFolder, preFileName, w, h);

    }

    /// <summary>
    /// 【重要】从源数据生成Thumbnail,在上传服务器的时候调用
    /// </summary>
    /// <param name="fileNameThumb"></param>
    /// <param name="kk"></param>
    /// <param name="relaFolder"></param>
    private void MakeThumb(string fileNameThumb, string kk, string relaFolder, ref string thumbnail, int width, int height)
    {
        // Creates a thumbnail of the source file relaFolder at kkDir\fileNameThumb_1.jpg and
        // returns that path in thumbnail. SavePicOrLinkIntoDB passes the record number, so P7
        // becomes P7_1.jpg in the kk work directory whatever the source format is.
        string kkDir = DBHelper.GetKKWkDir(m_oConnState, kk);
        string thumbPath = kkDir + "\\" + fileNameThumb + "_1.jpg";

        ESThumbnail.MakeThnumbnail(relaFolder, thumbPath, width, height);
        thumbnail = thumbPath;
    }

    /// <summary>
    /// 得到唯一名字的对应的文件
    /// </summary>
    /// <param name="uniqueName">目前传入:No</param>
    private void GetT1FileWithName(ref string fileName, ref string path, ref bool isUrl, string kkDir, string uniqueName, ref string fileType, string display = "", bool isOri = true)
    {
        // Works out the local file name and full path for a record. Originals are named uniqueName
        // plus fileType, so P1 and .png give P1.png. For links, a fileType of @URL or a display
        // containing http:, https:, ftp: or mailto: marks a URL: path becomes display, isUrl is
        // set, fileType is forced to @URL and fileName is left unchanged. Other links are named
        // uniqueName_display with every occurrence of fileType removed and fileType appended, so
        // L5, plan.docx and .docx give L5_plan.docx.
        if (isOri)
        {
            fileName = uniqueName + fileType;
            path = Pubfunc.FileSpec(kkDir, fileName);
            return;
        }
        //是不是Url
        string lowerName = display.ToLower();
        if (fileType == "@URL" || lowerName.IndexOf("http:") >= 0 || lowerName.IndexOf("https:") >= 0 || lowerName.IndexOf("ftp:") >= 0 || lowerName.IndexOf("mailto:") >= 0)
        {
            path = display;
            isUrl = true;
            //说明是URL
            fileType = "@URL";
            return;
        }
        // With an empty fileType the display is used whole, so L5 and plan give L5_plan.
        fileName = uniqueName + "_" + (string.IsNullOrEmpty(fileType) ? display : display.Replace(fileType, "")) + fileType;
        path = Pubfunc.FileSpec(kkDir, fileName);
    }

    /// <summary>
    /// True for appNo 2 or 3; on these, full images are selected by FlsOfGetAndReCopy and small _1
    /// copies are made by Get1SrcFromDBRs.
    /// </summary>
    private bool IsPhone()
    {
        bool ret = this.m_oConnState.loginInfo.appNo == 2 || this.m_oConnState.loginInfo.appNo == 3;
        return ret;
    }

    /// <summary>
    /// Lets NFSCmd prepare its shared command object for the current connection state, then keeps a
    /// reference to it in nfsCmd.
    /// </summary>
    private void SetNfsCmd()
    {
         NFSCmd.GetNFSCmd(this.m_oConnState);

         nfsCmd = NFSCmd.g_oNFSCmd;
    }

    /// <summary>
    /// 从所有的图片中，获取指定图片的文件
    /// </summary>
    /// <param name="nos"> a,b,c形式</param>
    /// <param name="picPath"></param>
    /// <returns></returns>
    public Dictionary<string, string> GetPicsToLocal(string nos, string picPath, bool getThumb = true)
    {
        // Writes the originals of the pictures whose PicNo is in the comma list nos into picPath
        // and returns No mapped to the full local path. A No seen twice keeps its first path.
        // getThumb is passed on as makeMini, so on appNo 2 or 3 each picture also gets its _1
        // copy.
        Dictionary<string, string> ret = new Dictionary<string, string>();

        BOTable table = this.MainTable;
        // The field list comes from FlsOfGetAndReCopy with file content requested, the same list
        // Db2Local_ uses.
        string flds = FlsOfGetAndReCopy(CESEnum_PicOrLink.ePic, true);

       
        BOTable tmpTable = table;
        string sql = "select " + tmpTable.FldNames(EnumFldPrefix.none, true, true, false, false, flds, true, false, false, true, false, true);
        sql = sql + " from " + this.MainTable.ViewName;
        string strWhere = "";
        foreach (string kk in nos.Split(','))
        {
            Pubfunc.f_appItemToList("PicNo = '" + SqlText(kk) + "'", ref strWhere, " or ", false);
        }
        sql = sql + " where " + strWhere;

        ObraVan.IESRecordset rs = m_oDba.ExecQuery(sql);
        bool isNull = false;
        string type = "";
        string picFileName = "";
        string path = picPath;
        string display = "";
        // The loop runs rowCount times and advances with MoveNext; path is reset to picPath after
        // each row because Get1SrcFromDBRs replaces it with the full file path.
        for (int i = 0; i < rs.rowCount; i++)
        {
            if (ret.ContainsKey(rs.get_fieldsText("No", "")))
            {
                rs.MoveNext();
                continue;
            }
            Get1SrcFromDBRs(rs, ref isNull, ref type, ref picFileName, ref path, ref display, true, true, getThumb);
            ret.Add(rs.get_fieldsText("No", ""), path);
            path = picPath;
            rs.MoveNext();
        }
        return ret;
    }
    /// <summary>
    /// 获缩略图和源图，存放到一个文件夹中
    /// </summary>
    /// <param name="nos">a,b,c形式</param>
    /// <param name="picPath">保存到的文件夹</param>
    /// <returns></returns>
    public Dictionary<string, Tuple<String, String>> GetThumbAndOriToLocal(string nos, string picPath, bool getOri)
    {
        // Writes each picture in nos into picPath as No plus FileType and returns No mapped to a
        // pair (thumbnail path, original path); the thumbnail sits beside the original with _1
        // before the extension, so P3 with .png gives P3_1.png and P3.png. Pictures without a
        // stored thumbnail always get their original and a 100 by 100 copy from MiniPic; pictures
        // with one get the stored thumbnail, and the original only when getOri is set. Both come
        // from the blob when SaveInto is 0, otherwise from NFS.
        Dictionary<string, Tuple<String, String>> ret = new Dictionary<string, Tuple<String, String>>();
        
        BOTable table = this.MainTable;
        // All main-table fields except Img1, so the full Img blob is read even for pictures with a
        // thumbnail.
        string flds = table.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
        Pubfunc.f_removeItemFromList("Img1", ref flds, ",");

        string sql = "select " + flds;
        sql = sql + " from " + this.MainTable.ViewName;

        string strWhere = "";
        foreach (string kk in nos.Split(','))
        {
            Pubfunc.f_appItemToList("PicNo = '" + SqlText(kk) + "'", ref strWhere, " or ", false);
        }
        sql = sql + " where " + strWhere;

        ObraVan.IESRecordset rs = m_oDba.ExecQuery(sql);
        bool isNull = false;
        string type = "";
        string fileName = "";
        string path = picPath;
        // picPath is created when missing.
        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        string  no = "";
        string dir = "";
        bool isNFs = false;
        string thumbPath = "";
        bool isUrl = false;
        int pos = 0;
        string nfsPath = null;
        int state = 0;
        string pureName = "";
        int saveInto = 0;
        // Fetched once before the loop, even if no row is on NFS.
        this.SetNfsCmd();
        for (int i = 0; i < rs.rowCount; i++)
        {
            no = rs.get_fieldsText("No", "");
            if (ret.ContainsKey(no))
            {
                rs.MoveNext();
                continue;
            }
            type = rs.get_fieldsText("FileType", "");
            isNFs = rs.get_fieldsInt("HaveThumbnail", 0) == 1;
            dir = path;
            // dir keeps the target directory; GetT1FileWithName turns path into dir\No plus
            // FileType.
            GetT1FileWithName(ref fileName, ref path, ref isUrl, dir, no, ref type, "", true);
            pos = path.LastIndexOf(".");
            if (pos >= 0)
            {
                thumbPath = path.Substring(0, pos) + "_1" + path.Substring(pos);
            }
            else
            {
                thumbPath = path + "_1";
            }
            saveInto = rs.get_fieldsInt("SaveInto", 0);
            if (saveInto == 0)
            {
                // The original is needed to build a thumbnail when none is stored, or when the
                // caller asked for it.
                if (!isNFs || getOri)
                {
                    rs.ReadBlobToFile("Img", path, ref isNull);
                }
                if (!isNFs)
                {
                    MiniPic(path, 100, 100);
                }
                else
                {
                    rs.ReadBlobToFile("Thumbnail", thumbPath, ref isNull);
                }
            }
            else
            {
                if (!isNFs || getOri)
                {
                    nfsPath = string.Format("{0}\\{1}\\{2}", rs.get_fieldsText("FolderPath", ""), rs.get_fieldsText("RelaFolder", ""), rs.get_fieldsText("PhyFileName", ""));
                    if (!this.nfsCmd.Download(rs.get_fieldsText("Ip", ""), rs.get_fieldsInt("Port", 0), rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("WinUserPwd", ""),
                         nfsPath, dir, fileName, false, ref state))
                    {
                        throw new ESProgException(43702, new string[] { nfsCmd.ErrDesc });
                    }
                }
                if (!isNFs)
                {
                    MiniPic(path, 100, 100);
                }
                else
                {
                    nfsPath = string.Format("{0}\\{1}\\{2}", rs.get_fieldsText("FolderPath", ""), rs.get_fieldsText("RelaFolder", ""), rs.get_fieldsText("ThumbnailName", ""));
                    if (!this.nfsCmd.Download(rs.get_fieldsText("Ip", ""), rs.get_fieldsInt("Port", 0), rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("WinUserPwd", ""),
                         nfsPath, dir, Pubfunc.GetPureFileName(thumbPath, ref pureName), false, ref state))
                    {
                        throw new ESProgException(43702, new string[] { nfsCmd.ErrDesc });
                    }
                }
            }
            // The original path is returned even when the original was not fetched because getOri
            // was false.
            ret.Add(no, Tuple.Create<string, string>(thumbPath, path));
            path = picPath;
            rs.MoveNext();
        }
        return ret;
    }

    /// <summary>
    /// 从所有的link中，获取指定link对应的文件
    /// </summary>
    /// <param name="nos">【No】,比如:L20130108092844805,L20130108092844807】</param>
    /// <param name="linkPath"></param>
    /// <returns></returns>
    public Dictionary<string, string> GetLinksToLocal(string nos, string linkPath, Dictionary<string,string> names=null)
    {
        // Writes the link files whose No is in the comma list nos into linkPath and returns No
        // mapped to the full local path, or to the address for URL links. When names is given it
        // also receives No mapped to the local file name, keeping keys it already had; a repeated
        // No keeps its first entry in both.
        Dictionary<string, string> ret = new Dictionary<string, string>();
        BOTable table = this.SubTable("ES_CaseLink");
        string flds = table.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
        table.ClearFilter();
        string[] noList = nos.Split(',');
        // The first number opens an in filter and the rest are added to it, so nos L1,L2 select
        // both links.
        table.SetFilter("No", noList[0], "in");
        for (int k = 1; k < noList.Length; k++)
        {
            table.AddValue2Filter("No", noList[k]);
        }
        var rs = table.GetRs(false, flds, "", 0, true, true, false);
        if (rs == null)
        {
            throw new ESProgException(table.ErrDescription);
        }

        bool isNull = false;

        string fileName = "";
        string fileType = "";
        string display = "";
        string path=linkPath;
        string no="";
        for (int i = 0; i < rs.rowCount; i++)
        {
            // Whole files are requested and makeMini is set, but links never get _1 copies because
            // only originals do.
            Get1SrcFromDBRs(rs, ref isNull, ref fileType, ref fileName, ref path, ref display, true, false, true);
            no = rs.get_fieldsText("No");
            if (names != null&&!names.ContainsKey(no))
            {
                names.Add(no,fileName);
            }
            if (!ret.ContainsKey(no))
            {
                ret.Add(no, path);
            }
            
            path = linkPath;
            rs.MoveNext();
        }
        return ret;
    }

    /// <summary>
    /// Returns each No in nos mapped to its file name without fetching any file: pictures give No
    /// plus FileType, so P2 and .jpg give P2.jpg, and links give Display. A repeated number keeps
    /// its first name. The table's pending values and filters are cleared first.
    /// </summary>
    public Dictionary<string,string> GetPicLinkFileName(CESEnum_PicOrLink picOrLink, string nos)
    {
        Dictionary<string, string> ret = new Dictionary<string, string>();
        BOTable table = picOrLink == CESEnum_PicOrLink.ePic ? this.MainTable : this.SubTable("ES_CaseLink");
        string flds = "No";
        flds += picOrLink == CESEnum_PicOrLink.ePic ? ",FileType" : ",Display";
      
        table.ClearValuesAndFilter();
        string[] noList = nos.Split(',');
        table.SetFilter("No", noList[0], "in");
        for (int k = 1; k < noList.Length; k++)
        {
            table.AddValue2Filter("No", noList[k]);
        }

        var rs = table.GetRs(true, flds, "", 0, false, false, false);
        if (rs == null)
        {
            throw new ESProgException(table.ErrDescription);
        }
        string name = "";
        for (int i = 0; i < rs.rowCount; i++)
        {
            string no = rs.get_fieldsText("No");
           if(picOrLink==CESEnum_PicOrLink.ePic)
           {
               name = no + rs.get_fieldsText("FileType");}
           else
           {
                name =rs.get_fieldsText("Display");
    }
            if (!ret.ContainsKey(no))
            {
                ret.Add(no, name);
            }
            rs.MoveNext();
        }
       
        return ret;

    }

    /// <summary>
    /// 收集记录集下待删除的NFS文件
    /// </summary>
    internal void CollectNfsFilesToDel(string rcIds, bool noMerge = false, string excludeNos = "", CESEnum_PicOrLink kind = CESEnum_PicOrLink.none)
    {
        // Adds the NFS files of the given records to m_lNfsDelFile for deletion at
        // EndApplyPicLinkRefresh, skipping the numbers in excludeNos. Nothing happens outside a
        // refresh cycle or with empty rcIds. Unless noMerge is set, rcIds are merged into
        // m_sRemainApplyNo. kind none collects both pictures and links.
        if (!this.m_bApplyRefreshView) return;
        if (string.IsNullOrEmpty(rcIds)) return;

        if (!noMerge)
        {
            Pubfunc.f_mergeSet(rcIds, ref this.m_sRemainApplyNo, ',');
        }

        if (kind == CESEnum_PicOrLink.ePic || kind == CESEnum_PicOrLink.none)
        {
            CollectNfsPicFiles(rcIds, excludeNos);
        }

        if (kind == CESEnum_PicOrLink.eLink || kind == CESEnum_PicOrLink.none)
        {
            CollectNfsLinkFiles(rcIds, excludeNos);
        }
    }

    /// <summary>
    /// Collects NFS files of pictures stored with SaveInto 1 under rcIds, except the numbers in
    /// excludeNos: rcIds R1,R2 and excludeNos P1 give SaveInto=1 and PicNo &lt;&gt; 'P1' and (RcId
    /// = 'R1' or RcId = 'R2'). Each row adds its main file and, when thumbnailName is set, its
    /// thumbnail, in the ip|port|user|password|path form.
    /// </summary>
    private void CollectNfsPicFiles(string rcIds, string excludeNos = "")
    {
        string flds = "ip,port,WinUser,WinUserPwd,folderPath,RelaFolder,PhyFileName,thumbnailName";
        string serverFlds = "ip,port,WinUser,WinUserPwd";
        ObraVan.IESRecordset rs = null;
        string file = "";
        string sql = "select " + flds;
        sql = sql + " from " + MainTable.ViewName;
        string strWhere = "SaveInto=1";
        foreach (string no in excludeNos.Split(','))
        {
            Pubfunc.f_appItemToList("PicNo <> '" + SqlText(no) + "'", ref strWhere, " and ", false);
        }
        string rcWhere = "";
        foreach (string rcId in rcIds.Split(','))
        {
            Pubfunc.f_appItemToList("RcId = '" + SqlText(rcId) + "'", ref rcWhere, " or ", false);
        }
        sql = sql + " where " + strWhere + (rcWhere == "" ? "" : " and (" + rcWhere + ")");
        rs = m_oDba.ExecQuery(sql);
        if (rs == null)
        {
            ThrowError(m_oDba.errDescription);
        }
        string server = "";
        while (!rs.eof)
        {
            // The server part is shared by the main file and the thumbnail entry of the same row.
            server = DBHelper.RecAbstract(rs, serverFlds, false, "|");
            file = server + "|" + DBHelper.RecAbstract(rs, "folderPath,RelaFolder,PhyFileName", false, "\\");
            if (!m_lNfsDelFile.Contains(file))
            {
                m_lNfsDelFile.Add(file);
            }
            if (rs.get_fieldsText("thumbnailName", "") != "")
            {
                file = server + "|" + DBHelper.RecAbstract(rs, "folderPath,RelaFolder,thumbnailName", false, "\\");
                if (!m_lNfsDelFile.Contains(file))
                {
                    m_lNfsDelFile.Add(file);
                }
            }
            rs.MoveNext();
        }
    }

    /// <summary>
    /// Same as CollectNfsPicFiles for ES_v_CaseLink, excluding by LinkNo; links have no thumbnail
    /// entry.
    /// </summary>
    private void CollectNfsLinkFiles(string rcIds, string excludeNos = "")
    {
        string flds = "ip,port,WinUser,WinUserPwd,folderPath,RelaFolder,PhyFileName";
        string serverFlds = "ip,port,WinUser,WinUserPwd";
        string fileFlds = "folderPath,RelaFolder,PhyFileName";
        ObraVan.IESRecordset rs = null;
        string file = "";
        string sql = "select " + flds;
        sql += " from ES_v_CaseLink ";
        string strWhere = "SaveInto=1";
        foreach (string no in excludeNos.Split(','))
        {
            Pubfunc.f_appItemToList("LinkNo <> '" + SqlText(no) + "'", ref strWhere, " and ", false);
        }
        string rcWhere = "";
        foreach (string rcId in rcIds.Split(','))
        {
            Pubfunc.f_appItemToList("RcId = '" + SqlText(rcId) + "'", ref rcWhere, " or ", false);
        }
        sql = sql + " where " + strWhere + (rcWhere == "" ? "" : " and (" + rcWhere + ")");
        rs = m_oDba.ExecQuery(sql);
        if (rs == null)
        {
            ThrowError(m_oDba.errDescription);
        }
        while (!rs.eof)
        {
            file = DBHelper.RecAbstract(rs, serverFlds, false, "|");
            file += "|";
            file += DBHelper.RecAbstract(rs, fileFlds, false, "\\");
            if (!m_lNfsDelFile.Contains(file))
            {
                m_lNfsDelFile.Add(file);
            }
            rs.MoveNext();
        }
    }

    /// <summary>
    /// Finishes a refresh cycle: deletes every collected NFS file, resets the cycle state, deletes
    /// the local NFS2DB_ temporary files that still exist, and forgets the newly uploaded files,
    /// which stay on NFS. It runs whether or not a cycle was started.
    /// </summary>
    internal void EndApplyPicLinkRefresh()
    {
        SetNfsCmd();
        string[] parts = null;
        foreach (string file in m_lNfsDelFile)
        {
            parts = file.Split('|');
            // Entry parts are ip, port, WinUser, WinUserPwd and the path; a port that is not a
            // number makes int.Parse throw, and the entries after it are not deleted.
            nfsCmd.DelFile(parts[0], int.Parse(parts[1]), parts[2], parts[3], parts[4]);
        }
        m_lNfsDelFile.Clear();
        this.m_sRemainApplyNo = "";
        this.m_bApplyRefreshView = false;
        foreach (string str in m_lLocalTmpFile)
        {
            if (File.Exists(str))
            {
                File.Delete(str);
            }
        }
        m_dNfsNewFile.Clear();
    }

    /// <summary>
    /// Abandons a refresh cycle. Collected deletions are dropped, so old NFS files stay, and
    /// temporary files are forgotten without being deleted. Files uploaded during the cycle are
    /// removed from NFS only when their record number is not found in ES_CasePic or ES_CaseLink, so
    /// uploads whose rows did reach the database are kept. Without an active cycle it does nothing.
    /// </summary>
    internal void CancelApplyPicLinkRefresh()
    {
        if (!this.m_bApplyRefreshView)
        {
            return;
        }
        this.m_bApplyRefreshView = false;
        m_lNfsDelFile.Clear();
        this.m_sRemainApplyNo = "";
        m_lLocalTmpFile.Clear();
        if (m_dNfsNewFile.Count > 0)
        {
            // All numbers are checked in one pass through GetNosNotInDb: for P1,P2 where only P1
            // exists, only the files of P2 are deleted.
            string nos = string.Join(",", m_dNfsNewFile.Values);
            List<string> notInDb = GetNosNotInDb(nos);
            string[] parts = null;
            string no;
            foreach (string key in m_dNfsNewFile.Keys)
            {
                no = m_dNfsNewFile[key];
                if (notInDb.Contains(no))
                {
                    parts = key.Split('|');
                    nfsCmd.DelFile(parts[0], int.Parse(parts[1]), parts[2], parts[3], parts[4]);
                }
            }
            m_dNfsNewFile.Clear();
        }
    }

    /// <summary>
    /// 开始视图刷新
    /// </summary>
    /// <returns></returns>
    internal bool BeginApplyPicLinkRefresh()
    {
        // Starts a refresh cycle and returns true, or returns false without changes when one is
        // already running. The default NFS folder is loaded before tracking begins, and every
        // tracking list and the remain list are emptied.
        if (this.m_bApplyRefreshView)
        {
            return false;
        }

        this.InitNfsFolder();
        this.m_sRemainApplyNo = "";
        this.m_lNfsDelFile.Clear();
        this.m_bApplyRefreshView = true;
        this.m_lLocalTmpFile.Clear();
        this.m_dNfsNewFile.Clear(); 
        return true;
    }

    /// <summary>
    /// Appends a record number to m_sRemainApplyNo.
    /// </summary>
    internal void AddRemainApplyNo(string no)
    {
        Pubfunc.f_appItemToList(no, ref m_sRemainApplyNo, ",", false);
    }

    /// <summary>
    /// Loads the default NFS folder once and caches it in nfsFolder until JoinTrans clears it. A
    /// failed read raises an error; no row leaves nfsFolder null and still returns true, and
    /// IsSaveInNfs then answers false, so files go to blob columns.
    /// </summary>
    internal bool InitNfsFolder()
    {
        if (nfsFolder != null)
        {
            return true;
        }
        BOTable table = SubTable("ES_v_DftNFSFolder");
        if (!table.GetOne("", false))
        {
            ThrowError(table.ErrInfo);
        }
        if (table.RecordNum == 0)
        {
            return true;
        }
        nfsFolder = new NfsFolderInfo();
        nfsFolder.FolderId = table.GetFldValue<int>("FolderId", 0, false);
        nfsFolder.FolderName = table.GetFldText("FolderName", 0);
        nfsFolder.ServerId = table.GetFldValue<int>("ServerId", 0, false);
        nfsFolder.ServerName = table.GetFldText("ServerName", 0);
        nfsFolder.WinUser = table.GetFldText("WinUser", 0);
        nfsFolder.WinUserPwd = table.GetFldText("WinUserPwd", 0);
        nfsFolder.Ip = table.GetFldText("Ip", 0);
        nfsFolder.FolderPath = table.GetFldText("Path", 0);
        nfsFolder.Port = table.GetFldValue<int>("Port", 0, false);
        // Per-template storage answers from IsSaveInNfs are cached here, so they start over
        // whenever the folder is reloaded.
        nfsFolder.SaveInNfs = new Dictionary<string, bool>();
        return true;
    }

    /// <summary>
    /// Decides whether files of template rtId go to NFS. An empty rtId means yes exactly when a
    /// default folder is loaded; no folder means no. Otherwise the template is read once through
    /// cTmpRepo: InheritNFS gives true, else its SaveFileInNFS flag. Answers are cached in
    /// nfsFolder.SaveInNfs, except for a template that was not found, which gives false and is
    /// looked up again on the next call.
    /// </summary>
    private bool IsSaveInNfs(string rtId)
    {
        if (string.IsNullOrEmpty(rtId))
        {
            return nfsFolder != null;
        }
        if (nfsFolder == null)
        {
            return false;
        }
        if (nfsFolder.SaveInNfs.ContainsKey(rtId))
        {
            return nfsFolder.SaveInNfs[rtId];
        }
        bool ret;
        cTmpRepo repo = new cTmpRepo();
        repo.Connect(st, "", "");
        cTmp tmp = repo.GetOne(rtId, CESEnum_KeyName.esById, false, false);
        if (tmp == null)
        {
            ret = false;
        }
        else
        {
            if (tmp.Prop.InheritNFS)
            {
                ret = true;
            }
            else
            {
                ret = tmp.Prop.SaveFileInNFS;
            }
            nfsFolder.SaveInNfs.Add(rtId, ret);
        }
        return ret;
    }

    /// <summary>
    /// Writes the pictures or links held in the local table for kk to the server under record rcId
    /// of template rtId. Without append, server rows are rebuilt: rows whose local file is present
    /// are deleted and saved again, rows kept from before are flagged by MarkOldRecord, and
    /// unflagged rows are deleted afterwards by DelNotNewRecords. rtfIds lists the fields that
    /// count as changed, with * meaning all. Numbers given to cells are written back into the local
    /// data tables.
    /// </summary>
    internal bool SavePicOrLinkIntoDB(CESEnum_PicOrLink kind, string kk, string rtId, string rcId, string rtfIds, ESRtTables rtts, bool append = false, bool makeThumb = false, bool updateLocal = true)
    {
        BOTable localTable = LocalDb.GetLocalTable(kind == CESEnum_PicOrLink.ePic ? "case_pic" : "case_link");
        localTable.Connect(m_oDba2Local);
        localTable.ClearValuesAndFilter();
        localTable.SetFilter("kk", kk, "=");
        // GetOne here only tests whether kk has any local row.
        if (!localTable.GetOne("kk", false))
        {
            ThrowError(localTable.ErrInfo);
        }
        if (localTable.RecordNum == 0)
        {
            // With no local rows and no append, every server row of this kind for rcId is deleted,
            // then CollectNfsFilesToDel runs for rcId with nothing excluded.
            if (!append)
            {
                DelOldRecord(kind, rcId, "");
                CollectNfsFilesToDel(rcId, true, "", kind);
            }
            return true;
        }
        string oldNos;
        if (!append)
        {
            // Rows of the changed fields that have a local file are saved again below, so their
            // old server rows are deleted first by number.
            localTable.ClearValuesAndFilter();
            localTable.SetFilter("kk", kk, "=");
            if (rtfIds != "*")
            {
                localTable.SetFilterIn("rtfId", rtfIds, false, ',');
            }
            localTable.SetFilter("path", "", "is not null");
            if (!localTable.GetList(true, "no", "", false, 0, false))
            {
                ThrowError(localTable.ErrInfo);
            }
            if (localTable.RecordNum > 0)
            {
                oldNos = localTable.LinkFldValue("no", "", ",");
                if (!string.IsNullOrEmpty(oldNos))
                {
                    DelOldRecord(kind, rcId, oldNos);
                }
            }
            // For a limited field list, the second rtfId filter selects kk rows and sets their upd
            // column to 1.
            if (rtfIds != "*")
            {
                localTable.ClearValuesAndFilter();
                localTable.SetFilter("kk", kk, "=");
                localTable.SetFilterIn("rtfId", rtfIds, true, ',');
                localTable.SetFldValue("upd", 1, 0, false);
                if (!localTable.UpdateByFilter("upd", -1))
                {
                    ThrowError(localTable.ErrInfo);
                }
            }
        }
        // All local rows of kk, in the order GetList returns them, drive the save loop.
        localTable.ClearValuesAndFilter();
        localTable.SetFilter("kk", kk, "=");
        if (!localTable.GetList(false, "", "", false, 0, false))
        {
            ThrowError(localTable.ErrInfo);
        }
        int rtfId = 0;
        int rttId = 0;
        ESRtField rtField = null;
        ESRtTable rtTable = null;
        bool hasFromNo = false;
        bool keepOld = false;
        bool noPath = false;
        string fromNo = "";
        string no = "";
        string name = "";
        bool haveThumb = false;
        string thumbPath = "";
        int width = 0;
        int height = 0;
        string path = "";
        int r = 0;
        int c = 0;
        int rn = 0;
        int cn = 0;
        string usedNos = "";
        Dictionary<string, string> noOfFile = new Dictionary<string, string>();
        List<string> savedNos = new List<string>();
        Dictionary<string, string> md5OfPath = new Dictionary<string, string>();
        // For pictures, cells in the same field whose files have the same MD5 share one number.
        // Two cells of field 7 with identical bytes, the first already numbered P5, give the key
        // 7|hash mapped to P5, and the second, unnumbered cell reuses P5 below. Each path is
        // hashed once.
        if (kind == CESEnum_PicOrLink.ePic)
        {
            for (int i = 0; i < localTable.RecordNum; i++)
            {
                path = localTable.GetFldText("path", i);
                if (!string.IsNullOrEmpty(path))
                {
                    if (!md5OfPath.ContainsKey(path))
                    {
                        md5OfPath.Add(path, Pubfunc.MD5_File(path, true));
                    }
                    rtfId = localTable.GetFldValue<int>("rtfId", i, false);
                    no = localTable.GetFldText("no", i);
                    if (!string.IsNullOrEmpty(no) && !noOfFile.ContainsKey(rtfId + "|" + md5OfPath[path]))
                    {
                        noOfFile.Add(rtfId + "|" + md5OfPath[path], no);
                    }
                }
            }
        }
        Dictionary<int, bool> tmpTableExists = new Dictionary<int, bool>();
        bool hasTmpTable = false;
        ObraVan.IESRecordset rsTmp;
        string tmpTableName = "";
        string ext = "";
        string sql = "";
        ObraVan.cESParams pars = new ObraVan.cESParams();
        bool newNo;
        string noFld;
        BOTable table;
        string tableNo;
        // Each local row is checked against its template field, then reused, numbered, saved or
        // copied, and finally renamed in the data tables.
        for (int i = 0; i < localTable.RecordNum; i++)
        {
            rtfId = localTable.GetFldValue<int>("rtfId", i, false);
            // Every local row must name a field of rtts; an unknown rtfId raises an error.
            rtField = rtts.FindFld(rtfId);
            if (rtField == null)
            {
                ThrowError(string.Format("Error in ESCasePic.SavePicIntoDB: Field(rtfId={0}) is not defined.", rtfId));
            }
            rttId = rtField.RttId;
            hasTmpTable = false;
            // Name of the server session table for this template table: S, the session id, _T and
            // the table id, so session 42 and table 3 give S42_T3.
            tmpTableName = "S" + m_oConnState.loginInfo.sesId + "_T" + rttId;
            if (tmpTableExists.ContainsKey(rttId))
            {
                hasTmpTable = tmpTableExists[rttId];
            }
            else
            {
                // Only non-simple table styles look for that table in sysobjects; the answer is
                // cached per table id.
                if (rtts.ItemById(rttId).Style != CESEnum_TabStyle.simple)
                {
                    rsTmp = m_oDba.ExecQuery(string.Format("select * from sysobjects where name = N'{0}'", SqlText(tmpTableName)));
                    using (rsTmp)
                    {
                        if (!rsTmp.eof)
                        {
                            hasTmpTable = true;
                        }
                    }
                }
                tmpTableExists.Add(rttId, hasTmpTable);
            }
            rtTable = rtts.ItemById(rtField.RttId);
            // Fields of template tables that are not created are skipped.
            if (!rtTable.Created)
            {
                continue;
            }
            no = localTable.GetFldText("no", i);
            name = localTable.GetFldText("name", i);
            r = localTable.GetFldValue<int>("r", i, false);
            c = localTable.GetFldValue<int>("c", i, false);
            path = localTable.GetFldText("path", i);
            fromNo = localTable.GetFldText("fromNo", i);
            noPath = path == "";
            hasFromNo = fromNo != "";
            // A row copied from another record and having no local file of its own gets a new
            // number instead of the source one.
            if (hasFromNo && noPath)
            {
                no = "";
            }
            if (!noPath)
            {
                ext = Pubfunc.GetFileExtend(path, false, "");
                // Files with the asp extension, in any case, are skipped.
                if (!string.IsNullOrEmpty(ext) && ext.ToLower() == "asp")
                {
                    continue;
                }
            }
            // keepOld is false only for fields listed in rtfIds, or for every field with *.
            keepOld = true;
            if (rtfIds == "*")
            {
                keepOld = false;
            }
            else if (Pubfunc.f_itemExists(rtfId.ToString(), rtfIds, ","))
            {
                keepOld = false;
            }
            // newNo is true only for a row with no number in an unchanged field: number P1 gives
            // false, no number with keepOld gives true, no number in a changed field gives false.
            newNo = !string.IsNullOrEmpty(no) ? false : keepOld;
            // The existing server row is reused without upload when the row was not copied and
            // either keeps a number in an unchanged field or has no local file in a changed field;
            // MarkOldRecord flags it, searching by position when the number is empty, and if it
            // finds none the cell is skipped, rename included. Everything else is saved as a new
            // or re-uploaded record.
            if (!newNo && !hasFromNo && (keepOld || noPath))
            {
                if (!MarkOldRecord(rcId, r, c, no, ref usedNos, rtfId, kind))
                {
                    continue;
                }
            }
            else
            {
                // Links, and pictures without a local file, get a fresh number from the PicNo or
                // LinkNo sequence; pictures with a file first try the number of an identical file
                // in the same field.
                if (string.IsNullOrEmpty(no))
                {
                    if (string.IsNullOrEmpty(path) || kind != CESEnum_PicOrLink.ePic)
                    {
                        no = DBHelper.GetSysId_s(m_oDba, kind == CESEnum_PicOrLink.ePic ? CESEnum_SysId.SysIdPicNo : CESEnum_SysId.SysIdLinkNo, 1);
                    }
                    else
                    {
                        if (noOfFile.ContainsKey(rtfId + "|" + md5OfPath[path]))
                        {
                            no = noOfFile[rtfId + "|" + md5OfPath[path]];
                        }
                        if (string.IsNullOrEmpty(no))
                        {
                            no = DBHelper.GetSysId_s(m_oDba, kind == CESEnum_PicOrLink.ePic ? CESEnum_SysId.SysIdPicNo : CESEnum_SysId.SysIdLinkNo, 1);
                            noOfFile.Add(rtfId + "|" + md5OfPath[path], no);
                        }
                    }
                    Pubfunc.f_appItemToList(no, ref usedNos, ",", false);
                    localTable.SetFldValue("no", no, i, false);
                }
                // usedNos collects every number kept in this round and is passed as the exclusion
                // list to CollectNfsFilesToDel at the end.
                Pubfunc.f_appItemToList(no, ref usedNos, ",", false);
                if (kind == CESEnum_PicOrLink.ePic)
                {
                    // Off the web, a missing thumbnail is made at the row's w by h size; on the
                    // web, one is made at 100 by 100 when thumbnailPath is empty.
                    if (makeThumb && !noPath && !DBHelper.ExecOnWeb(m_oConnState))
                    {
                        haveThumb = localTable.GetFldValue<int>("haveThumbnail", i, false) == 1;
                        width = localTable.GetFldValue<int>("w", i, false);
                        height = localTable.GetFldValue<int>("h", i, false);
                        if (!haveThumb)
                        {
                            MakeThumb(no, kk, path, ref thumbPath, width, height);
                            haveThumb = true;
                            localTable.SetFldValue("haveThumbnail", 1, i, false);
                            localTable.SetFldValue("thumbnailPath", thumbPath, i, false);
                        }
                    }
                }
                if (kind == CESEnum_PicOrLink.ePic)
                {
                    if (makeThumb && !noPath && DBHelper.ExecOnWeb(m_oConnState))
                    {
                        thumbPath = localTable.GetFldValue<string>("thumbnailPath", i, false);
                        if (string.IsNullOrEmpty(thumbPath))
                        {
                            MakeThumb(no, kk, path, ref thumbPath, 100, 100);
                            haveThumb = true;
                            localTable.SetFldValue("haveThumbnail", 1, i, false);
                            localTable.SetFldValue("thumbnailPath", thumbPath, i, false);
                        }
                    }
                }
                // Each number is saved once; further cells sharing it only get R and C set to -1
                // on that server row.
                if (!savedNos.Contains(no))
                {
                    if (hasFromNo && noPath)
                    {
                        // Copied rows take their content from the source record fromNo; the others
                        // upload the local file.
                        CopyFromNo(kind, localTable, i, rcId, rtId, no, fromNo, append ? 0 : 1);
                    }
                    else
                    {
                        SaveOne(kind, localTable, i, rcId, rtId, no, append ? 0 : 1);
                    }
                    savedNos.Add(no);
                }
                else
                {
                    noFld = "";
                    table = GetTableOfKind(kind, ref noFld);
                    table.ClearValuesAndFilter();
                    table.SetFilter("RcId", rcId, "=");
                    table.SetFilter(noFld, no, "=");
                    table.SetFldValue("R", -1, 0, false);
                    table.SetFldValue("C", -1, 0, false);
                    table.UpdateByFilter("R,C", -1);
                }
            }
            // When the cell's name differs from its number, the local data table is changed so the
            // cell holds the number. The table is T plus the table id, with _0 for cross tables,
            // and the column is F plus the field id.
            if (no != name)
            {
                if (updateLocal)
                {
                    tableNo = rttId.ToString();
                    if (rtTable.Style == CESEnum_TabStyle.cross)
                    {
                        tableNo += "_0";
                    }
                    // Pictures, and links on appNo 2 or 3, are matched by old name; other links by
                    // rn and cn, where data rows with rn or cn null or 0 match any value.
                    if (kind == CESEnum_PicOrLink.ePic || IsPhone())
                    {
                        sql = string.Format("update T{0} set F{1}='{2}' where kk='{3}' and F{1}='{4}'", tableNo, rtfId, SqlText(no), SqlText(kk), SqlText(name));
                    }
                    else
                    {
                        rn = localTable.GetFldValue<int>("rn", i, false);
                        cn = localTable.GetFldValue<int>("cn", i, false);
                        sql = string.Format("update T{0} set F{1}='{2}' where kk='{3}' and (rn is null or rn=0 or rn={4}) and (cn is null or cn=0 or cn={5})", tableNo, rtfId, SqlText(no), SqlText(kk), rn, cn);
                    }
                    pars.Clear();
                    m_oDba2Local.ExecSql(ref sql, pars, null, false, null);
                    // The same rename is applied to the server session table when it exists.
                    if (hasTmpTable)
                    {
                        sql = string.Format("update {0} set F{1}='{2}' where kk='{3}' and F{1}='{4}'", tmpTableName, rtfId, SqlText(no), SqlText(kk), SqlText(name));
                        m_oDba.ExecSql(ref sql, pars, null, false, null);
                    }
                }
            }
        }
        // Stored numbers and NFS locations are written back to the local rows matched by kk,
        // rtfId, sh, r and c.
        string keyFlds = "kk,rtfId,sh,r,c";
        string updFlds = "no,saveInto,nfsfolderId,nfsfolder,folderPath,relaFolder,phyFileName,ip,port";
        if (kind == CESEnum_PicOrLink.ePic)
        {
            updFlds += ",haveThumbnail,thumbnailName,thumbnailPath";
        }
        if (!localTable.Update2DB(-1, keyFlds, updFlds))
        {
            ThrowError(localTable.ErrInfo);
        }
        // Without append, server rows not flagged in this round are deleted, then
        // CollectNfsFilesToDel runs for rcId excluding usedNos.
        if (!append)
        {
            DelNotNewRecords(kind, rcId);
            CollectNfsFilesToDel(rcId, true, usedNos, kind);
        }
        AddRtIdRcId(rtId, rcId);
        return true;
    }

    /// <summary>
    /// Deletes server rows of the given kind for rcId: all of them when useNo is empty, otherwise
    /// only the numbers in the comma list useNo.
    /// </summary>
    internal void DelOldRecord(CESEnum_PicOrLink kind, string rcId, string useNo = "")
    {
        string field = "";
        BOTable table = GetTableOfKind(kind, ref field);
        table.ClearValuesAndFilter();
        table.SetFilter("RcId", rcId, "=");
        if (!string.IsNullOrEmpty(useNo))
        {
            table.SetFilterIn(field, useNo, false, ',');
        }

        if (!table.Delete(true, 0, -1))
        {
            this.ThrowError(table.ErrInfo);
        }
    } 

    /// <summary>
    /// Keeps an existing server row for this save round by setting IsNew to 1 and adding its number
    /// to usedNos. With no number the row is found by RtfId, R and C; with a number it is found by
    /// number and moved to R and C. Returns false when no row matches, and the caller then skips
    /// the cell.
    /// </summary>
    private bool MarkOldRecord(string rcId, int r, int c, string no, ref string usedNos, int rtfId = 0, CESEnum_PicOrLink kind = CESEnum_PicOrLink.ePic)
    {
        string noFld = "";
        BOTable table = GetTableOfKind(kind, ref noFld);
        table.ClearValuesAndFilter();
        table.SetFilter("RcId", rcId, "=");
        if (string.IsNullOrEmpty(no))
        {
            table.SetFilter("RtfId", rtfId, "=");
            table.SetFilter("R", r, "=");
            table.SetFilter("C", c, "=");
            if (!table.GetOne(noFld, false))
            {
                ThrowError(table.ErrInfo);
            }
            if (table.RecordNum == 0)
            {
                return false;
            }
            Pubfunc.f_appItemToList(table.GetFldText(noFld, 0), ref usedNos, ",", false);
            table.SetFldValue("IsNew", 1, 0, false);
            if (!table.UpdateByFilter("IsNew", -1))
            {
                ThrowError(table.ErrInfo);
            }
        }
        else
        {
            table.SetFilter(noFld, no, "=");
            if (!table.GetOne("R", false))
            {
                ThrowError(table.ErrInfo);
            }
            if (table.RecordNum == 0)
            {
                return false;
            }
            Pubfunc.f_appItemToList(no, ref usedNos, ",", false);
            table.SetFldValue("IsNew", 1, 0, false);
            table.SetFldValue("R", r, 0, false);
            table.SetFldValue("C", c, 0, false);
            if (!table.UpdateByFilter("R,C,IsNew", -1))
            {
                ThrowError(table.ErrInfo);
            }
        }
        return true;
    }

    /// <summary>
    /// Adds server row no under rcId as a copy of record fromNo, using the storage details of the
    /// local row. URL links are skipped. For blob storage the row is inserted and then Img and
    /// Thumbnail, or Data, are copied from the fromNo row in one SQL update. For NFS, new names are
    /// built in the source folder path, the file is copied on the server, and a local thumbnail,
    /// when present, is uploaded beside it as P_rcId_no_1.jpg.
    /// </summary>
    private void CopyFromNo(CESEnum_PicOrLink kind, BOTable localTable, int row, string rcId, string rtId, string no, string fromNo, int isNew)
    {
        string fileType = localTable.GetFldText("type", row);
        bool isUrl = kind == CESEnum_PicOrLink.eLink && fileType == "@URL";
        if (isUrl)
        {
            return;
        }
        int saveInto = localTable.GetFldValue<int>("saveInto", row, false);
        int nfsFolderId = 0;
        string folderPath = "";
        string ip = "";
        int port = 0;
        string winUser = "";
        string winUserPwd = "";
        string srcPath = "";
        string dstPath = "";
        string thumbPath = "";
        string thumbName = "";
        string dstThumbPath = "";
        string relaFolder = "";
        string phyFileName = "";
        string srcRelaFolder, srcPhyFileName, ext;
        if (saveInto == 1 && !isUrl)
        {
            ip = localTable.GetFldValue<string>("ip", row, false);
            port = localTable.GetFldValue<int>("port", row, false);
            nfsFolderId = localTable.GetFldValue<int>("NFSFolderId", row, false);
            folderPath = localTable.GetFldValue<string>("folderPath", row, false);
            winUser = localTable.GetFldText("WinUser", row);
            winUserPwd = localTable.GetFldText("WinUserPwd", row);
            srcRelaFolder = localTable.GetFldValue<string>("RelaFolder", row, false);
            srcPhyFileName = localTable.GetFldValue<string>("PhyFileName", row, false);
            srcPath = string.Format("{0}\\{1}\\{2}", folderPath, srcRelaFolder, srcPhyFileName);
            ext = kind == CESEnum_PicOrLink.ePic ? fileType : localTable.GetFldText("display", row);
            // relaFolder is empty here, so MakeNfsFileName creates it; the thumbnail call below
            // reuses it, keeping both files in one folder.
            MakeNfsFileName(ref relaFolder, ref phyFileName, ref dstPath, rtId, rcId, no, ext, kind, true, folderPath);
            if (kind == CESEnum_PicOrLink.ePic)
            {
                MakeNfsFileName(ref relaFolder, ref thumbName, ref dstThumbPath, rtId, rcId, no, "_1.jpg", CESEnum_PicOrLink.ePic, true, folderPath);
            }
        }
        string noFld = "";
        BOTable table = GetTableOfKind(kind, ref noFld);
        table.ClearValues();
        table.SetFldValue("RcId", rcId, 0, false);
        table.SetFldValue(noFld, no, 0, false);
        table.SetFldValue("RtfId", localTable.GetFldValue<int>("rtfId", row, false), 0, false);
        table.SetFldValue("Sh", localTable.GetFldValue<int>("sh", row, false), 0, false);
        table.SetFldValue("R", localTable.GetFldValue<int>("r", row, false), 0, false);
        table.SetFldValue("C", localTable.GetFldValue<int>("c", row, false), 0, false);
        table.SetFldValue("IsNew", isNew, 0, false);
        table.SetFldValue("SaveInto", saveInto, 0, false);
        table.SetFldValue("NFSFolderId", nfsFolderId, 0, false);
        table.SetFldValue("NFSFolder", folderPath, 0, false);
        table.SetFldValue("RelaFolder", relaFolder, 0, false);
        table.SetFldValue("PhyFileName", phyFileName, 0, false);
        table.SetFldValue("FileType", fileType, 0, false);
        if (kind == CESEnum_PicOrLink.ePic)
        {
            thumbPath = localTable.GetFldValue<string>("thumbnailPath", row, false);
            // haveThumbnail is 1 only when the local row has a thumbnail path.
            table.SetFldValue("haveThumbnail", string.IsNullOrEmpty(thumbPath) ? 0 : 1, 0, false);
            table.SetFldValue("ThumbnailName", thumbName, 0, false);
        }
        else
        {
            table.SetFldValue("display", localTable.GetFldText("display", row), 0, false);
            table.SetFldValue("FileName", localTable.GetFldText("fileName", row), 0, false);
        }
        if (!table.Add2DB(-1, "", true, -1, false, true))
        {
            ThrowError(table.ErrInfo);
        }
        if (saveInto == 0)
        {
            string sql = "";
            if (kind == CESEnum_PicOrLink.ePic)
            {
                // a and b are two rows of the same table: the new row receives the blobs of the
                // source row.
                sql = "update a set img=b.img,thumbnail=b.thumbnail from ES_CasePic a,ES_CasePic b where a.picNo=? and b.picNo=?";
            }
            else
            {
                sql = "update a set data=b.data from ES_CaseLink a,ES_CaseLink b where a.linkNo=? and b.linkNo=?";
            }
            ObraVan.cESParams pars = new ObraVan.cESParams();
            DBHelper.SetCol(ref pars, "no", no, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            DBHelper.SetCol(ref pars, "fromNo", fromNo, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            m_oDba2Server.ExecSql(ref sql, pars, null, false, null);
            return;
        }
        SetNfsCmd();
        if (!nfsCmd.Copy(ip, port, winUser, winUserPwd, srcPath, dstPath))
        {
            ThrowError(GetErrMsg(43700, new string[0]) + ": " + nfsCmd.ErrDesc);
        }
        if (kind == CESEnum_PicOrLink.ePic && !string.IsNullOrEmpty(thumbPath))
        {
            int state = 0;
            if (!nfsCmd.Upload(ip, port, winUser, winUserPwd, thumbPath, dstThumbPath, false, ref state))
            {
                ThrowError(GetErrMsg(43700, new string[0]) + ": " + nfsCmd.ErrDesc);
            }
        }
    }

    /// <summary>
    /// Maps a kind to its table and number column: pictures use the main table and PicNo, any other
    /// kind ES_CaseLink and LinkNo.
    /// </summary>
    private BOTable GetTableOfKind(CESEnum_PicOrLink kind, ref string noFld)
    {
        BOTable table = null;
        if (kind == CESEnum_PicOrLink.ePic)
        {
            table = this.MainTable;
            noFld = "PicNo";
        }
        else
        {
            table = this.SubTable("ES_CaseLink");
            noFld = "LinkNo";
        }
        return table;
    }

    /// <summary>
    /// Saves one local row as a server record through the detailed SaveOne overload and, when the
    /// template stores on NFS, writes the resulting RelaFolder, PhyFileName, saveInto 1 and the
    /// default folder's server details back into the local row, so the Update2DB at the end of
    /// SavePicOrLinkIntoDB keeps them locally. URL links return before anything is saved.
    /// </summary>
    private void SaveOne(CESEnum_PicOrLink kind, BOTable localTable, int row, string rcId, string rtId, string no, int isNew)
    {
        string fileType = localTable.GetFldText("type", row);
        bool isUrl = kind == CESEnum_PicOrLink.eLink && fileType == "@URL";
        if (isUrl)
        {
            return;
        }
        string path = localTable.GetFldText("path", row);
        string thumbPath = "";
        bool haveThumb = false;
        if (kind == CESEnum_PicOrLink.ePic)
        {
            thumbPath = localTable.GetFldText("thumbnailPath", row);
            haveThumb = localTable.GetFldValue<int>("haveThumbnail", row, false) == 1;
        }
        int rtfId = localTable.GetFldValue<int>("rtfId", row, false);
        int sh = localTable.GetFldValue<int>("sh", row, false);
        int r = localTable.GetFldValue<int>("r", row, false);
        int c = localTable.GetFldValue<int>("c", row, false);
        string display = "";
        string fileName = "";
        if (kind == CESEnum_PicOrLink.eLink)
        {
            display = localTable.GetFldText("display", row);
            fileName = localTable.GetFldText("fileName", row);
        }
        int saveInto = 0;
        int nfsFolderId = 0;
        string folderName = "";
        string relaFolder = "";
        string phyFileName = "";
        SaveOne(kind, rcId, no, rtId, isNew, fileType, path, rtfId, sh, r, c, ref saveInto, ref relaFolder, ref phyFileName, display, fileName, haveThumb, thumbPath, CESEnum_CasePicUseFor.caseForm);
        if (IsSaveInNfs(rtId) && !isUrl)
        {
            saveInto = 1;
            localTable.SetFldValue("NFSFolderId", nfsFolderId, row, false);
            localTable.SetFldValue("NFSFolder", folderName, row, false);
            localTable.SetFldValue("relaFolder", relaFolder, row, false);
            localTable.SetFldValue("ip", nfsFolder.Ip, row, false);
            localTable.SetFldValue("port", nfsFolder.Port, row, false);
            localTable.SetFldValue("winUser", nfsFolder.WinUser, row, false);
            localTable.SetFldValue("winUserPwd", nfsFolder.WinUserPwd, row, false);
            localTable.SetFldValue("folderPath", nfsFolder.FolderPath, row, false);
            localTable.SetFldValue("PhyFileName", phyFileName, row, false);
            localTable.SetFldValue("saveInto", saveInto, row, false);
        }
    }

    /// <summary>
    /// Records a file uploaded during a refresh cycle so CancelApplyPicLinkRefresh can remove it;
    /// outside a cycle it does nothing. The key joins ip, port, user, password and the
    /// folderPath\relaFolder\phyFileName path with '|', the same form as m_lNfsDelFile, and a key
    /// seen before keeps its first number.
    /// </summary>
    private void AddNfsNewFile(string ip, int port, string winUser, string winUserPwd, string folderPath, string relaFolder, string phyFileName, string no)
    {
        if (!m_bApplyRefreshView)
        {
            return;
        }
        string key = string.Join("|", new object[] { ip, port, winUser, winUserPwd, string.Join("\\", new string[] { folderPath, relaFolder, phyFileName }) });
        if (!m_dNfsNewFile.ContainsKey(key))
        {
            m_dNfsNewFile.Add(key, no);
        }
    }

    /// <summary>
    /// Returns the numbers in the comma list nos that have no row in the database. Numbers starting
    /// with P are looked up in ES_CasePic and those starting with L in ES_CaseLink; any other
    /// number is always returned. For P1,P2,L3 where P1 and L3 exist, the result is P2. Each found
    /// row removes one occurrence from the list.
    /// </summary>
    internal List<string> GetNosNotInDb(string nos)
    {
        List<string> ret = new List<string>(nos.Split(','));
        string picNos = string.Join(",", ret.Where(n => n.StartsWith("P")).Select(n => "'" + SqlText(n) + "'").ToList());
        if (!string.IsNullOrEmpty(picNos))
        {
            string sql = "select PicNo from ES_CasePic where PicNo in(" + picNos + ")";
            ObraVan.IESRecordset rs = dba.ExecQuery(sql);
            while (!rs.eof)
            {
                ret.Remove(rs.get_fieldsText("PicNo"));
                rs.MoveNext();
            }
            rs.Close();
        }
        string linkNos = string.Join(",", ret.Where(n => n.StartsWith("L")).Select(n => "'" + SqlText(n) + "'").ToList());
        if (!string.IsNullOrEmpty(linkNos))
        {
            string sql = "select LinkNo from ES_CaseLink where LinkNo in(" + linkNos + ")";
            ObraVan.IESRecordset rs = dba.ExecQuery(sql);
            while (!rs.eof)
            {
                ret.Remove(rs.get_fieldsText("LinkNo"));
                rs.MoveNext();
            }
            rs.Close();
        }
        return ret;
    }

    /// <summary>
    /// Inserts one server record for the file at srcPath. URL links return with no row and the out
    /// values unchanged. When IsSaveInNfs(rtId) is true the file, and a picture's thumbnail when
    /// haveThumb is set, is uploaded to the default folder under names from MakeNfsFileName and
    /// tracked by AddNfsNewFile; otherwise the content goes into the Img or Data blob. saveInto,
    /// relaFolder and phyFileName return what was stored. Upload failures are raised through
    /// ThrowError with the NFS error text.
    /// </summary>
    private void SaveOne(CESEnum_PicOrLink kind, string rcId, string no, string rtId, int isNew, string fileType, string srcPath, int rtfId, int sh, int r, int c, ref int saveInto, ref string relaFolder, ref string phyFileName, string display = "", string fileName = "", bool haveThumb = false, string thumbPath = "", CESEnum_CasePicUseFor useFor = CESEnum_CasePicUseFor.caseForm)
    {
        bool isUrl = kind == CESEnum_PicOrLink.eLink && fileType == "@URL";
        if (isUrl)
        {
            return;
        }
        int iSaveInto = 0;
        int nfsFolderId = 0;
        string folderName = "";
        string rela = "";
        string phy = "";
        string dstPath = "";
        string dstThumbPath = "";
        string thumbName = "";
        string ext;
        int state;
        if (IsSaveInNfs(rtId) && !isUrl)
        {
            iSaveInto = 1;
            nfsFolderId = nfsFolder.FolderId;
            // NFSFolder is stored as ServerName\FolderName.
            folderName = nfsFolder.ServerName + "\\" + nfsFolder.FolderName;
            ext = kind == CESEnum_PicOrLink.ePic ? fileType : display;
            // The name suffix is FileType for pictures and Display for links, so link L3 of R1
            // shown as report.pdf becomes L_R1_L3_report.pdf and picture P9 with .png becomes
            // P_R1_P9.png.
            MakeNfsFileName(ref rela, ref phy, ref dstPath, rtId, rcId, no, ext, kind, false, "");
            if (kind == CESEnum_PicOrLink.ePic)
            {
                if (haveThumb)
                {
                    // rela was set by the call above and is reused, so the thumbnail P_R1_P9_1.jpg
                    // lands in the same folder.
                    MakeNfsFileName(ref rela, ref thumbName, ref dstThumbPath, rtId, rcId, no, "_1.jpg", CESEnum_PicOrLink.ePic, false, "");
                }
            }
            SetNfsCmd();
            state = 0;
            if (!nfsCmd.Upload(nfsFolder.Ip, nfsFolder.Port, nfsFolder.WinUser, nfsFolder.WinUserPwd, srcPath, dstPath, false, ref state))
            {
                ThrowError(GetErrMsg(43700, new string[0]) + ": " + nfsCmd.ErrDesc);
            }
            AddNfsNewFile(nfsFolder.Ip, nfsFolder.Port, nfsFolder.WinUser, nfsFolder.WinUserPwd, nfsFolder.FolderPath, rela, phy, no);
            if (kind == CESEnum_PicOrLink.ePic)
            {
                if (haveThumb)
                {
                    if (!nfsCmd.Upload(nfsFolder.Ip, nfsFolder.Port, nfsFolder.WinUser, nfsFolder.WinUserPwd, thumbPath, dstThumbPath, false, ref state))
                    {
                        ThrowError(GetErrMsg(43700, new string[0]) + ": " + nfsCmd.ErrDesc);
                    }
                    AddNfsNewFile(nfsFolder.Ip, nfsFolder.Port, nfsFolder.WinUser, nfsFolder.WinUserPwd, nfsFolder.FolderPath, rela, thumbName, no);
                }
            }
        }
        string noFld = "";
        BOTable table = GetTableOfKind(kind, ref noFld);
        table.ClearValues();
        table.SetFldValue("RcId", rcId, 0, false);
        table.SetFldValue(noFld, no, 0, false);
        table.SetFldValue("RtfId", rtfId, 0, false);
        table.SetFldValue("Sh", sh, 0, false);
        table.SetFldValue("R", r, 0, false);
        table.SetFldValue("C", c, 0, false);
        table.SetFldValue("IsNew", isNew, 0, false);
        table.SetFldValue("SaveInto", iSaveInto, 0, false);
        table.SetFldValue("NFSFolderId", nfsFolderId, 0, false);
        table.SetFldValue("NFSFolder", folderName, 0, false);
        table.SetFldValue("RelaFolder", rela, 0, false);
        table.SetFldValue("PhyFileName", phy, 0, false);
        table.SetFldValue("FileType", fileType, 0, false);
        if (kind == CESEnum_PicOrLink.ePic)
        {
            table.SetFldValue("HaveThumbnail", haveThumb ? 1 : 0, 0, false);
            table.SetFldValue("ThumbnailName", thumbName, 0, false);
            // Blobs are set only for database storage; NFS rows leave them empty.
            if (!IsSaveInNfs(rtId))
            {
                table.SetFldBlob("Img", srcPath, 0);
                if (haveThumb)
                {
                    table.SetFldBlob("Thumbnail", thumbPath, 0);
                }
            }
            table.SetFldValue("UseFor", useFor, 0, false);
        }
        else
        {
            table.SetFldValue("Display", display, 0, false);
            table.SetFldValue("FileName", fileName, 0, false);
            if (!IsSaveInNfs(rtId))
            {
                table.SetFldBlob("Data", srcPath, 0);
            }
        }
        if (!table.Add2DB(-1, "", false, -1, false, true))
        {
            ThrowError(table.ErrInfo);
        }
        saveInto = iSaveInto;
        relaFolder = rela;
        phyFileName = phy;
    }

    /// <summary>
    /// Ends a save round for rcId: rows whose IsNew is still 0 were neither re-saved nor kept and
    /// are deleted, then the remaining rows get IsNew 0 again. For rows A with IsNew 0 and B with
    /// IsNew 1, A is deleted and B is reset, ready for the next round.
    /// </summary>
    private void DelNotNewRecords(CESEnum_PicOrLink kind, string rcId)
    {
        string noFld = "";
        BOTable table = GetTableOfKind(kind, ref noFld);
        table.ClearFilter();
        table.SetFilter("RcId", rcId, "=");
        table.SetFilter("IsNew", 0, "=");
        if (!table.Delete(true, 0, -1))
        {
            ThrowError(table.ErrInfo);
        }
        table.ClearFilter();
        table.SetFilter("RcId", rcId, "=");
        table.SetFldValue("IsNew", 0, 0, false);
        if (!table.UpdateByFilter("IsNew", -1))
        {
            ThrowError(table.ErrInfo);
        }
    }

    /// <summary>
    /// Fetches the attachment of record rcId into dir under fileName and returns true, or false
    /// when there is no ES_RcAdd row or no blob source. The extension of fileName is replaced by
    /// the stored FileType when they differ, keeping the text before the first dot, so a.b.xls with
    /// .xlsx becomes a.xlsx. Blob attachments are moved from the file given by GetFldSource to
    /// dir\fileName after any file there is deleted; NFS attachments are downloaded.
    /// </summary>
    internal bool GetRcFile(string rcId, ref string fileName, string dir)
    {
        BOTable table = SubTable("ES_RcAdd");
        table.ClearValuesAndFilter();
        table.SetFilter("RcId", rcId, "=");
        if (!table.GetOne("", false))
        {
            ThrowError(table.ErrInfo);
        }
        if (table.RecordNum == 0)
        {
            return false;
        }
        string fileType = table.GetFldText("FileType", 0);
        string ext = System.IO.Path.GetExtension(fileName);
        if (!string.IsNullOrEmpty(fileType) && string.CompareOrdinal(fileType, ext) != 0)
        {
            fileName = fileName.Split('.')[0] + fileType;
        }
        if (table.GetFldValue<int>("SaveInto", 0, false) == 0)
        {
            string path = dir + "\\" + fileName;
            string src = table.GetFldSource("XlsFile", 0);
            if (string.IsNullOrEmpty(src))
            {
                return false;
            }
            if (src != path)
            {
                File.Delete(path);
                File.Move(src, path);
            }
        }
        else
        {
            SetNfsCmd();
            string nfsPath = table.GetFldText("FolderPath", 0) + "\\" + table.GetFldText("RelaFolder", 0) + "\\" + table.GetFldText("PhyFileName", 0);
            int state = 0;
            if (!nfsCmd.Download(table.GetFldText("Ip", 0), table.GetFldValue<int>("Port", 0, false), table.GetFldText("WinUser", 0), table.GetFldText("WinUserPwd", 0), nfsPath, dir, fileName, false, ref state))
            {
                ThrowError(nfsCmd.ErrDesc);
            }
        }
        return true;
    }

    /// <summary>
    /// Copies the pictures or links of record rcId from the server into local rows for kk, writing
    /// files into localPath or the kk work directory; linkNo, when given, narrows to one record.
    /// Pictures with a thumbnail get only the thumbnail, except on appNo 2 or 3; with getFile and
    /// forExport their numbers are gathered and their originals fetched into the same directory
    /// afterwards, without changing local rows. forShareDoc keeps R and C as stored.
    /// </summary>
    public void Db2Local_(CESEnum_PicOrLink picOrLink, string kk, string rcId, string localPath = "", string linkNo = "", bool getFile = false, bool withFile = false, bool forShareDoc = false, bool forExport = false)
    {
        // Files are fetched when the caller asks, or when NeedGetFile says so.
        bool withSrc = getFile;
        if (!withSrc)
        {
            withSrc = NeedGetFile(picOrLink, linkNo);
        }
        BOTable table = picOrLink == CESEnum_PicOrLink.ePic ? MainTable : SubTable("ES_CaseLink");
        table.ClearValuesAndFilter();
        table.SetFilter("RcId", rcId, "=");
        if (picOrLink == CESEnum_PicOrLink.eLink && !string.IsNullOrEmpty(linkNo))
        {
            table.SetFilter("No", linkNo, "=");
        }
        if (picOrLink == CESEnum_PicOrLink.ePic && !string.IsNullOrEmpty(linkNo))
        {
            table.SetFilter("PicNo", linkNo, "=");
        }
        string flds = FlsOfGetAndReCopy(picOrLink, withSrc);
        string exportNos = "";
        string dir = localPath;
        if (string.IsNullOrEmpty(dir))
        {
            dir = DBHelper.GetKKWkDir(m_oConnState, kk);
        }
        ObraVan.IESRecordset rs = null;
        try
        {
            // Rows come ordered by Sh, RtfId, R and C; with none, nothing is written.
            rs = table.GetRs(false, flds, "Sh,RtfId,R,C", 0, true, true, false);
            if (rs.eof)
            {
                return;
            }
            string thumbPath = dir;
            string filePath = dir;
            bool isNull = false;
            string fileName = "";
            string fileType = "";
            string no = "";
            string display = "";
            BOTable localTable = LocalDb.GetLocalTable(picOrLink == CESEnum_PicOrLink.ePic ? "case_pic" : "case_link");
            // The local connection is created on first use from m_sLocalDbKey; an empty key is an
            // error.
            if (m_oDba2Local == null)
            {
                if (string.IsNullOrEmpty(m_sLocalDbKey))
                {
                    ThrowError("Error in ESCasePic.DbLocal_: local db key is null");
                }
                m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey, "");
            }
            localTable.JoinTrans(m_oDba2Local);
            localTable.ClearValues();
            while (!rs.eof)
            {
                fileName = "";
                thumbPath = dir;
                filePath = dir;
                display = "";
                no = rs.get_fieldsText("No");
                if (picOrLink == CESEnum_PicOrLink.ePic)
                {
                    if (!IsPhone() && rs.get_fieldsInt("HaveThumbnail", 0) == 1)
                    {
                        if (getFile && forExport)
                        {
                            Pubfunc.f_appItemToList(no, ref exportNos, ",", false);
                        }
                        Get1PicFromNFS(rs, ref isNull, ref fileName, ref thumbPath);
                        fileType = rs.get_fieldsText("FileType");
                        // Thumbnail-only rows keep an empty file path, which AddLocalRow stores as
                        // null.
                        filePath = "";
                    }
                    else
                    {
                        Get1SrcFromDBRs(rs, ref isNull, ref fileType, ref fileName, ref filePath, ref display, withSrc, true, true);
                        thumbPath = "";
                    }
                }
                else
                {
                    Get1SrcFromDBRs(rs, ref isNull, ref fileType, ref fileName, ref filePath, ref display, withSrc, false, true);
                }
                AddLocalRow(picOrLink == CESEnum_PicOrLink.ePic, rs, ref localTable, kk, filePath, thumbPath, display, fileName, false, withFile, forShareDoc);
                rs.MoveNext();
            }
            // All local rows collected above are inserted in one Add2DB call.
            if (!localTable.Add2DB(-1, "", true, -1, false, true))
            {
                ThrowError(localTable.ErrInfo);
            }
        }
        finally
        {
            if (rs != null) rs.Dispose();
        }
        try
        {
            if (!string.IsNullOrEmpty(exportNos))
            {
                MainTable.ClearValuesAndFilter();
                MainTable.SetFilter("RcId", rcId, "=");
                flds = FlsOfGetAndReCopy(picOrLink, withSrc);
                // Img replaces Img1 so the full image is read even though these pictures have a
                // thumbnail.
                flds = flds.Replace("Img1", "Img");
                string sql = "select " + flds;
                sql = sql + " from " + MainTable.ViewName;
                string strWhere = "";
                foreach (string no in exportNos.Split(','))
                {
                    Pubfunc.f_appItemToList("PicNo = '" + SqlText(no) + "'", ref strWhere, " or ", false);
                }
                sql = sql + " where " + strWhere;
                rs = m_oDba.ExecQuery(sql);
                bool isNull = false;
                string fileName = "";
                string fileType = "";
                string display = "";
                string path = dir;
                for (int i = 0; i < rs.rowCount; i++)
                {
                    // makeMini is false, so these originals are fetched without _1 copies.
                    Get1SrcFromDBRs(rs, ref isNull, ref fileType, ref fileName, ref path, ref display, true, true, false);
                    path = dir;
                    rs.MoveNext();
                }
            }
        }
        finally
        {
            if (rs != null) rs.Dispose();
        }
    }

    /// <summary>
    /// Builds the column list for reading pictures or links. Pictures add the thumbnail columns
    /// plus Img on appNo 2 or 3 when files are wanted, otherwise Img1, which is null for pictures
    /// with a thumbnail. Links add Display and FileName, and Img only when files are wanted.
    /// </summary>
    private string FlsOfGetAndReCopy(CESEnum_PicOrLink kind, bool withFile = false)
    {
        string flds = "RcId,No,FileType,RtfId,Sh,R,C,Rng,Style,HeadMark";
        flds += ",SaveInto,NFSFolderId,NFSFolder,RelaFolder,PhyFileName,FolderPath,Ip,Port";
        flds += ",WinUser,WinUserPwd";
        if (kind == CESEnum_PicOrLink.ePic)
        {
            flds += ",HaveThumbnail,ThumbnailName,Thumbnail";
            flds += withFile && IsPhone() ? ",Img" : ",Img1";
        }
        else
        {
            flds += ",Display,FileName";
            if (withFile)
            {
                flds += ",Img";
            }
        }
        return flds;
    }

    /// <summary>
    /// True for logins of type psbus or higher, for any picture, and for a link only when a number
    /// is given; &amp;&amp; binds before ||, so the last test reads kind is link and linkNo is not
    /// empty.
    /// </summary>
    private bool NeedGetFile(CESEnum_PicOrLink kind, string linkNo)
    {
        bool ret = this.st.loginInfo.loginType >= EnumLoginType.psbus || kind == CESEnum_PicOrLink.ePic || kind == CESEnum_PicOrLink.eLink && !string.IsNullOrEmpty(linkNo);
        return ret;
    }

    /// <summary>
    /// Appends one local row at index RecordNum from the current recordset row. Cells of template
    /// fields (rtfId above 0) get R and C 0 unless keepRowCol. With asFrom the number is left empty
    /// and FromNo holds the source number, so SavePicOrLinkIntoDB treats the row as a copy;
    /// otherwise no holds the number and FromNo is empty. Links get rn and cn as null.
    /// </summary>
    private void AddLocalRow(bool isPic, ObraVan.IESRecordset rs, ref BOTable table, string kk, string filePath = "", string thumbPath = "", string display = "", string fileName = "", bool asFrom = false, bool withFile = false, bool keepRowCol = false)
    {
        string no = rs.get_fieldsText("No");
        int row = table.RecordNum;
        int r = rs.get_fieldsInt("R", 0);
        int c = rs.get_fieldsInt("C", 0);
        int rtfId = rs.get_fieldsInt("RtfId", 0);
        if (rtfId > 0 && !keepRowCol)
        {
            r = 0;
            c = 0;
        }
        table.SetFldValue("kk", kk, row, false);
        table.SetFldValue("no", asFrom ? "" : no, row, false);
        table.SetFldValue("state", 1, 1, row);
        // name starts equal to the number; SavePicOrLinkIntoDB compares the two to decide whether
        // cells need renaming.
        table.SetFldValue("name", no, no, row);
        table.SetFldValue("type", rs.get_fieldsText("FileType", ""), row, false);
        // An empty file path is stored as null.
        table.SetFldValue("path", filePath, "", row, null, string.IsNullOrEmpty(filePath) ? Enum_FldValueState.isNull : Enum_FldValueState.normal);
        table.SetFldValue("rtfId", rtfId, row, false);
        table.SetFldValue("sh", rs.get_fieldsInt("Sh", 0), row, false);
        table.SetFldValue("r", r, row, false);
        table.SetFldValue("c", c, row, false);
        if (!isPic)
        {
            table.SetFldValue("rn", null, row, false, null, Enum_FldValueState.isNull);
            table.SetFldValue("cn", null, row, false, null, Enum_FldValueState.isNull);
        }
        table.SetFldValue("SaveInto", rs.get_fieldsInt("SaveInto", 0), row, false);
        table.SetFldValue("NFSFolderId", rs.get_fieldsInt("NFSFolderId", 0), row, false);
        table.SetFldValue("NFSFolder", rs.get_fieldsText("NFSFolder", ""), row, false);
        table.SetFldValue("RelaFolder", rs.get_fieldsText("RelaFolder", ""), row, false);
        table.SetFldValue("PhyFileName", rs.get_fieldsText("PhyFileName", ""), row, false);
        table.SetFldValue("FolderPath", rs.get_fieldsText("FolderPath", ""), row, false);
        table.SetFldValue("Ip", rs.get_fieldsText("Ip", ""), row, false);
        table.SetFldValue("Port", rs.get_fieldsInt("Port", 0), row, false);
        table.SetFldValue("FromNo", asFrom ? no : "", row, false);
        table.SetFldValue("WinUser", rs.get_fieldsText("WinUser", ""), row, false);
        table.SetFldValue("WinUserPwd", rs.get_fieldsText("WinUserPwd", ""), row, false);
        if (isPic)
        {
            table.SetFldValue("HaveThumbnail", rs.get_fieldsInt("HaveThumbnail", 0), row, false);
            table.SetFldValue("ThumbnailName", rs.get_fieldsText("ThumbnailName", ""), row, false);
            table.SetFldValue("ThumbnailPath", thumbPath, row, false);
            return;
        }
        table.SetFldValue("Display", display, row, false);
        table.SetFldValue("FileName", fileName, row, false);
    }

    /// <summary>
    /// Fetches the file of link no into the kk work directory and stores its path on the local
    /// case_link rows of kk matched by no, or by fromNo when byFromNo is set. The first row with a
    /// non-null file wins. path receives the last computed file path even when every row was null,
    /// but the local rows are updated only when a file was found.
    /// </summary>
    internal void LinkFile2Local(string kk, string rcId, string no, ref string path, bool byFromNo = false)
    {
        bool withSrc = true;
        BOTable table = SubTable("ES_CaseLink");
        table.ClearValuesAndFilter();
        table.SetFilter("No", no, "=");
        string flds = FlsOfGetAndReCopy(CESEnum_PicOrLink.eLink, withSrc);
        ObraVan.IESRecordset rs = null;
        try
        {
            rs = table.GetRs(false, flds, "Sh,RtfId,R,C", 0, true, true, false);
            if (rs.eof)
            {
                return;
            }
            string dir = DBHelper.GetKKWkDir(m_oConnState, kk);
            string filePath = dir;
            bool isNull = false;
            string fileName = "";
            string fileType = "";
            string display = "";
            while (!rs.eof)
            {
                fileName = "";
                filePath = dir;
                display = "";
                Get1SrcFromDBRs(rs, ref isNull, ref fileType, ref fileName, ref filePath, ref display, withSrc, false, true);
                if (!isNull)
                {
                    break;
                }
                rs.MoveNext();
            }
            path = filePath;
            if (!isNull)
            {
                ObraVan.cESParams pars = new ObraVan.cESParams();
                // Parameters are set in the order of the question marks: path, kk, then the
                // number.
                string sql = "update case_link set path=? where kk=? and {0}=?";
                sql = string.Format(sql, byFromNo ? "fromNo" : "no");
                DBHelper.SetCol(ref pars, "path", filePath, ObraVan.ESDataTypes.esVarChar, isNull, null, false, -1);
                DBHelper.SetCol(ref pars, "kk", kk, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                DBHelper.SetCol(ref pars, "no", no, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                m_oDba2Local.ExecSql(ref sql, pars, null, false, null);
            }
        }
        finally
        {
            if (rs != null) rs.Dispose();
        }
    }

    /// <summary>
    /// Copies pictures or links of record fromRcId to toRcId, keeping their numbers. Either both no
    /// and toRtfId are given, copying one record into field toRtfId, or neither, copying all; a mix
    /// returns at once. Without NFS files one INSERT ... SELECT copies rows and blobs. With NFS
    /// files each source row is looked up, locally for kk or on the server, copied on NFS under a
    /// name for toRcId and inserted on its own. The target pair is then recorded for
    /// ApplySaveIntoChange.
    /// </summary>
    internal void CopyPicLinkOfRc(string fromRcId, string toRcId, string rtId, string kk, CESEnum_PicOrLink kind, string no = "", int toRtfId = 0)
    {
        if (no == "" && toRtfId > 0)
        {
            return;
        }
        if (no != "" && toRtfId == 0)
        {
            return;
        }
        string localKk = kk;
        // A kk starting with wi, in any case, is not looked up locally; source rows are read from
        // the server instead.
        if (kk.StartsWith("wi", StringComparison.OrdinalIgnoreCase))
        {
            localKk = "";
        }
        // {0} is Pic or Link and {1} the content columns, such as
        // Img,HaveThumbnail,ThumbnailName,Thumbnail for pictures; RcId, RtfId, RelaFolder and
        // PhyFileName of the new rows come from parameters.
        string sql = "insert into ES_Case{0}(RcId,{0}No,FileType,RtfId,Sh,R,C,IsNew,Rng,SaveInto,NFSFolderId,NFSFolder,RelaFolder,PhyFileName,{1})select ?,{0}No,FileType,?,Sh,R,C,IsNew,Rng,SaveInto,NFSFolderId,NFSFolder,?,?,{1} from ES_Case{0} where RcId=?";
        if (kind == CESEnum_PicOrLink.ePic)
        {
            sql = string.Format(sql, "Pic", "Img,HaveThumbnail,ThumbnailName,Thumbnail");
        }
        else
        {
            sql = string.Format(sql, "Link", "Data,Display,[FileName]");
        }
        ObraVan.cESParams pars = new ObraVan.cESParams();
        // The route depends on whether any source file lives on NFS.
        if (!HasNfsFile(localKk, fromRcId, kind == CESEnum_PicOrLink.ePic, no))
        {
            DBHelper.SetCol(ref pars, "toRcId", toRcId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            // toRtfId 0 binds the text RtfId with the seventh argument true instead of a number,
            // while a given toRtfId is bound as an integer.
            if (toRtfId == 0)
            {
                DBHelper.SetCol(ref pars, "toRtfId", "RtfId", ObraVan.ESDataTypes.esInt, false, null, true, -1);
            }
            else
            {
                DBHelper.SetCol(ref pars, "toRtfId", toRtfId, ObraVan.ESDataTypes.esInt, false, null, false, -1);
            }
            // Blob copies carry no NFS location, so RelaFolder and PhyFileName are set empty.
            DBHelper.SetCol(ref pars, "RelaFolder", "", ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            DBHelper.SetCol(ref pars, "PhyFileName", "", ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            DBHelper.SetCol(ref pars, "fromRcId", fromRcId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            if (!string.IsNullOrEmpty(no))
            {
                sql += string.Format(" and {0}No=?", kind == CESEnum_PicOrLink.ePic ? "Pic" : "Link");
                DBHelper.SetCol(ref pars, "?", no, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            }
            m_oDba.ExecSql(ref sql, pars, null, toRtfId == 0, null);
        }
        else
        {
            ObraVan.IESRecordset rs = null;
            try
            {
                try
                {
                    string query = "";
                    ObraVan.cESParams queryPars = new ObraVan.cESParams();
                    ObraVan.IDBAccessor dbAccessor = null;
                    if (string.IsNullOrEmpty(localKk))
                    {
                        query = "select No,FolderPath,RelaFolder,PhyFileName,Ip,port,WinUser,WinUserPwd,FileType"
                            + (kind == CESEnum_PicOrLink.eLink ? ",Display,FileName" : "")
                            + " from ES_v_Case"
                            + (kind == CESEnum_PicOrLink.eLink ? "Link" : "Pic")
                            + " where RcId=? and SaveInto=1";
                        DBHelper.SetCol(ref queryPars, "rcId", fromRcId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                        dbAccessor = m_oDba2Server;
                    }
                    else
                    {
                        // The local query reads the type column under the name FileType and leaves
                        // URL links out.
                        query = "select No,FolderPath,RelaFolder,PhyFileName,Ip,port,WinUser,WinUserPwd,Type as FileType"
                            + (kind == CESEnum_PicOrLink.eLink ? ",Display,FileName" : "")
                            + " from case_"
                            + (kind == CESEnum_PicOrLink.eLink ? "link" : "pic")
                            + " where kk=? and type<>'@URL'";
                        DBHelper.SetCol(ref queryPars, "kk", localKk, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                        dbAccessor = m_oDba2Local;
                    }
                    if (!string.IsNullOrEmpty(no))
                    {
                        query += " and no=?";
                        DBHelper.SetCol(ref queryPars, "no", no, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                    }
                    rs = dbAccessor.ExecQuery(query, queryPars, null);
                    if (rs.eof)
                    {
                        return;
                    }
                    SetNfsCmd();
                    // Each NFS row is inserted on its own, matched by number.
                    sql += " and {0}No=?";
                    sql = string.Format(sql, kind == CESEnum_PicOrLink.ePic ? "Pic" : "Link");
                    string ext = "";
                    string srcPath = "";
                    string relaFolder = "";
                    string phyFileName = "";
                    string dstPath = "";
                    string execSql = "";
                    while (!rs.eof)
                    {
                        ext = rs.get_fieldsText(kind == CESEnum_PicOrLink.ePic ? "fileType" : "display");
                        srcPath = string.Format("{0}\\{1}\\{2}", rs.get_fieldsText("folderPath"), rs.get_fieldsText("RelaFolder"), rs.get_fieldsText("PhyFileName"));
                        // Names are made for toRcId inside the source folder path; relaFolder,
                        // once set by the first row, is reused for the rest.
                        MakeNfsFileName(ref relaFolder, ref phyFileName, ref dstPath, rtId, toRcId, rs.get_fieldsText("no"), ext, kind, true, rs.get_fieldsText("folderPath"));
                        if (!nfsCmd.Copy(rs.get_fieldsText("Ip"), rs.get_fieldsInt("Port", 0), rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("WinUserPwd", ""), srcPath, dstPath))
                        {
                            ThrowError(nfsCmd.ErrDesc);
                        }
                        pars.Clear();
                        DBHelper.SetCol(ref pars, "toRcId", toRcId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                        if (toRtfId == 0)
                        {
                            DBHelper.SetCol(ref pars, "toRtfId", "RtfId", ObraVan.ESDataTypes.esInt, false, null, true, -1);
                        }
                        else
                        {
                            DBHelper.SetCol(ref pars, "toRtfId", toRtfId, ObraVan.ESDataTypes.esInt, false, null, false, -1);
                        }
                        DBHelper.SetCol(ref pars, "RelaFolder", relaFolder, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                        DBHelper.SetCol(ref pars, "PhyFileName", phyFileName, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                        DBHelper.SetCol(ref pars, "fromRcId", fromRcId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                        DBHelper.SetCol(ref pars, "No", rs.get_fieldsText("No"), ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                        execSql = sql;
                        m_oDba.ExecSql(ref execSql, pars, null, toRtfId == 0, null);
                        rs.MoveNext();
                    }
                }
                catch (Exception ex)
                {
                    ThrowError(ex.Message);
                }
            }
            finally
            {
                if (rs != null) rs.Dispose();
            }
        }
        AddRtIdRcId(rtId, toRcId);
    }

    /// <summary>
    /// Builds the NFS location of a file. relaFolder is kept when given, otherwise it becomes the
    /// upper-case database name, _, rtId, a backslash and the current year and month as six digits,
    /// so database demo and rtId 12 start DEMO_12\. Pictures are named P_rcId_no plus ext and links
    /// L_rcId_no_ext, so R1, P9 and .png give P_R1_P9.png. fullPath starts at folderPath with
    /// useFolderPath, otherwise at the default folder, which must then be loaded.
    /// </summary>
    private void MakeNfsFileName(ref string relaFolder, ref string phyFileName, ref string fullPath, string rtId, string rcId, string no, string ext, CESEnum_PicOrLink kind, bool useFolderPath = false, string folderPath = "")
    {
        if (string.IsNullOrEmpty(relaFolder))
        {
            relaFolder = string.Format("{0}_{1}\\{2}", m_oConnState.db.ToUpper(), rtId, DateTime.Now.ToString("yyyyMM"));
        }
        if (kind == CESEnum_PicOrLink.ePic)
        {
            phyFileName = string.Format("P_{0}_{1}{2}", rcId, no, ext);
        }
        else
        {
            phyFileName = string.Format("L_{0}_{1}_{2}", rcId, no, ext);
        }
        fullPath = string.Format("{0}\\{1}\\{2}", useFolderPath ? folderPath : nfsFolder.FolderPath, relaFolder, phyFileName);
    }

    /// <summary>
    /// Copies one picture or link file from record fromRcId (fromDb) or from the local rows of kk
    /// into record toRcId. toNo is reused when that number already exists under toRcId, otherwise a
    /// new number is taken and returned in toNo. When no source row is found, toNo is set to fromNo
    /// and nothing is written. NFS sources are copied to a new name under the default folder and
    /// the row added or updated; blob sources are copied inside the database with one SQL
    /// statement.
    /// </summary>
    internal void CopyFileTo_(CESEnum_PicOrLink kind, ref string toNo, string fromNo, string rtId, string fromRcId, string kk, bool fromDb, string toRcId, int sh = 0, int rtfId = 0, int r = 0, int c = 0, int timeout = 1)
    {
        InitNfsFolder();
        BOTable localTable = LocalDb.GetLocalTable(kind == CESEnum_PicOrLink.ePic ? "case_pic" : "case_link");
        string noFld = "";
        BOTable table = GetTableOfKind(kind, ref noFld);
        table.ClearValuesAndFilter();
        bool isPic = kind == CESEnum_PicOrLink.ePic;
        bool isLink = kind == CESEnum_PicOrLink.eLink;
        string newNo = toNo;
        if (!string.IsNullOrEmpty(toNo))
        {
            table.ClearValuesAndFilter();
            table.SetFilter("RcId", toRcId, "=");
            table.SetFilter(noFld, newNo, "=");
            // Only RecordNum is used from this lookup.
            table.GetOne(noFld, false);
            if (table.RecordNum == 0)
            {
                newNo = "";
            }
        }
        bool isNew = string.IsNullOrEmpty(newNo);
        if (isNew)
        {
            newNo = DBHelper.GetSysId_s(m_oDba, isPic ? CESEnum_SysId.SysIdPicNo : CESEnum_SysId.SysIdLinkNo, 1);
            toNo = newNo;
        }
        string flds = "SaveInto,FolderPath,RelaFolder,PhyFileName";
        if (isLink)
        {
            flds += ",Display";
        }
        BOTable srcTable = fromDb ? table : localTable;
        string typeFld = "";
        if (fromDb)
        {
            typeFld = "FileType";
            flds = flds + "," + typeFld;
            srcTable.SetFilter("RcId", fromRcId, "=");
            srcTable.SetFilter(noFld, fromNo, "=");
            if (!srcTable.GetOne(flds, false))
            {
                ThrowError(srcTable.ErrInfo);
            }
        }
        else
        {
            typeFld = "type";
            flds = flds + "," + typeFld;
            srcTable.SetFilter("kk", kk, "=");
            srcTable.SetFilter("no", fromNo, "=");
            if (!srcTable.GetOne(flds + ",no", false))
            {
                ThrowError(srcTable.ErrInfo);
            }
            // Local lookups try the number first, then a FileName like fromNo for links, and the
            // name column for pictures.
            if (srcTable.RecordNum == 0)
            {
                if (isLink)
                {
                    srcTable.ClearFilter();
                    srcTable.SetFilter("kk", kk, "=");
                    srcTable.SetFilter("FileName", fromNo, "like");
                    if (!srcTable.GetOne(flds + ",no", false))
                    {
                        ThrowError(srcTable.ErrInfo);
                    }
                }
            }
            if (srcTable.RecordNum == 0 && !isLink)
            {
                srcTable.ClearFilter();
                srcTable.SetFilter("kk", kk, "=");
                srcTable.SetFilter("name", fromNo, "=");
                if (!srcTable.GetOne(flds + ",no", false))
                {
                    ThrowError(srcTable.ErrInfo);
                }
            }
        }
        if (srcTable.RecordNum == 0)
        {
            toNo = fromNo;
        }
        else
        {
            if (!fromDb)
            {
                // For local sources the real number is read back, since the match may have been by
                // FileName or name.
                fromNo = srcTable.GetFldText("no", 0);
            }
            int saveInto = srcTable.GetFldValue<int>("SaveInto", 0, false);
            string fileType = srcTable.GetFldText(typeFld, 0);
            string display = "";
            if (isLink)
            {
                display = srcTable.GetFldText("Display", 0);
            }
            bool ok = false;
            if (saveInto == 1)
            {
                string srcPath = string.Format("{0}\\{1}\\{2}", srcTable.GetFldText("FolderPath", 0), srcTable.GetFldText("RelaFolder", 0), srcTable.GetFldText("PhyFileName", 0));
                // The target folder and its server come from the default NFS folder.
                int nfsFolderId = nfsFolder.FolderId;
                string folderName = string.Format("{0}\\{1}", nfsFolder.ServerName, nfsFolder.FolderName);
                string ext = "";
                if (isPic)
                {
                    ext = srcTable.GetFldText(typeFld, 0);
                }
                else
                {
                    ext = srcTable.GetFldText("Display", 0);
                }
                string relaFolder = "";
                string phyFileName = "";
                string dstPath = "";
                MakeNfsFileName(ref relaFolder, ref phyFileName, ref dstPath, rtId, toRcId, newNo, ext, kind, false, "");
                SetNfsCmd();
                // Copying onto the same path is skipped.
                if (srcPath != dstPath && !nfsCmd.Copy(nfsFolder.Ip, nfsFolder.Port, nfsFolder.WinUser, nfsFolder.WinUserPwd, srcPath, dstPath))
                {
                    ThrowError("Error in ESCasePic.CopyFileTo_: " + nfsCmd.ErrDesc);
                }
                table.ClearValues();
                table.SetFldValue("RcId", toRcId, toRcId, 0);
                table.SetFldValue(noFld, newNo, newNo, 0);
                table.SetFldValue("RtfId", rtfId, 0, false);
                table.SetFldValue("Sh", sh, 0, false);
                table.SetFldValue("R", r, 0, false);
                table.SetFldValue("C", c, 0, false);
                table.SetFldValue("IsNew", 0, 0, false);
                table.SetFldValue("FileType", fileType, 0, false);
                if (isLink)
                {
                    table.SetFldValue("Display", display, 0, false);
                    // Links store Display as FileName too.
                    table.SetFldValue("FileName", display, 0, false);
                }
                table.SetFldValue("SaveInto", saveInto, 0, false);
                table.SetFldValue("NFSFolderId", nfsFolderId, 0, false);
                table.SetFldValue("NFSFolder", folderName, 0, false);
                table.SetFldValue("RelaFolder", relaFolder, 0, false);
                table.SetFldValue("PhyFileName", phyFileName, 0, false);
                if (isNew)
                {
                    ok = table.Add2DB(-1, "", true, -1, false, true);
                }
                else
                {
                    ok = table.Update2DB(-1, "", "");
                }
                if (!ok)
                {
                    ThrowError(table.ErrInfo);
                }
            }
            else
            {
                string sql = "";
                ObraVan.cESParams pars = new ObraVan.cESParams();
                if (isNew)
                {
                    // A new row is inserted from the source row with the new number, field and
                    // position and IsNew 0, copying the blob column and, for links, display and
                    // fileName.
                    sql = "insert into {0} (rcId,{1},rtfId,sh,r,c,isNew,{2},fileType,saveInto,nfsFolderId,nfsFolder,relaFolder,phyFileName{3}) select ?,?,?,?,?,?,0,{2},fileType,saveInto,nfsFolderId,nfsFolder,relaFolder,phyFileName{3} from {0} where RcId=? and {1}=?";
                    sql = string.Format(sql, table.TableName, noFld, isPic ? "Img" : "Data", isPic ? "" : ",display,fileName");
                    DBHelper.SetCol(ref pars, "toRcId", toRcId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                    DBHelper.SetCol(ref pars, "toNo", newNo, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                    DBHelper.SetCol(ref pars, "rtfId", rtfId, ObraVan.ESDataTypes.esInt, false, null, false, -1);
                    DBHelper.SetCol(ref pars, "sh", sh, ObraVan.ESDataTypes.esInt, false, null, false, -1);
                    DBHelper.SetCol(ref pars, "r", r, ObraVan.ESDataTypes.esInt, false, null, false, -1);
                    DBHelper.SetCol(ref pars, "c", c, ObraVan.ESDataTypes.esInt, false, null, false, -1);
                    DBHelper.SetCol(ref pars, "fromRcId", fromRcId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                    DBHelper.SetCol(ref pars, "fromNo", fromNo, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                }
                else
                {
                    // An existing target row receives the blob, type and NFS columns of the source
                    // row through a self join of the table.
                    sql = "update a set a.{0}=b.{0},a.fileType=b.fileType,a.saveInto=b.saveInto,a.NFSFolderId=b.NFSFolderId,a.NFSFolder=b.NFSFolder,a.RelaFolder=b.RelaFolder,a.PhyFileName=b.PhyFileName{1} from {2} a,{2} b where a.RcId=? and a.{3}=? and b.RcId=? and b.{3}=?";
                    sql = string.Format(sql, isPic ? "Img" : "Data", isPic ? "" : ",a.display = b.display,a.fileName = b.fileName", table.TableName, noFld);
                    DBHelper.SetCol(ref pars, "toRcId", toRcId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                    DBHelper.SetCol(ref pars, "toNo", newNo, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                    DBHelper.SetCol(ref pars, "fromRcId", fromRcId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                    DBHelper.SetCol(ref pars, "fromNo", fromNo, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
                }
                // timeout is passed on to ExecSql.
                m_oDba.ExecSql(ref sql, pars, null, false, timeout);
            }
        }
        AddRtIdRcId(rtId, toRcId);
    }

    /// <summary>
    /// Replaces the attachment of record rcId with the file fileName inside its own transaction:
    /// the old ES_RcAdd row is deleted, a new row is added, and for NFS templates the file is
    /// uploaded after the insert as rcId plus extension, such as R8.xlsx, under the template's
    /// folder. Any failure rolls back and rethrows; an empty fileName returns before a transaction
    /// is opened.
    /// </summary>
    public void SaveRcFile_(string rtId, string rcId, string fileName)
    {
        bool inTrans = false;
        if (string.IsNullOrEmpty(fileName))
        {
            return;
        }
        try
        {
        BeginTrans(ref inTrans);
        BOTable table = SubTable("ES_RcAdd");
        table.SetFilter("RcId", rcId, "=");
        if (!table.Delete(true, 0, -1))
        {
            ThrowError(table.ErrInfo);
        }
        InitNfsFolder();
        string ext = System.IO.Path.GetExtension(fileName);
        int saveInto = 0;
        int nfsFolderId = 0;
        string folderName = "";
        string relaFolder = "";
        string phyFileName = "";
        string nfsPath = "";
        if (IsSaveInNfs(rtId))
        {
            nfsFolderId = nfsFolder.FolderId;
            folderName = string.Format("{0}\\{1}", nfsFolder.ServerName, nfsFolder.FolderName);
            saveInto = 1;
            relaFolder = string.Format("{0}_{1}\\{2}", m_oConnState.db.ToUpper(), rtId, DateTime.Now.ToString("yyyyMM"));
            phyFileName = rcId + ext;
            nfsPath = string.Format("{0}\\{1}\\{2}", nfsFolder.FolderPath, relaFolder, phyFileName);
        }
        table.ClearValues();
        table.SetFldValue("RcId", rcId, 0, false);
        table.SetFldValue("FileType", ext, 0, false);
        table.SetFldValue("SaveInto", saveInto, 0, false);
        table.SetFldValue("NFSFolderId", nfsFolderId, 0, false);
        table.SetFldValue("NFSFolder", folderName, 0, false);
        table.SetFldValue("RelaFolder", relaFolder, 0, false);
        table.SetFldValue("PhyFileName", phyFileName, 0, false);
        if (!IsSaveInNfs(rtId))
        {
            // For database storage the file goes into the XlsFile blob.
            table.SetFldBlob("XlsFile", fileName, 0);
        }
        if (!table.Add2DB(-1, "", false, -1, false, true))
        {
            ThrowError(table.ErrInfo);
        }
        if (IsSaveInNfs(rtId))
        {
            int state = 0;
            SetNfsCmd();
            if (!nfsCmd.Upload(nfsFolder.Ip, nfsFolder.Port, nfsFolder.WinUser, nfsFolder.WinUserPwd, fileName, nfsPath, false, ref state))
            {
                ThrowError("Error in ESCasePic.SaveRcFile_: " + nfsCmd.ErrDesc);
            }
        }
        CommitTrans(ref inTrans);
        }
        catch
        {
            RollbackTrans(ref inTrans);
            throw;
        }
        finally
        {
            EndTrans(inTrans);
        }
    }

    /// <summary>
    /// Returns the comma-joined ids of records of template rtId that have a picture or link blob
    /// stored in the database; UNION keeps each id once. Both question marks take rtId.
    /// </summary>
    internal string GetRcIdsSavedInDb(string rtId)
    {
        ObraVan.IESRecordset rs = null;
        try
        {
            string sql = "select distinct p.rcId from es_rtfs f,es_casepic p where f.rtid=? and f.rtfid=p.rtfid and p.saveInto = 0 and p.img is not null union select distinct l.rcId from es_rtfs f,es_caselink l where f.rtid=? and f.rtfid=l.rtfid and l.saveInto = 0 and l.data is not null";
            ObraVan.cESParams pars = new ObraVan.cESParams();
            DBHelper.SetCol(ref pars, "rtId", rtId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            DBHelper.SetCol(ref pars, "rtId1", rtId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            rs = m_oDba.ExecQuery(sql, pars, null);
            string ret = "";
            while (!rs.eof)
            {
                if (!string.IsNullOrEmpty(ret))
                {
                    ret += ",";
                }
                ret += rs.get_fieldsText(0, "");
                rs.MoveNext();
            }
            return ret;
        }
        finally
        {
            if (rs != null) rs.Dispose();
        }
    }

    /// <summary>
    /// Same as GetRcIdsSavedInDb for files stored on NFS (SaveInto 1), whether or not a blob is
    /// present.
    /// </summary>
    internal string GetRcIdsSavedInNfs(string rtId)
    {
        ObraVan.IESRecordset rs = null;
        try
        {
            string sql = "select distinct p.rcId from es_rtfs f,es_casepic p where f.rtid=? and f.rtfid=p.rtfid and p.saveInto = 1 union select distinct l.rcId from es_rtfs f,es_caselink l where f.rtid=? and f.rtfid=l.rtfid and l.saveInto = 1";
            ObraVan.cESParams pars = new ObraVan.cESParams();
            DBHelper.SetCol(ref pars, "rtId", rtId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            DBHelper.SetCol(ref pars, "rtId1", rtId, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            rs = m_oDba.ExecQuery(sql, pars, null);
            string ret = "";
            while (!rs.eof)
            {
                if (!string.IsNullOrEmpty(ret))
                {
                    ret += ",";
                }
                ret += rs.get_fieldsText(0, "");
                rs.MoveNext();
            }
            return ret;
        }
        finally
        {
            if (rs != null) rs.Dispose();
        }
    }

    /// <summary>
    /// Fetches the file of picture or link no into the work directory of an empty kk and returns
    /// its full path in path; when several rows match, path ends as the last one's. No matching row
    /// returns true with an empty path; errors are recorded through SetErr and return false.
    /// </summary>
    internal bool GetFileToLocal(CESEnum_PicOrLink kind, string no, ref string path)
    {
        ClearErr();
        path = "";
        BOTable table = null;
        table = kind == CESEnum_PicOrLink.ePic ? MainTable : SubTable("ES_CaseLink");
        table.ClearFilter();
        table.SetFilter("No", no, "=");
        ObraVan.IESRecordset rs = null;
        try
        {
            string flds = table.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
            Pubfunc.f_removeItemFromList("Img1", ref flds, ",");
            rs = table.GetRs(false, flds, "sh,rtfId,r,c", 0, true, true, false);
            if (rs == null)
            {
                ThrowError(table.ErrInfo);
            }
            if (rs.eof)
            {
                return true;
            }
            string fileType = "";
            string fileName = "";
            string filePath = "";
            string display = "";
            bool isNull = false;
            bool getWholeFile = false;
            bool isPic = kind == CESEnum_PicOrLink.ePic;
            while (!rs.eof)
            {
                filePath = DBHelper.GetKKWkDir(m_oConnState, "");
                // With a non-empty no this is always true; it is false only for a link with an
                // empty number off appNo 2 or 3.
                getWholeFile = IsPhone() || isPic || !isPic && !string.IsNullOrEmpty(no);
                Get1SrcFromDBRs(rs, ref isNull, ref fileType, ref fileName, ref filePath, ref display, getWholeFile, isPic, true);
                path = filePath;
                rs.MoveNext();
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESCasePic: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            if (rs != null) rs.Dispose();
        }
    }

    /// <summary>
    /// True when the lower-cased fileType contains http:, https:, ftp: or mailto: anywhere, so
    /// HTTPS:x gives true.
    /// </summary>
    private bool IsUrl(string fileType)
    {
        string lower = fileType.ToLower();
        string[] prefixes = new string[] { "http:", "https:", "ftp:", "mailto:" };
        bool ret = false;
        for (int i = 0; i < prefixes.Length; i++)
        {
            if (lower.IndexOf(prefixes[i]) >= 0)
            {
                ret = true;
                break;
            }
        }
        return ret;
    }

    /// <summary>
    /// Returns SysPwd of the ES_SysInfo row with Id 1, or empty when the read fails or the row is
    /// missing.
    /// </summary>
    internal string GetSysPwd()
    {
        BOTable table = SubTable("ES_SysInfo");
        table.SetFilter("Id", 1, "=");
        if (!table.GetOne("SysPwd", false))
        {
            return "";
        }
        if (table.RecordNum == 0)
        {
            return "";
        }
        string pwd = table.GetFldText("SysPwd", 0);
        return pwd;
    }

    /// <summary>
    /// Moves the database-stored files of record rcId to NFS: each row with SaveInto 0 and a blob
    /// is uploaded to the default folder, its NFS columns set and its blob set to null, with the
    /// thumbnail moved too for pictures. Rows that fail are logged with PushErr and left unchanged.
    /// Returns true when there was nothing to move, false when every row failed, otherwise the
    /// result of committing m_oDba's transaction.
    /// </summary>
    internal bool MoveDb2Nfs(string rtId, string rcId, bool isPic = true)
    {
        InitNfsFolder();
        // Requires a loaded default NFS folder, as nfsFolder is read directly.
        string folderName = nfsFolder.ServerName + "\\" + nfsFolder.FolderName;
        string noFld = isPic ? "PicNo" : "LinkNo";
        string blobFld = isPic ? "Img" : "Data";
        BOTable table = isPic ? MainTable : SubTable("ES_CaseLink");
        table.ClearValuesAndFilter();
        table.SetFilter("RcId", rcId, "=");
        table.SetFilter("SaveInto", 0, "=");
        table.SetFilter(blobFld, null, "is not null");
        string flds = string.Format("RcId,FileType,{0},{1}", noFld, blobFld);
        if (isPic)
        {
            flds += ",haveThumbnail,thumbnail";
        }
        if (!table.GetList(false, flds, "", false, 0, false))
        {
            ThrowError(table.ErrInfo);
        }
        if (table.RecordNum == 0)
        {
            return true;
        }
        string srcFile = "";
        string no = "";
        string failRows = "";
        string relaFolder = "";
        string phyFileName = "";
        string nfsPath = "";
        string fileType = "";
        int state = 0;
        bool haveThumb = false;
        string thumbFile = "";
        string thumbName = "";
        string thumbNfsPath = "";
        List<string> tmpFiles = new List<string>();
        SetNfsCmd();
        for (int i = 0; i < table.RecordNum; i++)
        {
            no = table.GetFldText(noFld, i);
            fileType = table.GetFldText("FileType", i);
            // GetFldSource names a local file holding the blob; an empty result marks the row as
            // failed.
            srcFile = table.GetFldSource(blobFld, i);
            if (string.IsNullOrEmpty(srcFile))
            {
                Pubfunc.f_appItemToList(i.ToString(), ref failRows, ",", false);
                continue;
            }
            tmpFiles.Add(srcFile);
            // relaFolder is created by the first row and reused for all later rows. The suffix is
            // FileType for links too, so link L3 of R1 with .pdf becomes L_R1_L3_.pdf.
            MakeNfsFileName(ref relaFolder, ref phyFileName, ref nfsPath, rtId, rcId, no, fileType, isPic ? CESEnum_PicOrLink.ePic : CESEnum_PicOrLink.eLink, false, "");
            if (!nfsCmd.Upload(nfsFolder.Ip, nfsFolder.Port, nfsFolder.WinUser, nfsFolder.WinUserPwd, srcFile, nfsPath, false, ref state))
            {
                PushErr(nfsCmd.ErrDesc);
                Pubfunc.f_appItemToList(i.ToString(), ref failRows, ",", false);
                continue;
            }
            if (isPic)
            {
                thumbName = "";
                haveThumb = table.GetFldValue<int>("haveThumbnail", i, false) != 0;
                if (haveThumb)
                {
                    thumbFile = table.GetFldSource("thumbnail", i);
                    if (!string.IsNullOrEmpty(thumbFile))
                    {
                        tmpFiles.Add(thumbFile);
                        MakeNfsFileName(ref relaFolder, ref thumbName, ref thumbNfsPath, rtId, rcId, no, "_1.jpg", CESEnum_PicOrLink.ePic, false, "");
                        if (!nfsCmd.Upload(nfsFolder.Ip, nfsFolder.Port, nfsFolder.WinUser, nfsFolder.WinUserPwd, thumbFile, thumbNfsPath, false, ref state))
                        {
                            PushErr(nfsCmd.ErrDesc);
                            Pubfunc.f_appItemToList(i.ToString(), ref failRows, ",", false);
                            continue;
                        }
                    }
                }
            }
            table.SetFldValue("SaveInto", 1, i, false);
            table.SetFldValue("NFSFolder", folderName, i, false);
            table.SetFldValue("RelaFolder", relaFolder, i, false);
            table.SetFldValue("PhyFileName", phyFileName, i, false);
            table.SetFldValue("NFSFolderId", nfsFolder.FolderId, i, false);
            table.SetFldValue(blobFld, null, i, false, null, Enum_FldValueState.isNull);
            if (isPic)
            {
                table.SetFldValue("thumbnailName", thumbName, i, false);
                table.SetFldValue("thumbnail", null, i, false, null, Enum_FldValueState.isNull);
            }
        }
        // Failed rows are removed from the highest index down, so earlier indexes stay valid:
        // failRows 1,3 removes row 3 and then row 1.
        if (!string.IsNullOrEmpty(failRows))
        {
            string[] rows = failRows.Split(',');
            for (int i = rows.Length - 1; i >= 0; i--)
            {
                table.RemoveRecord(int.Parse(rows[i]), 1);
            }
        }
        if (table.RecordNum == 0)
        {
            return false;
        }
        string updFlds = "SaveInto,NFSFolder,RelaFolder,PhyFileName,NFSFolderId," + blobFld;
        if (isPic)
        {
            updFlds += ",thumbnailName,thumbnail";
        }
        try
        {
            if (!table.Update2DB(-1, "", updFlds))
            {
                ThrowError(table.ErrInfo);
            }
            // The update is committed here on m_oDba, ending the caller's transaction; an error
            // rolls it back. Temporary blob files are deleted afterwards.
            return m_oDba.CommitTrans();
        }
        catch (Exception ex)
        {
            SetErr("Error in ESCasePic: " + ex.Message, CESEnum_ErrType.Customed);
            m_oDba.RollbackTrans();
            return false;
        }
        finally
        {
            foreach (string file in tmpFiles)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }
    }

    /// <summary>
    /// Queues for deletion the NFS files of the pictures or links referenced by a field: a row
    /// counts when column field.Name of table field.DtName holds its PicNo or LinkNo. Pictures also
    /// queue their thumbnails. With delete, those server rows are then deleted. Other base types
    /// return at once. Entries are added whether or not a refresh cycle is active, and files are
    /// removed only when EndApplyPicLinkRefresh runs.
    /// </summary>
    internal void DelFilesOfField(ESRtField field, bool delete = true)
    {
        string sql = "select {0} from {1} where SaveInto=1 and exists(select 1 from {2} where {3}={1}.{4})";
        string picFlds = "ip,port,WinUser,WinUserPwd,folderPath,RelaFolder,PhyFileName,thumbnailName";
        string serverFlds = "ip,port,WinUser,WinUserPwd";
        string linkFlds = "ip,port,WinUser,WinUserPwd,folderPath,RelaFolder,PhyFileName";
        ObraVan.IESRecordset rs;
        if (field.BaseType == CESEnum_BaseType.esBaseTypePic)
        {
            // For a picture field F in table T this reads select ... from ES_v_CasePic where
            // SaveInto=1 and exists(select 1 from T where F=ES_v_CasePic.PicNo).
            sql = string.Format(sql, picFlds, "ES_v_CasePic", field.DtName, field.Name, "PicNo");
        }
        else if (field.BaseType == CESEnum_BaseType.esBaseTypeLink)
        {
            sql = string.Format(sql, linkFlds, "ES_v_CaseLink", field.DtName, field.Name, "LinkNo");
        }
        else
        {
            return;
        }
        rs = m_oDba.ExecQuery(sql);
        if (rs == null)
        {
            ThrowError(m_oDba.errDescription);
        }
        string file = "";
        string server = "";
        while (!rs.eof)
        {
            server = DBHelper.RecAbstract(rs, serverFlds, false, "|");
            file = server + "|" + DBHelper.RecAbstract(rs, "folderPath,RelaFolder,PhyFileName", false, "\\");
            if (!m_lNfsDelFile.Contains(file))
            {
                m_lNfsDelFile.Add(file);
            }
            if (field.BaseType == CESEnum_BaseType.esBaseTypePic && rs.get_fieldsText("thumbnailName", "") != "")
            {
                file = server + "|" + DBHelper.RecAbstract(rs, "folderPath,RelaFolder,thumbnailName", false, "\\");
                if (!m_lNfsDelFile.Contains(file))
                {
                    m_lNfsDelFile.Add(file);
                }
            }
            rs.MoveNext();
        }
        if (delete)
        {
            sql = "delete from {0} where exists(select 1 from {1} where {2}={0}.{3})";
            if (field.BaseType == CESEnum_BaseType.esBaseTypePic)
            {
                sql = string.Format(sql, "ES_CasePic", field.DtName, field.Name, "PicNo");
            }
            else if (field.BaseType == CESEnum_BaseType.esBaseTypeLink)
            {
                sql = string.Format(sql, "ES_CaseLink", field.DtName, field.Name, "LinkNo");
            }
            m_oDba.ExecSql(ref sql, null, null, false, null);
        }
    }

    /// <summary>
    /// Moves the NFS-stored files of record rcId back into blob columns. Each row is downloaded
    /// into the work directory as NFS2DB_ plus its file name, with its thumbnail for pictures, and
    /// its NFS columns cleared. Rows that are URLs or lack a folder id, folder, relative folder or
    /// file name are left out. After a successful commit the old NFS files are queued in
    /// m_lNfsDelFile; the downloads are listed in m_lLocalTmpFile for EndApplyPicLinkRefresh to
    /// delete.
    /// </summary>
    internal bool MoveNfs2Db(string rtId, string rcId, bool isPic = true)
    {
        InitNfsFolder();
        BOTable table = isPic ? MainTable : SubTable("ES_CaseLink");
        table.ClearValuesAndFilter();
        table.SetFilter("RcId", rcId, "=");
        table.SetFilter("SaveInto", 1, "=");
        string noFld = isPic ? "PicNo" : "LinkNo";
        string nfsFlds = "NFSFolderId,NFSFolder,RelaFolder,PhyFileName,FolderPath,Ip,Port,WinUser,WinUserPwd";
        string flds = string.Format("RcId,FileType,{0},{1}", noFld, nfsFlds);
        if (isPic)
        {
            flds += ",haveThumbnail,thumbnailName";
        }
        if (!table.GetList(false, flds, "", false, 0, false))
        {
            ThrowError(table.ErrInfo);
        }
        if (table.RecordNum == 0)
        {
            return true;
        }
        string fileType;
        int nfsFolderId;
        string folderName, relaFolder, phyFileName, folderPath, ip;
        int port;
        string winUser, winUserPwd;
        int state = 0;
        // The work directory with exactly one trailing backslash, so W and W\ both give W\.
        string dir = DBHelper.GetKKWkDir(m_oConnState, "").TrimEnd('\\') + "\\";
        string localName;
        string thumbLocalName = "";
        string thumbName;
        string failRows = "";
        List<string> nfsFiles = new List<string>();
        string nfsFile = "";
        string nfsPath;
        for (int i = 0; i < table.RecordNum; i++)
        {
            fileType = table.GetFldText("FileType", i);
            nfsFolderId = table.GetFldValue<int>("NFSFolderId", i, false);
            folderName = table.GetFldText("NFSFolder", i);
            relaFolder = table.GetFldText("RelaFolder", i);
            phyFileName = table.GetFldText("PhyFileName", i);
            folderPath = table.GetFldText("FolderPath", i);
            ip = table.GetFldText("Ip", i);
            port = table.GetFldValue<int>("Port", i, false);
            winUser = table.GetFldText("WinUser", i);
            winUserPwd = table.GetFldText("WinUserPwd", i);
            if (fileType == "@URL" || IsUrl(fileType) || nfsFolderId == 0 || string.IsNullOrEmpty(folderName) || string.IsNullOrEmpty(relaFolder) || string.IsNullOrEmpty(phyFileName))
            {
                Pubfunc.f_appItemToList(i.ToString(), ref failRows, ",", false);
                continue;
            }
            SetNfsCmd();
            nfsPath = string.Format("{0}\\{1}\\{2}", folderPath, relaFolder, phyFileName);
            localName = "NFS2DB_" + phyFileName;
            m_lLocalTmpFile.Add(dir + localName);
            // A failed download throws ESProgException with the NFS error text out of the method
            // instead of marking the row failed.
            if (!nfsCmd.Download(ip, port, winUser, winUserPwd, nfsPath, dir, localName, false, ref state))
            {
                throw new ESProgException(43702, new string[] { nfsCmd.ErrDesc });
            }
            nfsFile = ip + "|" + port.ToString() + "|" + winUser + "|" + winUserPwd;
            nfsFile = nfsFile + "|" + folderPath + "\\" + relaFolder + "\\" + phyFileName;
            if (!nfsFiles.Contains(nfsFile))
            {
                nfsFiles.Add(nfsFile);
            }
            if (isPic)
            {
                thumbLocalName = "";
                if (table.GetFldValue<int>("haveThumbnail", i, false) != 0)
                {
                    thumbName = table.GetFldText("thumbnailName", i);
                    if (!string.IsNullOrEmpty(thumbName))
                    {
                        nfsPath = string.Format("{0}\\{1}\\{2}", folderPath, relaFolder, thumbName);
                        thumbLocalName = "NFS2DB_" + thumbName;
                        m_lLocalTmpFile.Add(dir + thumbLocalName);
                        if (!nfsCmd.Download(ip, port, winUser, winUserPwd, nfsPath, dir, thumbLocalName, false, ref state))
                        {
                            throw new ESProgException(43702, new string[] { nfsCmd.ErrDesc });
                        }
                        nfsFile = ip + "|" + port.ToString() + "|" + winUser + "|" + winUserPwd;
                        nfsFile = nfsFile + "|" + nfsPath;
                        if (!nfsFiles.Contains(nfsFile))
                        {
                            nfsFiles.Add(nfsFile);
                        }
                    }
                }
            }
            table.SetFldValue("SaveInto", 0, i, false);
            table.SetFldValue("NFSFolderId", 0, i, false);
            table.SetFldValue("NFSFolder", "", i, false);
            table.SetFldValue("RelaFolder", "", i, false);
            table.SetFldValue("PhyFileName", "", i, false);
            if (isPic)
            {
                table.SetFldBlob("Img", dir + localName, i);
                // thumbnailName is cleared; the Thumbnail blob is set only when a thumbnail file
                // was downloaded.
                table.SetFldValue("thumbnailName", "", i, false);
                if (!string.IsNullOrEmpty(thumbLocalName))
                {
                    table.SetFldBlob("Thumbnail", dir + thumbLocalName, i);
                }
            }
            else
            {
                table.SetFldBlob("Data", dir + localName, i);
            }
        }
        if (!string.IsNullOrEmpty(failRows))
        {
            string[] rows = failRows.Split(',');
            for (int i = rows.Length - 1; i >= 0; i--)
            {
                table.RemoveRecord(int.Parse(rows[i]), 1);
            }
        }
        if (table.RecordNum == 0)
        {
            return false;
        }
        string updFlds = "SaveInto,NFSFolderId,NFSFolder,RelaFolder,PhyFileName," + (isPic ? "Img" : "Data");
        if (isPic)
        {
            updFlds += ",thumbnailName,thumbnail";
        }
        try
        {
            if (!table.Update2DB(-1, "", updFlds))
            {
                ThrowError(table.ErrInfo);
            }
            // Old NFS files are queued only after a successful commit.
            bool ok = m_oDba.CommitTrans();
            if (ok)
            {
                foreach (string file in nfsFiles)
                {
                    if (!m_lNfsDelFile.Contains(file))
                    {
                        m_lNfsDelFile.Add(file);
                    }
                }
            }
            return ok;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESCasePic.SavePicOrLinkToDb_: " + ex.Message, CESEnum_ErrType.Customed);
            m_oDba.RollbackTrans();
            return false;
        }
    }

    /// <summary>
    /// Appends rcId to the list of rtId, so rtId 12 with R1 and then R2 holds R1,R2.
    /// </summary>
    private void AddRtIdRcId(string rtId, string rcId)
    {
        if (m_dRtIdAndRcIds.ContainsKey(rtId))
        {
            string rcIds = m_dRtIdAndRcIds[rtId];
            Pubfunc.f_appItemToList(rcId, ref rcIds, ",", false);
            m_dRtIdAndRcIds[rtId] = rcIds;
            return;
        }
        m_dRtIdAndRcIds.Add(rtId, rcId);
    }

    /// <summary>
    /// For each recorded template and record, moves pictures and then links into NFS when
    /// IsSaveInNfs(rtId) is true, or back into blobs when it is false. The first failure returns
    /// false and leaves the map as it is; after full success the map is cleared. An empty map
    /// returns true.
    /// </summary>
    internal bool ApplySaveIntoChange()
    {
        if (m_dRtIdAndRcIds.Count == 0)
        {
            return true;
        }
        foreach (string rtId in m_dRtIdAndRcIds.Keys)
        {
            string rcIds = m_dRtIdAndRcIds[rtId];
            foreach (string rcId in rcIds.Split(','))
            {
                if (IsSaveInNfs(rtId))
                {
                    if (!MoveDb2Nfs(rtId, rcId, true))
                    {
                        return false;
                    }
                    if (!MoveDb2Nfs(rtId, rcId, false))
                    {
                        return false;
                    }
                    continue;
                }
                if (!MoveNfs2Db(rtId, rcId, true))
                {
                    return false;
                }
                if (!MoveNfs2Db(rtId, rcId, false))
                {
                    return false;
                }
            }
        }
        m_dRtIdAndRcIds.Clear();
        return true;
    }

    private bool HasNfsFile(string kk, string rcId, bool isPic, string no)
    {
        if (!string.IsNullOrEmpty(kk))
        {
            ObraVan.cESParams pars = new ObraVan.cESParams();
            string sql = "select 1 from case_" + (isPic ? "pic" : "link") + " where kk=? and type<>'@URL' and SaveInto=1";
            DBHelper.SetCol(ref pars, "kk", kk, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            if (!string.IsNullOrEmpty(no))
            {
                sql += " and no=?";
                DBHelper.SetCol(ref pars, "no", no, ObraVan.ESDataTypes.esVarChar, false, null, false, -1);
            }
            ObraVan.IESRecordset rs = m_oDba2Local.ExecQuery(sql, pars, null);
            using (rs)
            {
                if (rs.eof)
                {
                    return false;
                }
                return rs.rowCount > 0;
            }
        }
        BOTable table = isPic ? MainTable : SubTable("ES_CaseLink");
        table.ClearValuesAndFilter();
        table.SetFilter("RcId", rcId, "=");
        table.SetFilter("SaveInto", 1, "=");
        if (!table.GetOne("RcId", false))
        {
            ThrowError(table.ErrInfo);
        }
        return table.RecordNum > 0;
    }

    /// <summary>
    /// Fetches the original of picture no into the kk work directory, or into the directory given
    /// in path when toGivenPath, then stores the full path on the local case_pic rows of kk matched
    /// by no, or by fromNo when byFromNo is not 0. With toGivenPath it returns right after the
    /// fetch, leaving path and the local rows unchanged. A null image sets path to empty. Errors
    /// are raised again with the method name in front.
    /// </summary>
    internal void SrcPic2Local_(string kk, string no, ref string path, int byFromNo = 0, bool toGivenPath = false)
    {
        ObraVan.IESRecordset rs = null;
        try
        {
            try
            {
                ClearValuesAndFilter();
                MainTable.SetFilter("no", no, "=");
                rs = MainTable.GetRs(false, "", "sh,rtfId,r,c", 0, false, true, false);
                // A null recordset counts as an error only when the table reports an error number.
                if (rs == null && MainTable.ErrNumber != 0)
                {
                    ThrowError(MainTable.ErrInfo);
                }
                if (rs.eof)
                {
                    return;
                }
                string filePath = "";
                if (toGivenPath)
                {
                    filePath = path;
                }
                else
                {
                    filePath = DBHelper.GetKKWkDir(m_oConnState, kk);
                }
                bool isNull = false;
                string fileType = "";
                string display = "";
                string fileName = "";
                Get1SrcFromDBRs(rs, ref isNull, ref fileType, ref fileName, ref filePath, ref display, true, true, true);
                if (toGivenPath)
                {
                    return;
                }
                if (isNull)
                {
                    path = "";
                }
                else
                {
                    BOTable localTable = LocalDb.GetLocalTable("case_pic");
                    if (m_oDba2Local == null)
                    {
                        if (string.IsNullOrEmpty(m_sLocalDbKey))
                        {
                            ThrowError("Error in ESCasePic.DbLocal_: local db key is null");
                        }
                        m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey, "");
                    }
                    localTable.Connect(m_oDba2Local);
                    localTable.SetFilter("kk", kk, "=");
                    string noFld = byFromNo == 0 ? "no" : "fromNo";
                    localTable.SetFilter(noFld, no, "=");
                    localTable.SetFldValue("path", filePath, 0, false);
                    localTable.UpdateByFilter("path", -1);
                    path = filePath;
                }
            }
            catch (Exception ex)
            {
                ThrowError("Error in ESCasePic.SrcPic2Local_: " + ex.Message);
            }
        }
        finally
        {
            if (rs != null) rs.Dispose();
        }
    }

    /// <summary>
    /// Saves many picture and link files into the data table named by infos[0,0].tbName. infos[row,
    /// col] describes one cell: rows are data rows, matched by record id and row number, and
    /// columns are file fields. picCount and linkCount new numbers are taken up front and handed
    /// out in order, so they must cover every cell with a source path of each type. Per row, files
    /// are saved, cells set to the new numbers, bound file properties filled, the row updated and
    /// replaced numbers deleted. Errors return false through SetErr.
    /// </summary>
    internal bool BatchInsPicOrLink(CESType_PicOrLinkInfo[,] infos, int picCount, int linkCount)
    {
        try
        {
            string[] picNos = null;
            string[] linkNos = null;
            if (picCount > 0)
            {
                picNos = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdPicNo, picCount).Split(',');
            }
            if (linkCount > 0)
            {
                linkNos = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdLinkNo, linkCount).Split(',');
            }
            InitNfsFolder();
            int rowCount = infos.GetLength(0);
            int colCount = infos.GetLength(1);
            MD5 md5 = new MD5CryptoServiceProvider();
            StringBuilder sb;
            MemoryStream ms;
            ZipFile zip;
            byte[] hash;
            ESRtField rtField;
            ESRtField bindField;
            CESType_PicOrLinkInfo info = infos[0, 0];
            BOTable table = new BOTable();
            table.JoinTrans(this);
            table.SetTableName(info.tbName, "", "", "", "");
            for (int col = 0; col < colCount; col++)
            {
                info = infos[0, col];
                // Each file field is read as text to hold the number; bound property fields take
                // the type of their template field.
                table.AddField(info.name, ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                if (info.rtfs != null && info.rtfs.Count > 0)
                {
                    rtField = info.rtfs.ItemById(info.rtfId);
                    if (rtField.FilePropBinds != null && rtField.FilePropBinds.Count > 0)
                    {
                        foreach (ESRtFldFilePropBind bind in rtField.FilePropBinds)
                        {
                            if (!table.Flds.ContainsKey(bind.BindRtfName))
                            {
                                bindField = info.rtfs.ItemById(bind.BindRtfId);
                                table.AddField(bind.BindRtfName, DBHelper.BaseType2DataType(bindField.BaseType, bindField.L, bindField.D), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                            }
                        }
                    }
                }
            }
            // Two extra columns select the data row: its record id and its row number.
            table.AddField("ExcelServerRcId", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            table.AddField("ExcelServerRn", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            int picIdx = 0;
            int linkIdx = 0;
            string newNo = "";
            string updFlds = "";
            string oldPicNos = "";
            string oldLinkNos = "";
            int saveInto = 0;
            string noFld = "";
            string flds = "";
            BOTable picTable = GetTableOfKind(CESEnum_PicOrLink.ePic, ref noFld);
            BOTable linkTable = GetTableOfKind(CESEnum_PicOrLink.eLink, ref noFld);
            for (int row = 0; row < rowCount; row++)
            {
                info = infos[row, 0];
                table.ClearValuesAndFilter();
                table.SetFilter("ExcelServerRcId", info.rcId, "=");
                table.SetFilter("ExcelServerRn", info.r, "=");
                updFlds = "";
                oldPicNos = "";
                oldLinkNos = "";
                picTable.ClearFilter();
                picTable.SetFilter("RcId", info.rcId, "=");
                linkTable.ClearFilter();
                linkTable.SetFilter("RcId", info.rcId, "=");
                flds = table.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, true, false, true);
                // The current values give the numbers being replaced.
                table.GetOne(flds, false);
                for (int col = 0; col < colCount; col++)
                {
                    info = infos[row, col];
                    if (string.IsNullOrEmpty(info.sourcePath))
                    {
                        continue;
                    }
                    if (info.iType == 1)
                    {
                        newNo = picNos[picIdx];
                        picIdx++;
                        // Saved under the pre-taken number; storage follows IsSaveInNfs of
                        // info.rtId.
                        SaveOne(CESEnum_PicOrLink.ePic, info.rcId, newNo, info.rtId, info.isNew, info.fileType, info.sourcePath, info.rtfId, info.sh, info.r, info.c, ref saveInto, ref noFld, ref noFld, "", "", false, "", CESEnum_CasePicUseFor.caseForm);
                        // The number previously in this cell is queued for deletion once the row
                        // is updated.
                        Pubfunc.f_appItemToList(table.GetFldText(info.name, 0), ref oldPicNos, ",", false);
                        table.SetFldValue(info.name, newNo, 0, false);
                        Pubfunc.f_appItemToList(info.name, ref updFlds, ",", false);
                    }
                    if (info.iType == 2)
                    {
                        newNo = linkNos[linkIdx];
                        linkIdx++;
                        SaveOne(CESEnum_PicOrLink.eLink, info.rcId, newNo, info.rtId, info.isNew, info.fileType, info.sourcePath, info.rtfId, info.sh, info.r, info.c, ref saveInto, ref noFld, ref noFld, info.display, info.display, false, "", CESEnum_CasePicUseFor.caseForm);
                        Pubfunc.f_appItemToList(table.GetFldText(info.name, 0), ref oldLinkNos, ",", false);
                        table.SetFldValue(info.name, newNo, 0, false);
                        Pubfunc.f_appItemToList(info.name, ref updFlds, ",", false);
                    }
                    if (info.rtfs != null && info.rtfs.Count > 0)
                    {
                        rtField = info.rtfs.ItemById(info.rtfId);
                        if (rtField.FilePropBinds != null && rtField.FilePropBinds.Count > 0)
                        {
                            foreach (ESRtFldFilePropBind bind in rtField.FilePropBinds)
                            {
                                Pubfunc.f_appItemToList(bind.BindRtfName, ref updFlds, ",", false);
                                // Base64 stores the file content as text, FileExt its extension,
                                // FileLength its size in bytes, FileName the name without
                                // extension (from info.fileName for links, from the source path
                                // for pictures), MD5 a hash and UpdateTime the last write time.
                                switch (bind.Type)
                                {
                                    case FilePropType.Base64:
                                        table.SetFldValue(bind.BindRtfName, Pubfunc.File2Base64(info.sourcePath), 0, false);
                                        break;
                                    case FilePropType.FileExt:
                                        table.SetFldValue(bind.BindRtfName, Pubfunc.GetFileExtend(info.sourcePath, true, ""), 0, false);
                                        break;
                                    case FilePropType.FileLength:
                                        table.SetFldValue(bind.BindRtfName, new FileInfo(info.sourcePath).Length, 0, false);
                                        break;
                                    case FilePropType.FileName:
                                        if (rtField.BaseType == CESEnum_BaseType.esBaseTypeLink)
                                        {
                                            table.SetFldValue(bind.BindRtfName, System.IO.Path.GetFileNameWithoutExtension(info.fileName), 0, false);
                                        }
                                        else
                                        {
                                            table.SetFldValue(bind.BindRtfName, System.IO.Path.GetFileNameWithoutExtension(info.sourcePath), 0, false);
                                        }
                                        break;
                                    case FilePropType.MD5:
                                        // For a link field of the files type the source is a zip,
                                        // and the hash covers the contents of its file entries in
                                        // archive order, written as lower-case hex, two digits per
                                        // byte, 32 characters in all.
                                        if (rtField.BaseType == CESEnum_BaseType.esBaseTypeLink && rtField.SpecialBaseType == CESEnum_SpecialBaseType.files)
                                        {
                                            zip = new ZipFile(info.sourcePath);
                                            ms = new MemoryStream();
                                            sb = new StringBuilder();
                                            foreach (ZipEntry entry in zip)
                                            {
                                                if (entry.IsFile)
                                                {
                                                    GetEntry(ref ms, zip, entry);
                                                }
                                            }
                                            ms.Position = 0L;
                                            hash = md5.ComputeHash(ms);
                                            ms.Close();
                                            foreach (byte b in hash)
                                            {
                                                sb.Append(b.ToString("x2"));
                                            }
                                            table.SetFldValue(bind.BindRtfName, sb.ToString(), 0, false);
                                        }
                                        else
                                        {
                                            table.SetFldValue(bind.BindRtfName, Pubfunc.MD5_File(info.sourcePath, false), 0, false);
                                        }
                                        break;
                                    case FilePropType.UpdateTime:
                                        table.SetFldValue(bind.BindRtfName, new FileInfo(info.sourcePath).LastWriteTime, 0, false);
                                        break;
                                }
                            }
                        }
                    }
                }
                // Only the fields named in updFlds are written, on the row selected by record id
                // and row number.
                if (!table.UpdateByFilter(updFlds, -1))
                {
                    ThrowError(table.ErrInfo);
                }
                // Replaced records are deleted within the same RcId only.
                if (!string.IsNullOrEmpty(oldPicNos))
                {
                    picTable.SetFilterIn("PicNo", oldPicNos, false, ',');
                    if (!picTable.Delete(true, 0, -1))
                    {
                        ThrowError(picTable.ErrInfo);
                    }
                }
                if (!string.IsNullOrEmpty(oldLinkNos))
                {
                    linkTable.SetFilterIn("LinkNo", oldLinkNos, false, ',');
                    if (!linkTable.Delete(true, 0, -1))
                    {
                        ThrowError(linkTable.ErrInfo);
                    }
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESCasePic.BatchInsPicOrLink: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Saves files sent as Base64 into data tables inside its own transaction. plInfo maps a table
    /// name to its cells; each file is decoded into a temporary directory, saved under the cell's
    /// existing number, and its bound file properties are written to the data row holding that
    /// number. Cells whose decoding fails are skipped. Any error rolls back and returns false; the
    /// temporary directory is deleted in every case.
    /// </summary>
    public bool BatchInsPicOrLink(Dictionary<string, List<CESType_PicOrLinkInfoByBase64>> plInfo, string rtId, ESRtTables rtts)
    {
        bool inTrans = false;
        // A random ten-digit folder under the work directory keeps this call's files apart.
        string tmpDir = DBHelper.GetKKWkDir(st, "") + "\\" + Pubfunc.RandomNumberStr(10);
        try
        {
            BeginTrans(ref inTrans);
            ClearErr();
            ClearValuesAndFilter();
            InitNfsFolder();
            MD5 md5 = new MD5CryptoServiceProvider();
            StringBuilder sb;
            MemoryStream ms;
            ZipFile zip;
            byte[] hash;
            ESRtTable rtTable;
            ESRtField rtField;
            ESRtField bindField;
            List<CESType_PicOrLinkInfoByBase64> infos;
            BOTable table;
            string noFld = "";
            int saveInto = 0;
            string updFlds = "";
            BOTable picTable = GetTableOfKind(CESEnum_PicOrLink.ePic, ref noFld);
            BOTable linkTable = GetTableOfKind(CESEnum_PicOrLink.eLink, ref noFld);
            string flds = "";
            string filePath, fileName, ext, names, rcId;
            int r, c, rn, cn, fileCount;
            foreach (string tbName in plInfo.Keys)
            {
                table = new BOTable();
                table.JoinTrans(this);
                table.SetTableName(tbName, "", "", "", "");
                infos = plInfo[tbName];
                rtTable = rtts.Item(tbName);
                foreach (CESType_PicOrLinkInfoByBase64 info in infos)
                {
                    table.AddField(info.rtfName, ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                    rtField = rtTable.Fields.ItemById(info.rtfId);
                    if (rtField.FilePropBinds != null && rtField.FilePropBinds.Count > 0)
                    {
                        foreach (ESRtFldFilePropBind bind in rtField.FilePropBinds)
                        {
                            if (!table.Flds.ContainsKey(bind.BindRtfName))
                            {
                                bindField = rtTable.Fields.ItemById(bind.BindRtfId);
                                table.AddField(bind.BindRtfName, DBHelper.BaseType2DataType(bindField.BaseType, bindField.L, bindField.D), "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                            }
                        }
                    }
                }
                table.AddField("ExcelServerRcId", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                table.AddField("ExcelServerRn", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                table.AddField("ExcelServerCn", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                foreach (CESType_PicOrLinkInfoByBase64 info in infos)
                {
                    fileName = info.fileName;
                    filePath = tmpDir + "\\" + fileName;
                    if (!Pubfunc.Base642File(info.base64, filePath))
                    {
                        continue;
                    }
                    ext = Pubfunc.GetFileExtend(filePath, true, "");
                    // A multi-file zip is renamed after its entries: entries a.png and b.png give
                    // a.png,b.png(2).zip in the same folder, and that becomes the link's file
                    // name. An existing file of that name is not overwritten, yet filePath still
                    // points to it.
                    if (info.isMulti && ext.ToLower() == ".zip")
                    {
                        zip = new ZipFile(filePath);
                        names = "";
                        fileCount = 0;
                        foreach (ZipEntry entry in zip)
                        {
                            if (entry.IsFile)
                            {
                                Pubfunc.f_appItemToList(entry.Name, ref names, ",", false);
                                fileCount++;
                            }
                        }
                        zip.Close();
                        if (fileCount > 0)
                        {
                            fileName = string.Format("{0}({1}).zip", names, fileCount);
                            names = string.Format("{0}\\{1}({2}).zip", System.IO.Path.GetDirectoryName(filePath), names, fileCount);
                            if (names != filePath)
                            {
                                if (!File.Exists(names))
                                {
                                    File.Move(filePath, names);
                                }
                                filePath = names;
                            }
                        }
                    }
                    table.ClearValuesAndFilter();
                    // The data row is found by the cell's number in the field column; its record
                    // id and row and column numbers then locate the cell.
                    table.SetFilter(info.rtfName, info.no, "=");
                    picTable.ClearFilter();
                    picTable.SetFilter("PicNo", info.no, "=");
                    linkTable.ClearFilter();
                    linkTable.SetFilter("LinkNo", info.no, "=");
                    updFlds = "";
                    flds = table.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, true, false, true);
                    table.GetOne(flds, false);
                    rtField = rtTable.Fields.ItemById(info.rtfId);
                    rcId = table.GetFldValue<string>("ExcelServerRcId", 0, false);
                    rn = table.GetFldValue<int>("ExcelServerRn", 0, false);
                    cn = table.GetFldValue<int>("ExcelServerCn", 0, false);
                    // Row and column are offsets from the field's first row Rf and column Cf: rn 0
                    // gives Rf, and rn 3 with Rf 4 gives 6; cn works the same way with Cf.
                    if (rn == 0)
                    {
                        r = rtField.Rf;
                    }
                    else
                    {
                        r = rtField.Rf + rn - 1;
                    }
                    if (cn == 0)
                    {
                        c = rtField.Cf;
                    }
                    else
                    {
                        c = rtField.Cf + cn - 1;
                    }
                    if (info.iType == 1)
                    {
                        // Records are saved with their given numbers and IsNew 0.
                        SaveOne(CESEnum_PicOrLink.ePic, rcId, info.no, rtId, 0, ext, filePath, info.rtfId, info.sh, r, c, ref saveInto, ref noFld, ref noFld, "", "", false, "", CESEnum_CasePicUseFor.caseForm);
                    }
                    else if (info.iType == 2)
                    {
                        SaveOne(CESEnum_PicOrLink.eLink, rcId, info.no, rtId, 0, ext, filePath, info.rtfId, info.sh, r, c, ref saveInto, ref noFld, ref noFld, fileName, fileName, false, "", CESEnum_CasePicUseFor.caseForm);
                    }
                    if (rtField.FilePropBinds != null && rtField.FilePropBinds.Count > 0)
                    {
                        foreach (ESRtFldFilePropBind bind in rtField.FilePropBinds)
                        {
                            Pubfunc.f_appItemToList(bind.BindRtfName, ref updFlds, ",", false);
                            switch (bind.Type)
                            {
                                case FilePropType.Base64:
                                    table.SetFldValue(bind.BindRtfName, info.base64, 0, false);
                                    break;
                                case FilePropType.FileExt:
                                    table.SetFldValue(bind.BindRtfName, ext, 0, false);
                                    break;
                                case FilePropType.FileLength:
                                    table.SetFldValue(bind.BindRtfName, new FileInfo(filePath).Length, 0, false);
                                    break;
                                case FilePropType.FileName:
                                    if (rtField.BaseType == CESEnum_BaseType.esBaseTypeLink)
                                    {
                                        table.SetFldValue(bind.BindRtfName, System.IO.Path.GetFileNameWithoutExtension(fileName), 0, false);
                                    }
                                    else
                                    {
                                        // For pictures the FileName property is the record number.
                                        table.SetFldValue(bind.BindRtfName, info.no, 0, false);
                                    }
                                    break;
                                case FilePropType.MD5:
                                    if (rtField.BaseType == CESEnum_BaseType.esBaseTypeLink && rtField.SpecialBaseType == CESEnum_SpecialBaseType.files)
                                    {
                                        zip = new ZipFile(filePath);
                                        ms = new MemoryStream();
                                        sb = new StringBuilder();
                                        foreach (ZipEntry entry in zip)
                                        {
                                            if (entry.IsFile)
                                            {
                                                GetEntry(ref ms, zip, entry);
                                            }
                                        }
                                        zip.Close();
                                        ms.Position = 0L;
                                        hash = md5.ComputeHash(ms);
                                        ms.Close();
                                        foreach (byte b in hash)
                                        {
                                            sb.Append(b.ToString("x2"));
                                        }
                                        table.SetFldValue(bind.BindRtfName, sb.ToString(), 0, false);
                                    }
                                    else
                                    {
                                        table.SetFldValue(bind.BindRtfName, Pubfunc.MD5_File(filePath, false), 0, false);
                                    }
                                    break;
                                case FilePropType.UpdateTime:
                                    table.SetFldValue(bind.BindRtfName, new FileInfo(filePath).LastWriteTime, 0, false);
                                    break;
                            }
                        }
                    }
                    // The data row is updated only when the field has bound properties.
                    if (!string.IsNullOrEmpty(updFlds) && !table.UpdateByFilter(updFlds, -1))
                    {
                        ThrowError(table.ErrInfo);
                    }
                }
            }
            return CommitTrans(ref inTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESCasePic.BatchInsPicOrLink: " + ex.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref inTrans);
            return false;
        }
        finally
        {
            EndTrans(inTrans);
            if (Directory.Exists(tmpDir))
            {
                Directory.Delete(tmpDir, true);
            }
        }
    }

    /// <summary>
    /// Appends the uncompressed content of zip entry ze to ms through a fixed buffer and closes the
    /// entry stream; ms is left positioned at its end, so callers reset Position before hashing.
    /// </summary>
    public static void GetEntry(ref MemoryStream ms, ZipFile zipFile, ZipEntry ze)
    {
        byte[] buffer = new byte[12040];
        Stream stream = zipFile.GetInputStream(ze);
        int count = 0;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            ms.Write(buffer, 0, count);
        }
        stream.Close();
    }

    /// <summary>
    /// Saves each picture in infos whose source file exists, after deleting the rows of its record
    /// still marked IsNew 0 and resetting the rest. rtId is empty, so storage is NFS exactly when a
    /// default folder is already loaded. Returns true in every case; errors surface as exceptions
    /// from the calls it makes.
    /// </summary>
    internal bool SavePicsOfList(List<CESType_PicOrLinkInfo> infos)
    {
        if (infos.Count == 0)
        {
            return true;
        }
        int saveInto = 0;
        string relaFolder = "";
        string phyFileName = "";
        foreach (CESType_PicOrLinkInfo info in infos)
        {
            DelNotNewRecords(CESEnum_PicOrLink.ePic, info.rcId);
            if (File.Exists(info.sourcePath))
            {
                SaveOne(CESEnum_PicOrLink.ePic, info.rcId, info.no, "", info.isNew, info.fileType, info.sourcePath, info.rtfId, info.sh, info.r, info.c, ref saveInto, ref relaFolder, ref phyFileName, "", info.fileName, false, "", info.useFor);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the blob source of picture picNo with FileType appended, so source t\abc and .png
    /// give t\abc.png.
    /// </summary>
    public string GetPicFile(string picNo)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("PicNo", picNo, "=");
        MainTable.GetOne("img,fileType", false);
        string src = MainTable.GetFldSource("img", 0);
        string fileType = MainTable.GetFldValue<string>("fileType", 0, false);
        return src + fileType;
    }

    /// <summary>
    /// Replaces the content of an existing picture or link record with the file at filePath. With
    /// iSaveInto 1 the row is read and the file is uploaded over the default folder's path plus the
    /// row's RelaFolder and PhyFileName; no row means nothing happens. Otherwise the Img or Data
    /// blob of the row keyed by RcId and number is set from the file. An empty or missing filePath
    /// returns at once.
    /// </summary>
    public void UpdateFile(string rcId, string no, int iSaveInto, bool isPic, string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }
        if (!File.Exists(filePath))
        {
            return;
        }
        BOTable table = isPic ? MainTable : SubTable("ES_CaseLink");
        table.ClearValuesAndFilter();
        if (iSaveInto == 1)
        {
            table.SetFldValue("RcId", rcId, rcId, 0);
            if (isPic)
            {
                table.SetFilter("PicNo", no, "=");
            }
            else
            {
                table.SetFilter("LinkNo", no, "=");
            }
            if (!table.GetOne("", false))
            {
                ThrowError(table.ErrInfo);
            }
            if (table.RecordNum == 0)
            {
                return;
            }
            InitNfsFolder();
            SetNfsCmd();
            int state = 0;
            string nfsPath = string.Format("{0}\\{1}\\{2}", nfsFolder.FolderPath, table.GetFldText("RelaFolder", 0), table.GetFldText("PhyFileName", 0));
            if (!nfsCmd.Upload(nfsFolder.Ip, nfsFolder.Port, nfsFolder.WinUser, nfsFolder.WinUserPwd, filePath, nfsPath, false, ref state))
            {
                ThrowError("(" + nfsCmd.ErrNumber + ")" + nfsCmd.ErrDesc);
            }
        }
        else
        {
            table.SetFldValue("RcId", rcId, rcId, 0);
            if (isPic)
            {
                table.SetFldValue("PicNo", no, no, 0);
            }
            else
            {
                table.SetFldValue("LinkNo", no, no, 0);
            }
            string blobFld = isPic ? "Img" : "Data";
            table.SetFldBlob(blobFld, filePath, 0);
            if (!table.Update2DB(-1, "", blobFld))
            {
                ThrowError(table.ErrInfo);
            }
        }
    }

    /// <summary>
    /// Turns picture picNo into a link with a new LinkNo: one batch inserts an ES_CaseLink row
    /// copying Img into data and the other columns, with display and fileName set to picNo plus
    /// fileType, such as P4.png, then deletes the picture row. Returns the new number.
    /// </summary>
    internal string Pic2Link(string picNo)
    {
        string linkNo = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdLinkNo, 1);
        string sql = string.Format("insert into [ES_CaseLink]([RcId] ,[LinkNo] ,[data] ,[fileType] ,[RtfId] ,[sh] ,[r] ,[c] ,[isNew] ,[display] ,[fileName] ,[rng] ,[SaveInto] ,[NFSFolderId] ,[NFSFolder] ,[RelaFolder] ,[PhyFileName])  SELECT [RcId] ,'{1}' ,[img] ,[fileType] ,[RtfId] ,[sh] ,[r] ,[c] ,[isNew] ,'{0}' + [fileType] ,'{0}' + [fileType] ,[rng] ,[SaveInto] ,[NFSFolderId] ,[NFSFolder] ,[RelaFolder] ,[PhyFileName]     FROM [ES_CasePic] where PicNo = '{0}';delete from [ES_CasePic] where PicNo = '{0}';", SqlText(picNo), SqlText(linkNo));
        dba.ExecSql(ref sql, null, null, false, null);
        return linkNo;
    }

    /// <summary>
    /// Returns, for the local pictures and links of kk in field rtfId, a key sh-r-c such as 1-5-3
    /// mapped to the file path. Rows without a local path are fetched into the kk work directory
    /// through GetPicsToLocal or GetLinksToLocal and their path filled in. A picture and a link at
    /// the same position, or two rows at one position, make Dictionary.Add throw.
    /// </summary>
    public Dictionary<string, string> GetLocalFileInfo(string kk, int rtfId)
    {
        Dictionary<string, string> ret = new Dictionary<string, string>();
        BOTable table = LocalDb.GetLocalTable("case_pic");
        table.Connect(m_oDba2Local);
        table.ClearValuesAndFilter();
        table.SetFilter("kk", kk, "=");
        table.SetFilter("rtfId", rtfId, "=");
        if (!table.GetList(true, "path,no,sh,r,c", "", false, 0, false))
        {
            ThrowError(table.ErrInfo);
        }
        string path;
        string nos = "";
        string key;
        if (table.RecordNum > 0)
        {
            for (int i = 0; i < table.RecordNum; i++)
            {
                key = string.Format("{0}-{1}-{2}", table.GetFldText("sh", i), table.GetFldText("r", i), table.GetFldText("c", i));
                path = table.GetFldText("path", i);
                if (string.IsNullOrEmpty(path))
                {
                    Pubfunc.f_appItemToList(table.GetFldText("no", i), ref nos, ",", false);
                    ret.Add(key, table.GetFldText("no", i));
                }
                else
                {
                    ret.Add(key, path);
                }
            }
            if (!string.IsNullOrEmpty(nos))
            {
                Dictionary<string, string> pics = GetPicsToLocal(nos, DBHelper.GetKKWkDir(m_oConnState, kk), false);
                foreach (string no in pics.Keys)
                {
                    // When several keys hold the same number, only the first one found gets the
                    // path.
                    if (ret.ContainsValue(no))
                    {
                        ret[ret.FirstOrDefault(kv => kv.Value == no).Key] = pics[no];
                    }
                }
            }
        }
        table = LocalDb.GetLocalTable("case_link");
        table.Connect(m_oDba2Local);
        table.ClearValuesAndFilter();
        table.SetFilter("kk", kk, "=");
        table.SetFilter("rtfId", rtfId, "=");
        if (!table.GetList(true, "path,no,sh,r,c", "", false, 0, false))
        {
            ThrowError(table.ErrInfo);
        }
        nos = "";
        if (table.RecordNum > 0)
        {
            for (int i = 0; i < table.RecordNum; i++)
            {
                key = string.Format("{0}-{1}-{2}", table.GetFldText("sh", i), table.GetFldText("r", i), table.GetFldText("c", i));
                path = table.GetFldText("path", i);
                if (string.IsNullOrEmpty(path))
                {
                    Pubfunc.f_appItemToList(table.GetFldText("no", i), ref nos, ",", false);
                    ret.Add(key, table.GetFldText("no", i));
                }
                else
                {
                    ret.Add(key, path);
                }
            }
            if (!string.IsNullOrEmpty(nos))
            {
                Dictionary<string, string> links = GetLinksToLocal(nos, DBHelper.GetKKWkDir(m_oConnState, kk), null);
                foreach (string no in links.Keys)
                {
                    if (ret.ContainsValue(no))
                    {
                        ret[ret.FirstOrDefault(kv => kv.Value == no).Key] = links[no];
                    }
                }
            }
        }
        return ret;
    }

    /// <summary>
    /// The default NFS folder and server details loaded by InitNfsFolder, plus the per-template
    /// cache SaveInNfs filled by IsSaveInNfs.
    /// </summary>
    private class NfsFolderInfo
    {
        public int FolderId;
        public int ServerId;
        public int Port;
        public int HostDirId;
        public bool IsHostDir;
        public Dictionary<string, bool> SaveInNfs;
        public string FolderName = "";
        public string FolderPath = "";
        public string ServerName = "";
        public string Ip = "";
        public string WinUser = "";
        public string WinUserPwd = "";
    }

    public enum CESEnum_PicLinkState : int
    {
        eNotSaved = 0,
        eNotInExcel = 1,
        eSaved = 2,
    }
}
}
