/*
 * Keeps a queue of pending sync operations in ES_SyncQueue and moves rows into the
 * ES_SyncQueue_bak copy once they are handled. It also carries those operations between servers as
 * XML files on a remote distribution share. On export, ExportDataTab reads the WaitExport rows and
 * buckets them by SubServerId. For each bucket it builds one XML document from Rec nodes, adding
 * table data plus picture and link files where the operation needs them, uploads the document and
 * its folder, then backs up the rows. On import, ReadSyncDataFile lists the remote folder,
 * downloads each XML file addressed to this role, and replays it through ImportRec inside a
 * transaction; ImportRec writes the rows and queues WaitImport operations, which ImportDataTab
 * later runs through cESM before backing up the handled ids. The XML document, the root node and
 * the table-definition cache are shared by both paths, and Connect or JoinTrans must run first so
 * that the helper repositories share this object's transaction.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using System.IO;
using System.Xml;
using ClESNfs;
using System.Reflection;

/// <summary>
/// 实现同步队列仓储操作
/// </summary>
public class ESSyncQueueRepo : BOSet
{
    /// <summary>
    /// Holds the shared NFS command object taken from NFSCmd.g_oNFSCmd by InitNfs; it stays unset
    /// until InitNfs runs, so every remote upload, download, listing or delete below is preceded by
    /// an InitNfs call.
    /// </summary>
    private NFS_Cmd nfs;
    /// <summary>
    /// Export rebuilds this one document per subscriber bucket through ResetXml, while import
    /// overwrites it first with the remote directory listing and then with each downloaded file.
    /// </summary>
    private XmlDocument xmlDoc = new XmlDocument();
    /// <summary>
    /// The constructor creates this element without attaching it; ResetXml attaches a fresh one,
    /// and import repoints it at the loaded file's Root, so CreateRecNode always appends to
    /// whatever document is current.
    /// </summary>
    private XmlElement rootNode;
    private ESRtTableRepo rtTableRepo = new ESRtTableRepo();
    /// <summary>
    /// Table definitions keyed by RtId, filled by GetRtTables and never cleared, so each template's
    /// tables are read at most once per repository instance.
    /// </summary>
    private Dictionary<string, ESRtTables> rtTablesCache = new Dictionary<string, ESRtTables>();
    /// <summary>
    /// Used on export to copy picture and link files into the local PicLink folder, and on import
    /// to store downloaded files against a case.
    /// </summary>
    private ESCasePic casePic = new ESCasePic();
    private cRepCaseRepo repCaseRepo = new cRepCaseRepo();

    /// <summary>
    /// 构造函数
    /// </summary>
    public ESSyncQueueRepo()
    {
        // Registers the table layout before anything else can touch MainTable; the root element
        // made here is only attached to xmlDoc when ResetXml runs.
        Init_();
        rootNode = xmlDoc.CreateElement("Root");
    }

    #region 重载
    /// <summary>
    /// Declared with new rather than override, so a call made through a BOSet-typed reference runs
    /// the base Connect and the helper repositories are not joined.
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        // Joins the helpers after the base connect so that the table-definition lookups and case
        // file operations run on this object's connection and transaction.
        rtTableRepo.JoinTrans(this);
        casePic.JoinTrans(this);
        repCaseRepo.JoinTrans(this);
    }

    /// <summary>
    /// Same joining as Connect, for when this repository is enlisted in another operator's
    /// transaction; it is also hidden with new rather than overridden.
    /// </summary>
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        rtTableRepo.JoinTrans(this);
        casePic.JoinTrans(this);
        repCaseRepo.JoinTrans(this);
    }
    #endregion

    #region 工具

    /// <summary>
    /// Fetches the process-wide NFS command for the current connection state and keeps a reference
    /// to it in nfs.
    /// </summary>
    private void InitNfs()
    {
        NFSCmd.GetNFSCmd(m_oConnState);
        nfs = NFSCmd.g_oNFSCmd;
    }
    /// <summary>
    /// 初始化哪些要对外展示的属性信息
    /// </summary>
    protected override void Init_()
    {
        // ES_SyncQueue holds thirteen columns: string ids capped at 50, BackData at 2000 and
        // NextWfts at 200. QueueId alone carries the extra true flag.
        SetMainTable("ES_SyncQueue", "", "", "", "", "");
        AddFldInMain("QueueId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("SubServerId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Type", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Op", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("DB", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("RtId", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("RcId", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("WiId", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInMain("WftId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("BackData", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);
        AddFldInMain("NextWfts", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("UndoNext", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CreateBySubServerNo", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        // The backup table repeats the main columns in the same order and sizes, which the
        // insert-select statements in ToBak and ToBakByIds rely on to copy rows column by column.
        AddSubTable("ES_SyncQueue_bak");
        AddFldInSub("ES_SyncQueue_bak", "QueueId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_SyncQueue_bak", "SubServerId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_SyncQueue_bak", "Type", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_SyncQueue_bak", "Op", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_SyncQueue_bak", "DB", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_SyncQueue_bak", "RtId", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_SyncQueue_bak", "RcId", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_SyncQueue_bak", "WiId", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub("ES_SyncQueue_bak", "WftId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_SyncQueue_bak", "BackData", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);
        AddFldInSub("ES_SyncQueue_bak", "NextWfts", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInSub("ES_SyncQueue_bak", "UndoNext", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_SyncQueue_bak", "CreateBySubServerNo", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
    }

    /// <summary>
    /// Left empty because queue rows are mapped by hand through ReadQueue and WriteQueue rather
    /// than through the BO hooks.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Copies row number row of the currently loaded MainTable into queue, casting the stored
    /// integers for Type and Op to their enums; GetList calls it once per loaded record.
    /// </summary>
    private void ReadQueue(ref ESSyncQueue queue, int row = 0)
    {
        queue.QueueId = MainTable.GetFldValue<int>("QueueId", row);
        queue.SubServerId = MainTable.GetFldValue<int>("SubServerId", row);
        queue.Type = MainTable.GetFldValue<CESEnum_SyncQueueType>("Type", row);
        queue.Op = MainTable.GetFldValue<CESEnum_SyncQueueOp>("Op", row);
        queue.DB = MainTable.GetFldValue<string>("DB", row);
        queue.RtId = MainTable.GetFldValue<string>("RtId", row);
        queue.RcId = MainTable.GetFldValue<string>("RcId", row);
        queue.WiId = MainTable.GetFldValue<string>("WiId", row);
        queue.WftId = MainTable.GetFldValue<int>("WftId", row);
        queue.BackData = MainTable.GetFldValue<string>("BackData", row);
        queue.NextWfts = MainTable.GetFldValue<string>("NextWfts", row);
        // Only a stored 1 becomes true; 0 or any other number, such as 2, reads back as false.
        queue.UndoNext = MainTable.GetFldValue<int>("UndoNext", row) == 1 ? true : false;//数据库中储存是INT
        queue.CreateBySubServerNo = MainTable.GetFldValue<string>("CreateBySubServerNo", row);
    }

    /// <summary>
    /// Writes queue into row number row of MainTable; Add passes consecutive rows 0, 1, 2 and so on
    /// so that one Add() call can insert the whole batch.
    /// </summary>
    private void WriteQueue(ESSyncQueue queue, int row = 0)
    {
        MainTable.SetFldValue("QueueId", queue.QueueId, queue.QueueId, row);
        MainTable.SetFldValue("SubServerId", queue.SubServerId, row);
        MainTable.SetFldValue("Type", (int)queue.Type, row);
        MainTable.SetFldValue("Op", (int)queue.Op, row);
        MainTable.SetFldValue("DB", queue.DB, row);
        MainTable.SetFldValue("RtId", queue.RtId, row);
        MainTable.SetFldValue("RcId", queue.RcId, row);
        MainTable.SetFldValue("WiId", queue.WiId, row);
        MainTable.SetFldValue("WftId", queue.WftId, row);
        MainTable.SetFldValue("BackData", queue.BackData, row);
        MainTable.SetFldValue("NextWfts", queue.NextWfts, row);
        // Mirrors ReadQueue, storing true as 1 and false as 0.
        MainTable.SetFldValue("UndoNext", queue.UndoNext ? 1 : 0, row);//数据库中储存是INT
        MainTable.SetFldValue("CreateBySubServerNo", queue.CreateBySubServerNo, row);
    }

    /// <summary>
    /// 备份队列数据
    /// </summary>
    /// <param name="db">数据库名称</param>
    /// <param name="type">队列类型</param>
    public bool ToBak(string db, CESEnum_SyncQueueType type)
    {
        // Copies every queue row whose DB and Type both match into the backup table, deletes the
        // same rows, then commits dba. The delete only runs after the copy succeeded, so a failed
        // copy leaves the rows in place. Any failure sets the error from dba and returns false. No
        // transaction is begun here, so whatever dba has open at that point is committed together
        // with these two statements.
        try
        {
            string sql = "insert into ES_SyncQueue_bak";
            sql += "(QueueId,SubServerId,Type,Op,DB,RtId,RcId,WiId,WftId,BackData,NextWfts,UndoNext,CreateBySubServerNo)";
            sql += " select";
            sql += " QueueId,SubServerId,Type,Op,DB,RtId,RcId,WiId,WftId,BackData,NextWfts,UndoNext,CreateBySubServerNo";
            sql += " From ES_SyncQueue";
            // The two ? markers are bound by position, so parameter 0 must stay DB and parameter 1
            // must stay Type.
            sql += " where DB=? and Type=?";
            cESParams pList = new cESParams();
            pList.SetText(0, "DB", db);
            pList.SetInt(1, "Type", (int)type);
            if (!dba.ExecSql(ref sql, pList))
            {
                this.SetErr(dba.errDescription, dba.errNumber);
                return false;
            }
            // Reuses the same parameter list so that the delete removes exactly the rows that were
            // just copied.
            sql = "delete from ES_SyncQueue where DB=? and Type=?";
            if (!dba.ExecSql(ref sql, pList))
            {
                this.SetErr(dba.errDescription, dba.errNumber);
                return false;
            }
            // The commit result becomes the return value, with dba's error recorded when it fails.
            bool isSucSave = dba.CommitTrans();
            if (!isSucSave)
            {
                this.SetErr(dba.errDescription, dba.errNumber);
            }
            return isSucSave;
        }
        catch (System.Exception e)
        {
            this.SetErr(e);
            return false;
        }
    }

    /// <summary>
    /// 备份队列数据（根据队列ID）
    /// </summary>
    /// <param name="queueIds">队列ID（多个之间以逗号隔开）</param>
    private bool ToBakByIds(string queueIds)
    {
        // An empty id list returns success at once; ImportDataTab calls this in its finally block
        // even when no queue item was handled.
        if (string.IsNullOrEmpty(queueIds))
        {
            return true;
        }
        try
        {
            string sql = "insert into ES_SyncQueue_bak";
            sql += "(QueueId,SubServerId,Type,Op,DB,RtId,RcId,WiId,WftId,BackData,NextWfts,UndoNext,CreateBySubServerNo)";
            sql += " select";
            sql += " QueueId,SubServerId,Type,Op,DB,RtId,RcId,WiId,WftId,BackData,NextWfts,UndoNext,CreateBySubServerNo";
            sql += " From ES_SyncQueue";
            sql += " where {0}";
            string where = "";
            // Each comma-separated id becomes a QueueId=<id> term joined through f_appItemToList
            // with " or ", so "5,9" yields the terms QueueId=5 and QueueId=9 in one where clause.
            string[] ids = queueIds.Split(',');
            for (int idx = 0; idx < ids.Length; idx++)
            {
                Pubfunc.f_appItemToList("QueueId=" + ids[idx], ref where, " or ");
            }
            // The where text is placed into the {0} slot, and the same text is reused for the
            // delete, so both statements cover the same ids.
            sql = string.Format(sql, where);
            if (!dba.ExecSql(ref sql))
            {
                this.SetErr(dba.errDescription, dba.errNumber);
                return false;
            }
            sql = "delete from ES_SyncQueue where {0}";
            sql = string.Format(sql, where);
            if (!dba.ExecSql(ref sql))
            {
                this.SetErr(dba.errDescription, dba.errNumber);
                return false;
            }
            // Commits whatever transaction dba holds, as ToBak does, and reports dba's error on
            // failure.
            bool isSucSave = dba.CommitTrans();
            if (!isSucSave)
            {
                this.SetErr(dba.errDescription, dba.errNumber);
            }
            return isSucSave;
        }
        catch (System.Exception e)
        {
            this.SetErr(e);
            return false;
        }
    }
    #endregion

    #region 仓储操作

    /// <summary>
    /// 删除未备份的队列数据
    /// </summary>
    public bool Delete(CESEnum_SyncQueueType type)
    {
        // Removes every main-table row of the given type, whatever its DB. The begun flag records
        // whether BeginTrans opened a transaction in this call, so the CommitTrans and EndTrans
        // calls below act on that transaction only.
        bool begun = false;
        try
        {
            ClearFilter();
            MainTable.SetFilter("Type", (int)type);
            BeginTrans(ref begun);
            // Calls the inherited parameterless Delete, which applies the Type filter set just
            // above.
            if (!Delete())
            {
                this.SetErr(MainTable.ErrInfo);
                return false;
            }
            if (!CommitTrans(ref begun))
            {
                return false;
            }
            return true;
        }
        catch (System.Exception e)
        {
            SetErr("Error in ESSyncQueueRepo.Delete:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            // Runs on success, failure and exception alike, so a transaction this call opened is
            // always ended.
            EndTrans(begun);
        }
    }

    /// <summary>
    /// 获取队列数据
    /// </summary>
    /// <param name="type">队列数据</param>
    public ESSyncQueues GetList(CESEnum_SyncQueueType type)
    {
        // Returns null when the load fails, with the error set, and an empty collection when
        // nothing matches. Rows are sorted by SubServerId and then QueueId, so ExportDataTab sees
        // each subscriber's items in queue order and ImportDataTab handles them in that order too.
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Type", (int)type);
            if (!MainTable.GetList(true, "", "SubServerId,QueueId"))
            {
                this.SetErr(MainTable.ErrInfo);
                return null;
            }
            ESSyncQueues queues = new ESSyncQueues();
            ESSyncQueue m;
            int i;
            for (i = 0; i < MainTable.RecordNum; i++)
            {
                m = new ESSyncQueue();
                ReadQueue(ref m, i);
                // Items are keyed by the QueueId text, and that id is also passed as the item's
                // numeric id.
                queues.Add(m.QueueId.ToString(), m, m.QueueId);
            }
            return queues;
        }
        catch (System.Exception e)
        {
            SetErr("Error in ESSyncQueueRepo.GetList:" + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 新增导入导出队列
    /// </summary>
    public void Add(ESSyncQueues l)
    {
        // Reserves one block of count ids in a single GetSysId call and hands them out in order,
        // overwriting any QueueId already set. For example, with three items and a first id of
        // 100, they get 100, 101 and 102 in rows 0, 1 and 2.
        int i = 0;
        int count = l.Count;
        int SysId = 0;
        // With an empty list no ids are reserved, but Add() below is still called.
        if (count > 0)
        {
            SysId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdQueueId, count);
            foreach (ESSyncQueue ac in l)
            {
                ac.QueueId = SysId;
                WriteQueue(ac, i);
                SysId++;
                i++;
            }
        }
        // A failed insert is reported through ThrowError rather than a return value.
        if (!Add())
        {
            this.ThrowError(MainTable.ErrInfo);
        }
    }

    /// <summary>
    /// 新增导入导出队列
    /// </summary>
    /// <param name="queue">队列数据</param>
    private void AddQueue(ESSyncQueue queue)
    {
        // Keeps an id the caller already set and reserves a fresh one only when QueueId is 0,
        // which is the case for the new items built in ImportRec.
        if (queue.QueueId == 0)
        {
            queue.QueueId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdQueueId, 1);
        }
        // Always writes row 0, so each call inserts exactly one queue row.
        WriteQueue(queue);
        if (!Add())
        {
            this.ThrowError(MainTable.ErrInfo);
        }
    }

    #endregion

    #region 导出数据

    /// <summary>
    /// RemoveAll drops the previous root as well, so each bucket's file starts from an empty Root
    /// with no Rec nodes left from the bucket before.
    /// </summary>
    private void ResetXml()
    {
        this.xmlDoc.RemoveAll();
        this.rootNode = xmlDoc.CreateElement("Root");
        xmlDoc.AppendChild(rootNode);
    }

    /// <summary>
    /// 导出队列数据
    /// </summary>
    public bool ExportDataTab(ESSyncSetting s)
    {
        // Exports the WaitExport queue as one XML file per subscriber bucket, uploads each file
        // with its folder of pictures and links, then moves the exported rows into the backup
        // table. Any exception, including an upload failure, is caught below and returns false
        // before ToBak runs, so the rows stay queued, while files already uploaded for earlier
        // buckets stay on the server.
        try
        {
            // A null result means GetList failed and has already set the error.
            ESSyncQueues queues = GetList(CESEnum_SyncQueueType.WaitExport);
            if (queues == null)
            {
                return false;
            }
            if (queues.Count == 0)//如果没要导入的，就不要往下做了
            {
                return true;
            }
            // Both branches add the item to the bucket for its own SubServerId, since in the first
            // branch subServerIdt equals it. The dictionary ends up with one bucket per distinct
            // SubServerId, each in GetList's QueueId order.
            int subServerIdt = 0;
            Dictionary<int, ESSyncQueues> d = new Dictionary<int, ESSyncQueues>();
            foreach (ESSyncQueue j in queues)
            {
                if (subServerIdt == j.SubServerId)
                {
                    if (!d.ContainsKey(subServerIdt))
                    {
                        d.Add(subServerIdt, new ESSyncQueues());
                    }
                    d[subServerIdt].Add(j.QueueId.ToString(), j, j.QueueId);
                }
                else
                {
                    if (!d.ContainsKey(j.SubServerId))
                    {
                        d.Add(j.SubServerId, new ESSyncQueues());
                    }
                    d[j.SubServerId].Add(j.QueueId.ToString(), j, j.QueueId);
                }
                subServerIdt = j.SubServerId;
            }
            InitNfs();
            string fileName, localFile, mainFolderName, remoteFile, dataFilePicFolderName;
            string publisher = "";
            foreach (int subServerId in d.Keys)
            {
                // Each bucket gets its own fresh document, so a file only carries that
                // subscriber's records.
                ResetXml();
                // Clears any PicLink folder left from earlier, so the folder uploaded for this
                // bucket only holds files fetched by this bucket's AppendDataNodes calls.
                dataFilePicFolderName = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, "PicLink");
                if (Directory.Exists(dataFilePicFolderName))
                {
                    Directory.Delete(dataFilePicFolderName, true);
                }
                queues = d[subServerId];
                foreach (ESSyncQueue item in queues)
                {
                    var inPut = CreateRecNode(item.QueueId, item.SubServerId, item.Op, item.DB, item.CreateBySubServerNo);
                    // Add, Upd, FstDo, Do and Bak carry data attributes, with table data added for
                    // all but Bak. Del carries the template and case ids, Undo and Repear carry
                    // the work item and flag, and DelProc and StopProc carry only the case id. Any
                    // other op leaves a Rec with just the five base attributes.
                    switch (item.Op)
                    {
                        case CESEnum_SyncQueueOp.Add:
                        case CESEnum_SyncQueueOp.Upd:
                        case CESEnum_SyncQueueOp.FstDo:
                        case CESEnum_SyncQueueOp.Do:
                        case CESEnum_SyncQueueOp.Bak:
                            AppendDataNodes(inPut, item);
                            break;
                        case CESEnum_SyncQueueOp.Del:
                            SetDelAttrs(inPut, item.RtId, item.RcId);
                            break;
                        case CESEnum_SyncQueueOp.Undo:
                        case CESEnum_SyncQueueOp.Repear:
                            SetUndoAttrs(inPut, item.WiId, item.UndoNext);
                            break;
                        case CESEnum_SyncQueueOp.DelProc:
                        case CESEnum_SyncQueueOp.StopProc:
                            SetProcAttrs(inPut, item.RcId);
                            break;
                    }
                }
                // A publisher names the file after the target subscriber's number and skips,
                // without writing a file, any bucket whose SubServerId is not configured. A
                // subscriber always uses its own number.
                if (s.SyncRole == CESEnum_SyncRole.Publisher)
                {
                    if (s.SubServers.ContainsId(subServerId))
                    {
                        publisher = s.SubServers.ItemById(subServerId).SubServerNo;//字符串，让发布者知道是给哪个订阅者的
                    }
                    else
                    {
                        continue;//发布者，一般订阅者都是单独配置的，所以一般就是只配置一个订阅者
                    }
                }
                else
                {
                    publisher = s.SubServerNo;
                }
                // Builds the base name as role, number and timestamp joined by underscores, for
                // example "publisher_A1_" followed by GetTimeStamp's text. ReadSyncDataFile
                // matches on the "publisher" text and the "publisher_<number>_" prefix, so this
                // layout is the contract between the two sides.
                mainFolderName = (s.SyncRole == CESEnum_SyncRole.Publisher ? "publisher" : "subscriber") + "_" + publisher + "_" + Pubfunc.GetTimeStamp();//临时文件名不能带英文句号
                // The folder uploaded below must have the same base name, because the importer
                // finds it by removing ".xml" from the file name.
                fileName = mainFolderName + ".xml";//相当于用上了句号
                localFile = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, fileName);
                // Deletes any leftover file of the same name before saving.
                if (File.Exists(localFile))
                {
                    File.Delete(localFile);
                }
                this.xmlDoc.Save(localFile);//保存文件
                remoteFile = string.Format("{0}\\{1}\\{2}\\{3}", s.DistServer.RootPath, "AppData", s.DB, fileName);
                int seqNo = 0;
                // On failure the local file is removed and the error is raised with message 43700
                // and the NFS description; the outer catch then returns false before any backup
                // happens.
                if (!nfs.Upload(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, localFile, remoteFile, false, ref seqNo))
                {
                    if (File.Exists(localFile))
                    {
                        File.Delete(localFile);
                    }
                    ThrowError(GetErrMsg(43700) + ": " + nfs.ErrDesc);
                }
                // The local copy is not needed once the upload has succeeded.
                if (File.Exists(localFile))
                {
                    File.Delete(localFile);
                }
                //上传文件
                dataFilePicFolderName = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, "PicLink");//服务器文件路径同档案文件和图片链接在同一个文件夹下。
                // PicLink only exists if AppendDataNodes fetched files. It is renamed to the
                // file's base name and uploaded into the same AppData\<DB> directory, so the
                // folder sits beside its XML file.
                if (Directory.Exists(dataFilePicFolderName))
                {
                    Directory.Move(dataFilePicFolderName, Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, mainFolderName));
                    dataFilePicFolderName = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, mainFolderName);
                    remoteFile = string.Format("{0}\\{1}\\{2}", s.DistServer.RootPath, "AppData", s.DB);
                    if (!nfs.UploadFolder(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, dataFilePicFolderName, remoteFile, false, 0, ref seqNo))
                    {
                        if (Directory.Exists(dataFilePicFolderName))
                        {
                            Directory.Delete(dataFilePicFolderName, true);
                        }
                        ThrowError(GetErrMsg(43700) + ": " + nfs.ErrDesc);
                    }
                    if (Directory.Exists(dataFilePicFolderName))
                    {
                        Directory.Delete(dataFilePicFolderName, true);
                    }
                }
            }
            // Backs up and deletes all WaitExport rows for s.DB and commits; a failure here
            // returns false after the files have already been uploaded.
            if (!ToBak(s.DB, CESEnum_SyncQueueType.WaitExport))//队列数据备份，并删除
            {
                return false;
            }
            return true;
        }
        catch (System.Exception e)
        {
            this.SetErr(e);
            return false;
        }
    }

    /// <summary>
    /// Returns the table definitions for rtId from the cache, or loads them through rtTableRepo and
    /// caches them. A null load is reported through ThrowError using rtTableRepo's error.
    /// </summary>
    private ESRtTables GetRtTables(string rtId)
    {
        ESRtTables rtTab;
        if (!rtTablesCache.ContainsKey(rtId))
        {
            rtTab = rtTableRepo.GetRtTablesOnRt(rtId);
            if (rtTab == null)
            {
                this.ThrowError(this.rtTableRepo.ErrInfo);
            }
            rtTablesCache.Add(rtId, rtTab);
        }
        else
        {
            rtTab = rtTablesCache[rtId];
        }
        return rtTab;
    }

    /// <summary>
    /// Every Rec, whatever its op, carries these five attributes; Op is written as its integer
    /// value, which ImportRec casts back.
    /// </summary>
    private XmlElement CreateRecNode(int queueId, int subServerId, CESEnum_SyncQueueOp op, string db, string createBySubServerNo)
    {
        var inPut = this.AddNode(rootNode, "Rec", null);
        inPut.SetAttribute("QueueId", queueId.ToString());
        inPut.SetAttribute("SubServerId", subServerId.ToString());
        inPut.SetAttribute("Op", ((int)op).ToString());
        inPut.SetAttribute("DB", db);
        inPut.SetAttribute("CreateBySubServerNo", createBySubServerNo);
        return inPut;
    }

    /// <summary>
    /// Writes the queue fields as attributes on the record. For every op except Bak it then adds a
    /// DataTables element, with one child per template table, followed by ES_RepCase, ES_WorkItem
    /// and ES_WiTodo_Done (only when there is a work item), ES_CasePic and ES_CaseLink. Each child
    /// holds the matching rows as Data elements. Picture and link numbers found in the rows are
    /// fetched into PicLink and listed under a Files element.
    /// </summary>
    private void AppendDataNodes(XmlElement recNode, ESSyncQueue queue)
    {
        // Resolves the template's tables before any attribute is written, so a lookup failure
        // stops the record early.
        ESRtTables rtTab = GetRtTables(queue.RtId);
        recNode.SetAttribute("RtId", queue.RtId);
        recNode.SetAttribute("RcId", queue.RcId);
        recNode.SetAttribute("WiId", queue.WiId);
        recNode.SetAttribute("WftId", queue.WftId.ToString());
        recNode.SetAttribute("BackData", queue.BackData);
        recNode.SetAttribute("NextWfts", queue.NextWfts);
        recNode.SetAttribute("UndoNext", queue.UndoNext ? "1" : "0");//数据库中储存是INT
        // A Bak record needs only its attributes; ImportRec writes no table data for Bak.
        if (queue.Op == CESEnum_SyncQueueOp.Bak)
        {
            return;
        }
        XmlElement dataTables = AddNode(recNode, "DataTables");
        // With a work item the per-item copies of the form tables are read, and rows are filtered
        // by both case and work item.
        bool hasWi = !string.IsNullOrEmpty(queue.WiId);
        string tabName;
        cESParams p = new cESParams();
        string sql;
        IESRecordset rs;
        object val;
        XmlElement ele, dataNode;
        string pics = "";
        string links = "";//要打包的图片和链接编号
        CESEnum_BaseType bType;
        ESDataTypes dType;
        int curInt = 0;
        Dictionary<string, string> tabDic, fldDic;
        foreach (ESRtTable tb in rtTab)
        {
            tabName = tb.Name;
            // For example, table T1 becomes T1_wi.
            if (hasWi)
            {
                tabName += "_wi";
            }
            tabDic = new Dictionary<string, string>();
            tabDic.Add("style", ((int)tb.Style).ToString());
            // The table's Style is stored as an integer attribute on its element.
            ele = AddNode(dataTables, tabName, tabDic);
            p = new cESParams();
            sql = "select * from " + tabName + " where ExcelServerRcId=?";
            p.SetText(0, "ExcelServerRcId", queue.RcId);
            if (hasWi)
            {
                sql += " and ExcelServerWiId=?";
                p.SetText(1, "ExcelServerWiId", queue.WiId);
            }
            // The using block disposes each recordset once its rows are written.
            using (rs = dba.ExecQuery(sql, p))
            {
                while (!rs.eof)
                {
                    dataNode = AddNode(ele, "Data");
                    for (curInt = 0; curInt < rs.fieldCount; curInt++)
                    {
                        string fldName = rs.get_fieldName(curInt);
                        dType = (ESDataTypes)rs.get_fieldType(curInt);
                        val = rs.get_fields(curInt, Type.Missing);
                        // Null column values are exported as empty strings, so the importer cannot
                        // tell a null from an empty value.
                        if (val == null)
                        {
                            val = "";
                        }
                        // Columns known to the template take their base type from the definition;
                        // any other column, such as a system column, derives it from its database
                        // type.
                        if (tb.Fields.ContainsKey(fldName))
                        {
                            bType = tb.Fields[fldName].BaseType;
                            // Only non-empty picture and link values are collected, and each one
                            // is appended to pics or links for fetching below.
                            if (tb.Fields.ContainsKey(fldName) && (!string.IsNullOrEmpty(val.ToString())))
                            {
                                if (tb.Fields[fldName].BaseType == CESEnum_BaseType.esBaseTypePic)
                                {
                                    Pubfunc.f_appItemToList(val.ToString(), ref pics);
                                }
                                else if (tb.Fields[fldName].BaseType == CESEnum_BaseType.esBaseTypeLink)
                                {
                                    Pubfunc.f_appItemToList(val.ToString(), ref links);
                                }
                            }
                        }
                        else
                        {
                            bType = DBHelper.DataType2BaseType(dType);
                        }
                        // Each column becomes an element named after the column, carrying val,
                        // baseType and dataTypes; ImportRec rebuilds the row from val and
                        // dataTypes.
                        fldDic = new Dictionary<string, string>();
                        fldDic.Add("val", val.ToString());
                        fldDic.Add("baseType", ((int)bType).ToString());
                        fldDic.Add("dataTypes", ((int)dType).ToString());
                        AddNode(dataNode, fldName, fldDic);
                    }
                    rs.MoveNext();
                }
            }
        }
        // This element is added even when no rows match, and ImportRec deletes the target rows for
        // every table element it finds, so an empty section still clears that case's rows on the
        // importing side.
        ele = AddNode(dataTables, "ES_RepCase");
        p = new cESParams();
        sql = "select * from ES_RepCase where RcId=?";
        p.SetText(0, "RcId", queue.RcId);
        using (rs = dba.ExecQuery(sql, p))
        {
            while (!rs.eof)
            {
                dataNode = AddNode(ele, "Data");
                for (curInt = 0; curInt < rs.fieldCount; curInt++)
                {
                    val = rs.get_fields(curInt, Type.Missing);
                    if (val == null)
                    {
                        val = "";
                    }
                    string fldName = rs.get_fieldName(curInt);
                    dType = (ESDataTypes)rs.get_fieldType(curInt);
                    bType = DBHelper.DataType2BaseType(dType);
                    fldDic = new Dictionary<string, string>();
                    fldDic.Add("val", val.ToString());
                    fldDic.Add("baseType", ((int)bType).ToString());
                    fldDic.Add("dataTypes", ((int)dType).ToString());
                    AddNode(dataNode, fldName, fldDic);
                }
                rs.MoveNext();
            }
        }
        // The work-item tables are only exported when the record has a work item, matching by
        // WiId.
        if (hasWi)
        {
            ele = AddNode(dataTables, "ES_WorkItem");
            p = new cESParams();
            sql = "select * from ES_WorkItem where WiId=?";
            p.SetText(0, "WiId", queue.WiId);
            using (rs = dba.ExecQuery(sql, p))
            {
                while (!rs.eof)
                {
                    dataNode = AddNode(ele, "Data");
                    for (curInt = 0; curInt < rs.fieldCount; curInt++)
                    {
                        val = rs.get_fields(curInt, Type.Missing);
                        if (val == null)
                        {
                            val = "";
                        }
                        string fldName = rs.get_fieldName(curInt);
                        dType = (ESDataTypes)rs.get_fieldType(curInt);
                        bType = DBHelper.DataType2BaseType(dType);
                        fldDic = new Dictionary<string, string>();
                        fldDic.Add("val", val.ToString());
                        fldDic.Add("baseType", ((int)bType).ToString());
                        fldDic.Add("dataTypes", ((int)dType).ToString());
                        AddNode(dataNode, fldName, fldDic);
                    }
                    rs.MoveNext();
                }
            }
            // ImportRec inserts these rows without deleting existing ones first.
            ele = AddNode(dataTables, "ES_WiTodo_Done");
            p = new cESParams();
            sql = "select * from ES_WiTodo_Done where WiId=?";
            p.SetText(0, "WiId", queue.WiId);
            using (rs = dba.ExecQuery(sql, p))
            {
                while (!rs.eof)
                {
                    dataNode = AddNode(ele, "Data");
                    for (curInt = 0; curInt < rs.fieldCount; curInt++)
                    {
                        val = rs.get_fields(curInt, Type.Missing);
                        if (val == null)
                        {
                            val = "";
                        }
                        string fldName = rs.get_fieldName(curInt);
                        dType = (ESDataTypes)rs.get_fieldType(curInt);
                        bType = DBHelper.DataType2BaseType(dType);
                        fldDic = new Dictionary<string, string>();
                        fldDic.Add("val", val.ToString());
                        fldDic.Add("baseType", ((int)bType).ToString());
                        fldDic.Add("dataTypes", ((int)dType).ToString());
                        AddNode(dataNode, fldName, fldDic);
                    }
                    rs.MoveNext();
                }
            }
        }
        // ImportRec reads PicNo and SaveInto from these rows to attach the downloaded picture
        // files.
        ele = AddNode(dataTables, "ES_CasePic");
        p = new cESParams();
        sql = "select * from ES_CasePic where RcId=?";
        p.SetText(0, "RcId", queue.RcId);
        using (rs = dba.ExecQuery(sql, p))
        {
            while (!rs.eof)
            {
                dataNode = AddNode(ele, "Data");
                for (curInt = 0; curInt < rs.fieldCount; curInt++)
                {
                    val = rs.get_fields(curInt, Type.Missing);
                    if (val == null)
                    {
                        val = "";
                    }
                    string fldName = rs.get_fieldName(curInt);
                    dType = (ESDataTypes)rs.get_fieldType(curInt);
                    bType = DBHelper.DataType2BaseType(dType);
                    fldDic = new Dictionary<string, string>();
                    fldDic.Add("val", val.ToString());
                    fldDic.Add("baseType", ((int)bType).ToString());
                    fldDic.Add("dataTypes", ((int)dType).ToString());
                    AddNode(dataNode, fldName, fldDic);
                }
                rs.MoveNext();
            }
        }
        // Link rows are matched on import through their LinkNo column.
        ele = AddNode(dataTables, "ES_CaseLink");
        p = new cESParams();
        sql = "select * from ES_CaseLink where RcId=?";
        p.SetText(0, "RcId", queue.RcId);
        using (rs = dba.ExecQuery(sql, p))
        {
            while (!rs.eof)
            {
                dataNode = AddNode(ele, "Data");
                for (curInt = 0; curInt < rs.fieldCount; curInt++)
                {
                    val = rs.get_fields(curInt, Type.Missing);
                    if (val == null)
                    {
                        val = "";
                    }
                    string fldName = rs.get_fieldName(curInt);
                    dType = (ESDataTypes)rs.get_fieldType(curInt);
                    bType = DBHelper.DataType2BaseType(dType);
                    fldDic = new Dictionary<string, string>();
                    fldDic.Add("val", val.ToString());
                    fldDic.Add("baseType", ((int)bType).ToString());
                    fldDic.Add("dataTypes", ((int)dType).ToString());
                    AddNode(dataNode, fldName, fldDic);
                }
                rs.MoveNext();
            }
        }
        // The path gets a trailing backslash; it is the PicLink folder that ExportDataTab clears
        // before each bucket and renames after it.
        var picPath = Pubfunc.FileSpec(AppDomain.CurrentDomain.BaseDirectory, "PicLink") + "\\";
        //获取文件
        Dictionary<string, string> pStr = new Dictionary<string, string>();
        Dictionary<string, string> lStr = new Dictionary<string, string>();
        // Files are only fetched when at least one number was collected, so a record with no
        // pictures or links leaves both maps empty and adds no Files element.
        if (!string.IsNullOrEmpty(pics))
        {
            pStr = casePic.GetPicsToLocal(pics, picPath, true);
        }
        if (!string.IsNullOrEmpty(links))
        {
            lStr = casePic.GetLinksToLocal(links, picPath);
        }
        // The Files element appears only when something was fetched. Each File entry maps a number
        // to its bare file name, with picOrLink 1 for pictures and 2 for links.
        if (pStr.Count > 0 || lStr.Count > 0)
        {
            string fileName = "";
            var fileNode = AddNode(recNode, "Files");
            foreach (string no in pStr.Keys)
            {
                var fileDic = new Dictionary<string, string>();
                fileDic.Add("no", no);
                fileDic.Add("picOrLink", "1");
                // Only the bare file name is stored, because ImportRec joins it onto its own
                // download folder.
                fileDic.Add("fileName", Pubfunc.GetPureFileName(pStr[no], ref fileName));
                AddNode(fileNode, "File", fileDic);
            }
            foreach (string no in lStr.Keys)
            {
                var fileDic = new Dictionary<string, string>();
                fileDic.Add("no", no);
                fileDic.Add("picOrLink", "2");
                fileDic.Add("fileName", Pubfunc.GetPureFileName(lStr[no], ref fileName));
                AddNode(fileNode, "File", fileDic);
            }
        }
    }

    /// <summary>
    /// Del needs only the template and case ids.
    /// </summary>
    private void SetDelAttrs(XmlElement recNode, string rtId, string rcId)
    {
        recNode.SetAttribute("RtId", rtId);
        recNode.SetAttribute("RcId", rcId);
    }

    /// <summary>
    /// Used for Undo and Repear, which need the work item and the undo-next flag.
    /// </summary>
    private void SetUndoAttrs(XmlElement recNode, string wiId, bool undoNext)
    {
        recNode.SetAttribute("WiId", wiId);
        recNode.SetAttribute("UndoNext", undoNext ? "1" : "0");//数据库中储存是INT
    }

    /// <summary>
    /// DelProc and StopProc need only the case id.
    /// </summary>
    private void SetProcAttrs(XmlElement recNode, string rcId)
    {
        recNode.SetAttribute("RcId", rcId);
    }

    /// <summary>
    /// Creates the element from xmlDoc and appends it under parent, which must therefore belong to
    /// the current xmlDoc; a null attrs leaves it without attributes.
    /// </summary>
    private XmlElement AddNode(XmlElement parent, string name, Dictionary<string, string> attrs = null)
    {
        XmlElement xmlEle = this.xmlDoc.CreateElement(name);
        parent.AppendChild(xmlEle);
        if (attrs != null)
        {
            SetNodeAttrs(xmlEle, attrs);
        }
        return xmlEle;
    }

    /// <summary>
    /// Copies each pair onto node, replacing any attribute of the same name.
    /// </summary>
    private XmlElement SetNodeAttrs(XmlElement node, Dictionary<string, string> attrs)
    {
        foreach (string attrName in attrs.Keys)
        {
            node.SetAttribute(attrName, attrs[attrName]);
        }
        return node;
    }

    #endregion

    #region 导入数据

    /// <summary>
    /// 读取订阅数据以及远程文件并入库到队列
    /// </summary>
    public bool ReadSyncDataFile(ESSyncSetting s)
    {
        // Imports every remote XML file meant for this server. Each file is downloaded together
        // with its folder and replayed in its own transaction; on commit the remote file and
        // folder are deleted. A missing or empty remote directory counts as success. The first
        // failure returns false and leaves the remaining files for a later run.
        bool begun;
        int seqNo;
        string remoteOriFile, remoteFileName, localFile;
        try
        {
            // The transaction flag and sequence number are reset before the loop; BeginTrans then
            // sets the flag on each file.
            begun = false;
            seqNo = 0;
            remoteOriFile = "";
            var wkPath = AppDomain.CurrentDomain.BaseDirectory;
            // One random local name is used for every downloaded file in turn, and the per-file
            // finally block deletes it each time.
            var localFileName = s.DB + (Pubfunc.RandomNo() + ".xml");
            localFile = Pubfunc.FileSpec(wkPath, localFileName);
            InitNfs();//NFScmd赋值
            //获取远程服务器目录
            remoteFileName = string.Format("{0}\\{1}\\{2}", s.DistServer.RootPath, "AppData", s.DB);
            // The listing comes back as XML text, which is parsed below.
            string queueFiles = nfs.ListFile(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, remoteFileName);
            if (string.IsNullOrEmpty(queueFiles))//这里空 ，只有2个意思（1）路径不存在（2）路径确实是空的
            {
                // An empty listing is only an error when NFS reports an error number and the
                // message lacks "No such", so a missing directory counts as nothing to import.
                if (nfs.ErrNumber != 0 && nfs.ErrDesc.IndexOf("No such") == -1)
                {
                    this.SetErr("Error in ReadSyncDataFile:" + nfs.ErrDesc, CESEnum_ErrType.Customed);
                    return false;
                }
                return true;//如果不存在路径或者是经检查路径是空的那么就返回TRUE
            }
            // Loading the listing replaces whatever xmlDoc held before.
            this.xmlDoc.LoadXml(queueFiles);
            XmlNode dir = xmlDoc.SelectSingleNode("directory_list");
            if (dir == null)
            {
                return true;
            }
            // A listing with no directory node or no file entries is treated as nothing to import.
            XmlNodeList fileLt = dir.SelectNodes("file");
            if (fileLt == null)
            {
                return true;
            }
            if (fileLt.Count == 0)
            {
                return true;
            }
            bool isSucSave = false;
            string dataFilePicFolderName = "";
            // Each file is handled in its own try, so the finally block removes that file's local
            // copies and ends its transaction before the next one.
            foreach (XmlNode item in fileLt)
            {
                try
                {
                    remoteOriFile = ((XmlElement)item).GetAttribute("name");
                    //区分发布者还是订阅者
                    if (remoteOriFile.IndexOf("publisher") > -1 && s.SyncRole == CESEnum_SyncRole.Publisher)//如果发布者接到了“发布者”的文件，说明发布者送出的数据被另一个服务器返回了，不用理会，以后覆盖。
                    {
                        continue;
                    }
                    // A subscriber accepts only files named "publisher_<own number>_". For
                    // example, with number A1, "publisher_A1_x.xml" is accepted while
                    // "publisher_B2_x.xml" and "subscriber_A1_x.xml" are skipped.
                    if (s.SyncRole == CESEnum_SyncRole.Subscriber)//订阅者处理
                    {
                        if (remoteOriFile.IndexOf("publisher") == -1)//订阅者，肯定只接收"发布者"文件，订阅者之间不需要通讯。
                        {
                            continue;
                        }
                        if (!remoteOriFile.StartsWith("publisher_" + s.SubServerNo + "_", StringComparison.Ordinal))//发布者发给其它订阅者的不用理会
                        {
                            continue;
                        }
                    }
                    // Every ".xml" is removed to get the matching folder name. A name that would
                    // resolve outside the working directory, such as one starting with "..\", is
                    // skipped.
                    string picFolder = Pubfunc.FileSpec(wkPath, remoteOriFile.Replace(".xml", ""));
                    if (!IsInFolder(wkPath, picFolder))
                    {
                        continue;
                    }
                    // Set before downloading, so the finally block removes this folder even if a
                    // later step fails.
                    dataFilePicFolderName = picFolder;
                    //下载
                    InitNfs();
                    // From here on this holds the full remote path, which the delete calls after
                    // the commit also use.
                    remoteOriFile = string.Format("{0}\\{1}\\{2}\\{3}", s.DistServer.RootPath, "AppData", s.DB, remoteOriFile);
                    // The remote file is saved under the local random name; a failure raises error
                    // 43702 with the NFS number and message.
                    if (!nfs.Download(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, remoteOriFile, wkPath, localFileName, false, ref seqNo))
                    {
                        throw new ESProgException(43702, new string[]{"(" + nfs.ErrNumber
                                + ")" + nfs.ErrDesc});
                    }
                    // A missing folder ("No such") is accepted, because export only uploads a
                    // folder when files were fetched.
                    if (!nfs.DownloadFolder(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, remoteOriFile.Replace(".xml", ""), wkPath, false, 0, ref seqNo))
                    {
                        if (nfs.ErrNumber != 0 && nfs.ErrDesc.IndexOf("No such") == -1)
                        {
                            throw new ESProgException(43702, new string[]{"(" + nfs.ErrNumber
                                + ")" + nfs.ErrDesc});
                        }
                    }
                    // Everything ImportRec writes through dba for this file shares this
                    // transaction.
                    BeginTrans(ref begun);
                    xmlDoc.Load(localFile);
                    // rootNode now points into the downloaded document; ImportRec reads its Rec
                    // elements from there.
                    rootNode = (XmlElement)xmlDoc.SelectSingleNode("Root");
                    XmlNodeList recLt = rootNode.SelectNodes("Rec");
                    foreach (XmlElement xels in recLt)
                    {
                        ImportRec(xels,dataFilePicFolderName, s);
                    }
                    // Remote copies are deleted only after a successful commit, so a file whose
                    // import did not commit stays on the server for the next run.
                    isSucSave = CommitTrans(ref begun);
                    if (isSucSave)
                    {
                        if (!nfs.DelFile(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, remoteOriFile))
                        {
                            throw new System.Exception("(" + nfs.ErrNumber + ")" + nfs.ErrDesc);
                        }
                        // A folder that is already missing is not treated as an error when
                        // removing it.
                        if (!nfs.Rm(s.DistServer.DistServerIp, s.DistServer.DistServerPort, s.DistServer.WinLogin, s.DistServer.WinPwd, remoteOriFile.Replace(".xml", "")))
                        {
                            if (nfs.ErrDesc.IndexOf("No such") == -1)
                            {
                                throw new System.Exception("(" + nfs.ErrNumber + ")" + nfs.ErrDesc);
                            }
                        }
                        // The finally block still runs on continue, so the local copies are
                        // removed and the transaction is ended before the next file.
                        continue;//这里即使返回false也要删除文件（无法执行的数据保留在中间文件夹）
                    }
                    else
                    {
                        // A failed commit stops the loop, and the remaining remote files wait for
                        // the next run.
                        this.SetErr(dba.errDescription, CESEnum_ErrType.Customed);
                        return false;//只要返回false，剩下的文件就不要看了，等下次来看
                    }
                }
                catch (System.Exception e)
                {
                    this.SetErr(e);
                    return false;//只要返回false，剩下的文件就不要看了，等下次来看
                }
                finally
                {
                    //先删除本地文件
                    if (File.Exists(localFile))
                    {
                        File.Delete(localFile);
                    }
                    if (Directory.Exists(dataFilePicFolderName))
                    {
                        Directory.Delete(dataFilePicFolderName, true);
                    }
                    this.EndTrans(begun);
                }
            }
            return true;
        }
        catch (System.Exception e)
        {
            this.SetErr(e);
            return false;
        }
    }

    /// <summary>
    /// Replays one Rec into the local database and then queues it as a WaitImport operation for
    /// ImportDataTab. For Add, Upd, FstDo and Do it replaces each exported table's rows for the
    /// case or work item with the rows from the XML and attaches the downloaded files. Other ops
    /// only queue. A subscriber ignores records it created itself.
    /// </summary>
    private void ImportRec(XmlElement recNode, string folder, ESSyncSetting setting)
    {
        string rtId = Pubfunc.getNodeAttr(recNode, "RtId");
        string rcId = Pubfunc.getNodeAttr(recNode, "RcId");
        string wiId = Pubfunc.getNodeAttr(recNode, "WiId");
        int wftId = Pubfunc.getNodeAttr(recNode, "WftId", 0);
        string db = Pubfunc.getNodeAttr(recNode, "DB");
        CESEnum_SyncQueueOp op = (CESEnum_SyncQueueOp)Pubfunc.getNodeAttr(recNode, "Op", 0);
        string backData = Pubfunc.getNodeAttr(recNode, "BackData");
        string nextWfts = Pubfunc.getNodeAttr(recNode, "NextWfts");
        bool undoNext = Pubfunc.getNodeAttr(recNode, "UndoNext", 0) == 1 ? true : false;//数据库中储存是INT
        string bySbNo = Pubfunc.getNodeAttr(recNode, "CreateBySubServerNo");
        // Skips both the data writes and the queue row, because the subscriber that started the
        // change already holds this data.
        if (setting.SyncRole == CESEnum_SyncRole.Subscriber && setting.SubServerNo == bySbNo)//是订阅者，并且发起数据整理的是自己，那么就不要更新数据库了
        {
            return;//已经是发起方的数据已经有了，不需要再干什么了
        }
        string tabName;
        XmlElement ele, fileNode;
        ObraVan.ESDataTypes dType;
        // Parameter sets: tpr filters system tables by RcId, tpx filters form tables by
        // ExcelServerRcId, pwi filters by WiId and wiw filters by ExcelServerWiId.
        cESParams pp = new cESParams();
        cESParams tpr = new cESParams();
        tpr.SetText(0, "RcId", rcId);
        cESParams tpx = new cESParams();//xml里的 ExcelServerRcId
        tpx.SetText(0, "ExcelServerRcId", rcId);
        bool skip = false;
        //先处理跳步
        if (wftId > 0 && op != CESEnum_SyncQueueOp.FstDo)//非首步操作的才进行测试跳步
        {
            var wr = new cWorkItemRepo();
            wr.Connect(st);
            string wiId1 = FindWiId(wr, wftId, rcId, CESEnum_wiState.wiState_Wait);
            skip = !string.IsNullOrEmpty(wiId1);
        }
        cESParams pwi=new cESParams();
        pwi.SetText(0,"WiId",wiId);
        cESParams wiw = new cESParams();
        wiw.SetText(0, "ExcelServerWiId", wiId);
        //进行同步
        switch (op)
        {
            case CESEnum_SyncQueueOp.Add:
            case CESEnum_SyncQueueOp.Upd:
            case CESEnum_SyncQueueOp.FstDo:
            case CESEnum_SyncQueueOp.Do:
                // AppendDataNodes always writes DataTables for these four ops, so the element is
                // expected to be present.
                ele = (XmlElement)recNode.SelectSingleNode("DataTables");
                foreach (XmlElement i in ele.ChildNodes)
                {
                    tabName = i.Name;
                    // Rows are deleted before insert with case-insensitive name checks.
                    // ES_WiTodo_Done is never deleted, ES_WorkItem is deleted by WiId, other ES_
                    // tables by RcId, and form tables by ExcelServerWiId when there is a work
                    // item, else by ExcelServerRcId. For example, T1_wi with work item W9 loses
                    // its ExcelServerWiId=W9 rows.
                    if (tabName.ToLower() != "es_witodo_done")//es_witodo_done跟es_workitem关系不是对应的，特殊处理
                    {
                        if (tabName.ToLower().StartsWith("es_"))
                        {
                            if (tabName.ToLower() == "es_workitem")
                            {
                                dba.DeleteTable(tabName, pwi);
                            }
                            else
                            {
                                dba.DeleteTable(tabName, tpr);
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(wiId))
                            {
                                dba.DeleteTable(tabName, tpx);
                            }
                            else
                            {
                                dba.DeleteTable(tabName, wiw);
                            }
                        }
                    }
                    // Each Data element becomes one insert built from its column elements, using
                    // each column's val and stored dataTypes.
                    foreach (XmlElement j in i.ChildNodes)
                    {
                        pp = new cESParams();
                        foreach (XmlElement k in j.ChildNodes)
                        {
                            Pubfunc.getNodeAttr(k, "baseType", 0);//目前没使用
                            dType = (ObraVan.ESDataTypes)Pubfunc.getNodeAttr(k, "dataTypes", 0);
                            // Byte-typed columns are left out of the insert, so binary column data
                            // is not carried through the XML.
                            if ((ESDataTypes)dType != ESDataTypes.esByte)//只要不是byte，也就是非图片字段时候，进行赋值。
                            {
                                DBHelper.SetCol(ref pp, k.Name, Pubfunc.getNodeAttr(k, "val", ""), dType);
                            }
                        }
                        // When skip is set, ES_WorkItem rows are not inserted, so the existing
                        // waiting item stays in place.
                        if (!(tabName.ToLower() == "es_workitem" && skip))
                        {
                            dba.InsertTable(tabName, pp);
                        }
                        // Picture and link rows also bring their file across: the row's PicNo or
                        // LinkNo picks the matching File entry, whose file name is resolved inside
                        // the downloaded folder. It is stored through UpdateFile with the row's
                        // SaveInto value only when the path stays inside that folder.
                        if (tabName.ToLower() == "es_casepic" || tabName.ToLower() == "es_caselink")
                        {
                            bool isPic = (tabName.ToLower() == "es_casepic");
                            int saveInto = Pubfunc.getNodeAttr(j.SelectSingleNode("SaveInto"), "val", 0);
                            string fileNo;
                            if (isPic)
                            {
                                fileNo = Pubfunc.getNodeAttr(j.SelectSingleNode("PicNo"), "val");
                            }
                            else
                            {
                                fileNo = Pubfunc.getNodeAttr(j.SelectSingleNode("LinkNo"), "val");
                            }
                            if (!string.IsNullOrEmpty(fileNo))
                            {
                                fileNode = (XmlElement)recNode.SelectSingleNode("Files/File[@no='" + fileNo + "']");
                                if (fileNode != null)
                                {
                                    string fileName = Pubfunc.getNodeAttr(fileNode, "fileName");
                                    string filePath = folder + "\\" + fileName;
                                    if (IsInFolder(folder, filePath))
                                    {
                                        casePic.UpdateFile(rcId, fileNo, saveInto, isPic, filePath);
                                    }
                                }
                            }
                        }
                    }
                }
                // After the rows are replaced, the case is set to the fixed state and open values
                // shown; tabName is reused to hold the SQL text.
                tabName = "update es_repCase set state=-2,openState=1,openBy=1,openByName='Admin',openBySesId='' where RcId=?";
                dba.ExecSql(ref tabName, tpr);
                if (!string.IsNullOrEmpty(wiId))
                {
                    // With a work item, its state is set to 0 and its completion fields are
                    // cleared.
                    tabName = "update es_workItem set state=0,comBy='0',comByName='',ComBy_A='0',ComByName_A='',ComDate=null where wiId=?";
                    dba.ExecSql(ref tabName, pwi);
                }
                break;
        }

        //入队列
        ESSyncQueue m = new ESSyncQueue();
        m.SubServerId = 0;
        m.Type = CESEnum_SyncQueueType.WaitImport;
        m.Op = op;
        m.DB = db;
        m.RtId = rtId;
        m.RcId = rcId;
        m.WiId = wiId;
        m.WftId = wftId;
        m.BackData = backData;
        m.NextWfts = nextWfts;
        m.UndoNext = undoNext;
        m.CreateBySubServerNo = bySbNo;
        AddQueue(m);
    }

    /// <summary>
    /// 导入队列数据
    /// </summary>
    public bool ImportDataTab(ESSyncSetting s)
    {
        // Collects the ids of handled items. The finally block backs up only those ids, so items
        // skipped with continue, or not reached after an exception, stay in WaitImport.
        string backQueueIds = "";
        try
        {
            // Items queued by ImportRec all have SubServerId 0, so the sort leaves them in QueueId
            // order.
            ESSyncQueues queues = GetList(CESEnum_SyncQueueType.WaitImport);
            if (queues == null)
            {
                return false;
            }
            if (queues.Count == 0)//如果没要导入的，就不要往下做了
            {
                return true;
            }
            //执行队列操作，先进行带入，再触发对应动作，最后备份队列数据
            cESM eSm = new cESM();
            eSm.Connect(st, "", m_sLocalDbKey);
            cWorkItemRepo ciW = new cWorkItemRepo();
            ciW.Connect(st);
            //判断队列列表，进行相关操作
            eSm.NeedInsertSyncQueue = (s.SyncRole == CESEnum_SyncRole.Publisher);//发布者的时候需要发队列回执
            eSm.SyncQueueImport = true;
            cSaveResult rst = new cSaveResult();
            cWfTask pub;
            string curProc;
            // Task names are cached by WftId for this call, so each step is looked up at most
            // once.
            Dictionary<int, string> procCache = new Dictionary<int, string>();
            cWorkflowRepo cWfr = new cWorkflowRepo();
            cWfr.Connect(st);
            string wiId = "";
            string backNext = "";
            string repWfts = "";
            foreach (ESSyncQueue item in queues)
            {
                eSm.CreateBySubServerNo = item.CreateBySubServerNo;
                //获取工序名称
                curProc = "";
                // A WftId of 0 leaves the task name empty.
                if (item.WftId != 0)
                {
                    if (procCache.ContainsKey(item.WftId))
                    {
                        curProc = procCache[item.WftId];
                    }
                    else
                    {
                        pub = cWfr.GetOneTask(item.WftId);
                        curProc = pub.TName;
                        procCache.Add(item.WftId, curProc);
                    }
                }
                switch (item.Op)
                {
                    case CESEnum_SyncQueueOp.Add:
                    case CESEnum_SyncQueueOp.Upd:
                    case CESEnum_SyncQueueOp.FstDo:
                    case CESEnum_SyncQueueOp.Do:
                        //如果有WiId，判断工作项是否存在，如果不存在，要新创建一个WiId对不上的情况举例：当发起处理后没输入数据就同步了，那么这种情况下订阅者一定是创建新的WiId的，这是系统的机制，此时发布者要查找本机如果能找到WiId状态为“等待处理”的那么就直接用它的WiId
                        wiId = "";
                        // A queued work item must match a waiting item here for the same step and
                        // case. If none exists the item is left queued; if the local id differs,
                        // ChangeWiId moves the form rows to it before saving.
                        if (!string.IsNullOrEmpty(item.WiId))
                        {
                            wiId = this.FindWiId(ciW, item.WftId, item.RcId, CESEnum_wiState.wiState_Wait);
                            if (string.IsNullOrEmpty(wiId))
                            {
                                continue;
                            }
                            if (item.WiId != wiId)//id变化了，传回去之前要把所有关系改变
                            {
                                ChangeWiId(item.RtId, item.WiId, wiId);
                            }
                        }
                        // The fourth argument is true only for Add and FstDo.
                        eSm.SaveQueueData(item.RtId, item.RcId, wiId, item.Op == CESEnum_SyncQueueOp.Add || item.Op == CESEnum_SyncQueueOp.FstDo, item.BackData, item.NextWfts, item.WftId, curProc);
                        break;
                    case CESEnum_SyncQueueOp.Del:
                        eSm.CaseDelete(item.RcId, item.RtId, ref rst, false, "", false, true);
                        break;
                    case CESEnum_SyncQueueOp.Undo:
                        // Undo needs a completed work item for the step and case; if none is found
                        // the item stays queued.
                        wiId = this.FindWiId(ciW, item.WftId, item.RcId, CESEnum_wiState.wiState_Com);
                        if (string.IsNullOrEmpty(wiId))
                        {
                            continue;
                        }
                        eSm.Undo(wiId, ref repWfts, ref backNext, ref rst, item.UndoNext);
                        break;
                    case CESEnum_SyncQueueOp.Repear:
                        // Repear uses the queued work item id directly, without a local lookup.
                        eSm.RepearWorkItem(item.WiId, ref repWfts, ref rst, checkUndo:true);
                        break;
                    case CESEnum_SyncQueueOp.DelProc:
                        eSm.DeleteProc(item.RcId, ref repWfts, ref rst);
                        break;
                    case CESEnum_SyncQueueOp.StopProc:
                        eSm.StopProc(item.RcId);
                        break;
                    case CESEnum_SyncQueueOp.Bak:
                        // Bak needs a waiting work item here, like the data ops.
                        wiId = this.FindWiId(ciW, item.WftId, item.RcId, CESEnum_wiState.wiState_Wait);
                        if (string.IsNullOrEmpty(wiId))
                        {
                            continue;
                        }
                        eSm.BatchBackWorkItem(item.RtId, wiId, item.BackData, item.RcId, ref repWfts, ref rst, 1);
                        break;
                }
                // Reached by every item not skipped with continue, including ops the switch does
                // not handle.
                Pubfunc.f_appItemToList(item.QueueId.ToString(), ref backQueueIds);
            }
            return true;
        }
        catch (Exception e)
        {
            this.SetErr(e);
            return false;
        }
        finally
        {
            // Runs even after an exception, backing up the ids gathered so far; its result does
            // not affect the return value.
            ToBakByIds(backQueueIds);//队列数据备份，并删除
        }
    }

    /// <summary>
    /// Resolves both paths and tests whether path lies inside folder, ignoring case. One separator
    /// is appended to the base so that folder C:\app does not match C:\app2\x, and ".." segments in
    /// path are resolved before the comparison.
    /// </summary>
    private static bool IsInFolder(string folder, string path)
    {
        string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the id of the work item for the case and step in the given state, or an empty string
    /// when there is none; a failed lookup is reported through ThrowError.
    /// </summary>
    private string FindWiId(cWorkItemRepo repo, int wftId, string rcId, CESEnum_wiState state)
    {
        string wiId = "";
        if (!repo.GetWiId(rcId, wftId, state, ref wiId))
        {
            this.ThrowError(repo.ErrInfo);
        }
        return wiId;
    }

    /// <summary>
    /// Repoints each created template table's _wi rows from the old work item id to the new one,
    /// then deletes the old ES_WorkItem row. It works through its own accessor built from st and
    /// commits on it, separately from this repository's dba.
    /// </summary>
    private void ChangeWiId(string rtId, string oldWiId, string newWiId)
    {
        IDBAccessor wd = DBHelper.CreateDba(st);
        ESRtTables etr = GetRtTables(rtId);
        string sql;
        cESParams pt;
        foreach (ESRtTable q in etr)
        {
            if (q.Created)
            {
                // The table name is wrapped in brackets; tables whose definition is not marked
                // Created are left out.
                sql = "update [" + q.Name + "_wi] set ExcelServerWiId = ? where ExcelServerWiId = ?";
                pt = new cESParams();
                pt.SetText(0, "ExcelServerWiId", newWiId);
                pt.SetText(1, "ExcelServerWiId1", oldWiId);
                wd.ExecSql(ref sql, pt);
            }
        }
        sql = "delete ES_WorkItem where wiId = ?";
        pt = new cESParams();
        pt.SetText(0, "WiId", oldWiId);
        wd.ExecSql(ref sql, pt);
        wd.CommitTrans();
    }

    #endregion
}
