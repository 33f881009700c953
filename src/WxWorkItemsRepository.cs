/*
 * Reads work items from ES_WorkItems, which is registered together with the ES_v_WxWorkItems view.
 * The class offers lookups only, with no save or delete. Init_ declares the columns without
 * lengths or key flags, and GetWorkItemFromTable copies one fetched row into a WorkItem. Each
 * lookup resets values and filters, calls MainTable's own GetOne or GetList, and on failure stores
 * MainTable.ErrInfo through SetErr. GetList chains two queries: it finds one work item, then lists
 * every item that shares its piId.
 */
using System.Collections.Generic;
using ObraVan;

public class WxWorkItemsRepository : BOSet
{
    public WxWorkItemsRepository()
    {
        this.Init_();
    }

    public WxWorkItemsRepository(CESTypeConnState st)
        : this()
    {
        // Connects straight from the constructor with empty extra arguments; unlike the other
        // repositories, the class has no separate Connect method.
        this.Connect(st, "", "");
    }

    #region 必须重载的体系函数

    protected override void Init_()
    {
        this.MainTable.SetTableName("ES_WorkItems", "ES_v_WxWorkItems");
        this.MainTable.AddField("piId", ESDataTypes.Varchar);
        this.MainTable.AddField("prevwi", ESDataTypes.Varchar);
        this.MainTable.AddField("wiId", ESDataTypes.Varchar);
        this.MainTable.AddField("tName", ESDataTypes.Varchar);
        this.MainTable.AddField("wiDesc", ESDataTypes.Varchar);
        this.MainTable.AddField("State", ESDataTypes.Int);
        this.MainTable.AddField("ComDate", ESDataTypes.Datetime);
        this.MainTable.AddField("ComByName", ESDataTypes.Varchar);
        this.MainTable.AddField("RcId", ESDataTypes.Varchar);
        this.MainTable.AddField("CreBy", ESDataTypes.Int);
        this.MainTable.AddField("CreByName", ESDataTypes.Varchar);
        this.MainTable.AddField("CreDate", ESDataTypes.Datetime);
        this.MainTable.AddField("UserId", ESDataTypes.Int);
        this.MainTable.AddField("userName", ESDataTypes.Varchar);
        this.MainTable.AddField("ComBy", ESDataTypes.Int);
        this.MainTable.AddField("StateDesc", ESDataTypes.Varchar);
        this.MainTable.AddField("TId", ESDataTypes.Int);
        this.MainTable.AddField("WiType", ESDataTypes.Int);
    }
    private WorkItem GetWorkItemFromTable(int row = 0)
    {
        WorkItem wi = new WorkItem();
        wi.PiId=this.MainTable.GetFldValue<string>("piId", row);
        wi.PrevWi = this.MainTable.GetFldValue<string>("prevwi", row);
        wi.WiId = this.MainTable.GetFldValue<string>("wiId", row);
        wi.TaskName =this.MainTable.GetFldValue<string>("tName", row);
        wi.WiDesc =this.MainTable.GetFldValue<string>("wiDesc", row);
        wi.State = this.MainTable.GetFldValue<int>("State", row);
        // ComDate and CreDate are read with GetFldText, so WorkItem receives them as text rather
        // than as typed dates.
        wi.ComDate =this.MainTable.GetFldText("ComDate", row);
        wi.ComByName = this.MainTable.GetFldValue<string>("ComByName", row);
        wi.RcId =this.MainTable.GetFldValue<string>("RcId", row);
        wi.CreBy = this.MainTable.GetFldValue<int>("CreBy", row);
        wi.CreByName =this.MainTable.GetFldValue<string>("CreByName", row);
        wi.CreDate = this.MainTable.GetFldText("CreDate", row);
        wi.UserId =this.MainTable.GetFldValue<int>("UserId", row);
        wi.toDoUser =this.MainTable.GetFldValue<string>("userName", row);
        wi.ComBy = this.MainTable.GetFldValue<int>("ComBy", row);
        wi.StateDesc =this.MainTable.GetFldValue<string>("StateDesc", row);
        wi.TId = this.MainTable.GetFldValue<int>("TId", row);
        wi.WiType = this.MainTable.GetFldValue<int>("WiType", row);
        return wi;
    }

    #endregion 必须重载的体系函数

    #region 业务逻辑函数

    /// <summary>
    /// 获取指定工作项所在进度项的工作项列表
    /// </summary>
    /// <param name="wiId">工作项的id</param>
    /// <returns></returns>
    public List<WorkItem> GetList(string wiId)
    {
        List<WorkItem> l = new List<WorkItem>();
        WorkItem wi = new WorkItem();

        //获取指定工作项
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("wiId", wiId);
        // If the starting item is not found, the method returns an empty list without calling
        // SetErr.
        if (this.MainTable.GetOne())
        {
            wi = GetWorkItemFromTable(0);
            string piId = wi.PiId;
            //获得所在进度项的工作项
            this.ClearValuesAndFilter();
            // The reset replaces the wiId filter with the piId of the item just found, because
            // both queries reuse the same MainTable.
            this.MainTable.SetFilter("piId", piId);
            // Rows are sorted by wiId, then by ComDate, and a null ComDate is replaced by the
            // database's current time through isnull and getdate.
            if (this.MainTable.GetList(false, "", "wiId,isnull(ComDate,getdate())"))
            {
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    l.Add(GetWorkItemFromTable(i));
                }
            }
            else
            {
                // A failed second fetch stores the error and still returns the empty list.
                this.SetErr(this.MainTable.ErrInfo);
            }
        }
        return l;
    }
    /// <summary>
    /// 根据工作项的id获得进度项的id
    /// </summary>
    /// <param name="wiId">工作项id</param>
    /// <returns></returns>
    public string GetPiId(string wiId)
    {
        // The method returns an empty string when no item matches, and the error is kept through
        // SetErr.
        string piId = "";
        WorkItem wi = new WorkItem();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("wiId", wiId);
        if (this.MainTable.GetOne())
        {
            wi = GetWorkItemFromTable(0);
            piId = wi.PiId;
        }
        else
        {
            this.SetErr(this.MainTable.ErrInfo);
        }
        return piId;
    }
    public WorkItem GetOneByWiId(string wiId)
    {
        // When nothing matches, a new, unfilled WorkItem is returned rather than null, so callers
        // have to check the error info instead of testing for null.
        WorkItem wi = new WorkItem();
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("wiId", wiId);
        if (this.MainTable.GetOne())
        {
            wi = GetWorkItemFromTable();
        }
        else
        {
            this.SetErr(this.MainTable.ErrInfo);
        }
        return wi;
    }
    public List<WorkItem> GetDoing(int uId)
    {
        List<WorkItem> list = new List<WorkItem>();
        this.ClearValuesAndFilter();
        // Filters are set on State 1 and on the given user id, and matching rows are copied in
        // fetch order.
        this.MainTable.SetFilter("State", 1);
        this.MainTable.SetFilter("UserId", uId);
        if (this.MainTable.GetList())
        {
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                list.Add(this.GetWorkItemFromTable(i));
            }
        }
        else
        {
            this.SetErr(this.MainTable.ErrInfo);
        }
        return list;
    }

    #endregion 业务逻辑函数
}
