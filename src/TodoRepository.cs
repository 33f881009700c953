using ObraVan;
using System;
using System.Collections.Generic;

public class TodoRepository : BOSet
{
    /// <summary>
    /// Init business object.
    /// </summary>
    protected override void Init_()
    {
        // UserId and CreDate are registered so that GetAll can filter on UserId and sort on
        // CreDate; ExchangeBO does not copy either into the item.
        MainTable.SetTableName("ES_v_Todo", "");
        MainTable.AddField("RcId", ESDataTypes.ESString);
        MainTable.AddField("WiId", ESDataTypes.ESString);
        MainTable.AddField("PiId", ESDataTypes.ESString);
        MainTable.AddField("TaskId", ESDataTypes.ESInt);
        MainTable.AddField("WiType", ESDataTypes.ESInt);
        MainTable.AddField("WiDesc", ESDataTypes.ESString);
        MainTable.AddField("State", ESDataTypes.ESInt);
        MainTable.AddField("DlDate", ESDataTypes.ESDate);
        MainTable.AddField("UserId", ESDataTypes.ESInt);
        MainTable.AddField("RtId", ESDataTypes.ESString);
        MainTable.AddField("CreDate", ESDataTypes.ESDate);
        MainTable.AddField("UserLogin", ESDataTypes.ESString);
        MainTable.AddField("UserName", ESDataTypes.ESString);
        MainTable.AddField("PrevWiId", ESDataTypes.ESString);
        MainTable.AddField("RtName", ESDataTypes.ESString);
        MainTable.AddField("TaskName", ESDataTypes.ESString);
        MainTable.AddField("ifReadOnly", ESDataTypes.ESInt);

    }

    public TodoRepository()
    {
        Init_(); 
    }   

    /// <summary>
    /// Chains to the parameterless constructor so the fields are registered before Connect is
    /// called.
    /// </summary>
    public TodoRepository(CESTypeConnState connState) : this()
    {
        Connect(connState);
    }

    // 列转变BO
    private TodoItem ExchangeBO(int i = 0)
    {
        TodoItem item = new TodoItem();
        item.RcId = MainTable.GetFldValue<string>("RcId", i);
        item.WiId = MainTable.GetFldValue<string>("WiId", i);
        item.PiId = MainTable.GetFldValue<string>("PiId", i);
        item.TaskId = MainTable.GetFldValue<int>("TaskId", i);
        item.WiDesc = MainTable.GetFldValue<string>("WiDesc", i);
        item.WiType = MainTable.GetFldValue<int>("WiType", i);
        item.State = MainTable.GetFldValue<int>("State", i);
        item.DlDate = MainTable.GetFldValue<DateTime>("DlDate", i);
        item.RtId = MainTable.GetFldValue<string>("RtId", i);
        item.AssignedToLogin = MainTable.GetFldValue<string>("UserLogin", i);
        item.AssignedToName = MainTable.GetFldValue<string>("UserName", i);
        item.PrevWiId = MainTable.GetFldValue<string>("PrevWiId", i);
        item.RtName = MainTable.GetFldValue<string>("RtName", i);
        item.TaskName = MainTable.GetFldValue<string>("TaskName", i);
        item.ReadOnlyTask = MainTable.GetFldValue<int>("ifReadOnly", i) == 1;

        return item;
    }

    public List<TodoItem> GetAll(int taskId, int userId)
    {
        // Returns null when the list query fails, with the table error copied into this object's
        // error state; if no rows match, the result is an empty list instead. Rows come newest
        // first because they are sorted by CreDate descending.
        ErrInfo.Reset();
        List<TodoItem> todoItems = new List<TodoItem>();

        ClearValuesAndFilter();

        MainTable.SetFilter("TaskId", taskId);
        MainTable.SetFilter("UserId", userId);
        
        if (!MainTable.GetList(false, "", "CreDate desc"))
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            todoItems.Add(ExchangeBO(i));
        }

        return todoItems;
    }

    public List<TodoItem> GetNextStep(string wiId)
    {
        List<TodoItem> todoItems = new List<TodoItem>();
        ErrInfo.Reset();

        cESParams oParams = new cESParams();

        // 因为查询中使用了in关键字,所以不可以使用ClearValuesAndFilter();

        string sSQL = @"SELECT todo.RtId,todo.RtName,todo.TaskId,todo.TaskName,todo.WiId,todo.RcId,todo.PiId,todo.WiType,todo.State,todo.WiDesc,
        todo.DlDate,todo.UserId,todo.UserLogin,todo.UserName,wilink.PrevWiId,todo.CreDate,todo.IfReadOnly,todo.CanReturn,todo.IsFirst,todo.remindText,
        u.WxUserId,u.DingUserId 
        FROM ES_v_Todo todo, ES_v_WiLink wilink, ES_v_User u
        WHERE todo.WiId = wilink.WiId and todo.UserLogin = u.UserLogin
        AND wilink.PrevWiId in (";

        var queryWiId = wiId;
        var arrayWiId = queryWiId.Split(',');

        int i = 0;
        for (i = 0; i < arrayWiId.Length; i++)
        {
            oParams.SetText(i, "PrevWiId", arrayWiId[i]);

            if (i != arrayWiId.Length - 1)
            {
                sSQL = sSQL + "? ,";
            }
            else
            {
                sSQL = sSQL + "?) ORDER BY todo.WiId";
            }
        }

        // The grouping below relies on rows with the same WiId arriving next to each other; the
        // query orders by WiId to guarantee this.
        IESRecordset oRs = m_oDba.ExecQuery(sSQL, oParams);
        var lastWiId = "";
        var curWiId = "";
        TodoItem item = new TodoItem();
        while (!oRs.eof)
        {
            curWiId = oRs.get_fieldsText("WiId");

            // A new WiId starts a new item, and the finished item is stored first. On the first
            // row nothing is stored, because lastWiId still holds its empty starting value.
            if (curWiId != lastWiId)
            {
                if (lastWiId != "")
                {
                    todoItems.Add(item);
                    item = new TodoItem();
                }

                item.RcId = oRs.get_fieldsText("RcId");
                item.WiId = oRs.get_fieldsText("WiId");
                item.PiId = oRs.get_fieldsText("PiId");
                item.TaskId = oRs.get_fieldsInt("TaskId");
                // The description is taken from the remindText column, not from WiDesc.
                item.WiDesc = oRs.get_fieldsText("remindText");
                item.WiType = oRs.get_fieldsInt("WiType");
                item.State = oRs.get_fieldsInt("State");
                item.DlDate = oRs.get_fieldsDate("DlDate");
                item.RtId = oRs.get_fieldsText("RtId");
                item.AssignedToLogin = oRs.get_fieldsText("UserLogin");
                item.AssignedToWxUserId = oRs.get_fieldsText("WxUserId");
                item.AssignedToDingUserId = oRs.get_fieldsText("DingUserId");
                item.AssignedToName = oRs.get_fieldsText("UserName");
                item.PrevWiId = oRs.get_fieldsText("PrevWiId");
                item.RtName = oRs.get_fieldsText("RtName");
                item.TaskName = oRs.get_fieldsText("TaskName");
                item.ReadOnlyTask = oRs.get_fieldsInt("ifReadOnly") == 1;
            }
            else
            {
                // A further row for the same WiId only adds another assignee: logins and platform
                // user ids are joined with "|" and names with ",", so users alice and bob on one
                // WiId give AssignedToLogin "alice|bob".
                item.AssignedToLogin = item.AssignedToLogin + "|" + oRs.get_fieldsText("UserLogin");
                item.AssignedToWxUserId = item.AssignedToWxUserId + "|" + oRs.get_fieldsText("WxUserId");
                item.AssignedToDingUserId = item.AssignedToDingUserId + "|" + oRs.get_fieldsText("DingUserId");
                item.AssignedToName = item.AssignedToName + "," + oRs.get_fieldsText("UserName");
            }

            lastWiId = curWiId;
            oRs.MoveNext();
        }

        // Stores the last group, since the loop never sees a WiId change after it; with no rows
        // nothing is added and the list stays empty.
        if (lastWiId != "")
        {
            todoItems.Add(item);
        }

        return todoItems;
    }

    public TodoItem GetWiInfo(string wiId, string userLogin)
    {
        TodoItem item = null;

        ErrInfo.Reset();
        cESParams oParams = new cESParams();


        string sSQL = @"SELECT todo.RtId,todo.RtName,todo.TaskId,todo.TaskName,todo.WiId,todo.RcId,todo.PiId,todo.WiType,todo.State,todo.WiDesc,
        todo.DlDate,todo.UserId,todo.UserLogin,todo.UserName,todo.CreDate,todo.IfReadOnly,todo.CanReturn,todo.IsFirst,todo.remindText,
        u.WxUserId,u.DingUserId 
        FROM ES_v_Todo todo, ES_v_User u
        WHERE todo.UserLogin = u.UserLogin
        and u.UserLogin = ? and todo.WiId = ?";

        // Parameter positions follow the placeholder order in the SQL: the login first, then the
        // WiId.
        oParams.SetText(0, "UserLogin", userLogin);
        oParams.SetText(1, "WiId", wiId);

        IESRecordset oRs = m_oDba.ExecQuery(sSQL, oParams);

        // Each row replaces item, so with several rows the last one is returned and with none the
        // result is null. PrevWiId is not selected here and stays unset.
        while (!oRs.eof)
        {

            item = new TodoItem();
            item.RcId = oRs.get_fieldsText("RcId");
            item.WiId = oRs.get_fieldsText("WiId");
            item.PiId = oRs.get_fieldsText("PiId");
            item.TaskId = oRs.get_fieldsInt("TaskId");
            item.WiDesc = oRs.get_fieldsText("remindText");
            item.WiType = oRs.get_fieldsInt("WiType");
            item.State = oRs.get_fieldsInt("State");
            item.DlDate = oRs.get_fieldsDate("DlDate");
            item.RtId = oRs.get_fieldsText("RtId");
            item.AssignedToLogin = oRs.get_fieldsText("UserLogin");
            item.AssignedToWxUserId = oRs.get_fieldsText("WxUserId");
            item.AssignedToDingUserId = oRs.get_fieldsText("DingUserId");
            item.AssignedToName = oRs.get_fieldsText("UserName");

            item.RtName = oRs.get_fieldsText("RtName");
            item.TaskName = oRs.get_fieldsText("TaskName");
            item.ReadOnlyTask = oRs.get_fieldsInt("ifReadOnly") == 1;

            oRs.MoveNext();
        }

        return item;
    }

    /// <summary>
    /// 根据WiId取得工作项
    /// </summary>
    public TodoItem GetOne(string wiId)
    {
        TodoItem retItem = null;

        ClearValuesAndFilter();
        MainTable.SetFilter("WiId", wiId);
        // Calls the inherited GetOne overload. Whether it fails or finds zero rows, a customized
        // error says the item does not exist and may already have been handled, and null is
        // returned.
        if (GetOne(false, "", "", true))
        {
            if (MainTable.RecordNum == 0)
            {
                SetErr(string.Format("待办事项 {0} 不存在，可能它已经被其他人办理过了。", wiId), CESEnum_ErrType.Customed);
            }
            else
            {
                retItem = ExchangeBO(0);
            }
        }
        else
        {
            SetErr(string.Format("待办事项 {0} 不存在，可能它已经被办理过了。", wiId), CESEnum_ErrType.Customed);
        }

        return retItem;
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
