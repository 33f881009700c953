/*
 * Maps user data filters to rows of ES_UserDataFilter, read through the view ES_v_UserDataFilter,
 * and turns rows into CESType_DataFilter objects and back. Init_ registers the columns, FilterName
 * as an alternate key, and two sub tables that let reads be narrowed by banner or by agent. Every
 * public query first clears the shared MainTable's values and filters, sets its own filters, then
 * reads. GetDataFilter_ copies one row into an object and SetDataFilter_ writes one back, passing
 * the old DfId and FilterName along with the new ones. SetDataFilter draws a new DfId when the id
 * is 0 and then chooses Add or Update.
 */
using System;
using ObraVan;

public class CESType_DataFilter
{
    // 数据过滤条件
    public string RtId = "";
    public int DfId = 0;
    /// <summary>
    /// DfId as last loaded or saved; SetDataFilter_ passes it next to the current DfId.
    /// </summary>
    internal int oldDfId = 0;
    public int UserId = 0;
    public int TvType = 0;	//	0-视图 2-索引分析条件 1-EXCEL导入选人条件
    public string DataFilter = "";
    public string FilterName = "";
    internal string oldFilterName = "";
    public string FilterDesc = "";
    public int DataType = 0;  //	0-本机器用户信息 1- 通用HR用户数据
    public int TId = 0;
    public string ItmType = "";

    /// <summary>
    /// Called only after a successful save, so the saved id and name become the old values for the
    /// next save.
    /// </summary>
    internal void KeepOld()
    {
        oldDfId = DfId;
        oldFilterName = FilterName;
    }
}

public class ESDataFilters : BOList<CESType_DataFilter>
{
    public void Add(CESType_DataFilter item)
    {
        // Keyed by FilterName.
        base.Add(item.FilterName, item);
    }
}

public class cDataFilterRepo : BOSet
{
    // 数据过滤 仓储 工厂
    #region 构造函数与初始化
    public cDataFilterRepo()
    {
        // The table layout is registered once here; every query below relies on it.
        Init_();
    }

    protected override void Init_()
    {
        // Writes go to ES_UserDataFilter and reads come from the view ES_v_UserDataFilter.
        SetMainTable("ES_UserDataFilter", "ES_v_UserDataFilter", "", "", "", "");

        AddFldInMain(CESCommField.DfId, ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false,
            "", "");
        AddFldInMain(CESCommField.RtId, ObraVan.ESDataTypes.STRING, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
        AddFldInMain(CESCommField.UserId, ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain(CESCommField.TvType, ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain(CESCommField.DataFilter, ObraVan.ESDataTypes.STRING, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain(CESCommField.FilterDesc, ObraVan.ESDataTypes.STRING, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
        AddFldInMain(CESCommField.FilterName, ObraVan.ESDataTypes.STRING, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
        AddFldInMain(CESCommField.DataType, ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain(CESCommField.TId, ObraVan.ESDataTypes.INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain(CESCommField.ItmType, ObraVan.ESDataTypes.STRING, "",  "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain(CESCommField.ObjId, ObraVan.ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, true);
        // FilterName is the alternate key; ExistsName checks a name against the other DfIds.
        MainTable.AddAk(CESCommField.FilterName);
        // ES_BannerItem is linked to the main table by ObjId, so GetAll can keep only the filters
        // that sit in one banner.
        AddSubTable("ES_BannerItem", "", "", "");
        AddFldInSub("ES_BannerItem", CESCommField.ObjId, ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_BannerItem", "BannerId", ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFk("ES_BannerItem", CESCommField.ObjId, CESCommField.ObjId, BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
        AddSubTable("ES_v_UserAgent", "", "", "");
        AddFldInSub("ES_v_UserAgent", CESCommField.RtId, ESDataTypes.STRING, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_UserAgent", CESCommField.UserId, ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_v_UserAgent", "AgentUserId", ESDataTypes.INT, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        // The agent view is linked on the pair UserId and RtId, so GetAll can keep only the
        // filters reachable by one agent user.
        AddFk("ES_v_UserAgent", CESCommField.UserId + "," + CESCommField.RtId, CESCommField.UserId + "," + CESCommField.RtId, BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
    }

    private CESType_DataFilter GetDataFilter_(int index = 0)
    {
        CESType_DataFilter o = new CESType_DataFilter();

        // The old id and name are set to the loaded ones, so an object saved unchanged is matched
        // to its own row.
        o.DfId = MainTable.GetFldValue<int>(CESCommField.DfId, index); o.oldDfId = o.DfId;
        o.RtId = MainTable.GetFldValue<string>(CESCommField.RtId, index);
        o.UserId = MainTable.GetFldValue<int>(CESCommField.UserId, index);
        o.TvType = MainTable.GetFldValue<int>(CESCommField.TvType, index);
        o.DataFilter = MainTable.GetFldValue<string>(CESCommField.DataFilter, index);
        o.FilterDesc = MainTable.GetFldValue<string>(CESCommField.FilterDesc, index);
        o.FilterName = MainTable.GetFldValue<string>(CESCommField.FilterName, index); o.oldFilterName = o.FilterName;
        o.DataType = MainTable.GetFldValue<int>(CESCommField.DataType, index);
        o.TId = MainTable.GetFldValue<int>(CESCommField.TId, index);
        o.ItmType = MainTable.GetFldValue<string>(CESCommField.ItmType, index);

        return o;
    }

    private void SetDataFilter_(CESType_DataFilter b)
    {
        // For a new record oldDfId is still 0 while DfId already holds the newly drawn id.
        MainTable.SetFldValue(CESCommField.DfId, b.DfId, (object)b.oldDfId);
        MainTable.SetFldValue(CESCommField.RtId, b.RtId);
        MainTable.SetFldValue(CESCommField.UserId, b.UserId);
        MainTable.SetFldValue(CESCommField.TvType, b.TvType);
        MainTable.SetFldValue(CESCommField.DataFilter, b.DataFilter);
        MainTable.SetFldValue(CESCommField.FilterDesc, b.FilterDesc);
        MainTable.SetFldValue(CESCommField.FilterName, b.FilterName, b.oldFilterName);
        MainTable.SetFldValue(CESCommField.DataType, b.DataType);
        MainTable.SetFldValue(CESCommField.TId, b.TId);
    }
    #endregion  //'end 构造函数与初始化

    #region "对外功能函数"
    /// <param name="tvType">-1 表示所有有效的 TvType，  0或3  表示临时，  1或2 表示已确定</param>
    public ESDataFilters GetAll(int userId, string rtId = "", int tvType = 0, int agentId = 0, int tId = 0, bool isTmp = true, int bannerId = 0)
    {
        // Clears the previous query's filters, since the same repo object serves many queries.
        ClearValuesAndFilter();
        BOTable banner = null;
        BOTable agent = null;
        bool userAgent = true;
        // With tvType 0 and isTmp true, only rows with tvType 0 are read; with tvType -1 and isTmp
        // true, rows with 0 or 3 are read.
        if (tvType != -1)
        {
            MainTable.SetFilter("tvType", tvType);
        }

        if (isTmp)
        {
            if (tvType == -1) MainTable.SetFilterIn("tvType", "0,3");
        }
        else
        {
            // With isTmp false this IN (1,2) filter is set after any single tvType filter set
            // above.
            MainTable.SetFilterIn("tvType", "1,2");
        }

        if (!string.IsNullOrEmpty(rtId))
        {
            // An rtId may hold several ids for the IN filter; when it is given, bannerId and
            // agentId are ignored.
            MainTable.SetFilterIn(CESCommField.RtId, rtId);
        }
        else
        {
            if(bannerId != 0)
            {
                banner = SubTable("ES_BannerItem");
                banner.SetFilter("BannerId", bannerId);
                // A banner or agent filter turns userAgent off, and userAgent is passed as the
                // second argument to GetBO.
                userAgent = false;
            }
            
            if(agentId != 0)
            {
                agent = SubTable("ES_v_UserAgent");
                agent.SetFilter("AgentUserId", agentId);
                userAgent = false;
            }
        }
        // A userId of 0 adds no user filter.
        if (userId != 0)
        {
            MainTable.SetFilter(CESCommField.UserId, userId);
        }

        // Null means the read failed; a read with no rows gives an empty list instead.
        if (!GetBO(false, userAgent)) return null;

        CESType_DataFilter o = null;
        ESDataFilters objs = new ESDataFilters();

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            o = GetDataFilter_(i);
            objs.Add(o);
        }
        return objs;
    }

    public bool Save(ref ESDataFilters list)
    {
        // An empty list counts as saved.
        if(list.Count == 0)
        {
            return true;
        }
        CESType_DataFilter x = null;
        for (int i = 0; i < list.Count; i++)
        {
            x = list.Item(i);
            // Stops at the first failure and returns false; items before it stay saved and items
            // after it are not tried.
            if (!SetDataFilter(ref x))
            {
                return false;
            }
        }
        return true;
    }

    public bool SetDataFilter(ref CESType_DataFilter x)
    {
        // A DfId of 0 marks a new record, and it gets its id from the system id counter.
        bool isNew = x.DfId == 0;
        try
        {
            if (isNew)
            {
                x.DfId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDFId);
            }

            SetDataFilter_(x);
            bool ret = false;
            if (isNew)
                ret = Add();
            else
                ret = Update();

            // On failure a new record's id goes back to 0, so a retry draws a fresh id and goes
            // through Add again.
            if (ret) x.KeepOld();
            else if (isNew) x.DfId = 0;
            return ret;
        }
        catch (Exception ex)
        {
            // The exception path also resets a new id and records the message through SetErr
            // before returning false.
            if (isNew) x.DfId = 0;
            SetErr("Error in cDataFilterRepo.SetDataFilter: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Reads only the DataFilter column; a failed read and a missing row both give "", and only the
    /// failure sets an error.
    /// </summary>
    public string GetFilters(int dfId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter(CESCommField.DfId, dfId);
        if (!MainTable.GetOne(CESCommField.DataFilter))
        {
            SetErr(MainTable.ErrInfo);
            return "";
        }
        if (MainTable.RecordNum == 0) return "";
        return MainTable.GetFldText(CESCommField.DataFilter);
    }

    /// <summary>
    /// Returns null both when the read fails, with an error set, and when no row has this id.
    /// </summary>
    public CESType_DataFilter GetDataFilter(int dfId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter(CESCommField.DfId, dfId);
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        if (MainTable.RecordNum == 0) return null;
        return GetDataFilter_(0);
    }

    /// <summary>
    /// Excludes the given dfId, so a record never clashes with itself; pass 0 for a new record. A
    /// failed read also returns false, with the error set.
    /// </summary>
    public bool ExistsName(int dfId, string name)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter(CESCommField.DfId, dfId, "<>");
        MainTable.SetFilter(CESCommField.FilterName, name);
        if (!MainTable.GetOne(CESCommField.DfId))
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }
        return MainTable.RecordNum > 0;
    }

    /// <summary>
    /// ids is a list for an IN filter, such as "3,7", and every matching row is deleted.
    /// </summary>
    public bool DeleteFilters(string ids)
    {
        ClearValuesAndFilter();
        MainTable.SetFilterIn(CESCommField.DfId, ids);
        return Delete();
    }
    #endregion  //'end 对外功能函数
}
