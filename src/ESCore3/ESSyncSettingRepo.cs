/*
 * Stores synchronisation settings in the ES_SyncSetting table of ESSystem, together with their
 * distribution server, sub-servers, subscribe scopes and schedule rows. It also moves sync data
 * between databases through a remote file service. Read methods turn loaded table buffers into
 * ESSyncSetting objects, and write methods stage objects back into the buffers inside transactions
 * that are closed by EndTrans in finally blocks. SyncInfo XML files on the distribution servers
 * carry sub-server names, scopes and server details from one side to the other. ExportSysTab packs
 * changed rows and blobs per sub-server, and ImportSysTab merges them and replays table and column
 * changes. One XmlDocument and one file-service object are shared by every XML and transfer
 * method, so those methods must run one at a time on an instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ObraVan;
using ClESNfs;
namespace ESCore3
{
    /// <summary>
    /// A repository built on BOSet. Init_ registers the main table and four sub-tables. The BOSet
    /// loading calls fill MainTable and SubTable buffers, which the private Read methods turn into
    /// objects. The Write methods fill the buffers back from objects before Add, Update, Add2DB or
    /// Update2DB send them.
    /// </summary>
    public class ESSyncSettingRepo : BOSet
    {
        #region 变量
        /// <summary>
        /// Local reference to the shared NFSCmd.g_oNFSCmd. initNFSCmd refreshes it before list,
        /// download, upload and delete calls. The upload in RefreshSyncInfo_ relies on
        /// DownloadSyncInfo having refreshed it earlier in the same call.
        /// </summary>
        private ClESNfs.NFS_Cmd g_oNFSCmd;

        /// <summary>
        /// Root element of m_oDoc. ResetDoc replaces it, and ChangeServerName, RefreshSyncInfo_ and
        /// ImportSysTab point it at the Root node of a document they load. What it refers to
        /// therefore depends on the last method that touched m_oDoc.
        /// </summary>
        private XmlElement m_oRoot;

        /// <summary>
        /// One XML document reused for directory listings, SyncInfo files and export packages.
        /// Every XML method overwrites it, so one such method must finish before another starts.
        /// </summary>
        private XmlDocument m_oDoc = new XmlDocument();

        /// <summary>
        /// Log repository that Save writes to after a successful commit. The Connect below hands it
        /// the same connection arguments as this set.
        /// </summary>
        private ESSysLogRepo m_oSysLogRepo = new ESSysLogRepo();

        #region 字段
        //syncId	同步设置内部Id	4	
        //useSync	启用标志	4	0--不启用 1--启用
        //db	数据库	64	* //主键
        //syncRole	服务器类型	4	0--订阅中心 1--订阅者
        //listenPort	监听端口	4	订阅分发中心启用
        //distServerId	分发服务器Id	4	订阅者启用
        //mainServerIp	分发服务器IP	64	订阅者启用
        //mainServerPort	分发服务器端口	4	订阅者启用
        //subServerName	测试服名称	64	订阅者启用
        //subServerNo	本服务器编号	64	订阅者启用

        //cycle	周期类型	4	毫秒,秒,分,小时,天,星期,月
        //cycleNum	周期频率	4	
        //wk	每周生效天数	64	
        //md	每月生效天数	4	
        //tod	日执行次数	4	
        //startTime	开始时间	8	
        //endTime	结束时间	8	
        //intervalUnit	间隔单位	4	0--毫秒 1--秒 2--分 3--小时 4--天
        //hInterval	间隔时间	4	
        //schDesc	调度描述	500	
        //months	主要执行月份	50	
        #endregion 字段
        #endregion 变量

        #region 初始化

        public ESSyncSettingRepo()
        {
            // Init_ runs first so the table and field definitions exist before any filter or value
            // is set on them.
            Init_();
            // This Root element is not attached to m_oDoc. ResetDoc attaches a fresh one before an
            // export builds on it.
            m_oRoot = m_oDoc.CreateElement("Root");
        }

        /// <summary>
        /// Prepares g_oNFSCmd for use. A shared command object whose last call left a nonzero
        /// ErrNumber is discarded first, so the ErrNumber checks made after later calls do not see
        /// a stale error. NFSCmd.GetNFSCmd is then asked for the shared instance, using this set's
        /// connection state.
        /// </summary>
        private void initNFSCmd()
        {
            if (
                NFSCmd.g_oNFSCmd != null
                && NFSCmd.g_oNFSCmd.ErrNumber != 0
             )
            {
                NFSCmd.g_oNFSCmd = null;
            }

            NFSCmd.GetNFSCmd(m_oConnState);
            // The field and the static share one object, so every user of NFSCmd.g_oNFSCmd sees
            // the same ErrNumber and ErrDesc.
            g_oNFSCmd = NFSCmd.g_oNFSCmd;
        }

        /// <summary>
        /// Declares the schema this set reads and writes: the ES_SyncSetting main table in
        /// ESSystem, its fields, and four sub-tables with their fields and links back to the main
        /// table. ReadSetting, WriteSetting and the filters elsewhere use the field names
        /// registered here, so renaming a field means changing those places as well.
        /// </summary>
        protected override void Init_()
        {
            SetMainTable("ES_SyncSetting", "", "", "", "", "ESSystem");

            // ESSyncSetting
            AddFldInMain("SyncId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInMain("UseSync", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DB", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInMain("SyncRole", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ListenPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DistServerId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("MainServerIp", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInMain("MainServerPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("SubServerName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInMain("SubServerNo", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);

            // 调度
            AddFldInMain("Cycle", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CycleNum", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Wk", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 7, false);
            AddFldInMain("Md", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Tod", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("StartTime", ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("EndTime", ESDataTypes.Date, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("InterValUnit", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Hinterval", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("SchDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            AddFldInMain("Months", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);

            // 分发服务器
            AddSubTable("ES_DistServer", "", "", "", true, Enum_SaveAction.none, Enum_RelaType.One2One);
            // ES_DistServer is linked one-to-one through DistServerId. AddSetting and
            // UpdateSetting send its row themselves, with Add2DB or Update2DB.
            AddFldInSub("ES_DistServer", "DistServerId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_DistServer", "DistServerName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_DistServer", "DistServerIp", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_DistServer", "DistServerPort", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_DistServer", "WinLogin", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_DistServer", "WinPwd", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_DistServer", "RootPath", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
            // Both delete actions for this link are none. The other sub-tables pass cascade as
            // their first delete action.
            AddFk("ES_DistServer", "DistServerId", "DistServerId", Enum_DelAction.none, Enum_DelAction.none);

            // 分发子服务器
            AddSubTable("ES_SyncSubServer", "", "", "", true, Enum_SaveAction.update, Enum_RelaType.One2Many);
            // Sub-servers hang off the main row through the DB column rather than SyncId.
            // ReadSubServers matches that column against the setting's database name, ignoring
            // case.
            AddFldInSub("ES_SyncSubServer", "SubServerId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_SyncSubServer", "SubServerName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_SyncSubServer", "SubServerNo", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_SyncSubServer", "DB", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFk("ES_SyncSubServer", "DB", "DB", Enum_DelAction.cascade, Enum_DelAction.none);

            // 订阅范围
            AddSubTable("ES_SubscribeScope", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
            // Scope rows carry SyncId, which is the link column, and SubServerId, which ReadScopes
            // groups them by. Rows written on the subscriber side in RefreshSyncInfo_ use
            // SubServerId 0.
            AddFldInSub("ES_SubscribeScope", "SsId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_SubscribeScope", "SubServerId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SubscribeScope", "SyncId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SubscribeScope", "RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_SubscribeScope", "FilterSpec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_SubscribeScope", "FilterDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInSub("ES_SubscribeScope", "Direction", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFk("ES_SubscribeScope", "SyncId", "SyncId", Enum_DelAction.cascade, Enum_DelAction.none);

            // 执行计划
            AddSubTable("ES_SyncSche", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
            // Schedule rows live in ESSystem like the main table. AddSche assigns SchNo. State
            // selects waiting rows for DeleteWaitingSche and GetNeedExecSche, and successful rows
            // for GetLstSuccScheETime.
            AddFldInSub("ES_SyncSche", "SyncId", ESDataTypes.Int);
            AddFldInSub("ES_SyncSche", "SchNo", ESDataTypes.Int, "", "", 0, true);
            AddFldInSub("ES_SyncSche", "PTime", ESDataTypes.Date);
            AddFldInSub("ES_SyncSche", "ETime", ESDataTypes.Date);
            AddFldInSub("ES_SyncSche", "State", ESDataTypes.Int);
            AddFldInSub("ES_SyncSche", "Msg", ESDataTypes.String, "", "", 1000, false);
            AddFk("ES_SyncSche", "SyncId", "SyncId", Enum_DelAction.cascade, Enum_DelAction.none);
        }

        /// <summary>
        /// Hides the base Connect so that the log repository follows the same connection. It is
        /// declared with new rather than override, so a call made through a BOSet reference reaches
        /// only the base method and does not connect m_oSysLogRepo.
        /// </summary>
        public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
            m_oSysLogRepo.Connect(st, otherDB, localDbKey);
        }
        #endregion 初始化

        #region private功能函数
        /// <summary>
        /// Builds an ESSyncSetting from MainTable row row, which GetOne or GetList must have
        /// loaded. UseSync is true for any nonzero stored value, and the enums are cast straight
        /// from their stored integers. The three sub-readers run in a fixed order: ReadScopes keys
        /// scopes by the sub-server ids that ReadSubServers has just filled in.
        /// </summary>
        private ESSyncSetting ReadSetting(int row = 0)
        {
            ESSyncSetting syncSetting = new ESSyncSetting();
            // Marked as existing so that Save later takes the UpdateSetting path for this object.
            syncSetting.ExistsInDB = true;
            syncSetting.SyncId = MainTable.GetFldValue<int>("SyncId", row);
            syncSetting.UseSync = MainTable.GetFldValue<int>("UseSync", row) != 0;
            syncSetting.DB = MainTable.GetFldValue<string>("DB", row);
            syncSetting.SyncRole = (CESEnum_SyncRole)MainTable.GetFldValue<int>("SyncRole", row);
            syncSetting.ListenPort = MainTable.GetFldValue<int>("ListenPort", row);
            syncSetting.DistServerId = MainTable.GetFldValue<int>("DistServerId", row);
            syncSetting.MainServerIp = MainTable.GetFldValue<string>("MainServerIp", row);
            syncSetting.MainServerPort = MainTable.GetFldValue<int>("MainServerPort", row);
            syncSetting.SubServerName = MainTable.GetFldValue<string>("SubServerName", row);
            syncSetting.SubServerNo = MainTable.GetFldValue<string>("SubServerNo", row);

            syncSetting.Schedule.Cycle = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("Cycle", row);
            syncSetting.Schedule.CycleNum = MainTable.GetFldValue<int>("CycleNum", row);
            syncSetting.Schedule.Wks = MainTable.GetFldValue<string>("Wk", row);
            syncSetting.Schedule.MonthDay = MainTable.GetFldValue<int>("Md", row);
            syncSetting.Schedule.TimesOneDay = MainTable.GetFldValue<int>("Tod", row);
            syncSetting.Schedule.StartTime = MainTable.GetFldValue<DateTime>("StartTime", row);
            syncSetting.Schedule.EndTime = MainTable.GetFldValue<DateTime>("EndTime", row);
            syncSetting.Schedule.ValUnit = MainTable.GetFldValue<int>("IntervalUnit", row);
            syncSetting.Schedule.Interval = MainTable.GetFldValue<int>("HInterval", row);
            syncSetting.Schedule.Months = MainTable.GetFldValue<string>("Months", row);

            ReadDistServer(ref syncSetting);
            ReadSubServers(ref syncSetting);
            ReadScopes(ref syncSetting);

            return syncSetting;
        }

        /// <summary>
        /// Copies the ES_DistServer row whose id equals obj.DistServerId, searching only rows
        /// already in that buffer. With no match, obj.DistServer keeps its defaults. With several
        /// matches, the last one wins. OldDistServerId records the id as loaded.
        /// </summary>
        private void ReadDistServer(ref ESSyncSetting obj)
        {
            BOTable tab = SubTable("ES_DistServer");

            for (int i = 0; i < tab.RecordNum; i++)
            {
                if (
                    obj.DistServerId
                    == tab.GetFldValue<int>("DistServerId", i)
                )
                {
                    obj.DistServer.DistServerId = tab.GetFldValue<int>("DistServerId", i);
                    obj.DistServer.OldDistServerId = obj.DistServer.DistServerId;
                    obj.DistServer.DistServerName = tab.GetFldValue<string>("DistServerName", i);
                    obj.DistServer.DistServerIp = tab.GetFldValue<string>("DistServerIp", i);
                    obj.DistServer.DistServerPort = tab.GetFldValue<int>("DistServerPort", i);
                    obj.DistServer.WinLogin = tab.GetFldValue<string>("WinLogin", i);
                    obj.DistServer.WinPwd = tab.GetFldValue<string>("WinPwd", i);
                    obj.DistServer.RootPath = tab.GetFldValue<string>("RootPath", i);
                    obj.DistServer.ExistsInDB = true;
                }
            }
        }

        /// <summary>
        /// Overload that copies row i of the loaded ES_DistServer buffer without comparing ids.
        /// DistServerExists calls it with row 0 right after a lookup by name.
        /// </summary>
        private void ReadDistServer(ref ESDistServer obj, int i = 0)
        {
            BOTable tab = SubTable("ES_DistServer");

            obj.DistServerId = tab.GetFldValue<int>("DistServerId", i);
            obj.OldDistServerId = obj.DistServerId;
            obj.DistServerName = tab.GetFldValue<string>("DistServerName", i);
            obj.DistServerIp = tab.GetFldValue<string>("DistServerIp", i);
            obj.DistServerPort = tab.GetFldValue<int>("DistServerPort", i);
            obj.WinLogin = tab.GetFldValue<string>("WinLogin", i);
            obj.WinPwd = tab.GetFldValue<string>("WinPwd", i);
            obj.RootPath = tab.GetFldValue<string>("RootPath", i);
            obj.ExistsInDB = true;
        }

        /// <summary>
        /// Adds each loaded ES_SyncSubServer row whose DB equals obj.DB, ignoring case, to
        /// obj.SubServers. Each entry goes under SubServerName with SubServerId as the extra
        /// argument. SubServerNo_0 keeps the number as loaded, beside the editable SubServerNo.
        /// </summary>
        private void ReadSubServers(ref ESSyncSetting obj)
        {
            BOTable tab = SubTable("ES_SyncSubServer");

            // With no loaded rows, the list stays as the ESSyncSetting constructor left it.
            if (tab.RecordNum == 0)
            {
                return;
            }

            ESSyncSubServer subServer;

            for (int i = 0; i < tab.RecordNum; i++)
            {
                // Example: obj.DB 'Sales' matches a row whose DB is 'SALES', while a row for
                // 'Stock' is skipped.
                if (obj.DB.ToLower()
                    != tab.GetFldValue<string>("DB", i).ToLower()
                )
                {
                    continue;
                }

                subServer = new ESSyncSubServer();
                subServer.SubServerId = tab.GetFldValue<int>("SubServerId", i);
                subServer.SubServerName = tab.GetFldValue<string>("SubServerName", i);
                subServer.SubServerNo = tab.GetFldValue<string>("SubServerNo", i);
                subServer.SubServerNo_0 = subServer.SubServerNo;
                subServer.DB = tab.GetFldValue<string>("DB", i);

                obj.SubServers.Add(subServer.SubServerName, subServer, subServer.SubServerId);
            }
        }

        /// <summary>
        /// Groups the scopes of obj.SyncId into obj.Scopes, a dictionary from sub-server id to
        /// ESSubscribeScopes. The keys are fixed before any row is read: a subscriber gets the
        /// single key 0, and any other role gets one key per loaded sub-server. Each key holds null
        /// until its first scope arrives. The collected RtIds are then looked up in obj.DB so that
        /// each scope can carry its RtName.
        /// </summary>
        private void ReadScopes(ref ESSyncSetting obj)
        {
            Dictionary<int, ESSubscribeScopes> scopeDic = new Dictionary<int, ESSubscribeScopes>();

            if (obj.SyncRole == CESEnum_SyncRole.Subscriber)
            {
                // A subscriber stores its scopes with SubServerId 0 (see RefreshSyncInfo_), so key
                // 0 alone covers them.
                scopeDic.Add(0, null);
            }
            else
            {
                if (obj.SubServers.Count == 0)
                {
                    // A non-subscriber with no sub-servers returns before obj.Scopes is assigned,
                    // so it keeps whatever the constructor set.
                    return;
                }

                for (int i = 0; i < obj.SubServers.Count; i++)
                {
                    scopeDic.Add(obj.SubServers.Item(i).SubServerId, null);
                }
            }

            // Collects each scope's RtId with a comma separator, so one GetRtNames call covers
            // every scope of the setting.
            string rtIds = "";

            ESSubscribeScope scope;
            BOTable tab = SubTable("ES_SubscribeScope");
            for (int i = 0; i < tab.RecordNum; i++)
            {
                // The buffer also holds scopes of other settings, and those are skipped here.
                if (tab.GetFldValue<int>("SyncId", i)
                    != obj.SyncId
                )
                {
                    continue;
                }

                scope = new ESSubscribeScope();
                scope.SsId = tab.GetFldValue<int>("SsId", i);
                // OldSsId mirrors the loaded SsId. WriteScopes passes it beside the current SsId
                // when it writes the row back.
                scope.OldSsId = scope.SsId;
                scope.SubServerId = tab.GetFldValue<int>("SubServerId", i);
                scope.SyncId = tab.GetFldValue<int>("SyncId", i);
                scope.RtId = tab.GetFldValue<string>("RtId", i);
                scope.FilterSpec = tab.GetFldValue<string>("FilterSpec", i);
                scope.FilterDesc = tab.GetFldValue<string>("FilterDesc", i);
                scope.Direction =
                    (CESEnum_SyncDirection)tab.GetFldValue<int>("Direction", i);

                // The first scope for a sub-server creates its collection. Scopes are added under
                // RtId with SsId as the extra argument.
                if (scopeDic[scope.SubServerId] == null)
                {
                    scopeDic[scope.SubServerId] = new ESSubscribeScopes();
                }

                scopeDic[scope.SubServerId]
                    .Add(scope.RtId, scope, scope.SsId);

                Pubfunc.f_appItemToList(scope.RtId, ref rtIds, ",");
            }

            // Assigned before the name lookup, so obj.Scopes is complete even when the lookup
            // returns null and the method leaves early.
            obj.Scopes = scopeDic;

            if (!string.IsNullOrEmpty(rtIds))
            {
                // The names are looked up in obj.DB, not in ESSystem, through a cTmpRepo connected
                // with this set's state st.
                cTmpRepo tmpRepo = new cTmpRepo();
                tmpRepo.Connect(st, obj.DB);
                Dictionary<string, string> dic
                    = tmpRepo.GetRtNames(rtIds);
                if (dic == null)
                {
                    return; // 不需要继续处理
                }
                // Only scopes whose RtId appears in the returned dictionary get a name. The others
                // keep RtName as it was.
                foreach (int subServerId in obj.Scopes.Keys)
                {
                    if (obj.Scopes[subServerId] == null)
                    {
                        continue;
                    }

                    foreach (ESSubscribeScope ss in obj.Scopes[subServerId])
                    {
                        if (dic.ContainsKey(ss.RtId))
                        {
                            ss.RtName = dic[ss.RtId];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies row row of the loaded ES_SyncSche buffer into sche. With an empty buffer, sche is
        /// left untouched, so the caller keeps a default object instead of getting an error.
        /// </summary>
        private void ReadSche(ref ESSyncSche sche, int row = 0)
        {
            BOTable tab = SubTable("ES_SyncSche");

            if (tab.RecordNum == 0)
            {
                return;
            }

            sche.SyncId = tab.GetFldValue<int>("SyncId", row);
            sche.SchNo = tab.GetFldValue<int>("SchNo", row);
            sche.Ptime = tab.GetFldValue<DateTime>("Ptime", row);
            sche.ETime = tab.GetFldValue<DateTime>("ETime", row);
            sche.State = (CESEnum_SyncScheState)tab.GetFldValue<int>("State", row);
            sche.Msg = tab.GetFldValue<string>("Msg", row);
        }

        /// <summary>
        /// Stages setting into MainTable row row and then fills the three sub-table buffers. It
        /// only stages values; AddSetting or UpdateSetting sends them to the database. SchDesc is
        /// recomputed from Schedule.Description() on every write, so it follows the schedule fields
        /// written beside it.
        /// </summary>
        private void WriteSetting(ESSyncSetting setting, int row = 0)
        {
            MainTable.SetFldValue("SyncId", setting.SyncId, setting.SyncId, row);
            MainTable.SetFldValue("UseSync", (setting.UseSync ? 1 : 0), row);
            MainTable.SetFldValue("DB", setting.DB, row);
            MainTable.SetFldValue("SyncRole", (int)setting.SyncRole, row);
            MainTable.SetFldValue("ListenPort", setting.ListenPort, row);
            MainTable.SetFldValue("DistServerId", setting.DistServerId, row);
            MainTable.SetFldValue("MainServerIp", setting.MainServerIp, row);
            MainTable.SetFldValue("MainServerPort", setting.MainServerPort, row);
            MainTable.SetFldValue("SubServerName", setting.SubServerName, row);
            MainTable.SetFldValue("SubServerNo", setting.SubServerNo, row);

            MainTable.SetFldValue("Cycle", (int)setting.Schedule.Cycle, row);
            MainTable.SetFldValue("CycleNum", setting.Schedule.CycleNum, row);
            MainTable.SetFldValue("Wk", setting.Schedule.Wks, row);
            MainTable.SetFldValue("Md", setting.Schedule.MonthDay, row);
            MainTable.SetFldValue("Tod", setting.Schedule.TimesOneDay, row);
            MainTable.SetFldValue("StartTime", setting.Schedule.StartTime, row);
            MainTable.SetFldValue("EndTime", setting.Schedule.EndTime, row);
            MainTable.SetFldValue("IntervalUnit", setting.Schedule.ValUnit, row);
            MainTable.SetFldValue("HInterval", setting.Schedule.Interval, row);
            MainTable.SetFldValue("SchDesc", setting.Schedule.Description(), row);
            MainTable.SetFldValue("Months", setting.Schedule.Months, row);

            // Sub-server rows are staged before scope rows. WriteDistServer comes last and fills
            // row 0.
            WriteSubServers(setting.SubServers);
            WriteScopes(setting);
            WriteDistServer(setting.DistServer);
        }

        /// <summary>
        /// Stages obj into row row of ES_DistServer. The Add2DB or Update2DB calls in AddSetting
        /// and UpdateSetting send that row.
        /// </summary>
        private void WriteDistServer(ESDistServer obj, int row = 0)
        {
            BOTable tab = SubTable("ES_DistServer");

            tab.SetFldValue("DistServerId", obj.DistServerId, row);
            tab.SetFldValue("DistServerName", obj.DistServerName, row);
            tab.SetFldValue("DistServerIp", obj.DistServerIp, row);
            tab.SetFldValue("DistServerPort", obj.DistServerPort, row);
            tab.SetFldValue("WinLogin", obj.WinLogin, row);
            tab.SetFldValue("WinPwd", obj.WinPwd, row);
            tab.SetFldValue("RootPath", obj.RootPath, row);
        }

        /// <summary>
        /// Stages every non-null scope collection into consecutive ES_SubscribeScope rows, each
        /// stamped with obj.SyncId. Example: sub-server 5 with two scopes and sub-server 7 with one
        /// fill rows 0, 1 and 2, and a null collection adds no rows. An empty Scopes dictionary
        /// leaves the buffer unchanged.
        /// </summary>
        private void WriteScopes(ESSyncSetting obj)
        {
            if (obj.Scopes.Count == 0)
            {
                return;
            }

            CESTypeConnState s = m_oConnState;

            if (s.db != MainTable.Db)
            {
                s.db = MainTable.Db;
            }

            BOTable tab = SubTable("ES_SubscribeScope");

            int i = 0;
            ESSubscribeScopes scopes;

            foreach (int subServerId in obj.Scopes.Keys)
            {
                scopes = obj.Scopes[subServerId];
                if (scopes == null)
                {
                    continue;
                }

                foreach (ESSubscribeScope scope in scopes)
                {
                    // A scope with SsId 0 has no stored row yet and gets a new id here. The id is
                    // kept on the scope object, so a later save reuses it instead of drawing
                    // another.
                    if (scope.SsId == 0)
                    {
                        scope.SsId = DBHelper.GetSysId(s, CESEnum_SysId.SysIdSsId, 1);
                    }

                    tab.SetFldValue("SsId", scope.SsId, scope.OldSsId, i);
                    tab.SetFldValue("SubServerId", scope.SubServerId, i);
                    tab.SetFldValue("SyncId", obj.SyncId, i);
                    tab.SetFldValue("RtId", scope.RtId, i);
                    tab.SetFldValue("FilterSpec", scope.FilterSpec, i);
                    tab.SetFldValue("FilterDesc", scope.FilterDesc, i);
                    tab.SetFldValue("Direction", (int)scope.Direction, i);

                    i++;
                }
            }
        }

        /// <summary>
        /// Stages each sub-server into consecutive rows starting at 0. Only the current SubServerNo
        /// is written, not SubServerNo_0.
        /// </summary>
        private void WriteSubServers(ESSyncSubServers subServers)
        {
            BOTable tab = SubTable("ES_SyncSubServer");

            int i = 0;
            foreach (ESSyncSubServer ss in subServers)
            {
                tab.SetFldValue("SubServerId", ss.SubServerId, i);
                tab.SetFldValue("SubServerName", ss.SubServerName, i);
                tab.SetFldValue("SubServerNo", ss.SubServerNo, i);
                tab.SetFldValue("DB", ss.DB, i);
                i++;
            }
        }

        /// <summary>
        /// Stages obj into row row of ES_SyncSche for CompleteSche to send with Update2DB. SyncId
        /// and SchNo are also passed as the extra argument, in the way WriteSetting passes SyncId.
        /// </summary>
        private void WriteSche(ESSyncSche obj, int row = 0)
        {
            BOTable tab = SubTable("ES_SyncSche");

            tab.SetFldValue("SyncId", obj.SyncId, obj.SyncId, row);
            tab.SetFldValue("SchNo", obj.SchNo, obj.SchNo, row);
            tab.SetFldValue("Ptime", obj.Ptime, row);
            tab.SetFldValue("ETime", obj.ETime, row);
            tab.SetFldValue("State", obj.State, row);
            tab.SetFldValue("Msg", obj.Msg, row);
        }
        #endregion private功能函数

        #region public功能函数
        /// <summary>
        /// Loads the setting for one database name. It returns null both when no row matches and
        /// when loading fails. A failure also records an error through SetErr, and ClearErr at the
        /// start makes that error state refer to this call only, so callers can tell the two cases
        /// apart.
        /// </summary>
        public ESSyncSetting GetOne(string db)
        {
            try
            {
                ClearErr();
                // Clearing values and filters first keeps a filter from an earlier call from
                // narrowing this query.
                ClearValuesAndFilter();
                MainTable.SetFilter("DB", db);

                // ReadSetting reads the sub-table buffers without loading them itself, so it
                // depends on what this GetOne call placed there.
                bool b = GetOne();
                if (!b)
                {
                    ThrowError(MainTable.ErrInfo);
                }

                if (MainTable.RecordNum == 0)
                {
                    return null;
                }

                return ReadSetting(0);
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.GetOne:" + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Same steps as GetOne(string), but selects by SyncId. Null again covers both no match and
        /// failure.
        /// </summary>
        public ESSyncSetting GetOne(int syncId)
        {
            try
            {
                ClearErr();
                ClearValuesAndFilter();
                MainTable.SetFilter("SyncId", syncId);

                bool b = GetOne();

                if (!b)
                {
                    ThrowError(MainTable.ErrInfo);
                }

                if (MainTable.RecordNum == 0)
                {
                    return null;
                }

                return ReadSetting(0);
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.GetOne:" + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Loads every setting, or only those with the given role, and reads each row with
        /// ReadSetting. The collection keys settings by DB, with SyncId as the extra argument. A
        /// failed load returns null with the error recorded; no matching rows give an empty
        /// collection.
        /// </summary>
        public ESSyncSettings GetList(CESEnum_SyncRole role = CESEnum_SyncRole.All)
        {
            try
            {
                ClearValuesAndFilter();
                if (role != CESEnum_SyncRole.All)
                {
                    MainTable.SetFilter("SyncRole", (int)role);
                }

                if (
                    !base.GetList()
                )
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }

                ESSyncSettings settings = new ESSyncSettings();
                ESSyncSetting setting;

                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    setting = new ESSyncSetting();
                    setting = ReadSetting(i);

                    settings.Add(setting.DB, setting, setting.SyncId);
                }

                return settings;
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.GetList:" + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Loads every ES_DistServer row, regardless of the main table, into a collection keyed by
        /// DistServerName with the id as the extra argument. ChangeServerName walks this list to
        /// reach every distribution server. Unlike ReadDistServer, this does not set
        /// OldDistServerId or ExistsInDB.
        /// </summary>
        public ESDistServers GetDistServers()
        {
            BOTable tab = SubTable("ES_DistServer");
            tab.ClearValuesAndFilter();

            if (!tab.GetList())
            {
                SetErr(tab.ErrInfo);
                return null;
            }

            ESDistServers dists = new ESDistServers();
            ESDistServer dist;

            for (int i = 0; i < tab.RecordNum; i++)
            {
                dist = new ESDistServer();
                dist.DistServerId = tab.GetFldValue<int>("DistServerId", i);
                dist.DistServerName = tab.GetFldValue<string>("DistServerName", i);
                dist.DistServerIp = tab.GetFldValue<string>("DistServerIp", i);
                dist.DistServerPort = tab.GetFldValue<int>("DistServerPort", i);
                dist.WinLogin = tab.GetFldValue<string>("WinLogin", i);
                dist.WinPwd = tab.GetFldValue<string>("WinPwd", i);
                dist.RootPath = tab.GetFldValue<string>("RootPath", i);

                dists.Add(dist.DistServerName, dist, dist.DistServerId);
            }

            return dists;
        }

        /// <summary>
        /// Looks up a distribution server by name. When one is found, row 0 is copied into dist and
        /// the method returns true; with no match, dist is left untouched. RefreshSyncInfo_ uses
        /// the copied DistServerId to choose between updating that row and adding a new one.
        /// </summary>
        public bool DistServerExists(string name, ref ESDistServer dist)
        {
            BOTable tab = SubTable("ES_DistServer");
            tab.ClearValuesAndFilter();
            tab.SetFilter("DistServerName", name);

            if (!tab.GetOne())
            {
                ThrowError(tab.ErrInfo);
            }

            if (tab.RecordNum > 0)
            {
                ReadDistServer(ref dist);
            }

            return tab.RecordNum > 0;
        }

        /// <summary>
        /// Writes a setting and its sub-rows in one transaction, then replaces its waiting
        /// schedule. ExistsInDB selects UpdateSetting over AddSetting. AddSetting assigns the new
        /// SyncId, and CreateSche uses it, so the schedule step must follow step 1. The object is
        /// marked saved and the log entry written only after the commit succeeds. An exception
        /// records the error and returns false, and EndTrans in finally receives the transaction
        /// flag on every exit path.
        /// </summary>
        public bool Save(ESSyncSetting syncSetting)
        {
            bool hasTransaction = false;

            try
            {
                // Clearing first drops values and filters left in the buffers by earlier reads, so
                // WriteSetting starts from empty rows.
                ClearValuesAndFilter();
                BeginTrans(ref hasTransaction);

                // 1.sync setting
                if (syncSetting.ExistsInDB)
                {
                    UpdateSetting(syncSetting);
                }
                else
                {
                    AddSetting(syncSetting);
                }

                // 2. schedule
                CreateSche(syncSetting.SyncId, syncSetting.Schedule);

                if (syncSetting.SyncRole == CESEnum_SyncRole.Scheduler)
                {
                    // The listen port goes to every Scheduler-role row, not only to this setting's
                    // row (see SetListenPort).
                    SetListenPort(syncSetting.ListenPort);
                }


                // 3. complete transaction
                if (!CommitTrans(ref hasTransaction))
                {
                    return false;
                }

                syncSetting.MarkSaved();
                syncSetting.DistServer.MarkSaved();

                var log = new ESLogItem(ESRes.GetMsg(36620), ESRes.GetMsg(36620), 
                    CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                m_oSysLogRepo.Add(log);

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.Save:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(hasTransaction);
            }
        }

        /// <summary>
        /// Inserts a new setting. A fresh SyncId comes from the system id generator, and a setting
        /// without a distribution server id gets a new one, shared by the setting and its
        /// DistServer object. Filter specs are rebuilt before WriteSetting so the staged scope rows
        /// carry them. The ES_DistServer row is then inserted if its id was just created and
        /// updated otherwise.
        /// </summary>
        private void AddSetting(ESSyncSetting s)
        {
            int syncId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdSyncId, 1);
            s.SyncId = syncId;

            // c records whether the distribution server id was generated in this call, in which
            // case no row exists for it yet.
            bool c = false;
            if (s.DistServerId == 0)
            {
                s.DistServerId = DBHelper.GetSysId(st, CESEnum_SysId.SysIdDistServerId, 1);
                s.DistServer.DistServerId = s.DistServerId;
                c = true;
            }

            RefreshFilterSpecs(ref s);

            WriteSetting(s);

            if (!Add())
            {
                ThrowError(MainTable.ErrInfo);
            }

            BOTable d = SubTable("ES_DistServer");

            if (c)
            {
                if (!d.Add2DB())
                {
                    ThrowError(MainTable.ErrInfo);
                    return;
                }
            }
            else if (!d.Update2DB())
            {
                ThrowError(MainTable.ErrInfo);
            }
        }

        /// <summary>
        /// Same steps as AddSetting for a stored setting, but with Update instead of Add and no new
        /// SyncId. tableNamePair and fldNamePairs are only passed on to the filter builder;
        /// RefreshSpec supplies them when it rebuilds specs.
        /// </summary>
        private void UpdateSetting(ESSyncSetting s, string tableNamePair = "", string fldNamePairs = "")
        {
            bool c = false;
            if (s.DistServerId == 0)
            {
                s.DistServerId = DBHelper.GetSysId(st, CESEnum_SysId.SysIdDistServerId, 1);
                s.DistServer.DistServerId = s.DistServerId;
                c = true;
            }

            RefreshFilterSpecs(ref s, tableNamePair, fldNamePairs);

            WriteSetting(s);

            if (!Update())
            {
                ThrowError(MainTable.ErrInfo);
            }

            BOTable d = SubTable("ES_DistServer");

            if (c)
            {
                if (!d.Add2DB())
                {
                    ThrowError(MainTable.ErrInfo);
                    return;
                }
            }
            else if (!d.Update2DB())
            {
                ThrowError(MainTable.ErrInfo);
            }
        }

        /// <summary>
        /// Rebuilds FilterSpec for every scope from its RtId and FilterDesc, using a connection
        /// state pointed at the setting's own database. A null or empty Scopes dictionary returns
        /// at once, and a null or empty collection is skipped. A scope whose spec comes back empty
        /// stops the save through the error raised in CreateFilterSpec.
        /// </summary>
        private void RefreshFilterSpecs(ref ESSyncSetting s, string tableNamePair = "", string fldNamePairs = "")
        {
            if (s.Scopes == null || s.Scopes.Count == 0)
            {
                return;
            }

            CESTypeConnState conn;
            cRuleSyncFilter filter;
            string lastFilterSpec = "";
            foreach (int subsId in s.Scopes.Keys)
            {
                ESSubscribeScopes scopes = s.Scopes[subsId];
                if (scopes == null || scopes.Count == 0)
                {
                    continue;
                }

                foreach (ESSubscribeScope scope in scopes)
                {
                    // 1. 获取条件
                    conn = m_oConnState;
                    conn.db = s.DB;

                    filter = new cRuleSyncFilter();
                    filter.RtId = scope.RtId;
                    filter.FilterCond = scope.FilterDesc;

                    lastFilterSpec = CreateFilterSpec(conn, filter, scope.RtId, tableNamePair, fldNamePairs);

                    scope.FilterSpec = lastFilterSpec;
                }
            }
        }

        /// <summary>
        /// Asks the filter object for its spec, passing the optional name pairs, and returns the
        /// result. An empty spec is treated as a failure and reported with the filter's own error
        /// text.
        /// </summary>
        private string CreateFilterSpec(
            CESTypeConnState conn
            , cRuleSyncFilter filter
            , string rtName
            , string tableNamePair = ""
            , string fldNamePairs = ""
        )
        {
            string spec = "";

            spec = filter
                .CreateFilter(conn, tableNamePair, fldNamePairs);

            if (string.IsNullOrEmpty(spec))
            {
                ThrowError(filter.ErrInfo);
            }

            return spec;
        }

        /// <summary>
        /// Rebuilds the filter specs of one database's setting with the given table and field name
        /// pairs, running UpdateSetting inside its own transaction. It returns nothing, so callers
        /// learn of a failure only through the set's error state.
        /// </summary>
        public void RefreshSpec(string db, string tableNamePair, string fldNamePairs)
        {
            bool hasTransaction = false;

            try
            {
                BeginTrans(ref hasTransaction);

                ESSyncSetting s = GetOne(db);

                UpdateSetting(s, tableNamePair, fldNamePairs);

                if (!CommitTrans(ref hasTransaction))
                {
                    return;
                }
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.RefreshSpec:" + e.Message, CESEnum_ErrType.Customed);
                return;
            }
            finally
            {
                EndTrans(hasTransaction);
            }
        }

        /// <summary>
        /// Switches synchronisation off for one setting and removes its waiting schedule rows. Both
        /// changes happen in one transaction, so they are committed together. Schedule rows in any
        /// other state stay.
        /// </summary>
        public bool StopUseSync(int syncId)
        {
            bool hasTransaction = false;

            try
            {
                ClearFilter();
                MainTable.SetFilter("SyncId", syncId);
                // The value is staged before BeginTrans. Update2DB then names UseSync as its
                // column argument, for the rows matched by the SyncId filter.
                MainTable.SetFldValue("UseSync", 0);

                BeginTrans(ref hasTransaction);

                if (!MainTable.Update2DB(-1, "", "UseSync"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                DeleteWaitingSche(syncId);

                if (!CommitTrans(ref hasTransaction))
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.StopUseSync:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(hasTransaction);
            }
        }

        /// <summary>
        /// Deletes one setting by SyncId, then deletes the ES_DistServer rows that match a
        /// DistServerName filter, both inside one transaction. If either step fails, the method
        /// returns false before the commit and leaves the transaction to EndTrans.
        /// </summary>
        public bool Delete(int syncId)
        {
            bool hasTransaction = false;

            try
            {
                ClearFilter();
                MainTable.SetFilter("SyncId", syncId);

                BeginTrans(ref hasTransaction);

                if (!Delete(true, true, true))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }


                BOTable tab = SubTable("ES_DistServer");
                tab.SetFilter("DistServerName", "");
                if (!tab.Delete())
                {
                    SetErr(tab.ErrInfo);
                    return false;
                }

                if (!CommitTrans(ref hasTransaction))
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.Delete:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(hasTransaction);
            }
        }

        /// <summary>
        /// Removes sub-servers given as a comma-separated id list such as "3,8", together with
        /// their scope rows, in one transaction. The same list feeds both IN filters, so both
        /// tables lose rows for the same ids.
        /// </summary>
        public bool DeleteSubServer(string subServerIds)
        {
            bool hasTransaction = false;

            try
            {
                string[] subsidIds = subServerIds.Split(',');

                ClearFilter();

                BeginTrans(ref hasTransaction);

                // ES_SyncSubServer
                BOTable tab = SubTable("ES_SyncSubServer");
                tab.SetFilterIn("SubServerId", subServerIds);
                if (!tab.Delete())
                {
                    SetErr(tab.ErrInfo);
                    return false;
                }

                // ES_SubscribeScope
                tab = SubTable("ES_SubscribeScope");
                tab.SetFilterIn("SubServerId", subServerIds);
                if (!tab.Delete())
                {
                    SetErr(tab.ErrInfo);
                    return false;
                }

                if (!CommitTrans(ref hasTransaction))
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.DeleteSubServer:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(hasTransaction);
            }
        }

        /// <summary>
        /// Registers a sub-server name under a database that has a Scheduler-role setting. It fails
        /// with a message when no such setting exists, or when any sub-server of any database
        /// already uses the name. The new row gets an id from the system id generator, plus the
        /// name and the database.
        /// </summary>
        public bool RegistSubServer(string subServerName, string db)
        {
            bool hasTransaction = false;

            try
            {
                BeginTrans(ref hasTransaction);

                MainTable.ClearValuesAndFilter();
                MainTable.SetFilter("DB", db);
                MainTable.SetFilter("SyncRole", (int)CESEnum_SyncRole.Scheduler);
                if (!MainTable.GetOne())
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                if (MainTable.RecordNum == 0)
                {
                    SetErr(ESRes.GetFmtMsg(36621, new[] { db }), CESEnum_ErrType.Customed);
                    return false;
                }

                BOTable tab = SubTable("ES_SyncSubServer");
                // The name check has no DB filter, so it covers sub-servers of all databases.
                tab.ClearValuesAndFilter();
                tab.SetFilter("SubServerName", subServerName);

                if (!tab.GetOne())
                {
                    SetErr(tab.ErrInfo);
                    return false;
                }

                if (tab.RecordNum > 0)
                {
                    SetErr(ESRes.GetFmtMsg(36622, new[] { subServerName }), CESEnum_ErrType.Customed);
                    return false;
                }

                // Clearing again drops the name filter and the values read by the check before the
                // new row is staged.
                tab.ClearValuesAndFilter();
                tab.SetFldValue("SubServerId", DBHelper.GetSysId(st, CESEnum_SysId.SysIdDistServerId, 1));
                tab.SetFldValue("SubServerName", subServerName);
                tab.SetFldValue("DB", db);

                if (!tab.Add2DB())
                {
                    SetErr(tab.ErrInfo);
                    return false;
                }

                if (!CommitTrans(ref hasTransaction))
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.RegistSubServer:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(hasTransaction);
            }
        }

        /// <summary>
        /// Renames the sub-server numbered subServerNo to subServerName. Inside a transaction it
        /// rejects a name already in use, reads the current name and updates every row with that
        /// number. After the commit it renames the matching SubServer element in each SyncInfo file
        /// on every distribution server. Failures in that second phase are swallowed, so a true
        /// result only guarantees the database part.
        /// </summary>
        public bool ChangeServerName(string subServerName, string subServerNo)
        {
            bool hasTransaction = false;

            try
            {
                // 1. 指定编码的服务器是否存在
                BeginTrans(ref hasTransaction);

                BOTable tab = SubTable("ES_SyncSubServer");
                tab.ClearValuesAndFilter();
                tab.SetFilter("SubServerName", subServerName);

                if (!tab.GetOne())
                {
                    SetErr(tab.ErrInfo);
                    return false;
                }

                if (tab.RecordNum > 0)
                {
                    SetErr(ESRes.GetFmtMsg(36622, new[] { subServerName }), CESEnum_ErrType.Customed);
                    return false;
                }

                tab.ClearValuesAndFilter();
                tab.SetFilter("SubServerNo", subServerNo);

                // oldName is needed later, because the SyncInfo files identify sub-servers by
                // their name attribute rather than by number.
                if (!tab.GetOne("SubServerName"))
                {
                    SetErr(tab.ErrInfo);
                    return false;
                }

                string oldName = tab.GetFldValue<string>("SubServerName");


                // 2. 现有服务器编码没有重复编码存在
                tab.ClearValuesAndFilter();
                tab.SetFilter("SubServerNo", subServerNo);
                tab.SetFldValue("SubServerName", subServerName);

                // The filter is the number alone, so every row that shares this number is renamed.
                if (!tab.UpdateByFilter("SubServerName"))
                {
                    SetErr(tab.ErrInfo);
                    return false;
                }

                // The database rename is committed before any file work, so a failure in the file
                // phase cannot undo it.
                if (!CommitTrans(ref hasTransaction))
                {
                    return false;
                }

                // 3. 修改所有SyncInfo，更新名字,&子服务器编码
                try
                {
                    // GetDistServers returns every ES_DistServer row, so the SyncInfo folder of
                    // each known server is checked.
                    ESDistServers dists = this.GetDistServers();
                    int rtn = 0;
                    string remotePath = "";
                    string file = "";
                    string localFile = "";
                    initNFSCmd();

                    foreach (ESDistServer dist in dists)
                    {
                        // remotePath starts as the SyncInfo folder for the listing.
                        // DownloadSyncInfo later overwrites it with the full path of the file it
                        // fetched, and the upload below reuses that path.
                        remotePath = Pubfunc.FileSpec(dist.RootPath, "SyncInfo");
                        string resStr = g_oNFSCmd
                            .ListFile(dist.DistServerIp, dist.DistServerPort, dist.WinLogin, dist.WinPwd, remotePath);
                        // A distribution server without synchronisation info (the file service answers
                        // "No such file") has nothing to rename: the next one is looked at.
                        if (string.IsNullOrEmpty(resStr))
                        {
                            if (g_oNFSCmd.ErrNumber != 0 && g_oNFSCmd.ErrDesc.IndexOf("No such file") == -1)
                            {
                                SetErr("Error in ChangeServerName:" + g_oNFSCmd.ErrDesc,
                                    CESEnum_ErrType.Customed);
                                return false;
                            }

                            continue;
                        }

                        // The listing is parsed as XML with a directory_list root that holds file
                        // elements carrying a name attribute. A listing without those nodes skips
                        // the server.
                        m_oDoc.LoadXml(resStr);
                        XmlNode dirNode = m_oDoc.SelectSingleNode("directory_list");
                        if (dirNode == null)
                        {
                            continue;
                        }
                        XmlNodeList fileNodes = dirNode.SelectNodes("file");
                        if (fileNodes == null
                            || fileNodes.Count == 0
                        )
                        {
                            continue;
                        }

                        foreach (XmlNode fileNode0 in fileNodes)
                        {
                            try
                            {
                                file = ((XmlElement)fileNode0).GetAttribute("name");

                                // DownloadSyncInfo rebuilds the .xml name from the stripped base
                                // name. For example, 'Sales.xml' is passed as 'Sales' and fetched
                                // as RootPath\SyncInfo\Sales.xml.
                                localFile = DownloadSyncInfo(file.Replace(".xml", ""), dist, ref remotePath);
                                if (string.IsNullOrEmpty(localFile))
                                {
                                    continue;
                                }

                                m_oDoc.Load(localFile);
                                m_oRoot = (XmlElement)m_oDoc.SelectSingleNode("Root");

                                XmlElement subServer = (XmlElement)m_oRoot.SelectSingleNode(
                                    $"SubServers/SubServer[@name='{oldName}']");
                                // Only files whose SubServer element has name equal to oldName are
                                // edited and uploaded; other files are left as they are.
                                if (subServer == null)
                                {
                                    continue;
                                }

                                subServer.SetAttribute("name", subServerName);

                                m_oDoc.Save(localFile);

                                g_oNFSCmd
                                    .Upload(dist.DistServerIp, dist.DistServerPort, dist.WinLogin, dist.WinPwd, localFile,
                                        remotePath, false, ref rtn);
                            }
                            finally
                            {
                                // The temporary download is removed for every file, including the
                                // paths that continue early.
                                if (File.Exists(localFile))
                                {
                                    File.Delete(localFile);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // DO nothing
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.ChangeServerName:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(hasTransaction);
            }
        }

        /// <summary>
        /// Refreshes every Subscriber-role setting from the SyncInfo file on its distribution
        /// server. Having no subscriber settings counts as success, and a failed list load returns
        /// false. The loop stops at the first refresh that fails, so later settings are not
        /// refreshed.
        /// </summary>
        public bool RefreshSyncInfo()
        {
            // 根据订阅中心下所有订阅者的分发服务器上的upd info文件，刷新数据

            // 1. 得到本机器下的所有订阅设置
            ClearErr();

            try
            {
                ESSyncSettings settings = GetList(CESEnum_SyncRole.Subscriber);
                if (settings == null)
                {
                    return false;
                }

                if (settings.Count == 0)
                {
                    return true;
                }

                foreach (ESSyncSetting s in settings)
                {
                    if (
                        !RefreshSyncInfo_(s)
                    )
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.RefreshSyncInfo:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 启动时自动刷新
        /// </summary>
        /// <param name="s"></param>
        public bool RefreshSyncInfo_(ESSyncSetting s)
        {
            // Applies the instructions for this subscriber from the SyncInfo file for s.DB on its
            // distribution server. The SubServer element named s.SubServerName may give a new
            // sub-server number, a replacement scope list and distribution server details. The
            // database changes run in one transaction; after the commit the element is removed and
            // the file uploaded again, so each instruction is applied once. When the server's IP,
            // login or root path changed, s.DistServer takes the new values and the method runs
            // again against the new server.
            bool hasTransaction = false;
            // Starts true, so a file with no element for this server counts as success and the
            // open transaction is left to EndTrans.
            bool commited = true;
            string localFile = "";

            try
            {
                BeginTrans(ref hasTransaction);

                // 1. 通讯录服务器下的所有upd info文件(节点名,编码,数据库,订阅范围）
                bool serverChanged = false;
                int rtn = 0;
                string remoteFullSpec = "";

                // DownloadSyncInfo does not treat a missing remote file as an error and still
                // returns a local path, so the existence of the local file tells whether anything
                // was fetched.
                localFile = DownloadSyncInfo(s.DB, s.DistServer, ref remoteFullSpec);
                if (!File.Exists(localFile))
                {
                    return true;
                }

                BOTable tab;
                CESTypeConnState connState = m_oConnState;

                // 2. load info & loop
                m_oDoc.Load(localFile);
                m_oRoot = (XmlElement)m_oDoc.SelectSingleNode("Root");
                XmlNode subServers = m_oRoot.SelectSingleNode("SubServers");
                if (subServers != null)
                {
                    // The element is matched on the subscriber's own name, the name attribute that
                    // UploadSyncInfo writes for each sub-server.
                    XmlNode node = subServers.SelectSingleNode($"SubServer[@name='{s.SubServerName}']");
                    if (node != null)
                    {
                        string no = Pubfunc.getNodeAttr(node, "no", "");
                        // Every main row with this SubServerName gets the new number. An empty or
                        // missing 'no' attribute leaves the stored number unchanged.
                        if (!string.IsNullOrEmpty(no))
                        {
                            MainTable.ClearValuesAndFilter();
                            MainTable.SetFilter("SubServerName", s.SubServerName);
                            MainTable.SetFldValue("SubServerNo", no);

                            if (!MainTable.UpdateByFilter("SubServerNo"))
                            {
                                SetErr(MainTable.ErrInfo);
                                return false;
                            }
                        }

                        // 2.1 订阅范围
                        XmlNode scopes = node.SelectSingleNode("Scopes");
                        // A Scopes element, when present, replaces all stored scopes of s.SyncId.
                        // If it has no children, the setting ends up with no scopes.
                        if (scopes != null)
                        {
                            tab = SubTable("ES_SubscribeScope");
                            tab.ClearValuesAndFilter();
                            tab.SetFilter("SyncId", s.SyncId);
                            if (!tab.Delete())
                            {
                                SetErr(tab.ErrInfo);
                                return false;
                            }

                            if (scopes.HasChildNodes)
                            {
                                int i = 0;
                                foreach (XmlNode scope in scopes.ChildNodes)
                                {
                                    // Each child becomes one staged row with a fresh SsId and
                                    // SubServerId 0, the single key ReadScopes uses for
                                    // subscribers. The rows are staged at 0, 1, 2 and so on, and
                                    // one Add2DB inserts them all.
                                    tab.SetFldValue("SsId", DBHelper.GetSysId(connState, CESEnum_SysId.SysIdSsId, 1), i);
                                    tab.SetFldValue("SubServerId", 0, i);
                                    tab.SetFldValue("SyncId", s.SyncId, i);
                                    tab.SetFldValue("RtId", Pubfunc.getNodeAttr(scope, "RtId", ""), i);
                                    tab.SetFldValue("FilterSpec", Pubfunc.getNodeAttr(scope, "FilterSpec", ""), i);
                                    tab.SetFldValue("FilterDesc", Pubfunc.getNodeAttr(scope, "FilterDesc", ""), i);
                                    tab.SetFldValue("Direction", Pubfunc.getNodeAttr(scope, "Direction", 0), i);
                                    i++;
                                }

                                if (!tab.Add2DB())
                                {
                                    SetErr(tab.ErrInfo);
                                    return false;
                                }
                            }
                        }


                        // 2.2 分发服务器
                        XmlNode distNode = node.SelectSingleNode("Dist");
                        if (distNode != null)
                        {
                            // olddist is filled only when a server with the file's DistServerName
                            // already exists. A nonzero id afterwards means update that row; zero
                            // means add a new one.
                            ESDistServer olddist = new ESDistServer();
                            if (
                                DistServerExists(Pubfunc.getNodeAttr(distNode, "DistServerName", ""), ref olddist)
                                && s.DistServerId != olddist.DistServerId)
                            {
                                // The named server exists but the setting points at another id, so
                                // the setting is repointed before the server row itself is
                                // refreshed.
                                MainTable.ClearValuesAndFilter();
                                MainTable.SetFilter("SyncId", s.SyncId);
                                MainTable.SetFldValue("DistServerId", olddist.DistServerId);
                                if (!MainTable.UpdateByFilter("DistServerId"))
                                {
                                    SetErr(MainTable.ErrInfo);
                                    return false;
                                }
                            }

                            tab = SubTable("ES_DistServer");
                            tab.ClearValuesAndFilter();
                            tab.SetFldValue("DistServerName", Pubfunc.getNodeAttr(distNode, "DistServerName", ""));
                            tab.SetFldValue("DistServerIp", Pubfunc.getNodeAttr(distNode, "DistServerIp", ""));
                            tab.SetFldValue("DistServerPort", Pubfunc.getNodeAttr(distNode, "DistServerPort", 0));
                            tab.SetFldValue("WinLogin", Pubfunc.getNodeAttr(distNode, "WinLogin", ""));
                            tab.SetFldValue("WinPwd", Pubfunc.getNodeAttr(distNode, "WinPwd", ""));
                            tab.SetFldValue("RootPath", Pubfunc.getNodeAttr(distNode, "RootPath", ""));

                            if (olddist.DistServerId == 0)
                            {
                                // No server has that name yet: a new id is generated, the row is
                                // inserted and the setting is pointed at it.
                                olddist.DistServerId
                                    = DBHelper.GetSysId(connState, CESEnum_SysId.SysIdDistServerId, 1);
                                tab.SetFldValue("DistServerId", olddist.DistServerId);
                                if (!tab.Add2DB())
                                {
                                    SetErr(tab.ErrInfo);
                                    return false;
                                }
                                MainTable.ClearValuesAndFilter();
                                MainTable.SetFilter("SyncId", s.SyncId);
                                MainTable.SetFldValue("DistServerId", olddist.DistServerId);
                                if (!MainTable.UpdateByFilter("DistServerId"))
                                {
                                    SetErr(MainTable.ErrInfo);
                                    return false;
                                }
                            }
                            else
                            {
                                // The server exists: its row is updated in place with the six
                                // listed fields and keeps its id.
                                tab.SetFilter("DistServerId", olddist.DistServerId);
                                if (!tab.UpdateByFilter(
                                        "DistServerName,DistServerIp,DistServerPort,WinLogin,WinPwd,RootPath"
                                    ))
                                {
                                    SetErr(tab.ErrInfo);
                                    return false;
                                }
                            }

                            // Compares against the values s was loaded with. A change of port or
                            // password alone does not set serverChanged.
                            serverChanged = s.DistServer.DistServerIp
                                            != Pubfunc.getNodeAttr(distNode, "DistServerIp", "")
                                            || s.DistServer.WinLogin
                                            != Pubfunc.getNodeAttr(distNode, "WinLogin", "")
                                            || s.DistServer.RootPath
                                            != Pubfunc.getNodeAttr(distNode, "RootPath", "");
                        }

                        // The commit comes before the file is edited, so the instruction leaves
                        // the remote file only after the database reflects it.
                        commited = CommitTrans(ref hasTransaction);

                        // 3. 完成后删除节点， 
                        if (commited)
                        {
                            subServers.RemoveChild(node);
                            m_oDoc.Save(localFile);
                            // 再上传
                            if (
                                !g_oNFSCmd.Upload(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, localFile,
                                    remoteFullSpec, false, ref rtn)
                            )
                            {
                                SetErr(GetErrMsg(43700)
                                       + ": " + g_oNFSCmd.ErrDesc,
                                    CESEnum_ErrType.Customed);
                                return false;
                            }
                            // 原分发服务器配置
                            if (serverChanged)
                            {
                                // s.DistServer takes the new values, so the repeated call
                                // downloads the SyncInfo file from the new server.
                                s.DistServer.DistServerName = Pubfunc.getNodeAttr(distNode, "DistServerName", "");
                                s.DistServer.DistServerIp = Pubfunc.getNodeAttr(distNode, "DistServerIp", "");
                                s.DistServer.DistServerPort = Pubfunc.getNodeAttr(distNode, "DistServerPort", 0);
                                s.DistServer.WinLogin = Pubfunc.getNodeAttr(distNode, "WinLogin", "");
                                s.DistServer.WinPwd = Pubfunc.getNodeAttr(distNode, "WinPwd", "");
                                s.DistServer.RootPath = Pubfunc.getNodeAttr(distNode, "RootPath", "");

                                RefreshSyncInfo_(s);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.RefreshSyncInfo_:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                // The temporary copy is deleted on every exit path before EndTrans receives the
                // transaction flag.
                if (File.Exists(localFile))
                {
                    File.Delete(localFile);
                }

                EndTrans(hasTransaction);
            }

            return commited;
        }

        /// <summary>
        /// Downloads RootPath\SyncInfo\&lt;s&gt;.xml from server d to a uniquely named file in the
        /// application base directory and returns that local path. remoteFullSpec is set to the
        /// remote path for a later upload. A 'No such file' answer is not an error; the returned
        /// path then names a file that does not exist, and callers test for that. Any other failure
        /// throws ESProgException carrying the file service's error number and text. Example: s
        /// 'Sales' with RootPath R gives R\SyncInfo\Sales.xml and a local name that starts with
        /// 'Sales'.
        /// </summary>
        private string DownloadSyncInfo(string s, ESDistServer d, ref string remoteFullSpec)
        {
            initNFSCmd();

            // 获取
            remoteFullSpec = $"{d.RootPath}\\SyncInfo\\{s}.xml";
            int rtn = 0;
            string localPath = AppDomain.CurrentDomain.BaseDirectory;
            string localFile = s + Pubfunc.RandomNo() + ".xml";
            if (
                !g_oNFSCmd.Download(d.DistServerIp, d.DistServerPort, d.WinLogin, d.WinPwd, remoteFullSpec,
                    localPath, localFile, false, ref rtn)
                && g_oNFSCmd.ErrDesc.IndexOf("No such file") == -1
            )
            {
                throw new ESProgException(43702,
                    "(" + g_oNFSCmd.ErrNumber + ")" + g_oNFSCmd.ErrDesc);
            }

            return Pubfunc.FileSpec(localPath, localFile);
        }

        /// <summary>
        /// Publishes the SyncInfo file for s when s has sub-servers. One copy, with Dist elements,
        /// goes to oldDist when oldDist has a name, and otherwise to s.DistServer. A second copy
        /// without Dist goes to s.DistServer when oldDist has a name and CheckSame with
        /// s.DistServer returns true. ExportSysTab passes null, which sends a single copy to
        /// s.DistServer.
        /// </summary>
        public void CreateSyncInfo(ESSyncSetting s, ESDistServer oldDist)
        {
            if (s.SubServers.Count == 0)
            {
                return;
            }

            // 分发服务器是否修改过,修改过，更新
            ESDistServer oldDist1;
            if (oldDist == null)
            {
                oldDist1 = s.DistServer;
            }
            else
            {
                oldDist1 = string.IsNullOrEmpty(oldDist.DistServerName)
                    ? s.DistServer
                    : oldDist;
            }

            UploadSyncInfo(s, oldDist1, true);
            if (oldDist != null
                && !string.IsNullOrEmpty(oldDist.DistServerName)
                && oldDist.CheckSame(s.DistServer)
            )
            {
                UploadSyncInfo(s, s.DistServer, false);
            }
        }

        /// <summary>
        /// Rebuilds m_oDoc as Root/SubServers, with one SubServer element per sub-server carrying
        /// its name, number and Scopes. When oldOrNew is true, each SubServer also gets a Dist
        /// element describing s.DistServer, whichever server dist is. The document is saved to a
        /// temporary file and uploaded to dist as RootPath\SyncInfo\&lt;DB&gt;.xml. The temporary
        /// file is deleted whether or not the upload worked.
        /// </summary>
        private void UploadSyncInfo(ESSyncSetting s, ESDistServer dist, bool oldOrNew)
        {
            XmlNode subServers = CreateSubServersNode();
            XmlNode subServer;
            XmlNode scopesNode;
            XmlElement scopeNode;
            XmlElement distNode;
            ESSubscribeScopes scopes;

            foreach (ESSyncSubServer ss in s.SubServers)
            {
                subServer = m_oDoc.CreateElement("SubServer");
                subServers.AppendChild(subServer);

                ((XmlElement)subServer).SetAttribute("name", ss.SubServerName);
                ((XmlElement)subServer).SetAttribute("no", ss.SubServerNo);

                scopesNode = m_oDoc.CreateElement("Scopes");
                subServer.AppendChild(scopesNode);

                // Looks up the scopes by the sub-server ids that ReadScopes used as keys. A null
                // entry produces an empty Scopes element.
                scopes = s.Scopes[ss.SubServerId];
                if (scopes != null)
                {
                    foreach (ESSubscribeScope scope in scopes)
                    {
                        scopeNode = m_oDoc.CreateElement("Scope");
                        scopesNode.AppendChild(scopeNode);

                        scopeNode.SetAttribute("RtId", scope.RtId);
                        scopeNode.SetAttribute("FilterSpec", scope.FilterSpec);
                        scopeNode.SetAttribute("FilterDesc", scope.FilterDesc);
                        // Direction is written as its integer value, the form RefreshSyncInfo_
                        // reads back with a default of 0.
                        scopeNode.SetAttribute("Direction", ((int)scope.Direction).ToString());
                    }
                }

                if (oldOrNew)
                {
                    distNode = m_oDoc.CreateElement("Dist");
                    subServer.AppendChild(distNode);

                    distNode.SetAttribute("DistServerName", s.DistServer.DistServerName);
                    distNode.SetAttribute("DistServerIp", s.DistServer.DistServerIp);
                    distNode.SetAttribute("DistServerPort", s.DistServer.DistServerPort.ToString());
                    distNode.SetAttribute("WinLogin", s.DistServer.WinLogin);
                    distNode.SetAttribute("WinPwd", s.DistServer.WinPwd);
                    distNode.SetAttribute("RootPath", s.DistServer.RootPath);
                }
            }

            // 2. 把XML存到共享硬盘, 
            string localPath = AppDomain.CurrentDomain.BaseDirectory;
            string localFile = s.DB + Pubfunc.RandomNo() + ".xml";
            localFile = Pubfunc.FileSpec(localPath, localFile);
            m_oDoc.Save(localFile);

            int i = 0;
            string remoteFile = $"{dist.RootPath}\\SyncInfo\\{s.DB}.xml";
            initNFSCmd();
            if (
                !g_oNFSCmd.Upload(dist.DistServerIp, dist.DistServerPort, dist.WinLogin, dist.WinPwd, localFile,
                    remoteFile, false, ref i)
            )
            {
                if (File.Exists(localFile))
                {
                    File.Delete(localFile);
                }

                ThrowError(GetErrMsg(43700)
                           + ": " + g_oNFSCmd.ErrDesc);
            }

            if (File.Exists(localFile))
            {
                File.Delete(localFile);
            }
        }


        /// <summary>
        /// Empties m_oDoc and attaches a new Root element that m_oRoot points at. This is the
        /// starting point for UploadSyncInfo and ExportSysTab.
        /// </summary>
        private void ResetDoc()
        {
            m_oDoc.RemoveAll();
            m_oRoot = m_oDoc.CreateElement("Root");
            m_oDoc.AppendChild(m_oRoot);
        }

        private XmlNode CreateSubServersNode()
        {
            ResetDoc();
            XmlNode subServers = m_oDoc.CreateElement("SubServers");
            m_oRoot.AppendChild(subServers);

            return subServers;
        }

        /// <summary>
        /// Writes port to every Scheduler-role row, whatever its database, so all scheduler
        /// settings end up with one listen port.
        /// </summary>
        private void SetListenPort(int port)
        {
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("SyncRole", (int)CESEnum_SyncRole.Scheduler);
            MainTable.SetFldValue("ListenPort", port);
            MainTable.UpdateByFilter("ListenPort");
        }

        /// <summary>
        /// Reads the listen port of the first Scheduler-role row. A failed query returns 0.
        /// </summary>
        public int GetListenPort()
        {
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("SyncRole", (int)CESEnum_SyncRole.Scheduler);
            if (!MainTable.GetOne("ListenPort"))
            {
                return 0;
            }

            return MainTable.GetFldValue<int>("ListenPort", 0);
        }

        /// <summary>
        /// Returns true when at least one setting row has UseSync 1, and false when none does or
        /// the query fails.
        /// </summary>
        public bool UseSync()
        {
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("UseSync", 1);

            if (!MainTable.GetOne())
            {
                return false;
            }

            return MainTable.RecordNum > 0;
        }
        #endregion public功能函数

        #region 调度
        /// <summary>
        /// Replaces the waiting schedule of syncId with one planned at the schedule's next time
        /// after now. Deleting first means repeated saves of the same setting do not pile up
        /// waiting rows.
        /// </summary>
        private void CreateSche(int syncId, ESSchedule s)
        {
            DeleteWaitingSche(syncId);

            DateTime pTime = s.GetNextTime(DateTime.Now);

            if (!AddSche(syncId, pTime))
            {
                ThrowError(ErrInfo);
            }
        }

        /// <summary>
        /// Deletes the rows of syncId whose State is Waiting. Rows in other states remain,
        /// including the Success rows that GetLstSuccScheETime reads.
        /// </summary>
        private void DeleteWaitingSche(int syncId)
        {
            bool r1 = false;
            BOTable tab = SubTable("ES_SyncSche");
            tab.ClearFilter();
            tab.SetFilter("SyncId", syncId);
            tab.SetFilter("State", (int)CESEnum_SyncScheState.Waiting);
            r1 = tab.Delete();

            if (!r1)
            {
                ThrowError(tab.ErrInfo);
            }
        }

        /// <summary>
        /// Adds one schedule row with a new SchNo, the sync id and the planned time; State is not
        /// set here. Errors are recorded with SetErr and reported as false, and CreateSche and
        /// CompleteSche then raise their own errors.
        /// </summary>
        private bool AddSche(int syncId, DateTime ptime)
        {
            try
            {
                // This clears the whole set's values and filters, so the staged ES_SyncSche row
                // starts empty. In CompleteSche, the values WriteSche staged have already been
                // sent before this point.
                ClearValuesAndFilter();

                int schNo = DBHelper.GetSysId(
                    dba, CESEnum_SysId.SysIdSchNo, 1);

                BOTable tab = SubTable("ES_SyncSche");
                tab.SetFldValue("SchNo", schNo, (object)schNo);
                tab.SetFldValue("SyncId", syncId);
                tab.SetFldValue("PTime", ptime);

                if (
                    !tab.Add2DB()
                )
                {
                    ThrowError(tab.ErrInfo);
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
        }

        /// <summary>
        /// Stores the outcome of run s (state, times, message) and adds the next waiting run at
        /// pTime. Both happen in one transaction, so the update and the new row are committed
        /// together.
        /// </summary>
        public bool CompleteSche(ESSyncSche s, DateTime pTime)
        {
            bool hasTransaction = false;
            try
            {
                ClearValuesAndFilter();

                BeginTrans(ref hasTransaction);

                BOTable tab = SubTable("ES_SyncSche");

                WriteSche(s);

                if (!tab.Update2DB())
                {
                    ThrowError(tab.ErrInfo);
                }

                if (!AddSche(s.SyncId, pTime))
                {
                    ThrowError(this.ErrInfo);
                }

                return CommitTrans(ref hasTransaction);
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                EndTrans(hasTransaction);
            }
        }

        /// <summary>
        /// Returns every waiting schedule planned at or before now, keyed by the SchNo text. Null
        /// means an error was recorded with SetErr.
        /// </summary>
        public ESSyncSches GetNeedExecSche()
        {
            try
            {
                BOTable tab = SubTable("ES_SyncSche");
                tab.ClearValuesAndFilter();
                tab.SetFilter("State", (int)CESEnum_SyncScheState.Waiting);
                tab.SetFilter("PTime", DateTime.Now, "<=");

                if (!tab.GetList())
                {
                    SetErr(tab.ErrInfo);
                    return null;
                }

                ESSyncSches scheduls = new ESSyncSches();
                ESSyncSche sche;

                for (int i = 0; i < tab.RecordNum; i++)
                {
                    sche = new ESSyncSche();
                    ReadSche(ref sche, i);
                    scheduls.Add(sche.SchNo.ToString(), sche, 0);
                }

                return scheduls;
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.GetNeedExecSche: " + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Returns the end time of the latest successful run of syncId. The 'ETime desc' ordering
        /// puts the newest end time in row 0. DateTime.MinValue means there was no successful run
        /// or an error occurred; ExportSysTab treats MinValue as a request to export every row that
        /// has an UpdTime.
        /// </summary>
        public DateTime GetLstSuccScheETime(int syncId)
        {
            try
            {
                ClearErr();
                BOTable tab = SubTable("ES_SyncSche");
                tab.ClearValuesAndFilter();
                tab.SetFilter("SyncId", syncId);
                tab.SetFilter("State", (int)CESEnum_SyncScheState.Success);
                if (!tab.GetList(false, "ETime", "ETime desc", false, 1))
                {
                    SetErr(tab.ErrInfo);
                    return DateTime.MinValue;
                }

                if (tab.RecordNum == 0)
                {
                    return DateTime.MinValue;
                }

                return tab.GetFldValue<DateTime>("ETime");
            }
            catch (Exception e)
            {
                SetErr("Error in ESSyncSettingRepo.GetLstSuccScheETime: " + e.Message, CESEnum_ErrType.Customed);
                return DateTime.MinValue;
            }
        }
        #endregion 调度

        #region 导出，导入数据

        /// <summary>
        /// Exports rows changed after eTime from the setting's database and from ESSystem into one
        /// XML package per sub-server. Each package is uploaded with its blob folder to the
        /// distribution server, after which the local deletion tables are cleared and the SyncInfo
        /// file is published again. Only es_* tables with an UpdTime column are read, and tables
        /// ending in _d_ are read in full. When no table yields a row, nothing is uploaded and the
        /// method returns true. Both connections are closed in finally.
        /// </summary>
        public bool ExportSysTab(ESSyncSetting setting, DateTime eTime)
        {
            IDBAccessor conn0 = null, conn1 = null;

            string sql0, sql1, filter, tabNames;
            IESRecordset rs;
            cESParams ps = new cESParams();
            CESTypeConnState conntn = st;

            try
            {
                ResetDoc();

                sql0 = "select * from {0}";
                filter = "";
                tabNames = "";

                // Example: eTime MinValue gives 'select * from ES_Order where UpdTime is not
                // null'. Any other value gives '... where UpdTime > ?' with eTime bound as the
                // parameter.
                if (eTime == DateTime.MinValue)
                {
                    filter = " where UpdTime is not null";
                }
                else
                {
                    filter = " where UpdTime > ?";
                    ps.SetDate(0, "UpdTime", eTime);
                }

                // 1. 新建目录
                string localPath = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, setting.DB);
                // AppendTableXml writes blob files into this folder, named after the database,
                // under the application base directory.
                if (!Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(localPath);
                }

                // 2.esunite db
                // 2.1 数据库表
                conntn.db = setting.DB;
                conn0 = DBHelper.CreateDba(conntn);
                tabNames = DBHelper.GetTabsContainsFlds(conn0, "UpdTime");

                foreach (string tab in tabNames.Split(','))
                {
                    if (!tab.ToLower().StartsWith("es_"))
                    {
                        continue;
                    }

                    sql1 = string.Format(sql0, tab);
                    // Tables ending in _d_ skip the time filter and are exported whole. Delete_d_
                    // empties them after the upload, so the next export carries only deletions
                    // recorded since this one.
                    if (!tab.EndsWith("_d_"))
                    {
                        sql1 += filter;
                    }

                    rs = conn0.ExecQuery(sql1, ps);

                    AppendTableXml(setting.DB, tab, rs, localPath);
                }

                // 2.2 esunite数据库下非数据表： 审批表，分类表，布局文件
                conntn.db = "ESSystem";
                // The ESSystem pass reuses the same filter and parameter, but places its tables
                // under a Database element whose DB is 'ESSystem'.
                conn1 = DBHelper.CreateDba(conntn);

                tabNames = DBHelper.GetTabsContainsFlds(conn1, "UpdTime");
                foreach (string tab in tabNames.Split(','))
                {
                    if (!tab.ToLower().StartsWith("es_"))
                    {
                        continue;
                    }

                    sql1 = string.Format(sql0, tab);
                    if (!tab.EndsWith("_d_"))
                    {
                        sql1 += filter;
                    }

                    rs = conn1.ExecQuery(sql1, ps);

                    AppendTableXml("ESSystem", tab, rs, localPath);
                }

                // 3. 上传数据
                if (
                    m_oRoot.SelectSingleNode("Database") == null
                )
                {
                    // 没有改变
                    if (Directory.Exists(localPath))
                    {
                        // No Database element means AppendTableXml found no rows in any table. The
                        // folder is removed and nothing is uploaded or deleted.
                        Directory.Delete(localPath, true);
                    }

                    return true;
                }

                // Each sub-server gets the same document, saved under its own name
                // 'SubServerNo_timestamp.xml' in RootPath\SysData\<DB>. The blob folder is
                // uploaded under the matching base name, which ImportSysTab derives by dropping
                // '.xml'.
                foreach (ESSyncSubServer sub in setting.SubServers)
                {
                    string subServerId = sub.SubServerNo + "_" + Pubfunc.GetTimestamp();
                    string localSysFile = subServerId + ".xml";
                    string localFullPath = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, localSysFile);
                    m_oDoc.Save(localFullPath);
                    // 3.1 先上传sys data pkg,订阅者确保unzip完 & 删除数据后，再上传通用包
                    string remoteSysDataFile = $"{setting.DistServer.RootPath}\\SysData\\{setting.DB}\\{localSysFile}";

                    int rtn = 0;
                    initNFSCmd();
                    if (
                        !g_oNFSCmd.Upload(
                            setting.DistServer.DistServerIp, setting.DistServer.DistServerPort, setting.DistServer.WinLogin, setting.DistServer.WinPwd,
                            localFullPath,
                            remoteSysDataFile, false, ref rtn
                        )
                    )
                    {
                        if (File.Exists(localFullPath))
                        {
                            File.Delete(localFullPath);
                        }

                        ThrowError(GetErrMsg(43700) + ": " + g_oNFSCmd.ErrDesc);
                    }

                    if (File.Exists(localFullPath))
                    {
                        File.Delete(localFullPath);
                    }

                    // 3.3 上传文件/blob
                    if (Directory.Exists(localPath))
                    {
                        // The blob folder is renamed to the package name before upload so the
                        // remote folder matches the XML file. For the next sub-server it is
                        // renamed again from its new location.
                        Directory.Move(localPath, Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, subServerId));
                        localPath = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, subServerId);
                        string remoteFilePath = $"{setting.DistServer.RootPath}\\SysData\\{setting.DB}";
                        if (
                                !g_oNFSCmd.UploadFolder(
                                    setting.DistServer.DistServerIp, setting.DistServer.DistServerPort, setting.DistServer.WinLogin, setting.DistServer.WinPwd,
                                    localPath,
                                    remoteFilePath, false, 0, ref rtn
                                )
                            )
                        {
                            if (Directory.Exists(localPath))
                            {
                                Directory.Delete(localPath, true);
                            }

                            ThrowError(GetErrMsg(43700) + ": " + g_oNFSCmd.ErrDesc);
                        }
                    }
                }

                // Removes the folder under whatever name it last received. The deletion tables are
                // only emptied after this point, once every sub-server has been handled.
                if (Directory.Exists(localPath))
                {
                    Directory.Delete(localPath, true);
                }

                //3.4 删除所有 _d_表数据
                Delete_d_(setting.DB);

                // 3.5 执行following命令
                DeleteSystemDeletedRecords(setting.DB);

                // 4. 刷新sysinfo文件
                // 分发服务器是否修改过
                CreateSyncInfo(setting, null);

                return true;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                if (conn0 != null)
                {
                    conn0.CloseConn();
                }

                if (conn1 != null)
                {
                    conn1.CloseConn();
                }
            }
        }

        /// <summary>
        /// Empties every es_*_d_ table that has an UpdTime column in database db. It uses its own
        /// connection and commits there, outside any transaction of this set. An exception returns
        /// false with the error recorded.
        /// </summary>
        public bool Delete_d_(string db)
        {
            IDBAccessor conn = null;

            string sql, tabNames;
            CESTypeConnState conntn = st;

            try
            {
                sql = "";
                tabNames = "";

                conntn.db = db;
                conn = DBHelper.CreateDba(conntn);

                tabNames = DBHelper.GetTabsContainsFlds(conn, "UpdTime");
                foreach (string tab in tabNames.Split(','))
                {
                    if (tab.ToLower().StartsWith("es_")
                        && tab.ToLower().EndsWith("_d_")
                    )
                    {
                        sql = $"delete from {tab}";
                        conn.ExecSql(ref sql, null);
                    }
                }

                conn.CommitTrans();

                return true;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                if (conn != null)
                {
                    conn.CloseConn();
                }
            }
        }

        /// <summary>
        /// Clears the es_*_d_ tables of ESSystem after an export, limiting some of them to the
        /// application registered for db. The app record comes from ESApplicationRepo on the same
        /// ESSystem connection. Tables without a case below lose all their rows.
        /// </summary>
        private bool DeleteSystemDeletedRecords(string db)
        {
            IDBAccessor conn = null;

            string sql, tabNames;
            CESTypeConnState conntn = st;

            try
            {
                sql = "";
                tabNames = "";

                conntn.db = "ESSystem";
                conn = DBHelper.CreateDba(conntn);

                ESApplicationRepo appRepo = new ESApplicationRepo();
                ((BOSet)appRepo).Connect(conn);
                cESApplication app = appRepo.GetOne(db);

                tabNames = DBHelper.GetTabsContainsFlds(conn, "UpdTime");
                foreach (string tab in tabNames.Split(','))
                {
                    if (tab.ToLower().StartsWith("es_")
                        && tab.ToLower().EndsWith("_d_")
                    )
                    {
                        string filter = "1=1";
                        // Example: for es_wxmp_d_ and an app id of 12, the statement becomes
                        // 'delete from es_wxmp_d_ where 1=1 and EsAppId=12'.
                        switch (tab.ToLower())
                        {
                            case "es_imuser_d_":
                            case "es_wxapp_d_":
                                filter += $" and AppId={app.AppId}";
                                break;
                            case "es_webstyle_d_":
                                filter += " and " + "1=2";// webcall当前有问题，所有webapp表全部不删，用新方案
                                break;
                            case "es_wxmp_d_":
                                filter += $" and EsAppId={app.AppId}";
                                break;
                        }

                        sql = $"delete from {tab} where {filter}";
                        conn.ExecSql(ref sql, null);
                    }
                }

                conn.CommitTrans();

                return true;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                if (conn != null)
                {
                    conn.CloseConn();
                }
            }
        }

        /// <summary>
        /// Adds the rows of rs to m_oDoc as Database/Table/Rec/Fld elements, reusing one Database
        /// element per db. An empty recordset adds nothing, not even the Table element. Each Fld
        /// records the field name, its integer type and its value as text, with null written as an
        /// empty value. Image fields of ordinary tables go to a file in localPath, referenced by
        /// file name, except es_tmpadd-css, which is kept inline as a string. Image fields of _d_
        /// tables get no Val at all.
        /// </summary>
        private void AppendTableXml(string db, string tab, IESRecordset rs, string localPath)
        {
            if (rs.eof)
            {
                return;
            }

            XmlElement d = (XmlElement)m_oRoot.SelectSingleNode($"Database[@DB='{db}']");

            if (d == null)
            {
                d = m_oDoc.CreateElement("Database");
                m_oRoot.AppendChild(d);
                d.SetAttribute("DB", db);
            }

            XmlElement t = m_oDoc.CreateElement("Table");
            d.AppendChild(t);
            t.SetAttribute("Name", tab);

            XmlElement r, f;
            int i = 0;
            string fldName, fldNameLower;
            object fldValue = null;
            ESDataTypes fldType;
            bool blobEnd = false;
            string blob = "";
            string fileSpec = "", fileName = "";
            while (!rs.eof)
            {
                r = m_oDoc.CreateElement("Rec");
                t.AppendChild(r);

                for (i = 0; i < rs.fieldCount; i++)
                {
                    fldName = rs.get_fieldName(i);
                    // The lowercased '<table>-<field>' form is both the test for the inline case
                    // and the file name prefix. For example, field Logo of ES_Tmp gives
                    // 'es_tmp-logo' followed by a random number.
                    fldNameLower = $"{tab}-{fldName}";
                    fldNameLower = fldNameLower.ToLower();

                    fldType = rs.get_fieldType(i);

                    f = m_oDoc.CreateElement("Fld");
                    r.AppendChild(f);
                    f.SetAttribute("Name", fldName);
                    f.SetAttribute("Type", ((int)fldType).ToString());

                    if (fldType == ESDataTypes.Image)
                    {
                        if (!tab.ToLower().EndsWith("_d_"))
                        {
                            if (
                                fldNameLower != "es_tmpadd-css"
                            )
                            {
                                fileName = fldNameLower + Pubfunc.RandomNo();
                                fileSpec = Pubfunc.FileSpec(localPath, fileName);
                                rs.ReadBlobToFile(i, fileSpec, ref blobEnd);

                                f.SetAttribute("BlobIsFile", "1");
                                // When the read sets blobEnd, Val stays empty. ImportSysTab skips
                                // a file blob whose named file is absent.
                                f.SetAttribute("Val", blobEnd ? "" : fileName);
                            }
                            else
                            {
                                rs.ReadBlobToStr(i, ref blob, ref blobEnd);

                                f.SetAttribute("BlobIsFile", "0");
                                f.SetAttribute("Val", blobEnd ? "" : blob);
                            }
                        }
                    }
                    else
                    {
                        fldValue = rs.get_fields(i);
                        f.SetAttribute("Val", fldValue == null ? "" : fldValue.ToString());
                    }
                }

                rs.MoveNext();
            }
        }
        #endregion 导出数据

        #region 导入表更改
        /// <summary>
        /// Imports every package for s.DB found in RootPath\SysData\&lt;DB&gt; on the distribution
        /// server. For each XML file it downloads the file and its blob folder of the same name,
        /// then merges the rows of each Database element into that database by key and commits. It
        /// then replays the table and column changes that the imported metadata describes. After a
        /// successful pass the remote file and folder are deleted, and the local copies are always
        /// removed in finally. An empty or missing folder counts as success.
        /// </summary>
        public bool ImportSysTab(ESSyncSetting s)
        {
            IDBAccessor conn0 = null;
            try
            {
                int rtn = 0;
                string sql, tabFile, localSysFile;

                string localRoot = AppDomain.CurrentDomain.BaseDirectory;
                string rmoteSysFile = s.DB + Pubfunc.RandomNo() + ".xml";
                Pubfunc.FileSpec(localRoot, rmoteSysFile);

                // 1. 从指定文件共享硬盘取: 先下载xml到本地目录， 再分析xml
                initNFSCmd();
                string remoteFilePath = $"{s.DistServer.RootPath}\\SysData\\{s.DB}";
                string resStr = g_oNFSCmd
                    .ListFile(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, remoteFilePath);
                if (string.IsNullOrEmpty(resStr))
                {
                    // An empty listing with no error, or with a 'No such' error, means there is
                    // nothing to import.
                    if (g_oNFSCmd.ErrNumber != 0
                        && g_oNFSCmd.ErrDesc.IndexOf("No such") == -1
                    )
                    {
                        SetErr("Error in ReadSyncDataFile:" + g_oNFSCmd.ErrDesc,
                            CESEnum_ErrType.Customed);
                        return false;
                    }

                    return true;
                }

                m_oDoc.LoadXml(resStr);
                XmlNode dirNode = m_oDoc.SelectSingleNode("directory_list");
                if (dirNode == null)
                {
                    return true;
                }
                XmlNodeList fileNodes = dirNode.SelectNodes("file");
                if (fileNodes == null)
                {
                    return true;
                }

                if (fileNodes.Count == 0)
                {
                    return true;
                }

                CESTypeConnState connState = st;

                foreach (XmlNode fileNode in fileNodes)
                {
                    tabFile = ((XmlElement)fileNode).GetAttribute("name");

                    localRoot = AppDomain.CurrentDomain.BaseDirectory;
                    // localSysFile is the local blob folder: the package name without '.xml',
                    // under the application base directory, matching the remote folder fetched
                    // below.
                    localSysFile = Pubfunc.FileSpec(localRoot, tabFile.Replace(".xml", ""));

                    string remoteFullSpec = $"{s.DistServer.RootPath}\\SysData\\{s.DB}\\{tabFile}";
                    if (
                        !g_oNFSCmd.Download(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, remoteFullSpec,
                            localRoot, tabFile, false, ref rtn)
                    )
                    {
                        if (g_oNFSCmd.ErrDesc.IndexOf("No such file") > -1)
                        {
                            //不存在，时可能被放到FileList目录下，处理下个文件即可
                            return true;
                        }
                        throw new ESProgException(43702
                        , "(" + g_oNFSCmd.ErrNumber + ")" + g_oNFSCmd.ErrDesc);
                    }

                    // A package may have no blob folder. A 'No such' error here is accepted, and
                    // only other errors stop the import.
                    if (
                        !g_oNFSCmd.DownloadFolder(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, remoteFullSpec.Replace(".xml", ""),
                            localRoot, false, 0, ref rtn)
                    )
                    {
                        if (g_oNFSCmd.ErrNumber != 0
                            && g_oNFSCmd.ErrDesc.IndexOf("No such") == -1
                        )
                        {
                            throw new ESProgException(43702,
                                "(" + g_oNFSCmd.ErrNumber + ")" + g_oNFSCmd.ErrDesc);
                        }
                    }

                    m_oDoc.Load(Pubfunc.FileSpec(localRoot, tabFile));
                    m_oRoot = (XmlElement)m_oDoc.SelectSingleNode("Root");

                    try
                    {
                        XmlNodeList dbNodes = m_oRoot.SelectNodes("Database");
                        if (dbNodes == null)
                        {
                            continue;
                        }
                        if (dbNodes.Count == 0)
                        {
                            continue;
                        }

                        foreach (XmlNode db in dbNodes)
                        {
                            string db0 = Pubfunc.getNodeAttr(db, "DB");
                            // Database elements without a DB attribute, or without Table elements,
                            // are skipped.
                            if (string.IsNullOrEmpty(db0))
                            {
                                continue;
                            }

                            XmlNodeList tabNodes = db.SelectNodes("Table");
                            if (tabNodes == null
                                || tabNodes.Count == 0
                            )
                            {
                                continue;
                            }

                            // Each Database element is applied over a new connection to the
                            // database it names, so one package can update both the synchronised
                            // database and ESSystem.
                            connState.db = db0;
                            conn0 = DBHelper.CreateDba(connState);

                            ESDBFields dtFlds = new ESDBFields();

                            // 2,4 repo
                            if (db0.ToLower() != "essystem")
                            {
                                // Field definitions are read before any record is applied, so
                                // dtFlds is the before-state that ApplyStructureChanges compares
                                // the imported definitions with. ESSystem gets no such snapshot.
                                dtFlds = GetOldFields(db, conn0);
                            }

                            foreach (XmlNode tab in tabNodes)
                            {
                                string tab0 = Pubfunc.getNodeAttr(tab, "Name");
                                if (string.IsNullOrEmpty(tab0))
                                {
                                    continue;
                                }

                                // Workflow tables and rule-deletion target tables are created from
                                // the package records before those records are merged, using the
                                // table definitions already stored in the target database.
                                if (tab0.ToLower() == "es_workflow")
                                {
                                    CreateWorkflowTables(tab, conn0);
                                }

                                if (tab0.ToLower() == "es_ruledeldetail")
                                {
                                    CreateRuleDelTables(tab, conn0);
                                }

                                // es_workflow, es_step不删这2个表

                                string tabNames = "";
                                cESParams keyParams = new cESParams();
                                // Key columns come from information_schema for the base table
                                // name, so a _d_ table uses its base table's keys. For example,
                                // 'ES_Order_d_' looks up 'ES_Order'.
                                DBHelper.SetCol(ref keyParams, "TABLE_NAME", tab0.Replace("_d_", ""), ESDataTypes.String);
                                sql = "select column_name from information_schema.KEY_COLUMN_USAGE where TABLE_NAME=?";
                                using (IESRecordset rs = conn0.ExecQuery(sql, keyParams))
                                {
                                    while (!rs.eof)
                                    {
                                        Pubfunc.f_appItemToList(rs.get_fields(0).ToString(), ref tabNames, ",");
                                        rs.MoveNext();
                                    }
                                }

                                string recFilter;

                                XmlNodeList recNodes = tab.SelectNodes("Rec");
                                if (recNodes == null
                                    || recNodes.Count == 0
                                )
                                {
                                    continue;
                                }


                                foreach (XmlNode recNode in recNodes)
                                {
                                    XmlNodeList flds = recNode.SelectNodes("Fld");
                                    if (flds == null
                                        || flds.Count == 0
                                    )
                                    {
                                        continue;
                                    }

                                    // data & filter value of record
                                    cESParams conds = new cESParams();
                                    cESParams fldVal = new cESParams();
                                    cESParams blobVal = new cESParams();
                                    recFilter = "";

                                    // Each field goes to fldVal, or to blobVal for Image fields.
                                    // Fields that are key columns also go into conds and into
                                    // recFilter, as the bracketed name followed by '=?', joined
                                    // with ' and ' when there are several.
                                    foreach (XmlNode fld in flds)
                                    {
                                        string fldName = Pubfunc.getNodeAttr(fld, "Name");
                                        string strVal = Pubfunc.getNodeAttr(fld, "Val");
                                        ESDataTypes fldType = (ESDataTypes)Pubfunc.getNodeAttr(fld, "Type", (int)ESDataTypes.String);
                                        bool blobIsFile = Pubfunc.getNodeAttr(fld, "BlobIsFile", 0) == 1;

                                        if (fldType == ESDataTypes.Image)
                                        {
                                            // A file blob is read from localSysFile\<Val>, and a
                                            // missing file leaves the column out. An inline blob
                                            // with an empty value is left out as well.
                                            if (blobIsFile)
                                            {
                                                string spec = localSysFile + @"\" + strVal;
                                                if (File.Exists(spec))
                                                {
                                                    blobVal.SetBlob(blobVal.count, fldName, spec);
                                                }
                                            }
                                            else
                                            {
                                                if (!String.IsNullOrEmpty(strVal))
                                                {
                                                    blobVal.SetBlobStr(blobVal.count, fldName, strVal);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            DBHelper.SetCol(ref fldVal, fldName, strVal, fldType);
                                        }

                                        if (Pubfunc.f_itemExists(fldName.ToLower(), tabNames.ToLower(), ","))
                                        {
                                            Pubfunc.f_appItemToList(SqlHelper.AddSquareBrackets(fldName, DBMSTypes.SqlServer) + "=?", ref recFilter, " and ");
                                            DBHelper.SetCol(ref conds, fldName, strVal, fldType);
                                        }
                                    }

                                    // A _d_ table carries deletions: its key values delete the
                                    // matching row from the base table instead of being stored.
                                    if (tab0.IndexOf("_d_") > -1)
                                    {
                                        conn0.DeleteTable(tab0.Replace("_d_", ""), conds);
                                    }
                                    else
                                    {
                                        // Upsert by key: 'select 1' tests whether the row exists,
                                        // then UpdateTable or InsertTable writes the non-blob
                                        // columns. A ']' in the table name is doubled to keep the
                                        // bracketed form intact.
                                        sql = string.Format("select 1 from [{0}] where {1}", tab0.Replace("]", "]]"), recFilter);

                                        bool exists = false;
                                        using (IESRecordset rs = conn0.CommitQuery(sql, conds))
                                        {
                                            exists = !rs.eof;
                                        }

                                        if (exists)
                                        {
                                            conn0.UpdateTable(tab0, fldVal, conds);
                                        }
                                        else
                                        {
                                            conn0.InsertTable(tab0, fldVal);
                                        }

                                        // Blobs are written after the row exists, using the same
                                        // key conditions, and committed straight away.
                                        if (blobVal.count > 0)
                                        {
                                            conn0.SetBlob(tab0, blobVal, conds);

                                            if (!conn0.CommitTrans())
                                            {
                                                SetErr(conn0.errNumber + conn0.errDescription,
                                                    CESEnum_ErrType.Customed);
                                                return false;
                                            }
                                        }
                                    }
                                }
                            }

                            // Rows are committed before the structure changes run.
                            // ApplyStructureChanges reads the new metadata through repositories
                            // joined to this connection.
                            if (!conn0.CommitTrans())
                            {
                                SetErr(conn0.errNumber + conn0.errDescription,
                                    CESEnum_ErrType.Customed);
                                return false;
                            }

                            ApplyStructureChanges(db, conn0, dtFlds);

                            if (!conn0.CommitTrans())
                            {
                                SetErr(conn0.errNumber + conn0.errDescription,
                                    CESEnum_ErrType.Customed);
                                return false;
                            }

                            // Closed once per database. The finally at the end of the method also
                            // closes conn0 after an error or after the last database.
                            if (conn0 != null)
                            {
                                conn0.CloseConn();
                            }
                        }

                        // 删除ftp上文件, 本来成功了就行了，不成功也不影响，但如果ftp有信息再上次上传时的累加数据
                        if (
                            !g_oNFSCmd.DelFile(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd,
                                remoteFullSpec)
                        )
                        {
                            // 如果FTP server上不存在该文件，ErrNumber=2 ：E_FILENOEXIST
                            // 删除时远端dll返回的错误号有问题，任何错误都返回0

                            throw new Exception("(" + g_oNFSCmd.ErrNumber + ")" + g_oNFSCmd.ErrDesc);
                        }

                        // A missing blob folder is not an error when removing it, in line with the
                        // optional folder download above.
                        if (
                            !g_oNFSCmd.Rm(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd,
                                remoteFullSpec.Replace(".xml", "")))
                        {
                            if (g_oNFSCmd.ErrDesc.IndexOf("No such") == -1)
                            {
                                throw new Exception("(" + g_oNFSCmd.ErrNumber + ")" + g_oNFSCmd.ErrDesc);
                            }
                        }
                    }
                    finally
                    {
                        // The local package and blob folder are deleted for every file, even when
                        // importing that file failed.
                        if (File.Exists(Pubfunc.FileSpec(localRoot, tabFile)))
                        {
                            File.Delete(Pubfunc.FileSpec(localRoot, tabFile));
                        }

                        if (Directory.Exists(localSysFile))
                        {
                            Directory.Delete(localSysFile, true);
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            finally
            {
                if (conn0 != null)
                {
                    conn0.CloseConn();
                }
            }
        }

        /// <summary>
        /// Collects the FldId values of all ES_DataField records in the Database element and loads
        /// their current definitions from the target database through ESDBFieldRepo. Returns an
        /// empty collection when the package has no such records or all values are empty.
        /// </summary>
        private ESDBFields GetOldFields(XmlNode db, IDBAccessor conn0)
        {
            string sql;
            string fldIds = "";
            ESDBFields dtFlds = new ESDBFields();

            XmlNodeList flds = db.SelectNodes(
                string.Format("Table[@Name='{0}']/Rec/Fld[@Name='{1}']",
                    "ES_DataField", "FldId"));
            if (flds.Count == 0)
            {
                return dtFlds;
            }

            foreach (XmlNode fld in flds)
            {
                sql = Pubfunc.getNodeAttr(fld, "Val", "");
                Pubfunc.f_appItemToList(sql, ref fldIds, ",");
            }

            if (string.IsNullOrEmpty(fldIds))
            {
                return dtFlds;
            }

            {
                ESDBFieldRepo dtFldRepo = new ESDBFieldRepo();
                dtFldRepo.Connect(conn0);
                dtFlds = dtFldRepo.GetList(fldIds);

                return dtFlds;
            }
        }

        /// <summary>
        /// For each record of the ES_workflow table element, loads the created data tables for its
        /// RtId and calls DoCreate on each with argument 1. Records whose RtId yields no tables are
        /// skipped.
        /// </summary>
        private void CreateWorkflowTables(XmlNode tab, IDBAccessor conn0)
        {
            CESType_FilterTable filter = new CESType_FilterTable();
            filter.createdOnly = true;

            ESDBTables tabs;
            ESDBTableRepo tabRepo = new ESDBTableRepo();
            tabRepo.Connect(conn0);

            string rtId = "";
            XmlNode recNode;

            foreach (XmlNode childNode in tab.ChildNodes)
            {
                recNode = childNode.SelectSingleNode("Fld[@Name='RtId']");
                rtId = Pubfunc.getNodeAttr(recNode, "Val", "");

                filter.rtId = rtId;
                tabs = tabRepo.GetAll(filter);
                if (tabs.Count == 0)
                {
                    continue;
                }

                foreach (ESDBTable dt in tabs)
                {
                    tabRepo.DoCreate(dt, 1, conn0);
                }
            }
        }

        /// <summary>
        /// Works like CreateWorkflowTables, but reads the RtIdDest field of each record and calls
        /// DoCreate with argument 2.
        /// </summary>
        private void CreateRuleDelTables(XmlNode tab, IDBAccessor conn0)
        {
            CESType_FilterTable filter = new CESType_FilterTable();
            filter.createdOnly = true;

            ESDBTables tabs;
            ESDBTableRepo tabRepo = new ESDBTableRepo();
            tabRepo.Connect(conn0);

            string rtId = "";
            XmlNode recNode;

            foreach (XmlNode childNode in tab.ChildNodes)
            {
                recNode = childNode.SelectSingleNode("Fld[@Name='RtIdDest']");
                rtId = Pubfunc.getNodeAttr(recNode, "Val", "");

                filter.rtId = rtId;
                tabs = tabRepo.GetAll(filter);
                if (tabs.Count == 0)
                {
                    continue;
                }

                // 如果目标表没有constraint，设置为constraint版本
                foreach (ESDBTable dt in tabs)
                {
                    tabRepo.DoCreate(dt, 2, conn0);
                }
            }
        }

        /// <summary>
        /// Replays the structural side of the imported metadata on conn in a fixed order: drop
        /// deleted tables, drop deleted columns, create new tables, add or alter columns, then
        /// rebuild changed primary keys. Tables created here are skipped in the column pass. All
        /// three repositories join conn's transaction, so they read the metadata rows just
        /// imported.
        /// </summary>
        private void ApplyStructureChanges(XmlNode db, IDBAccessor conn, ESDBFields dtFlds)
        {
            string dtIds = "";
            ESRtTableRepo rtTabRepo = new ESRtTableRepo();
            rtTabRepo.JoinTrans(conn);
            ESDBTableRepo tabRepo = new ESDBTableRepo();
            tabRepo.JoinTrans(conn);
            cWorkflowRepo wfRepo = new cWorkflowRepo();
            wfRepo.JoinTrans(conn);

            int dtId;
            int fldId;
            int dsId;
            string rfn;
            bool state = false;

            string rtName;
            ESDBTable t0;
            ESRtTables rts;
            Dictionary<int, ESDBTable> dts = new Dictionary<int, ESDBTable>();

            // 先回滚定义为删除的表
            XmlNodeList recs = db.SelectNodes(
                string.Format("Table[@Name='{0}']/Rec",
                    "ES_DataTable_d_"));
            // A deleted table is dropped together with its _wi and _bak companions, but only when
            // its record's DsId is 0.
            if (recs != null
                && recs.Count > 0
            )
            {
                foreach (XmlNode recNode in recs)
                {
                    rtName = Pubfunc.getNodeAttr(recNode.SelectSingleNode("Fld[@Name='DtName']"), "Val", "");
                    if (!string.IsNullOrEmpty(rtName))
                    {
                        dsId = Pubfunc.getNodeAttr(recNode.SelectSingleNode("Fld[@Name='DsId']"), "Val", 0);
                        if (dsId == 0)
                        {
                            DBHelper.DropTable(conn, rtName);
                            DBHelper.DropTable(conn, rtName + "_wi");
                            DBHelper.DropTable(conn, rtName + "_bak");
                        }
                    }
                }
            }

            // 再回滚定义为删除的列
            recs = db.SelectNodes(
                string.Format("Table[@Name='{0}']/Rec",
                    "ES_DataField_d_"));
            // Each deleted column is dropped from the table found by DtId. Definitions are cached
            // in dts, so a table with several dropped columns is read only once.
            if (recs != null
                && recs.Count > 0
            )
            {
                foreach (XmlNode recNode in recs)
                {
                    dtId = Pubfunc.getNodeAttr(recNode.SelectSingleNode("Fld[@Name='DtId']"), "Val", 0);
                    rfn = Pubfunc.getNodeAttr(recNode.SelectSingleNode("Fld[@Name='RealName']"), "Val", "");
                    if (dtId == 0 || string.IsNullOrEmpty(rfn))
                    {
                        continue;
                    }

                    if (dts.ContainsKey(dtId))
                    {
                        rtName = dts[dtId].Name;
                    }
                    else
                    {
                        t0 = tabRepo.GetOne(dtId, true);
                        if (t0 == null)
                        {
                            continue;
                        }

                        rtName = t0.Name;

                        dts.Add(dtId, t0);
                    }

                    DBHelper.DropFld(conn, rtName, rfn);
                }
            }


            // 先添加新表
            recs = db.SelectNodes(
                string.Format("Table[@Name='{0}']/Rec",
                    "ES_DataTable"));
            if (recs != null
                && recs.Count > 0
            )
            {
                foreach (XmlNode recNode in recs)
                {
                    dtId = Pubfunc.getNodeAttr(recNode.SelectSingleNode("Fld[@Name='DtId']"), "Val", 0);
                    rtName = Pubfunc.getNodeAttr(recNode.SelectSingleNode("Fld[@Name='DtName']"), "Val", "");
                    state = Pubfunc.getNodeAttr(recNode.SelectSingleNode("Fld[@Name='State']"), "Val", 0) == 1;
                    dsId = Pubfunc.getNodeAttr(recNode.SelectSingleNode("Fld[@Name='DsId']"), "Val", 0);

                    if (dtId == 0 || string.IsNullOrEmpty(rtName))
                    {
                        continue;
                    }

                    // 新创建的
                    if (state && dsId == 0)
                    {
                        // A table is created when its record has State 1 and DsId 0 and no
                        // physical table with its definition's name exists yet. Its id goes into
                        // dtIds so that the column pass skips it.
                        if (dts.ContainsKey(dtId))
                        {
                            t0 = dts[dtId];
                        }
                        else
                        {
                            t0 = tabRepo.GetOne(dtId, true);
                            if (t0 == null)
                            {
                                continue;
                            }
                            dts.Add(dtId, t0);
                        }

                        if (!DBHelper.TableExists(conn, t0.Name))
                        {
                            Pubfunc.f_appItemToList(dtId.ToString(), ref dtIds, ",");
                            // DoCreate runs with arguments 0 and 2, and also with 1 when any
                            // runtime table of this data table has a workflow.
                            tabRepo.DoCreate(t0, 0, conn);
                            tabRepo.DoCreate(t0, 2, conn);

                            rts = rtTabRepo.TablesForDataTable(rtName);
                            if (rts == null)
                            {
                                ThrowError(rtTabRepo.ErrInfo);
                            }

                            foreach (ESRtTable rt in rts)
                            {
                                if (wfRepo.HasWorkflow(rt.RtId))
                                {
                                    tabRepo.DoCreate(t0, 1, conn);
                                    break;
                                }
                            }
                        }

                        // When the stored definition name differs from DtName in the record, the
                        // table and both companions are renamed to the record's name.
                        if (t0.Name != rtName)
                        {
                            // 先修改表名
                            DBHelper.RenameTable(conn, t0.Name, rtName);
                            DBHelper.RenameTable(conn, t0.Name + "_bak", rtName + "_bak");
                            DBHelper.RenameTable(conn, t0.Name + "_wi", rtName + "_wi");
                        }
                    }
                }
            }

            // Emptying the cache makes the column pass read table definitions again with
            // GetOne(dtId). RefreshPks later sees only the tables that pass touched.
            dts.Clear();

            // 后添加新列
            recs = db.SelectNodes(
                string.Format("Table[@Name='{0}']/Rec",
                    "ES_DataField"));
            if (recs != null
                && recs.Count > 0
            )
            {
                foreach (XmlNode recNode in recs)
                {
                    dtId = Pubfunc.getNodeAttr(recNode.SelectSingleNode("Fld[@Name='DtId']"), "Val", 0);
                    fldId = Pubfunc.getNodeAttr(recNode.SelectSingleNode("Fld[@Name='FldId']"), "Val", 0);

                    if (dtId == 0 || fldId == 0)
                    {
                        continue;
                    }

                    if (Pubfunc.f_itemExists(dtId.ToString(), dtIds, ","))
                    {
                        continue;
                    }

                    // True when the field id was not in the before-state snapshot, meaning the
                    // column is new to this database.
                    bool fldExists = !dtFlds.ContainsId(fldId);

                    if (dts.ContainsKey(dtId))
                    {
                        t0 = dts[dtId];
                    }
                    else
                    {
                        t0 = tabRepo.GetOne(dtId);
                        if (t0 == null)
                        {
                            continue;
                        }
                        dts.Add(dtId, t0);
                    }

                    if (!t0.Created)
                    {
                        continue;
                    }

                    // 已删除的表的列不处理
                    if (t0.DsId != 0)
                    {
                        continue;
                    }

                    // f0 is the imported definition and f1 the before-state one. For a new field,
                    // the branch below continues before f1 is used.
                    ESDBField f0 = t0.Fields.ItemById(fldId);
                    ESDBField f1 = dtFlds.ItemById(f0.Id);

                    // New non-virtual column: it is added to the table and to both companions,
                    // with identity columns typed int in the companions.
                    if (fldExists)
                    {
                        // 添加列

                        if (!f0.IsVirtual)
                        {
                            DBHelper.AddFld(conn, t0.Name, f0.Name, f0.InnerType);
                            DBHelper.AddFld(conn, t0.Name + "_bak", f0.Name,
                                f0.IsIdentity ? "int" : f0.InnerType);
                            DBHelper.AddFld(conn, t0.Name + "_wi", f0.Name,
                                f0.IsIdentity ? "int" : f0.InnerType);
                        }
                        continue;
                    }

                    // 没有添加到表中的列更改类型，名字等等
                    if (!f1.IsVirtual && f0.IsVirtual)
                    {
                        // A column that became virtual is dropped from all three tables. One that
                        // stopped being virtual is added below and then checked for changes like
                        // any other column.
                        DBHelper.DropFld(conn, t0.Name, f1.Name);
                        DBHelper.DropFld(conn, t0.Name + "_bak", f1.Name);
                        DBHelper.DropFld(conn, t0.Name + "_wi", f1.Name);

                        continue;
                    }

                    if (f1.IsVirtual && !f0.IsVirtual)
                    {
                        DBHelper.AddFld(conn, t0.Name, f0.Name, f0.InnerType);
                        DBHelper.AddFld(conn, t0.Name + "_bak", f0.Name,
                            f0.IsIdentity ? "int" : f0.InnerType);
                        DBHelper.AddFld(conn, t0.Name + "_wi", f0.Name,
                            f0.IsIdentity ? "int" : f0.InnerType);
                    }

                    // 名称，类型是否改变
                    bool changed = f0.Name != f1.Name
                                   || f0.InnerType != f1.InnerType
                                   || f0.IsPk != f1.IsPk;

                    // A change of name, type or key flag alters non-identity columns with
                    // ModifyFldType, and the main table keeps key columns NOT NULL. Identity
                    // columns are only renamed, and only when their type is unchanged. Example: f1
                    // 'Amt' and f0 'Amount' of the same type call ModifyFldType with old name Amt
                    // and new name Amount.
                    if (changed && !f0.IsVirtual)
                    {
                        if (!f0.IsIdentity)
                        {
                            DBHelper.ModifyFldType(conn, f0.DtName, f1.Name, f0.Name,
                                f0.InnerType, (f0.NotNull || f0.IsPk));

                            DBHelper.ModifyFldType(conn, f0.DtName + "_wi", f1.Name, f0.Name,
                                f0.InnerType, f0.NotNull);

                            DBHelper.ModifyFldType(conn, f0.DtName + "_bak", f1.Name, f0.Name,
                                f0.InnerType, f0.NotNull);
                        }

                        if (f0.IsIdentity
                            && f0.InnerType == f1.InnerType
                        )
                        {
                            DBHelper.ModifyFldName(conn, f0.DtName, f1.Name, f0.Name);

                            DBHelper.ModifyFldName(conn, f0.DtName + "_wi", f1.Name, f0.Name);

                            DBHelper.ModifyFldName(conn, f0.DtName + "_bak", f1.Name, f0.Name);
                        }
                    }
                }

                // 修改主键
                RefreshPks(conn, dts, dtFlds);
            }
        }

        /// <summary>
        /// Rebuilds the primary key of each created table touched by the column pass when its key
        /// changed. pkFlds lists the current non-virtual key columns. changed is set when a key
        /// column is new, or when either definition marks a column as key without both marking it
        /// key with the same type. Example: Code was not a key and now is, so the key is dropped
        /// and recreated as 'pk_' plus the table id over every key column. If no key column
        /// remains, the old key is only dropped.
        /// </summary>
        private void RefreshPks(IDBAccessor conn, Dictionary<int, ESDBTable> dts, ESDBFields dtFlds)
        {
            string pkFlds = "";
            bool changed;
            ESDBTable t;
            foreach (int tId in dts.Keys)
            {
                t = dts[tId];
                if (!t.Created)
                {
                    continue;
                }

                changed = false;
                pkFlds = "";

                foreach (ESDBField f0 in t.Fields)
                {
                    if (f0.IsVirtual)
                    {
                        continue;
                    }

                    if (f0.IsPk)
                    {
                        Pubfunc.f_appItemToList(f0.Name, ref pkFlds, ",");
                    }

                    if (!dtFlds.ContainsId(f0.Id)
                    )
                    {
                        if (f0.IsPk)
                        {
                            changed = true;
                        }
                    }
                    else if (dtFlds.ItemById(f0.Id).IsPk
                             || f0.IsPk
                    )
                    {
                        if (!(dtFlds.ItemById(f0.Id).IsPk && f0.IsPk
                              && dtFlds.ItemById(f0.Id).InnerType == f0.InnerType))
                        {
                            changed = true;
                        }
                    }
                }

                if (changed)
                {
                    DBHelper.DropPk(conn, t.Name);
                }

                if (changed && !string.IsNullOrEmpty(pkFlds))
                {
                    DBHelper.CreatePk(conn, t.Name, "pk_" + t.Id, pkFlds);
                }
            }
        }
        #endregion
    }
}
