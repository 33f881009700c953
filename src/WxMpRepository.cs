/*
 * Loads, saves and deletes account records in ES_WxMp with the same BOSet pattern as the menu
 * repository. Init_ declares the columns on MainTable. The query methods reset values and filters,
 * set a filter and copy the fetched rows into WxMp objects, and Save copies one object into row 0.
 * Both the connection and the table registration pass ESSystem, and the table is registered
 * together with ES_v_WxMp. Delete removes only the account's own row, inside a transaction.
 */
using System;
using System.Collections.Generic;
using ObraVan;

public class WxMpRepository : BOSet
{
    public WxMpRepository()
    {
        this.Init_();
    }

    #region 必须重载的体系函数

    public WxMpRepository(CESTypeConnState st)
        : this()
    {
        this.Connect(st);
    }

    public void Connect(CESTypeConnState st)
    {
        // Passes ESSystem where WxMpMenuRepository passes an empty string; Init_ gives the same
        // name as the last argument of SetTableName.
        this.Connect(st, "ESSystem", "");
    }

    protected override void Init_()
    {
        this.MainTable.SetTableName("ES_WxMp", "ES_v_WxMp", "", "", "ESSystem");
        // Id carries the SysIdWxMp system id; Save reads it back from row 0 after Add.
        this.MainTable.AddField("Id", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdWxMp);
        this.MainTable.AddField("Name", ESDataTypes.Varchar, "", "", 50);
        this.MainTable.AddField("EsAppId", ESDataTypes.Int);
        this.MainTable.AddField("MpType", ESDataTypes.Int);
        this.MainTable.AddField("WxAccount", ESDataTypes.Varchar, "", "", 256);
        this.MainTable.AddField("WxAppId", ESDataTypes.Varchar, "", "", 256);
        this.MainTable.AddField("WxAppSecret", ESDataTypes.Varchar, "", "", 256);
        this.MainTable.AddField("Token", ESDataTypes.Varchar, "", "", 200);
        //新增高级配置项
        this.MainTable.AddField("EncodingAESKey", ESDataTypes.Varchar, "", "", 500);
        this.MainTable.AddField("Url", ESDataTypes.Varchar, "", "", 256);
        this.MainTable.AddField("DefaultReply", ESDataTypes.Varchar, "", "", 256);
        //工程名
        this.MainTable.AddField("Db", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, true);
    }

    /// <summary>
    /// Here Id_0 is set right after Id. Db is also read, but SetWxMpToTable writes no Db value, so
    /// Db is filled on reads only.
    /// </summary>
    private WxMp GetWxMpFromTable(int row = 0)
    {
        WxMp wxMp = new WxMp();
        wxMp.Id = this.MainTable.GetFldValue<int>("Id", row);
        wxMp.Id_0 = wxMp.Id;
        wxMp.Name = this.MainTable.GetFldValue<string>("Name", row);
        wxMp.EsAppId = this.MainTable.GetFldValue<int>("EsAppId", row);
        // The stored MpType replaces the 1 that the WxMp constructor sets.
        wxMp.MpType = this.MainTable.GetFldValue<int>("MpType", row);
        wxMp.WxAccount = this.MainTable.GetFldValue<string>("WxAccount", row);
        wxMp.WxAppId = this.MainTable.GetFldValue<string>("WxAppId", row);
        wxMp.WxAppSecret = this.MainTable.GetFldValue<string>("WxAppSecret", row);
        wxMp.Token = this.MainTable.GetFldValue<string>("Token", row);
        wxMp.EncodingAESKey = this.MainTable.GetFldValue<string>("EncodingAESKey", row);
        wxMp.Url = this.MainTable.GetFldValue<string>("Url", row);
        wxMp.DefaultReply = this.MainTable.GetFldValue<string>("DefaultReply", row);
        wxMp.Db = this.MainTable.GetFldValue<string>("Db", row);
        return wxMp;
    }

    private void SetWxMpToTable(WxMp x, int row = 0)
    {
        // Passes both the current Id and the loaded Id_0, the pair that GetWxMpFromTable keeps
        // equal.
        this.MainTable.SetFldValue("Id", x.Id, x.Id_0, row);
        this.MainTable.SetFldValue("Name", x.Name, row);
        this.MainTable.SetFldValue("EsAppId", x.EsAppId, row);
        this.MainTable.SetFldValue("MpType", x.MpType, row);
        this.MainTable.SetFldValue("WxAccount", x.WxAccount, row);
        this.MainTable.SetFldValue("WxAppId", x.WxAppId, row);
        this.MainTable.SetFldValue("WxAppSecret", x.WxAppSecret, row);
        this.MainTable.SetFldValue("Token", x.Token, row);
        this.MainTable.SetFldValue("EncodingAESKey", x.EncodingAESKey, row);
        this.MainTable.SetFldValue("Url", x.Url, row);
        this.MainTable.SetFldValue("DefaultReply", x.DefaultReply, row);
    }

    #endregion 必须重载的体系函数

    #region 业务逻辑函数

    //获取所有公众号
    public List<WxMp> GetAll(int appId = -1)
    {
        List<WxMp> wxMps = new List<WxMp>();
        this.ClearValuesAndFilter();
        // The default of -1 means no EsAppId filter. GetAll() lists every account, while GetAll(3)
        // lists only those with EsAppId 3. An empty list covers both a failed fetch and no match.
        if (appId != -1)
        {
            this.MainTable.SetFilter("EsAppId", appId);
        }
        if (!this.GetList())
        {
            return wxMps;
        }
        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            wxMps.Add(GetWxMpFromTable(i));
        }
        return wxMps;
    }
    //根据ID获取公众号
    public WxMp GetOne(int id)
    {
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("Id", id);
        // Returns null when no account has this Id.
        if (!this.GetOne())
        {
            return null;
        }
        WxMp x = GetWxMpFromTable();
        return x;
    }
    //根据ID删除公众号
    public bool Delete(int id)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("Id", id);
            // Only the account row is deleted here; menu rows that carry this WxMpId are left
            // untouched.
            if (!this.Delete())
            {
                return false;
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception e)
        {
            // An exception becomes a false result, with its message kept through SetErr; EndTrans
            // still runs with the flag set by BeginTrans.
            this.SetErr("Error in WxMpRepository.Delete: " + e.Message);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }
    //保存公众号
    public bool Save(WxMp x)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            // Unlike the menu repository, the reset and the copy into row 0 happen after
            // BeginTrans.
            this.ClearValuesAndFilter();
            this.SetWxMpToTable(x);
            if (x.Id == 0)
            {
                //新增：后台自动生成的自增主键会自动赋值给x.Id
                if (!this.Add())
                {
                    return false;
                }
                // Only x.Id is refreshed from row 0, and x.Id_0 keeps its earlier value, for
                // example 0 for an object built with new WxMp().
                x.Id = this.MainTable.GetFldValue<int>("Id", 0);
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
            this.SetErr("Error in WxMpRepository.Save: " + e.Message);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    #endregion 业务逻辑函数
}
