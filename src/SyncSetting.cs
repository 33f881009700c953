/*
 * Holds one data-sync configuration: this server's role, connection details, its subscriber
 * servers and, per subscriber server id, the scope of tables to sync. CheckDirection combines the
 * role with Scopes to decide whether a given table syncs from this side, and hands back that
 * table's filter.
 */
using System.Collections.Generic;
using ObraVan;

public class ESSyncSetting : BOItem
{
    public ESDistServers DistServers;

    int _syncId=0;
    public int SyncId
    {
        get { return _syncId; }
        set { _syncId = value; }
    }
    bool _useSync=false;
    public bool UseSync
    {
        get { return _useSync; }
        set { _useSync = value; }
    }
    string _db="";
    public string DB
    {
        get { return _db; }
        set { _db = value; }
    }
    CESEnum_SyncRole _syncRole=CESEnum_SyncRole.Publisher;
    public CESEnum_SyncRole SyncRole
    {
        get { return _syncRole; }
        set { _syncRole = value; }
    }
    int _listenPort=0;
    public int ListenPort
    {
        get { return _listenPort; }
        set { _listenPort = value; }
    }
    public ESSchedule Schedule = new ESSchedule();

    public ESDistServer DistServer = new ESDistServer();

    int _distServerId=0;
    public int DistServerId
    {
        get { return _distServerId; }
        set { _distServerId = value; }
    }
    public ESSyncSubServers SubServers = new ESSyncSubServers();
    /// <summary>
    /// Keyed by subscriber server id; a null value means every table syncs, and a missing key means
    /// none do.
    /// </summary>
    public Dictionary<int, ESSubscribeScopes> Scopes = new Dictionary<int, ESSubscribeScopes>();

    string _mainServerIp="";
    public string MainServerIp
    {
        get { return _mainServerIp; }
        set { _mainServerIp = value; }
    }
    int _mainServerPort=0;
    public int MainServerPort
    {
        get { return _mainServerPort; }
        set { _mainServerPort = value; }
    }
    string _subServerName="";
    public string SubServerName
    {
        get { return _subServerName; }
        set { _subServerName = value; }
    }
    string _subServerNo="";
    public string SubServerNo
    {
        get { return _subServerNo; }
        set { _subServerNo = value; }
    }

    public ESSyncSetting()
    {
        SyncId = 0;
        UseSync = false;
        DB = "";

        SyncRole = CESEnum_SyncRole.Publisher;
        ListenPort = 0;
        DistServerId = 0;
        MainServerIp = "";
        MainServerPort = 0;
        SubServerName = "";
        SubServerNo = "";
    }

    internal override void __n517a53d11601961337305597()
    {
        ExistsInDB = true;
    }

    #region ########## methods ##########
    /// <summary>
    /// Returns true when table rtId should sync for server subServerId from this side; a publisher
    /// with no SubServers returns false. A null scope entry returns true without touching
    /// filterSpec. Otherwise the table must be in the scope with direction Both, Main2Sub for a
    /// publisher or Sub2Main for a subscriber, and only then is filterSpec set. Example: a
    /// subscriber whose scope for server 3 lists T1 as Main2Sub gets false for T1.
    /// </summary>
    public bool CheckDirection(string rtId, int subServerId, ref string filterSpec)
    {
        if (SyncRole == CESEnum_SyncRole.Publisher)
        {
            if (SubServers.Count == 0) return false;
            if (!Scopes.ContainsKey(subServerId)) return false;
            if (Scopes[subServerId] == null) return true;
        }
        else
        {
            // A subscriber with no scope entry for this server syncs nothing.
            if (!Scopes.ContainsKey(subServerId)) return false;
            if (Scopes[subServerId] == null) return true; // 默认在订阅端订阅了所有的表
        }

        ESSubscribeScopes sc = Scopes[subServerId];
        if (!sc.ContainsKey(rtId)) return false;
        // && binds tighter than ||, so each role is paired only with its own direction.
        if (sc.Item(rtId).Direction == CESEnum_SyncDirection.Both ||
            SyncRole == CESEnum_SyncRole.Publisher && sc.Item(rtId).Direction == CESEnum_SyncDirection.Main2Sub ||
            SyncRole == CESEnum_SyncRole.Subscriber && sc.Item(rtId).Direction == CESEnum_SyncDirection.Sub2Main)
        {
            filterSpec = sc.Item(rtId).FilterSpec;
            return true;
        }

        return false;
    }
    #endregion

}


/// <summary>
/// Typed list of sync settings; adds nothing to BOList.
/// </summary>
public class ESSyncSettings : BOList<ESSyncSetting>
{
    public ESSyncSettings()
    {

    }
}
