/*
 * Loads workflow task definitions for a flow step into WfTask objects and skips every row whose
 * DelFlag is not 0. Each query clears the previous filters, sets its own, and maps result rows
 * through ExchangeBO, whose field names must match those registered in Init_.
 */
using ObraVan;
using System.Collections.Generic;

public class WfTaskRepository : BOSet
{
    /// <summary>
    /// Init business object.
    /// </summary>
    protected override void Init_()
    {
        MainTable.SetTableName("ES_WfTask", "ES_v_WxWfTask");
        MainTable.AddField("rtId", ESDataTypes.ESString);
        MainTable.AddField("rtName", ESDataTypes.ESString);
        MainTable.AddField("tId", ESDataTypes.ESInt);
        MainTable.AddField("tName", ESDataTypes.ESString);
        MainTable.AddField("TType", ESDataTypes.ESInt);
        MainTable.AddField("DelFlag", ESDataTypes.ESInt);
        MainTable.AddField("CanReturn", ESDataTypes.ESInt);
        MainTable.AddField("SaveRetData", ESDataTypes.ESInt);
        MainTable.AddField("CanBatchDealWi", ESDataTypes.ESInt);
    }

    public WfTaskRepository()
    {
        Init_(); 
    }   

    public WfTaskRepository(CESTypeConnState connState) : this()
    {
        Connect(connState);
    }

    // 列转变BO
    private WfTask ExchangeBO(int i = 0)
    {
        WfTask item = new WfTask();
        item.RtId = MainTable.GetFldValue<string>("rtId", i);
        item.RtName = MainTable.GetFldValue<string>("rtName", i);
        item.TaskId = MainTable.GetFldValue<int>("tId", i);
        item.TaskName = MainTable.GetFldValue<string>("tName", i);
        item.TType = MainTable.GetFldValue<int>("TType", i);
        // CanReturn is true for any nonzero value, while SaveRetData and CanBatchDealWi are true
        // only for exactly 1; a stored 2 gives CanReturn true and the other two false.
        item.CanReturn = MainTable.GetFldValue<int>("CanReturn", i) != 0;
        item.SaveRetData = MainTable.GetFldValue<int>("SaveRetData", i) == 1;
        item.CanBatchDealWi = MainTable.GetFldValue<int>("CanBatchDealWi", i) == 1;
        
        return item;
    }

    /// <summary>
    /// 取得指定任务
    /// </summary>
    public WfTask GetOne(int tId)
    {
        WfTask ret = null;
        ClearValuesAndFilter();
        MainTable.SetFilter("tId", tId);
        MainTable.SetFilter("DelFlag", 0);
        // Returns null both when no row matches and when the read fails, and this method sets no
        // error of its own.
        if (MainTable.GetOne())
        {
            if (MainTable.RecordNum > 0)
            {
                ret = ExchangeBO();
            }
        }

        return ret;
    }

    /// <summary>
    /// 取得某个流程步骤下的所有任务
    /// </summary>
    public List<WfTask> GetAll(string rtId)
    {
        ClearErr();
        List<WfTask> taskitems = new List<WfTask>();
        ClearValuesAndFilter();
        MainTable.SetFilter("rtId", rtId);
        MainTable.SetFilter("DelFlag", 0);

        // On failure the list comes back empty with the table error copied, so callers must check
        // the error state to tell a failure from a step that has no tasks.
        if (MainTable.GetList())
        {
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                taskitems.Add(ExchangeBO(i));
            }
        }
        else
        {
            SetErr(MainTable.ErrInfo);
        }

        return taskitems;
    }

    /// <summary>
    /// 取得任务第一步任务
    /// </summary>
    public WfTask GetFirstStep(string rtId)
    {
        WfTask ret = null;
        ClearValuesAndFilter();
        MainTable.SetFilter("rtId", rtId);
        // Only tasks with TType 1 are considered. The result is null with the error set if the
        // read fails, and null without an error if nothing matches.
        MainTable.SetFilter("TType", 1);
        MainTable.SetFilter("DelFlag", 0);

        if (MainTable.GetOne())
        {
            if (MainTable.RecordNum > 0)
            {
                ret = ExchangeBO(0);
            }
        }
        else
        {
            SetErr(MainTable.ErrInfo);
        }

        return ret;
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
