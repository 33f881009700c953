/*
 * Stores data source definitions in the ES_DataSource table and maps each row to and from a
 * cESDataSource through the BOSet base class. Lookups, adds, updates and deletes go through the
 * shared MainTable state. The lookup, add, update and delete methods clear its values and filters
 * before they start, and write work runs between BeginTrans and CommitTrans, with EndTrans in
 * finally. Those methods catch exceptions, record them with SetErr and return null or false. The
 * rest reads metadata from external databases, mostly through linked servers: it lists tables,
 * reads column definitions per DBMS type, and maps each column to a base type and a SQL Server
 * type string. The metadata readers do not catch errors, so failures there reach the caller.
 */
using System;
using System.Collections.Generic;

using ObraVan;

namespace ESCore.BO
{
    /// <summary>
    /// Business object set whose main table is ES_DataSource, with the ES_DataTable child table and
    /// the ES_v_DataSource view as sub tables.
    /// </summary>
    public class ESDataSourceRepo : BOSet
    {
        /// <summary>
        /// Stays null until Connect runs, and then holds a cIDBM connected with the same connection
        /// state.
        /// </summary>
        private cIDBM m_idbm = null;

        /// <summary>
        /// Init_ runs here, so the table and field layout exists before Connect or any query is
        /// called.
        /// </summary>
        public ESDataSourceRepo()
        {
            this.Init_();
        }

        /// <summary>
        /// Call this before the data methods, which query through the base connection. otherDB and
        /// localDbKey go to the base unchanged, and then a new cIDBM is connected with the same
        /// state.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
            m_idbm = new cIDBM();
            m_idbm.Connect(st);
        }
        #region 类初始化

        /// <summary>
        /// Declares the layout once per instance. String fields carry their maximum length and
        /// other fields pass 0. The child ES_DataTable is declared one-to-many on DsId, and the
        /// ES_v_DataSource view is declared for CheckCanDelete.
        /// </summary>
        protected override void Init_()
        {
            this.SetMainTable("ES_DataSource");
            // DsId is the only main field declared with the extra flag arguments. Its value comes
            // from DBHelper.GetSysId in Add and RegisterFDS, not from this layout.
            this.AddFldInMain("DsId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false);
            this.AddFldInMain("DsName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInMain("DsType", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("DbmsType", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("DataSrc", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            this.AddFldInMain("Port", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("UId", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            this.AddFldInMain("Pwd", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            this.AddFldInMain("Db", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            this.AddFldInMain("LnkServerName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInMain("SubType", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("SupportTrans", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("CreTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("State", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("JoinType", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("UpdTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInMain("Provider", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            // DsName is registered as an alternate key of the main table. CheckUnique sets this
            // field before it asks the table for its uniqueness check.
            this.MainTable.AddAk("DsName");

            // 
            // 表 ES_DataTable
            // 
            this.AddSubTable("ES_DataTable", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            // ES_DataTable rows belong to one data source through DsId. DtId is declared with the
            // same extra flag arguments as the main DsId.
            this.AddFldInSub("ES_DataTable", "DtId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false);
            this.AddFldInSub("ES_DataTable", "DsId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false);
            this.AddFldInSub("ES_DataTable", "DtName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            this.AddFldInSub("ES_DataTable", "State", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_DataTable", "CreDate", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_DataTable", "RealName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            this.AddFldInSub("ES_DataTable", "Schem", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            this.AddFldInSub("ES_DataTable", "Catalog", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            this.AddFldInSub("ES_DataTable", "RefName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2500);
            this.AddFldInSub("ES_DataTable", "IsView", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_DataTable", "IfReadOnly", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_DataTable", "IfCanMap", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_DataTable", "BuiltIn", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_DataTable", "RefNameBak", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2500);
            this.AddFldInSub("ES_DataTable", "CreUId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_DataTable", "CreUName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInSub("ES_DataTable", "UpdUId", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_DataTable", "UpdUName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInSub("ES_DataTable", "UpdTime", ESDataTypes.ESDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // Links ES_DataTable.DsId to the main DsId with Enum_DelAction.cascade, so the child
            // rows are tied to the parent row's delete.
            this.AddFk("ES_DataTable", "DsId", "DsId", Enum_DelAction.cascade);

            this.MainTable.AddAk("DtName");

            // ---FDS SUB

            this.AddSubTable("ES_v_DataSource", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);   // 视图部分 

            // CheckCanDelete reads these three view columns. A NumReg above 0 for a DsId blocks
            // deletion.
            this.AddFldInSub("ES_v_DataSource", "DsId", ESDataTypes.ESInt, "");
            this.AddFldInSub("ES_v_DataSource", "DsName", ESDataTypes.ESString, "", "", 50);
            this.AddFldInSub("ES_v_DataSource", "NumReg", ESDataTypes.ESInt, "");
        }

        /// <summary>
        /// Left empty. Object mapping is done by SetFromBOSet_ and GetBOSet_ instead.
        /// </summary>
        protected override void GetBO_() { }

        /// <summary>
        /// Left empty for the same reason as GetBO_.
        /// </summary>
        protected override void SetBO_() { }

        #endregion

        #region 对象与内存表的相互关系

        /// <summary>
        /// Copies an object into one main-table row (row 0 by default) before Add2DB or Update2DB.
        /// State and UpdTime are not written here; CheckValid writes State on its own.
        /// </summary>
        private void SetFromBOSet_(cESDataSource b, int row = 0)
        {
            // ES_DataSource
            this.MainTable.SetFldValue("DsId", b.Id, b.gws, row);
            // Like DsId on the line above, DsName passes a second value (gwt) next to the new one.
            // GetBOSet_ sets gwt equal to Name when it loads a row.
            this.MainTable.SetFldValue("DsName", b.Name, b.gwt, row);
            this.MainTable.SetFldValue("DsType", b.DsType, row);
            this.MainTable.SetFldValue("DbmsType", b.DbmsType, row);
            this.MainTable.SetFldValue("DataSrc", b.DataSrc, row);
            this.MainTable.SetFldValue("Port", b.Port, row);
            this.MainTable.SetFldValue("UId", b.UId, row);
            this.MainTable.SetFldValue("Pwd", b.Pwd, row);
            this.MainTable.SetFldValue("Db", b.Db, row);
            // SubType is stored as a plain int. GetNativeTables reads it back to decide whether a
            // DbmsType None foreign source is listed locally.
            this.MainTable.SetFldValue("SubType", b.SubType, row);
            // An unset CreTime (MinValue) is stamped with the current time; a set one is kept.
            if (b.CreTime == DateTime.MinValue)
            {
                this.MainTable.SetFldValueCurrentTime("CreTime", row);
            }
            else
            {
                this.MainTable.SetFldValue("CreTime", b.CreTime, row);
            }

            // The linked server name is derived, not taken from the object. Home-instance sources
            // store an empty name and the others store their own Name, for example "Sales". Delete
            // removes a linked server only when this stored value is non-empty.
            this.MainTable.SetFldValue("LnkServerName", b.SqlHomeInst ? "" : b.Name, row);

            // The enums are stored as their int values, and GetBOSet_ casts them back.
            this.MainTable.SetFldValue("SupportTrans", (int)b.TransType, row);
            this.MainTable.SetFldValue("JoinType", (int)b.JoinType, row);
            this.MainTable.SetFldValue("Provider", b.Provider, row);
        }

        /// <summary>
        /// Builds a new cESDataSource from one row of the loaded main table. Callers must have
        /// filled the table first with GetOne or GetList. The gws and gwt fields are set to the
        /// loaded Id and Name.
        /// </summary>
        private cESDataSource GetBOSet_(int row = 0)
        {
            cESDataSource dataSource = new cESDataSource();
            // The object is marked as existing because it comes from a loaded row. RegisterFDS
            // uses this flag to choose between the update path and the add path.
            dataSource.ExistsInDB = true;

            // 主表 ES_DataSource
            dataSource.Id = this.MainTable.GetFldValue<int>("DsId", row);
            dataSource.gws = dataSource.Id;
            dataSource.Name = this.MainTable.GetFldValue<string>("DsName", row);
            dataSource.gwt = dataSource.Name;
            dataSource.DsType = (CESEnum_DsType)this.MainTable.GetFldValue<int>("DsType", row);
            dataSource.Db = this.MainTable.GetFldValue<string>("Db", row);
            dataSource.DbmsType = (DBMSTypes)this.MainTable.GetFldValue<int>("DbmsType", row);
            dataSource.DataSrc = this.MainTable.GetFldValue<string>("DataSrc", row);
            dataSource.Port = this.MainTable.GetFldValue<int>("Port", row);
            dataSource.UId = this.MainTable.GetFldValue<string>("UId", row);
            dataSource.Pwd = this.MainTable.GetFldValue<string>("Pwd", row);
            dataSource.CreTime = this.MainTable.GetFldValue<DateTime>("CreTime", row);
            dataSource.SubType = this.MainTable.GetFldValue<int>("SubType", row);
            // State 0 gives InDoubt false and any other value gives true. For example, the 1 that
            // CheckValid writes gives true.
            dataSource.InDoubt = ((this.MainTable.GetFldValue<int>("State", row)) == 0 ? false : true);
            dataSource.TransType = (CESEnum_DBTransType)this.MainTable.GetFldValue<int>("SupportTrans", row);
            dataSource.JoinType = (CESEnum_JoinType)this.MainTable.GetFldValue<int>("JoinType", row);
            // The stored value is read back as it is and is not recomputed from SqlHomeInst,
            // unlike the derivation in SetFromBOSet_.
            dataSource.LnkServerName = this.MainTable.GetFldValue<string>("LnkServerName", row);
            dataSource.Provider = this.MainTable.GetFldValue<string>("Provider", row);
            return dataSource;
        }
        #endregion

        #region 公共方法

        /// <summary>
        /// Loads one source by id. A failed read or an empty result is thrown, caught below and
        /// turned into a null return with the error recorded. Delete(int) relies on that null.
        /// </summary>
        public cESDataSource GetOne(int dsId)
        {
            try
            {
                // Clearing first keeps a filter or values left by an earlier call on this shared
                // set out of this query.
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("DsId", dsId);
                bool bl = this.MainTable.GetOne();
                // An empty result counts as an error, just like a failed read, so a missing id
                // also ends in null.
                if (!bl || this.MainTable.RecordNum == 0)
                {
                    this.ThrowError(this.MainTable.ErrInfo);
                }
                // Only row 0 is mapped. If more than one row matched, the others are ignored.
                return this.GetBOSet_(0);
            }
            catch (Exception er)
            {
                SetErr("Error in ESDataSourceRepo.GetOne:" + er.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }

        /// <summary>
        /// Same flow as the id overload, filtered on DsName, the main table's alternate key.
        /// GetNativeTables uses it to find a source by name.
        /// </summary>
        public cESDataSource GetOne(string dsName)
        {
            try
            {
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("DsName", dsName);
                bool bl = this.MainTable.GetOne();
                if (!bl || this.MainTable.RecordNum == 0)
                {
                    this.ThrowError(this.MainTable.ErrInfo);
                }
                return this.GetBOSet_(0);
            }
            catch (Exception er)
            {
                SetErr("Error in ESDataSourceRepo.GetOne:" + er.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }

        /// <summary>
        /// Runs in this order: check usage, drop the linked server, delete the row, write a log
        /// entry, commit. Every step after BeginTrans is inside the transaction, and EndTrans in
        /// finally runs on every path, including the early false return.
        /// </summary>
        public bool Delete(ObraVan.cESDataSource ds)
        {
            // The flag is passed by ref to BeginTrans and CommitTrans and by value to EndTrans. It
            // starts false, so EndTrans gets false if an exception happens before BeginTrans.
            bool bTransActionHere = false;
            try
            {
                this.ClearValuesAndFilter();

                // The transaction starts before the usage check, so the check, the linked-server
                // removal, the delete and the log share one transaction.
                this.BeginTrans(ref bTransActionHere);

                // When the view reports registrations, CheckCanDelete has already recorded error
                // 55020. This method then returns false, leaving the linked server and the row
                // untouched.
                if (!this.CheckCanDelete(ds.Id))  // （同步，1.有FRC使用它） 且  (2.无 匹配规则 使用它)
                {
                    return false;
                }

                // Home-instance sources store an empty LnkServerName (see SetFromBOSet_), so only
                // the other sources reach the linked-server removal.
                if (!String.IsNullOrEmpty(ds.LnkServerName))
                {
                    // A separate cIDBM is created and connected for this call. A failed removal
                    // throws, so the row delete below never runs.
                    cIDBM idbm = new cIDBM();
                    idbm.Connect(st);

                    if (!idbm.RemoveLinkSvr(ds.LnkServerName))
                    {
                        this.ThrowError(idbm.ErrInfo);
                    }
                }

                // The delete is driven by the DsId filter. The cascade declared on ES_DataTable in
                // Init_ links the child rows to this delete.
                this.MainTable.SetFilter("DsId", ds.Id);
                bool bl = this.MainTable.Delete(true);
                if (!bl)
                {
                    this.ThrowError(this.MainTable.ErrInfo);
                }

                // LogAction
                ESLogItem logItem = new ESLogItem(Message.gcb(55002), Message.gcb(55003).Replace("@", "[" + ds.Name + "]"), ObraVan.CESEnum_AppNo.ExcelClient, ObraVan.CESEnum_LogType.UserOperation);
                // The log texts come from message codes 55002 and 55003, and every "@" in the
                // second text is replaced by the bracketed name, for example "[Sales]". The
                // session and app number come from the login info.
                logItem.SesId = st.loginInfo.sesId;
                logItem.AppNo = st.loginInfo.appNo;
                // LogType is set to 1 after construction, replacing the value the constructor
                // received.
                logItem.LogType = 1;
                // The log is written through m_oDba inside the open transaction, before the
                // commit.
                DBHelper.LogAction(logItem, this.m_oDba, st);

                // The commit result is the method's result, so a failed commit returns false.
                return this.CommitTrans(ref bTransActionHere);
            }
            catch (Exception er)
            {
                SetErr("Error in ESDataSourceRepo.Delete:" + er.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(bTransActionHere);
            }
        }

        /// <summary>
        /// Loads the full object first because Delete(ds) needs Name and LnkServerName, not only
        /// the id.
        /// </summary>
        public bool Delete(int dsId)
        {
            cESDataSource ds = this.GetOne(dsId);

            // GetOne already recorded the error, so a missing id just returns false.
            if (ds == null)
            {
                return false;
            }
            return this.Delete(ds);
        }

        /// <summary>
        /// Returns true when deletion is allowed. That is when the view has no row for dsId, or the
        /// first row's NumReg is 0. A failed query also returns false, so errors block deletion
        /// too.
        /// </summary>
        public bool CheckCanDelete(int dsId = 0)
        {
            try
            {
                BOTable tabApp;
                // This is the view sub table declared in Init_, not ES_DataTable.
                tabApp = this.SubTable("ES_v_DataSource");  // 注：为视图
                tabApp.SetFilter("DsId", dsId);
                bool bl = tabApp.GetList();
                if (!bl)
                {
                    this.ThrowError(tabApp.ErrInfo);
                }
                // Only the current (first) row's NumReg is checked. For example, NumReg 2 records
                // error 55020 with that row's DsName and returns false.
                if ((tabApp.RecordNum > 0) && (tabApp.GetFldValue<int>("NumReg") > 0))
                {
                    this.SetErr(55020, tabApp.GetFldValue<string>("DsName"));
                    return false;
                }
                return true;
            }
            catch (Exception er)
            {
                SetErr("Error in ESDataSourceRepo.CheckCanDetele:" + er.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Saves a new source and returns the same object with its new Id, or null on failure. The
        /// Id from GetSysId always replaces any Id the caller set, and it is assigned before the
        /// insert. A failed insert therefore still leaves the new Id on the object.
        /// </summary>
        public cESDataSource Add(cESDataSource dataSource)
        {
            bool bTransActionHere = false;
            try
            {
                this.ClearValuesAndFilter();
                this.BeginTrans(ref bTransActionHere);
                // One new id is taken from the SysIdDsId sequence inside the transaction.
                dataSource.Id = DBHelper.GetSysId(st, CESEnum_SysId.SysIdDsId, 1);
                // Writes into row 0 of the main table, which was cleared just above.
                this.SetFromBOSet_(dataSource);

                if (!this.MainTable.Add2DB())
                {
                    this.ThrowError(this.MainTable.ErrInfo);
                }

                // A failed commit is thrown with the table's error info and ends in the catch
                // below.
                if (!this.CommitTrans(ref bTransActionHere)) { this.ThrowError(this.MainTable.ErrInfo); }

                // Set only after a successful commit, so a later RegisterFDS takes the update path
                // for this object.
                dataSource.ExistsInDB = true;
                return dataSource;
            }
            catch (Exception er)
            {
                SetErr("Error in ESDataSourceRepo.Add:" + er.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
            finally
            {
                this.EndTrans(bTransActionHere);
            }
        }

        /// <summary>
        /// Writes every mapped field of the object to the row keyed by its Id, with gws passed
        /// along, and returns the same object or null.
        /// </summary>
        public cESDataSource Update(cESDataSource dataSource)
        {
            bool bTransActionHere = false;
            try
            {
                this.ClearValuesAndFilter();
                this.BeginTrans(ref bTransActionHere);
                // SetFromBOSet_ also derives LnkServerName and stamps CreTime when it is unset, so
                // an update can write those values too.
                this.SetFromBOSet_(dataSource);

                if (!this.MainTable.Update2DB())
                {
                    this.ThrowError(this.MainTable.ErrInfo);
                }

                // Here a failed commit is thrown with the set's ErrInfo, not the main table's.
                if (!this.CommitTrans(ref bTransActionHere)) { this.ThrowError(this.ErrInfo); }

                dataSource.ExistsInDB = true;
                return dataSource;
            }
            catch (Exception er)
            {
                SetErr("Error In ESDataSourceRepo.Update:" + er.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
            finally
            {
                this.EndTrans(bTransActionHere);
            }
        }

        /// <summary>
        /// Returns true when the name is unique; msg is written only on failure. The name goes into
        /// the main table with gwt as its second value, and then the table runs its uniqueness
        /// check.
        /// </summary>
        public bool CheckUnique(cESDataSource dataSource, ref string msg)
        {
            try
            {
                this.MainTable.SetFldValue("DsName", dataSource.Name, dataSource.gwt);
                bool bl = this.MainTable.CheckUnique();
                if (!bl)
                {
                    // On failure, msg gets the table's description and the set records error
                    // 55009.
                    msg = this.MainTable.ErrDescription;
                    this.SetErr(55009);
                }
                return bl;
            }
            catch (Exception er)
            {
                SetErr("Error in ESDataSource.CheckUnique:" + er.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Returns true when the source checks out. When it does not, State is set to 1 and the
        /// commit result is returned. A true result can therefore also mean "marked invalid and
        /// saved", and callers must re-read State or InDoubt to tell the two apart.
        /// </summary>
        public bool CheckValid(cESDataSource ds)
        {
            bool bTransActionHere = false;
            try
            {
                // A new cIDBM per call, used only for the existence checks below.
                cIDBM idbm = new cIDBM();
                idbm.Connect(st);

                bool bValid = false;

                //     一.检查 y.SQL Server DB存在否
                if (ds.SqlHomeInst)  //#  Ecn中的 DsId=1 那个
                {
                    // Home-instance sources are valid when their database exists on the host, with
                    // no linked-server check.
                    bValid = idbm.CheckDbExists(ds.Db);
                }
                else  // 二.检查 LinkServer 是否存在, 与设置是否一致
                {
                    // These start empty and are filled by CheckLinkSvrExists from the linked
                    // server named after the source.
                    DBMSTypes dbmsType = DBMSTypes.None;
                    string dataSrc = "";
                    int port = 0;
                    String db = "";
                    // Only a linked server with the source's own Name is checked, matching the
                    // name RegisterFDS creates.
                    if (idbm.CheckLinkSvrExists(ds.Name, ref dbmsType, ref dataSrc, ref port, ref db))
                    {
                        // The types must match exactly, or the linked server reports ODBC and
                        // FdsIsODBC accepts the source's type. For example, a MySQL source behind
                        // an ODBC linked server passes when FdsIsODBC(MySQL) is true.
                        if ((dbmsType == ds.DbmsType) || ((dbmsType == DBMSTypes.ODBC) && idbm.FdsIsODBC(ds.DbmsType)))
                        {
                            // Plain string equality, so it is case sensitive. For example, a data
                            // source "srv1" against a linked server "SRV1" is marked invalid.
                            if (dataSrc == ds.DataSrc && port == ds.Port && db == ds.Db)
                            {
                                bValid = true;
                            }
                        }
                    }
                }

                //    三、都不满足，设入 不可用状态
                if (!bValid)
                {
                    // Clearing and the transaction happen only on the invalid path; a valid source
                    // causes no write.
                    this.ClearValuesAndFilter();
                    this.BeginTrans(ref bTransActionHere);
                    this.MainTable.SetFldValue("DsId", ds.Id, ds.gws);
                    // Marks the source; GetBOSet_ later reads State 1 as InDoubt true.
                    this.MainTable.SetFldValue("State", 1);
                    if (!this.MainTable.Update2DB(-1, "DsId", "State"))
                    {
                        this.ThrowError(this.MainTable.ErrInfo);
                    }
                    // Returns the commit result, not false, even though the source was found
                    // invalid.
                    return this.CommitTrans(ref bTransActionHere);
                }
                else
                {
                    // Valid source: nothing is written.
                    return true;
                }
            }
            catch (Exception er)
            {
                SetErr("Error in ESDataSourceRepo.CheckValid:" + er.Message, CESEnum_ErrType.Customed, "");
                return false;

            }
            finally
            {
                this.EndTrans(bTransActionHere);
            }
        }

        #endregion

        #region===== 这两个函数 ESFRSrvr 中的 RunRule 需 用到, BOSet 设成 Public 后 那个的函数  BOSetRunRule 暂还没用到 ==

        // 中转库的本地FDS连接  ( appDb  一般为''， 数据源来自 ESConfig )
        public cESDataSources GetAppFDS(string appDb = "")
        {
            try
            {
                // No filter is set after clearing, so the list below holds every row of the chosen
                // database.
                this.ClearValuesAndFilter();

                // The main table is connected to appDb here and is not switched back in this
                // method. A later GetAll on this set uses the same connection.
                this.MainTable.Connect(st, appDb);                

                bool bl = this.MainTable.GetList();
                if (!bl)
                {
                    this.ThrowError(this.MainTable.ErrInfo);
                }

                cESDataSources bs = new cESDataSources();

                // One object per row, from 0 up to RecordNum - 1. An empty table gives an empty
                // collection, and null is returned only on error.
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    bs.Add(this.GetBOSet_(i));
                }
                // Each object is marked ExistsInDB by GetBOSet_.
                return bs;
            }
            catch (Exception er)
            {
                SetErr("Error in ESDataSourceRepo.GetAppFDS:" + er.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }

        //中转库的所有数据源
        public cESDataSources GetAll()
        {
            try
            {
                // Lists every row on whatever connection MainTable has at the moment, including
                // one set by an earlier GetAppFDS.
                this.ClearValuesAndFilter();                

                // Any failure is thrown and ends in a null return through the catch.
                bool bl = this.MainTable.GetList();
                if (!bl)
                {
                    this.ThrowError(this.MainTable.ErrInfo);
                }

                cESDataSources bs = new cESDataSources();

                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    bs.Add(this.GetBOSet_(i));
                }
                return bs;
            }
            catch (Exception er)
            {
                SetErr("Error in ESDataSourceRepo.GetAll:" + er.Message, CESEnum_ErrType.Customed, "");
                return null;
            }

        }
        #endregion

        //=== ICSharp 新 函数 =================
        public bool RegisterFDS(cESDataSource x)
        {
            // A new id is drawn when the object was never saved or has Id 0. For example, an
            // object with ExistsInDB true and Id 0 gets a new id but still takes the update path
            // below.
            if ((!x.ExistsInDB) || (x.Id == 0))
            {
                // This id is drawn through m_oDba before the transaction starts.
                x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDsId, 1);
            }
            // The row is written before BeginTrans and without clearing, so the base Add or Update
            // below saves these values.
            SetFromBOSet_(x);
            bool bTransActionHere = false;
            try
            {
                // Linked-server changes, the row save and the log entry share this transaction.
                this.BeginTrans(ref bTransActionHere);  // 因 datawindow 中途有 访问库

                // SqlHomeInst == (FDS=1)  不在此添加 LinkSver
                if (!x.SqlHomeInst)  // (iFDS &&  新添加时 )
                {
                    // For a known source, the old linked server with this name is removed first,
                    // so the new settings replace it rather than collide with it.
                    if (x.ExistsInDB)
                    {
                        DBHelper.RemoveLinkSvr(this.m_oDba, x.Name);
                    }
                    // The linked server is named after x.Name and uses the connection details and
                    // provider of the object. CheckValid later compares against these same values.
                    DBHelper.AddLinkSvr(this.m_oDba, x.Name, x.DbmsType, x.DataSrc, x.Port, x.Db, x.UId, x.Pwd, x.Provider);
                }
                bool bl = false;
                if (!x.ExistsInDB)
                {
                    // These calls go to the BOSet Add and Update overloads, not to this class's
                    // Add and Update, and they save the row already written above.
                    bl = this.Add(false, "", true);
                }
                else
                {
                    bl = this.Update(false, "", false, "");
                }
                // A failed save returns false, and EndTrans still runs in finally.
                if (!bl)
                {
                    return false;
                }
                // LogAction
                this.LogAction(55006, GetErrMsg(55007, x.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                // End Log
                bl = CommitTrans(ref bTransActionHere);
                // The log entry (codes 55006 and 55007 with the name) is written before the
                // commit, and the commit result is returned.
                return bl;
            }
            catch (Exception er)
            {
                // Records error 55014 with the exception text and rolls back explicitly before
                // EndTrans runs in finally.
                SetErr(55014, er.Message);
                RollbackTrans(ref bTransActionHere);
                return false;
            }
            finally
            {
                this.EndTrans(bTransActionHere);
            }
        }


        // ******************************************************
        // 版本 Ver2.0 - 业务逻辑层  -   ESDataSourceRepo

        public DDTables GetNativeTables(string dsName, ref DBMSTypes dbmsType, ref string db)
        {
            // Lists the tables of a named source and returns the DBMS type and database through
            // the ref arguments. An unknown name returns null with GetOne's error, and the ref
            // arguments keep the caller's values.
            cESDataSource dataSource = this.GetOne(dsName);
            if (dataSource == null)
            {
                return null;
            }

            string LinkServer = "";
            // Only ForeignDB sources are read through a linked server named after the source.
            // Other source types are listed locally from their Db.
            if (dataSource.DsType == CESEnum_DsType.ForeignDB)
            {
                LinkServer = dsName;
                // A ForeignDB source with DbmsType None and SubType 1 is also listed locally. For
                // example, "Sales" with MySQL is listed through linked server "Sales", but with
                // None and SubType 1 it is listed from the host database.
                if (dataSource.DbmsType == DBMSTypes.None && dataSource.SubType == 1)
                {
                    LinkServer = "";
                }
            }
            // Both ref outputs are set only after the source was found.
            dbmsType = dataSource.DbmsType;
            db = dataSource.Db;
            // Calls the private overload, which picks the local or linked-server listing from
            // LinkServer.
            return this.GetNativeTables(LinkServer, dataSource.Db, dataSource.DbmsType);
        }

        /// <summary>
        /// An empty linkServer lists with sp_tables on a connection switched to db; otherwise
        /// sp_tables_ex runs through the linked server. Each call returns a fresh DDTables.
        /// </summary>
        private DDTables GetNativeTables(string linkServer, string db, DBMSTypes dbmsType = DBMSTypes.None)
        {
            DDTables tables = new DDTables();
            // Null and empty are treated alike, both leading to the local listing.
            if (String.IsNullOrEmpty(linkServer))
            {
                this.NativeTables_SQLServer(ref tables, db);
            }
            else
            {
                this.NativeTables_SQLServerLinkServer(ref tables, linkServer, db, dbmsType);
            }
            return tables;
        }

        /// <summary>
        /// Fills tables from sp_tables run against db on the host. It keeps only user tables and
        /// views, with their type shortened to "T" or "V" and the qualifier stored as the catalog.
        /// Errors propagate; the recordset is disposed in finally.
        /// </summary>
        private void NativeTables_SQLServer(ref DDTables tables, string db)
        {
            IESRecordset rs = null;
            try
            {
                CESTypeConnState connState = m_oConnState;
                connState.db = db;
              
                // A separate accessor is created for this state so the query runs in db rather
                // than the set's own database.
                IDBAccessor dba = DBHelper.CreateDba(connState);

                // Run with no parameters, so sp_tables returns every object the connection can see
                // in that database.
                string sql = "sp_tables";
                cESParams pms = new cESParams();
                rs = dba.ExecQuery(sql, pms);

                string type = "";
                string owner = "";
                string name = "";

                // Walks the recordset forward once, reading the current row's fields before
                // MoveNext.
                while (!rs.eof)
                {
                    type = rs.get_fieldsText("TABLE_TYPE");
                    owner = rs.get_fieldsText("TABLE_OWNER");
                    name = rs.get_fieldsText("TABLE_NAME");  // 一个库如API_DATA也天加那三个  多余表
                    // The owner filter is an exact, case-sensitive match on these two names.
                    if ((owner != "SYS") && (owner != "INFORMATION_SCHEMA"))
                    {
                        if (type == "TABLE" || type == "VIEW")
                        {
                            // Shortens the type to its first letter, for example "TABLE" to "T"
                            // and "VIEW" to "V".
                            type = type.Substring(0, 1).ToUpper();
                         
                            // These three names are dropped even when they pass the owner and type
                            // filters.
                            if ((name != "dtproperties") &&
                                (name != "sysconstraints") &&
                                (name != "syssegments"))
                            {
                                // The stored values are name, one-letter type, owner as schema,
                                // and qualifier as catalog.
                                tables.Add(name, type, owner, rs.get_fieldsText("TABLE_QUALIFIER"));
                            }                           
                        }
                    }

                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }

        /// <summary>
        /// Lists tables through a linked server with sp_tables_ex on the set's own accessor. When
        /// db is given, it is applied as a schema or catalog filter depending on dbmsType.
        /// </summary>
        private void NativeTables_SQLServerLinkServer(ref DDTables tables, string linkServer, string db, DBMSTypes dbmsType = DBMSTypes.None)
        {
            IESRecordset rs = null;
            try
            {
                // Each "?" is bound in the same order that SetCol adds parameters, so appended
                // placeholders must follow the same order as their SetCol calls.
                string sql = "exec sp_tables_ex @table_server=?";
                cESParams pms = new cESParams();
                DBHelper.SetCol(ref pms, "table_server", linkServer, ESDataTypes.ESString);

                // With an empty db the procedure runs with only the server name and returns every
                // table it sees.
                if (!String.IsNullOrEmpty(db))
                {
                    // For example, Oracle with db "HR" gives "exec sp_tables_ex
                    // @table_server=?,@table_schema=?", and SQL Server-style types in the default
                    // branch filter on catalog instead.
                    switch (dbmsType)
                    {
                        case DBMSTypes.MySQL:
                        case DBMSTypes.DB2:
                        case DBMSTypes.FoxBASE:
                        case DBMSTypes.FDSQLServer:
                        case DBMSTypes.Ingres:
                            // These types never get a db filter; db is ignored for them here.
                            break;
                        case DBMSTypes.Oracle:
                        case DBMSTypes.FDOracle:
                        case DBMSTypes.FoxPro:
                        case DBMSTypes.HANA:
                            sql += ",@table_schema=?";
                            DBHelper.SetCol(ref pms, "table_schema", db, ESDataTypes.ESString);
                            break;
                        default:
                            sql += ",@table_catalog=?";
                            DBHelper.SetCol(ref pms, "table_catalog", db, ESDataTypes.ESString);
                            break;
                    }
                }
                // The query runs through m_oDba, the set's own connection, which holds the linked
                // server.
                rs = m_oDba.ExecQuery(sql, pms);
                string type = "";

                while (!rs.eof)
                {
                    // The type is upper-cased before the comparison, so lowercase "table" or
                    // "view" rows are also kept. Unlike the local listing, no owner or name filter
                    // applies here.
                    type = rs.get_fieldsText("TABLE_TYPE").ToUpper();
                    if (type == "TABLE" || type == "VIEW")
                    {
                        // "TABLE" becomes "T" and "VIEW" becomes "V". Schema and catalog come from
                        // the ODBC-style TABLE_SCHEM and TABLE_CAT columns.
                        type = type.Substring(0, 1);
                        tables.Add(rs.get_fieldsText("TABLE_NAME"),
                           type,
                           rs.get_fieldsText("TABLE_SCHEM"),
                           rs.get_fieldsText("TABLE_CAT"));
                    }

                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
        #region  ''' <summary>
        /// ''' 显示外部数据库(SQLServer,Access)的一个表的数据
        /// ''' </summary>
        /// ''' <param name="linkServer">如果是ODBC数据库:指 链接服务器名， 其他： dataSrc</param>
        /// ''' <param name="db">其他情况： 服务器database</param>
        /// ''' <param name="table"></param>
        /// ''' <param name="schem">只对，SQLServer,Oracle有用</param>
        /// ''' <param name="linkName"></param>
        /// ''' <param name="canMap">输出：是否可以映射</param>
        /// ''' <returns>与 （表.记录集合）Def的主要区别： isView, 字段缺readonly, canMap output.</returns>
        #endregion
        public DDColumns GetNativeTabDef(string linkServer, DBMSTypes dbmsType, string db, string table
            , string schem, ref string linkName, ref bool canMap)
        {
            // Fills the column list with the reader for dbmsType, builds linkName, and then looks
            // for the seven EXCELSERVER system columns. canMap is true only when all seven are
            // found with their expected base types, and those columns are then removed. Types with
            // no case here return an empty list.
            DDColumns cols = new DDColumns();

            // The readers add to cols through ref and do not catch errors.
            switch (dbmsType)
            {
                // DbmsType None is read from the host database directly, or through sp_columns_ex
                // when a linked server name is given.
                case DBMSTypes.None:           // ####  为 Host 库的 FDS (Default)  libName = ''
                    if (String.IsNullOrEmpty(linkServer))
                    {
                        this.NativeTabDef_SQLServer(ref cols, db, table);
                    }
                    else
                    {
                        this.NativeTabDef_SQLServerLinkServer(ref cols, linkServer, db, table, schem);
                    }
                    break;
                // Oracle and FDOracle go to NativeTabDef_FoxPro, which reads all_tab_columns
                // through OPENQUERY, with the schema filter being optional.
                case DBMSTypes.Oracle:
                case DBMSTypes.FDOracle:
                    NativeTabDef_FoxPro(ref cols, linkServer, schem, table);
                    break;
                // Excel is read with only the server and table name; there is no catalog or
                // schema.
                case DBMSTypes.Excel:
                    NativeTabDef_Excel(ref cols, linkServer, table);
                    break;
                // MySQL needs db because its reader filters information_schema by TABLE_SCHEMA.
                case DBMSTypes.MySQL:
                    NativeTabDef_MySql(ref cols, linkServer, db, table);
                    break;
                // DB2 passes schem, which its reader compares with TBCREATOR.
                case DBMSTypes.DB2:
                    NativeTabDef_DB2(ref cols, linkServer, table, schem);
                    break;
                // Access and FDSQLServer share the sp_columns_ex path, which passes db as the
                // catalog.
                case DBMSTypes.Access:
                case DBMSTypes.FDSQLServer:
                    NativeTabDef_OLEDB(ref cols, linkServer, table, schem, db);
                    break;
                // FoxBASE passes schem as the owner argument of its reader.
                case DBMSTypes.FoxBASE:
                    NativeTabDef_FoxBASE(ref cols, linkServer, table, schem, db);
                    break;
                // FoxPro goes to NativeTabDef_FDOracle, which reads SYS.ALL_TAB_COLUMNS through
                // OPENQUERY with both table and owner filters.
                case DBMSTypes.FoxPro:
                    NativeTabDef_FDOracle(ref cols, linkServer, schem, table);
                    break;
                // Ingres passes db, which its reader compares with TABLE_CATALOG.
                case DBMSTypes.Ingres:
                    NativeTabDef_Ingres(ref cols, linkServer, db, table);
                    break;
                // HANA passes schem, which its reader compares with SCHEMA_NAME.
                case DBMSTypes.HANA:
                    NativeTabDef_HANA(ref cols, linkServer, table, schem);
                    break;
            }


            // Built for every dbmsType, including types whose column reader was not called.
            linkName = makeFTableLinkName(dbmsType, linkServer, table, schem, db);

            bool skip = false;
            int count = 0;
            CESType_DDColumn col = null;
            // The indices are collected while scanning from the end, so they come out in
            // descending order.
            List<int> colsInx = new List<int>();
            // For example, matches at positions 9 down to 3 give [9,8,7,6,5,4,3]. Removing 9 first
            // leaves positions 3 to 8 unchanged for the later RemoveAt calls.
            for (int i = cols.Count - 1; i >= 0; --i)
            {
                col = cols.Item(i);
                skip = false;
                // Names are compared upper-cased, so "ExcelServerRcId" matches "EXCELSERVERRCID".
                switch (col.columnName.ToUpper())
                {
                    case "EXCELSERVERRCID":
                        // The four ID-style columns count only when they are strings.
                        skip = (col.baseType == CESEnum_BaseType.esBaseTypeString);
                        break;
                    case "EXCELSERVERRC1":
                        skip = (col.baseType == CESEnum_BaseType.esBaseTypeString);
                        break;
                    case "EXCELSERVERRTID":
                        skip = (col.baseType == CESEnum_BaseType.esBaseTypeString);
                        break;
                    case "EXCELSERVERWIID":
                        skip = (col.baseType == CESEnum_BaseType.esBaseTypeString);
                        break;
                    case "EXCELSERVERRN":
                        // The three number columns (RN, CN, CHG) count only when numeric.
                        skip = (col.baseType == CESEnum_BaseType.esBaseTypeNum);
                        break;
                    case "EXCELSERVERCN":
                        skip = (col.baseType == CESEnum_BaseType.esBaseTypeNum);
                        break;
                    case "EXCELSERVERCHG":
                        skip = (col.baseType == CESEnum_BaseType.esBaseTypeNum);
                        break;
                }
                // A name match with the wrong base type is not counted and stays in the list.
                if (skip)
                {
                    ++count;
                    colsInx.Add(i);
                }
            }

            // Every matching column adds one, and seven matches are expected for the seven names.
            canMap = (count == 7); // 7 SysChg

            // With fewer than seven matches, canMap is false and every column, including the
            // matched ones, is returned.
            if (canMap)
            {
                for (int i = 0; i < colsInx.Count; ++i)
                {
                    cols.RemoveAt(colsInx[i]);
                }
            }

            // The returned list has the system columns removed only when canMap is true.
            return cols;
        }

        #region ' MSSQL
        /// <summary>
        /// Reads columns of a host-database table with sp_MShelpcolumns on a connection switched to
        /// db. It maps types with the None rules, which use GetMapType_FDS.
        /// </summary>
        private void NativeTabDef_SQLServer(ref DDColumns cols, string db, string table)
        {
            // The state is taken from m_oConnState with db replaced, so the query runs in the
            // table's own database.
            CESTypeConnState connState = m_oConnState;
            connState.db = db;
            IDBAccessor dba = DBHelper.CreateDba(connState);

            string sql = "exec sp_MShelpcolumns @tablename=?";

            cESParams pms = new cESParams();
            DBHelper.SetCol(ref pms, "tablename", table, ESDataTypes.ESString);

            IESRecordset rs = null;

            try
            {
                rs = dba.ExecQuery(sql, pms);

                CESType_DDColumn col = null;

                while (!rs.eof)
                {
                    col = new CESType_DDColumn();
                    col.columnName = rs.get_fieldsText("col_name");
                    col.typeName = rs.get_fieldsText("col_basetypename");

                    col.baseType = this.GetBaseType(DBMSTypes.None, col.typeName);
                    col.Length = rs.get_fieldsInt("col_prec");
                    // A precision of 0 falls back to the stored length. For example, col_prec 0
                    // and col_len 16 give Length 16.
                    if (col.Length == 0)
                    {
                        col.Length = rs.get_fieldsInt("col_len");
                    }
                    col.scale = rs.get_fieldsInt("col_scale");

                    // With None, the type string comes from GetMapType_FDS, for example "varchar"
                    // with Length 50 becoming "varchar(50)".
                    col.mapType = this.GetMapType(DBMSTypes.None, col.typeName, col.Length, col.scale);

                    cols.Add(col);

                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads columns through a linked server with sp_columns_ex. Catalog and schema are sent
        /// only when non-empty, and mapping always uses the None rules whatever DBMS sits behind
        /// the server.
        /// </summary>
        private void NativeTabDef_SQLServerLinkServer(ref DDColumns cols, string linkServer, string db, string table, string schem)
        {
            // Runs on the set's own accessor, which holds the linked server.
            IDBAccessor dba = this.m_oDba;

            string sql = "exec sp_columns_ex @table_server=?";

            // The placeholders are appended in the order server, catalog, name, schema. The SetCol
            // calls below keep that same order. For example, db "" and schem "dbo" give "exec
            // sp_columns_ex @table_server=?,@table_name=?,@table_schema=?".
            if (!String.IsNullOrEmpty(db))
            {
                sql += ",@table_catalog=?";
            }
            sql += ",@table_name=?";
            if (!String.IsNullOrEmpty(schem))
            {
                sql += ",@table_schema=?";
            }

            // Parameters are bound in the order they are added, matching the placeholders built
            // above.
            cESParams pms = new cESParams();
            DBHelper.SetCol(ref pms, "table_server", linkServer, ESDataTypes.ESString);
            if (!String.IsNullOrEmpty(db))
            {
                DBHelper.SetCol(ref pms, "table_catalog", db, ESDataTypes.ESString);
            }
            DBHelper.SetCol(ref pms, "table_name", table, ESDataTypes.ESString);

            if (!String.IsNullOrEmpty(schem))
            {
                DBHelper.SetCol(ref pms, "table_schema", schem, ESDataTypes.ESString);
            }
            IESRecordset rs = null;
            try
            {
                rs = dba.ExecQuery(sql, pms);
                CESType_DDColumn col = null;

                while (!rs.eof)
                {
                    col = new CESType_DDColumn();

                    col.columnName = rs.get_fieldsText("COLUMN_NAME");
                    col.typeNumber = rs.get_fieldsInt("DATA_TYPE");
                    col.typeName = rs.get_fieldsText("TYPE_NAME");
                    col.baseType = this.GetBaseType(DBMSTypes.None, col.typeName);
                    col.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    col.scale = rs.get_fieldsInt("DECIMAL_DIGITS");

                    col.mapType = GetMapType(DBMSTypes.None, col.typeName, col.Length, col.scale);
                    cols.Add(col);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
        #endregion

        #region ' FoxBase ODBC

        /// <summary>
        /// Used for Access and FDSQLServer. Unlike the linked-server reader above, it always sends
        /// all four parameters, even when db or schem is empty, and it maps with the None rules.
        /// </summary>
        private void NativeTabDef_OLEDB(ref DDColumns cols, string linkServer, string table, string schem, string db)
        {
            IDBAccessor dba = this.m_oDba;

            // The placeholder order server, catalog, name, schema must match the SetCol order
            // below.
            string sql = "exec sp_columns_ex @table_server=?";
            sql += ",@table_catalog=?";
            sql += ",@table_name=?";
            sql += ",@table_schema=?";

            cESParams pms = new cESParams();
            DBHelper.SetCol(ref pms, "table_server", linkServer, ESDataTypes.ESString);
            DBHelper.SetCol(ref pms, "table_catalog", db, ESDataTypes.ESString);
            DBHelper.SetCol(ref pms, "table_name", table, ESDataTypes.ESString);
            DBHelper.SetCol(ref pms, "table_schema", schem, ESDataTypes.ESString);

            IESRecordset rs = null;
            try
            {
                rs = dba.ExecQuery(sql, pms);
                CESType_DDColumn col = null;

                while (!rs.eof)
                {
                    col = new CESType_DDColumn();

                    col.columnName = rs.get_fieldsText("COLUMN_NAME");
                    col.typeNumber = rs.get_fieldsInt("DATA_TYPE");  // DATA_TYPE
                    col.typeName = rs.get_fieldsText("TYPE_NAME");
                    // Base type and mapping both use the None rules, so for example an Access
                    // "VARCHAR" with size 255 maps to "VARCHAR(255)".
                    col.baseType = this.GetBaseType(DBMSTypes.None, col.typeName);
                    col.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    col.scale = rs.get_fieldsInt("DECIMAL_DIGITS");

                    col.mapType = GetMapType(DBMSTypes.None, col.typeName, col.Length, col.scale);
                    cols.Add(col);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
        #endregion

        #region ' Oracle OLEDB
        /// <summary>
        /// Reads columns from all_tab_columns through OPENQUERY on the linked server; this reader
        /// serves Oracle and FDOracle. The owner filter is added only when schem is set. Length
        /// prefers DATA_PRECISION and falls back to DATA_LENGTH, and mapping uses the Oracle rules.
        /// </summary>
        private void NativeTabDef_FoxPro(ref DDColumns cols, string linkServer, string schem, string table)
        {
            IDBAccessor dba = this.m_oDba;

            string sql = "";
            // With no schema, tables of the same name owned by different users all come back.
            if (String.IsNullOrEmpty(schem))
            {
                sql = "select * from OPENQUERY([{0}], 'select COLUMN_NAME, DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE, NULLABLE from all_tab_columns where table_name = ''{1}''')";
                // The server name goes inside [] through QuoteName, and the values go through
                // QuoteInner because they sit in a literal nested in the OPENQUERY literal.
                sql = string.Format(sql, QuoteName(linkServer), QuoteInner(table));
            }
            else
            {
                sql = "select * from OPENQUERY([{0}], 'select COLUMN_NAME, DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE, NULLABLE from all_tab_columns where table_name = ''{1}'' and owner= ''{2}''')";
                sql = string.Format(sql, QuoteName(linkServer), QuoteInner(table), QuoteInner(schem));
            }

            cESParams pms = new cESParams();

            IESRecordset rs = null;
            try
            {
                rs = dba.ExecQuery(sql, pms);

                CESType_DDColumn col = null;

                while (!rs.eof)
                {
                    col = new CESType_DDColumn();

                    col.columnName = rs.get_fieldsText("COLUMN_NAME");
                    col.typeName = rs.get_fieldsText("DATA_TYPE");
                    col.baseType = this.GetBaseType(DBMSTypes.Oracle, col.typeName);

                    // A null precision means a non-numeric column, so its byte length is used. For
                    // example, VARCHAR2(30) gives Length 30, while NUMBER(10,2) takes precision
                    // 10.
                    if (rs.get_fields("DATA_PRECISION") == null)
                    {
                        // The provider can return these numbers as int, double or text, so the
                        // field type is checked before each read.
                        if (rs.get_fieldType("DATA_LENGTH") == ESDataTypes.ESInt)
                        {
                            col.Length = rs.get_fieldsInt("DATA_LENGTH");
                        }
                        else if (rs.get_fieldType("DATA_LENGTH") == ESDataTypes.ESDouble)
                        {
                            col.Length = (int)rs.get_fieldsDouble("DATA_LENGTH");
                        }
                        else
                        {
                            // The text fallback is parsed with int.Parse, so a non-integer text
                            // value throws and leaves this reader.
                            col.Length = int.Parse(rs.get_fieldsText("DATA_LENGTH", "0"));
                        }
                    }
                    else
                    {
                        // Precision is read with the same int, double or text handling as the
                        // length above.
                        if (rs.get_fieldType("DATA_PRECISION") == ESDataTypes.ESInt)
                        {
                            col.Length = rs.get_fieldsInt("DATA_PRECISION");
                        }
                        else if (rs.get_fieldType("DATA_PRECISION") == ESDataTypes.ESDouble)
                        {
                            col.Length = (int)rs.get_fieldsDouble("DATA_PRECISION");
                        }
                        else
                        {
                            col.Length = int.Parse(rs.get_fieldsText("DATA_PRECISION", "0"));
                        }
                    }
                    // Scale uses the same three-way read. For example, NUMBER(10,2) gives scale 2.
                    if (rs.get_fieldType("DATA_SCALE") == ESDataTypes.ESInt)
                    {
                        col.scale = rs.get_fieldsInt("DATA_SCALE");
                    }
                    else if (rs.get_fieldType("DATA_SCALE") == ESDataTypes.ESDouble)
                    {
                        col.scale = (int)rs.get_fieldsDouble("DATA_SCALE");
                    }
                    else
                    {
                        col.scale = int.Parse(rs.get_fieldsText("DATA_SCALE", "0"));
                    }
                    // Oracle marks nullable columns with "Y"; anything else reads as not nullable.
                    col.nullable = (rs.get_fieldsText("NULLABLE") == "Y");
                    // FDOracle maps through GetMapType_Oracle. For example, NUMBER with Length 10
                    // and scale 2 gives "numeric(10,2)".
                    col.mapType = this.GetMapType(DBMSTypes.FDOracle, col.typeName, col.Length, col.scale);
                    cols.Add(col);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
        #endregion

        #region  ' Excel
        /// <summary>
        /// Reads sheet columns through a linked server with sp_columns_ex, sending only the server
        /// and table name. Base types and mapping use the Excel rules.
        /// </summary>
        private void NativeTabDef_Excel(ref DDColumns cols, string linkServer, string table)
        {
            IDBAccessor dba = this.m_oDba;

            // Two placeholders, bound in the order of the two SetCol calls below.
            string sql = "exec sp_columns_ex @table_server=?";
            sql += ",@table_name=?";

            cESParams pms = new cESParams();
            DBHelper.SetCol(ref pms, "table_server", linkServer, ESDataTypes.ESString);
            DBHelper.SetCol(ref pms, "table_name", table, ESDataTypes.ESString);


            IESRecordset rs = null;
            try
            {
                rs = dba.ExecQuery(sql, pms);

                CESType_DDColumn col = null;

                while (!rs.eof)
                {
                    col = new CESType_DDColumn();

                    col.columnName = rs.get_fieldsText("COLUMN_NAME");
                    col.typeNumber = rs.get_fieldsInt("DATA_TYPE");
                    col.typeName = rs.get_fieldsText("TYPE_NAME");

                    col.baseType = this.GetBaseType(DBMSTypes.Excel, col.typeName);
                    col.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    col.scale = rs.get_fieldsInt("DECIMAL_DIGITS");

                    // Excel mapping turns NUMERIC and DECIMAL into "float" and keeps lengths on
                    // CHAR types.
                    col.mapType = GetMapType(DBMSTypes.Excel, col.typeName, col.Length, col.scale);
                    cols.Add(col);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
        #endregion

        #region ' MySQL
        /// <summary>
        /// First reads the server version to choose the query. Servers older than 5.0.2 use "show
        /// columns" and keep only names and raw types. Newer ones read information_schema.COLUMNS
        /// for the database, with sizes and scale.
        /// </summary>
        private void NativeTabDef_MySql(ref DDColumns cols, string linkServer, string db, string table)
        {
            IDBAccessor dba = this.m_oDba;
            IESRecordset rs = null;
            try
            {
                string sql = "";
                string sVersion = "";
                cESParams pms = new cESParams();
                bool isOld = false;

                // define version

                sql = "select Value";
                // The doubled quotes inside the outer literal reach the server as single quotes
                // around "version".
                sql += " FROM OPENQUERY([<linkServer>],  'show variables like ''version''')";
                sql = sql.Replace("<linkServer>", QuoteName(linkServer));

                rs = dba.ExecQuery(sql, pms);

                // When no version row comes back, isOld stays false and the information_schema
                // query is used.
                if (!rs.eof)
                {
                    sVersion = rs.get_fieldsText("Value");
                    isOld = this.isOLDMySql(sVersion);
                }

                // "show columns" returns Field and Type, and nullable is a fixed 1 in the outer
                // select.
                if (isOld)
                {
                    sql = "select Field as COLUMN_NAME,Type as type_name  ,1 as nullable";
                    sql += " FROM OPENQUERY([<linkServer>],  'show columns from <db>.<table>')";

                    sql = sql.Replace("<linkServer>", QuoteName(linkServer));
                    // These values sit in a single-level OPENQUERY literal, so QuoteOuter doubles
                    // each quote once.
                    sql = sql.Replace("<db>", QuoteOuter(db));
                    sql = sql.Replace("<table>", QuoteOuter(table));
                }
                else
                {
                    // On the newer path, a null character length becomes 0 and nullable carries
                    // IS_NULLABLE.
                    sql = "SELECT COLUMN_NAME,DATA_TYPE as type_name,isnull(CHARACTER_MAXIMUM_LENGTH,0) as COLUMN_SIZE, ";
                    sql += "     NUMERIC_PRECISION as numeric_size ,NUMERIC_SCALE as decimal_digits,IS_NULLABLE as nullable ";
                    sql += " FROM OPENQUERY([<linkServer>], ";
                    sql += "    'select COLUMN_NAME,DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, ";
                    sql += "         NUMERIC_PRECISION, NUMERIC_SCALE,IS_NULLABLE";
                    sql += "     from information_schema.COLUMNS";
                    sql += "     where information_schema.COLUMNS.TABLE_SCHEMA=''<db>'' ";
                    sql += "         and information_schema.COLUMNS.TABLE_NAME=''<table>''' )";
                    sql = sql.Replace("<linkServer>", QuoteName(linkServer));
                    // Here the values sit in a literal nested inside the OPENQUERY literal, so
                    // QuoteInner is used.
                    sql = sql.Replace("<db>", QuoteInner(db));
                    sql = sql.Replace("<table>", QuoteInner(table));
                }


                rs = dba.ExecQuery(sql, pms);

                CESType_DDColumn col = null;
                double len = 0;
                while (!rs.eof)
                {
                    col = new CESType_DDColumn();

                    col.columnName = rs.get_fieldsText("COLUMN_NAME");
                    col.typeName = rs.get_fieldsText("TYPE_NAME");
                    col.baseType = this.GetBaseType(DBMSTypes.MySQL, col.typeName);

                    // The old path has no sizes, so Length is 0 and scale is not read.
                    if (isOld)
                    {
                        col.Length = 0;
                    }
                    else
                    {
                        // LONGTEXT and LONGBLOB skip the size read, and Length keeps the value the
                        // new column object starts with.
                        if ((col.typeName.ToLower() != "longtext") && (col.typeName.ToLower() != "longblob"))
                        {
                            len = rs.get_fieldsDouble("COLUMN_SIZE");
                            // Sizes above int.MaxValue become 0. For example, 4294967295 gives
                            // Length 0, while 255 gives 255.
                            col.Length = len > 2147483647 ? 0 : Convert.ToInt32(len);
                        }

                        // Scale is read on the newer path for every column, including the long
                        // types.
                        col.scale = Convert.ToInt32(rs.get_fieldsDouble("DECIMAL_DIGITS"));
                    }
                    // Called directly with the real isOld value. Old-version types come back
                    // unchanged, and newer ones are upper-cased and mapped.
                    col.mapType = this.GetMapType_MySQL(isOld, col.typeName, col.Length, col.scale);

                    cols.Add(col);
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }

        /// <summary>
        /// Decides from a version string whether the server predates 5.0.2. For example,
        /// "5.0.27-community-nt" gives 5, 0, 27 and is not old; "5.0.1" and "4.1.22" are old;
        /// "5.1.0" is not.
        /// </summary>
        private bool isOLDMySql(string version)
        {
            int ver1 = 0;
            int ver2 = 0;
            int ver3 = 0;

            // Anything from the first '-' on is dropped, so "5.0.27-community-nt" becomes
            // "5.0.27".
            int i = version.IndexOf('-');  // 5.0.27-community-nt'
            if (i >= 0)
            {
                version = version.Substring(0, i);
            }

            // Missing parts stay 0. For example, "5" gives 5, 0, 0, which counts as old because 0
            // < 2.
            string[] verArr = version.Split('.');
            // The major part is parsed with int.Parse, so a non-numeric major part throws here.
            ver1 = int.Parse(verArr[0]);
            int.TryParse(verArr[0], out ver1);
            // The minor and patch parts use TryParse, so a bad part becomes 0 instead of throwing.
            if (verArr.Length >= 2)
            {
                int.TryParse(verArr[1], out ver2);
            }
            if (verArr.Length >= 3)
            {
                int.TryParse(verArr[2], out ver3);
            }

            // Old means a major version below 5, or 5.0 with a patch below 2.
            bool isOld = (ver1 < 5) || ((ver1 == 5) && ver2 == 0 && ver3 < 2);

            return isOld;
        }

        #endregion

        #region  ' DB2
        /// <summary>
        /// Reads DB2 columns from SYSIBM.SYSCOLUMNS through the linked server, matched on table
        /// name and creator and ordered by column number. Nullable is a fixed 1 and is not read
        /// back.
        /// </summary>
        private void NativeTabDef_DB2(ref DDColumns cols, string linkServer, string table, string schem)
        {
            IDBAccessor dba = this.m_oDba;

            IESRecordset rs = null;

            try
            {
                string sql = "";

                // GetTableName builds the SYSIBM.SYSCOLUMNS reference for this linked server,
                // using the host's dbms type.
                string desTable = DBHelper.GetTableName("SYSIBM.SYSCOLUMNS", linkServer, this.m_oConnState.dbmsType);


                sql = "select name as COLUMN_NAME, ";
                sql += "typename as [type_name],";
                sql += "length as COLUMN_SIZE";
                sql += ",length as numeric_size";
                sql += ",scale as decimal_digits";
                sql += ",1 as nullable";

                // The two placeholders are bound in order to the table name and schem (as the
                // creator).
                sql += " from " + desTable + " where TBNAME=? and TBCREATOR=?";
                sql += " order by colno ";

                cESParams pms = new cESParams();
                // The parameter names do not appear in the SQL; only the binding order matters
                // here.
                DBHelper.SetCol(ref pms, "table_name", table, ESDataTypes.ESString);
                DBHelper.SetCol(ref pms, "tabcretor", schem, ESDataTypes.ESString);

                rs = dba.ExecQuery(sql, pms);

                CESType_DDColumn col = null;
                while (!rs.eof)
                {
                    col = new CESType_DDColumn();

                    col.columnName = rs.get_fieldsText("COLUMN_NAME");
                    col.typeName = rs.get_fieldsText("TYPE_NAME");
                    col.baseType = this.GetBaseType(DBMSTypes.DB2, col.typeName);
                    col.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    col.scale = rs.get_fieldsInt("DECIMAL_DIGITS");
                    col.mapType = GetMapType(DBMSTypes.DB2, col.typeName, col.Length, col.scale);
                    cols.Add(col);

                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }


        }
        #endregion

        #region  ' Access
        /// <summary>
        /// Reads columns from the table that GetTableName builds for SYSIBM.SYSCOLUMNS, selecting
        /// ODBC-style column names and matching table_name and table_schem. Mapping uses the
        /// FoxBASE rules, which is GetMapType_OLEDB_SQLServer.
        /// </summary>
        private void NativeTabDef_FoxBASE(ref DDColumns cols, string linkServer, string table, string owner, string db)
        {
            IDBAccessor dba = this.m_oDba;

            IESRecordset rs = null;
            try
            {

                string sql = "";

                // Built the same way as in the DB2 reader, from the same catalog name and the
                // host's dbms type.
                string desTable = DBHelper.GetTableName("SYSIBM.SYSCOLUMNS", linkServer, this.m_oConnState.dbmsType);


                sql = "select COLUMN_NAME, ";
                sql += "[type_name],";
                sql += "COLUMN_SIZE";
                sql += ",COLUMN_SIZE as numeric_size";
                sql += ",decimal_digits";
                sql += ",nullable";

                // The placeholders bind in order to the table name and to owner as table_schem.
                sql += " from " + desTable + " where table_name=? and table_schem=?";

                cESParams pms = new cESParams();
                DBHelper.SetCol(ref pms, "table_name", table, ESDataTypes.ESString);
                // owner is the schem passed by GetNativeTabDef.
                DBHelper.SetCol(ref pms, "table_schem", owner, ESDataTypes.ESString);

                rs = dba.ExecQuery(sql, pms);

                CESType_DDColumn col = null;
                while (!rs.eof)
                {
                    col = new CESType_DDColumn();

                    col.columnName = rs.get_fieldsText("COLUMN_NAME");
                    col.typeName = rs.get_fieldsText("TYPE_NAME");
                    // FoxBASE base typing uses the shared substring rules. For example, "DOUBLE"
                    // gives a number.
                    col.baseType = this.GetBaseType(DBMSTypes.FoxBASE, col.typeName);
                    col.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    col.scale = rs.get_fieldsInt("DECIMAL_DIGITS");
                    col.mapType = this.GetMapType(DBMSTypes.FoxBASE, col.typeName, col.Length, col.scale);
                    cols.Add(col);

                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }


        }
        #endregion

        #region ' FDOracle
        /// <summary>
        /// Reads SYS.ALL_TAB_COLUMNS through OPENQUERY, always filtering on both table and owner;
        /// this reader serves the FoxPro type. Mapping goes through the FoxPro rules, which is
        /// GetMapType_OLEDB_SQLServer.
        /// </summary>
        private void NativeTabDef_FDOracle(ref DDColumns cols, string linkServer, string schem, string table)
        {
            IDBAccessor dba = this.m_oDba;

            IESRecordset rs = null;
            try
            {

                string sql = "";
                // Null data lengths become 0, and precision and scale are renamed for the reads
                // below.
                sql = "SELECT COLUMN_NAME,DATA_TYPE as type_name,isnull(DATA_LENGTH,0) as COLUMN_SIZE, ";
                sql += "     DATA_PRECISION as numeric_size ,DATA_SCALE as decimal_digits,NULLABLE  ";
                sql += " FROM OPENQUERY([<linkServer>], ";
                sql += "    'select  COLUMN_NAME,DATA_TYPE, DATA_LENGTH, DATA_PRECISION, DATA_SCALE,NULLABLE ";

                sql += "     from SYS.ALL_TAB_COLUMNS ";
                sql += "     where table_name = ''<table>'' and OWNER = ''<schem>''')";

                // QuoteName escapes "]" for the brackets, and QuoteInner doubles quotes twice for
                // the nested literal. An empty schem makes the owner filter match an empty owner.
                sql = sql.Replace("<linkServer>", QuoteName(linkServer));
                sql = sql.Replace("<table>", QuoteInner(table));
                sql = sql.Replace("<schem>", QuoteInner(schem));

                cESParams pms = new cESParams();

                rs = dba.ExecQuery(sql, pms);

                CESType_DDColumn col = null;
                while (!rs.eof)
                {
                    col = new CESType_DDColumn();

                    col.columnName = rs.get_fieldsText("COLUMN_NAME");
                    col.typeName = rs.get_fieldsText("TYPE_NAME");
                    col.baseType = this.GetBaseType(DBMSTypes.FoxPro, col.typeName);

                    // Only the type name "longtext" (any case) skips the size read.
                    if (col.typeName.ToLower() != "longtext")
                    {
                        col.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    }
                    col.scale = rs.get_fieldsInt("DECIMAL_DIGITS");

                    // For example, "VARCHAR2" with Length 40 contains "CHAR" and maps to
                    // "VARCHAR2(40)".
                    col.mapType = GetMapType(DBMSTypes.FoxPro, col.typeName, col.Length, col.scale);

                    cols.Add(col);

                    rs.MoveNext();
                }
            }

            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }


        }
        #endregion

        #region  ' Ingres
        /// <summary>
        /// Reads columns from information_schema.COLUMNS through OPENQUERY, matched on
        /// TABLE_CATALOG = db and the table name. It maps with the Ingres rules, which is
        /// GetMapType_OLEDB_SQLServer.
        /// </summary>
        private void NativeTabDef_Ingres(ref DDColumns cols, string linkServer, string db, string table)
        {
            IDBAccessor dba = this.m_oDba;

            IESRecordset rs = null;
            try
            {
                string sql = "";
                // A null character length becomes 0. Unlike the MySQL reader, the scale column
                // keeps its name NUMERIC_SCALE.
                sql = "SELECT COLUMN_NAME,DATA_TYPE ,isnull(CHARACTER_MAXIMUM_LENGTH,0) as COLUMN_SIZE, ";
                sql += "     NUMERIC_PRECISION as NUMERIC_SIZE ,NUMERIC_SCALE ,IS_NULLABLE  ";
                sql += " FROM OPENQUERY([<linkServer>], ";
                sql += "   'select COLUMN_NAME,DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, ";
                sql += "         NUMERIC_PRECISION, NUMERIC_SCALE,IS_NULLABLE";
                sql += "     from information_schema.COLUMNS";
                // The db and table values are filled in below through QuoteInner because they sit
                // in the nested literal.
                sql += "     where information_schema.COLUMNS.TABLE_CATALOG=''<db>'' ";
                sql += "         and information_schema.COLUMNS.TABLE_NAME=''<table>''' )";

                sql = sql.Replace("<linkServer>", QuoteName(linkServer));
                sql = sql.Replace("<db>", QuoteInner(db));
                sql = sql.Replace("<table>", QuoteInner(table));

                cESParams pms = new cESParams();

                rs = dba.ExecQuery(sql, pms);

                CESType_DDColumn col = null;
                while (!rs.eof)
                {
                    col = new CESType_DDColumn();

                    col.columnName = rs.get_fieldsText("COLUMN_NAME");
                    // The type comes from DATA_TYPE, which this query does not rename.
                    col.typeName = rs.get_fieldsText("DATA_TYPE");
                    col.baseType = this.GetBaseType(DBMSTypes.Ingres, col.typeName);

                    if (col.typeName.ToLower() != "longtext")
                    {
                        col.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    }
                    // Scale is read from NUMERIC_SCALE rather than DECIMAL_DIGITS.
                    col.scale = rs.get_fieldsInt("NUMERIC_SCALE");

                    // For example, "DECIMAL" with Length 12 and scale 2 maps to "DECIMAL(12,2)".
                    col.mapType = this.GetMapType(DBMSTypes.Ingres, col.typeName, col.Length, col.scale);

                    cols.Add(col);

                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
        #endregion

        #region   ' SQLServer 2005 
        /// <summary>
        /// Classifies a type name as string, date or number by upper-case substring tests, where
        /// the first hit wins. Unknown names are strings. dbmsType matters only for names that
        /// contain LONG.
        /// </summary>
        private CESEnum_BaseType GetBaseType(DBMSTypes dbmsType, string metaDataType)
        {
            CESEnum_BaseType baseType = CESEnum_BaseType.esBaseTypeString;
            string typeName = metaDataType.ToUpper();
            // The order decides overlaps: "LONGTEXT" hits TEXT and is a string, "TIMESTAMP" hits
            // TIME and is a date, and "BIGINT" and "POINT" both hit INT and are numbers.
            if (typeName.IndexOf("CHAR") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeString;
            }
            else if (typeName.IndexOf("TEXT") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeString;
            }
            else if (typeName.IndexOf("BINARY") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeString;
            }
            else if (typeName.IndexOf("DATE") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeDate;
            }
            else if (typeName.IndexOf("TIME") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeDate;
            }
            else if (typeName.IndexOf("INT") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("NUMERIC") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("MONEY") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("NUMBER") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("FLOAT") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("REAL") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("BIT") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("DECIMAL") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("LONG") >= 0)
            {
                // "LONG" is a string for Oracle types and a number for the others.
                if (DBHelper.IsOracle(dbmsType))
                {
                    baseType = CESEnum_BaseType.esBaseTypeString;
                }
                else
                {
                    baseType = CESEnum_BaseType.esBaseTypeNum;
                }
            }
            else if (typeName.IndexOf("SHORT") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("SINGLE") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("DOUBLE") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("BYTE") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else if (typeName.IndexOf("GUID") >= 0)
            {
                baseType = CESEnum_BaseType.esBaseTypeNum;
            }
            else
            {
                // Any name matching none of the tests, such as "XML", is a string.
                baseType = CESEnum_BaseType.esBaseTypeString;
            }
            return baseType;
        }
        /// <summary>
        /// Picks the mapping rules by DBMS type. Types with no case here get an empty string.
        /// </summary>
        private string GetMapType(DBMSTypes dbmsType, string typeName, int len, int scale)
        {
            string mapType = "";
            switch (dbmsType)
            {
                // None and Access share the FDS rules, which keep the original case of the type
                // name.
                case DBMSTypes.None:
                case DBMSTypes.Access:
                    mapType = this.GetMapType_FDS(typeName, len, scale);
                    break;
                case DBMSTypes.Oracle:
                case DBMSTypes.FDOracle:
                    mapType = this.GetMapType_Oracle(typeName, len, scale);
                    break;
                case DBMSTypes.Text:
                case DBMSTypes.DB2:
                case DBMSTypes.FoxBASE:
                case DBMSTypes.FoxPro:
                case DBMSTypes.Ingres:
                    mapType = this.GetMapType_OLEDB_SQLServer(typeName, len, scale);
                    break;
                case DBMSTypes.Excel:
                    mapType = this.GetMapType_Excel(typeName, len, scale);
                    break;
                case DBMSTypes.MySQL:
                    // This branch passes isOld as true, so GetMapType_MySQL returns the type name
                    // unchanged.
                    mapType = this.GetMapType_MySQL(true, typeName, len, scale);
                    break;
                case DBMSTypes.HANA:
                    mapType = this.GetMapType_HANA(typeName, len, scale);
                    break;
            }
            // An empty result means no rule applied.
            return mapType;
        }
        /// <summary>
        /// Maps Oracle type names, matched exactly and in upper case, to SQL Server types.
        /// Unmatched names, including lowercase ones such as "varchar2", return an empty string.
        /// </summary>
        private string GetMapType_Oracle(string metaDataType, int len, int scale)
        {
            // 来自 ESCoreLib
            string sqlServerType = "";
            if (metaDataType == "CHAR")
            {
                sqlServerType = String.Format("char({0})", len);
            }
            else if (metaDataType == "VARCHAR")
            {
                sqlServerType = String.Format("varchar({0})", len);
            }
            else if (metaDataType == "VARCHAR2")
            {
                sqlServerType = String.Format("varchar({0})", len);
            }
            else if (metaDataType == "NCHAR")
            {
                sqlServerType = String.Format("char({0})", len);
            }
            else if (metaDataType == "NVARCHAR2")
            {
                // The length is halved. For example, NVARCHAR2 with len 100 gives "nvarchar(50)".
                sqlServerType = String.Format("nvarchar({0})", len / 2);
            }
            else if (metaDataType == "DATE")
            {
                sqlServerType = "datetime";
            }
            else if (metaDataType == "NUMBER")
            {
                // NUMBER with scale 0 keeps only the precision. For example, len 10 gives
                // "numeric(10)", and with scale 2 "numeric(10,2)".
                if (scale == 0)
                {
                    sqlServerType = String.Format("numeric({0})", len);
                }
                else
                {
                    sqlServerType = String.Format("numeric({0},{1})", len, scale);
                }
            }
            else if (metaDataType == "LONG")
            {
                sqlServerType = "text";
            }
            else if (metaDataType == "RAW")
            {
                sqlServerType = "image";
            }
            else if (metaDataType == "LONG RAW")
            {
                sqlServerType = "image";
            }
            else if (metaDataType == "ROWID")
            {
                sqlServerType = "nvarchar(18)";
            }
            else if (metaDataType.IndexOf("TIMESTAMP") >= 0)
            {
                // Any name containing TIMESTAMP, such as "TIMESTAMP(6)", maps to plain
                // "TIMESTAMP".
                sqlServerType = "TIMESTAMP";
            }

            // This method does not clamp len, unlike the other numeric mappings.
            return sqlServerType;
        }

        /// <summary>
        /// The shared table of fixed names is tried first. Then names containing CHAR (any case)
        /// get their length, NUMERIC and DECIMAL get a clamped precision, and everything else
        /// passes through unchanged.
        /// </summary>
        private string GetMapType_FDS(string metaDataType, int len, int scale)
        {
            string sqlServerType = "";
            // A non-empty result from the shared table wins. For example, "INTEGER" gives "int".
            sqlServerType = this.GetMapType_DBaseType(metaDataType);
            if (!string.IsNullOrEmpty(sqlServerType))
            {
                return sqlServerType;
            }

            // 来自 ESCoreLib
            if (metaDataType.ToUpper().IndexOf("CHAR") >= 0)
            {
                // Keeps the type's own case. For example, "nvarchar" with len 50 gives
                // "nvarchar(50)".
                sqlServerType = String.Format("{0}({1})", metaDataType, len);
            }
            else if (metaDataType.ToUpper() == "NUMERIC" || metaDataType.ToUpper() == "DECIMAL")
            {
                // Precision is limited to 50. For example, "decimal" with len 60 and scale 2 gives
                // "decimal(50,2)", and a negative len also becomes 50.
                if (len < 0 || len > 50)
                {
                    len = 50;
                }
                if (scale == 0)
                {
                    sqlServerType = String.Format("{0}({1})", metaDataType, len);
                }
                else
                {
                    sqlServerType = String.Format("{0}({1},{2})", metaDataType, len, scale);
                }
            }
            else
            {
                // Other names pass through unchanged. For example, lowercase "datetime" is
                // returned as is.
                sqlServerType = metaDataType;
            }

            return sqlServerType;
        }

        /// <summary>
        /// Shared table for fixed type names, matched exactly and case-sensitively. An empty result
        /// tells the callers to apply their own rules.
        /// </summary>
        private string GetMapType_DBaseType(string metaDataType)
        {
            string sqlServerType = "";

            // SHORT, INTEGER and LONG become "int"; DATE and TIME become "datetime"; SINGLE,
            // DOUBLE and SMALLFLOAT become "float".
            switch (metaDataType)
            {
                case "SHORT":
                case "INTEGER":
                case "LONG":
                    sqlServerType = "int";
                    break;


                case "DATE":
                case "TIME":
                    sqlServerType = "datetime";
                    break;

                case "SINGLE":
                case "DOUBLE":
                case "SMALLFLOAT":
                    sqlServerType = "float";
                    break;
                default:
                    // Other names containing upper-case "DATE", such as "DATETIME", also become
                    // "datetime". Lowercase "date" does not match.
                    if (metaDataType.IndexOf("DATE") >= 0)
                    {
                        sqlServerType = "datetime";
                    }
                    break;
            }
            // An empty string means no match.
            return sqlServerType;
        }

        /// <summary>
        /// Mapping used for Text, DB2, FoxBASE, FoxPro and Ingres, and for HANA leftovers. It tries
        /// the shared table, then CHAR types, then NUMERIC, DECIMAL and MONEY, then timestamp;
        /// other names pass through.
        /// </summary>
        private string GetMapType_OLEDB_SQLServer(string metaDataType, int len, int scale)
        {
            // 来自 ESCoreLib
            string sqlServerType = "";

            // A fixed-name match returns at once. For example, "SMALLFLOAT" gives "float".
            sqlServerType = this.GetMapType_DBaseType(metaDataType);
            if (!string.IsNullOrEmpty(sqlServerType))
            {
                return sqlServerType;
            }

            if (metaDataType.IndexOf("CHAR") >= 0)
            {
                // The CHAR test is case-sensitive. For example, "VARCHAR" with len 10000 gives
                // "text", and with 255 gives "VARCHAR(255)".
                if (len > 8000)
                {
                    sqlServerType = "text";
                }
                else
                {
                    sqlServerType = String.Format("{0}({1})", metaDataType, len);
                }
            }
            else if (metaDataType == "NUMERIC" || metaDataType == "DECIMAL" || metaDataType == "MONEY")
            {
                // MONEY is renamed NUMERIC. For example, len 19 and scale 4 give "NUMERIC(19,4)".
                if (metaDataType == "MONEY")
                {
                    metaDataType = "NUMERIC";
                }
                // Precision above 50 or below 0 is set to 50 before formatting.
                if (len < 0 || len > 50)
                {
                    len = 50;
                }
                if (scale == 0)
                {
                    sqlServerType = String.Format("{0}({1})", metaDataType, len);
                }
                else
                {
                    sqlServerType = String.Format("{0}({1},{2})", metaDataType, len, scale);
                }
            }
            else if (metaDataType.IndexOf("timestamp") >= 0)
            {
                // This test looks for lowercase "timestamp" only.
                sqlServerType = "TIMESTAMP";
            }
            else
            {
                // Any other name is returned unchanged.
                sqlServerType = metaDataType;
            }
            return sqlServerType;
        }

        /// <summary>
        /// Excel mapping: the shared table first, then CHAR types with their length, then NUMERIC
        /// and DECIMAL as "float"; other names pass through.
        /// </summary>
        private string GetMapType_Excel(string metaDataType, int len, int scale)
        {
            string sqlServerType = "";

            // For example, "DOUBLE" gives "float" from the shared table.
            sqlServerType = this.GetMapType_DBaseType(metaDataType);
            if (!string.IsNullOrEmpty(sqlServerType))
            {
                return sqlServerType;
            }

            if (metaDataType.IndexOf("CHAR") >= 0)
            {
                sqlServerType = String.Format("{0}({1})", metaDataType, len);
            }
            else if (metaDataType == "NUMERIC" || metaDataType == "DECIMAL")
            {
                // Precision and scale are dropped here, and both types become "float".
                sqlServerType = "float";
            }
            else
            {
                sqlServerType = metaDataType;
            }
            return sqlServerType;
        }

        /// <summary>
        /// Old servers return the raw type name. Newer ones upper-case the name first so lowercase
        /// MySQL names such as "varchar" can match, then apply the shared table, CHAR, numeric and
        /// LONGTEXT rules.
        /// </summary>
        private string GetMapType_MySQL(bool isOld, string metaDataType, int len, int scale)
        {

            // 来自 ESCoreLib


            if (isOld)
            {
                // The old path keeps names such as "varchar(45)" exactly as "show columns"
                // reported them.
                return metaDataType;
            }
            // Upper-casing before the shared table lets "date" match DATE and give "datetime".
            metaDataType = metaDataType.ToUpper();

            string sql = "";

            // For example, "int" becomes "INT", which is not in the table and passes through as
            // "INT".
            sql = this.GetMapType_DBaseType(metaDataType);
            if (!string.IsNullOrEmpty(sql))
            {
                return sql;
            }

            if (metaDataType.IndexOf("CHAR") >= 0)
            {
                sql = String.Format("{0}({1})", metaDataType, len);
            }
            else if (metaDataType == "NUMERIC" || metaDataType == "DECIMAL")
            {
                if (len < 0 || len > 50)
                {
                    len = 50;
                }
                if (scale == 0)
                {
                    sql = String.Format("{0}({1})", metaDataType, len);
                }
                else
                {
                    sql = String.Format("{0}({1},{2})", metaDataType, len, scale);
                }
            }
            else if (metaDataType == "LONGTEXT")
            {
                // LONGTEXT maps to NTEXT. For example, "longtext" becomes "LONGTEXT" and then
                // "NTEXT".
                sql = "NTEXT";
            }
            else
            {
                sql = metaDataType;
            }

            return sql;

        }
        /// <summary>
        /// HANA mapping: the shared table first, then HANA-specific names (ALPHANUM, SHORTTEXT,
        /// DECIMAL, SMALLDECIMAL, SECONDDATE and the LOB types). Everything else falls back to the
        /// OLEDB/SQL Server rules.
        /// </summary>
        private string GetMapType_HANA(string metaDataType, int len, int scale)
        {
            string mapType = "";
            mapType = GetMapType_DBaseType(metaDataType);
            if (!String.IsNullOrEmpty(mapType))
            {
                return mapType;
            }
            if (metaDataType == "ALPHANUM" || metaDataType == "SHORTTEXT")
            {
                // For example, ALPHANUM with len 10 gives "nvarchar(10)".
                mapType = String.Format("nvarchar({0})", len);
            }
            else if (metaDataType == "DECIMAL" || metaDataType == "SMALLDECIMAL")
            {
                // Both map to DECIMAL. For example, SMALLDECIMAL with len 16 gives DECIMAL(16).
                mapType = String.Format("DECIMAL({0})", len);
                // The value set just above is replaced after clamping. For example, len 60 with
                // scale 0 gives "DECIMAL(50)", and len 18 with scale 2 gives "DECIMAL(18,2)".
                if (len < 0 || len > 50)
                {
                    len = 50;
                }
                if (scale == 0)
                {
                    mapType = String.Format("DECIMAL({0})", len);
                }
                else
                {
                    mapType = String.Format("DECIMAL({0},{1})", len, scale);
                }
            }
            else if (metaDataType == "SECONDDATE")
            {
                // Becomes "DATE" only when the shared table did not already return a mapping for
                // the name.
                mapType = "DATE";
            }
            else if (metaDataType == "BLOB" ||
                    metaDataType == "CLOB" ||
                    metaDataType == "NCLOB" ||
                    metaDataType == "VARBINARY")
            {
                // All four large-object or binary names become "BLOB", and their length is
                // dropped.
                mapType = "BLOB";
            }
            else
            {
                // Other types, such as VARCHAR and NVARCHAR, take the OLEDB/SQLServer mapping,
                // which keeps their length.
                mapType = this.GetMapType_OLEDB_SQLServer(metaDataType, len, scale);
            }
            return mapType;
        }

        /// <summary>
        /// Builds the text used to refer to the external table from the host, either as a bracketed
        /// multi-part name or as an OPENQUERY call, depending on dbmsType. Every bracketed part
        /// goes through QuoteName.
        /// </summary>
        private string makeFTableLinkName(DBMSTypes dbmsType, string linkServer, string table, string schem, string db)
        {
            string mixTable = "";

            switch (dbmsType)
            {
                // For example, db "Sales", schem "dbo" and table "Orders" give
                // "[Sales].[dbo].[Orders]", with "[LS1]." in front when a linked server is given.
                case DBMSTypes.None:
                    if (!String.IsNullOrEmpty(linkServer))
                    {
                        // The linked-server part is added only when one is given, so the host case
                        // gives a three-part name.
                        mixTable = "[" + QuoteName(linkServer) + "].";
                    }
                    // Without a schema this gives "[Sales]..[Orders]", the empty-schema form.
                    mixTable = mixTable + "[" + QuoteName(db) + "].";
                    if (!String.IsNullOrEmpty(schem))
                    {
                        mixTable = mixTable + "[" + QuoteName(schem) + "]";
                    }
                    mixTable = mixTable + ".[" + QuoteName(table) + "]";
                    break;
                case DBMSTypes.MySQL:
                case DBMSTypes.FoxPro:
                    // The values sit in a single-level literal, so QuoteOuter is used. For
                    // example, "OPENQUERY([LS1], 'select * from  shop.items ')".
                    mixTable = String.Format("OPENQUERY([{0}], 'select * from  {1}.{2} ')", QuoteName(linkServer), QuoteOuter(db), QuoteOuter(table));
                    break;
                case DBMSTypes.Ingres:
                    // Only the table goes into the inner select; db is not used.
                    mixTable = String.Format("OPENQUERY([{0}], 'select * from {1} ')", QuoteName(linkServer), QuoteOuter(table));
                    break;
                case DBMSTypes.Oracle:
                case DBMSTypes.FDOracle:
                case DBMSTypes.DB2:
                    // Skips the catalog. For example, schem "HR" gives "[LS1]..[HR].[EMP]", and no
                    // schem gives "[LS1]...[EMP]".
                    mixTable = "[" + QuoteName(linkServer) + "]..";
                    if (!String.IsNullOrEmpty(schem))
                    {
                        mixTable = mixTable + "[" + QuoteName(schem) + "]";
                    }
                    mixTable = mixTable + ".[" + QuoteName(table) + "]";
                    break;
                case DBMSTypes.FoxBASE:
                    // Gives [ls].[db].[schem].[table], or [ls].[db]..[table] when there is no schema.
                    mixTable = String.Format("[{0}].[{1}].", QuoteName(linkServer), QuoteName(db));
                    if (!String.IsNullOrEmpty(schem))
                    {
                        mixTable = mixTable + "[" + QuoteName(schem) + "]";
                    }
                    mixTable = mixTable + ".[" + QuoteName(table) + "]";
                    break;
                // Same shape as Ingres: only the table is named inside the OPENQUERY.
                case DBMSTypes.FDSQLServer:
                    mixTable = String.Format("OPENQUERY([{0}], 'select * from {1} ')", QuoteName(linkServer), QuoteOuter(table));
                    break;
                case DBMSTypes.HANA:
                    mixTable = String.Format("OPENQUERY([{0}], 'select * from  {1}.{2} ')", QuoteName(linkServer), QuoteOuter(db), QuoteOuter(table));
                    break;
                default:
                    // Used for Excel, Access and other types. For example, db "d", schem "s" and
                    // table "t" give "[LS1].[d].[s].[t]", and without schem "[LS1].[d].[t]".
                    mixTable = "[" + QuoteName(linkServer) + "].";
                    // An empty db adds a second dot in place of the catalog part.
                    if (String.IsNullOrEmpty(db))
                    {
                        mixTable += ".";
                    }
                    else
                    {
                        mixTable = mixTable + "[" + QuoteName(db) + "]";
                    }
                    if (!String.IsNullOrEmpty(schem))
                    {
                        mixTable = mixTable + ".[" + QuoteName(schem) + "]";
                    }
                    mixTable = mixTable + ".[" + QuoteName(table) + "]";
                    break;
            }
            return mixTable;
        }
        #endregion

        #region  ' HANA
        /// <summary>
        /// Reads HANA columns from SYS.COLUMNS through OPENQUERY, matched on schema and table name.
        /// Null length and scale become 0, and nullable is read from the text "TRUE".
        /// </summary>
        private void NativeTabDef_HANA(ref DDColumns cols, string linkServer, string table, string schem)
        {
            IDBAccessor dba = this.m_oDba;

            IESRecordset rs = null;
            try
            {

                string sql = "";
                // The outer select renames the columns to the names the loop reads.
                sql = "SELECT COLUMN_NAME, DATA_TYPE_NAME as TYPE_NAME,isnull(LENGTH,0) as COLUMN_SIZE, isnull(SCALE,0) as DECIMAL_DIGITS, IS_NULLABLE as NULLABLE";
                sql += " from OPENQUERY([<linkServer>],  'SELECT COLUMN_NAME,DATA_TYPE_NAME,LENGTH, SCALE,IS_NULLABLE  FROM SYS.COLUMNS WHERE SCHEMA_NAME=''<schem>''  AND TABLE_NAME=''<tableName>''')";

                // Both values sit in the nested literal, so they go through QuoteInner; the server
                // name goes through QuoteName.
                sql = sql.Replace("<linkServer>", QuoteName(linkServer));
                sql = sql.Replace("<tableName>", QuoteInner(table));
                sql = sql.Replace("<schem>", QuoteInner(schem));

                cESParams pms = new cESParams();

                rs = dba.ExecQuery(sql, pms);

                CESType_DDColumn col = null;

                while (!rs.eof)
                {
                    col = new CESType_DDColumn();
                    col.columnName = rs.get_fieldsText("COLUMN_NAME");
                    col.typeName = rs.get_fieldsText("TYPE_NAME");
                    col.baseType = this.GetBaseType(DBMSTypes.HANA, col.typeName);
                    col.Length = rs.get_fieldsInt("COLUMN_SIZE");
                    col.scale = rs.get_fieldsInt("DECIMAL_DIGITS");
                    col.mapType = this.GetMapType(DBMSTypes.HANA, col.typeName, col.Length, col.scale);
                    // Only the exact text "TRUE" counts as nullable.
                    col.nullable = (rs.get_fieldsText("NULLABLE") == "TRUE");
                    cols.Add(col);

                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
        #endregion

        // 链接服务器名放在 [] 中
        private static string QuoteName(string name)
        {
            // Doubles each "]" so the name stays inside the brackets the callers add. For example,
            // "LS]1" becomes "LS]]1". A null name gives "".
            return name == null ? "" : name.Replace("]", "]]");
        }

        // 值放在 OPENQUERY 内层查询的 ''...'' 中
        private static string QuoteInner(string value)
        {
            // Each quote becomes four because the value sits in a literal nested inside the
            // OPENQUERY literal. For example, O'Neil becomes O''''Neil, which the outer level
            // reduces to O''Neil for the remote query. A null value gives "".
            return value == null ? "" : value.Replace("'", "''''");
        }

        // 值直接放在 OPENQUERY 的 '...' 中
        private static string QuoteOuter(string value)
        {
            // Each quote becomes two for a single literal level. For example, O'Neil becomes
            // O''Neil. A null value gives "".
            return value == null ? "" : value.Replace("'", "''");
        }
    }
}
