using System;
using System.Collections.Generic;

/// <summary>
/// 待办事项
/// </summary>
public class TodoItem
{
    private string _rcId;
    private string _wiId;
    private string _piId;
    private int _taskId;
    private int _wiType;
    private string _wiDesc;
    private int _state;
    private DateTime _dlDate;

    private string _rtId;
    private string _rtName;
    private string _taskName;
    private string _assignedToLogin;
    private string _assignedToName;
    private string _assignedToWxUserId;
    private string _assignedToDingUserId;
    private string _prevWiId;

    /// <summary>
    /// True when the view's ifReadOnly column is exactly 1; any other value reads as false.
    /// </summary>
    private bool _readOnlyTask;

    /// <summary>
    /// 记录Id
    /// </summary>
    public string RcId { get => _rcId; set => _rcId = value; }

    /// <summary>
    /// 工作项Id
    /// </summary>
    public string WiId { get => _wiId; set => _wiId = value; }

    /// <summary>
    /// 处理实例Id
    /// </summary>
    public string PiId { get => _piId; set => _piId = value; }

    /// <summary>
    /// 任务Id
    /// </summary>
    public int TaskId { get => _taskId; set => _taskId = value; }

    /// <summary>
    /// 工作项类型：1=标准工作项，2=转交工作项
    /// </summary>
    public int WiType { get => _wiType; set => _wiType = value; }

    /// <summary>
    /// 提醒内容
    /// </summary>
    public string WiDesc { get => _wiDesc; set => _wiDesc = value; }

    /// <summary>
    /// 状态：0 = 未办理，1 = 办理中，-1 = 已办理
    /// </summary>
    public int State { get => _state; set => _state = value; }

    /// <summary>
    /// 委托日期
    /// </summary>
    public DateTime DlDate { get => _dlDate; set => _dlDate = value; }

    /// <summary>
    /// 步骤Id
    /// </summary>
    public string RtId { get => _rtId; set => _rtId = value; }
    
    /// <summary>
    /// 步骤名称
    /// </summary>
    public string RtName { get => _rtName; set => _rtName = value; }

    /// <summary>
    /// 任务名称
    /// </summary>
    public string TaskName { get => _taskName; set => _taskName = value; }

    /// <summary>
    /// 指派给流程处理人
    /// </summary>
    public string AssignedToLogin { get => _assignedToLogin; set => _assignedToLogin = value; }

    /// <summary>
    /// 指派给流程处理人姓名
    /// </summary>
    public string AssignedToName { get => _assignedToName; set => _assignedToName = value; }

    /// <summary>
    /// 微信UserId
    /// </summary>
    public string AssignedToWxUserId { get => _assignedToWxUserId; set => _assignedToWxUserId = value; }

    /// <summary>
    /// 钉钉UserId
    /// </summary>
    public string AssignedToDingUserId { get => _assignedToDingUserId; set => _assignedToDingUserId = value; }

    /// <summary>
    /// 上一个工作项的WiId
    /// </summary>
    public string PrevWiId { get => _prevWiId; set => _prevWiId = value; }

    /// <summary>
    /// 任务是否只读。true=只读，工作项必须办理；false=可读写，根据任务设置结果而定
    /// </summary>
    public bool ReadOnlyTask { get => _readOnlyTask; set => _readOnlyTask = value; }
    
    /// <summary>
    /// Construct
    /// </summary>
    public TodoItem()
    {
    }

}


/// <summary>
/// 待办事项列表
/// </summary>
public class Todolist : ESBaseObj
{
    private string _rtId;
    private int _taskId;
    private string _title;

    /// <summary>
    /// Starts as an empty list, so Items is never null even when the loading constructor fails and
    /// returns early.
    /// </summary>
    private List<TodoItem> _items = new List<TodoItem>();
    TodoRepository _todoRepo = new TodoRepository();
    cTmpRepo _tmpRepo = new cTmpRepo();

    /// <summary>
    /// 步骤Id
    /// </summary>
    public string RtId { get => _rtId; set => _rtId = value; }
    
    /// <summary>
    /// 任务Id
    /// </summary>
    public int TaskId { get => _taskId; set => _taskId = value; }

    /// <summary>
    /// 标题行
    /// </summary>
    public string Title { get => _title; set => _title = value; }

    /// <summary>
    /// 待办事项列表
    /// </summary>
    public List<TodoItem> Items { get => _items; }

    /// <summary>
    /// Construct
    /// </summary>
    public Todolist(CESTypeConnState connState)
    {
        // Both repositories share the caller's connection state; the loading constructor relies on
        // this having run first through this(connState).
        _todoRepo.Connect(connState);
        _tmpRepo.Connect(connState);
    }

    /// <summary>
    /// 取得指定用户某个任务下的待办事项列表
    /// </summary>
    /// <param name="taskId">任务Id</param>
    /// <param name="userId">任务执行者UserId</param>
    public Todolist(CESTypeConnState connState, int taskId, int userId) : this(connState)
    {
        // Cleared first so a failed load leaves only the repository's error, and a successful one
        // leaves none.
        ErrInfo.Reset();

        var viewItems = _todoRepo.GetAll(taskId, userId);
        // GetAll returns null only on a query failure; an empty result is an empty list, which
        // still replaces Items.
        if (viewItems == null)
        {
            SetErr(_todoRepo.ErrInfo);
            return;
        }

        // The repository's list is taken over as-is, already ordered newest first by creation
        // date.
        _items = viewItems;
    }


}
