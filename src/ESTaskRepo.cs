/*
 * Declares two plain data holders for scheduled automatic tasks: a filter giving task type, date
 * range and state, and one schedule record with task, application, times, state and message.
 */
using System;
using ObraVan;


public class CESType_FilterTaskSche {
    public CESEnum_AutoTaskType TaskType;
    /// <summary>
    /// Both dates start at DateTime.MinValue, and State starts at -1, which by its note means any
    /// result.
    /// </summary>
    public DateTime StartDate = DateTime.MinValue;
    public DateTime EndDate = DateTime.MinValue;
    public int State = -1;  //-1:符合当前条件所有 0:失败 1:只看成功 
}
#region

/// <summary>
/// Every property reads and writes its private field directly, with no checks or conversions, so
/// any value is accepted.
/// </summary>
public class ESTaskSche {

    private int taskId;
    public int TaskId {
        get { return taskId; }
        set { taskId = value; }
    }

    private int schNo;
    public int SchNo {
        get { return schNo; }
        set { schNo = value; }
    }

    private string appName;
    public string AppName {
        get { return appName; }
        set { appName = value; }
    }

    private string taskName;
    public string TaskName {
        get { return taskName; }
        set { taskName = value; }
    }

    private CESEnum_AutoTaskType taskType;
    public CESEnum_AutoTaskType TaskType {
        get { return taskType; }
        set { taskType = value; }
    }

    private DateTime pTime;
    public DateTime PTime {
        get { return pTime; }
        set { pTime = value; }
    }

    private DateTime eTime;
    public DateTime ETime {
        get { return eTime; }
        set { eTime = value; }
    }

    private int state;
    public int State {
        get { return state; }
        set { state = value; }
    }

    private string msg;
    public string Msg {
        get { return msg; }
        set { msg = value; }
    }
}
#endregion
