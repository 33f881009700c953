/*
 * Loads, saves and deletes menu items in the ES_WxMenu table through the BOSet base class, whose
 * MainTable holds the declared columns, the current filter and the fetched rows. Init_ declares
 * the columns once, from the constructor. Each query method first clears values and filters, then
 * sets a filter, runs a fetch and copies rows into WxMpMenu objects through GetWxMpMenuFromTable.
 * Saving goes the other way, through SetWxMpMenuToTable into row 0.
 */
using System;
using System.Collections.Generic;
using ObraVan;

public class WxMpMenuRepository : BOSet
{
    public WxMpMenuRepository()
    {
        // The columns are declared here, and the parameterised constructor chains to this one, so
        // they exist before Connect is called.
        this.Init_();
    }

    #region 必须重载的体系函数

    public WxMpMenuRepository(CESTypeConnState st)
        : this()
    {
        this.Connect(st);
    }

    public void Connect(CESTypeConnState st)
    {
        this.Connect(st, "", "");
    }

    protected override void Init_()
    {
        this.MainTable.SetTableName("ES_WxMenu", "", "", "", "");
        // Id is declared with the SysIdWxMenu system id; after Add, Save reads the new Id back
        // from row 0.
        this.MainTable.AddField("Id", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdWxMenu);
        this.MainTable.AddField("WxMpId", ESDataTypes.Int);
        this.MainTable.AddField("Name", ESDataTypes.Varchar, "", "", 50);
        this.MainTable.AddField("SuperId", ESDataTypes.Int);
        this.MainTable.AddField("MenuType", ESDataTypes.Int);
        this.MainTable.AddField("LinkObjId", ESDataTypes.Int);
        this.MainTable.AddField("LinkObjName", ESDataTypes.Varchar, "", "", 20);
        this.MainTable.AddField("LinkUrl", ESDataTypes.Varchar, "", "", 100);
        this.MainTable.AddField("OrderNo", ESDataTypes.Int);
        this.MainTable.AddField("Level", ESDataTypes.Int);
        this.MainTable.AddField("UpdTime", ESDataTypes.Datetime);
        
        
    }

    private WxMpMenu GetWxMpMenuFromTable(int row = 0)
    {
        WxMpMenu wxMenu = new WxMpMenu();
        wxMenu.Id = this.MainTable.GetFldValue<int>("Id", row);
        wxMenu.WxMpId = this.MainTable.GetFldValue<int>("WxMpId", row);
        wxMenu.Name = this.MainTable.GetFldValue<string>("Name", row);
        wxMenu.SuperId = this.MainTable.GetFldValue<int>("SuperId", row);
        // MenuType is stored as an int and cast back to the enum; a number with no matching member
        // still casts without error.
        wxMenu.MenuType = (CESEnum_MpMenuType)this.MainTable.GetFldValue<int>("MenuType", row);
        wxMenu.LinkObjId = this.MainTable.GetFldValue<int>("LinkObjId", row);
        wxMenu.LinkObjName = this.MainTable.GetFldValue<string>("LinkObjName", row);
        wxMenu.LinkUrl = this.MainTable.GetFldValue<string>("LinkUrl", row);
        wxMenu.OrderNo = this.MainTable.GetFldValue<int>("OrderNo", row);
        wxMenu.Level = this.MainTable.GetFldValue<int>("Level", row);
        // Copying Id into Id_0 lets SetWxMpMenuToTable pass the loaded key alongside the current
        // one.
        wxMenu.Id_0 = wxMenu.Id;//之前返回的值
        return wxMenu;
    }

    private void SetWxMpMenuToTable(WxMpMenu x, int row = 0)
    {
        this.MainTable.SetFldValue("Id", x.Id, x.Id_0, row);
        this.MainTable.SetFldValue("WxMpId", x.WxMpId, row);
        this.MainTable.SetFldValue("Name", x.Name, row);
        this.MainTable.SetFldValue("SuperId", x.SuperId, row);
        this.MainTable.SetFldValue("MenuType", (int)x.MenuType, row);
        this.MainTable.SetFldValue("LinkObjId", x.LinkObjId, row);
        this.MainTable.SetFldValue("LinkObjName", x.LinkObjName, row);
        this.MainTable.SetFldValue("LinkUrl", x.LinkUrl, row);
        this.MainTable.SetFldValue("OrderNo", x.OrderNo, row);
        this.MainTable.SetFldValue("Level", x.Level, row);
        
    }

    #endregion 必须重载的体系函数

    #region 业务逻辑函数

    //根据微信公众号ID获取菜单项
    /// <summary>
    /// 根据微信公众号的ID获得该公众号的所有菜单项
    /// </summary>
    /// <param name="mpId">微信公众号的ID</param>
    /// <returns></returns>
    public List<WxMpMenu> GetAll(int mpId)
    {
        // An empty list is returned both when the fetch fails and when the account has no menu
        // items.
        List<WxMpMenu> menus = new List<WxMpMenu>();
        //获取公众号的所有菜单
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("WxMpId", mpId);
        if (!this.GetList())
        {
            return menus;
        }
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            menus.Add(GetWxMpMenuFromTable(i));
        }
        return menus;
    }
    //根据ID获取菜单项
    public WxMpMenu GetOne(int id)
    {
        ClearValuesAndFilter();
        this.MainTable.SetFilter("Id", id);
        if (!this.GetOne())
        {
            return null;
        }
        WxMpMenu x = GetWxMpMenuFromTable();
        return x;
    }
    //根据ID删除菜单项
    public bool Delete(int id)
    {
        // BeginTrans records in bTrans whether it opened a transaction, and EndTrans in finally
        // gets that flag on every exit, the early returns included.
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("Id", id);
            if (!this.Delete())
            {
                return false;
            }
            // Items whose SuperId equals the deleted Id are removed in the same transaction; for
            // id 7 the filters are Id = 7, then SuperId = 7.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("SuperId", id);
            if (!this.Delete())
            {
                return false;
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception e)
        {
            // An exception becomes a false result, with its message kept through SetErr.
            this.SetErr("Error in WxMpMenuRepository.Delete: " + e.Message);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }
    //保存菜单项
    public bool Save(WxMpMenu x)
    {
        this.ClearValuesAndFilter();
        this.SetWxMpMenuToTable(x);
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            // Id 0 marks an item that was never saved; any other value goes to Update.
            if (x.Id == 0)
            {
                if (!this.Add())
                {
                    return false;
                }
                // The generated Id is read from row 0 and copied into Id_0, so a later Save of
                // this object takes the Update path with matching keys.
                x.Id = this.MainTable.GetFldValue<int>("Id", 0);
                x.Id_0 = x.Id;
            }
            else
            {
                if (!this.Update())
                {
                    return false;
                }
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception e)
        {
            this.SetErr("Error in WxMpMenuRepository.Save: " + e.Message);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    #endregion 业务逻辑函数
}
