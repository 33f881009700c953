using System.Collections.Generic;
using ObraVan;

/// <summary>
/// Each pm field is exposed through a property of the same name without the prefix. IconProp is the
/// exception: it is a public field that starts as an empty string.
/// </summary>
public class TodoNum_
{
    private int pmUserId;
    private string pmRtId;
    private string pmRtName;
    private int pmTaskId;
    private string pmTaskName;
    private int pmNum;

    public int UserId
    {
        get { return pmUserId; }
        set { pmUserId = value; }
    }
    public string RtId
    {
        get { return pmRtId; }
        set { pmRtId = value; }
    }
    public string RtName
    {
        get { return pmRtName; }
        set { pmRtName = value; }
    }
    public int TaskId
    {
        get { return pmTaskId; }
        set { pmTaskId = value; }
    }
    public string TaskName
    {
        get { return pmTaskName; }
        set { pmTaskName = value; }
    }
    public int Num
    {
        get { return pmNum; }
        set { pmNum = value; }
    }
    /// <summary>
    /// Text starts empty and has no setter, so only SetText changes it. The repository fills it
    /// from MainTable.ToString for the record.
    /// </summary>
    private string pmText = "";
    public string Text
    {
        get
        {
            return pmText;
        }
    }
    public void SetText(string s)
    {
        pmText = s;
    }
    public string IconProp="";
    private int pmReadCount;
    public int ReadCount {
        get { return pmReadCount; }
        set { pmReadCount = value; }
    }
}
public class TodoNumRepository:BOSet
{
    protected override void Init_()
    {
        // All eight columns are declared without a key or system id, and this repository defines
        // only a read method.
        MainTable.SetTableName("ES_v_MbTodoNum", "", "", "", "");
        MainTable.AddField("UserId", ESDataTypes.UnSigned, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("RtId", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("RtName", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("TaskId", ESDataTypes.UnSigned, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("TaskName", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Num", ESDataTypes.UnSigned, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("IconProp", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("ReadCount", ESDataTypes.UnSigned, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
    }
    public TodoNumRepository()
    {
        Init_();
    }
    public TodoNumRepository(CESTypeConnState oConnState)
        :this()
    {
        Connect(oConnState, "", "");
    }
    /// <summary>
    /// Reads record row of the last fetch. Text takes whatever string MainTable.ToString gives for
    /// that record, not a value from one column.
    /// </summary>
    private TodoNum_ fFillDataFromCurRow(int row=0)
    {
        TodoNum_ tn = new TodoNum_();
        tn.UserId = MainTable.GetFldValue<int>("UserId", row);
        tn.RtId = MainTable.GetFldValue<string>("RtId", row);
        tn.RtName = MainTable.GetFldValue<string>("RtName", row);
        tn.TaskId = MainTable.GetFldValue<int>("TaskId", row);
        tn.TaskName = MainTable.GetFldValue<string>("TaskName", row);
        tn.Num = MainTable.GetFldValue<int>("Num", row);
        tn.SetText(MainTable.ToString(row));
        tn.IconProp = MainTable.GetFldValue<string>("IconProp", row);
        tn.ReadCount = MainTable.GetFldValue<int>("ReadCount", row);
        return tn;
    }
    /// <summary>
    /// Copies the object's fields into the current field values. Text is not written because no
    /// column holds it.
    /// </summary>
    private void fFillDataToCurRow(TodoNum_ tn)
    {
        MainTable.SetFldValue("UserId", tn.UserId);
        MainTable.SetFldValue("RtId", tn.RtId);
        MainTable.SetFldValue("RtName", tn.RtName);
        MainTable.SetFldValue("TaskId", tn.TaskId);
        MainTable.SetFldValue("TaskName", tn.TaskName);
        MainTable.SetFldValue("Num", tn.Num);
        MainTable.SetFldValue("IconProp", tn.IconProp);
        MainTable.SetFldValue("ReadCount", tn.ReadCount);
    }
    public List<TodoNum_> GetAll(int userId)
    {
        // ClearErr runs first, so any error seen after the call comes from this fetch. A failed
        // fetch and a user with no rows both return an empty list; only the error state tells them
        // apart.
        ClearErr();
        List<TodoNum_> tn_ = new List<TodoNum_>();
        ClearValuesAndFilter();
        // The explicit = operator limits the fetch to rows whose UserId equals userId.
        MainTable.SetFilter("UserId", userId, "=");
        if (!MainTable.GetList(false, "", "RtName"))
        {
            SetErr(MainTable.ErrInfo);
            return tn_;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            tn_.Add(fFillDataFromCurRow(i));
        }
        return tn_;
    }
}
