/*
 * Keeps a local SQLite database in step with definition tables read from a remote database, and
 * also holds a fixed set of case working tables that are defined in code. OpenLocalDB must run
 * first: through ConnectLocal it sets both accessors and the local path, then StandDef2Local
 * copies the column layout of the standard definition tables and CreateLocalDBTable creates the
 * case tables. For one report id, IfNeedFetchTmpTableWithVer (or its Word twin) compares the local
 * Ver/TableVer with the remote Ver. When they differ, a batch of remote selects runs, and
 * EmptyCompleteTable writes each result into its local table after deleting the old rows. Two
 * caches are shared by all of this: caseTables holds the in-code definitions, and defTables holds
 * BOTable objects built from remote column layouts, keyed by lowercase name. CloseLocalDB copies
 * every table and view of the local database into a file named from the server and database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObraVan;
using System.IO;
using System.Windows.Forms;

//copy db-relative table from global db to local db
public class LocalDB : ESBaseObj
{
    #region fields

    /// <summary>
    /// Case table definitions built by InitLocalDBTable, keyed by the exact table name given there
    /// (for example "case_dd"), so a lookup with a plain Dictionary index is case-sensitive.
    /// </summary>
    private Dictionary<string, BOTable> caseTables = new Dictionary<string, BOTable>();
    /// <summary>
    /// BOTable objects shaped from remote or local recordset columns, always keyed by the
    /// lowercased table name (for example "es_tmp"), and reused by every later sync so column
    /// layouts are read only once.
    /// </summary>
    private Dictionary<string, BOTable> defTables = new Dictionary<string, BOTable>();

    /// <summary>
    /// Accessor for the local SQLite file; every sqlite_master query and every local write in this
    /// class goes through it, so it must be set by ConnectLocal before any of them run.
    /// </summary>
    private IDBAccessor localAccessor;
    /// <summary>
    /// Accessor for the remote database; its batch queries feed EmptyCompleteTable, and the version
    /// checks read the remote Ver through it.
    /// </summary>
    private IDBAccessor remoteAccessor;

    /// <summary>
    /// Connection settings kept from ConnectLocal; isWeb decides whether parameterised syncs
    /// replace rows, and server/db form the file name used by CloseLocalDB.
    /// </summary>
    private CESTypeConnState connState = new CESTypeConnState();// sql
    /// <summary>
    /// Path of the local database; empty until ConnectLocal sets it, which is why InitLocalDBTable
    /// only connects case_pic and case_link when it is non-empty.
    /// </summary>
    private string localDbPath = "";//sqlite

    internal bool UseLocal { get; set; }
    internal string LocalDbPath
    {
        get { return localDbPath; }
    }

    /// <summary>
    /// Guarded access to the local accessor: reading it before ConnectLocal throws instead of
    /// handing out null, and DeleteRecords relies on that.
    /// </summary>
    public IDBAccessor Dba
    {
        get
        {
            if (localAccessor == null)
            {
                throw new ESProgException("The LocalDB has not been connected.");
            }
            return localAccessor;
        }
    }


    #endregion

    #region method

    /// <summary>
    /// get table structure
    /// </summary>
    private void InitLocalDBTable()
    {
        // Builds nine case table definitions in memory and does not touch the database; creating
        // them is CreateLocalDBTable's job. Because Dictionary.Add throws on a duplicate key, a
        // second call without caseTables.Clear() would fail, so every caller runs it only when
        // caseTables is empty.
        BOTable t = null;

        t = new BOTable();
        t.SetTableName("case_dd", "", "", "", "");
        // The sixth AddField argument marks key columns, so case_dd has a composite key of kk plus
        // cboName; the other columns pass false.
        t.AddField("kk", ESDataTypes.esdatatypeText, "", "", 0, true, CESEnum_SysId.none);
        t.AddField("cboName", ESDataTypes.esdatatypeText, "", "", 0, true, CESEnum_SysId.none);
        t.AddField("colOnSheet", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("nameOnSheet", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("ddType", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("canEdit", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("baseType", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("waiting", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("SpecialBaseType", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        caseTables.Add(t.TableName, t);

        t = new BOTable();
        t.SetTableName("case_dd_rf", "", "", "", "");
        t.AddField("kk", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("cboName", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("rtfId", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("rttId", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("rn", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("cn", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("locked", ESDataTypes.esdatatypeNumeric, "", "", 0, false);

        caseTables.Add(t.TableName, t);

        t = new BOTable();
        t.SetTableName("case_dd_v", "", "", "", "");
        t.AddField("kk", ESDataTypes.esdatatypeText, "", "", 0, false, CESEnum_SysId.none);
        t.AddField("cboName", ESDataTypes.esdatatypeText, "", "", 0, false, CESEnum_SysId.none);
        t.AddField("v", ESDataTypes.esdatatypeText, "", "", 0, false, CESEnum_SysId.none);

        caseTables.Add(t.TableName, t);

        //attachment
        t = new BOTable();
        // Only the case_pic and case_link definitions are bound to the local file at this point;
        // the rest get their accessor when CreateLocalDBTable connects each one to localAccessor.
        if (!string.IsNullOrEmpty(localDbPath))
        {
            t.ConnectLocal(localDbPath, "");
        }
        t.SetTableName("case_pic", "", "", "", "");

        t.AddField("kk", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("no", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("state", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("name", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("type", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("path", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("rtfId", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("sh", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("r", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("c", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("upd", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("SaveInto", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("NFSFolderId", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("NFSFolder", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("RelaFolder", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("PhyFileName", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("FolderPath", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("Ip", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("Port", ESDataTypes.esdatatypeNumeric, "", "", 0, false);

        t.AddField("FromNo", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("WinUser", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("WinUserPwd", ESDataTypes.esdatatypeText, "", "", 0, false);

        t.AddField("HaveThumbnail", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("ThumbnailName", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("ThumbnailPath", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("W", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("H", ESDataTypes.esdatatypeNumeric, "", "", 0, false);

        caseTables.Add(t.TableName, t);

        //link
        t = new BOTable();
        if (!string.IsNullOrEmpty(localDbPath))
        {
            t.ConnectLocal(localDbPath, "");
        }
        t.SetTableName("case_link", "", "", "", "");
        t.AddField("kk", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("no", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("state", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("name", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("type", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("path", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("rtfId", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("sh", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("r", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("c", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("upd", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("SaveInto", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("NFSFolderId", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("NFSFolder", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("RelaFolder", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("PhyFileName", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("FolderPath", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("Ip", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("Port", ESDataTypes.esdatatypeNumeric, "", "", 0, false);

        t.AddField("FromNo", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("WinUser", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("WinUserPwd", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("Display", ESDataTypes.esdatatypeText, "", "", 0, false);

        t.AddField("FileName", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("Rn", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("Cn", ESDataTypes.esdatatypeNumeric, "", "", 0, false);

        caseTables.Add(t.TableName, t);
        // fill property
        t = new BOTable();
        t.SetTableName("rt_fillprop", "", "", "", "");
        t.AddField("RtId", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("FldsHasAuth", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("FldsHasAutoIdBefSave", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("indexSpec", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("FldIdsHasAutoIdBeforeSave", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("FldsHasBarcodeBefSave", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("TId", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("FldsBase64", ESDataTypes.esdatatypeText, "", "", 0, false);
        caseTables.Add(t.TableName, t);

        t = new BOTable();
        t.SetTableName("case_format", "", "", "", "");
        t.AddField("kk", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("rtfId", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("sh", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("r", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("c", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("data", ESDataTypes.esdatatypeText, "", "", 0, false);

        caseTables.Add(t.TableName, t);

        //local cache for the map of formula params rn cn
        t = new BOTable();
        t.SetTableName("xlRnCn", "", "", "", "");
        // xlRnCn has a four-column key (kk, tabId, rn0, cn0), so rn/cn are stored once per
        // original position in a given tab.
        t.AddField("kk", ESDataTypes.esdatatypeText, "", "", 0, true);
        t.AddField("tabId", ESDataTypes.esdatatypeNumeric, "", "", 0, true);
        t.AddField("rn0", ESDataTypes.esdatatypeNumeric, "", "", 0, true);
        t.AddField("cn0", ESDataTypes.esdatatypeNumeric, "", "", 0, true);
        t.AddField("rn", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("cn", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("delMark", ESDataTypes.esdatatypeNumeric, "", "", 0, false);

        caseTables.Add(t.TableName, t);

        //form control properties
        t = new BOTable();
        t.SetTableName("case_formcontrol", "", "", "", "");

        t.AddField("kk", ESDataTypes.esdatatypeText, "", "", 0, false);
        t.AddField("stdId", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("ct", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("maxOfRow", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("rtfId", ESDataTypes.esdatatypeNumeric, "", "", 0, false);
        t.AddField("data", ESDataTypes.esdatatypeText, "", "", 0, false);

        caseTables.Add(t.TableName, t);
    }
    
    /// <summary>
    /// Creates every case table in the local database, filling the definitions first when the cache
    /// is empty. It needs localAccessor to be set, and it stops at the first table whose Create
    /// fails, throwing that table's error text.
    /// </summary>
    internal void CreateLocalDBTable()
    {
        if (caseTables.Count == 0)
        {
            InitLocalDBTable();
        }

        foreach (BOTable t in caseTables.Values)
        {
            // Connect is called again on each run, so the definitions always point at the current
            // local accessor, even after a reconnect to another file.
            t.Connect(localAccessor);
            if (!t.Create(false, -1))
            {
                throw new ESProgException(t.ErrDescription);
            }
        }
    }

    /// <summary>
    /// Returns the cached case table definition for a name, building the cache on first use; it
    /// never creates the table in the database.
    /// </summary>
    public BOTable GetLocalTable(string tableName)
    {
        if (caseTables.Count == 0)
        {
            InitLocalDBTable();
        }

        // The lookup is exact and case-sensitive, so "CASE_DD" gives null here; GetLocalTableObj
        // ignores case instead.
        if (!caseTables.ContainsKey(tableName))
        {
            return null;
        }
        return caseTables[tableName];
    }

    /// <summary>
    /// Sets up both sides of the sync. The remote accessor is always built from st; the local file
    /// path is dbPath, or st.db when dbPath is null or empty.
    /// </summary>
    internal void ConnectLocal(CESTypeConnState st, string dbPath = "")
    {
        remoteAccessor = DBHelper.CreateDba(st, "");//remote db
        connState = st;

        string dbPath_ = dbPath;
        // Example: ConnectLocal(st) with st.db = "main.db" opens the local accessor on "main.db".
        if (string.IsNullOrEmpty(dbPath_))
        {
            dbPath_ = st.db;
        }

        localAccessor = DBHelper.CreateDba2Local(dbPath_, "");//local db  
        // The path is stored after the accessor is created, and InitLocalDBTable reads it when it
        // builds the case_pic and case_link definitions.
        localDbPath = dbPath_; 
    }

    /// <summary>
    /// Full open sequence. The order matters: the caches are cleared, then the accessors are set,
    /// then the definition table layouts are copied, and only then are the case tables created
    /// against the new local file.
    /// </summary>
    internal void OpenLocalDB(CESTypeConnState st, string dbPath = "")
    {
        try
        {
            // Clearing both caches makes a reopen rebuild every BOTable against the new accessors
            // and path, instead of reusing objects bound to the previous database.
            caseTables.Clear();
            defTables.Clear();
            ConnectLocal(st, dbPath);

            // bCreate = true skips OmitCachedTables, so the layout of every standard table is
            // fetched even when the local file already has it.
            StandDef2Local(true);

            CreateLocalDBTable();
        }
        catch (Exception ex)
        {
            // Any failure from the three steps is re-raised through ThrowError with the method
            // name prefixed to the original message.
            ThrowError("Error in LocalDB.OpenLocalDB: " + ex.Message);
        }
    }

    /// <summary>
    /// Reports whether the local ES_Tmp already holds a row for rtId. It uses a throwaway BOTable,
    /// so the cached defTables entry keeps its filter, and it needs ES_Tmp to exist locally, which
    /// StandDef2Local ensures.
    /// </summary>
    internal bool IsCachedRT(string rtId)
    {
        BOTable t = new BOTable();
        t.Connect(localAccessor);
        t.SetTableName("ES_Tmp", "", "", "", "");
        t.AddField("RtId", ESDataTypes.esdatatypeText);
        t.SetFilter("RtId", rtId);
        t.GetOne();

        // GetOne reads at most one row; RecordNum of 1 or more means the report definition was
        // cached before.
        return t.RecordNum >= 1;
    }

    /// <summary>
    /// Builds the dump file name from the application base directory, server and database. Example:
    /// server "srv" and db "main" give BaseDirectory + "_srv_main.eld".
    /// </summary>
    private static string GetLocalDBFileName(CESTypeConnState st)
    {
        string ss = AppDomain.CurrentDomain.BaseDirectory + "_" + st.server + "_" + st.db + ".eld";
      
        return ss;
    }

    /// <summary>
    /// Removes from ls every table that already exists in the local database, and makes sure
    /// defTables holds a BOTable for each one it removes, so later syncs can address those tables
    /// without fetching their remote layout.
    /// </summary>
    private void OmitCachedTables(List<string> ls)
    {
        string sSql = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name = '{0}'";

        string s = "";
        string sTabName = "";
        bool bCached = false;
        IESRecordset rs;

        // The loop runs backwards so that RemoveAt(i) only shifts entries that were already
        // visited. Example: [ES_Tmp, ES_Rules] with only ES_Rules cached removes index 1 and
        // leaves [ES_Tmp].
        for (int i = ls.Count - 1; i >= 0; i--)
        {
            bCached = false;
            sTabName = ls[i];
            s = string.Format(sSql, sTabName);
            rs = localAccessor.ExecQuery(s);
            using (rs)
            {
                // count(*) always returns one row, so eof only guards an unexpected empty result;
                // a count above 0 means a table of that exact name is in sqlite_master.
                if (!rs.eof && rs.get_fieldsInt(0) > 0)
                {
                    bCached = true;
                }
            }

            if (bCached)
            {
                ls.RemoveAt(i);

                //create BOTable instance for local table
                s = string.Format("select * from {0} where 1=2 ", sTabName);

                // The "where 1=2" query returns no rows but still carries the column names and
                // types that CreateLocalBOTable reads.
                rs = localAccessor.ExecQuery(s);
                
                BOTable t;

                using (rs)
                {
                    sTabName = sTabName.ToLower();

                    // An existing cached object is reused and only rebound and cleared, so a table
                    // is never added to defTables twice.
                    if (defTables.ContainsKey(sTabName))
                    {
                        t = defTables[sTabName];
                        t.JoinTrans(localAccessor);
                        t.ClearValuesAndFilter();
                    }
                    else
                    {
                        t = CreateLocalBOTable(sTabName, rs);
                        t.JoinTrans(localAccessor);//local
                        defTables.Add(sTabName, t);
                    }
                }
            }// bCached
        }// for
    }

    /// <summary>
    /// Brings the standard definition tables into the local database. It fetches a zero-row
    /// recordset for each table in one remote batch, then creates each table locally or empties it,
    /// and finally adds the unique indexes. Any error is re-raised through ThrowError with the
    /// given code.
    /// </summary>
    internal void StandDef2Local(bool bCreate = false)
    {
        try
        {
            string tabs = "ES_Tmp,ES_TmpWord,ES_TmpProp,ES_TmpSheet,ES_TmpPic,ES_SheetProp,"
            + "ES_SignFld,ES_Rtts,ES_WftFld,ES_WorkFlow,ES_WfTask,ES_WfLink,ES_WftAuth,ES_WftAuthScope,ES_WftDataTrans,ES_WftDeadLine,ES_WftJointCond,ES_WftRoles,ES_WftRules,ES_WftNotices,"
            + "ES_FillStd,ES_v_RtfLink,ES_v_DataTable,ES_v_RTFSTD,ES_v_RTFIDBIND,ES_v_Rtfs,"
            + "ES_v_WftRules,ES_v_Rtts,ES_v_WftFld,ES_v_RuleQry,ES_v_AllUpdRules,ES_v_RuleInsDeta,"
            + "ES_Rules,ES_v_Rtf_FilePropBind,ES_StdFormControl"
            + ",ES_v_RuleProcedure,ES_v_RuleProcedureParam";

            // The list has no empty entries because the string has no leading, trailing or doubled
            // commas.
            List<string> tabLs = tabs.Split(',').ToList<string>();

            // Without bCreate, tables already present locally are skipped, and when nothing is
            // left the remote batch and CreateIndex are not run at all.
            if (!bCreate)
            {
                OmitCachedTables(tabLs);// table existed

                if (tabLs.Count == 0)
                {
                    return;
                }
            }

            List<string> tabLs2 = new List<string>();
            
            // initial case
            remoteAccessor.BeginQueryBatch();
            // Each call queues one query and appends the table name to tabLs2 in the same order,
            // so tabLs2[i] names the i-th batch result.
            for (int i = 0; i < tabLs.Count; i++)
            {
                SelectTableStructure(tabLs2, tabLs[i]);
            }
            remoteAccessor.ExecQueryBatch();

            IESRecordset rs = null;

            // get_rsListItem(i) is read in the same order the queries were queued, so the index
            // alone pairs each recordset with its table name.
            for (int i = 0; i < tabLs2.Count; i++)
            {
                rs = remoteAccessor.get_rsListItem(i);

                // With no parameters and no condition, EmptyCompleteTable creates a table not yet
                // in defTables, or deletes every row of one that is; the zero-row recordset adds
                // nothing.
                EmptyCompleteTable(tabLs2[i], rs);
            }

            // The indexes come after the loop because they need ES_Tmp, ES_v_DataTable, ES_Rtts,
            // ES_v_Rtfs and ES_FillStd to exist locally.
            CreateIndex();
        }
        catch (Exception ex)
        {
            ThrowError(33602, ex.Message);
        }
    }//StandDef2Local

    /// <summary>
    /// Adds one unique index to each of five local definition tables. IF NOT EXISTS lets
    /// StandDef2Local call this on every run without error.
    /// </summary>
    private void CreateIndex()
    {
        cESParams ps = new cESParams();
        string s = "";

        // A unique index makes SQLite reject a second row with the same key. These are the same
        // five tables that CopyRsToLocalDB reads with distinct or de-duplicated queries.
        s = "CREATE UNIQUE INDEX IF NOT EXISTS idx_ES_Tmp on ES_Tmp(RtId)";
        localAccessor.ExecSql(ref s, ps);

        s = "CREATE UNIQUE INDEX IF NOT EXISTS idx_ES_DataTable on ES_v_DataTable(DtId)";
        localAccessor.ExecSql(ref s, ps);

        s = "CREATE UNIQUE INDEX IF NOT EXISTS idx_ES_Rtts on ES_Rtts(rttId)";
        localAccessor.ExecSql(ref s, ps);

        s = "CREATE UNIQUE INDEX IF NOT EXISTS idx_ES_Rtfs on ES_v_Rtfs(rtfId)";
        localAccessor.ExecSql(ref s, ps);

        s = "CREATE UNIQUE INDEX IF NOT EXISTS idx_ES_fillstd on ES_fillStd(StdId)";
        localAccessor.ExecSql(ref s, ps);
    }//CreateIndex()

    /// <summary>
    /// query remote table along with getting data struct of remote table
    /// </summary>
    private void SelectTableStructure(List<string> ls, string tabName)
    {
        // Queues a zero-row query on the remote batch to capture a table's column layout, and
        // records the name in ls so the caller can match the batch results by position.
        ls.Add(tabName);

        string sSql = "";

        cESParams ps = new cESParams();

        // ES_Tmp and ES_TmpWord get an extra TableVer column, copied from ver, so the local copy
        // has a column to hold the version its dependent tables were synced at.
        if (tabName.ToUpper() == "ES_TMP" || tabName.ToUpper() == "ES_TMPWORD")// ver saved in another column sometimes
        {
            sSql = string.Format("select *,ver as TableVer from {0} where 1=2", tabName);
        }
        else
        {
            sSql = string.Format("select * from {0} where 1=2", tabName);
        }
        // Inside BeginQueryBatch/ExecQueryBatch this only adds the query to the batch; the
        // recordset is read later through get_rsListItem.
        remoteAccessor.ExecQuery(sSql, ps);
    }

    /// <summary>
    /// Queues a remote data query for one table, and appends the table name to ls and its condition
    /// to ls2 at the same position. EmptyCompleteTable later uses that condition to delete the
    /// matching local rows before inserting.
    /// </summary>
    private void SelectTableLocal(List<string> ls, List<string> ls2, string tabName, cESParams ps, string sCond = "")
    {
        string sSql = "";
        // ls and ls2 must stay the same length, because callers read ls[i] and ls2[i] together
        // with the i-th batch result.
        ls.Add(tabName);
        ls2.Add(sCond);
        string col = "*";

        if (tabName.ToUpper() == "ES_TMP" || tabName.ToUpper() == "ES_TMPWORD")
        {
            col = "*,ver as TableVer";
        }

        if (sCond == "")
        {
            remoteAccessor.SelectTable(tabName, col, ps);
        }
        else
        {
            // The alias "a" lets conditions refer to the outer row. Example: ES_FillStd with its
            // condition becomes "select * from ES_FillStd a where exists (select 1 from
            // ES_v_RTFSTD b where b.RtId=? and b.StdId=a.StdId )".
            sSql = string.Format("select {0} from {1} a where {2}", col, tabName, sCond);
            remoteAccessor.ExecQuery(sSql, ps);
        }
    }

    /// <summary>
    /// Copies every row of rs into tabName through localDba, using a BOTable shaped from rs, and
    /// registers that object in defTables under the lowercased name if none is there yet.
    /// </summary>
    private void GetRsFrom2LocalDB(string tabName, IESRecordset rs, IDBAccessor localDba)
    {
        BOTable t = null;

        if (t == null)
        {
            t = CreateLocalBOTable(tabName, rs);//create botable instance by data structure of rs 
        }
        t.JoinTrans(localDba);

        // An existing entry is kept, so the object built here is used only for this copy.
        if (!defTables.ContainsKey(tabName.ToLower()))
        {
            defTables.Add(tabName.ToLower(), t);
        }

        t.ClearValues();

        int i = -1;
        string sOpt = "";//ins/upd

        // Row i of the recordset fills row index i of the BOTable, column by column, and each
        // column name is added to sOpt, which is then passed to Add2DB.
        while (!rs.eof)
        {
            i++;
            for (int j = 0; j < rs.fieldCount; j++)
            {
                t.SetFldValue(rs.get_fieldName(j), rs.get_fields(j), i, false, null, Enum_FldValueState.normal, true, false, true);
                Pubfunc.f_appItemToList(rs.get_fieldName(j), ref sOpt, ",", false);
            }

            rs.MoveNext();
        }

        // All rows collected above are written in one Add2DB call; a failure throws with the
        // table's error text.
        if (!t.Add2DB(-1, sOpt, true))
        {
            throw new ESProgException(t.ErrDescription);
        }

        // The object is rebound to localAccessor after writing to localDba, so a copy into another
        // file does not leave it pointing at that file.
        t.JoinTrans(localAccessor);

    }//GetRsFrom2LocalDB

    /// <summary>
    /// Builds a BOTable whose fields mirror the names and types of rs's columns; rs is only read
    /// for its structure, and its rows and position are not touched.
    /// </summary>
    internal BOTable CreateLocalBOTable(string tabName, IESRecordset rs)
    {
        BOTable t = new BOTable();
        string sFldName = "";
        bool b2PrimaryKey = false;
        string sPrimaryKey = "";

        t.SetTableName(tabName, "", "", "", "");

        for (int j = 0; j < rs.fieldCount; j++)
        {
            sFldName = rs.get_fieldName(j);
            b2PrimaryKey = Pubfunc.f_itemExists(sFldName.ToLower(), sPrimaryKey, ",");
            t.AddField(sFldName, rs.get_fieldType(j), "", "", 0, b2PrimaryKey, CESEnum_SysId.none);
        }

        return t;
    }

   
    /// <summary>
    /// data synchronzation.
    /// </summary>
    /// <param name="rs"></param> remote table structure
    /// <param name="ps"></param> parameter
    /// <param name="cond"></param> condition for remote table updating
    private void EmptyCompleteTable(string tableName, IESRecordset rs, cESParams ps = null, string cond = "")
    {
        // Writes one synced result into the local table. Writes always go to localAccessor, even
        // though rs comes from the remote batch. The table is created when it is not cached;
        // otherwise old rows are deleted first.
        IDBAccessor dba = localAccessor;//not remote

        //0.
        bool b2Replace = false;
        string sTableName = tableName.ToLower();

        // Rows are replaced when the table was already cached, or in web mode whenever parameters
        // were passed, which covers a table created just above.
        if (defTables.ContainsKey(sTableName) || (connState.isWeb && ps != null))
        {
            b2Replace = true;
        }

        //1. 
        BOTable t;

        // Cached tables are reused; an uncached one is created from rs's layout and cached under
        // its lowercase name, so the next sync takes the first branch.
        if (defTables.ContainsKey(sTableName))
        {
            t = defTables[sTableName];
            t.JoinTrans(dba);
            t.ClearValuesAndFilter();
        }
        else
        {
            t = CreateLocalBOTable(tableName, rs);//create botable instance by data structure of rs 
            t.JoinTrans(dba);
            if (!t.Create(false, -1))
            {
                throw new ESProgException(t.ErrDescription);
            }

            defTables.Add(sTableName.ToLower(), t);
        }
        
        //2.
        if (b2Replace)
        {
            // With no condition the whole table is cleared through DeleteTable with ps; with a
            // condition only the rows that the remote query selected are deleted.
            if (string.IsNullOrEmpty(cond))
            {
                dba.DeleteTable(tableName, ps);
            }
            else
            {
                // The remote query used alias a, but the local delete has none, so "=a." is
                // rewritten. Example for ES_v_RtfLink: "b.RtfId=a.RtfId" becomes
                // "b.RtfId=ES_v_RtfLink.RtfId". Only the "=a." form is rewritten.
                cond = cond.Replace("=a.", "=" + tableName + ".");
                string sSql = string.Format("delete from {0} where {1}", tableName, cond);
                dba.ExecSql(ref sSql, ps);
            }
        }

        //3.
        if (!rs.eof)
        {
            // An empty result still leaves the deletion above in place, so the local table ends up
            // matching an empty remote selection.
            RsToLocalDB(rs, tableName, dba);
        }

    }//EmptyCompleteTable

    /// <summary>
    /// Turns the rows of rs into a parameter set and hands it to localDba.InsertTable. Each column
    /// goes into parameter slot i with its column name, using a typed setter chosen from the column
    /// type.
    /// </summary>
    public static void RsToLocalDB(IESRecordset rs, string tableName, IDBAccessor localDba)
    {
        int n = rs.fieldCount;
        int i;
        cESParams ps = new cESParams();
        object colObj;
        ESDataTypes type;
        string colName = "";
        while (!rs.eof)
        {
            for (i = 0; i < n; i++)
            {
                type = rs.get_fieldType(i);
                colName = rs.get_fieldName(i);
                // Null values are checked first, so the typed getters below never read a null
                // column; numeric columns go in as int through get_fieldsInt, and float columns as
                // double.
                if (rs.get_fieldIsNull(i))
                {

                    DBHelper.SetColNull(ps, colName, type, i);
                }
                else if (type == ESDataTypes.esdatatypeNumeric)
                {
                    ps.SetInt(i, colName, rs.get_fieldsInt(i));
                }
                else if (type == ESDataTypes.esdatatypeFloat)
                {
                    ps.SetDouble(i, colName, rs.get_fieldsDouble(i));
                }
                else if (type == ESDataTypes.esdatatypeText)
                {
                    ps.SetText(i, colName, rs.get_fieldsText(i));
                }
                else if (type == ESDataTypes.esdatatypeDate)
                {
                    ps.SetDate(i, colName, rs.get_fieldsDate(i));
                }
                else
                {
                    colObj = rs.get_fields(i);
                    DBHelper.SetColObject(ref ps, colName, colObj, type, colObj == null, null, false, i);
                }
            }
            rs.MoveNext();
        }
        // InsertTable runs once, after the loop has walked rs to its end.
        localDba.InsertTable(tableName, ps);
    }

    /// <summary>
    /// copy local db to source db(rs)
    /// </summary>
    /// <param name="sourceDba"></param>
    /// <param name="targetDba"></param>
    public void CopyLocalDB(IDBAccessor sourceDba, IDBAccessor targetDba)
    {
        // Copies every table and view from sourceDba into targetDba. The bool result of the copy
        // is dropped here, and a failure is only recorded through SetErr.
        CopyRsToLocalDB(sourceDba, targetDba);
    }

    /// <summary>
    /// copy local db to db file
    /// </summary>
    private bool CopyRsToLocalDB(IDBAccessor remoteDb, IDBAccessor localDba)
    {
        // Copies the schema and rows of a SQLite source (remoteDb) into localDba inside one
        // transaction on localDba. It returns false when the source has no tables or views, or
        // when any step throws.
        IESRecordset sr = null;
        IESRecordset rs = null;
        try
        {
            string s = "";
            // sqlite_master lists each table and view with the SQL that created it, which is
            // replayed against the target.
            s = @"select type,name,sql from sqlite_master";
            s += " where (type='table' or type='view')";

            cESParams ps = new cESParams();
            sr = remoteDb.ExecQuery(s, ps);
            // An empty sqlite_master means nothing to copy, so it returns before any transaction
            // is opened.
            if (sr.eof)
            {
                return false;
            }
            string sName = ""; // table's name
            string sType = ""; // type of item
            string sSql = "";            
            string strQry = "";

            // All creates and row copies share one transaction, so a failure rolls back the whole
            // copy.
            localDba.BeginTrans();
            while (!sr.eof)
            {
                sName = sr.get_fieldsText("name");
                sType = sr.get_fieldsText("type");
                sSql = sr.get_fieldsText("sql");

                strQry = "select * from " + sName;
                // An ES_Tmp without TableVer gets the column appended by cutting the final ")".
                // Example: "CREATE TABLE ES_Tmp (RtId text, Ver numeric)" becomes "CREATE TABLE
                // ES_Tmp (RtId text, Ver numeric,[TableVer] numeric null)", and the row query
                // fills it from ver.
                if (sName.ToLower() == "es_tmp" && !sSql.ToLower().Contains("tablever"))//ver数据不一定可靠。
                {
                    sSql = sSql.Substring(0, sSql.Length - 1);
                    sSql += ",[TableVer] numeric null)";

                    strQry = strQry.Replace("*", "*,ver as TableVer");

                }

                // Only statements that begin exactly with "CREATE TABLE " are changed, so a table
                // the target already has is skipped instead of raising an error.
                if (sSql.StartsWith("CREATE TABLE "))
                {
                    sSql = sSql.Replace("CREATE TABLE ", "CREATE TABLE If not exists ");
                }
                
                localDba.ExecSql(ref sSql, ps);// create table if not exists localdb exists this table

                // Views are only created in the target; only real tables have their rows copied.
                if (sType.ToLower() == "table")
                {
                    string strRq = strQry;
                    
                    if (sName.ToLower() == "es_tmp")
                    {
                        // Keeps one row per RtId: the inner query groups by rtid and picks a
                        // _rowId_, and only rows with that _rowId_ pass the join.
                        strRq = @"select distinct a.* from es_tmp a, (select max(tablever),rtid,_rowId_ from es_tmp b group by rtid) b where a._rowId_ = b._rowId_";
                    }
                    else if (Pubfunc.f_itemExists(sName.ToLower(), "es_tmp,es_v_datatable,es_rtts,es_v_rtfs,es_fillstd", ","))
                    {
                        // "select * from X" contains " * ", so it becomes "select distinct * from
                        // X". es_tmp is already handled above, so only the other four names reach
                        // this branch.
                        strRq = strQry.Replace(" * "," distinct * ");
                    }
                    rs = remoteDb.ExecQuery(strRq, ps);
                    GetRsFrom2LocalDB(sName, rs, localDba);

                    // The empty using block disposes each recordset as soon as its rows are
                    // copied, instead of waiting for the finally block.
                    using (rs)
                    { }
                }

                sr.MoveNext();

            }//while

            // The commit result becomes the method's result, so a failed commit also reports
            // false.
            return localDba.CommitTrans();
        }
        catch (Exception ex)
        {
            // The rollback only runs if the transaction is still open; then the error is recorded
            // through SetErr and false is returned.
            if (localDba.inTrans)
            {
                localDba.RollbackTrans();
            }
            SetErr(33603, ex.Message);
            return false;
        }
        finally
        {
            // A using block on a null reference does nothing, so these disposals are fine whether
            // or not the recordsets were assigned.
            using (sr)
            { }
            using (rs)
            { }
        }
    }//CopyRsToLocalDB

    /// <summary>
    /// Writes a full copy of a database into dbFile, starting from a fresh file. The source
    /// defaults to the local database.
    /// </summary>
    public void CopyDBToFile(string dbFile, IDBAccessor sourceDba = null)
    {
        // Deleting first makes the target start empty, so no tables or rows from an earlier dump
        // remain.
        if (File.Exists(dbFile))
        {
            File.Delete(dbFile);
        }

        // A null sourceDba means the local database is the one copied.
        IDBAccessor srcDba = sourceDba == null ? localAccessor : sourceDba;

        IDBAccessor dstDba = DBHelper.CreateDba2Local("dump", dbFile);

        CopyRsToLocalDB(srcDba, dstDba);

        // The destination connection is closed once the copy ends; whether the copy succeeded is
        // not checked here.
        dstDba.CloseConn();
        dstDba = null;
    }

    /// <summary>
    /// Syncs one report definition into the local database when the remote version differs. b
    /// reports whether anything was fetched, and the method returns true both when nothing changed
    /// and after a sync; errors are thrown as ESCustomedException.
    /// </summary>
    internal bool TmpDef2LocalWithVer(string rtId, ref bool b)
    {
        b = false;//no changed

        // An empty defTables means the standard tables were never mapped in this session, so they
        // are mapped before any version lookup uses them.
        if (defTables.Count == 0)
        {
            StandDef2Local();
        }

        bool bIfCheckedOut = false;
        int v = 0;

        // The check also fills bIfCheckedOut (local TableVer differs from the remote version) and
        // v (the remote version, at least 1).
        b = IfNeedFetchTmpTableWithVer(rtId, ref bIfCheckedOut, ref v);
        if (!b)//no version change
        {
            return true;
        }

        // A transaction is only opened, committed or rolled back here when the caller has none, so
        // this method can run inside a caller's transaction.
        bool bBeginedTrans = localAccessor.inTrans;
        try
        {
            if (!bBeginedTrans)
            {
                localAccessor.BeginTrans();
            }

            List<string> ls = new List<string>();
            List<string> ls2 = new List<string>();

            cESParams ps = new cESParams();
            DBHelper.SetCol(ref ps, "RtId", rtId, ESDataTypes.esdatatypeText);

            // Queries are queued in a fixed order (ES_Tmp, ES_SheetProp, the template tables,
            // workflow, rules); each one appends to ls/ls2, so result i belongs to ls[i].
            remoteAccessor.BeginQueryBatch();
            SelectTableLocal(ls, ls2, "ES_Tmp", ps);
            SelectTableLocal(ls, ls2, "ES_SheetProp", ps);
            SelectTmpDefTables(ls, ls2, rtId, v, bIfCheckedOut);
            GetWorkFlowDefFromTmpDB(ls, ls2, ps);
            GetRuleDefFromTmpDB(ls, ls2, ps);

            remoteAccessor.ExecQueryBatch();

            IESRecordset rs = null;
            for (int i = 0; i < ls.Count; i++)
            {
                rs = remoteAccessor.get_rsListItem(i);
                
                // Each result replaces the local rows selected by its condition; tables without a
                // condition pass ps to DeleteTable.
                EmptyCompleteTable(ls[i], rs, ps, ls2[i]);
            }

            // TableVer is written only after every dependent table has been replaced, so a failure
            // earlier leaves the old TableVer and the next check fetches again.
            UpdateLocalTmpVer(v, rtId, false);

            // After a commit inTrans is false, so the rollback in finally is skipped on success.
            if (!bBeginedTrans && localAccessor.inTrans)
            {
                localAccessor.CommitTrans();
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new ESCustomedException("Error in LocalDB.TmpDef2Local_: " + ex.Message);
        }
        finally
        {
            // On any exception the catch rethrows, and this rolls back the transaction this method
            // opened, undoing partial table replacements.
            if (!bBeginedTrans && localAccessor.inTrans)
            {
                localAccessor.RollbackTrans();
            }
        }
    }

    /// <summary>
    /// Same sync as TmpDef2LocalWithVer but for ES_TmpWord. It fetches only that row and the
    /// template tables, with no sheet, workflow or rule tables, and it does not refuse a
    /// checked-out report.
    /// </summary>
    internal bool TmpDef2LocalWithVerWord(string rtId, ref bool b)
    {
        b = false;//no changed

        if (defTables.Count == 0)
        {
            StandDef2Local();
        }

        bool bIfCheckedOut = false;
        int v=0;

        // The Word check never throws for a checked-out report; it only compares versions.
        b = IfNeedFetchTmpTableWithVerWord(rtId, ref bIfCheckedOut, ref v);
        if (!b)//no version change
        {
            return true;
        }

        bool bBeginedTrans = localAccessor.inTrans;
        try
        {
            if (!bBeginedTrans)
            {
                localAccessor.BeginTrans();
            }

            List<string> ls = new List<string>();
            List<string> ls2 = new List<string>();

            cESParams ps = new cESParams();
            DBHelper.SetCol(ref ps, "RtId", rtId, ESDataTypes.esdatatypeText);
                  
            remoteAccessor.BeginQueryBatch();
            // ES_TmpWord is queued first, so it is result 0 in the loop below.
            SelectTableLocal(ls, ls2, "ES_TmpWord", ps);

            SelectTmpDefTables(ls, ls2, rtId, v, bIfCheckedOut);

            remoteAccessor.ExecQueryBatch();

            IESRecordset rs = null;
            for (int i = 0; i < ls.Count; i++)
            {
                rs = remoteAccessor.get_rsListItem(i);

                EmptyCompleteTable(ls[i], rs, ps, ls2[i]);
            }

            UpdateLocalTmpWordVer(v, rtId, false);

            if (!bBeginedTrans && localAccessor.inTrans)
            {
                localAccessor.CommitTrans();
            }

            return true;
        }
        catch (Exception ex)
        {
            throw new ESCustomedException("Error in LocalDB.TmpDef2Local_Word: " + ex.Message);
        }
        finally
        {
            if (!bBeginedTrans && localAccessor.inTrans)
            {
                localAccessor.RollbackTrans();
            }
        }
    }

    /// <summary>
    /// Decides whether the ES_TmpWord definition of rtId must be fetched again. It reads the local
    /// Ver/TableVer, then the remote Ver, and when the versions match it also checks that at least
    /// one "T"+RttId table of the report exists locally.
    /// </summary>
    internal bool IfNeedFetchTmpTableWithVerWord(string rtId, ref bool changeVer, ref int newVersion)
    {
        if (defTables.Count == 0 || !defTables.ContainsKey("ES_TmpWord".ToLower()))
        {
            StandDef2Local();
        }

        // -1 stands for no local row, and it can never equal a remote version, which is forced to
        // at least 1.
        int localVer = -1;
        int localTableVer = -1;

        BOTable t = defTables["ES_TmpWord".ToLower()];

        t.ClearValuesAndFilter();

        t.SetFilter("RtId", rtId);
        t.Connect(localAccessor);

        if (!t.GetOne("Ver,TableVer"))
        {
            throw new ESCustomedException(t.ErrInfo.ToString());
        }
        else
        {
            if (t.RecordNum > 0)
            {
                localVer = t.GetFldValue<int>("Ver");
                localTableVer = t.GetFldValue<int>("TableVer");
            }
        }

        t.Connect(remoteAccessor);
        // ClearValues keeps the RtId filter set above, so the remote GetOne reads the same report.
        t.ClearValues();
        if (!t.GetOne("Ver,RtName"))
        {
            throw new ESCustomedException(t.ErrInfo.ToString());
        }
        if (t.RecordNum == 0)
        {
            throw new ESCustomedException(33600, rtId);//SERR_NotExistsRT
        }

        newVersion = t.GetFldValue<int>("Ver");
        // A remote Ver of 0 or less is treated as 1, so newVersion is always at least 1.
        if (newVersion <= 0)
        {
            newVersion = 1;
        }

        // changeVer tells the caller whether the template tables need fetching as well. Example:
        // local TableVer 3 and remote Ver 4 give true.
        changeVer = (localTableVer != newVersion);

        bool bChanged = (localVer != newVersion || (newVersion == 0 && localVer == 0));//41819_8(新建制表符，插入行，右键取消插入行，保存，报错。（重现100%）)外键变了，版本还是没变
        if (!bChanged)
        {
            // Versions match, so the check looks for the report's data tables: each local ES_Rtts
            // row for rtId names a table "T" followed by its RttId.
            t = defTables["ES_Rtts".ToLower()];
            t.ClearValuesAndFilter();
            t.SetFilter("RtId", rtId);
            t.Connect(localAccessor);
            if (!t.GetList("RttId"))
            {
                throw new ESCustomedException(t.ErrInfo.ToString()); 
            }

            if (t.RecordNum > 0)
            {
                IESRecordset localRs = new IESRecordset();
                bool b = false;
                for (int i = 0; i < t.RecordNum; i++)
                {
                    cESParams ps = new cESParams();
                    int rttId = t.GetFldValue<int>("RttId", i);
                    DBHelper.SetCol(ref ps, "Name", "T" + rttId, ESDataTypes.esdatatypeText);
                    // The query is parameterised on Name; any row found means that table exists
                    // locally and the loop stops.
                    localRs = localAccessor.ExecQuery("select * from sqlite_master where Name = ?", ps);
                    using (localRs)
                    {
                        if (!localRs.eof)
                        {
                            b = true;
                            break;
                        }
                        else
                        {
                            b = false;
                        }
                    }
                }

                // Example: RttIds 5 and 7 with neither T5 nor T7 in sqlite_master return true and
                // force a fetch; with T7 present the loop breaks and the method returns false.
                // With no local ES_Rtts rows this check is skipped.
                if (!b)
                {
                    return true;
                }
            }//(t.RecordNum > 0)
        }

        return bChanged;
    }

    /// <summary>
    /// Stores the synced version in the local ES_TmpWord row of rtId; a tableVer of 0 or less
    /// writes nothing.
    /// </summary>
    private void UpdateLocalTmpWordVer(int tableVer, string rtId, bool bCheckout = false)
    {
        if (tableVer <= 0)
        {
            return;
        }

        BOTable t = defTables["ES_TmpWord".ToLower()];

        t.JoinTrans(localAccessor);
        string sOpt = "TableVer";

        t.ClearValues();
        // Only this row is targeted: RtId is the key passed to Update2DB below.
        t.SetFldValue("RtId", rtId ,rtId);
        t.SetFldValue("TableVer", tableVer);

        if (bCheckout)
        {
            t.SetFldValue("Ver", -1);

            Pubfunc.f_appItemToList("Ver", ref sOpt, ",");
        }

        // Only the columns in sOpt change: "TableVer", or "TableVer,Ver" on checkout. A Ver of -1
        // can never equal a remote version (always at least 1), so the next check fetches again.
        t.Update2DB(-1, "RtId", sOpt);
    }

    /// <summary>
    /// Decides whether the ES_Tmp definition of rtId must be fetched again, in the same way as the
    /// Word check. It also throws when the remote row is checked out and checkIfCheckout is true,
    /// and it rebinds the cached ES_Tmp object to the local database before returning.
    /// </summary>
    internal bool IfNeedFetchTmpTableWithVer(string rtId, ref bool changeVer, ref int newVersion, bool checkIfCheckout=true)
    {
        if (defTables.Count == 0 || !defTables.ContainsKey("ES_Tmp".ToLower()))
        {
            StandDef2Local();
        }

        int localVer = -1;
        int localTableVer = -1;

        bool b = false;
        BOTable t = defTables["ES_Tmp".ToLower()];

        t.ClearValuesAndFilter();

        t.SetFilter("RtId", rtId);
        t.Connect(localAccessor);

        if (!t.GetOne("Ver,TableVer"))
        {
            throw new ESCustomedException(t.ErrInfo.ToString());
        }
        else
        {
            if (t.RecordNum > 0)
            {
                localVer = t.GetFldValue<int>("Ver");
                localTableVer = t.GetFldValue<int>("TableVer");
            }
        }

        t.Connect(remoteAccessor);
        t.ClearValues();
        // The remote read also takes the checkout flag and names, which the checkout test below
        // needs; the RtId filter set above is still in force.
        if (!t.GetOne("Ver,IfCheckout,CheckoutByName,RtName"))
        {
            throw new ESCustomedException(t.ErrInfo.ToString());
        }
        if (t.RecordNum == 0)
        {
            throw new ESCustomedException(33600, rtId);//SERR_NotExistsRT
        }
        // IfCheckout equal to 1 stops the sync and throws with the report name and the checkout
        // user's name, unless the caller passed checkIfCheckout = false.
        if (checkIfCheckout && t.GetFldValue<int>("IfCheckout") == 1)
        {
            throw new ESCustomedException(52808, t.GetFldText("RtName"), t.GetFldText("CheckoutbyName"));
        }

        newVersion = t.GetFldValue<int>("Ver");
        if (newVersion <= 0)
        {
            newVersion = 1;
        }
        // The shared ES_Tmp object is pointed back at the local database so later users of
        // defTables do not query the remote.
        t.Connect(localAccessor);

        changeVer = (localTableVer != newVersion);

        b = localVer != newVersion || (newVersion == 0 && localVer == 0);
        // Equal Ver values alone do not end the check; the local data tables of the report must
        // also exist, which is tested the same way as in the Word check.
        if (!b)
        {
            t = defTables["ES_Rtts".ToLower()];
            t.ClearValuesAndFilter();
            t.SetFilter("RtId", rtId);
            t.Connect(localAccessor);
            if (!t.GetList("RttId"))
            {
                throw new ESCustomedException(t.ErrInfo.ToString());
            }

            if (t.RecordNum > 0)
            {
                IESRecordset localRs = new  IESRecordset();
                bool b_ = false;
                for (int i = 0; i < t.RecordNum; i++)
                {
                    cESParams ps = new cESParams();
                    int rttId = t.GetFldValue<int>("RttId", i);
                    DBHelper.SetCol(ref ps, "Name", "T" + rttId, ESDataTypes.esdatatypeText);
                    localRs =  localAccessor.ExecQuery("select * from sqlite_master where Name = ?", ps);
                    using (localRs)
                    {
                        if (!localRs.eof)
                        {
                            b_ = true;
                            break;
                        }
                        else
                        {
                            b_ = false;
                        }
                    }
                }

                if (!b_)
                {
                    return true;
                }
            }//(t.RecordNum > 0)
        }

        return b;
    }

    #region defVersioning

    /// <summary>
    /// Replaces the template tables of rtId from the remote and records tableVer; with bCheckout it
    /// also re-fetches ES_Tmp and marks Ver as -1. It always opens its own transaction and has no
    /// catch, so errors reach the caller after the rollback.
    /// </summary>
    internal void TmpDefTable2LocalWithVer(string rtId, int tableVer, bool bCheckout)
    {
        // This starts a transaction without checking inTrans, so it is not meant to run inside one
        // the caller already opened.
        localAccessor.BeginTrans();
        try
        {
            List<string> ls = new List<string>();

            List<string> ls2 = new List<string>();

            remoteAccessor.BeginQueryBatch();

            cESParams ps = new cESParams();
            DBHelper.SetCol(ref ps, "RtId", rtId, ESDataTypes.esdatatypeText);
            //smp issue about version 补充根目录和制表符同名时报错bug
            if (bCheckout)
            {
                // On checkout the ES_Tmp row is queued first so it is replaced before
                // UpdateLocalTmpVer changes it.
                SelectTableLocal(ls, ls2, "ES_Tmp", ps);
            }
            
            SelectTmpDefTables(ls, ls2, rtId, tableVer, bCheckout);

            remoteAccessor.ExecQueryBatch();

            IESRecordset rs = null;
            for (int i = 0; i < ls.Count; i++)
            {
                rs = remoteAccessor.get_rsListItem(i);

                EmptyCompleteTable(ls[i], rs, ps, ls2[i]);
            }

            //smp issue about version 补充根目录和制表符同名时报错bug
            UpdateLocalTmpVer(tableVer, rtId, bCheckout);

            localAccessor.CommitTrans();
        }
        finally
        {
            // After CommitTrans inTrans is false, so this only rolls back when an exception left
            // the transaction open.
            if (localAccessor.inTrans)
            {
                localAccessor.RollbackTrans();
            }
        }
    }

    /// <summary>
    /// update local tmp table def
    /// </summary>
    /// <param name="tableVer"></param> maybe member of table def complicated so that tableVer needs to update.
    private void UpdateLocalTmpVer(int tableVer, string rtId, bool bCheckout = false)//need update after all std def table updated due to td need update once
    {
        // Stores tableVer in the local ES_Tmp row of rtId and, on checkout, sets Ver to -1 so the
        // next version check always fetches again; a tableVer of 0 or less writes nothing.
        if (tableVer <= 0)
        {
            return;
        }

        BOTable t = defTables["ES_Tmp".ToLower()];

        t.JoinTrans(localAccessor);

        string sOpt = "TableVer";

        t.ClearValues();
        t.SetFldValue("RtId", rtId, rtId);
        t.SetFldValue("TableVer", tableVer);

        if (bCheckout)
        {
            // "Ver" is added to the update columns only here, so a plain sync never overwrites the
            // Ver copied from the remote.
            t.SetFldValue("Ver", -1);
            Pubfunc.f_appItemToList("Ver", ref sOpt, ",");
        }

        t.Update2DB(-1, "RtId", sOpt);
    }

    #endregion

    #region internal

    //select data from remote db of tmp table defin of rtId 
    private bool SelectTmpDefTables(List<string> ls, List<string> ls2, string rtId, int v = -1, bool bCheckout = true, int rttId = 0)
    {
        // Queues the remote queries for one report's template tables, appending each table name
        // and its condition to ls/ls2. With bCheckout false only the four exists-filtered tables
        // at the end are queued. It always returns true, and every call in this class leaves rttId
        // at 0.
        cESParams ps = new cESParams();

        DBHelper.SetCol(ref ps, "RtId", rtId, ESDataTypes.esdatatypeText);

        string sCond = "";

        // The layout-level tables (properties, sheets, Rtts, field views, data tables) are fetched
        // only when the local TableVer is out of date or on checkout.
        if (bCheckout)
        {
            SelectTableLocal(ls, ls2, "ES_TmpProp", ps);
            SelectTableLocal(ls, ls2, "ES_TmpSheet", ps);

            // A non-zero rttId adds a second parameter after RtId, matching the two placeholders
            // of the data table condition below.
            if (rttId != 0)
            {
                DBHelper.SetCol(ref ps, "RttId", rttId, ESDataTypes.esdatatypeNumeric);
            }

            SelectTableLocal(ls, ls2, "ES_Rtts", ps);
            SelectTableLocal(ls, ls2, "ES_v_Rtts", ps);
            SelectTableLocal(ls, ls2, "ES_v_Rtfs", ps);
            SelectTableLocal(ls, ls2, "ES_v_RTFSTD", ps);
            SelectTableLocal(ls, ls2, "ES_v_RTFIDBIND", ps);
            SelectTableLocal(ls, ls2, "ES_v_Rtf_FilePropBind", ps);

            if (rttId == 0)
            {
                // The data tables are chosen through ES_Rtts on the remote side, so only those
                // used by this report are copied.
                sCond += "DtId in (select DtId from ES_Rtts where RtId=?)";
            }
            else
            {
                sCond += "DtId in (select DtId from ES_Rtts where RtId=? and RttId=?)";
            }
            SelectTableLocal(ls, ls2, "ES_v_DataTable", ps, sCond);
        }

        // These tables have no RtId column of their own, so they are selected through ES_v_RTFSTD,
        // matching StdId or RtfId against the outer row "a".
        sCond = " exists (select 1 from ES_v_RTFSTD b where b.RtId=? and b.StdId=a.StdId )";
        SelectTableLocal(ls, ls2, "ES_FillStd", ps, sCond);

        sCond = " exists (select 1 from ES_v_RTFSTD b where b.RtId=? and b.StdId=a.StdId )";
        SelectTableLocal(ls, ls2, "ES_StdFormControl", ps, sCond);

        sCond = " exists (select 1 from ES_v_RTFSTD b where b.RtId=? and b.RtfId =a.RtfId )";
        SelectTableLocal(ls, ls2, "ES_SignFld", ps, sCond);

        sCond = " exists (select 1 from ES_v_Rtfs b where b.RtId=? and b.RtfId=a.RtfId)";
        SelectTableLocal(ls, ls2, "ES_v_RtfLink", ps, sCond);

        return true;
    }

    //select data from remote db of workflow def of rtId 
    private void GetWorkFlowDefFromTmpDB(List<string> ls, List<string> ls2, cESParams ps)
    {
        // Queues the workflow definition of the report (process, tasks, links and per-task
        // settings) into the same batch, reusing the caller's ps with its RtId parameter for every
        // placeholder.
        SelectTableLocal(ls, ls2, "ES_WorkFlow", ps);

        // Tasks and links are tied to the report through the workflow's PId.
        string sCond = " exists (select 1 from ES_Workflow b where b.RtId=? and b.PId=a.PId)";

        SelectTableLocal(ls, ls2, "ES_WfTask", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_WfLink", ps, sCond);

        // Per-task tables are reached through two joins (task to workflow to RtId), since they
        // only carry a TId.
        sCond = " exists (select 1 from ES_WfTask t,ES_Workflow p where t.PId=p.PId and p.RtId=? and t.TId=a.TId)";

        SelectTableLocal(ls, ls2, "ES_WftFld", ps, sCond);


        SelectTableLocal(ls, ls2, "ES_WftAuth", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_WftAuthScope", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_WftDataTrans", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_WftDeadLine", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_WftJointCond", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_WftRules", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_WftNotices", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_WftRoles", ps, sCond);

        SelectTableLocal(ls, ls2, "ES_v_WftDataTrans", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_v_WftJointCond", ps, sCond);

        // The b.RtId=a.RtId test lets views that carry RtId be filtered through ES_Workflow, so
        // they only come back when the report has a workflow.
        sCond = " exists (select 1 from ES_Workflow b where b.RtId=? and b.RtId=a.RtId)";

        SelectTableLocal(ls, ls2, "ES_v_WfStarterAssign", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_v_WfLink", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_v_WftFld", ps, sCond);
    }

    //select data from remote db of rule def of rtId 
    private void GetRuleDefFromTmpDB(List<string> ls, List<string> ls2, cESParams ps)
    {
        // Queues the rule definition of the report into the batch: rule views and ES_Rules
        // directly, then rule detail tables through ES_Rules or ES_v_RuleProcedure by RuleId.
        SelectTableLocal(ls, ls2, "ES_v_RuleQry", ps);
        SelectTableLocal(ls, ls2, "ES_v_AllUpdRules", ps);
        SelectTableLocal(ls, ls2, "ES_v_RuleInsDeta", ps);
        SelectTableLocal(ls, ls2, "ES_Rules", ps);

        // Rule detail tables only carry RuleId, so they are matched against the report's rules in
        // ES_Rules.
        string sCond = " exists (select RuleId from ES_Rules b where b.RtId=? and b.RuleId=a.RuleId)";

        SelectTableLocal(ls, ls2, "ES_v_RuleFill", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_v_WftRules", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_RuleRel_Rtfs", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_v_RuleUpd_CalcState", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_v_RuleUpd_AutoCommit", ps, sCond);
        SelectTableLocal(ls, ls2, "ES_v_RuleUpd_RtIdDest", ps, sCond);

        // Procedure parameters below depend on ES_v_RuleProcedure, so the procedure view is queued
        // first; the delete order follows the queue order.
        SelectTableLocal(ls, ls2, "ES_v_RuleProcedure", ps);

        sCond = " exists (select RuleId from ES_v_RuleProcedure b where b.RtId=? and b.RuleId=a.RuleId)";

        SelectTableLocal(ls, ls2, "ES_v_RuleProcedureParam", ps, sCond);
    }

    #endregion

    #endregion

    #region other

    internal void Insert2Local(string sourceTabName, string fldValue, IDBAccessor remoteDba = null)
    {
        // Adds one row with kk set to fldValue and rn set to 1 to the named table, on remoteDba
        // when given and otherwise on the local database; a failed insert is raised through
        // ThrowError.
        IDBAccessor dba = remoteDba == null? localAccessor : remoteDba;

        BOTable t = new BOTable();

        t.SetTableName(sourceTabName, "", "", "", "");
        t.AddField("kk", ESDataTypes.esdatatypeText);
        t.AddField("rn", ESDataTypes.esdatatypeNumeric);

        // The value is placed in row index 0, the only row written.
        t.SetFldValue("kk", fldValue, 0, false, null, Enum_FldValueState.normal, true, false, true);
        t.SetFldValue("rn", 1, 0, false, null, Enum_FldValueState.normal, true, false, true);

        t.Connect(dba);

        if (!t.Add2DB(-1, "", true))
        {
            ThrowError(t.ErrInfo);
        }
    }

    internal BOTable GetLocalTableObj(string tableName, bool bClear = true)
    {
        // Returns the shared cached BOTable for a table name, ignoring case, and builds the
        // standard and case caches first when they are empty. Callers get the cached instance
        // itself, so filters or values they set stay on it until the next clear.
        if (defTables.Count == 0)
        {
            StandDef2Local();
        }

        if (caseTables.Count == 0)
        {
            CreateLocalDBTable();
        }

        string tabName = tableName.ToLower();

        BOTable t = null;
        // A definition table wins over a case table with the same lowercased name.
        if (defTables.ContainsKey(tabName))
        {
            t = defTables[tabName];
        }

        // Case table keys keep their original casing, so the match is done without regard to case.
        // Example: "CASE_PIC" finds "case_pic".
        string caseKey = caseTables.Keys.FirstOrDefault(k => string.Equals(k, tabName, StringComparison.OrdinalIgnoreCase));
        if (t == null && caseKey != null)
        {
            t = caseTables[caseKey];
        }

        if (t != null)
        {
            // Clearing by default stops values or filters left by an earlier user of the shared
            // object from leaking into this call; pass false to keep them. A null result means
            // neither cache knows the name.
            if (bClear)
            {
                t.ClearValuesAndFilter();
            }
        }

        return t;
    }

    public void CloseLocalDB()
    {
        // Dumps the local database to the per-server file; with no local connection it does
        // nothing.
        if (localAccessor == null)
        {
            return;
        }

        // The file name comes from connState as set by the last ConnectLocal, so it names the
        // server and database of that connection.
        string dbFile = GetLocalDBFileName(connState);//"_" + server + "_" + db + ".eld"

        CopyDBToFile(dbFile);
    }

    /// <summary>Empties the case tables of the local database before another case's data goes in.</summary>
    internal void DeleteRecords()
    {
        // Dba throws when the local database is not connected, so this fails fast rather than
        // deleting nothing. Each table is emptied by its own statement with no transaction, so a
        // failure partway leaves the earlier tables already emptied.
        if (caseTables.Count == 0)
        {
            InitLocalDBTable();
        }
        foreach (BOTable t in caseTables.Values)
        {
            string sql = "delete from " + t.TableName;
            // ExecSql reports failure by returning false, which is turned into an exception
            // carrying the accessor's error text.
            if (!Dba.ExecSql(ref sql))
            {
                throw new ESProgException(Dba.errDescription);
            }
        }
    }

    #endregion

    #region the names the facade and the template repositories call these members by
    /// <summary>
    /// Each member forwards unchanged to the method named on its right, with the same parameters
    /// and defaults.
    /// </summary>
    internal string gvq => LocalDbPath;
    internal void dce(CESTypeConnState st, string dbPath = "") => ConnectLocal(st, dbPath);
    internal void dcf(CESTypeConnState st, string dbPath = "") => OpenLocalDB(st, dbPath);
    internal void dcd() => CreateLocalDBTable();
    internal bool dcg(string rtId) => IsCachedRT(rtId);
    internal bool dcr(string rtId, ref bool changed) => TmpDef2LocalWithVer(rtId, ref changed);
    internal bool dcs(string rtId, ref bool changed) => TmpDef2LocalWithVerWord(rtId, ref changed);
    internal bool dcv(string rtId, ref bool changeVer, ref int newVersion, bool checkIfCheckout = true) => IfNeedFetchTmpTableWithVer(rtId, ref changeVer, ref newVersion, checkIfCheckout);
    internal void dcw(string rtId, int tableVer, bool bCheckout) => TmpDefTable2LocalWithVer(rtId, tableVer, bCheckout);
    internal void ddb(string sourceTabName, string fldValue, IDBAccessor remoteDba = null) => Insert2Local(sourceTabName, fldValue, remoteDba);
    internal BOTable ddc(string tableName, bool bClear = true) => GetLocalTableObj(tableName, bClear);
    internal BOTable dco(string tabName, IESRecordset rs) => CreateLocalBOTable(tabName, rs);
    #endregion
}//class LocalDB
