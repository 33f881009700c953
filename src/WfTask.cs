public class WfTask
{
    private int _taskId;
    private string _taskName;
    private string _rtId;
    private string _rtName;
    private int _taskType;
    /// <summary>
    /// CanReturn is true for any non-zero stored value. SaveRetData and CanBatchDealWi are true
    /// only for 1.
    /// </summary>
    private bool _canReturn;
    private bool _saveRetData;
    /// <summary>
    /// 是否可以批量办理
    /// </summary>
    private bool _canBatchDealWi;

    /// <summary>
    /// 任务Id
    /// </summary>
    public int TaskId { get => _taskId; set => _taskId = value; }

    /// <summary>
    /// 任务名称
    /// </summary>
    public string TaskName { get => _taskName; set => _taskName = value; }

    /// <summary>
    /// 流程步骤Id
    /// </summary>
    public string RtId { get => _rtId; set => _rtId = value; }

    /// <summary>
    /// 流程步骤名称
    /// </summary>
    public string RtName { get => _rtName; set => _rtName = value; }

    /// <summary>
    /// 任务类型：1=发起任务，0=普通任务
    /// </summary>
    public int TType { get => _taskType; set => _taskType = value; }

    /// <summary>
    /// 任务是否可退件
    /// </summary>
    public bool CanReturn { get => _canReturn; set => _canReturn = value; }

    /// <summary>
    /// 客户数据返回时是否更新系统
    /// </summary>
    public bool SaveRetData { get => _saveRetData; set => _saveRetData = value; }
    
    /// <summary>
    /// 任务是否可以批量办理
    /// </summary>
    public bool CanBatchDealWi { get => _canBatchDealWi; set => _canBatchDealWi = value; }
}
