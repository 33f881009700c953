/*
 * Maps NFS server rows in table ES_NFSServer to cNFSServer objects and back, on top of the BOSet
 * base, which holds the main table, the sub tables, the connection state and the transaction
 * state. Init_ declares the whole schema first. Each query method then clears values and filters,
 * sets filters or field values on MainTable or a sub table, and runs one read or write. Rows are
 * copied out through GetOneServer_ and in through FillServerInRecord_. GetOne by id, Save,
 * UpdateHostInfo and UpdatePwd pair BeginTrans and CommitTrans with EndTrans in finally, passing a
 * flag that records whether this call opened the transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObraVan;

public class NFSServerRepo : BOSet
{
    /// <summary>
    /// Runs Init_ at construction, so the table and field layout is registered before Connect or
    /// any query method can use it.
    /// </summary>
    public NFSServerRepo()
    {
        this.Init_();
    }

    /// <summary>
    /// Passes st and otherDB straight to the base Connect.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB);
    }

    protected override void Init_()
    {
        // ES_NFSServer becomes MainTable, the table that every public method except CanDelete
        // reads or writes; the AddFldInMain calls below declare its columns.
        this.SetMainTable("ES_NFSServer", "", "", "", "", "");
        // ServerId is the only main column declared with the sixth argument true; Save takes new
        // values for it from DBHelper.GetSysId.
        this.AddFldInMain("ServerId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("ServerName", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Ip", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Port", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("ServerDesc", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("CreTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("WinUser", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("WinUserPwd", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("UpdTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // Registers ServerName as an alternate key; CheckUnique sets only this field before asking
        // MainTable.CheckUnique whether the name is taken.
        this.MainTable.AddAk("ServerName");

        //---子表---
        this.AddSubTable("ES_NFSFolder", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // ES_NFSFolder is a one-to-many child table; CanDelete filters it by ServerId and UseFor
        // and reads its FolderId and AppId columns.
        this.AddFldInSub("ES_NFSFolder", "FolderId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NFSFolder", "AppId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NFSFolder", "IsHostDir", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NFSFolder", "ServerId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NFSFolder", "FolderName", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NFSFolder", "FolderDesc", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NFSFolder", "Path", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 420, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NFSFolder", "UseFor", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NFSFolder", "DftAttSpace", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NFSFolder", "HostDirId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_NFSFolder", "UpdTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // Links ES_NFSFolder.ServerId to the main ServerId, with cascade as the first delete
        // action and none as the second.
        this.AddFk("ES_NFSFolder", "ServerId", "ServerId", Enum_DelAction.cascade, Enum_DelAction.none);

        // Unlike ES_NFSFolder, this table is registered with "ESSystem" as an extra argument;
        // CanDelete reads an application's Db from it, and GetAllAppsServers uses each row's Db to
        // pick which database to query.
        this.AddSubTable("ES_Application", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");
        this.AddFldInSub("ES_Application", "AppId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_Application", "AppName", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_Application", "Alias", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_Application", "Db", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_Application", "DbPath", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_Application", "CreTime", ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_Application", "NFSEnable", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_Application", "NFSMenuEnable", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_Application", "saveFileInNFS", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_Application", "multiPwd", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_Application", "maxUn", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        // Only RcId and NfsFolderId are declared for this table; CanDelete looks here for any row
        // whose NfsFolderId matches a folder that belongs to the server.
        this.AddSubTable("ES_v_CaseLink_CasePic_RcAdd");
        this.AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "RcId", ESDataTypes.NVarChar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "NfsFolderId", ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
    }

    /// <summary>
    /// Left empty, like SetBO_ below; rows are copied by GetOneServer_ and FillServerInRecord_
    /// instead of through these hooks.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Builds a cNFSServer from row index of the record set that the last MainTable read loaded.
    /// The object is marked ExistsInDB, and OldServerId is set equal to ServerId, so that a later
    /// Save takes the update path and FillServerInRecord_ keeps its stored CreTime.
    /// </summary>
    private cNFSServer GetOneServer_(int index = 0)
    {
        cNFSServer oServer = new cNFSServer();
        oServer.ExistsInDB = true;
        oServer.ServerId = this.MainTable.GetFldValue<int>("ServerId", index, false);
        oServer.OldServerId = oServer.ServerId;
        oServer.ServerName = this.MainTable.GetFldValue<string>("ServerName", index, false);
        oServer.Ip = this.MainTable.GetFldValue<string>("Ip", index, false);
        oServer.Port = this.MainTable.GetFldValue<int>("Port", index, false);
        oServer.ServerDesc = this.MainTable.GetFldValue<string>("ServerDesc", index, false);
        oServer.CreTime = this.MainTable.GetFldValue<DateTime>("CreTime", index, false);
        oServer.WinUser = this.MainTable.GetFldValue<string>("WinUser", index, false);
        oServer.WinUserPwd = this.MainTable.GetFldValue<string>("WinUserPwd", index, false);

        return oServer;
    }

    /// <summary>
    /// Writes a server's fields into row index of MainTable before Update2DB or Add2DB. ServerId
    /// and ServerName go through the overload that also takes the old value, while the other fields
    /// go through the plain setter.
    /// </summary>
    private void FillServerInRecord_(cNFSServer server, int index = 0)
    {
        this.MainTable.SetFldValue("ServerId", server.ServerId, server.OldServerId, index);
        this.MainTable.SetFldValue("ServerName", server.ServerName, server.OldServerName, index);
        this.MainTable.SetFldValue("Ip", server.Ip, index, false);
        this.MainTable.SetFldValue("Port", server.Port, index, false);
        this.MainTable.SetFldValue("ServerDesc", server.ServerDesc, index, false);
        // A nonzero OldServerId marks a server loaded from the database, so its CreTime is kept.
        // For a new server (OldServerId 0), the time comes from m_oDba.GetSysDate instead, and
        // only the sysTime out-parameter is written.
        if (server.OldServerId != 0)
        {
            this.MainTable.SetFldValue("CreTime", server.CreTime, index, false);
        }
        else {
            DateTime sysDate = DateTime.MinValue;
            DateTime sysTime = DateTime.MinValue;
            this.m_oDba.GetSysDate(ref sysDate, ref sysTime);
            this.MainTable.SetFldValue("CreTime", sysTime, index, false);
        }
        this.MainTable.SetFldValue("WinUser", server.WinUser, index, false);
        this.MainTable.SetFldValue("WinUserPwd", server.WinUserPwd, index, false);
    }

    /// <summary>
    /// 根据服务器ID获取服务器
    /// </summary>
    /// <param name="serverId"></param>
    /// <returns></returns>
    public cNFSServer GetOne(int serverId)
    {
        // blnTrans is passed by ref to BeginTrans and CommitTrans, and EndTrans in finally gets it
        // on every exit, including the early null returns and the catch.
        bool blnTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref blnTrans);
            this.MainTable.SetFilter("ServerId", serverId);
            if (!this.MainTable.GetOne())
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            // Commits before the row is copied; if the commit fails, the caller gets null even
            // though the read succeeded.
            if (!this.CommitTrans(ref blnTrans))
                return null;
            return this.GetOneServer_();
        }
        catch (Exception e)
        {
            this.SetErr("Error in NFSServerRepo.GetOne:" + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
        finally
        {
            this.EndTrans(blnTrans);
        }
    }
    /// <summary>
    /// 根据服务器名称获取服务器
    /// </summary>
    /// <param name="serverName"></param>
    /// <returns></returns>
    public cNFSServer GetOne(string serverName)
    {
        try
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ServerName", serverName);
            if (!this.MainTable.GetOne())
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            // A successful read that matched no row returns a fresh cNFSServer with ServerId 0 and
            // an empty name, so null means an error and an empty object means no server has that
            // name.
            if (this.MainTable.RecordNum <= 0)
                return new cNFSServer();
            return this.GetOneServer_();
        }
        catch (Exception e)
        {
            this.SetErr("Error in NFSServerRepo.GetOne:" + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
    /// <summary>
    /// 保存
    /// </summary>
    /// <param name="server"></param>
    /// <returns></returns>
    public bool Save(cNFSServer server)
    {
        bool blnTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref blnTrans);
            // Chooses update or insert. An object from GetOneServer_ has ExistsInDB true and
            // OldServerId equal to its id, so it is updated. Any other object with OldServerId 0
            // and ExistsInDB not set gets a new id and is added.
            if (server.ExistsInDB || server.OldServerId != 0)
            {
                this.FillServerInRecord_(server);
                if (!this.MainTable.Update2DB())
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
            }
            else
            {
                // The new id is stored back into server.ServerId before the row is filled, so the
                // caller's object carries the id that Add2DB writes.
                int id = DBHelper.GetSysId(this.st, CESEnum_SysId.SysIdNFSServerId);
                server.ServerId = id;
                this.FillServerInRecord_(server);
                if (!this.MainTable.Add2DB())
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
            }
            return this.CommitTrans(ref blnTrans);
        }
        catch (Exception e)
        {
            this.SetErr(e);
            return false;
        }
        finally
        {
            this.EndTrans(blnTrans);
        }
    }
    /// <summary>
    /// 是否可以删除
    /// </summary>
    /// <param name="serverId"></param>
    /// <returns></returns>
    public bool CanDelete(int serverId)
    {
        // Checks, without a transaction or any change to data, whether a server's folders are
        // still referenced. Delete does not call this check itself.
        try
        {
            this.ClearValuesAndFilter();
            BOTable nodFolder = this.SubTable("ES_NFSFolder");
            nodFolder.SetFilter("ServerId", serverId);
            // Folders whose UseFor is 0 are excluded here, so they never block deletion.
            nodFolder.SetFilter("UseFor", 0, "<>");
            if (!nodFolder.GetList(true, "FolderId,AppId"))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            // With no folder that has a nonzero UseFor, the server can be deleted without any
            // further lookups.
            if (nodFolder.RecordNum == 0)
                return true;
            BOTable boApp = this.SubTable("ES_Application");
            BOTable boCaseLinkRcRcAdd = this.SubTable("ES_v_CaseLink_CasePic_RcAdd");

            // For each folder, the owning application's Db is looked up, then the link table is
            // searched for rows with that FolderId. Example: a server has two folders; the first
            // folder's app has an empty Db and is skipped, and the second folder has three link
            // rows, so the method stops with false.
            for (int i = 0; i < nodFolder.RecordNum; i++)
            {
                boApp.SetFilter("AppId", nodFolder.GetFldValue<int>("AppId", i));
                if (!boApp.GetOne("Db"))
                {
                    this.SetErr(boApp.ErrInfo);
                    return false;
                }
                if (string.IsNullOrEmpty(boApp.GetFldValue<string>("Db", 0))) //不在当前数据库
                    continue;
                boCaseLinkRcRcAdd.SetFilter("NfsFolderId", nodFolder.GetFldValue<int>("FolderId", i));
                if (!boCaseLinkRcRcAdd.GetOne("NfsFolderId"))
                {
                    this.SetErr(boCaseLinkRcRcAdd.ErrInfo);
                    return false;
                }
                // A single referencing row is enough to refuse: error 42210 is set, and the
                // remaining folders are not checked.
                if (boCaseLinkRcRcAdd.RecordNum > 0)
                {
                    this.SetErr(42210);
                    return false;
                }
            }
            return true;
        }
        catch (Exception e)
        {
            this.SetErr("Error in NFSServerRepo.CanDelete:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
    /// <summary>
    /// 删除服务器
    /// </summary>
    /// <param name="id">服务器ID</param>
    /// <returns></returns>
    public bool Delete(int id)
    {
        // Only ServerId on row 0 of MainTable is set before the inherited Delete(false) is called,
        // so that key is all this method passes to the base class.
        try
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFldValue("ServerId", id, 0);
            return this.Delete(false);
        }
        catch (Exception e)
        {
            this.SetErr("Error in NFSServerRepo.Delete:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
    /// <summary>
    /// 检查服务器名称是否唯一
    /// </summary>
    /// <param name="server"></param>
    /// <returns></returns>
    public bool CheckUnique(cNFSServer server)
    {
        // Sets the candidate name, along with its old name, on row 0 without clearing other values
        // first, then lets MainTable.CheckUnique check that row. On a clash, the table's error
        // text is copied into this object's error.
        try
        {
            this.MainTable.SetFldValue("ServerName", server.ServerName, server.OldServerName, 0);
            bool blnCheck = this.MainTable.CheckUnique(0);
            if (!blnCheck)
                this.SetErr(this.MainTable.ErrInfo);
            return blnCheck;
        }
        catch (Exception e)
        {
            this.SetErr("Error in NFSServerRepo.CheckUnique:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Gathers servers across every application's database, not just the connected one.
    /// ES_Application is listed once, and then for each application m_oConnState.db is switched to
    /// that row's Db and MainTable is reconnected and listed.
    /// </summary>
    public cNFSServers GetAllAppsServers()
    {
        // Saved so that the finally block can put the database name back whether the loop
        // finishes, returns null or throws.
        string strSaveDbName = this.m_oConnState.db;
        try
        {
            Dictionary<string, string> dicServerName = new Dictionary<string, string>();
            cNFSServers servers = new cNFSServers();
            
            BOTable appTable = this.SubTable("ES_Application");
            if (!appTable.GetList())
            {
                this.SetErr(appTable.ErrInfo);
                return null;
            }
            for (int i = 0; i < appTable.RecordNum; i++)
            {
                this.m_oConnState.db = appTable.GetFldValue<string>("Db", i);
                this.MainTable.Connect(this.m_oConnState);
                if (!this.MainTable.GetList())
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return null;
                }
                for (int j = 0; j < this.MainTable.RecordNum; j++)
                {
                    cNFSServer server = GetOneServer_(j);
                    // Deduplicates by ServerName, and the first application listed wins. Example:
                    // if app A holds S1 and S2 and app B holds S2 and S3, the result is S1, S2
                    // from A, then S3. The dictionary serves only as a set; its values are unused.
                    if (!dicServerName.ContainsKey(server.ServerName))
                    {
                        servers.Add(server);
                        dicServerName.Add(server.ServerName, "");
                    }
                }
            }

            return servers;
        }
        catch (Exception e)
        {
            this.SetErr("Error in NFSServerRepo.GetAllAppsServers:" + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
        finally {
            // Restores the db name in m_oConnState that was saved before the loop.
            this.m_oConnState.db = strSaveDbName;
        }
    }

    /// <summary>
    /// 获取所有服务器
    /// </summary>
    /// <returns></returns>
    public cNFSServers GetAll()
    {
        // Lists every server in the currently connected database only, with no deduplication; a
        // successful read with no rows returns an empty list rather than null.
        try
        {
            this.ClearValuesAndFilter();
            if (!this.MainTable.GetList())
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            cNFSServers servers = new cNFSServers();
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                cNFSServer server = GetOneServer_(i);
                servers.Add(server);
            }
            return servers;
        }
        catch (Exception e)
        {
            this.SetErr("Error in NFSServerRepo.GetAll:" + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 更新主机信息
    /// </summary>
    /// <param name="ip"></param>
    /// <param name="port"></param>
    /// <returns></returns>
    public bool UpdateHostInfo(string ip, string port, string winUser, string winUserPwd)
    {
        // Applies the same host values to every server row in the connected database inside one
        // transaction. A ThrowError call turns a failed read or write into an exception, which the
        // catch turns into a SetErr call and a false result.
        bool blnTransBeginHere = false;
        try
        {
            // The transaction is opened before the values and filters are cleared, so the read
            // below already runs inside it.
            this.BeginTrans(ref blnTransBeginHere);

            this.ClearValuesAndFilter();
            // Reads only ServerId for all rows; that key is enough for Update2DB to find each row
            // to change.
            if (!this.MainTable.GetList(false, "ServerId"))
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            for (int i = 0; i < this.MainTable.RecordNum; i++) {
                
                this.MainTable.SetFldValue("Ip", ip, i);
                this.MainTable.SetFldValue("Port", port, i);
                this.MainTable.SetFldValue("WinUser", winUser, i);
                this.MainTable.SetFldValue("WinUserPwd", winUserPwd, i);
            }
            // Called with -1, ServerId as the key field, and the names of the four columns set in
            // the loop above.
            if (!this.MainTable.Update2DB(-1, "ServerId", "Ip,Port,WinUser,WinUserPwd"))
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }

            return this.CommitTrans(ref blnTransBeginHere);
        }
        catch (Exception e)
        {
            this.SetErr("Error in NFSServerRepo.UpdateHostInfo:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(blnTransBeginHere);
        }
    }


    /// <summary>
    /// 更新服务器密码
    /// </summary>
    /// <param name="winUserPwd"></param>
    /// <returns></returns>
    public bool UpdatePwd(string winUserPwd)
    {
        // Works like UpdateHostInfo but sets only WinUserPwd, writing the value exactly as passed
        // to every server row in one transaction.
        bool blnTransBeginHere = false;
        try
        {
            this.BeginTrans(ref blnTransBeginHere);

            this.ClearValuesAndFilter();
            if (!this.MainTable.GetList(false, "ServerId"))
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                this.MainTable.SetFldValue("WinUserPwd", winUserPwd, i);
            }
            if (!this.MainTable.Update2DB(-1, "ServerId", "WinUserPwd"))
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            return this.CommitTrans(ref blnTransBeginHere);
        }
        catch (Exception e)
        {
            this.SetErr("Error in NFSServerRepo.UpdatePwd:" + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(blnTransBeginHere);
        }
    }
}
