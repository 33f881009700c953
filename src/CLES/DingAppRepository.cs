/*
 * Maps rows of the ES_DingApp table, registered together with ES_v_DingApp, to DingApp_ objects
 * and back. Init_ declares the columns and the two alternate keys on MainTable; the constructors
 * run it, and one of them also connects under the "ESSystem" configuration. Each lookup clears
 * earlier values and filters, sets one equality filter and reads the first matching row through
 * getCurR and getR, while the list methods copy every returned row. Save2DB and Delete run their
 * writes inside a transaction opened with BeginTrans and closed in finally with EndTrans, and
 * report failures through SetErr and a false result.
 */
using System;
using System.Collections.Generic;

using ObraVan;
using System.Data.SqlClient;
using System.Data.OleDb;


namespace CLES
{
    /// <summary>
    /// 钉钉应用集合
    /// </summary>
    public class DingAppRepository : BOSet
    {
        #region 构造函数
        /// <summary>
        /// Declares the column layout on MainTable; getR and set2table use the same names, so a
        /// column renamed here must be renamed in both of them too. Id is the only field given true
        /// in the sixth argument and a CESEnum_SysId value other than none.
        /// </summary>
        protected override void Init_()
        {
            this.MainTable.SetTableName("ES_DingApp", "ES_v_DingApp", "钉钉应用", "", "");

            this.MainTable.AddField("Id", ESDataTypes._Number, "", "编号", 0, true, CESEnum_SysId.SysIdDingApp, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("AppId", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            // Db is the only field whose eighth argument is true.
            this.MainTable.AddField("Db", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("CorpId", ESDataTypes._String, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            // AgentId is declared as a double column, and getR casts the value it reads to long,
            // so a stored fraction is dropped: 12.7 is read back as 12.
            this.MainTable.AddField("AgentId", ESDataTypes._Double, "", "钉钉中的应用号", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "",  0, "", "", false, false, true);
            this.MainTable.AddField("DingAppName", ESDataTypes._String, "", "钉钉中的应用名称", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("Secret", ESDataTypes._String, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("AppKey", ESDataTypes._String, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("Token", ESDataTypes._String, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("EncodingAESKey", ESDataTypes._String, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("Url", ESDataTypes._String, "", "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("CustomMenu", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("ScanLogin", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            // AgentId and DingAppName are each registered as an alternate key; GetOne(string)
            // looks records up by the second one.
            this.MainTable.AddAk("AgentId", 0);
            this.MainTable.AddAk("DingAppName", 0);
        }

        /// <summary>
        /// This constructor only declares the layout and does not call Connect; the constructor
        /// below adds the connection.
        /// </summary>
        public DingAppRepository()
        {
            Init_();
        }
        /// <summary>
        /// 构造函数，带数据库连接参数和数据库配置名称参数
        /// </summary>
        /// <param name="tdbConnState">数据库连接状态</param>
        public DingAppRepository(ObraVan.CESTypeConnState tdbConnState)
            : this()
        {
            // Connects with the configuration name "ESSystem", while the other repositories in
            // these files pass an empty name.
            Connect(tdbConnState, "ESSystem", "");
        }

        #endregion

        #region 获取查询数据
        /// <summary>
        /// Shared tail of the single-record lookups: it runs the query with whatever filter the
        /// caller set and returns null both when GetOne reports failure and when it succeeds with
        /// zero rows, so the return value alone does not tell the two apart. Only row 0 is mapped,
        /// so when several rows match, the rest are ignored.
        /// </summary>
        private CLES.DingApp_ getCurR()
        {
            CLES.DingApp_ dingApp = null;
            if (this.MainTable.GetOne("", false) == true)
            {
                if (this.MainTable.RecordNum != 0)
                {
                    dingApp = getR();
                }
            }

            return dingApp;
        }


        /// <summary>
        /// If several apps share one AppId, only the first row returned is mapped; GetAll(int)
        /// returns all of them.
        /// </summary>
        public CLES.DingApp_ GetOneByAppId(int appId)
        {
            // Clears the error first so that a failure recorded by an earlier call is not reported
            // for this one.
            base.ClearErr();

            // Clears what an earlier call on this instance left behind, so only the filter set
            // below applies to the query.
            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("AppId", appId, "=");
            return getCurR();
        }

        public CLES.DingApp_ GetOne(int id)
        {
            base.ClearErr();

            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("Id", id, "=");
            return getCurR();
        }

        /// <summary>
        /// Matches DingAppName exactly, which is one of the alternate keys declared in Init_.
        /// </summary>
        public CLES.DingApp_ GetOne(string name)
        {
            base.ClearErr();

            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("DingAppName", name, "=");
            return getCurR();
        }
        #endregion

        //外部调用 该函数保存业务规则对象
        /// <summary>
        ///修改数据库。操作成功返回true  否则错误记录到IErrInfo接口并且返回 false
        /// </summary>
        public bool Save2DB(CLES.DingApp_ dingApp)
        {
            // rlt holds the outcome of the add or update; bTrans is passed by ref to BeginTrans
            // and CommitTrans and is read by EndTrans in finally.
            bool rlt = false;
            bool bTrans = false;
            try
            {
                this.BeginTrans(ref bTrans);

                this.ClearValuesAndFilter();

                // Copies every field of dingApp onto MainTable before choosing a branch, so Add2DB
                // and Update2DB both work from the same values.
                set2table(dingApp);

                // Existing picks the branch: an object not marked existing is inserted with
                // Add2DB, and one already marked existing is updated with Update2DB.
                if (!dingApp.Existing)
                {
                    //被修改过的记录，还没有保存到数据库

                    rlt = MainTable.Add2DB();
                    if (rlt)
                    {
                        // After an insert, the Id is read back from row 0 and written both to Id
                        // and to the key value, so the object carries the stored key.
                        dingApp.Id = MainTable.GetFldValue<int>("Id", 0);
                        dingApp.SetKeyValue(MainTable.GetFldValue<int>("Id", 0));
                    }
                }
                else  //原先已经存在于数据库中
                {
                    rlt = MainTable.Update2DB();
                    if (rlt)
                    {
                        // After an update, the object's text is refreshed from
                        // MainTable.ToString(), the same kind of text getR sets when it loads a
                        // row.
                        dingApp.SetText(this.MainTable.ToString());
                    }
                }

                if (!rlt)
                {
                    // Returning here skips CommitTrans; the finally block still calls EndTrans
                    // with the current bTrans.
                    return false;
                }
                return this.CommitTrans(ref bTrans);

            }
            catch (Exception ex)
            {
                // The exception is not rethrown. Its message is recorded with SetErr, false is
                // returned, and finally still calls EndTrans.
                this.SetErr("Error in DingAppRepository.Save2DB: " + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }


        /// <summary>
        ///从数据库删除记录。
        /// </summary>
        public bool Delete(CLES.DingApp_ dingApp)
        {
            // Here rlt is the flag passed to BeginTrans, CommitTrans and EndTrans, not the result
            // of the delete.
            bool rlt = false;
            try
            {
                this.BeginTrans(ref rlt);

                this.ClearValuesAndFilter();

                // Only Id is used to find the row to delete; the other fields of dingApp play no
                // part.
                this.MainTable.SetFilter("Id", dingApp.Id, "=");

                // Calls the inherited Delete(bool, bool, bool) with the filter just set; when it
                // returns false, the method returns without committing.
                if (!this.Delete(true, true, true))
                {
                    return false;
                }

                return this.CommitTrans(ref rlt);

            }
            catch (Exception ex)
            {
                this.SetErr("Error in DingAppRepository.Delete: " + ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(rlt);
            }
        }


        #region 从对象到原始表的数据传送
        private void set2table(CLES.DingApp_ dingApp)
        {
            // Id is the only field set with a second value, Id0, passed next to the current Id.
            this.MainTable.SetFldValue("Id", dingApp.Id, (object)dingApp.Id0);
            this.MainTable.SetFldValue("AppId", dingApp.AppId);
            this.MainTable.SetFldValue("Db", dingApp.Db);
            this.MainTable.SetFldValue("CorpId", dingApp.CorpId);
            this.MainTable.SetFldValue("AgentId", dingApp.AgentId);
            this.MainTable.SetFldValue("DingAppName", dingApp.DingAppName);
            this.MainTable.SetFldValue("Token", dingApp.Token);
            this.MainTable.SetFldValue("EncodingAESKey", dingApp.EncodingAESKey);
            this.MainTable.SetFldValue("Secret", dingApp.Secret);
            // A null AppKey is stored as an empty string; the other string fields are passed
            // through as they are.
            this.MainTable.SetFldValue("AppKey", dingApp.AppKey == null ? "" : dingApp.AppKey);
            this.MainTable.SetFldValue("CustomMenu", dingApp.CustomMenu);
            this.MainTable.SetFldValue("Url", dingApp.Url);
            // ScanLogin is stored as 1 or 0. getR turns only a stored 1 back into true, so any
            // other stored number is read as false.
            this.MainTable.SetFldValue("ScanLogin", dingApp.ScanLogin ? 1 : 0);
        }
        #endregion

        #region 从原始表的当前条到对象的数据传送
        /// <summary>
        /// Builds a new DingApp_ from row rowIndex of MainTable's current result. The single-record
        /// lookups use the default 0, and the GetAll loops pass each index from 0 to RecordNum - 1.
        /// </summary>
        private CLES.DingApp_ getR(int rowIndex = 0)
        {
            DingApp_ dingApp = new DingApp_();
            // The key value is set from the same Id column that fills Id below, so the two always
            // match on load.
            dingApp.SetKeyValue(this.MainTable.GetFldValue<int>("Id", rowIndex));

            dingApp.Id = this.MainTable.GetFldValue<int>("Id", rowIndex);
            dingApp.AppId = this.MainTable.GetFldValue<int>("AppId", rowIndex);
            dingApp.Db = this.MainTable.GetFldValue<string>("Db", rowIndex);
            dingApp.CorpId = this.MainTable.GetFldValue<string>("CorpId", rowIndex);
            // The double read from AgentId is converted to long by truncation toward zero.
            dingApp.AgentId = (long)this.MainTable.GetFldValue<double>("AgentId", rowIndex);
            dingApp.DingAppName = this.MainTable.GetFldValue<string>("DingAppName", rowIndex);
            dingApp.Token = this.MainTable.GetFldValue<string>("Token", rowIndex);
            dingApp.EncodingAESKey = this.MainTable.GetFldValue<string>("EncodingAESKey", rowIndex);
            dingApp.Secret = this.MainTable.GetFldValue<string>("Secret", rowIndex);
            dingApp.AppKey = this.MainTable.GetFldValue<string>("AppKey", rowIndex);
            dingApp.CustomMenu = this.MainTable.GetFldValue<int>("CustomMenu", rowIndex);
            dingApp.Url = this.MainTable.GetFldValue<string>("Url", rowIndex);
            dingApp.ScanLogin = this.MainTable.GetFldValue<int>("ScanLogin", rowIndex) == 1 ? true : false;
            // Keeps the row's string form on the object as its text.
            dingApp.SetText(this.MainTable.ToString(rowIndex));

            return dingApp;
        }
        #endregion

        #region 获取所有栏目
        /// <summary>
        /// Returns an empty list, never null, so a failed GetList and an empty result look the same
        /// to the caller.
        /// </summary>
        public List<DingApp_> GetAll()
        {
            List<DingApp_> items = new List<DingApp_>();

            if (GetList(true, false, "", false, "", "", false, false))
            {
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    items.Add(getR(i));
                }
            }
            return items;
        }

        /// <summary>
        /// Works like GetAll() but filters on AppId, and it calls MainTable.GetList directly rather
        /// than the inherited GetList.
        /// </summary>
        public List<DingApp_> GetAll(int appId)
        {
            List<DingApp_> items = new List<DingApp_>();

            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("AppId", appId, "=");

            if (this.MainTable.GetList())
            {
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    items.Add(getR(i));
                }
            }
            return items;
        }
        #endregion

        /// <summary>
        /// GetBO_ and SetBO_ are overridden with empty bodies; getR and set2table do the mapping
        /// instead.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
