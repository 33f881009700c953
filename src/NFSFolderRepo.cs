/*
 * Keeps network folder records, their access entries and the servers behind them, mapping rows of
 * the folder table and its view to cNFSFolder objects and back. Every method works through the
 * inherited MainTable and named sub tables, whose filters and values carry over between calls, so
 * most public methods call ClearValuesAndFilter first. Writes run between BeginTrans, CommitTrans
 * and EndTrans with a flag passed by reference, so Save can run inside SetAcl's transaction and
 * the server cleanup follows Delete. Connect must run before any query so that both this set and
 * the applications repository have connections.
 */
using System;
using System.Linq;
using System.Web;
using System.Xml;
using ObraVan;
using System.Collections.Generic;


/// <summary>
/// Init_ registers one main table and several read or write sub tables; each public method picks
/// the sub table it needs by name through SubTable.
/// </summary>
public class NFSFolderRepo : BOSet{
    /// <summary>
    /// A second repository for applications, connected to ESSystem by Connect;
    /// CheckNFSFolderPathCross uses it to list every application and the database each one names.
    /// </summary>
    private ESApplicationRepo appRepo = new ESApplicationRepo();
    /// <summary>
    /// Registering the schema here means every field and sub table named by the other methods
    /// exists as soon as the object is built.
    /// </summary>
    public NFSFolderRepo(){
        Init_();
    }

    protected override void Init_(){
        // Gives a table name and a view name; the server columns added further down are filled
        // when rows come back through the view.
        SetMainTable("ES_NFSFolder", "ES_v_NFSFolder", "", "", "", "");
        // FolderId is the only main field with true in the seventh argument, the same slot that is
        // true for AppId, AuthId, DeptId and ServerId in the sub tables below.
        AddFldInMain("FolderId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "");
        AddFldInMain("AppId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "");
        AddFldInMain("IsHostDir", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "");
        AddFldInMain("ServerId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "");
        // FolderName is what CheckAcl and GetUserFolderAci compare against backslash-separated
        // remote paths, so it holds a path-like name rather than a short label.
        AddFldInMain("FolderName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "");
        AddFldInMain("FolderDesc", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "");
        AddFldInMain("Path", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 420, false, CESEnum_SysId.none, false, "", "");
        // UpdateSysNFSFolderPath selects the rows whose UseFor is 1 and rewrites only their Path.
        AddFldInMain("UseFor", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "");
        // Stored as 0 or 1; Save sets every row that holds 1 back to 0 before writing a folder
        // with the flag set, so saves made through Save leave one default.
        AddFldInMain("DftAttSpace", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "");
        // Delete also removes every row whose HostDirId equals the FolderId being deleted.
        AddFldInMain("HostDirId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "");

        //from NFSServer
        AddFldInMain("ServerName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, true, "", "");
        // These five server columns pass true in the eighth argument, which the folder's own
        // columns do not, and WriteFolder never sets them, so they are only read.
        AddFldInMain("Ip", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, true, "", "");
        AddFldInMain("Port", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, true, "", "");
        AddFldInMain("WinUser", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, true, "", "");
        AddFldInMain("WinUserPwd", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, true, "", "");

        // Neither ReadFolder nor WriteFolder touches UpdTime.
        AddFldInMain("UpdTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "");
        // The alternate key pairs ServerId with Path; CheckUnique with checkName false filters the
        // same pair before a save.
        MainTable.AddAk("ServerId,Path");

        // from Application
        AddSubTable("ES_Application", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        // This sub table is bound to ESSystem by its last argument, the name Connect also gives
        // appRepo; CheckSystemFiles reads the Db column from it.
        AddFldInSub("ES_Application", "AppId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Application", "AppName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Application", "Alias", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Application", "Db", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Application", "DbPath", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Application", "CreTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Application", "NFSEnable", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Application", "NFSMenuEnable", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Application", "SaveFileInNFS", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Application", "MultiPwd", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Application", "MaxUn", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");

        // from ES_v_CaseLink_CasePic_RcAdd
        AddSubTable("ES_v_CaseLink_CasePic_RcAdd", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        // CanDelete and CheckSystemFiles query these attachment rows by NFSFolderId to find what
        // is stored under a folder.
        AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "RcId", ESDataTypes.ESString, "", "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "NFSFolderId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "RelaFolder", ESDataTypes.ESString, "", "", 100, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_CaseLink_CasePic_RcAdd", "PhyFileName", ESDataTypes.ESString, "", "", 256, false, CESEnum_SysId.none, false, "");

        //acl
        AddSubTable("ES_NfsAuth", "ES_v_NfsAuth", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);

        // Rows here are the saved access entries of one folder; SetAcl writes them through
        // WriteAci, and GetAcl reads them when no user is given.
        AddFldInSub("ES_NfsAuth", "AuthId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "AuthType", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "UserId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "RoleId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "DeptScope", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "DeptIds", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "FolderId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "CreDir", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "DelDir", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "RenameDir", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "CreFile", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "UpdFile", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "DeleteFile", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "DownloadFile", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NfsAuth", "ListSub", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        // RoleName and UserName carry true in the eighth argument like the server columns of the
        // main table, and WriteAci never writes them.
        AddFldInSub("ES_NfsAuth", "RoleName", ESDataTypes.ESString, "", "", 50, false, CESEnum_SysId.none, true, "");
        AddFldInSub("ES_NfsAuth", "UserName", ESDataTypes.ESString, "", "", 300, false, CESEnum_SysId.none, true, "");
        AddFldInSub("ES_NfsAuth", "UpdTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");

        // Links the access rows to the folder by FolderId with cascade as the first delete action;
        // SetAcl also deletes a folder's rows itself before writing the new list.
        AddFk("ES_NfsAuth", "FolderId", "FolderId", Enum_DelAction.cascade, Enum_DelAction.none);

       //acl_to folder from user
        AddSubTable("ES_v_NfsUserAuth", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        // Per-user view read by CheckAcl and NFS_listRemoteDir; besides the rights it carries
        // server address, credentials and the Readable and Writeable flags.
        AddFldInSub("ES_v_NfsUserAuth", "ServerId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "FolderId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "Path", ESDataTypes.ESString, "", "", 420, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "FolderName", ESDataTypes.ESString, "", "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "Ip", ESDataTypes.ESString, "", "", 100, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "Port", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "WinUser", ESDataTypes.ESString, "", "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "WinUserPwd", ESDataTypes.ESString, "", "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "UserId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "CreDir", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "DelDir", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "RenameDir", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "CreFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "UpdFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "DeleteFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "ListSub", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        // Readable and Writeable are filtered on only by NFS_listRemoteDir.
        AddFldInSub("ES_v_NfsUserAuth", "Readable", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "Writeable", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth", "DownLoadFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");

        // GetAcl reads this view instead of ES_NfsAuth when a user id is given, filtered by both
        // user and folder.
        AddSubTable("ES_v_NfsUserAuth_Max", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "AuthId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "FolderId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "AuthType", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "UserId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "UserName", ESDataTypes.ESString, "", "", 300, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "RoleId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "RoleName", ESDataTypes.ESString, "", "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "DeptScope", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "DeptIds", ESDataTypes.ESString, "", "", 200, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "CreDir", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "DelDir", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "RenameDir", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "CreFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "UpdFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "DeleteFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "DownLoadFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max", "ListSub", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");

        //view for filter
        AddSubTable("ES_v_NfsUserAuth_Max_0", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        // GetUserFolderAci and GetUserFolder both read this view filtered by UserId alone, one row
        // per folder the user reaches.
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "FolderName", ESDataTypes.ESString, "", "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "UserId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "Ip", ESDataTypes.ESString, "", "", 100, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "Port", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "Path", ESDataTypes.ESString, "", "", 420, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "WinUser", ESDataTypes.ESString, "", "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "WinUserPwd", ESDataTypes.ESString, "", "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "CreDir", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "DelDir", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "RenameDir", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "CreFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "UpdFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "DeleteFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "DownloadFile", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_v_NfsUserAuth_Max_0", "ListSub", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "");

        //from dept
        AddSubTable("ES_Dept", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        // GetAcl turns the DeptIds list of an access entry into department names through this
        // table.
        AddFldInSub("ES_Dept", "DeptId", ESDataTypes.ESInt, "", "", 0, true, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_Dept", "DeptName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.dept_name), "", 50, false, CESEnum_SysId.none, false, "");

        //from server
        AddSubTable("ES_NFSServer", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
        // DeleteNFSServerByLastFolder removes a row here once no folder refers to the server.
        AddFldInSub("ES_NFSServer", "ServerId",ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NFSServer", "ServerName",ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NFSServer", "Ip", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NFSServer", "Port", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NFSServer", "ServerDesc", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NFSServer", "CreTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NFSServer", "WinUser", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NFSServer", "WinUserPwd", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_NFSServer", "UpdTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
    }

    /// <summary>
    /// Turns row pos of the main table, as left by GetList or GetOne, into an object; the caller
    /// must have queried first, and pos must lie below RecordNum.
    /// </summary>
    private cNFSFolder ReadFolder(int pos = 0){
        cNFSFolder nfsFolder = new cNFSFolder();

        // Marking the object as loaded, together with a nonzero OldFolderId, makes Save and SetAcl
        // update the row rather than insert a new one.
        nfsFolder.ExistsInDB = true;
        nfsFolder.FolderId = MainTable.GetFldValue<int>("FolderId", pos);
        // FolderId, ServerId and Path are copied into their Old fields so WriteFolder can later
        // pass each original value next to the possibly edited one.
        nfsFolder.OldFolderId = nfsFolder.FolderId;

        // Flags are stored as integers; any nonzero value reads as true, and WriteFolder writes
        // them back as exactly 1 or 0.
        nfsFolder.IsHostDir = MainTable.GetFldValue<int>("IsHostDir", pos) != 0;
        nfsFolder.ServerId = MainTable.GetFldValue<int>("ServerId", pos);
        nfsFolder.OldServerId = nfsFolder.ServerId;

        nfsFolder.FolderName = MainTable.GetFldValue<string>("FolderName", pos);
        nfsFolder.Path = MainTable.GetFldValue<string>("Path", pos);
        nfsFolder.OldPath = nfsFolder.Path;

        nfsFolder.AppId = MainTable.GetFldValue<int>("AppId", pos);
        nfsFolder.UseFor = MainTable.GetFldValue<int>("UseFor", pos);
        nfsFolder.DftAttSpace = MainTable.GetFldValue<int>("DftAttSpace", pos) != 0;
        nfsFolder.Desc = MainTable.GetFldValue<string>("FolderDesc", pos);

        nfsFolder.ServerName = MainTable.GetFldValue<string>("ServerName", pos);
        nfsFolder.Ip = MainTable.GetFldValue<string>("Ip", pos);
        nfsFolder.Port = MainTable.GetFldValue<int>("Port", pos);
        nfsFolder.HostDirId = MainTable.GetFldValue<int>("HostDirId", pos);
        nfsFolder.WinUser = MainTable.GetFldValue<string>("WinUser", pos);
        nfsFolder.WinUserPwd = MainTable.GetFldValue<string>("WinUserPwd", pos);

        return nfsFolder;
    }

    /// <summary>
    /// Writes the folder's own columns into row pos; server columns, Ip, credentials and UpdTime
    /// are left alone.
    /// </summary>
    private void WriteFolder(cNFSFolder nfsFolder, int pos = 0){
        // FolderId, ServerId and Path, the primary and alternate key columns, are written with
        // their original values as well; the remaining columns take only the new value.
        MainTable.SetFldValue("FolderId", nfsFolder.FolderId, nfsFolder.OldFolderId, pos);
        MainTable.SetFldValue("IsHostDir", nfsFolder.IsHostDir ? 1 : 0, pos);
        MainTable.SetFldValue("ServerId", nfsFolder.ServerId, nfsFolder.OldServerId, pos);
        MainTable.SetFldValue("FolderName", nfsFolder.FolderName, pos);
        MainTable.SetFldValue("FolderDesc", nfsFolder.Desc, pos);
        MainTable.SetFldValue("Path", nfsFolder.Path, nfsFolder.OldPath, pos);           
        MainTable.SetFldValue("AppId", nfsFolder.AppId, pos);
        MainTable.SetFldValue("UseFor", nfsFolder.UseFor, pos);
        MainTable.SetFldValue("DftAttSpace", nfsFolder.DftAttSpace?1:0, pos);
        MainTable.SetFldValue("HostDirId", nfsFolder.HostDirId, pos);
    }

    /// <summary>
    /// Fills row pos of ES_NfsAuth, so SetAcl writes entry i into row i and inserts them all
    /// together afterwards.
    /// </summary>
    private void WriteAci(cNFSFolderAci aci, int pos){
        BOTable sub = SubTable("ES_NfsAuth");
        sub.SetFldValue("AuthId", aci.AuthId, pos);
        sub.SetFldValue("AuthType", aci.AuthType, pos);
        sub.SetFldValue("DeptScope", aci.DeptScope, pos);
        sub.SetFldValue("DeptIds", aci.DeptIds, pos);
        sub.SetFldValue("FolderId", aci.FolderId, pos);
        sub.SetFldValue("UserId", aci.UserId, pos);
        sub.SetFldValue("RoleId", aci.RoleId, pos);
        // Each right is stored as 1 or 0; DelFile goes to the DeleteFile column, and UserName,
        // RoleName and DeptNames are not written.
        sub.SetFldValue("CreDir", aci.CreDir?1:0, pos);
        sub.SetFldValue("DelDir", aci.DelDir?1:0, pos);
        sub.SetFldValue("RenameDir", aci.RenameDir?1:0, pos);
        sub.SetFldValue("CreFile", aci.CreFile?1:0, pos);
        sub.SetFldValue("UpdFile", aci.UpdFile?1:0, pos);
        sub.SetFldValue("DeleteFile", aci.DelFile?1:0, pos);
        sub.SetFldValue("DownLoadFile", aci.DownLoadFile?1:0, pos);
        sub.SetFldValue("ListSub", aci.ListSub?1:0, pos);
    }

    /// <summary>
    /// The set itself uses otherDB, while appRepo is always bound to ESSystem, whatever the caller
    /// passes.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey =""){
        base.Connect(st, otherDB);
        appRepo.Connect(st, "ESSystem");
    }

    /// <summary>
    /// 获取网络路径列表
    /// </summary>
    /// <param name="filter">过滤条件</param>
    public cNFSFolders GetAll(CESType_FolderFilter filter) {
        // Returns a new collection on success, possibly empty, and null on a failed query or
        // exception, with the error recorded through SetErr.
        try {
            // A null filter becomes a default one, so the criteria below are all skipped and every
            // folder is listed.
            if (filter == null) filter = new CESType_FolderFilter();

            // Clearing first keeps filters and values left by an earlier call on the shared
            // MainTable out of this query.
            this.ClearValuesAndFilter();

            if (!string.IsNullOrEmpty(filter.ServerName))
                this.MainTable.SetFilter("ServerName", filter.ServerName);
            if (filter.ServerId != 0)
                this.MainTable.SetFilter("ServerId", filter.ServerId);
            // NoUse selects folders with AppId 0; each criterion that is set adds another filter,
            // and together they narrow the list.
            if (filter.NoUse)
                this.MainTable.SetFilter("AppId", 0);
            if (filter.IsHostDir)
                this.MainTable.SetFilter("IsHostDir", filter.IsHostDir);
            if (filter.AppId != 0)
                this.MainTable.SetFilter("AppId", filter.AppId);
            // ExceptNames is handed on unchanged with the not in operator, so matching names are
            // left out.
            if (!string.IsNullOrEmpty(filter.ExceptNames))
                this.MainTable.SetFilter("FolderName", filter.ExceptNames, "not in");
            
            bool succ = this.MainTable.GetList();
            if (!succ) {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }

            cNFSFolders nfsFolders = new cNFSFolders();
            cNFSFolder nfsFolder;
            // Rows are read in the order GetList returned them.
            for(int i =0; i<this.MainTable.RecordNum; i++) {
                nfsFolder = ReadFolder(i);
                nfsFolders.Add(nfsFolder);
            }

            return nfsFolders;
        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.GetAll:" + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Every argument that is nonzero, nonempty or true adds one filter, so GetOne(0, 3, "x") looks
    /// for ServerId 3 and Path x together.
    /// </summary>
    public cNFSFolder GetOne(int id=0, int serverId = 0, string path = "", string folderName="", bool dft=false) {
        try {
            if (id != 0) this.MainTable.SetFilter("FolderId",id);
            if(serverId !=0 ) this.MainTable.SetFilter("ServerId", serverId);
            if (!string.IsNullOrEmpty(path)) this.MainTable.SetFilter("Path", path);
            if (!string.IsNullOrEmpty(folderName)) this.MainTable.SetFilter("FolderName", folderName);
            // With dft true only the folder marked as the default attachment space can match.
            if (dft) this.MainTable.SetFilter("DftAttSpace", 1);
            
            bool succ = this.MainTable.GetOne();
            if (!succ) {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            // No matching row returns null without recording an error, while a failed query
            // returns null with one; GetAcl tells the two apart through ErrNumber.
            if (this.MainTable.RecordNum == 0) return null;

            return ReadFolder();
        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.GetOne:" + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Inserts or updates one folder in a transaction and returns false with the error recorded if
    /// any step fails.
    /// </summary>
    public bool Save(cNFSFolder nfsFolder) {
        bool fOwnerTrans = false;
        try {
            this.ClearValuesAndFilter();
            // fOwnerTrans is passed to CommitTrans and EndTrans below, so the same flag decides
            // what happens to this transaction on every exit.
            this.BeginTrans(ref fOwnerTrans);

            // 先更新原默认归档路径
            bool succ;
            // A folder saved as the default first clears the flag on every row currently set,
            // inside the same transaction as the write that follows.
            if (nfsFolder.DftAttSpace) {
                this.MainTable.SetFilter("DftAttSpace", 1);
                this.MainTable.SetFldValue("DftAttSpace", 0);
                // Only the DftAttSpace column is written, on the rows picked by the filter above.
                succ = this.MainTable.UpdateByFilter("DftAttSpace");
                if (!succ) {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
            }

            // 再更新路径
            if (nfsFolder.OldFolderId == 0 || !nfsFolder.ExistsInDB){
                // A new folder gets its id from the system sequence; OldFolderId is set to the
                // same value so WriteFolder passes matching original and new ids.
                nfsFolder.FolderId = DBHelper.GetSysId(this.st, CESEnum_SysId.SysIdNFSFolderId, 1);
                nfsFolder.OldFolderId = nfsFolder.FolderId;
                this.WriteFolder(nfsFolder);
                succ = this.MainTable.Add2DB();
            } else {
                // An existing folder is written back with the original key values ReadFolder kept,
                // so its FolderId, ServerId and Path can change.
                this.WriteFolder(nfsFolder);
                succ = this.MainTable.Update2DB();
            }
            if (!succ) {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }

            // The commit result becomes the method's result.
            return this.CommitTrans(ref fOwnerTrans);     

        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.Save:" + e.Message);
            return false;
        } finally {
            // EndTrans runs on every exit, including the early returns after a failed step and an
            // exception.
            this.EndTrans(fOwnerTrans);
        }
    }

    /// <summary>
    /// True when nothing in the attachment view points at the folder; otherwise false with error
    /// 42210 set.
    /// </summary>
    public bool CanDelete(int id) {
        // Id 0 returns true at once without querying.
        if(id == 0) return true;    
        try {
            BOTable bt = SubTable("ES_v_CaseLink_CasePic_RcAdd");
            bt.SetFilter("NFSFolderId", id);
            bool succ = bt.GetList();
            if (!succ) {
                this.SetErr(bt.ErrInfo);
                return false;
            }
            // One attachment row is enough to refuse.
            if(bt.RecordNum >0) {
                SetErr(42210);
                return false;
            }
            return true;
        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.CanDelete:" + e.Message);
            return false;
        }        
    }

    /// <summary>
    /// Deletes a folder and every folder hosted under it in one transaction, then removes its
    /// server if no folder uses it any more.
    /// </summary>
    public bool Delete(int id) {
        bool fOwnerTrans = false;
        try {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref fOwnerTrans);
            this.MainTable.SetFilter("FolderId", id);

            // 保存server id用于删除后检查删除server
            bool succ = this.MainTable.GetOne("ServerId");
            if (!succ) {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            // The server id is read before the delete, since the row cannot be read afterwards.
            int serverId = this.MainTable.GetFldValue<int>("ServerId");

            succ = this.MainTable.Delete();
            if (!succ) {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            // Filters are cleared so the second delete matches on HostDirId alone, not on the
            // FolderId filter still set from the first.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("HostDirId", id);
            succ = this.MainTable.Delete();
            if (!succ) {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            succ = this.CommitTrans(ref fOwnerTrans);

            // 正式删除后删除server
            this.DeleteNFSServerByLastFolder(serverId);

            // The server cleanup runs after the commit and reports problems only through SetErr,
            // so it never changes the value returned here.
            return succ;
        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.Delete:" + e.Message);
            return false;
        } 
        finally {
            this.EndTrans(fOwnerTrans);
        }
    }

    /// <summary>
    /// Returns true when nothing clashes; a clash returns false with 42200 for a name or 42209 for
    /// a path, and a failed query also returns false with its error.
    /// </summary>
    public bool CheckUnique(string name, int serverId, bool checkName = true) {
        
        // A name is checked across all servers, so serverId is ignored; a path is checked only on
        // the given server, matching the ServerId and Path alternate key.
        if (checkName) {
            this.MainTable.SetFilter("FolderName", name);
        }
        else {
            this.MainTable.SetFilter("Path", name);
            this.MainTable.SetFilter("ServerId", serverId);
        }

        // Only FolderId is fetched, since just the row count matters.
        bool succ = this.MainTable.GetList(false, "FolderId");
        if (!succ) {
            this.SetErr(this.MainTable.ErrInfo);
            return false;
        }
        if(this.MainTable.RecordNum > 0) {
            if (checkName) {
                SetErr(42200);
                return false;
            }
            SetErr(42209);
            return false;
        }
        return true;
    }


    /// <summary>
    /// Returns the access entries of the folder matched by path, server and name, and hands the
    /// folder back through nfsFolder with the list attached.
    /// </summary>
    public cNFSFolderAcl GetAcl(string path, int serverId, string folderName, int userId, ref cNFSFolder nfsFolder) {
        // Clearing here also protects the GetOne call below, which adds its filters without
        // clearing.
        this.ClearValuesAndFilter();

        BOTable btAci;
        string deptNames = "";
        bool succ = false;

        cNFSFolderAcl acl = new cNFSFolderAcl();
        // The department sub table is reused for every entry, with its filter reset before each
        // lookup.
        BOTable btDept = this.SubTable("ES_Dept");

        // get folder info
        nfsFolder = this.GetOne(0,serverId,path,folderName);
        // An error or a missing folder returns the still empty list rather than null, and
        // nfsFolder stays null in the second case.
        if (this.ErrNumber != 0 || nfsFolder == null)
            return acl;        
        // The list is attached before it is filled, so every entry added below is also visible
        // through nfsFolder.Acl.
        nfsFolder.Acl = acl;

        // get acl
        if (nfsFolder.FolderId != 0) {
            // User 0 returns the stored entries of the folder; any other user gets that user's
            // rows from the ES_v_NfsUserAuth_Max view for the same folder.
            if (userId == 0) {
                btAci = this.SubTable("ES_NfsAuth");
                btAci.SetFilter("FolderId", nfsFolder.FolderId);
                succ = btAci.GetList();
            }
            else {
                btAci = this.SubTable("ES_v_NfsUserAuth_Max");
                btAci.SetFilter("UserId", userId);
                btAci.SetFilter("FolderId", nfsFolder.FolderId);
                 succ = btAci.GetList();
            }
            if (!succ) {
                this.SetErr(btAci.ErrInfo);
                // A failed entry query returns null, unlike the empty list returned when the
                // folder lookup fails.
                return null;
            }
            if (btAci.RecordNum > 0) {
                cNFSFolderAci aci;
                for (int i = 0; i < btAci.RecordNum; i++) {
                    aci = new cNFSFolderAci();
                    aci.AuthId = btAci.GetFldValue<int>("AuthId", i);
                    aci.FolderId = btAci.GetFldValue<int>("FolderId", i);
                    aci.AuthType = btAci.GetFldValue<int>("AuthType", i);
                    aci.UserId = btAci.GetFldValue<int>("UserId", i);
                    aci.UserName = btAci.GetFldValue<string>("UserName", i);
                    aci.RoleId = btAci.GetFldValue<int>("RoleId", i);
                    aci.RoleName = btAci.GetFldValue<string>("RoleName", i);
                    aci.DeptScope = btAci.GetFldValue<int>("DeptScope", i);
                    aci.DeptIds = btAci.GetFldValue<string>("DeptIds", i);
                    aci.CreDir = btAci.GetFldValue<int>("CreDir", i) != 0;
                    aci.CreFile = btAci.GetFldValue<int>("CreFile", i) != 0;
                    aci.DelDir = btAci.GetFldValue<int>("DelDir", i) != 0;
                    aci.DelFile = btAci.GetFldValue<int>("DeleteFile", i) != 0;
                    aci.DownLoadFile = btAci.GetFldValue<int>("DownloadFile", i) != 0;
                    aci.RenameDir = btAci.GetFldValue<int>("RenameDir", i) != 0;
                    aci.UpdFile = btAci.GetFldValue<int>("UpdFile", i) != 0;
                    aci.ListSub = btAci.GetFldValue<int>("ListSub", i) != 0;

                    // Entries limited to departments resolve their DeptIds into names, collected
                    // with a comma separator, for example ids 3,7 become the two names joined by a
                    // comma.
                    if (aci.DeptScope != 0 && !string.IsNullOrEmpty(aci.DeptIds)) {
                        btDept.SetFilterIn("DeptId", aci.DeptIds);
                        succ = btDept.GetList(false, "DeptName");
                        if (!succ) {
                            this.SetErr(btDept.ErrInfo);
                            return null;
                        }
                        // Reset for each entry so one entry's department names never carry over to
                        // the next.
                        deptNames = "";
                        for (int j = 0; j < btDept.RecordNum; j++) {
                            Pubfunc.f_appItemToList(btDept.GetFldValue<string>("DeptName", j), ref deptNames, ",");
                        }
                        aci.DeptNames = deptNames;
                    }
                    acl.Add(aci);
                }
            }
        }
        return acl;
    }

    /// <summary>
    /// 设置Acl信息, Folder及其acl信息都是完整无缺的
    /// </summary>
    public bool SetAcl(cNFSFolder folder) {
        // Replaces the whole access list of a folder: the folder is first inserted if new,
        // otherwise its old entries are deleted, then every entry in folder.Acl is inserted.
        bool fOwnTrans = false;
        try {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref fOwnTrans);

            bool succ;
            BOTable btAci = this.SubTable("ES_NfsAuth");

            // A new folder goes through Save, which begins its own transaction while this one is
            // open and assigns the FolderId the entries need; an existing folder's own columns are
            // not written here.
            if(folder.OldFolderId == 0 || !folder.ExistsInDB) {
                if (!this.Save(folder))
                    return false;
            }
            else {
                // Every stored entry of the folder is removed, so entries missing from folder.Acl
                // are gone after the commit.
                btAci.SetFilter("FolderId", folder.FolderId);
                succ = btAci.Delete();
                if (!succ) {
                    this.SetErr(btAci.ErrInfo);
                    return false;
                }
            }                                   
            
            cNFSFolderAci aci;
            for(int i=0; i<folder.Acl.Count; i++) {
                aci = folder.Acl[i];
                // Entries without an id get one from the system sequence; existing ids are kept.
                if (aci.AuthId == 0)
                    aci.AuthId = DBHelper.GetSysId(this.st, CESEnum_SysId.SysIdNFSAuthId, 1);

                // FolderId is overwritten so each entry belongs to this folder, including one just
                // created by Save.
                aci.FolderId = folder.FolderId;  
                this.WriteAci(aci, i);
            }
            // All rows written by the loop are inserted in a single call.
            succ = btAci.Add2DB();
            if (!succ) {
                this.SetErr(btAci.ErrInfo);
                return false;
            }

            return this.CommitTrans(ref fOwnTrans);

        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.SetAcl:" + e.Message);
            return false;
        } finally {
            this.EndTrans(fOwnTrans);
        }
    }

    /// <summary>
    /// Combines a user's rights over a folder name and every ancestor folder name listed for the
    /// user; a right is granted if any of them grants it.
    /// </summary>
    public cNFSAci GetUserFolderAci(int userId, string folderName) {
        Dictionary<string, cNFSAci> folderAciLs = new Dictionary<string, cNFSAci>();

        BOTable bt = this.SubTable("ES_v_NfsUserAuth_Max_0");
        bt.SetFilter("UserId", userId);
        bool succ = bt.GetList();
        if (!succ) {
            this.SetErr(bt.ErrInfo);
            // Null signals a failed query; no matching folder instead yields a fresh cNFSAci with
            // nothing combined into it.
            return null;
        }

        cNFSAci aci;
        string folder;
        for(int i = 0; i<bt.RecordNum; i++) {            
            aci = new cNFSAci();

            aci.CreDir = bt.GetFldValue<int>("CreDir", i) != 0;
            aci.CreFile = bt.GetFldValue<int>("CreFile", i) != 0;
            aci.DelDir = bt.GetFldValue<int>("DelDir", i) != 0;
            aci.DelFile = bt.GetFldValue<int>("DeleteFile", i) != 0;
            aci.DownLoadFile = bt.GetFldValue<int>("DownloadFile", i) != 0;
            aci.RenameDir = bt.GetFldValue<int>("RenameDir", i) != 0;
            aci.UpdFile = bt.GetFldValue<int>("UpdFile", i) != 0;
            aci.ListSub = bt.GetFldValue<int>("ListSub", i) != 0;

            folder = bt.GetFldValue<string>("FolderName", i);
            // Dictionary.Add throws on a key already present, so two view rows with the same
            // FolderName for one user end in an exception to the caller.
            folderAciLs.Add(folder, aci);
        }
       
        cNFSAci finalAci = new cNFSAci();
        foreach (string fd in folderAciLs.Keys) {
            // Matches the exact name or an ancestor at a backslash boundary, case-sensitively: for
            // folderName \s\a\b, keys \s\a\b and \s\a match but \s\ab does not.
            if(fd == folderName || folderName.StartsWith(fd + @"\")) {
                // Rights are OR-ed, so CreFile on \s\a and DelFile on \s\a\b both hold for \s\a\b.
                finalAci.CreDir = finalAci.CreDir || folderAciLs[fd].CreDir;
                finalAci.CreFile = finalAci.CreFile || folderAciLs[fd].CreFile;
                finalAci.DelDir = finalAci.DelDir || folderAciLs[fd].DelDir;
                finalAci.DelFile = finalAci.DelFile || folderAciLs[fd].DelFile;
                finalAci.DownLoadFile = finalAci.DownLoadFile || folderAciLs[fd].DownLoadFile;
                finalAci.RenameDir = finalAci.RenameDir || folderAciLs[fd].RenameDir;
                finalAci.UpdFile = finalAci.UpdFile || folderAciLs[fd].UpdFile;
                finalAci.ListSub = finalAci.ListSub || folderAciLs[fd].ListSub;
            }
        }
        return finalAci;
    }

    /// <summary>
    /// Returns the user's folders as an XML string with one folder element per row, or an empty
    /// string when there are none or on error, with ErrNumber telling the two apart.
    /// </summary>
    public string GetUserFolder(int userId) {
        XmlDocument xd = new XmlDocument();
        try {
            BOTable bt = this.SubTable("ES_v_NfsUserAuth_Max_0");
            bt.SetFilter("UserId",userId);
            bool succ = bt.GetList();
            if (!succ) {
                this.SetErr(bt.ErrInfo);
                return "";
            }
            // The root element is never appended to the document; its OuterXml is still returned.
            XmlElement xe = xd.CreateElement("folders");
            XmlElement xe2;
            for(int i = 0; i<bt.RecordNum; i++) {
                xe2 = xd.CreateElement("folder");
                xe.AppendChild(xe2);

                xe2.SetAttribute("name", bt.GetFldValue<string>("FolderName", i));
                xe2.SetAttribute("path", bt.GetFldValue<string>("Path", i));
                xe2.SetAttribute("server", bt.GetFldValue<string>("Ip", i));
                // Numbers and rights are written as decimal strings, rights as 0 or 1 as stored.
                xe2.SetAttribute("port", bt.GetFldValue<int>("Port", i).ToString());
                xe2.SetAttribute("winUser", bt.GetFldValue<string>("WinUser", i));
                xe2.SetAttribute("winUserPwd", bt.GetFldValue<string>("WinUserPwd", i));
                xe2.SetAttribute("creDir", bt.GetFldValue<int>("CreDir", i).ToString());
                xe2.SetAttribute("delDir", bt.GetFldValue<int>("DelDir", i).ToString());
                xe2.SetAttribute("renameDir", bt.GetFldValue<int>("RenameDir", i).ToString());
                xe2.SetAttribute("creFile", bt.GetFldValue<int>("CreFile", i).ToString());
                xe2.SetAttribute("updFile", bt.GetFldValue<int>("UpdFile", i).ToString());
                xe2.SetAttribute("deleteFile", bt.GetFldValue<int>("DeleteFile", i).ToString());
                xe2.SetAttribute("downloadFile", bt.GetFldValue<int>("DownloadFile", i).ToString());
                xe2.SetAttribute("listSub", bt.GetFldValue<int>("ListSub", i).ToString());
            }
            // A user with no rows gets an empty string instead of an empty folders element.
            return xe.HasChildNodes ? xe.OuterXml : "";
        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.GetUserFolder:" + e.Message);
            return "";
        }
    }

    /// <summary>
    /// 返回可访问(读)的网络路径，用于选择附件空间目录时控制只能选择有此权限目录的子目录
    /// readable:true ==>返回有"可写"或"可读"权限的目录到folders
    /// writable:true ==>返回只有"可写"权限的目录到folders
    /// </summary>
    /// <param name="folders"> ,号分割的网络路径字符串</param>
    public bool NFS_listRemoteDir(int userId, bool readable, bool writeable, ref string folders) {
        // Fills folders with the comma-separated names of folders the user reaches, filtered by
        // the Readable and Writeable columns of the view.
        try {
            folders = "";
            // Asking for neither kind returns false with folders empty and no error set.
            if (!readable && !writeable) return false;

            this.ClearValuesAndFilter();

            bool succ;
            BOTable bt = this.SubTable("ES_v_NfsUserAuth");
            bt.SetFilter("UserId", userId);
            if (readable) {
                bt.SetFilter("Readable", 1);
                bt.SetFilter("Writeable", 0);
                succ = bt.GetList();
                if (!succ) {
                    this.SetErr(bt.ErrInfo);
                    return false;
                }
            }
            // The filters are set on the same sub table each time, and the later queries pass true
            // as the fourth argument of GetList, which the first does not.
            if (writeable) {
                bt.SetFilter("Readable",0);
                bt.SetFilter("Writeable",1);
                succ = bt.GetList(false, "", "", true);
                if (!succ) {
                    this.SetErr(bt.ErrInfo);
                    return false;
                }
            }
            if (readable && writeable) {
                bt.SetFilter("Readable", 1);
                bt.SetFilter("Writeable", 1);
                succ = bt.GetList(false, "", "", true);
                if (!succ) {
                    this.SetErr(bt.ErrInfo);
                    return false;
                }
            }

            // The names come from whatever rows the sub table holds after the last query run.
            folders = "";
            for (int i = 0; i < bt.RecordNum; i++) {
                Pubfunc.f_appItemToList(bt.GetFldValue<string>("FolderName", i), ref folders, ",");
            }
            return true;
        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.NFS_listRemoteDir:" + e.Message);
            // folders is emptied on an exception, so callers never see a partial list.
            folders = "";
            return false;
        }
    }

    /// <summary>
    /// Path是远程系统确保合法的远程路径,如果不合法，返回false.
    /// hostDir:传出远程目录的目标目录
    /// path:传出目标目录对应的网络路径
    /// </summary>
    public bool CheckAcl(string remoteSpec, int userId, CESEnum_AclType aclType, ref string hostDir, ref string path) {
        string objName = "";
        string folderPath = "";
        int pathLs;
        bool succ;
        bool isUploadFolder = false;
        bool granted = false;
        int serverId = 0;
        string serverPath = "";
        // remoteSpec is normalized before the try block, so a null value throws to the caller
        // instead of being recorded by SetErr.
        remoteSpec = remoteSpec.Trim();
        // Every doubled backslash becomes one and all trailing ones go, so \\srv\share\a\ becomes
        // \srv\share\a, which splits into an empty first part, srv, share and a.
        remoteSpec = remoteSpec.Replace(@"\\", @"\");
        if (remoteSpec.EndsWith(@"\"))
            remoteSpec = remoteSpec.TrimEnd('\\');

        try {
            BOTable btAci = this.SubTable("ES_v_NfsUserAuth");
            // Each type adds the right columns it needs; a type without a case here checks only
            // the user.
            switch (aclType) {
                case CESEnum_AclType.CreDir:
                    btAci.SetFilter("CreDir", 1);
                    break;
                case CESEnum_AclType.DownLoadFile:
                case CESEnum_AclType.DownLoadFolder:
                    btAci.SetFilter("DownLoadFile", 1);
                    break;
                // Uploading a file needs both creating and updating files.
                case CESEnum_AclType.UpLoadFile:
                    btAci.SetFilter("CreFile", 1);
                    btAci.SetFilter("UpdFile", 1);
                    break;
                case CESEnum_AclType.UpLoadFolder:
                    btAci.SetFilter("CreDir", 1);
                    btAci.SetFilter("CreFile", 1);
                    btAci.SetFilter("UpdFile", 1);
                    break;
            }
            btAci.SetFilter("UserId", userId);

            // 查询
            string[] folders = remoteSpec.Split('\\');  //\\server\folder1\folder2\file1.txt
            pathLs = folders.Length;
            // For a file download the last part is the file name and the walk starts at its
            // folder, one level shorter.
            if (aclType == CESEnum_AclType.DownLoadFile){
                objName = folders[folders.Length - 1];
                pathLs--;
            }
            folderPath = remoteSpec;
            // For \srv\share\a\f.txt the names tried are \srv\share\a, then \srv\share, then \srv
            // and so on; objName holds the part cut off before each try.
            for (int j = pathLs - 1; j >-1; j-- ){   //去掉传入路径的最后一级路径，
                if(!string.IsNullOrEmpty(objName))  
                    folderPath = folderPath.Substring(0, folderPath.Length - objName.Length - 1);
                btAci.SetFilter("FolderName", folderPath);
                // Each try fetches only Path, ServerId and FolderId.
                succ = btAci.GetList(false, "Path,ServerId,FolderId");
                if (!succ) {
                    this.SetErr(btAci.ErrInfo);
                    return false;
                }
                // 当前路径串没有对应的权限
                if (btAci.RecordNum == 0) {
                    // 当前路径串不是实际路径
                    if(!isUploadFolder && aclType == CESEnum_AclType.UpLoadFile) {
                        // The first failed level of an upload adds CreDir to the filters once,
                        // since a file can then only go where directories may be created.
                        isUploadFolder = true;
                        btAci.SetFilter("CreDir", 1);
                    }                        
                    // The part at index j is the last part of folderPath, so the next pass strips
                    // it.
                    objName = folders[j];
                }
                // 当前路径串有对应的权限
                else{
                    // Any matching level grants access, even when the walk goes on.
                    granted = true;
                    // Only the first, deepest match fills hostDir and path, and only if the caller
                    // passed hostDir empty.
                    if (string.IsNullOrEmpty(hostDir)) {
                        hostDir = folderPath;
                        path = btAci.GetFldValue<string>("Path", 0);
                    }

                    // A row with a positive FolderId ends the walk and names the server and path
                    // used below; rows without one let the walk continue upward.
                    if (btAci.GetFldValue<int>("FolderId", 0) > 0) {
                        serverId = btAci.GetFldValue<int>("ServerId", 0);
                        serverPath = btAci.GetFldValue<string>("Path", 0);
                        break;
                    }
                    else {
                        if (!isUploadFolder && aclType == CESEnum_AclType.UpLoadFile) {
                            isUploadFolder = true;
                            btAci.SetFilter("CreDir", 1);
                        }
                        objName = folders[j];
                    }
                }
            }
            // With a real folder found, GetAcl is run for it only to surface errors; its list and
            // folder are discarded.
            if(serverId != 0) {
                cNFSFolder dummy =null;
                this.GetAcl(serverPath, serverId, "", userId, ref dummy);
                if (this.ErrNumber != 0)
                    return false;
                if (string.IsNullOrEmpty(hostDir))
                    hostDir = folderPath;
                return true;
            }
            // Without a positive FolderId the result is whether any level matched at all.
            return granted;
        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.CheckAcl:" + e.Message);
            return false;
        }        
    }

    /// <summary>
    /// 检查旧Folder对应的ServerIp和folderPath是否存在isSystem=true的附件空间,如果存在且文件不存在或者不合法则返回false
    /// </summary>
    public bool CheckSystemFiles(string newServerIp, int newServerPort, string winUser,string winUserPwd, string newFolderPath, int appId, int folderId) {
        // Lists the files in each attachment folder under the new server and path, and returns
        // true only if every attachment file name recorded for the folder is among them.
        try {
            XmlDocument xd = new XmlDocument();
            XmlElement xe;
            int i, j;
            string relaFolder;
            string files;
            string phyName;
            Dictionary<string, string> phyFiles = new Dictionary<string, string>();
            
            // The shared command object is created on first use.
            if(NFSCmd.g_oNFSCmd == null) NFSCmd.GetNFSCmd(this.st);

            bool succ;
            // A positive appId changes the database of this repository's connection state to that
            // application's Db, and it stays changed after the method returns.
            if(appId >0) {
                BOTable bt = this.SubTable("ES_Application");
                bt.SetFilter("AppId", appId);
                succ = bt.GetOne("Db");
                if (!succ) {
                    this.SetErr(bt.ErrInfo);
                    return false;
                }
                this.m_oConnState.db = bt.GetFldValue<string>("Db");
            }
            BOTable btSys = SubTable("ES_v_CaseLink_CasePic_RcAdd");
            btSys.SetFilter("NFSFolderId", folderId);
            succ = btSys.GetList(true, "RelaFolder");
            if (!succ) {
                this.SetErr(btSys.ErrInfo);
                return false;
            }
             // 没有附件空间时直接返回
            if (btSys.RecordNum == 0) return true;

            // get all system folder files
            for(i=0; i<btSys.RecordNum; i++) {
                files = "";
                relaFolder = btSys.GetFldValue<string>("RelaFolder", i);
                // Each attachment folder is listed at the new location as newFolderPath, a
                // backslash, then its relative folder, and the reply is read as XML.
                files = NFSCmd.g_oNFSCmd.ListFile(newServerIp, newServerPort, winUser, winUserPwd, newFolderPath + "\\" + relaFolder);
                    
                // An empty reply or one that fails to parse returns false without recording an
                // error.
                if (string.IsNullOrEmpty(files)) return false;
                
                try {
                    xd.LoadXml(files);
                } catch (Exception e) {
                    e.Source = "";
                    // error
                    return false;
                }
                xe = xd.DocumentElement;
                if (xe == null) return false;
                // The name attribute of every child is pooled in one set, so a file found in any
                // listed folder counts for all of them.
                for(j=0; j<xe.ChildNodes.Count; j++) {
                    phyName = ((XmlElement)xe.ChildNodes[j]).GetAttribute("name");
                    if (!phyFiles.ContainsKey(phyName))
                        phyFiles.Add(phyName, "");                    
                }
            } 
            btSys.ClearValues();
            succ = btSys.GetList(false, "PhyFileName,RelaFolder");
            if (!succ) {
                this.SetErr(btSys.ErrInfo);
                return false;
            }

            for (i = 0; i < btSys.RecordNum; i++) {
                // Example: recorded PhyFileName p1.jpg passes if any listed folder held p1.jpg;
                // otherwise 42211 is set with the relative folder and file name.
                if (!phyFiles.ContainsKey(btSys.GetFldValue<string>("PhyFileName",i))) {
                    SetErr(42211, "NFSFolder.CheckSysFiles", btSys.GetFldValue<string>("RelaFolder", i) + "\\" + btSys.GetFldValue<string>("PhyFileName",i));
                    return false;
                }
            }
            return true;
        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.CheckSystemFiles:" + e.Message);
            return false;
        }
    }


    /// <summary>
    /// 检查NFS是不是和其他已存在的NFS路径交叉，udpate也算（两条相同数据，只要alias不同）   
    /// </summary>
    public bool CheckNFSFolderPathCross(string newIPs, string newPath, int folderId = 0, string ip ="", string path= "", int appId = 0) {
        // Returns false when the new path lies inside, contains or equals a folder on a shared IP
        // in any application's database, and true when none overlaps.
        try {
            this.ClearValuesAndFilter();
            // A missing IP list or path returns false with no error recorded.
            if (string.IsNullOrEmpty(newIPs) || string.IsNullOrEmpty(newPath)) return false;

            // 获取所有系统
            cESApplications esApps = this.appRepo.GetAll();
            if (appRepo.ErrNumber != 0)
                this.ThrowError(this.appRepo.ErrInfo);

            // 获取所有的nfsFolder
            string conn = "";
            bool succ = false;
            cNFSFolders nfsFolders = new cNFSFolders();
            // Each application's folders are read by reconnecting the main table to that
            // application's Db; only Ip, Path and AppId are kept.
            for(int i = 0; i<esApps.Count; i++) {
                this.MainTable.ClearValuesAndFilter();
                conn = esApps[i].Db;
                this.MainTable.Connect(this.st, conn);
                succ = this.MainTable.GetList();
                if (!succ) {
                    this.ThrowError(this.MainTable.ErrInfo);
                }
                for(int j =0; j<this.MainTable.RecordNum; j++) {
                    cNFSFolder folder = new cNFSFolder();
                    folder.Ip = this.MainTable.GetFldValue<string>("Ip", j);
                    folder.Path = this.MainTable.GetFldValue<string>("Path", j);
                    folder.AppId = this.MainTable.GetFldValue<int>("AppId", j);
                    nfsFolders.Add(folder);
                }
            }

            // 进行匹配
            string newFolder = "";
            string oldFolder = "";
            // Both the new IPs and each stored Ip are split on commas and compared exactly, so a
            // space after a comma stops two equal IPs from matching.
            string[] ips = newIPs.Split(',');
            string[] ipSplit;
            for(int i =0; i<nfsFolders.Count; i++) {
                cNFSFolder folder = nfsFolders[i];
                // When editing, the stored record with the old ip, path and application is skipped
                // so a folder is not compared with itself.
                if (folderId != 0 && folder.Ip == ip && folder.Path == path && folder.AppId == appId)
                    continue;
                ipSplit = folder.Ip.Split(',');
                    
                for(int j = 0; j < ips.Length; j++) {
                    for(int k = 0; k<ipSplit.Length; k++) {
                        if(ips[j] == ipSplit[k]) {
                            // Paths are lowercased and given a trailing backslash, so D:\Share\A
                            // crosses d:\share, while D:\Share\AB and D:\Share\A do not.
                            newFolder = newPath.ToLower() + "\\";
                            oldFolder = folder.Path.ToLower() + "\\";
                            if(newFolder.IndexOf(oldFolder) > -1 || oldFolder.IndexOf(newFolder) > -1) {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.CheckNFSFolderPathCross:" + e.Message);
            return false;
        } finally {
            // The main table was connected to each application's database in turn; it goes back to the repository's own.
            this.MainTable.Connect(this.m_oDba);
        }
    }


    /// <summary>
    /// Removes a server row once no folder refers to it; it returns nothing and reports problems
    /// only through SetErr.
    /// </summary>
    private void DeleteNFSServerByLastFolder(int serverId) {
        this.ClearValuesAndFilter();
        bool fOwnTrans = false;
        try {
            this.BeginTrans(ref fOwnTrans);

            this.MainTable.SetFilter("ServerId", serverId);
            bool succ = this.MainTable.GetList(false, "FolderId");
            if (!succ) {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            // A server still used by any folder is kept, and the transaction ends without a
            // commit.
            if (this.MainTable.RecordNum > 0)
                return;

            BOTable btSer = this.SubTable("ES_NFSServer");
            btSer.SetFilter("ServerId", serverId);
            // The server row is read before deleting it, so a missing row surfaces as an error
            // through ThrowError.
            succ = btSer.GetOne("ServerId");
            if (!succ) {
                this.ThrowError(btSer.ErrInfo);
            }
            succ = btSer.Delete();
            if (!succ) {
                this.ThrowError(btSer.ErrInfo);
            }
            this.CommitTrans(ref fOwnTrans);
            return;
        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.DeleteNFSServerByLastFolder:" + e.Message);
            return;
        } finally {
            this.EndTrans(fOwnTrans);
        }
    }


    /// <summary>
    /// Moves every folder with UseFor 1 under a new root, keeping only the last part of its old
    /// path.
    /// </summary>
    public bool UpdateSysNFSFolderPath(string folderPath){
        bool fOwnTrans = false;
        try {
            this.BeginTrans(ref fOwnTrans);

            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("UseFor", 1);
            bool succ = this.MainTable.GetList(false, "FolderId,ServerName,Path");
            if (!succ) {
                this.ThrowError(this.MainTable.ErrInfo);
            }

            string path;
            for (int i = 0; i < this.MainTable.RecordNum; i++) {
                path = this.MainTable.GetFldValue<string>("Path", i);
                // The new path is folderPath, a backslash, ServerName, then the old path from its
                // last backslash on: root E:\sys, server srv1 and old path \\x\y\data give
                // E:\sys\srv1\data.
                path = folderPath + "\\" + this.MainTable.GetFldValue<string>("ServerName", i) + path.Substring(path.LastIndexOf("\\"));
                this.MainTable.SetFldValue("Path", path, i);
            }
            // The loop changed only Path, and this update names FolderId and Path after -1.
            succ = this.MainTable.Update2DB(-1,"FolderId","Path");
            if (!succ) {
                this.ThrowError(this.MainTable.ErrInfo);
            }
            return this.CommitTrans(ref fOwnTrans);

        } catch (Exception e) {
            this.SetErr("Error in NFSFolderRepo.UpdateRootPath:" + e.Message);
            return false;
        } finally {
            this.EndTrans(fOwnTrans);
        }
    }
}
