using ObraVan;

/// <summary>One audit entry (ES_Log): which function did what, from which client, and of which kind.</summary>
public class ESLogItem
{
    public string FuncName { get; set; }
    public string OpDesc { get; set; }
    public int AppNo { get; set; }
    public int LogType { get; set; }
    public string RtId { get; set; }
    public string SesId { get; set; } = "";

    public ESLogItem(string funcName, string opDesc, CESEnum_AppNo appNo = CESEnum_AppNo.ExcelClient, CESEnum_LogType logType = CESEnum_LogType.UserOperation, string rtId = "")
    {
        FuncName = funcName; OpDesc = opDesc; AppNo = (int)appNo; LogType = (int)logType; RtId = rtId ?? "";
    }
}
