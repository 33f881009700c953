using System.Collections.Generic;

/// <summary>
/// 待办提醒数量实体
/// </summary>
public  class  ESTodoNum
{
    private TodoNum_ m_Info = new TodoNum_();
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="todoNum"></param>
    public ESTodoNum(TodoNum_ todoNum)
    {
        m_Info = todoNum;
    }
    public int UserId { get { return m_Info.UserId; } }
    /// <summary>
    /// 模块标识
    /// </summary>
    public string RtId { get { return m_Info.RtId; } }
    /// <summary>
    /// 模块名称
    /// </summary>
    public string RtName { get { return m_Info.RtName; } }
    /// <summary>
    /// 任务Id
    /// </summary>
    public int TaskId { get { return m_Info.TaskId; } }
    /// <summary>
    /// 任务名称
    /// </summary>
    public string TaskName { get { return m_Info.TaskName; } }
    /// <summary>
    /// 数量
    /// </summary>
    public int Num { get { return m_Info.Num; } }
    /// <summary>
    /// 图标
    /// </summary>
    public string IconProp { get { return m_Info.IconProp; } }
    /// <summary>
    /// 已读数
    /// </summary>
    public int ReadCount { get { return m_Info.ReadCount; } }
}
/// <summary>
/// 待办对象集合
/// </summary>
public class ESTodoNums : Dictionary<int, ESTodoNum>
{
    /// <summary>
    /// Reports the error of the count repository only.
    /// </summary>
    public CESError err
    {
        get { return m_Repository.ErrInfo; }
    }

    private  TodoNumRepository m_Repository = new TodoNumRepository();
    private CESTypeConnState m_CurrConn;
    private WxWorkItemsRepository m_WxRepository = new WxWorkItemsRepository();
    /// <summary>
    /// 构造
    /// </summary>
    public ESTodoNums() { }
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="p_o"></param>
    public ESTodoNums(CESTypeConnState p_o)
    {
        m_CurrConn = p_o;
        this.m_Repository = new TodoNumRepository(p_o);
       this. m_WxRepository = new WxWorkItemsRepository(p_o);
    }
    /// <summary>
    /// 获取默认提醒格式
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="filter"></param>
    public void GetAll(int userId, string filter = "")
    {
        // Cleared first so counts from an earlier user or call do not remain.
        Clear();
        List<TodoNum_> list = m_Repository.GetAll( userId);
        for (int i = 0; i < list.Count; i++)
        {
            Add(list[i].TaskId, new ESTodoNum(list[i]));
        }
    }
}
