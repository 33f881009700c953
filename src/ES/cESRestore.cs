/*
 * Handles the checks and database updates around restoring an application and its NFS folders.
 * Init_ declares a record schema: a main table SysFiles (Name, FileName) and sub-tables
 * ES_Application, ES_NFSServer and ES_NFSFolder. Connect must run before the other methods,
 * because it connects both the set itself (to ESSystem) and the shared oApp repository, which
 * several methods use to turn an application id into its database name. Each public method catches
 * its own exceptions, records them with SetErr, and returns false or an empty string. Repository
 * errors are turned into exceptions by ThrowError so that this catch handles them. Two methods
 * point a table or the shared connection state at another database and put it back in finally.
 */
using System;
using System.IO;
using System.Xml;

using ObraVan;

namespace ES
{
	public class cESRestore : BOSet
	{
        /// <summary>
        /// Shared application repository, connected in Connect; RestoreDB calls Restore on it, and
        /// CompareDBwithXML, ChangeDBAfterRestoreNFSFiles, CheckFolders and
        /// ChangeDBAfterRestoreSystemNFS call GetDBNameByAppId on it.
        /// </summary>
        ESApplicationRepo oApp = new ESApplicationRepo();

        #region 构造
        /// <summary>
        /// Builds the table and field layout through Init_ at construction, so the sub-tables that
        /// ChangeDBAfterRestoreNFSFiles looks up by name exist before any connection is made.
        /// </summary>
        public cESRestore() : base()
        {
            this.Init_();
        }
        #endregion
        #region 数据连接
        /// <summary>
        /// Connects the set to the ESSystem database and the application repository with the same
        /// connection state; query methods below depend on both connections.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDb = "", string localDbKey = "")
        {
            base.Connect(st, "ESSystem");
            oApp.Connect(st);
        }
        #endregion
        #region 初始化
        /// <summary>
        /// Declares fields only and touches no database. SubTable("ES_NFSServer") and
        /// SubTable("ES_NFSFolder") in ChangeDBAfterRestoreNFSFiles find the tables added here by
        /// the same names.
        /// </summary>
        protected override void Init_()
        {
            // SysFiles
            this.SetMainTable("SysFiles");
            this.AddFldInMain("Name", ESDataTypes.cDTstring, "", "", 128, false);
            this.AddFldInMain("FileName", ESDataTypes.cDTstring, "", "", 260, false);

            // ES_Application
            this.AddSubTable("ES_Application", "ESSystem");
            // AppId here, ServerId and FolderId are the only fields that pass true as the seventh
            // argument of AddFldInSub.
            this.AddFldInSub("ES_Application", "AppId", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_Application", "AppName", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            this.AddFldInSub("ES_Application", "Alias", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            this.AddFldInSub("ES_Application", "Db", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            this.AddFldInSub("ES_Application", "DbPath", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            this.AddFldInSub("ES_Application", "CreTime", ESDataTypes.cDTdatetime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Application", "NFSEnable", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Application", "NFSMenuEnable", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Application", "SaveFileInNFS", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Application", "MultiPwd", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Application", "MaxUn", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            
            // ES NFS Server
            this.AddSubTable("ES_NFSServer");
            this.AddFldInSub("ES_NFSServer", "ServerId", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_NFSServer", "ServerName", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInSub("ES_NFSServer", "Ip", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
            this.AddFldInSub("ES_NFSServer", "Port", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_NFSServer", "ServerDesc", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            this.AddFldInSub("ES_NFSServer", "CreTime", ESDataTypes.cDTdatetime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_NFSServer", "WinUser", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInSub("ES_NFSServer", "WinUserPwd", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInSub("ES_NFSServer", "UpdTime", ESDataTypes.cDTdatetime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            
            // ES NFS Folder
            this.AddSubTable("ES_NFSFolder", "ES_v_NFSFolder");
            this.AddFldInSub("ES_NFSFolder", "FolderId", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_NFSFolder", "AppId", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_NFSFolder", "IsHostDir", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_NFSFolder", "ServerId", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_NFSFolder", "FolderName", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInSub("ES_NFSFolder", "FolderDesc", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            this.AddFldInSub("ES_NFSFolder", "Path", ESDataTypes.cDTstring, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 420);
            this.AddFldInSub("ES_NFSFolder", "UseFor", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_NFSFolder", "DftAttSpace", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_NFSFolder", "HostDirId", ESDataTypes.cDTint, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // These four server columns on the folder table pass an empty display name, length 0,
            // false in the seventh argument and a trailing true, unlike the folder's own fields
            // above.
            this.AddFldInSub("ES_NFSFolder", "ServerName", ESDataTypes.cDTstring, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInSub("ES_NFSFolder", "Ip", ESDataTypes.cDTstring, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInSub("ES_NFSFolder", "WinUser", ESDataTypes.cDTstring, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInSub("ES_NFSFolder", "WinUserPwd", ESDataTypes.cDTstring, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInSub("ES_NFSFolder", "UpdTime", ESDataTypes.cDTdatetime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        }
        #endregion

        /// <summary>
        /// Reports whether the SysFiles view of database db has a row named db + "_data"; for
        /// example, db "App1" looks for Name "App1_data". It returns false both when no row matches
        /// and on any error, so a caller tells these apart by the error state.
        /// </summary>
        public bool CheckDBExists(string db)
        {
            try
            {
                ClearValuesAndFilter();
                // The main table is connected to db for this query and put back on ESSystem in finally.
                MainTable.Connect(st, db);
                MainTable.SetFilter("Name", db + "_data", "=");
                bool b = MainTable.GetOne();
                if (
                    false == b
                    )
                {
                    // A failed query becomes an exception so the catch below records it with the
                    // method's prefix and returns false.
                    ThrowError(MainTable.ErrInfo);
                }
                // A successful query with zero records means the database has no file of that
                // name.
                if (0 == MainTable.RecordNum)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.CheckDBExists:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns and the catch.
                // GetESSystemDBPath queries the main table without reconnecting, so it relies on
                // this reset to ESSystem.
                MainTable.Connect(st, "ESSystem");
            }
        }

        /// <summary>
        /// Delegates the restore to oApp.Restore. A nonzero ErrNumber fails the call even when
        /// Restore returned true, because ThrowError jumps to the catch, which returns false.
        /// </summary>
        public bool RestoreDB(int id, string path)
        {
            try
            {
                bool b = oApp.Restore(id, path);
                if (
                    0 != oApp.ErrNumber
                    )
                {
                    ThrowError(oApp.ErrInfo);
                }

                return b;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.Restore:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        /// <summary>
        /// Loads the NFS folders from the application's database. Each folder with UseFor 1 must
        /// have a matching folder element under a server element in path\NFSInfo.xml. The first
        /// folder without a match stops the loop, sets diffInfo to "ServerName/FolderName" (for
        /// example "srv1/docs") and returns false. True is returned when every such folder matches,
        /// including when none has UseFor 1. Other false results leave diffInfo unchanged.
        /// </summary>
        public bool CompareDBwithXML(int appId, string path, ref string diffInfo)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With XmlResolver set to null, the XmlDocument does not fetch external resources
                // such as DTDs while loading.
                doc.XmlResolver = null;

                string sys_db = oApp.GetDBNameByAppId(appId);
                // An unknown application id returns false here without this method setting an
                // error.
                if (string.IsNullOrEmpty(sys_db))
                {
                    return false;
                }

                NFSFolderRepo oFolder = new NFSFolderRepo();
                oFolder.Connect(st, sys_db);
                // A fresh CESType_FolderFilter, with no fields set here, is passed to GetAll.
                CESType_FolderFilter oFilter = new CESType_FolderFilter();
                cNFSFolders oFolders = oFolder.GetAll(oFilter);
                if (
                    0 != oFolder.ErrNumber
                    )
                {
                    ThrowError(oFolder.ErrInfo);
                }

                XmlElement root;
                XmlNode serverNode;
                try
                {
                    // The file name NFSInfo.xml is fixed and joined to path with a backslash.
                    doc.Load(path + "\\NFSInfo.xml");
                    root = doc.DocumentElement;

                }
                catch (Exception ex2)
                {
                    ex2.Source = "";
                    // A missing or malformed XML file is reported with error code 43913 instead of
                    // the generic message from the outer catch.
                    SetErr(43913);
                    return false;
                }
                for (int i = 0; i < oFolders.Count; i++)
                {
                    if (oFolders[i].UseFor == 1)
                    {
                        // The folder's Ip and FolderName are placed between single quotes in the
                        // XPath text. A value containing a single quote makes the expression
                        // invalid, and the resulting exception reaches the outer catch.
                        serverNode = root.SelectSingleNode(string.Format("/root/server[@ip='{0}']/folder[@name='{1}']", oFolders[i].Ip, oFolders[i].FolderName));
                        if (null == serverNode)
                        {
                            diffInfo = string.Format("{0}/{1}", oFolders[i].ServerName, oFolders[i].FolderName);
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.CompareDBwithXML:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        /// <summary>
        /// Inside one transaction, points the shared connection state at the application's
        /// database. It then updates the ES_NFSServer row for serverName and the ES_NFSFolder row
        /// for folderName, and commits. Early returns skip CommitTrans, and finally restores the
        /// database name and calls EndTrans with tb.
        /// </summary>
        public bool ChangeDBAfterRestoreNFSFiles(int appId, 
            string serverName, string serverIp, 
            string winUser, string winUserPwd, 
            string folderName, string folderPath)
        {
            // m_oConnState is the set's own connection state and is changed below, so its database
            // name is saved for the finally block; without it, later calls on this object would
            // use the application's database.
            string origDb = this.m_oConnState.db;
            bool tb=false ;
            try
            {
                this.ClearValuesAndFilter();
                
                // The transaction starts before the database name is looked up, so the empty-name
                // return also passes through EndTrans in finally.
                this.BeginTrans(ref tb);
                string toUpdateDb = oApp.GetDBNameByAppId(appId);
                if (string.IsNullOrEmpty(toUpdateDb))
                {
                    return false;
                }
                // Both sub-tables below connect with this changed state, so their updates go to
                // the application's database and not to ESSystem.
                this.m_oConnState.db = toUpdateDb;


                BOTable oServer = this.SubTable("ES_NFSServer");
                oServer.Connect(this.m_oConnState);
                // ServerName is passed twice and is the field named first in the Update2DB call
                // below; Ip, WinUser and WinUserPwd form its second list.
                oServer.SetFldValue("ServerName", serverName,serverName);
                oServer.SetFldValue("Ip", serverIp);
                oServer.SetFldValue("WinUser", winUser);
                oServer.SetFldValue("WinUserPwd", winUserPwd);

                bool b = oServer.Update2DB(-1, "ServerName", "Ip,WinUser,WinUserPwd");
                if (
                    false == b
                    )
                {
                    // Errors here go straight to SetErr and return, so the message is the table's
                    // own error without this method's prefix.
                    this.SetErr(oServer.ErrInfo);
                    return false;
                }

                BOTable oFolder = this.SubTable("ES_NFSFolder");
                 oFolder.Connect(this.m_oConnState);
                 oFolder.SetFldValue("FolderName", folderName, folderName);
                 oFolder.SetFldValue("AppId", appId);
                 oFolder.SetFldValue("Path", folderPath);

                 // Same pattern as the server update: FolderName is named first, and AppId and
                 // Path form the second list.
                 b = oFolder.Update2DB(-1, "FolderName", "AppId,Path");
                if (
                    false == b
                    )
                {
                    this.SetErr(oFolder.ErrInfo);
                    return false;
                }

                // The commit result is the method's result; tb passed by ref is what EndTrans then
                // receives in finally.
                return CommitTrans(ref tb);
            }
            catch (Exception e)
            {
                this.SetErr("Error in ESRestore.ChangeDBAfterRestoreNFSFiles:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                // The database name is put back before EndTrans runs.
                this.m_oConnState.db = origDb;
                EndTrans(tb);
            }
        }

        public bool CheckFolders(int appId, string ip,string port, string winUser, string winUserPwd,
            string folderName, string path, ref string errMsg)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                // Fills the static NFSCmd.g_oNFSCmd for this connection; if it stays null the
                // check returns false.
                NFSCmd.GetNFSCmd(this.st);
                if (
                    null == NFSCmd.g_oNFSCmd
                    )
                {
                    return false;
                }
                    
                if (ip.IndexOf("127.0.0.1") > -1)
                {
                    errMsg =(em.Ge(43914));
                    this.SetErr((em.Ge(43914)), CESEnum_ErrType.Customed);
                    return false;
                }


                string info = ""; 
                // port goes through Convert.ToInt32, so non-numeric text throws a FormatException,
                // which the outer catch handles; null converts to 0.
                info= NFSCmd.g_oNFSCmd.ListDisk(ip, Convert.ToInt32(port), winUser, winUserPwd);
                if (string.IsNullOrEmpty(info))
                {
                    errMsg = string.Format(em.Ge(43915), ip)+" "+NFSCmd.g_oNFSCmd.ErrDesc;
                    this.SetErr(string.Format(em.Ge(43915), ip) + " " + NFSCmd.g_oNFSCmd.ErrDesc, CESEnum_ErrType.Customed);
                    return false;
                }

                
                XmlElement root;
                try
                {
                    doc.LoadXml(info);
                    root = doc.DocumentElement;

                }
                catch (Exception ex)
                {
                    ex.Source = "";
                    // The message carries the disk prefix of path, for example "D:".
                    errMsg = string.Format(em.Ge(43916), path.Substring(0,2));
                    SetErr(43916, path.Substring(0, 2));
                    return false;
                }
                
                // A path shorter than two characters makes Substring throw an exception, which
                // ends in the outer catch.
                XmlNode diskNode = root.SelectSingleNode("/DiskInfoList/disk[@name='" + path.Substring(0, 2) + "']");
                if (null == diskNode)
                {
                    errMsg =( em.Ge(43917)) + " " + NFSCmd.g_oNFSCmd.ErrDesc;
                    this.SetErr(( em.Ge(43917))  + " " + NFSCmd.g_oNFSCmd.ErrDesc, CESEnum_ErrType.Customed);
                    return false;
                }
                
                
                 // Mk gets the same host, port and credentials plus the full path. A false result
                 // is reported with code 43917 and the command's ErrDesc, the same code as a
                 // missing disk.
                 if (false == NFSCmd.g_oNFSCmd.Mk(ip, Convert.ToInt32(port), winUser, winUserPwd, path, false))
                {
                    errMsg =( em.Ge(43917))  + " " + NFSCmd.g_oNFSCmd.ErrDesc;
                    this.SetErr(( em.Ge(43917)) + " " + NFSCmd.g_oNFSCmd.ErrDesc, CESEnum_ErrType.Customed);
                    return false;
                }


                string sys_db = oApp.GetDBNameByAppId(appId);
                if (string.IsNullOrEmpty(sys_db))
                {
                    return false;
                }

                NFSFolderRepo oFolder = new NFSFolderRepo();
                oFolder.Connect(st, sys_db);
                // The folder is loaded by folderName; only the repository's error number is
                // checked before the path-cross test.
                oFolder.GetOne(0, 0, "", folderName, false);
                if (
                    0 != oFolder.ErrNumber
                    )
                {
                    ThrowError(oFolder.ErrInfo);
                }

                // The path-cross test receives ip and path together with zero and empty-string
                // arguments; a false result is reported as 43918.
                if (false == oFolder.CheckNFSFolderPathCross(ip, path, 0,"","",0))
                {
                    errMsg = (em.Ge(43918)) ;
                    this.SetErr(43918);
                    return false;
                }

                errMsg = (em.Ge(43919)) ;
                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.CheckFolders:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        /// <summary>
        /// Reads the SysFiles row named "ESSystem_data" and returns the directory of its FileName;
        /// for example, "D:\Data\ESSystem_data.mdf" gives "D:\Data". It returns "" on error. The
        /// main table is not reconnected here, so it must point at ESSystem, as Connect and
        /// CheckDBExists leave it.
        /// </summary>
        public string GetESSystemDBPath()
        {
            try
            {
                this.ClearValuesAndFilter();
                
                MainTable.SetFilter("Name", "ESSystem_data", "=", null);
                bool b = MainTable.GetOne();
                if (
                    false==b
                    )
                {
                    ThrowError(MainTable.ErrInfo);
                }
                string path = MainTable.GetFldValue<string>("FileName",0,false);
                FileInfo fi = new FileInfo(path);
                return fi.DirectoryName;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.GetESSystemDBPath:" + e.Message, CESEnum_ErrType.Customed);
                return "";
            }
        }
        /// <summary>
        /// Unlike ChangeDBAfterRestoreNFSFiles, this method updates through repository objects that
        /// each connect directly to the application's database. The shared connection state is not
        /// changed, so finally only calls EndTrans. Any repository failure becomes an exception and
        /// returns false through the catch.
        /// </summary>
        public bool ChangeDBAfterRestoreSystemNFS(int appId, string serverIp, string serverPort, 
            string winUser, string winUserPwd, string folderPath)
        {
            bool tb=false;
            try
            {
                // Here the transaction begins before the values and filters are cleared, the
                // reverse of the order used in ChangeDBAfterRestoreNFSFiles.
                this.BeginTrans(ref tb);
                this.ClearValuesAndFilter();

                string toUpdateDb = oApp.GetDBNameByAppId(appId);
                if (string.IsNullOrEmpty(toUpdateDb))
                {
                    return false;
                }
                
                
                NFSServerRepo oServer = new NFSServerRepo();
                oServer.Connect(this.st, toUpdateDb);
                // UpdateHostInfo receives the host address, port and credentials for the
                // application's server records.
                bool b = oServer.UpdateHostInfo(serverIp,serverPort,winUser, winUserPwd);
                if (
                    false==b
                    )
                {
                    ThrowError(oServer.ErrInfo);
                }

                NFSFolderRepo oFolder = new NFSFolderRepo();
                oFolder.Connect(this.st, toUpdateDb);
                // UpdateSysNFSFolderPath receives only the new folder path.
                b = oFolder.UpdateSysNFSFolderPath(folderPath);
                if (
                    false == b
                    )
                {
                    ThrowError(oFolder.ErrInfo);
                }

                return CommitTrans(ref tb);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRestore.ChangeDBAfterRestoreSystemNFS:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                // Runs even on the early return for an unknown application, with tb as set by
                // BeginTrans.
                EndTrans(tb);
            }
        }

    }
}
