/*
 * Backs up SQL Server databases, either one application's database or the system database plus a
 * list of application databases. For applications whose settings turn NFS file storage on, it also
 * backs up their NFS folders. BackupApps drives the work: for each database it builds a
 * timestamped name, BackupDB writes a .bak file and logs the action, FindNFSServer checks the
 * ES_HomeInfo flags, and BackupNFS downloads the folders and writes an XML list of them. Connect
 * must be called before any of this, because the application repository is created there. The
 * download indices collected along the way are what GetDownloadState polls later. The namespace
 * block adds the backup plan item and its list type.
 */
using System;
using System.IO;
using System.Xml;
using Newtonsoft.Json;
using ObraVan;




    /// <summary>
    /// 备份数据库表
    /// </summary>
    public class ESBackUpRepo : BOSet
    {
        /// <summary>
        /// Application repository that resolves an appId to its database name; it is null until
        /// Connect runs.
        /// </summary>
        private ESApplicationRepo efl;
        /// <summary>
        /// Log repository; every successful BackupDB adds one user-operation entry through it.
        /// </summary>
        private ESSysLogRepo efm = new ESSysLogRepo();
               

        /// <summary>
        /// init
        /// </summary> 

        public ESBackUpRepo()
        {
            Init_();
        }

        /// <summary>
        /// Describes the bound tables: the main table ES_HomeInfo, read from each application's own
        /// database for its NFS flags, and a one-to-many sub table ES_Application in ESSystem,
        /// which lists the AppId and Db name of each application.
        /// </summary>
        protected override void Init_()
        {
            SetMainTable("ES_HomeInfo", "", "", "", "", "");

            AddFldInMain("Id", ObraVan.ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            AddFldInMain("UseNfs", ObraVan.ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            AddFldInMain("SaveFileInNfs", ObraVan.ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);


            AddSubTable("ES_Application", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem", "");
            AddFldInSub("ES_Application", "AppId", ObraVan.ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);

            AddFldInSub("ES_Application", "Db", ObraVan.ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        }

        #region 未实现

        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
        #endregion

        /// <summary>
        /// Optional progress callback raised by BackupApps before each database: index 1 for
        /// ESSystem, then 2, 3, … for the listed applications in order.
        /// </summary>
        public SendDBName m_oSendName
        {
            get;
            set;

        }
        public delegate void SendDBName(int index, string db);

        /// <summary>
        /// Connects this set to ESSystem, then creates the application repository and connects it
        /// and the log repository with the same state.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, "ESSystem");
            efl = new ESApplicationRepo();
            efl.Connect(st);
            efm.Connect(st);
        }

        /// <summary>
        /// 判断是否使用了nfs
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public bool FindNFSServer(int appId)
        {
            // Returns true only when the application's ES_HomeInfo row with Id 1 has both UseNfs
            // and SaveFileInNfs nonzero. A zero appId, an unknown database, a missing row and any
            // exception all give false.
            try
            {
                if (appId == 0)
                {
                    this.SetErr("parameter is null", CESEnum_ErrType.Customed, "ESBackup.FindNFSServer");
                    return false;
                }

                string dbField = efl.GetDBNameByAppId(appId);
                if (string.IsNullOrEmpty(dbField))
                {
                    return false;
                }

                // The main table is pointed at the application's own database, not ESSystem, so
                // the flags are read per application.
                MainTable.Connect(this.st, dbField);
                MainTable.SetFilter("Id", 1);

                bool bRtn = MainTable.GetOne("UseNfs,SaveFileInNfs");
                if (bRtn == false) ThrowError(MainTable.ErrInfo);
                if (MainTable.RecordNum == 0)
                {
                    return false;
                }

                return MainTable.GetFldValue<int>("UseNfs") != 0 && MainTable.GetFldValue<int>("SaveFileInNfs") != 0;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESBackUp.FindNFSServer:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// 判断是否使用nfs时的条件判断,批量处理
        /// </summary>
        /// <returns></returns>
        public bool FindNFSServer()
        {
            // Lists every application in ES_Application and reads the two NFS flags from each
            // one's database. It returns true at the first application with both flags set. With
            // no applications, or none matching, the result is false.
            try
            {
                bool bRtn = false;
                BOTable sTable = SubTable("ES_Application");

                bRtn = sTable.GetList(false, "");
                if (bRtn == false)
                {
                    ThrowError(sTable.ErrInfo);
                }

                for (int i = 0; i < sTable.RecordNum; i++)
                {
                    // Reads the row at index i of the sub table to get that application's database
                    // name, then reconnects the main table there.
                    MainTable.Connect(this.st, sTable.GetFldValue<string>("Db", i));
                    bRtn = MainTable.GetOne("UseNfs,SaveFileInNfs");
                    if (bRtn == false) ThrowError(MainTable.ErrInfo);

                    bRtn = MainTable.GetFldValue<int>("UseNfs") != 0 && MainTable.GetFldValue<int>("SaveFileInNfs") != 0;
                    if (bRtn == true)
                    {
                        return true;
                    }
                }
                return bRtn;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESBackUpRepo.FindNFSServer:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// 批量备份数据库表
        /// </summary>
        /// <param name="backupType">0 备份单个应用，1 备份系统库及多个应用</param>
        /// <param name="ids">多个数据库appId格式：“2,3,”</param>
        /// <param name="dbPath">数据库备份目录</param>
        /// <param name="indexList">nfs下载任务序号列表</param>
        /// <param name="filePath">nfs文件备份目录，为空时不备份nfs</param>
        /// <returns></returns>
        public bool BackupApps(int backupType, string ids, string dbPath, ref string indexList, string filePath = "")
        {
            // Only backupType 0 and 1 do any work. Any other value returns true without backing
            // anything up. An int.Parse failure on ids is not caught here and propagates to the
            // caller.
            string dbField = "";

            string fileName = "";
            string[] arAppId = null;
            DateTime sysDate = DateTime.MinValue;
            DateTime dbDate = DateTime.MinValue;
            // The database server's date, not the local clock, timestamps every file name in this
            // run, so all files from one call share the same prefix.
            DBHelper.GetSysDate(m_oDba, ref sysDate, ref dbDate);

            // The version read from the local machine registry is appended to every file name.
            string versionNo = Reg.GetRegKeyValue(Reg.HKEY_LOCAL_MACHINE, @"Software\Cynoren\ES2016", "version");
            if (backupType == 0)
            {
                // For a single backup, ids must contain no comma; even "2," splits into two parts
                // and is rejected with error 6606.
                arAppId = ids.Split(',');
                if (arAppId.Length > 1)
                {
                    this.SetErr(6606, "ids is not single");
                    return false;
                }
                int appId = int.Parse(ids);
                dbField = efl.GetDBNameByAppId(appId);
                if (string.IsNullOrEmpty(dbField))
                {
                    ThrowError(efl.ErrInfo);
                }
                fileName = GetFileNameByDbName(dbField, dbDate) + "_" + versionNo;

                if (BackupDB(dbField, fileName, dbPath) == false) return false;
                // The && chain short-circuits, so NFS is checked and backed up only when filePath
                // is non-empty and the application has both NFS flags set. Only a failed BackupNFS
                // stops the method.
                if (!string.IsNullOrEmpty(filePath) && FindNFSServer(appId) && BackupNFS(dbField, fileName, filePath, ref indexList) == false) return false;
            }
            else if (backupType == 1)
            {
                // ESSystem is always backed up first in the multi-database mode, before any
                // application.
                if (this.m_oSendName != null) this.m_oSendName(1, "ESSystem");

                fileName = GetFileNameByDbName("ESSystem", dbDate) + "_" + versionNo;
                if (BackupDB("ESSystem", fileName, dbPath) == false) return false;

                dbField = "";
                // Empty entries, such as the one after a trailing comma ("2,3,"), are dropped by
                // the split, so the documented format can be passed as is.
                arAppId = ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < arAppId.Length; i++)
                {
                    // The database name is not checked for emptiness here, unlike the single-app
                    // branch, so the name, callback and backup all receive whatever the lookup
                    // returns.
                    dbField = efl.GetDBNameByAppId(int.Parse(arAppId[i]));
                    fileName = GetFileNameByDbName(dbField, dbDate) + "_" + versionNo;

                    if (this.m_oSendName != null)
                    {
                        this.m_oSendName(i + 2, dbField);
                    }
                    if (BackupDB(dbField, fileName, dbPath) == false) return false;
                    // Each application is backed up fully, database then NFS, before the next one
                    // starts. The first failure returns false, and the databases before it keep
                    // their backups.
                    if (!string.IsNullOrEmpty(filePath) && FindNFSServer(int.Parse(arAppId[i])) && BackupNFS(dbField, fileName, filePath, ref indexList) == false) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Produces the timestamp formatted as yyyyMMddHHmmss, an underscore, then the database
        /// name.
        /// </summary>
        private string GetFileNameByDbName(string dbField, DateTime dt)
        {
            return dt.ToString("yyyyMMddHHmmss") + "_" + dbField;
        }

        /// <summary>
        /// Writes the backup file as dir\ESDBBak_&lt;fileName&gt;_&lt;server info&gt;.bak. The
        /// manager connects to ESSystem and backs up dbField from there. Any failure, including an
        /// exception from GetSqlServerInfo, is turned into SetErr and false.
        /// </summary>
        private bool BackupDB(string dbField, string fileName, string dir)
        {
            try
            {
                cIDBM oDBM = new cIDBM();
                CESTypeConnState st = this.st;
                st.db = "ESSystem";
                oDBM.Connect(st);
                
                string filePath = "";
                // GetSqlServerInfo runs a fresh query for each backup file, so every file name
                // carries the server version suffix.
                filePath = dir + @"\ESDBBak_" + fileName + "_" + GetSqlServerInfo() + ".bak";
                if (oDBM.BackupDB(dbField, filePath) == false)
                {
                    ThrowError(oDBM.ErrInfo);
                }

                //记录日志
                ESLogItem oLog = new ESLogItem(em.gcb(6615), em.gbz(6616, dbField), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                // The log entry is added only after the backup call succeeded.
                efm.Add(oLog);
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESBackUpRepo.BackupDB:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// nfs备份
        /// </summary>
        /// <param name="dbField"></param>
        /// <returns></returns>
        private bool BackupNFS(string dbField, string fileName, string dir, ref string indexList)
        {
            // The NFS folder sits beside the .bak files and shares the same fileName and server
            // suffix, prefixed with nfs_ instead of ESDBBak_.
            string nfsDir = dir + @"\nfs_" + fileName + "_" + GetSqlServerInfo();


            // Prepares the shared NFSCmd.g_oNFSCmd object that BackupNFSDB and GetDownloadState
            // use. A non-empty ErrDesc after this call is treated as failure.
            NFSCmd.GetNFSCmd(m_oConnState);
            if (!string.IsNullOrEmpty(NFSCmd.g_oNFSCmd.ErrDesc))
            {
                SetErr(NFSCmd.g_oNFSCmd.ErrDesc, NFSCmd.g_oNFSCmd.ErrNumber, CESEnum_ErrType.Customed);
                return false;
            }

            // Downloads start before the XML list is written. A download failure skips the list
            // entirely.
            if (BackupNFSDB(dbField, nfsDir, ref indexList) == false)
            {
                return false;
            }

            if (BackupNFSInfo(dbField, nfsDir) == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 备份nfs信息
        /// </summary>
        /// <param name="dbField"></param>
        /// <param name="backupPath"></param>
        /// <returns></returns>
        private bool BackupNFSInfo(string dbField, string backupPath)
        {
            // Writes NFSInfo.xml as <root><server name ip><folder name phyPath/>…</server></root>,
            // grouping folders with UseFor 1 by ServerName. With no folders at all it returns true
            // without writing a file.
            CESType_FolderFilter oFilter = new CESType_FolderFilter();

            CESTypeConnState st = m_oConnState;
            st.db = dbField;
            NFSFolderRepo oFolder = new NFSFolderRepo();
            oFolder.Connect(st);

            cNFSFolders folders = oFolder.GetAll(oFilter);
            if (oFolder.ErrNumber != 0)
            {
                SetErr(oFolder.ErrInfo);
                return false;
            }

            if (folders.Count <= 0)
            {
                return true;
            }

            cNFSFolder folder;
            XmlElement servers;
            XmlElement folder1;
            XmlDocument doc = new XmlDocument();
            XmlElement wothInfo = doc.CreateElement("root");
            doc.AppendChild(wothInfo);

            for (int j = 0; j < folders.Count; j++)
            {
                folder = folders[j];
                if (folder.UseFor == 1)
                {
                    servers = null;
                    // Finds an existing server element by name. A null ServerName is compared as
                    // "", so it matches a server element whose name attribute is empty.
                    foreach (XmlElement server in wothInfo.ChildNodes)
                    {
                        if (server.GetAttribute("name") == (folder.ServerName ?? ""))
                        {
                            servers = server;
                            break;
                        }
                    }
                    // Only the first folder seen for a server sets that element's ip attribute;
                    // later folders of the same server add only folder children.
                    if (servers == null)
                    {
                        servers = doc.CreateElement("server");
                        servers.SetAttribute("name", folder.ServerName);
                        servers.SetAttribute("ip", folder.Ip);
                        wothInfo.AppendChild(servers);
                    }

                    folder1 = doc.CreateElement("folder");
                    folder1.SetAttribute("name", folder.FolderName);
                    folder1.SetAttribute("phyPath", folder.Path);
                    servers.AppendChild(folder1);
                }
            }

            // An empty path falls back to C:\, and the directory is created when it does not exist
            // before saving.
            if (string.IsNullOrEmpty(backupPath))
            {
                backupPath = @"C:\";
            }
           
            string path = backupPath + @"\NFSInfo.xml";
            if (!Directory.Exists(backupPath))
                Directory.CreateDirectory(backupPath);
            doc.Save(path);

            return true;
        }

        /// <summary>
        /// 下载项目下的文件
        /// </summary>
        /// <param name="dbField"></param>
        /// <param name="backupPath"></param>
        /// <param name="indexList"></param>
        /// <returns></returns>
        private bool BackupNFSDB(string dbField, string backupPath, ref string indexList)
        {
            // Downloads each UseFor 1 folder into backupPath\<ServerName>. Each download fills
            // index by ref, and that index is appended to indexList for later polling with
            // GetDownloadState.
            NFSFolderRepo oFolder = new NFSFolderRepo();
            cNFSFolder folder;
            CESTypeConnState st = m_oConnState;
            st.db = dbField;
            oFolder.Connect(st);
            CESType_FolderFilter oFilter = new CESType_FolderFilter();

            cNFSFolders folders = oFolder.GetAll(oFilter);
            if (oFolder.ErrNumber != 0)
            {
                // The filter object is freshly constructed with no values set here.
                ThrowError(oFolder.ErrInfo);
            }

            int index = 0;
            for (int j = 0; j < folders.Count; j++)
            {
                folder = folders[j];
                if (folder.UseFor == 1)
                {
                    // index is reset per folder so each entry added to indexList belongs only to
                    // that folder's download.
                    index = 0;
                  
                        if (NFSCmd.g_oNFSCmd.DownloadFolder(folder.Ip, folder.Port, folder.WinUser, folder.WinUserPwd, folder.Path, backupPath + @"\" + folder.ServerName, true, 0, ref index) == false)
                        {
                            SetErr(NFSCmd.g_oNFSCmd.ErrDesc, NFSCmd.g_oNFSCmd.ErrNumber, CESEnum_ErrType.Customed);
                            // Returning here leaves the indices of folders already started in
                            // indexList.
                            return false;
                        }
                    
                    Pubfunc.f_appItemToList(index.ToString(), ref indexList);

                }
            }

            return true;
        }

        /// <summary>
        /// 检测nfs备份进度
        /// </summary>
        /// <returns></returns>
        public ClCLSS GetDownloadState(int index)
        {
            // Reads the progress of the download with this index from the shared NFS command
            // object. On an error it records ErrDesc but still returns whatever state was
            // obtained.
            NFSCmd.GetNFSCmd(m_oConnState);
            ClCLSS state = NFSCmd.g_oNFSCmd.GetLoadState(index);
            if (!string.IsNullOrEmpty(NFSCmd.g_oNFSCmd.ErrDesc))
            {
                SetErr(NFSCmd.g_oNFSCmd.ErrDesc, NFSCmd.g_oNFSCmd.ErrNumber, CESEnum_ErrType.Customed);
            }

            return state;
        }

        /// <summary>
        /// 获取sqlserver数据库版本信息
        /// </summary>
        /// <returns></returns>
        public string GetSqlServerInfo()
        {
            // Builds "sql<year>_<86|64>_<field 1 of the server properties query>" for file names.
            // For @@version text starting "Microsoft SQL Server 2019 …", the fourth
            // space-separated word gives sql2019.
            string sql = "select @@version as version";
            cESParams ocesParams = new cESParams();
            IESRecordset rs = dba.ExecQuery(sql, ocesParams);
            string sql1 = rs.fieldsText[0]; ;
            string[] sql2 = sql1.Split(' ');
            // When that word contains a dash it is cut before the character preceding the dash:
            // "ab-c" becomes "a".
            if (sql2[3].IndexOf("-") > -1)
            {
                sql2[3] = sql2[3].Substring(0, sql2[3].IndexOf("-")- 1);
            }
            
            string sqlVer = "sql" + sql2[3];

            string sqlType = rs.fieldsText[0].Substring(0, rs.fieldsText[0].IndexOf("Copyright")-1);

            if (sqlType.IndexOf("86") > -1)
            {
                sqlType = "86";
            }
            else
            {
                sqlType = "64";
            }

            
            // Only the field at index 1 of this three-column result is used in the name.
            rs  = dba.ExecQuery("select serverproperty('productversion') As productversion,serverproperty('productlevel') As productlevel,serverproperty('edition') as edition");
            string sqlPro = rs.get_fieldsText(1);

            string backupName = sqlVer + "_" + sqlType + "_" + sqlPro;

            rs.Close();
            return backupName;
        }
    }



namespace ObraVan
{
    /// <summary>
    /// 备份计划
    /// </summary> 
    public class cESBKPlan : BOItem
    {
        #region "属性"

        /// <summary>
        /// Identifier of the plan as currently set on the object.
        /// </summary>
        public int TaskId;
        internal int bkTaskId;
        /// <summary>TaskId as loaded (bkTaskId), under the name ESBKPlanRepo reads it by; 0 for a plan never stored.</summary>
        internal int eft { get => bkTaskId; set => bkTaskId = value; }
        /// <summary>
        /// 计划名称
        /// </summary> 
        public string TaskName = "";

        /// <summary>
        /// 计划路径
        /// </summary> 
        public string Path = "";

        /// <summary>
        /// 执行计划
        /// </summary> 
        public ESSchedule Schedule = new ESSchedule();

        /// <summary>
        /// 备份nfs文件的路径
        /// </summary> 
        public string FilePath = "";

        /// <summary>
        /// Whether the plan also backs up NFS files to FilePath.
        /// </summary>
        public bool BkNFSFile;

        /// <summary>
        /// 要备份的应用ids，格式：　2,3,4,
        /// </summary> 
        public string AppIds = "";

        /// <summary>
        /// 要备份的数据库名，格式：　dblims0003,dblims0004,
        /// </summary> 
        public string DbNames = "";

        /// <summary>
        /// 上次执行时间
        /// </summary> 
        public System.DateTime LastTime = new DateTime(1900, 1, 1);

        /// <summary>
        /// 是否启用
        /// </summary> 
        public bool Enable = true;

        /// <summary>
        /// 备份超过多少天删除
        /// </summary> 
        public bool DelOld;
        public int DelNum;
        public int DelUnit;
        /// <summary>
        /// Marks the plan as existing in the database and records the current TaskId as the loaded
        /// one in bkTaskId.
        /// </summary>
        internal override void __n517a53d11601961337305597()
        {
            this.bkTaskId = this.TaskId;
            this.ExistsInDB = true;
        }


        #endregion

    }

    /// <summary>
    /// 备份计划集合
    /// </summary> 
    public class cESBKPlans : BOList<cESBKPlan>
    {


    }
}
