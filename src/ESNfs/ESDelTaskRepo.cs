/*
 * Stores, compiles and runs data-deletion tasks: auto tasks whose ordered steps each name an RtId
 * and may carry a condition. Save first compiles each conditional step's CondExp into CondSpec
 * through cRuleSelectRcId, merging the referenced tables and fields per RtId. It then writes the
 * task row and its ES_DelStep rows, schedules the task and records those references through the
 * shared dlCommon helper. Execute reloads a task and, inside one transaction, has ExecOneRule find
 * the matching case ids for each step. ExecOneRule then deletes workflow rows, id-pool rows,
 * data-table rows and case attachments before the ES_RepCase rows themselves. Every Connect and
 * JoinTrans overload re-enlists the dlCommon helper so it works on the same accessor and
 * transaction as the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESBasic;
using ESBasic.Helpers;
using ESBasic.ObjectManagement;
using ObraVan;

namespace ESNfs
{
    public partial class ESDelTaskRepo : ESAutoTaskRepo
    {
        /// <summary>
        /// Helper that writes reference links; it must share this repository's accessor, so every
        /// connect or join below passes it on.
        /// </summary>
        dlCommon common = new dlCommon();

        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            // The base call is made first so that m_oDba is already set when the helper joins it.
            base.Connect(st, otherDB, localDbKey);
            this.common.JoinTrans(m_oDba);
        }

        public void Connect(IDBAccessor dba)
        {
            base.Connect(dba);
            this.common.JoinTrans(m_oDba);
        }

        public void ConnectLocal(string key = "", string fileName = "")
        {
            base.ConnectLocal(key, fileName);
            this.common.JoinTrans(m_oDba);
        }

        public new void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
            this.common.JoinTrans(m_oDba);
        }

        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            // Here the helper joins the given operator directly instead of m_oDba.
            this.common.JoinTrans(x);
        }

        protected override void Init_()
        {
            base.Init_();

            // Declares ES_DelStep as a one-to-many child keyed by TaskId and StepNo, so a task
            // owns any number of numbered steps.
            this.AddSubTable("ES_DelStep", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "TaskId,StepNo");

            AddFldInSub("ES_DelStep", "TaskId", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_DelStep", "StepNo", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_DelStep", "RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInSub("ES_DelStep", "HasCond", ESDataTypes.Int32, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_DelStep", "CondExp", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_DelStep", "CondSpec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);

            // Steps are removed in cascade when their task row is deleted.
            this.AddFk("ES_DelStep", "TaskId", "TaskId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        }

        protected override void GetBO_()
        {
            base.GetBO_();
        }

        protected override void SetBO_()
        {
            base.SetBO_();
        }

        /// <summary>
        /// Builds the task from main-table row index, then attaches only the loaded step rows whose
        /// TaskId matches it. When a list of several tasks is loaded, the step table holds rows of
        /// all of them. For example, with step rows for tasks 7, 7 and 9, the task with Id 7 gets
        /// two steps.
        /// </summary>
        private ESDelTask GetBO_(int index = 0)
        {
            ESDelTask delTask = new ESDelTask();
            ESAutoTask x = delTask;
            _GetBO0(ref x, index);

            BOTable tbl = null;
            tbl = SubTable("ES_DelStep");
            CESType_DelStep step = null;
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                if (delTask.Id != tbl.GetFldValue<int>("TaskId", i))
                {
                    continue;
                }

                step = GetBO_Step(i);
                delTask.Steps.Add(step);
            }

            return delTask;
        }

        /// <summary>
        /// Reads one step row; HasCond is stored as an integer, and any non-zero value reads as
        /// true.
        /// </summary>
        private CESType_DelStep GetBO_Step(int index)
        {
            BOTable tbl = SubTable("ES_DelStep");
            CESType_DelStep step = null;
            step = new CESType_DelStep();
            step.TaskId = tbl.GetFldValue<int>("TaskId", index);
            step.StepNo = tbl.GetFldValue<int>("StepNo", index);
            step.RtId = tbl.GetFldValue<string>("RtId", index);
            step.HasCond = tbl.GetFldValue<int>("HasCond", index) == 0 ? false : true;
            step.CondExp = tbl.GetFldValue<string>("CondExp", index);
            step.CondSpec = tbl.GetFldValue<string>("CondSpec", index);

            return step;
        }

        /// <summary>
        /// Clears the buffers, writes the base task fields, then one step row per list entry.
        /// </summary>
        private void SetBO_(ref ESDelTask x)
        {
            ClearValues();
            ESAutoTask t = x;
            _SetBO0(ref t);

            BOTable tbl = SubTable("ES_DelStep");
            CESType_DelStep step = null;
            for (int i = 0; i < x.Steps.Count; i++)
            {
                step = x.Steps[i]; 
                // Both the current Id and Id_0 are passed, so the row carries the key it was
                // loaded with as well as its present one.
                tbl.SetFldValue("TaskId", x.Id, x.Id_0, i);
                // StepNo is renumbered from list position and ignores step.StepNo: steps held as 2
                // and 5 are saved as 1 and 2.
                tbl.SetFldValue("StepNo", i + 1, i);
                tbl.SetFldValue("RtId", step.RtId, i);
                tbl.SetFldValue("HasCond", step.HasCond ? 1 : 0, i);
                tbl.SetFldValue("CondExp", step.CondExp, i);
                tbl.SetFldValue("CondSpec", step.CondSpec, i);
            }
        }

        /// <summary>
        /// Clears earlier values and filters so that no previous query narrows this lookup; returns
        /// null when no task has the id.
        /// </summary>
        public ESDelTask GetOne(int taskId)
        {
            ClearValuesAndFilter();
            this.MainTable.SetFilter("TaskId", taskId);
            if (!this.GetOne(false)) 
            {
                return null;
            }

            ESDelTask x = GetBO_(0);

            return x;
        }

        /// <summary>
        /// Same lookup as above, by task name; if several rows match, only row 0 is turned into the
        /// task.
        /// </summary>
        public ESDelTask GetOne(string taskname)
        {
            ClearValuesAndFilter();
            this.MainTable.SetFilter("TaskName", taskname);
            if (!this.GetOne(false))
            {
                return null;
            }

            ESDelTask x = GetBO_(0);

            return x;
        }

        /// <summary>
        /// Removes the schedule, the task row with its steps and the task's reference links, then
        /// logs the deletion, all in one transaction. Returns false and sets error 41004 on any
        /// exception.
        /// </summary>
        public bool Delete(int id)
        {
            bool scopeBeginHere = false;
            try
            {
                this.ClearFilter();

                // scopeBeginHere is shared by BeginTrans, CommitTrans and EndTrans, so the finally
                // block closes the same scope on every exit path, including the early return
                // below.
                this.BeginTrans(ref scopeBeginHere);

                DelSche(id);
                
                this.MainTable.SetFilter("TaskId", id);
				if (!base.Delete()) 
                {
                    return false;
                }
                
                // The helper is joined again right before use so that its links are written in
                // this transaction.
                this.common.JoinTrans(m_oDba);
                // Called with empty relation strings and only this task id.
                this.common.AddNewRefLinks(Enum_DataRef_RefType.eRefInDelTask, "", "", "", "", "", id.ToString());

                this.LogAction(41002, GetErrMsg(41003, id.ToString()), CESEnum_AppNo.AdminConsole);

				return this.CommitTrans(ref scopeBeginHere);
				
            }
            catch (System.Exception ee)
            {
                this.SetErr(41004, CESEnum_ErrType.None, ee.Message);
                return false;
            }
            finally
            {
                this.EndTrans(scopeBeginHere);
            }
        }

        /// <summary>
        /// Handles removal of the RtId dbKey from deletion tasks. The main table is filtered to
        /// deletion tasks and the step table to steps on that RtId before the list is read. Returns
        /// true when no task matches.
        /// </summary>
        internal bool DeleteBySymDbKey(string dbKey)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("TaskType", (int) CESEnum_AutoTaskType.DelData);

            BOTable stepTbl = this.SubTable("ES_DelStep");
            stepTbl.SetFilter("RtId", dbKey);

            if (!this.GetList(false))
            {
                return false;
            }

            if (this.MainTable.RecordNum == 0)
            {
                return true;
            }

            ESDelTask x = null;
            ESDelTasks xs = new ESDelTasks();
            string delTaskIds = "";
            // Each task is built from the loaded rows, so its Steps list holds only the step rows
            // read under the RtId filter.
            for (int r = 0; r < this.MainTable.RecordNum; r++)
            {
                x = GetBO_(r);
                xs.Add(x.Name, x, x.Id);
            }

            bool scopeBeginHere = false;

            try
            {
                this.BeginTrans(ref scopeBeginHere);

                for (int i = 0; i < xs.Count; i++)
                {
                    x = xs.Item(i);
                    // A task with exactly one loaded step is deleted whole through Delete, which
                    // joins this transaction. Any other task, including one with no loaded steps,
                    // is only queued so its dbKey steps are removed below.
                    if (x.Steps.Count == 1)
                    {
                        if (this.Delete(x.Id))
                        {
                            continue;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // delTaskIds accumulates task ids as a list, which SetFilterIn uses below.
                    Pubfunc.f_appItemToList(x.Id.ToString(), ref delTaskIds);
                }

                if (delTaskIds != "")
                {
                    // The filter is reset and rebuilt so that the delete hits only dbKey steps of
                    // the queued tasks.
                    stepTbl.ClearFilter();
                    stepTbl.SetFilter("RtId", dbKey);
                    stepTbl.SetFilterIn("TaskId", delTaskIds);

                    if (!stepTbl.Delete(true, 0, -1))
                    {
                        // ThrowError turns the table error into an exception, so the catch blocks
                        // set the error and the transaction is ended without a commit.
                        this.ThrowError(stepTbl.ErrInfo);
                    }
                }

                return this.CommitTrans(ref scopeBeginHere);
            }
            catch (ESCustomedException ee)
            {
                this.SetErr(ee);
                return false;
            }
            catch (System.Exception ee)
            {
                this.SetErr(41004, CESEnum_ErrType.None, ee.Message);
                return false;
            }
            finally
            {
                this.EndTrans(scopeBeginHere);
            }
        }

        /// <summary>
        /// Compiles conditions, writes the task as an add or an update, schedules it and records
        /// the tables and fields each condition refers to. Returns false with error 41009 on any
        /// exception.
        /// </summary>
        public bool Save(ref ESDelTask x)
        {
            bool scopeBeginHere = false;

            try
            {
                ESType_RuleRelation rr = null;
                Dictionary<string, ESType_RuleRelation> rrs = new Dictionary<string, ESType_RuleRelation>();
                CESType_DelStep step = null;
                // Steps sharing an RtId share one relation object, so their referenced tables and
                // fields are merged. Two conditional steps on the same RtId give one relation
                // holding both sets.
                for (int r = 0; r < x.Steps.Count; r++)
                {
                    step = x.Steps[r];
                    if (step.HasCond)
                    {
                        if (rrs.ContainsKey(step.RtId))
                        {
                            rr = rrs[step.RtId];
                        }
                        else
                        {
                            rr = new ESType_RuleRelation();
                            rrs.Add(step.RtId, rr);
                        }

                        LoadCondSpec_(ref step, ref rr, "", "");
                    }
                    else
                    {
                        // Steps without a condition lose any old expression and compiled text, so
                        // nothing stale is saved.
                        step.CondExp = "";
                        step.CondSpec = "";
                    }
                }

                // Read before SetBO_ and the write, because whether the task already exists
                // decides Add or Update and which log codes are used.
                bool add = !x.ExistsInDB;

                this.SetBO_(ref x);

                bool ok = false;
                BeginTrans(ref scopeBeginHere);
                if (add)
                {
                    ok = Add(true);
                }
                else
                {
                    ok = Update();
                }

                // On failure the method returns without committing; the finally block still ends
                // the scope.
                if (!ok)
                {
                    return false;
                }

                // The schedule is added only after the task row has been written successfully.
                AddSche(x);

                for (int i = 0; i < x.Steps.Count; i++)
                {
                    step = x.Steps[i];
                    // One link call is made per conditional step, so steps on the same RtId each
                    // pass the same merged relation.
                    if (step.HasCond && rrs.ContainsKey(step.RtId))
                    {
                        rr = rrs[step.RtId];
                        if (!this.common.AddNewRefLinks(Enum_DataRef_RefType.eRefInDelTask, step.RtId,
                                            rr.RelaRtts, rr.RelaRtfs, rr.RelaDataTables, rr.RelaDataFields, x.Id.ToString()))
                        {
                            ThrowError(this.common.ErrInfo);
                        }
                    }
                }

                // Add and update log different operation and message codes.
                int opNo = add ? 41005 : 41006;
                int logNo = add ? 41007 : 41008;
                this.LogAction(opNo, GetErrMsg(logNo, x.Name), (CESEnum_AppNo)st.loginInfo.appNo);

                return this.CommitTrans(ref scopeBeginHere);
            }
            catch (System.Exception ee)
            {
                this.SetErr(41009, CESEnum_ErrType.None, ee.Message);
                return false;
            }
            finally
            {
                this.EndTrans(scopeBeginHere);
            }

        }

        /// <summary>
        /// Compiles step.CondExp for step.RtId into step.CondSpec through awh and merges the rule's
        /// referenced tables, fields and RtId sets into rr. Steps without a condition leave without
        /// compiling anything.
        /// </summary>
        private void LoadCondSpec_(ref CESType_DelStep step, ref ESType_RuleRelation rr, string appName = "", string appVoName = "")
        {
            if (!step.HasCond)
            {
                step.CondSpec = "";
                step.CondSpec = "";
                return;
            }

            cRuleSelectRcId svRule = new cRuleSelectRcId();
            svRule.RtId = step.RtId;
            svRule.FilterCond = step.CondExp;
            string cond = svRule.awh(m_oConnState, appName, appVoName);

            // An empty compiled condition is treated as failure and raised with the rule's error.
            if (string.IsNullOrEmpty(cond))
            {
                ThrowError(svRule.ErrInfo);
            }

            step.CondSpec = cond;

            // 更新 step.CondExp
            if (!string.IsNullOrEmpty(appName) || !string.IsNullOrEmpty(appVoName))
            {
                step.CondExp = RulePubFunc.ReplaceNameInExpr(step.CondExp, appName, appVoName);
            }

            // Merging instead of assigning lets rr collect the sets of every step that shares it.
            Pubfunc.f_mergeSet(svRule.Rela.RelaDataTables, ref rr.RelaDataTables);
            Pubfunc.f_mergeSet(svRule.Rela.RelaDataFields, ref rr.RelaDataFields);
            Pubfunc.f_mergeSet(svRule.Rela.RelaRtts, ref rr.RelaRtts);
            Pubfunc.f_mergeSet(svRule.Rela.RelaRtfs, ref rr.RelaRtfs);
        }


        /// <summary>
        /// rtIds and taskIds are comma lists paired by position. A pair such as "R1,R2" with "5,8"
        /// recompiles the conditional steps of R1 in task 5, then of R2 in task 8. Each taskIds
        /// entry must parse as an integer and there must be at least as many as rtIds entries;
        /// otherwise the exception sets the error and the method returns false.
        /// </summary>
        internal bool RefreshSpec_(string rtIds, string taskIds, string appName = "", string appVo = "")
        {
            bool scopeBeginHere = false;
            try
            {
                BOTable tbl = this.SubTable("ES_DelStep");
                // Only steps with a condition are read, since others have nothing to recompile.
                tbl.SetFilter("HasCond", 1);

                string[] ids = rtIds.Split(',');
                string[] tids = taskIds.Split(',');
                BeginTrans(ref scopeBeginHere);

                CESType_DelStep step = null;
                ESType_RuleRelation rr = null;
                for (int k = 0; k < ids.Length; k++)
                {
                    // Each query reloads the step table, so the steps of each pair are recompiled
                    // and written before the next pair is read.
                    tbl.SetFilter("RtId", ids[k]);
                    tbl.SetFilter("TaskId", int.Parse(tids[k]));
                    this.GetSubTableByFilter(tbl.TableName);

                    for (int i = 0; i < tbl.RecordNum; i++)
                    {
                        step = GetBO_Step(i);
                        // A fresh relation is made per step and then dropped; only the expression
                        // and compiled text are stored.
                        rr = new ESType_RuleRelation();
                        LoadCondSpec_(ref step, ref rr, appName, appVo);

                        tbl.SetFldValue("CondExp", step.CondExp, i);
                        tbl.SetFldValue("CondSpec", step.CondSpec, i);
                    }
                    // Only the CondExp and CondSpec columns are written back.
                    tbl.Update2DB(-1, "", "CondExp,CondSpec");
                }

                return CommitTrans(ref scopeBeginHere);
            }
            catch (System.Exception ee)
            {
                this.SetErr("Error in ESDelTask.RefreshSpec_: " + ee.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(scopeBeginHere);
            }
        }

        /// <summary>
        /// Loads the task and runs every step in order in one transaction. delTask stays null when
        /// the task is missing (returns false) or has no steps (returns true); otherwise it holds
        /// the loaded task.
        /// </summary>
        public bool Execute(int id, ref ESDelTask delTask)
        {
            delTask = null;
            ESDelTask x = this.GetOne(id);
            if (x == null)
            {
                return false;
            }

            if (x.Steps.Count == 0)
            {
                return true;
            }

            delTask = x;

            bool scopeBeginHere = false;
            try
            {
                this.BeginTrans(ref scopeBeginHere);

                foreach (var step in x.Steps)
                {
                    // Steps without a condition pass an empty spec, which makes ExecOneRule take
                    // every case of the RtId.
                    this.ExecOneRule(step.RtId, step.HasCond ? step.CondSpec : "", x.Name);
                }

                return CommitTrans(ref scopeBeginHere);
            }
            catch (System.Exception ee)
            {
                SetErr("Error in ESDelTask.Execute: " + ee.Message, CESEnum_ErrType.Customed);
                // The rollback is explicit here before the scope is ended in finally.
                RollbackTrans(ref scopeBeginHere);
                return false;
            }
            finally
            {
                this.EndTrans(scopeBeginHere);
            }
        }

     
        /// <summary>
        /// Replaces the task's schedule with one entry for the next run. The next time is taken
        /// from the last run time; if that is already past, it is taken from now. So a task idle
        /// for several periods is not scheduled in the past.
        /// </summary>
        public bool RefreshSche(ESDelTask plan)
        {
            try
            {
                DelSche(plan.Id);

                DateTime lastTime = GetLastPTime(plan.Id);

                DateTime nextTime = plan.Schedule.GetNextTime(lastTime);
                if (nextTime < DateTime.Now)
                {
                    nextTime = plan.Schedule.GetNextTime(DateTime.Now);
                }

                return NewSche(plan.Id, nextTime);
            }
            catch (System.Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
        }

        /// <summary>
        /// Deletes every case of rtId matching condSpec (or every case when condSpec is empty)
        /// together with the data that depends on it. It logs the affected cases first. The caller
        /// owns the transaction.
        /// </summary>
        private void ExecOneRule(string rtId, string condSpec, string planName)
        {
            cRuleAgent rlAgt = new cRuleAgent();
            rlAgt.Connect(m_oConnState);
            rlAgt.InitForApp(rtId);

            // Single quotes are doubled so the id can sit inside the SQL string literals built
            // below.
            string rtIdLit = (rtId ?? "").Replace("'", "''");

            // 获取符合条件的记录集合
            string rcIds = "";
            cESParams aParas = new cESParams();
            bool hasFilter = false;
            if (!string.IsNullOrEmpty(condSpec))
            {
                // aip turns the compiled spec into a query and its parameters; MakeSql inlines
                // them for the database type, giving plain SQL text.
                rlAgt.aip(condSpec, ref rcIds, ref aParas);
                rcIds = SqlHelper.MakeSql(rcIds, aParas, m_oConnState.dbmsType);
            }

            string sql = "";
            if (string.IsNullOrEmpty(rcIds))
            {
                sql = "select rcId from ES_RepCase where rtId='" + rtIdLit + "'";
            }
            else
            {
                hasFilter = true;
                // The rtId restriction is placed on the table the query uses, t_sysVar_Case when
                // it appears in the text and ES_RepCase otherwise.
                if (rcIds.Contains("t_sysVar_Case"))
                {
                    rcIds += " and t_sysVar_Case.rtId='" + rtIdLit + "'";
                }
                else
                {
                    rcIds += " and ES_RepCase.rtId='" + rtIdLit + "'";
                }

                sql = string.Format("select a.ExcelServerRcId as rcId from ({0}) a", rcIds);
            }

            IESRecordset rs = null;
            rs = this.m_oDba.ExecQuery(sql);
            // With no matching cases nothing is logged or deleted.
            if (rs.eof)
            {
                return;
            }

            string allRcIds = "";
            string rcIds2000 = "";
            string log2000 = "";
            while (!rs.eof)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsText("rcId"), ref allRcIds);

                rs.MoveNext();
            }

            ESLogRepo logRepo = new ESLogRepo();
            logRepo.JoinTrans(m_oDba);
            // For more than 50 cases the raw id list is logged; otherwise each case is logged by
            // its description. Either text is cut to 2000 characters.
            if (rs.rowCount > 50)
            {
                rcIds2000 = allRcIds;

                if (rcIds2000.Length > 2000)
                {
                    rcIds2000 = rcIds2000.Substring(0, 2000);
                }
                ESLogItem li = new ESLogItem(em.gby(53134, "") + "(" + em.gca(41016, planName) + ")", rcIds2000, CESEnum_AppNo.ExcelClient, CESEnum_LogType.AutoTask);
                logRepo.Add(li);
            }
            else
            {
                cRepCaseRepo rcRepo = new cRepCaseRepo();
                rcRepo.JoinTrans(m_oDba);

                Dictionary<string, string> desces = rcRepo.GetRcDesc(allRcIds);
                string shortness = "";
                string[] ids = null;
                foreach (var aDesc in desces)
                {
                    ids = aDesc.Key.Split('_');

                    // Only the part of the key before the first underscore is kept as the prefix
                    // of the log entry.
                    shortness = ids[0];
                    Pubfunc.f_appItemToList(shortness + "_" + aDesc.Value, ref log2000);
                }

                if (log2000.Length > 2000)
                {
                    log2000 = log2000.Substring(0, 2000);
                }
                ESLogItem li = new ESLogItem(em.gby(53134, "") + "(" + em.gca(41016, planName) + ")", log2000, CESEnum_AppNo.ExcelClient, CESEnum_LogType.AutoTask);
                logRepo.Add(li);
            }

            string rcSql = sql;
            sql = "select count(1) from ES_WorkItem a,({0}) _rep where _rep.rcId=a.rcId";
            sql = string.Format(sql, rcSql);
            rs = this.m_oDba.ExecQuery(sql, aParas);
            // exit is true only when some work item points at a matched case, and it gates the
            // workflow deletes below.
            bool exit = !rs.eof && rs.get_fieldsInt(0) > 0;

            ESRtTableRepo ettRepo = new ESRtTableRepo();
            ettRepo.Connect(m_oDba);
            ESRtTables rtt = ettRepo.GetAll(rtId, false, true, false, false);
            // Without the template's table definitions the data tables cannot be cleared, so the
            // error is raised.
            if (rtt == null)
            {
                ThrowError(ettRepo.ErrInfo);
            }

            aParas.Clear();

            string virTbl = "";
            string virTblLnk = "";
            // A filtered selection is copied into a temporary table named after rtId, with ]
            // doubled, so later statements join it. Without a filter, ES_RepCase is joined
            // directly and virTblLnk adds the rtId restriction.
            if (hasFilter)
            {
                virTbl = "[#t" + (rtId ?? "").Replace("]", "]]") + "]";
                rcIds = "select * into " + virTbl + " from (" + rcSql + ") b";
                m_oDba.ExecSql(ref rcIds, null, null, false);
            }
            else
            {
                virTbl = "ES_RepCase";
                virTblLnk = " and _rep.rtId='" + rtIdLit + "'";
            }

            // 对于日常事务生成的记录集,需要级联删除事务
            if (exit)
            {
                // Every statement in this block finds its rows through ES_WorkItem, so they must
                // run before the work items themselves are deleted last.
                sql = "delete a from ES_VirtualWi a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and a.wiId=wi.wiId {1})";
                sql = string.Format(sql, virTbl, virTblLnk);
                m_oDba.ExecSql(ref sql, aParas);

                sql = "delete a from ES_VWiGroup a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and a.wiId=wi.wiId {1})";
                sql = string.Format(sql, virTbl, virTblLnk);
                m_oDba.ExecSql(ref sql, aParas);

                sql = "delete a from ES_WiTodo a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and a.wiId=wi.wiId {1})";
                sql = string.Format(sql, virTbl, virTblLnk);
                m_oDba.ExecSql(ref sql, aParas);

                sql = "delete a from ES_WiLink a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and a.wiId=wi.wiId {1})";
                sql = string.Format(sql, virTbl, virTblLnk);
                m_oDba.ExecSql(ref sql, aParas);

                sql = "delete a from ES_WiLink a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and a.prevWiId=wi.wiId {1})";
                sql = string.Format(sql, virTbl, virTblLnk);
                m_oDba.ExecSql(ref sql, aParas);

                // Only workflow cases reached through work items with isFirst=2 are removed.
                sql = "delete a from ES_WfCase a where exists(select 1 from ES_WorkItem wi,{0} _rep where _rep.rcId=wi.rcId and wi.isFirst=2 and a.piId=wi.piId {1})";
                sql = string.Format(sql, virTbl, virTblLnk);
                m_oDba.ExecSql(ref sql, aParas);

                sql = "delete a from ES_WorkItem a where exists(select 1 from {0} _rep where _rep.rcId=a.rcId {1})";
                sql = string.Format(sql, virTbl, virTblLnk);
                m_oDba.ExecSql(ref sql, aParas);
            }

            if (rtt.HasStdAutoIdFld())
            {
                // Old ES_IdDel rows for the same ids are removed before the copy, so an id is not
                // listed twice.
                sql = "delete del ";
                sql += " from ES_IdDel del, ES_IdUsed a,{0} _rep";
                sql += " where del.StdId=a.StdId and del.TheId=a.TheId and a.rcId = _rep.rcId {1}";
                sql = string.Format(sql,  virTbl, virTblLnk);
                m_oDba.ExecSql(ref sql, aParas);

                // The copy reads ES_IdUsed, so it must run before those rows are deleted.
                sql = "insert into ES_IdDel(stdId,theId,prefix_1,Ymd,Yy,Mm,Dd)";
                sql += " select StdId,theId,prefix_1,ymd,yy,mm,dd from ES_IdUsed a,{0} _rep";
                sql += " where a.rcId = _rep.rcId {1}";
                sql = string.Format(sql,  virTbl, virTblLnk);
                m_oDba.ExecSql(ref sql, aParas);
             
                sql = "delete from ES_IdUsed where exists (select 1 from {0} _rep where ES_IdUsed.rcId = _rep.rcId {1})";
                sql = string.Format(sql,  virTbl, virTblLnk);
                m_oDba.ExecSql(ref sql, aParas);
            }

            string tableName = "";
            foreach (var aTbl in rtt)
            {
                tableName = aTbl.Name;

                // The main data table is cleared only when marked created and actually present;
                // names are bracketed for SQL Server.
                if (aTbl.Created && DBHelper.CheckTableExists(m_oDba, tableName))
                {
                    sql = "delete from {0} where exists(select 1 from {1} _rep where {0}.ExcelServerRcId=_rep.rcId {2})";
                    sql = string.Format(sql, SqlHelper.AddSquareBrackets(tableName, DBMSTypes.SQLServer), virTbl, virTblLnk);
                    this.m_oDba.ExecSql(ref sql, aParas);
                }

                // 里面还会有wi引用的记录
                if (exit)
                {
                    // The _wi table is cleared only when work items were found; the _bak table is
                    // checked every time.
                    tableName = aTbl.Name + "_wi";
                    if (DBHelper.CheckTableExists(m_oDba, tableName))
                    {
                        sql = "delete from {0} where exists(select 1 from {1} _rep where {0}.ExcelServerRcId=_rep.rcId {2})";
                        sql = string.Format(sql, SqlHelper.AddSquareBrackets(tableName, DBMSTypes.SQLServer), virTbl, virTblLnk);
                        this.m_oDba.ExecSql(ref sql, aParas);
                    }
                }

                tableName = aTbl.Name + "_bak";
                if (DBHelper.CheckTableExists(m_oDba, tableName))
                {
                    sql = "delete from {0} where exists(select 1 from {1} _rep where {0}.ExcelServerRcId=_rep.rcId {2})";
                    sql = string.Format(sql, SqlHelper.AddSquareBrackets(tableName, DBMSTypes.SQLServer), virTbl, virTblLnk);
                    this.m_oDba.ExecSql(ref sql, aParas);
                }
            }

            // Pictures, links, formats and notices are removed while ES_RepCase still holds the
            // matching rows.
            sql = "delete a from ES_CasePic a where exists (select 1 from {0} _rep where a.rcId = _rep.rcId {1})";
            sql = string.Format(sql, virTbl, virTblLnk);
            this.m_oDba.ExecSql(ref sql, aParas);

            sql = "delete a from ES_CaseLink a where exists (select 1 from {0} _rep where a.rcId = _rep.rcId {1})";
            sql = string.Format(sql, virTbl, virTblLnk);
            this.m_oDba.ExecSql(ref sql, aParas);

            sql = "delete a from ES_CaseFormat a where exists (select 1 from {0} _rep where a.rcId = _rep.rcId {1})";
            sql = string.Format(sql, virTbl, virTblLnk);
            this.m_oDba.ExecSql(ref sql, aParas);

            sql = "delete a from ESSystem..ES_Notice a where exists (select 1 from {0} _rep where a.rcId = _rep.rcId {1}) and a.appId=?";
            sql = string.Format(sql, virTbl, virTblLnk);
            // Notices are limited to the current application through the appId parameter.
            DBHelper.SetCol(ref aParas, "appId", m_oConnState.loginInfo.appId, ESDataTypes.Int32, false);
            this.m_oDba.ExecSql(ref sql, aParas);

            aParas.Clear();
            // This delete runs last because every earlier statement finds its rows through
            // ES_RepCase or the copy made from it. The temporary table already holds only this
            // RtId's cases, so no rtId clause is added there.
            if(hasFilter)
            {
                sql = "delete a from ES_RepCase a where exists(select 1 from {0} _rep where _rep.rcId=a.rcId)";
                sql = string.Format(sql, virTbl);
            }
            else
            {
                sql = "delete from ES_RepCase where rtId = '" + rtIdLit + "'";
            }
            this.m_oDba.ExecSql(ref sql, aParas);

            if (hasFilter)
            {
                // The temporary table exists only when a filter was used, so only then is it
                // dropped.
                sql = "drop table " + virTbl;
                m_oDba.ExecSql(ref sql, null, null, false);
            }
        }

        /// <summary>
        /// Fills row 0 with the task's current and original id, name and type, then asks the main
        /// table whether the row is unique; msg is set only when it is not.
        /// </summary>
        public bool CheckUnique(ESDelTask x, ref string msg)
        {
            this.ClearValues();
            this.MainTable.SetFldValue("TaskId", x.Id, x.Id_0, 0);
            this.MainTable.SetFldValue("TaskName", x.Name, x.Name_0, 0);
            this.MainTable.SetFldValue("TaskType", (int)x.TaskType, (int)x.TaskType, 0);

            bool unique = this.MainTable.CheckUnique(0, false);
            if (!unique)
            {
                msg = this.MainTable.ErrDescription;
            }

            return unique;
        }

        /// <summary>
        /// Loads every deletion task with its steps; returns null when the list cannot be read.
        /// </summary>
        public ESDelTasks GetAll()
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.DelData);

            if (!this.GetList(true))
            {
                return null;
            }

            ESDelTask x = null;
            ESDelTasks xs = new ESDelTasks();
            for (int r = 0; r < this.MainTable.RecordNum; r++)
            {
                x = GetBO_(r);
                // The collection is keyed by both name and id.
                xs.Add(x.Name, x, x.Id);
            }

            return xs;
        }

        /// <summary>
        /// Finds the deletion task whose name matches the pattern for rtId in two queries. The
        /// first reads only TaskId, and the second loads that task with its steps. Any failure sets
        /// the error and returns null.
        /// </summary>
        public ESDelTask GetOneTmpDesign(string rtId)
        {
            try
            {
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("TaskName", "tmp_dgn_deltask_" + rtId + "(%", "like");
                this.MainTable.SetFilter("TaskType", CESEnum_AutoTaskType.DelData);

                if (!this.MainTable.GetOne("TaskId", false))
                {
                    ThrowError(this.MainTable.ErrInfo);
                }

                int taskId = this.MainTable.GetFldValue<int>("TaskId", 0);

                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("TaskId", taskId);
                bool ret = this.GetOne(false);
                if (!ret)
                {
                    ThrowError(this.ErrInfo);
                }

                ESDelTask obj = GetBO_(0);
                return obj;
            }
            catch (Exception ex)
            {
                this.SetErr(ex);
                return null;
            }
        }
    }
}
