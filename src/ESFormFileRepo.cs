/*
 * Defines a business-object set for stored form files and their linked and picture attachments,
 * and copies a chosen file to a local folder. Init_ declares the main table and two sub-tables.
 * Every row carries a SaveInto flag: 0 means the bytes are in a blob column, and any other value
 * means they are on shared storage reached through the global NFSCmd object. Connect must run
 * first, since it sets the download folder that GetLinkFile and GetPicFile write into. Each Get
 * method swaps the connection's database name for the caller's, queries one table by filter,
 * writes the file, and restores the name in a finally block.
 */
using System;
using System.IO;

public class ESFormFileRepo : BOSet
{
    /// <summary>
    /// Destination folder for GetLinkFile and GetPicFile, filled in by Connect. Those methods
    /// create the folder when it is missing and reject names that resolve outside it.
    /// </summary>
    private string m_LocalDownLoadPath = "";
    /// <summary>
    /// Holds the server_port_session key from the last InitNfs setup, so repeated downloads on the
    /// same connection reuse the existing NFSCmd object.
    /// </summary>
    private string m_OldSsPath = "";  //连接对应的ss目录

    public ESFormFileRepo()
    {
        Init_();
    }

    /// <summary>
    /// Declares the schema. Main rows keep one form file in the XlsFile blob plus its storage
    /// location. Both sub-tables repeat the SaveInto, FolderPath, RelaFolder, PhyFileName, Ip,
    /// Port, WinUser and WinUserPwd set, which the Get methods read to choose between a blob read
    /// and a shared-storage download.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_RcAdd", "ES_v_RcAdd");
        AddFldInMain("RcId", ObraVan.ESDataTypes.fdt_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInMain("XlsFile", ObraVan.ESDataTypes.fdt_Img, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("FileType", ObraVan.ESDataTypes.fdt_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
        AddFldInMain("SaveInto", ObraVan.ESDataTypes.fdt_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("NfsFolderId", ObraVan.ESDataTypes.fdt_Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("NfsFolder", ObraVan.ESDataTypes.fdt_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false);
        AddFldInMain("RelaFolder", ObraVan.ESDataTypes.fdt_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false);
        AddFldInMain("PhyFileName", ObraVan.ESDataTypes.fdt_Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false);
        AddFldInMain("FolderPath", ObraVan.ESDataTypes.fdt_Text, "", "", 420, false, CESEnum_SysId.none, true);
        AddFldInMain("Ip", ObraVan.ESDataTypes.fdt_Text, "", "", 100, false, CESEnum_SysId.none, true);
        AddFldInMain("Port", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("WinUser", ObraVan.ESDataTypes.fdt_Text, "", "", 50, false, CESEnum_SysId.none, true);
        AddFldInMain("WinUserPwd", ObraVan.ESDataTypes.fdt_Text, "", "", 50, false, CESEnum_SysId.none, true);

        //检验关联图片子表 TAG,tag,PIC,pic
        AddSubTable("ES_v_CaseLink", "");
        // GetLinkFile matches link rows by RcId plus No. Display and FileType build the local file
        // name, and Img holds the bytes when SaveInto is 0.
        AddFldInSub("ES_v_CaseLink", "No", ObraVan.ESDataTypes.fdt_Text, "", "", 20, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "RcId", ObraVan.ESDataTypes.fdt_Text, "", "", 50, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "Img", ObraVan.ESDataTypes.fdt_Img, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "FileType", ObraVan.ESDataTypes.fdt_Text, "", "", 20, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "RtfId", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "R", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "C", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "Display", ObraVan.ESDataTypes.fdt_Text, "", "", 256, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "FileName", ObraVan.ESDataTypes.fdt_Text, "", "", 256, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "SaveInto", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "NfsFolderId", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "NfsFolder", ObraVan.ESDataTypes.fdt_Text, "", "", 256, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "RelaFolder", ObraVan.ESDataTypes.fdt_Text, "", "", 100, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "PhyFileName", ObraVan.ESDataTypes.fdt_Text, "", "", 256, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "Sh", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "Rng", ObraVan.ESDataTypes.fdt_Text, "", "", 20, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "Style", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "HeadMark", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "FolderPath", ObraVan.ESDataTypes.fdt_Text, "", "", 420, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "Ip", ObraVan.ESDataTypes.fdt_Text, "", "", 100, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "Port", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "WinUser", ObraVan.ESDataTypes.fdt_Text, "", "", 50, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CaseLink", "WinUserPwd", ObraVan.ESDataTypes.fdt_Text, "", "", 50, false, CESEnum_SysId.none, false, "", true);


        //检验图片子表 PIC,pic
        AddSubTable("ES_v_CasePic", "");
        // GetPicFile matches picture rows the same way, but builds the local name from the
        // requested No plus FileType, so no Display field is declared here.
        AddFldInSub("ES_v_CasePic", "No", ObraVan.ESDataTypes.fdt_Text, "", "", 50, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "RcId", ObraVan.ESDataTypes.fdt_Text, "", "", 50, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "Img", ObraVan.ESDataTypes.fdt_Img, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "FileType", ObraVan.ESDataTypes.fdt_Text, "", "", 20, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "RtfId", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "R", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "C", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "SaveInto", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "NfsFolderId", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "NfsFolder", ObraVan.ESDataTypes.fdt_Text, "", "", 256, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "RelaFolder", ObraVan.ESDataTypes.fdt_Text, "", "", 100, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "PhyFileName", ObraVan.ESDataTypes.fdt_Text, "", "", 256, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "Sh", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "Rng", ObraVan.ESDataTypes.fdt_Text, "", "", 20, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "Style", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "HeadMark", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "FolderPath", ObraVan.ESDataTypes.fdt_Text, "", "", 420, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "Ip", ObraVan.ESDataTypes.fdt_Text, "", "", 100, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "Port", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "WinUser", ObraVan.ESDataTypes.fdt_Text, "", "", 50, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "WinUserPwd", ObraVan.ESDataTypes.fdt_Text, "", "", 50, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "HaveThumbnail", ObraVan.ESDataTypes.fdt_Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "ThumbnailName", ObraVan.ESDataTypes.fdt_Text, "", "", 100, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_CasePic", "Thumbnail", ObraVan.ESDataTypes.fdt_Img, "", "", 0, false, CESEnum_SysId.none, false, "", true);
    }

    protected override void GetBO_()
    {

    }

    protected override void SetBO_()
    {

    }

    /// <summary>
    /// Connects through the base class, then stores this connection's work directory as the link
    /// and picture download folder. Call it before GetLinkFile or GetPicFile, which use that folder
    /// as given.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st);
        m_LocalDownLoadPath = DBHelper.GetKKWkDir(st);
    }

    private void InitNfs()
    {
        // Builds a key such as srv_8000_abc from server srv, port 8000 and session abc. The global
        // command object is rebuilt only when it is null or when this key differs from the
        // previous one.
        string tmp = st.server + "_" + st.port + "_" + st.loginInfo.sesId;
        if ((NFSCmd.g_oNFSCmd != null) && tmp == m_OldSsPath)
        {
            return;
        }
        m_OldSsPath = tmp;
        NFSCmd.GetNFSCmd(st);
    }

    /// <summary>
    /// Resolves both paths and reports whether path lies strictly beneath folder, ignoring case.
    /// With folder C:\dl the root is C:\dl\, so C:\dl\a.png passes. C:\dl\..\a.png resolves to
    /// C:\a.png and fails. C:\dl itself fails because it is not longer than the root. If
    /// GetFullPath throws, the callers' catch blocks turn that into a false result.
    /// </summary>
    private static bool IsInFolder(string folder, string path)
    {
        string root = Path.GetFullPath(folder + "\\");
        string full = Path.GetFullPath(path);
        return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fetches the main-table row for rcId and writes its form file into the work directory for kk.
    /// fileName goes in as a bare name and comes back as the full local path, so report.xls becomes
    /// dir\report.xls. Returns false when the query errs, when no row matches, or when the copy
    /// fails.
    /// </summary>
    public bool GetFormFile(string rcId, ref string fileName, string kk, string dbName = "")
    {
        // Saved so the finally block can restore the shared connection's database after the query
        // is pointed at dbName.
        string oriDB = m_oConnState.db;      //原 连接数据库

        try
        {
            string orFn = "";
            bool onErr = false;
            string folder = "";
            m_oConnState.db = dbName;
            MainTable.SetFilter("RcId", rcId);
            MainTable.Connect(m_oConnState);
            ObraVan.IESRecordset rs = MainTable.GetRs();
            if (MainTable.ErrNumber != 0)
            {
                this.SetErr(MainTable.ErrInfo);
                return false;
            }
            if (rs.rowCount == 0) return false;
            // Keeps the bare name, because the shared-storage download takes the folder and the
            // file name separately.
            orFn = fileName;  //文件名
            string dirPath = DBHelper.GetKKWkDir(m_oConnState, kk);
            fileName = dirPath + "\\" + fileName;
            if (rs.get_fieldsInt("SaveInto", 0) == 0)  //数据库
            {
                rs.ReadBlobToFile("xlsFile", fileName, ref onErr);
                if (onErr)
                {
                    return false;
                }
            }
            else   //共享存储
            {
                // Must come before Download, so that the global command object exists for the
                // current connection.
                InitNfs();
                // Joins three columns into the source path. FolderPath \\share, RelaFolder forms
                // and PhyFileName a.xls give \\share\forms\a.xls.
                folder = rs.get_fieldsText("FolderPath") + "\\" + rs.get_fieldsText("RelaFolder") + "\\" + rs.get_fieldsText("PhyFileName");
                int downSize = 0;
                if (!NFSCmd.g_oNFSCmd.Download(rs.get_fieldsText("Ip"), rs.get_fieldsInt("Port", 0), rs.get_fieldsText("WinUser"),
                                               rs.get_fieldsText("WinUserPwd"), folder, dirPath, orFn, false, ref downSize))
                {
                    SetErr(55105, "GetPicFile", NFSCmd.g_oNFSCmd.ErrDesc);
                    return false;
                }
            }

            return true;
        }
        catch (System.Exception ex)
        {
            this.SetErr("Error in ESFormFileRepo.GetFormFile:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            // Runs on every exit path, including early returns and the catch, so later calls see
            // the original database.
            m_oConnState.db = oriDB;
        }
    }

    /// <summary>
    /// Copies one linked file, chosen by rcId and linkNo, into the download folder and returns its
    /// full path in fileName. Empty rcId or linkNo returns false before the connection is touched.
    /// A query with no matching row returns true and leaves fileName unchanged.
    /// </summary>
    public bool GetLinkFile(string rcId, string linkNo, ref string fileName, string dbName = "")
    {
        bool onErr = false;
        string oriDb = m_oConnState.db;
        string disp = "", fileType = "";
        if (string.IsNullOrEmpty(rcId) || string.IsNullOrEmpty(linkNo)) return false;
        try
        {
            m_oConnState.db = dbName;
            BOTable st = SubTable("ES_v_CaseLink");
            st.Connect(m_oConnState);
            st.SetFilter("RcId", rcId);
            st.SetFilter("No", linkNo);
            ObraVan.IESRecordset rs = st.GetRs(false, "", "sh,rtfId,r,c");

            // A null recordset is treated as a failed query, and the table's error text is kept.
            if (rs == null)
            {
                SetErr(st.ErrInfo);
                return false;
            }
            if (rs.rowCount == 0)
                return true;

            // Creates the folder on demand, so both the blob write and the share download have an
            // existing destination.
            bool hasDir = Directory.Exists(m_LocalDownLoadPath);
            if (!hasDir)
            {
                System.IO.Directory.CreateDirectory(m_LocalDownLoadPath);
            }

            disp = rs.get_fieldsText("Display");
            // Display supplies the name and FileType the extension. The extension is appended only
            // when the name does not already end with it, ignoring case: Display report with
            // FileType .pdf gives report.pdf, while report.PDF stays as it is.
            fileName = m_LocalDownLoadPath + "\\" + disp;
            fileType = rs.get_fieldsText("FileType");
            if (!fileName.ToLower().EndsWith(fileType.ToLower()))
                fileName = fileName + fileType;
            // Both the final name and the raw Display path must resolve strictly inside the
            // download folder. A Display holding ..\ or an absolute path fails here, and nothing
            // is written.
            if (!IsInFolder(m_LocalDownLoadPath, fileName) || !IsInFolder(m_LocalDownLoadPath, m_LocalDownLoadPath + "\\" + disp))
            {
                this.SetErr("Error in ESFormFileRepo.GetLinkFile: invalid file name " + disp, CESEnum_ErrType.Customed, "");
                return false;
            }

            if (rs.get_fieldsInt("SaveInto", 0) == 0)  //数据库
            {
                rs.ReadBlobToFile("Img", fileName, ref onErr);
                if (onErr)
                {
                    return false;
                }
            }
            else   //共享存储
            {
                int downSize = 0;
                InitNfs();
                string folder = rs.get_fieldsText("folderPath") + "\\" + rs.get_fieldsText("RelaFolder") + "\\" + rs.get_fieldsText("PhyFileName");
                // The local name handed to Download is fileName with the folder and its separator
                // cut off, for example report.pdf, so any extension appended above is kept.
                if (!NFSCmd.g_oNFSCmd.Download(rs.get_fieldsText("Ip"), rs.get_fieldsInt("Port", 0),
                                               rs.get_fieldsText("WinUser", ""), rs.get_fieldsText("winUserPwd", ""), folder, m_LocalDownLoadPath, fileName.Substring(m_LocalDownLoadPath.Length + 1), false, ref downSize))
                {
                    SetErr(55105, NFSCmd.g_oNFSCmd.ErrDesc);
                    return false;
                }
            }

            return true;
        }
        catch (System.Exception ex)
        {
            this.SetErr("Error in ESFormFileRepo.GetLinkFile:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            m_oConnState.db = oriDb;
        }
    }

    /// <summary>
    /// Copies one picture, chosen by rcId and picNo, into the download folder. Unlike GetLinkFile,
    /// the local name is picNo followed by FileType, so picNo 3 with .png gives 3.png. Empty input,
    /// no row and failure give the same results as in GetLinkFile.
    /// </summary>
    public bool GetPicFile(string rcId, string picNo, ref string fileName, string dbName = "")
    {
        string disp = "";
        string oriDb = m_oConnState.db;
        bool onErr = false;
        if (string.IsNullOrEmpty(rcId) || string.IsNullOrEmpty(picNo)) return false;
        try
        {
            m_oConnState.db = dbName;
            BOTable st = SubTable("ES_v_CasePic");
            st.Connect(m_oConnState);
            st.SetFilter("RcId", rcId);
            st.SetFilter("No", picNo);
            ObraVan.IESRecordset rs = st.GetRs();

            // Errors are read from the table's ErrNumber before the recordset is used.
            if (st.ErrNumber != 0)
            {
                this.SetErr(st.ErrInfo);
                return false;
            }
            if (rs.rowCount == 0) return true;
            bool hasDir = Directory.Exists(m_LocalDownLoadPath);
            if (!hasDir)
            {
                System.IO.Directory.CreateDirectory(m_LocalDownLoadPath);
            }
            disp = picNo + rs.get_fieldsText("FileType");
            fileName = m_LocalDownLoadPath + "\\" + disp;
            // Rejects a picNo or FileType that would place the file outside the download folder,
            // such as one holding ..\.
            if (!IsInFolder(m_LocalDownLoadPath, fileName))
            {
                this.SetErr("Error in ESFormFileRepo.GetPicFile: invalid file name " + disp, CESEnum_ErrType.Customed, "");
                return false;
            }

            int intSaveInto = rs.get_fieldsInt("SaveInto", 0);
            if (intSaveInto == 0)  //数据库
            {
                rs.ReadBlobToFile("Img", fileName, ref onErr);
                if (onErr)
                {
                    return false;
                }
            }
            else   //共享存储
            {
                InitNfs();
                int downSize = 0;
                string folder = rs.get_fieldsText("folderPath") + "\\" + rs.get_fieldsText("RelaFolder")
                                + "\\" + rs.get_fieldsText("PhyFileName");
                // disp is passed as the local name, matching the fileName checked above.
                if (!NFSCmd.g_oNFSCmd.Download(rs.get_fieldsText("Ip"), rs.get_fieldsInt("Port", 0), rs.get_fieldsText("WinUser", ""),
                                               rs.get_fieldsText("WinUserPwd", ""), folder, m_LocalDownLoadPath, disp, false, ref downSize))
                {
                    SetErr(55105, NFSCmd.g_oNFSCmd.ErrDesc);
                    return false;
                }
            }
            return true;
        }
        catch (System.Exception ex)
        {
            this.SetErr("Error in ESFormFileRepo.GetPicFile:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            m_oConnState.db = oriDb;
        }
    }
}
