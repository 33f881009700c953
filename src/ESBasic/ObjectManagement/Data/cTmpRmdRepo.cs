/********************************************************************* 
 *业务功能说明：临时保存的备忘录Repo类， 因为备忘录不会更新，所以直接提供save
 *
 * CALLUP：
 *         1、由BOB\其他Repo调用
 * CALLDOWN：
 *         1、由DBHelper等调用
 * 
 *备注：SendTime 存储的是 将备忘录重新啊发送的方式 ， CreTime ， UpdTime就是真正的更新存储的时间戳
 ********************************************************************/    
using System;
using System.Collections.Generic;
using System.Linq;
using ObraVan;

namespace ESBasic.ObjectManagement.Data
{
    /// <summary>
    /// 临时保存的备忘录Repo
    /// </summary>
    public class cTmpRmdRepo : ESQryRepo
    {
        /// <summary>
        /// 备忘录的模板, 没实际作用
        /// </summary>
        internal System.Xml.XmlDocument m_domTemplate = new System.Xml.XmlDocument();
        /// <summary>
        /// Auto-task repo used by Delete to remove a linked task. Connect joins it to this repo's
        /// transaction, so Delete relies on Connect having been called first.
        /// </summary>
        ESAutoTaskRepo m_esAutoTaskRepo = new ESAutoTaskRepo();
        /// <summary>
        /// Init_ registers the table and its fields. It has to run before any filter, read or write
        /// on MainTable, because all of them look up fields by name.
        /// </summary>
        public cTmpRmdRepo()
        {
            Init_();
        }

        /// <summary>
        /// Only the state is forwarded; the base always gets empty strings for otherDB and
        /// localDbKey. After the base connects, the auto-task repo joins this repo so both work in
        /// one transaction.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, "", "");
            m_esAutoTaskRepo.JoinTrans(this);
        }

        /// <summary>
        /// 子类必须实现该方法，用于设置表结构等。
        /// </summary>
        protected override void Init_()
        {
            // The first two arguments name the storage table and the view for this repo. Every
            // field registered below must match a column used by GetTmpRmdFromTable_ and
            // SetTmpRmdFromBoToTable_, or those lookups by name will not find it.
            SetMainTable("ES_TmpRmd", "ES_v_TmpRmd", "", "", "", "");

// Every data field reuses the same display-name entry. Varchar sizes are 50, 20 or 500, and 0 is
// passed for the numeric, date and some text fields.
AddFldInMain("RmdId", ObraVan.ESDataTypes.ESInt, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("RmdName", ObraVan.ESDataTypes.ESVarchar, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 50, true, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("RtId", ObraVan.ESDataTypes.ESVarchar, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("TaskId", ObraVan.ESDataTypes.ESInt, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("TriggerType", ObraVan.ESDataTypes.ESInt, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("RtfId", ObraVan.ESDataTypes.ESInt, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("Cond", ObraVan.ESDataTypes.ESVarchar, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("Expr", ObraVan.ESDataTypes.ESVarchar, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("TriggerCond", ObraVan.ESDataTypes.ESVarchar, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("TriggerExpr", ObraVan.ESDataTypes.ESVarchar, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("RmdTimeType", ObraVan.ESDataTypes.ESInt, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("RmdTimeNum", ObraVan.ESDataTypes.ESInt, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("RmdTimeUnit", ObraVan.ESDataTypes.ESInt, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("RmdTimeVal", ObraVan.ESDataTypes.ESDateTime, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("Title", ObraVan.ESDataTypes.ESVarchar, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("Body", ObraVan.ESDataTypes.ESVarchar, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("CreTime", ObraVan.ESDataTypes.ESDateTime, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("CreUId", ObraVan.ESDataTypes.ESInt, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("CreUName", ObraVan.ESDataTypes.ESVarchar, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("UpdTime", ObraVan.ESDataTypes.ESDateTime, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("UpdUId", ObraVan.ESDataTypes.ESInt, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
AddFldInMain("UpdUName", ObraVan.ESDataTypes.ESVarchar, GetDisplayName((Enum_DispName.ES_HomeInfo_Id)), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true);

// Enable is registered differently from the other fields: it has an empty display name and true as
// the eighth argument.
AddFldInMain("Enable", ObraVan.ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
        }


        /// <summary>
        /// The generic BO hooks are unsupported. Callers must use the typed methods below, which
        /// map between cTmpRmd and the table themselves.
        /// </summary>
        protected override void GetBO_()
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Like GetBO_, this throws. Writes go through SetTmpRmdFromBoToTable_ instead.
        /// </summary>
        protected override void SetBO_()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// 从表的字段转换成BO， index用于在dt中查找
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private cTmpRmd GetTmpRmdFromTable_(int index = 0)
        {
            // Builds one record from row index of MainTable. GetAll calls it for each row, and
            // GetOne and GetOneByTaskId call it with the default row 0.
            cTmpRmd tmpRmd = new cTmpRmd();
            tmpRmd.RmdId = MainTable.GetFldValue<int>("RmdId", index);
            // The loaded id and name are copied into the m_old fields. CheckUnique compares
            // against them, and SetTmpRmdFromBoToTable_ passes them back when writing.
            tmpRmd.m_oldRmdId = tmpRmd.RmdId;
            tmpRmd.RmdName = MainTable.GetFldValue<string>("RmdName", index);
            tmpRmd.m_oldRmdName = tmpRmd.RmdName;
            tmpRmd.RtId = MainTable.GetFldValue<string>("RtId", index);
            // A record built here always takes the Update_ branch in Save.
            tmpRmd.ExistsInDB = true; //因为是从数据库取出来的，所以ExistsInDB为true
            tmpRmd.TaskId = MainTable.GetFldValue<int>("TaskId", index);
            tmpRmd.TriggerType = MainTable.GetFldValue<int>("TriggerType", index);
            tmpRmd.RtfId = MainTable.GetFldValue<int>("RtfId", index);
            tmpRmd.Cond = MainTable.GetFldValue<string>("Cond", index);
            tmpRmd.Expr = MainTable.GetFldValue<string>("Expr", index);
            tmpRmd.TriggerCond = MainTable.GetFldValue<string>("TriggerCond", index);
            tmpRmd.TriggerExpr = MainTable.GetFldValue<string>("TriggerExpr", index);
            tmpRmd.RmdTimeType = MainTable.GetFldValue<int>("RmdTimeType", index);
            tmpRmd.RmdTimeNum = MainTable.GetFldValue<int>("RmdTimeNum", index);
            tmpRmd.RmdTimeUnit = MainTable.GetFldValue<int>("RmdTimeUnit", index);
            tmpRmd.RmdTimeVal = MainTable.GetFldValue<DateTime>("RmdTimeVal", index);
            tmpRmd.Title = MainTable.GetFldValue<string>("Title", index);
            tmpRmd.Body = MainTable.GetFldValue<string>("Body", index);
            tmpRmd.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
            tmpRmd.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            tmpRmd.CreUName = MainTable.GetFldValue<string>("CreUName", index);
            tmpRmd.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
            tmpRmd.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
            tmpRmd.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
            // Any nonzero stored value maps to true. For example, 0 gives false, while both 1 and
            // 2 give true. SetTmpRmdFromBoToTable_ does not write Enable back.
            tmpRmd.Enable = MainTable.GetFldValue<int>("Enable", index) == 0 ? false : true;


            return tmpRmd;
        }

        /// <summary>
        /// 参数从BO赋值到表的字段， index用于在dt中查找
        /// </summary>
        /// <param name="tmpRmd"></param>
        /// <param name="index"></param>
        private void SetTmpRmdFromBoToTable_(cTmpRmd tmpRmd, int index = 0)
        {
            // RmdId and RmdName use the overload that takes the current and m_old values. Every
            // other field uses the overload with index and false.
            MainTable.SetFldValue("RmdId", tmpRmd.RmdId, tmpRmd.m_oldRmdId, index);
            MainTable.SetFldValue("RmdName", tmpRmd.RmdName, tmpRmd.m_oldRmdName, index);
            MainTable.SetFldValue("RtId", tmpRmd.RtId, index, false);
            MainTable.SetFldValue("TaskId", tmpRmd.TaskId, index, false);
            MainTable.SetFldValue("TriggerType", tmpRmd.TriggerType, index, false);
            MainTable.SetFldValue("RtfId", tmpRmd.RtfId, index, false);
            MainTable.SetFldValue("Cond", tmpRmd.Cond, index, false);
            MainTable.SetFldValue("Expr", tmpRmd.Expr, index, false);
            MainTable.SetFldValue("TriggerCond", tmpRmd.TriggerCond, index, false);
            MainTable.SetFldValue("TriggerExpr", tmpRmd.TriggerExpr, index, false);
            MainTable.SetFldValue("RmdTimeType", tmpRmd.RmdTimeType, index, false);
            MainTable.SetFldValue("RmdTimeNum", tmpRmd.RmdTimeNum, index, false);
            MainTable.SetFldValue("RmdTimeUnit", tmpRmd.RmdTimeUnit, index, false);
            MainTable.SetFldValue("RmdTimeVal", tmpRmd.RmdTimeVal, index, false);
            MainTable.SetFldValue("Title", tmpRmd.Title, index, false);
            MainTable.SetFldValue("Body", tmpRmd.Body, index, false);
            MainTable.SetFldValue("CreTime", tmpRmd.CreTime, index, false);
            MainTable.SetFldValue("CreUId", tmpRmd.CreUid, index, false);
            MainTable.SetFldValue("CreUName", tmpRmd.CreUName, index, false);
            MainTable.SetFldValue("UpdTime", tmpRmd.UpdTime, index, false);
            MainTable.SetFldValue("UpdUId", tmpRmd.UpdUid, index, false);
            MainTable.SetFldValue("UpdUName", tmpRmd.UpdUName, index, false);
        }

        /// <summary>
        /// 获取所有备忘录
        /// </summary>
        /// <param name="rtId">表ID, 为""则返回所有备忘录</param>
        /// <returns></returns>
        public List<cTmpRmd> GetAll(string rtId = "")
        {
            try
            {
                // The repo instance keeps values and filters from earlier calls. Clearing first
                // stops a previous RtId or RmdId filter from narrowing this query.
                ClearValuesAndFilter();
                // With a null or empty rtId no filter is set, so every row is returned.
                if (!String.IsNullOrEmpty(rtId))
                {
                    MainTable.SetFilter("RtId", rtId, "=");
                }
                // A false return is turned into an exception, so the catch sets the error and the
                // method returns null. An empty result gives an empty list, not null.
                var b = GetList();
                if (!b)
                {
                    ThrowError(ErrInfo);
                }
                List<cTmpRmd> arr = new List<cTmpRmd>();
                // Rows are converted in table order, one cTmpRmd per row.
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    arr.Add(GetTmpRmdFromTable_(i));
                }
                return arr;
            }
            catch (Exception ee)
            {
                SetErr("Error in cTmpRmdRepo.GetAll:" + ee.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }


        /// <summary>
        /// 根据备忘录ID获取备忘录
        /// </summary>
        /// <param name="rmdId"></param>
        /// <returns></returns>
        public cTmpRmd GetOne(int rmdId)
        {
            try
            {
                ClearValuesAndFilter();
                // The filter is on the id. The call below asks for one row, with true as its
                // fourth argument, unlike GetOneByTaskId.
                MainTable.SetFilter("RmdId", rmdId, "=");
                var b = GetOne(false, "", "", true, false);
                if (!b)
                {
                    ThrowError(ErrInfo);
                }
                // Reads row 0 of whatever GetOne loaded.
                return GetTmpRmdFromTable_();
            }
            catch (Exception ee)
            {
                // On any failure the error is stored and null is returned. Callers must check for
                // null before using the result.
                SetErr("Error in cTmpRmdRepo.GetOne:" + ee.Message, CESEnum_ErrType.Customed, "");
                return null;
            }

        }

        /// <summary>
        /// 保存一个备忘录
        /// </summary>
        /// <param name="tmpRmd"></param>
        public bool Save(ref cTmpRmd tmpRmd)
        {
            // The flag is passed by ref to BeginTrans, CommitTrans and EndTrans. They share the
            // record of this call's part in the transaction, and the finally block always hands it
            // to EndTrans.
            bool k_starttrans_local = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref k_starttrans_local);
                // ExistsInDB chooses the path. Records built by GetTmpRmdFromTable_ update, and
                // any other record is inserted with a newly allocated id.
                if (!tmpRmd.ExistsInDB)
                {
                    Add_(tmpRmd);
                }
                else
                {
                    Update_(tmpRmd);
                }

                // The result of the commit is returned as is. An exception from Add_ or Update_
                // skips the commit and returns false through the catch.
                return CommitTrans(ref k_starttrans_local);
            }
            catch (Exception ee)
            {
                SetErr("Error in cTmpRmdRepo.Save:" + ee.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(k_starttrans_local);
            }
        }

        private void Add_(cTmpRmd tmpRmd)
        {
            // One id is taken from the SysIdTmpRmdId sequence and written into the record before
            // it is mapped. Any RmdId the caller set is overwritten.
            int id = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdTmpRmdId, 1, "");
            tmpRmd.RmdId = id;
            SetTmpRmdFromBoToTable_(tmpRmd);
            if (!Add())
            {
                ThrowError(ErrInfo);
            }
            // MarkSaved is called only after Add succeeds. A failed insert leaves the record's
            // state as the caller passed it.
            tmpRmd.MarkSaved();
        }

        private void Update_(cTmpRmd tmpRmd)
        {
            // The whole record is mapped into row 0 before Update runs. This path does not call
            // MarkSaved.
            SetTmpRmdFromBoToTable_(tmpRmd);
            if (!Update())
            {
                ThrowError(tmpRmd.ErrInfo);
            }
        }

        /// <summary>
        /// 检查备忘录是否唯一
        /// </summary>
        /// <param name="tmpRmd"></param>
        /// <returns></returns>
        public bool CheckUnique(cTmpRmd tmpRmd)
        {
            try
            {
                // The query runs only when the name differs from m_oldRmdName, so a loaded record
                // whose name is unchanged passes without a database read. For example, old "A" and
                // new "B" queries for "B", and any matching row fails the check.
                if (tmpRmd.RmdName != tmpRmd.m_oldRmdName)
                {
                    ClearValuesAndFilter();
                    MainTable.SetFilter("RmdName", tmpRmd.RmdName, "=");
                    var b = MainTable.GetOne();
                    if (!b)
                    {
                        ThrowError(MainTable.ErrInfo);
                    }
                    // Any row with the new name counts as a clash, including rows of other
                    // records. The message is stored through SetErr and the method returns false.
                    if (MainTable.RecordNum != 0)
                    {
                        ThrowError("RmdName exist");
                    }
                }
                return true;
            }
            catch (Exception ee)
            {
                SetErr("Error in cTmpRmdRepo.CheckUnique:" + ee.Message, CESEnum_ErrType.Customed, "");

                return false;
            }
        }

        /// <summary>
        /// 删除一个备忘录
        /// </summary>
        /// <param name="rmdId"></param>
        /// <returns></returns>
        public bool Delete(int rmdId)
        {
            bool k_starttrans_local = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref k_starttrans_local);
                MainTable.SetFilter("RmdId", rmdId, "=");
                // Delete loads the record to learn its TaskId. GetOne resets values and filters
                // itself. If GetOne returns null, reading TaskId throws and the catch returns
                // false.
                var tmpRmd = GetOne(rmdId);
                // TaskId 0 means no linked task, so only the row itself is deleted.
                if (tmpRmd.TaskId != 0)
                {
                    // The linked auto task is deleted before the record. A failure throws, so the
                    // commit below is never reached.
                    if (!m_esAutoTaskRepo.Delete(tmpRmd.TaskId))
                    {
                        ThrowError(m_esAutoTaskRepo.ErrInfo);
                    }
                }
                // A failed row delete also throws, skipping the commit.
                var b = Delete(true,false,true);
                if (!b)
                {
                    ThrowError(ErrInfo);
                }
                b = CommitTrans(ref k_starttrans_local);
                if (!b)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ee)
            {
                SetErr("Error in cTmpRmdRepo.Delete:" + ee.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(k_starttrans_local);
            }
        }

        /// <summary>
        /// 根据查询、列、条件断言生成SQL脚本
        /// 与cTmpRmd.GetSpec相似，只是不需要查询条件
        /// </summary>
        /// <param name="dtNames"></param>
        /// <param name="tables"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
       public string GetSpec(string dtNames, ESRtTables tables, string filter)
        {

            // Builds a simple query rule that lists every field of the first table. A null or
            // empty tables would throw at tables[0].
            Enum_RuleFillOp ruleFillOp;
            cRuleQry qry = new cRuleQry();
            qry.RuleType = Enum_RuleType.eRuleQrySimple;
            qry.Dts = dtNames;
            // Only the first table supplies RtId and the output fields. dtNames can still name
            // several tables for the query.
            qry.RtId = tables[0].RtId;
            qry.FilterCond = filter;
            // UseIsNull is set on the rule before the spec is generated.
            qry.UseIsNull = true;
            // FillManner is cleared before the fields are added. With a fresh cRuleQry this only
            // guarantees a known empty start.
            qry.FillManner.Clear();
            foreach (var f in tables[0].Fields)
            {
                ruleFillOp = Enum_RuleFillOp.esFillOpSetVal;
                // The output column is the alias, or the field name when the alias is empty. The
                // source is "DtName.Name". For example, a field with name Amt, alias empty and
                // DtName T1 gives output Amt and source T1.Amt, each with the set-value fill op.
                qry.FillManner.Add(f.Id, string.IsNullOrEmpty(f.Alias) ? f.Name : f.Alias, f.DtName + "." + f.Name, ruleFillOp, f.OrdType, 1);
            }
            {
                // The rule builds the final spec text from the repo's st.
                string spec = qry.GetSpec_(this.st, "", "");
                return spec;
            }
        }

        /// <summary>
        /// 通过taskId
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public cTmpRmd GetOneByTaskId(int taskId)
        {
            try
            {
                // This instance is replaced by the loaded record below. It is never returned on
                // its own.
                cTmpRmd tmpRmd = new cTmpRmd();
                ClearValuesAndFilter();
                MainTable.SetFilter("TaskId", taskId, "=");
                // Passes false as the fourth argument, unlike GetOne. A failed or empty lookup
                // returns null directly, without setting an error here.
                if (!GetOne(false, "", "", false, false))
                {
                    return null;
                }
                tmpRmd = GetTmpRmdFromTable_();

                // The schedule is loaded only for a record with a nonzero TaskId. A separate
                // ESAutoTaskRepo is used, connected through the repo's st rather than joined to
                // its transaction.
                if (tmpRmd.TaskId != 0)
                {
                    var esAutoTaskRepo = new ESAutoTaskRepo();
                    esAutoTaskRepo.Connect(this.st);
                    var esSchedule = esAutoTaskRepo.GetSche(tmpRmd.TaskId);
                    // A null schedule is treated as an error, using the task repo's error text.
                    if (esSchedule == null)
                    {
                        ThrowError(esAutoTaskRepo.ErrInfo);
                    }
                    // When the schedule is missing from the database, TaskId and m_oldTaskId are
                    // reset to 0 so the record reads as having no task. The schedule object is
                    // still attached.
                    if (!esSchedule.ExistsInDB)
                    {
                        tmpRmd.TaskId = 0;
                        tmpRmd.m_oldTaskId = 0;
                    }
                    tmpRmd.Schedule = esSchedule;
                }
                return tmpRmd;
            }
            catch (Exception e)
            {
                SetErr("Error in cTmpRmdRepo.GetOneByTaskId: " + e.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }

        /// <summary>
        /// 获取关系
        /// 根据DWT线程的查询来
        /// </summary>
        /// <param name="qry"></param>
        /// <returns></returns>
        public string GetRunSpec(cTmpRmd qry) 
        {
            // The separator fragment is padded with spaces on both sides, because it is
            // concatenated directly between condition pieces below.
            string exceptDayName = " " + GetDisplayName((Enum_DispName.ES_TmpRmd_ExceptDay)) + " ";
            // This mutates qry.Cond. A non-empty user condition is wrapped in parentheses,
            // prefixed by the ES_TmpRmd_And display text and followed by the separator, so the
            // date tests below are appended after it.
            if(!string.IsNullOrEmpty(qry.Cond))
            {
                qry.Cond = GetDisplayName((Enum_DispName.ES_TmpRmd_And)) + "(" + qry.Cond + ")" + exceptDayName;
            }
            // The date field is the one in qry.Flds whose FldId equals RtfId. If none matches,
            // Cond keeps only the wrapped user condition and the existing qry.Spec is returned
            // unchanged.
            var field = qry.Flds.FirstOrDefault(b => b.FldId == qry.RtfId);
            if (field != null)
            {
                var tableRepo = new ESRtTableRepo();
                tableRepo.Connect(m_oConnState);
                var qryFilter = new CESType_FilterRtTable();
                qryFilter.RtId = qry.RtId;
                // Every table for RtId is loaded. The field's column is then qualified by the name
                // of the table whose DtId matches, and First throws if there is none.
                var tables = tableRepo.GetAll(qryFilter);
                string filterDay = tables.First(b => b.DtId == field.DtId).Name + "." + field.FldName;
                string convertType = GetDisplayName((Enum_DispName.ES_TmpRmd_ToChar));
                string convertHourType = GetDisplayName((Enum_DispName.ES_TmpRmd_ToHour));
                string convertMinuteType = GetDisplayName((Enum_DispName.ES_TmpRmd_ToMinute));
                // RmdTimeType 0 compares the field's date with today's date. For any other type,
                // an offset from now is computed first.
                if (qry.RmdTimeType == 0) 
                {
                    qry.Cond += convertType + "(" + filterDay + ",'YYYY-MM-DD')= '" + DateTime.Now.ToString("yyyy-MM-dd")
                    + "'";
                }
                else 
                {
                    // Type 1 adds RmdTimeNum, and every other nonzero type subtracts it. For
                    // example, type 1 with num 2 gives +2, and type 2 with num 2 gives -2.
                    int advanceTime = qry.RmdTimeType == 1 ? qry.RmdTimeNum : qry.RmdTimeNum * -1;
                    // Unit 3 means hours, 2 means minutes, and any other value means days. For
                    // example, at 23:30 with +2 hours, rmdTime is 01:30 on the next day, so the
                    // date test uses the next day and the hour test below uses 1.
                    DateTime rmdTime = qry.RmdTimeUnit == 3 ? DateTime.Now.AddHours(advanceTime)
                        : qry.RmdTimeUnit == 2 ? DateTime.Now.AddMinutes(advanceTime) : DateTime.Now.AddDays(advanceTime);
                    // The date test always uses rmdTime's day, formatted yyyy-MM-dd, with the
                    // current culture's DateTime.Now.
                    qry.Cond += convertType + "(" + filterDay + ",'YYYY-MM-DD')= '" + rmdTime.ToString("yyyy-MM-dd")
                    + "'";
                    // For hour and minute units, an extra test is appended on only that component.
                    // The minute test checks the minute value only, not the hour.
                    if (qry.RmdTimeUnit == 3)  //小时
                    {
                        qry.Cond += exceptDayName +  convertHourType + "(" +  filterDay +")= " + rmdTime.Hour;
                    }
                    else if (qry.RmdTimeUnit == 2) //分钟 
                    {
                        qry.Cond += exceptDayName + convertMinuteType + "(" + filterDay + ")= " + rmdTime.Minute;
                    }
                }

                // The spec covers all of RtId's tables joined by commas, with the mutated Cond as
                // the filter.
                qry.Spec = GetSpec(string.Join(",", tables.Select(b => b.Name)), tables, qry.Cond);
            }
            return qry.Spec;
        }

        /// <summary>
        /// 查询是否请求发送备忘录
        /// 即查询qry所指定的查询条件是否有相符的记录
        /// </summary>
        /// <returns></returns>
        public bool QrySchedule(int taskId,ref int hasAutoRmd , ref cTmpRmd qry)
        {
            try
            {
                ClearErr();
                // Both outputs are reset first, so a caller reading them after a false return sees
                // 0 and null.
                hasAutoRmd = 0;
                qry = null;
                // When the task has no record, or the lookup fails, the method returns false with
                // qry null.
                var tmpRmd = GetOneByTaskId(taskId);
                if (tmpRmd == null)
                {
                    return false;
                }
                // qry and tmpRmd are the same object, so changes made through either name show
                // through the other.
                qry = tmpRmd;
                // GetFlds must run before GetRunSpec, which searches qry.Flds for RtfId.
                tmpRmd.GetFlds(m_oConnState);
                // TriggerType 0 builds a time-based spec. TriggerType 1 uses TriggerCond over all
                // the tables. Any other value leaves Spec as it was loaded.
                if (qry.TriggerType == 0)  
                {
                   tmpRmd.Spec = GetRunSpec(qry);
                }
                else if(qry.TriggerType == 1)
                {
                    var tableRepo = new ESRtTableRepo();
                    tableRepo.Connect(m_oConnState);
                    var qryFilter = new CESType_FilterRtTable();
                    qryFilter.RtId = qry.RtId;
                    var tables = tableRepo.GetAll(qryFilter);
                    tmpRmd.Spec = GetSpec(string.Join(",", tables.Select(b => b.Name)), tables, qry.TriggerCond);
                }
               
                // The mail, SMS and IM queues share one transaction, taken from mailQ's dba after
                // mailQ is connected with db set to "ESSystem". That transaction is committed once
                // at the end.
                ESMailQ mailQ = new ESMailQ();
                mailQ.Connect(this.m_oConnState);

                CESTypeConnState mailQConnState = m_oConnState;
                mailQConnState.db = "ESSystem";
                mailQ.Connect(mailQConnState);
                var trans = mailQ.dba;
                mailQ.JoinTrans(trans);

                ESSmsQ smsQ = new ESSmsQ();
                smsQ.Connect(mailQConnState);
                smsQ.JoinTrans(trans);

                ESImQ imQ = new ESImQ();
                imQ.Connect(mailQConnState);
                imQ.JoinTrans(trans);

                string discrip = "";
                string sql;
                int maxRecNum = 0;
                // Fetches the data matching the spec. Any returned row means the reminder
                // condition currently holds.
                var rs = GetData(tmpRmd,ref maxRecNum,ref discrip, 0, 1);//获取临时备忘录对应满足的查询条件 ， 如果有记录， 则说明满足了发送备忘录的条件
                // GetData reports failure through m_err rather than its return value. The method
                // returns false before anything is queued or committed.
                if (m_err.HasError())
                {
                    return false;
                }
                
                string smessage, title, body, smBody;
                var dtNow = DateTime.Now;
                // With no rows, nothing is queued, but the shared queue transaction is still
                // committed and true is returned with hasAutoRmd 0.
                if (rs.rowCount > 0)    //条件满足， 则自动发送备忘录
                {
                    smessage = "";
                    title = "";
                    body = "";
                    smBody = "";
                    qry.RmdByIm = true;
                    qry.RmdBySm = true;
                    qry.RmdByMail = true;
                    qry.AutoRmd = true;
                    // All channels use Body as their text, and the e-mail uses Title as its
                    // subject. CreateNotice then fills smessage, title, body and smBody from qry
                    // and the matched rows.
                    qry.ImSpec = qry.Body;
                    qry.EmailTitle = qry.Title;
                    qry.EmailBody = qry.Body;
                    qry.SmSpec = qry.Body;
                    this.CreateNotice(qry, rs,ref smessage, ref title, ref body, ref smBody);
                    var paras = new ObraVan.cESParams();
                    paras.SetText(0, "RtId", tmpRmd.RtId);
                    // Recipients are the distinct users linked to RtId through ES_v_TmpAclUser.
                    // The user joins to ES_UserOption to get each user's per-channel notice flags,
                    // and RtId is bound to the ? placeholder.
                    sql = "select distinct a.userId,a.userName,a.MobilePhone,a.Email,a.UserLogin,o.NoticeByMail,o.NoticeBySm,o.NoticeByIm  from ES_User a, ES_UserOption o, ES_v_TmpAclUser b where b.RtId = ? and a.userId=o.userId and a.userId = b.userId";
                    rs = m_oDba.ExecQuery(sql, paras);
                    
                    string mobilePhone;
                    string email;
                    int qryUserId;
                    string qryUserName;
                    int noticeByMail;
                    int noticeBySm;
                    int noticeByIm;
                    while (!rs.eof)
                    {
                        mobilePhone = rs.get_fieldsText("MobilePhone", "");
                        email = rs.get_fieldsText("Email", "");
                        qryUserId = rs.get_fieldsInt("UserId", 0);
                        qryUserName = rs.get_fieldsText("UserName", null);
                        noticeByMail = rs.get_fieldsInt("NoticeByMail", 0);
                        noticeBySm = rs.get_fieldsInt("NoticeBySm", 0);
                        noticeByIm = rs.get_fieldsInt("NoticeByIm", 0);
                        // Mail is queued only when NoticeByMail is 1 and the address is non-empty.
                        // It uses the title and body that CreateNotice produced.
                        if (noticeByMail == 1 && email != "")
                        {
                            CESType_mail mail = new CESType_mail();
                            mail.AppId = m_oConnState.loginInfo.appId;
                            mail.Body = body;
                            mail.EmType = CESEnum_mailType.emQryRmd;
                            mail.MailTo = email;
                            mail.Subject = title;
                            mail.State = CESEnum_mailState.mailWait;
                            mail.CreTime = DateTime.Now;
                            mailQ.Push(mail, trans);
                        }
                        // SMS needs NoticeBySm 1 and a non-empty phone. RelaId carries the
                        // record's id as text.
                        if (noticeBySm == 1 && mobilePhone != "")
                        {
                            CESType_SmSend sm = new CESType_SmSend();
                            sm.AppId = m_oConnState.loginInfo.appId;
                            sm.MobilePhone = mobilePhone;
                            sm.UserId = qryUserId;
                            sm.SmText = smBody;
                            sm.SmType = CESEnum_SmType.smQryRmd;
                            sm.State = CESEnum_SmState.smwait;
                            sm.RelaId = tmpRmd.RmdId.ToString();
                            sm.Pri = 1;
                            sm.UserName = qryUserName;
                            sm.CreTime = DateTime.Now;
                            smsQ.Push(sm);
                        }
                        // IM needs only NoticeByIm 1, with no contact check. Every IM shares one
                        // dtNow for its creation and send times, while mail and SMS stamp
                        // DateTime.Now per item.
                        if (noticeByIm == 1)
                        {
                            CESType_Im im = new CESType_Im();
                            im.AppId = m_oConnState.loginInfo.appId;
                            im.ImBody = smessage;
                            im.TaskId = tmpRmd.TaskId;
                            im.UserId = qryUserId;
                            im.UserName = qryUserName;
                            im.UserLogin = rs.get_fieldsText("UserLogin", null);
                            im.CreTime = dtNow;
                            im.SendTime = dtNow;
                            im.SourceType = CESEnum_ImQSourceType.smartRmd;
                            im.Target = CESEnum_ImQTarget.client;
                            im.FromDisp = "system";
                            imQ.Push(im, true);
                            // hasAutoRmd becomes 1 only when at least one IM is pushed. A run that
                            // only queues mail or SMS leaves it 0.
                            hasAutoRmd = 1;
                        }
                        rs.MoveNext();
                    }  
                }
                // The commit runs only when no exception occurs earlier. On an exception the catch
                // resets hasAutoRmd and returns false without reaching it.
                trans.CommitTrans();
                return true;
            }
            catch (Exception e)
            {
                hasAutoRmd = 0;
                SetErr(e);
                return false;
            }
        }
    }

    public partial class ESAgentSet {
        /// <summary>
        /// The document owns every XML node of the agent list. AddAgentUser creates elements from
        /// it, and the AgentUsers setter reloads it.
        /// </summary>
        private System.Xml.XmlDocument _xmlDoc = new System.Xml.XmlDocument();
        /// <summary>
        /// Root element of the agent list. The constructor creates it empty, and the setter
        /// replaces it with the loaded document's root.
        /// </summary>
        private System.Xml.XmlElement _agentUsers;
        /// <summary>
        /// 方便进行增删改操作(修改或删除事项时,需先删除旧记录再添加一条新记录)而增加的一个内部字段
        /// </summary>
        public int Id;
        /// <summary>
        /// ClientID is the public value. SaveToDB copies it into _clientID.
        /// </summary>
        public int ClientID;
        internal int _clientID;
        /// <summary>
        /// 0-以人代人;1-以表代表
        /// </summary>
        public int style;
        public DateTime BeginTime;
        public DateTime DueTime;
        public DateTime CreateTime;
        public DateTime RevokeTime;
        public int State;

        /// <summary>
        /// Both times default to the construction moment, and the agent list starts as an empty
        /// AgentUsers element.
        /// </summary>
        public ESAgentSet() {
            this.BeginTime = DateTime.Now;
            this.DueTime = DateTime.Now;
            this._agentUsers = this._xmlDoc.CreateElement("AgentUsers");
        }

        internal void SaveToDB() {
            // Only the client id is copied; nothing else happens here.
            this._clientID = this.ClientID;
        }

        public string AgentUsers {
            get {
                // Returns "" only when the root is null, and otherwise returns the full XML of the
                // root element.
                if (this._agentUsers == null) {
                    return "";
                }
                return this._agentUsers.OuterXml;
            }
            set {
                // Existing children are removed before the value is checked. An empty or
                // unparsable value throws error 31701 after clearing, leaving the current list
                // emptied.
                while (_agentUsers.HasChildNodes) {
                    this._agentUsers.RemoveChild(this._agentUsers.ChildNodes.Item(0));
                }
                if (string.IsNullOrEmpty(value)) {
                    throw new ESCore.ESExceptions.ESUserInputException(31701);
                }
                try {
                    // LoadXml replaces the whole document. Whatever root the value has becomes the
                    // list, and its element name is not checked.
                    this._xmlDoc.LoadXml(value);
                    this._agentUsers = this._xmlDoc.DocumentElement;
                }
                catch {
                    throw new ESCore.ESExceptions.ESUserInputException(31701);
                }
            }
        }

        internal void AddAgentUser(int agentUserID, int agentSphere, string strTableIDs) {
            // Recreates the root when it is null, so appending always has a parent.
            if (this._agentUsers == null) {
                this._agentUsers = this._xmlDoc.CreateElement("AgentUsers");
            }
            // Each call appends one AgentUser element with the user id, sphere and table-id text
            // as attributes. Duplicates are not filtered.
            System.Xml.XmlElement node = this._xmlDoc.CreateElement("AgentUser");
            node.SetAttribute("AgentUserID", agentUserID.ToString());
            node.SetAttribute("AgentSphere", agentSphere.ToString());
            node.SetAttribute("TmpIDs", strTableIDs);
            this._agentUsers.AppendChild(node);
        }

        internal int m_iAgenUsersCount {
            get {
                if (this._agentUsers == null) {
                    return 0;
                }
                // Counts every child node of the root, including any loaded through the setter,
                // not only those added by AddAgentUser.
                return this._agentUsers.ChildNodes.Count;
            }
        }

        internal System.Xml.XmlElement m_oAgentUserElement {
            get {
                // Returns the live element, so changes made through it change this object's list.
                return this._agentUsers;
            }
        }
    }
}
