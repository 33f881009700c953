/*
 * Holds one sync queue entry as plain properties: queue and sub-server Ids, queue type and
 * operation, database name, workflow-related Ids, returned data, follow-up flows and the creating
 * sub-server number. ESSyncQueues is the typed list of such entries.
 */
using System;
using System.Web;
using ObraVan;


public class ESSyncQueue : BOItem
{
    #region 成员

    /// <summary>
    /// Every property in this class is a direct get and set over its field, with no checks.
    /// </summary>
    private int queueId;
    /// <summary>
    /// 队列Id号
    /// </summary>
    public int QueueId
    {
        get { return queueId; }
        set { queueId = value; }
    }

    private int subServerId;
    /// <summary>
    /// 子服务器ID
    /// </summary>
    public int SubServerId
    {
        get { return subServerId; }
        set { subServerId = value; }
    }

    private CESEnum_SyncQueueType type;
    /// <summary>
    /// 队列类型
    /// </summary>
    public CESEnum_SyncQueueType Type
    {
        get { return type; }
        set { type = value; }
    }

    private CESEnum_SyncQueueOp op;
    /// <summary>
    /// 队列操作标记
    /// </summary>
    public CESEnum_SyncQueueOp Op
    {
        get { return op; }
        set { op = value; }
    }

    private string db;
    /// <summary>
    /// 数据处理单元的DbName
    /// </summary>
    public string DB
    {
        get { return db; }
        set { db = value; }
    }

    private string rtId;
    /// <summary>
    /// 流程Id
    /// </summary>
    public string RtId
    {
        get { return rtId; }
        set { rtId = value; }
    }

    private string rcId;
    /// <summary>
    /// 事务Id
    /// </summary>
    public string RcId
    {
        get { return rcId; }
        set { rcId = value; }
    }

    string wiId;
    /// <summary>
    /// 工作实例Id
    /// </summary>
    public string WiId
    {
        get { return wiId; }
        set { wiId = value; }
    }

    int wftId;
    /// <summary>
    /// 工作流模板Id
    /// 发送文件时是事务类型Id
    /// </summary>
    public int WftId
    {
        get { return wftId; }
        set { wftId = value; }
    }

    string backData;
    /// <summary>
    /// 回送的附加数据（根据上级的数据库类型将以字符串或二进制存储）
    /// </summary>
    public string BackData
    {
        get { return backData; }
        set { backData = value; }
    }

    private string nextWfts;
    /// <summary>
    /// 收到文件夹之后将要运行的流程
    /// </summary>
    public string NextWfts
    {
        get { return nextWfts; }
        set { nextWfts = value; }
    }

    private bool undoNext;
    /// <summary>
    /// 流程撤回时是否要撤回后续流程 
    /// </summary>
    public bool UndoNext
    {
        get { return undoNext; }
        set { undoNext = value; }
    }

    private string createBySubServerNo;
    /// <summary>
    /// 创建此流程的子服务器编号  
    /// </summary>
    public string CreateBySubServerNo
    {
        get { return createBySubServerNo; }
        set { createBySubServerNo = value; }
    }

    #endregion

    #region 构造函数和内部方法

    //构造函数
    public ESSyncQueue() { }

    /// <summary>
    /// Sets ExistsInDB, the flag a repository's Save can read to choose between insert and update,
    /// as ESSyncLdapRepo.Save does for its tasks.
    /// </summary>
    override internal void _SetExist()
    {
        this.ExistsInDB = true;
    }

    #endregion    
}

/// <summary>
/// Typed list of queue entries with no members beyond BOList.
/// </summary>
public class ESSyncQueues : BOList<ESSyncQueue>
{

}
