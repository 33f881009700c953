/*
 * Stores and runs resave tasks, where each task is an ordered list of steps that each pick a rule
 * and may carry a condition. A task is written to the base task table and to an ES_ResaveStep
 * child table keyed by TaskId and StepNo. It is read back by matching loaded child rows to the
 * task Id. Save parses each conditional step into a condition spec, writes the task, and passes
 * the rules' referenced tables and fields to dataRefRepo, all in one transaction. Delete and chs
 * remove tasks or steps. GetResaveRcIds turns the steps into report ids. Every public method works
 * on the shared MainTable and sub-table buffers, so each one resets values or filters before it
 * uses them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ObraVan;

public class ESResaveTask : ESAutoTask 
{
    /// <summary>
    /// Order matters: WriteTask numbers StepNo from the list position, so reordering this list
    /// renumbers the steps when the task is saved.
    /// </summary>
    private List<CESType_ResaveStep> _steps = new List<CESType_ResaveStep>();
    /// <summary>
    /// 复检步骤
    /// </summary>
    public List<CESType_ResaveStep> Steps { get { return _steps; } }

    public int StepCount { get { return _steps.Count; } }

    /// <summary>
    /// 获取第i个复检步骤
    /// </summary>
    /// <param name="i">步骤的index，非序号！！！！！！！！</param>
    public CESType_ResaveStep Step(int i)
    {
        // Any index at or past Count gives null instead of throwing.
        if (_steps.Count > i)
        {
            return _steps[i];
        }
        else
        {
            return null;
        }
    }
    public ESResaveTask() 
        : base()
    {
        // Fixing the type here is what lets the repo's TaskType filters (GetAll, chs,
        // GetOneTmpDesign) find these tasks.
        TaskType = CESEnum_AutoTaskType.Resave;
    }
}

/// <summary>
/// ESResaveTask的容器
/// </summary>
public class ESResaveTasks : BOList<ESResaveTask>
{

}


/*
设计考虑
这个复检会导致缓存更新，最终也会像重编号那样影响手机而且影响其他环节
因此在计划任务里配置而不是在规则运行时那里配置。另外和精细度评估的配置分隔开。
这样更有利于控制。

这玩意说白了还是一种任务。注意不是规则类型!
*/

/// <summary>
/// 依据条件的复检任务的存取
/// </summary>
public class ESResaveTaskRepo : ESAutoTaskRepo
{
    /// <summary>
    /// Every connect and join override below points this helper at the same accessor, so the calls
    /// made on it in Delete and Save run inside this repo's transaction.
    /// </summary>
    cl dataRefRepo = new cl();

    #region overrides
    /// <summary>
    /// Declared with new rather than override, so the join only happens when the call is made
    /// through an ESResaveTaskRepo reference. The helper joins m_oDba only after the base has set
    /// it up.
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        dataRefRepo.JoinTrans(m_oDba);
    }
    public new void Connect(IDBAccessor dba)
    {
        base.Connect(dba);
        dataRefRepo.JoinTrans(m_oDba);
    }
    public new void ConnectLocal(string key = "", string fileName = "")
    {
        base.ConnectLocal(key, fileName);
        dataRefRepo.JoinTrans(m_oDba);
    }
    public new void JoinTrans(IDBAccessor dba)
    {
        base.JoinTrans(dba);
        dataRefRepo.JoinTrans(m_oDba);
    }
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        // Unlike the other overloads, the helper joins the given operator directly instead of
        // m_oDba.
        dataRefRepo.JoinTrans(x);
    }
    /// <summary>
    /// Registers ES_ResaveStep as a one-to-many child table keyed by TaskId and StepNo, saved with
    /// add/update. It sets RtId to 20 characters and CondExp and CondSpec to 1500 each. It adds a
    /// foreign key on TaskId that is set to cascade on delete.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();

        //子表
        AddSubTable("ES_ResaveStep", "", "", "", true, BOSet.Enum_SaveAction.add_upd,
            BOSet.Enum_RelaType.One2Many, "", "TaskId,StepNo");
        AddFldInSub("ES_ResaveStep", "TaskId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ResaveStep", "StepNo", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ResaveStep", "RtId", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ResaveStep", "HasCond", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ResaveStep", "CondExp", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ResaveStep", "CondSpec", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
            1500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        //外键
        AddFk("ES_ResaveStep", "TaskId", "TaskId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

    protected override void GetBO_()
    {
        base.GetBO_();
    }

    protected override void SetBO_()
    {
        base.SetBO_();
    }

    #endregion

    /// <summary>
    /// Fills the base task fields from main-table row p, then scans every loaded child row and
    /// keeps those whose TaskId equals the task Id, in loaded order. For example, with child rows
    /// (3,1), (5,1), (3,2), task 3 gets two steps.
    /// </summary>
    private ESResaveTask ReadTask(int p = 0)
    {
        ESResaveTask c = new ESResaveTask();
        // _GetBO0 takes a ref ESAutoTask, so a base-typed local is needed. It refers to the same
        // object as c, so c receives the values.
        ESAutoTask baseTask = c;
        _GetBO0(ref baseTask, p);

        BOTable t = null;
        t = SubTable("ES_ResaveStep");
        CESType_ResaveStep st = null;
        for (int i = 0; i < t.RecordNum; i++)
        {
            if (c.Id == t.GetFldValue<int>("TaskId", i))
            {
                st = ReadStep(i);
                c.Steps.Add(st);
            }
        }

        return c;
    }

    private CESType_ResaveStep ReadStep(int r)
    {
        BOTable t = SubTable("ES_ResaveStep");
        CESType_ResaveStep c = null;
        c = new CESType_ResaveStep();
        // The TaskId column goes into chm. A nonzero HasCond column reads as true.
        c.chm = t.GetFldValue<int>("TaskId", r);
        c.StepNo = t.GetFldValue<int>("StepNo", r);
        c.RtId = t.GetFldValue<string>("RtId", r);
        c.HasCond = t.GetFldValue<int>("HasCond", r) != 0;
        c.CondExp = t.GetFldValue<string>("CondExp", r);
        c.CondSpec = t.GetFldValue<string>("CondSpec", r);

        return c;
    }

    /// <summary>
    /// Builds the buffer that Add or Update will write. Child rows are indexed by list position,
    /// with TaskId written as both the current and the original Id.
    /// </summary>
    private void WriteTask(ref ESResaveTask x)
    {
        // Clearing first keeps rows left from an earlier read out of this write.
        ClearValues();

        ESAutoTask baseTask = x;
        _SetBO0(ref baseTask);
        BOTable t = SubTable("ES_ResaveStep");
        CESType_ResaveStep step = null;
        for (int i = 0; i < x.Steps.Count; i++)
        {
            step = x.Steps[i];
            t.SetFldValue("TaskId", x.Id, x.Id_0, i);
            // StepNo is always position plus one, whatever the step held, so three steps are
            // stored as 1, 2, 3.
            t.SetFldValue("StepNo", i + 1, i, false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("RtId", step.RtId, i, false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("HasCond", step.HasCond ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("CondExp", step.CondExp, i, false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("CondSpec", step.CondSpec, i, false, null, Enum_FldValueState.normal, true, false, true);
        }
    }


    #region 删除复检任务
    /// <summary>
    /// 返回删除成功或不成功。
    /// </summary>
    public bool Delete(int id)
    {
        // bTrans records whether BeginTrans opened the transaction here. EndTrans in finally runs
        // on every exit, including the early false returns.
        bool bTrans = false;
        try
        {
            ClearFilter();
            BeginTrans(ref bTrans);

            bic(id);

            //主表
            MainTable.SetFilter("TaskId", id);
            // The bool argument selects the base Delete(bool) overload, not this method, and
            // removes the filtered main row.
            if (!Delete(true))
            {
                return false;
            }
            //引用
            dataRefRepo.JoinTrans(m_oDba);
            dataRefRepo.cbk(Enum_DataRef_RefType.eRefInResaveTask, "", "", "", "", "", id.ToString());

            LogAction(86702, GetErrMsg(86703, id.ToString()), CESEnum_AppNo.AdminConsole
                , CESEnum_LogType.UserOperation, "");
            return CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            SetErr(86704, CESEnum_ErrType.System, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// 清理某规则有关的复检配置
    /// </summary>
    /// <param name="rtId">规则Id</param>
    /// <returns></returns>
    internal bool chs(string rtId)
    {
        // Selects resave tasks that have a step whose RtId matches the rule.
        ClearValuesAndFilter();

        //条件：该规则有关的复检任务
        MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.Resave);
        BOTable t = SubTable("ES_ResaveStep");
        t.SetFilter("RtId", rtId);
        if (!GetList(false))
        {
            return false;
        }

        if (MainTable.RecordNum == 0) //没有匹配的时候，不要删除了
        {
            return true;
        }


        ESResaveTask x = null;
        ESResaveTasks xs = new ESResaveTasks();
        string upd_xs = "";

        // All matches are read into xs before any deletion, because Delete(id) resets the filters
        // and buffers that ReadTask reads from.
        for (int r = 0; r < MainTable.RecordNum; r++)
        {
            x = ReadTask(r);
            xs.Add(x.Name, x, x.Id);
        }

        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);
            for (int i = 0; i < xs.Count; i++)
            {
                x = xs.Item(i);

                // Delete(id) opens its own BeginTrans/EndTrans pair while this transaction is
                // open.
                if (x.Steps.Count == 1)
                { //只有一条规则的复检配置，直接删除整个任务
                    if (!Delete(x.Id))
                    {
                        return false;
                    }
                }
                else
                {
                    // Collects the Ids of tasks that keep other steps. For example, tasks 4 (one
                    // step) and 9 (two steps) give: task 4 deleted, upd_xs becomes "9".
                    Pubfunc.f_appItemToList(x.Id.ToString(), ref upd_xs, ",", false);
                }
            }
            if (upd_xs != "")
            {
                t.ClearFilter();
                t.SetFilter("RtId", rtId);
                // Removes only the rows that match both this rule and the collected task Ids, in
                // one delete.
                t.SetFilterIn("TaskId", upd_xs, false);
                if (!t.Delete(true))
                {
                    // ThrowError leaves the try; whichever catch handles it records the error and
                    // returns false.
                    ThrowError(t.ErrInfo);
                }
            }
            return CommitTrans(ref bTrans);
        }
        catch (ESCustomedException cx)
        {
            SetErr(cx);
            return false;
        }
        catch (System.Exception ex)
        {
            SetErr(86704, CESEnum_ErrType.System, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    #endregion

    #region 保存
    /// <summary>
    /// 保存
    /// </summary>
    public bool Save(ref ESResaveTask x)
    {
        bool bTrans = false;
        try
        {
            ESType_RuleRelation rltRuleRela = null; //为了校验时提高效率
            // One relation per RtId, so conditional steps that share a rule merge their referenced
            // tables and fields. For example, steps A(cond), A(cond), B(no cond) build one
            // relation for A.
            Dictionary<string, ESType_RuleRelation> dict_rltRuleRela = new Dictionary<string, ESType_RuleRelation>();
            CESType_ResaveStep t =null;
            for (int i = 0; i < x.Steps.Count; i++)
            {
                t = x.Steps[i];
                if (t.HasCond) //如果有条件，那么解析得到真正的条件式
                {
                    if(dict_rltRuleRela.ContainsKey(t.RtId))
                    {
                        rltRuleRela = dict_rltRuleRela[t.RtId];
                    }
                    else
                    {
                        rltRuleRela = new ESType_RuleRelation();
                        dict_rltRuleRela.Add(t.RtId, rltRuleRela);
                    }
                    // Parsing runs before the transaction starts; a parse failure throws and ends
                    // in the catch with nothing written.
                    ParseStepCond(ref t, ref rltRuleRela);
                }
                else
                {
                    t.CondExp = "";
                    t.CondSpec = ""; //没条件
                }
            }

            // Taken before WriteTask so that the choice between Add and Update, and between the
            // log codes, reflects the state before the write.
            bool isInsert = !x.ExistsInDB;
            WriteTask(ref x);

            bool bl = false;
            BeginTrans(ref bTrans);
            if (isInsert)
            {
                bl = Add(true);
            }
            else
            {
                bl = Update(true);
            }
            if (!bl)
            {
                return false;
            }

            bib(x);

            //跟踪引用
            for (int i = 0; i < x.Steps.Count; i++)
            {
                t = x.Steps[i];
                // The helper is called once per conditional step. In the A, A, B example it is
                // called twice for A with the same merged relation.
                if (t.HasCond && dict_rltRuleRela.ContainsKey(t.RtId))
                {
                    rltRuleRela = dict_rltRuleRela[t.RtId];
                    //复检条件表达式里引用的业务数据表格和表格字段
                    if (!dataRefRepo.cbk(Enum_DataRef_RefType.eRefInResaveTask, t.RtId
                        , rltRuleRela.RelaRtts, rltRuleRela.RelaRtfs, rltRuleRela.RelaDataTables, rltRuleRela.RelaDataFields
                        , x.Id.ToString()))
                    {
                        ThrowError(dataRefRepo.ErrInfo);
                    }
                }
            }
            LogAction(isInsert ? 86705 : 86706, GetErrMsg(isInsert ? 86707 : 86708, x.Name)
                , (CESEnum_AppNo)st.loginInfo.appNo, CESEnum_LogType.UserOperation, "");

            return CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            SetErr(86709, CESEnum_ErrType.System, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// 增加修改或插入前，提交的复检步骤的处理
    /// </summary>
    /// <param name="c">复检步骤</param>
    /// <param name="rltRuleRela">合并得到的关联信息</param>
    /// <param name="LocToSrv_Td">表格名称替换</param>
    /// <param name="LocToSrv_Base">基础表格名称替换</param>
    private void ParseStepCond(ref CESType_ResaveStep c, ref ESType_RuleRelation rltRuleRela, string LocToSrv_Td = "", string LocToSrv_Base = "")
    {
        // Returns early with the spec cleared, as Save does for unconditional steps.
        if (!c.HasCond)
        {
            c.CondSpec = "";
            return; //没有条件，直接成功返回
        }
        //规则判断，并且获取必要的关联的规则、表格
        cRuleSelectRcId rs = new cRuleSelectRcId();
        rs.RtId = c.RtId;
        rs.FilterCond = c.CondExp;

        // An empty spec is treated as failure and rethrown with the rule object's error.
        string condspec = rs.awh(m_oConnState, LocToSrv_Td, LocToSrv_Base);
        if(string.IsNullOrEmpty(condspec))
        {
            ThrowError(rs.ErrInfo);
        }
        c.CondSpec = condspec;
        // The spec is computed with the replacement names passed in; CondExp itself is rewritten
        // only when at least one name is given.
        if(!string.IsNullOrEmpty(LocToSrv_Td) || !string.IsNullOrEmpty(LocToSrv_Base))
        {
            c.CondExp = RulePubFunc.ReplaceNameInExpr(c.CondExp, LocToSrv_Td, LocToSrv_Base);
        }

        // Merges into the caller's accumulator instead of replacing it, which is how Save combines
        // steps of the same rule.
        Pubfunc.f_mergeSet(rs.Rela.RelaDataTables, ref rltRuleRela.RelaDataTables);
        Pubfunc.f_mergeSet(rs.Rela.RelaDataFields, ref rltRuleRela.RelaDataFields);
        Pubfunc.f_mergeSet(rs.Rela.RelaRtts, ref rltRuleRela.RelaRtts);
        Pubfunc.f_mergeSet(rs.Rela.RelaRtfs, ref rltRuleRela.RelaRtfs);
    }
    /// <summary>
    /// 重新生成有条件的复检步骤的条件说明，一般用于表格名称替换后
    /// </summary>
    /// <param name="rtIds">规则Id，逗号分隔</param>
    /// <param name="ids">任务Id，逗号分隔，和rtIds一一对应</param>
    internal bool chu(string rtIds, string ids,
        string LocToSrv_Td = "", string LocToSrv_Base = "")
    {
        // Pairs the k-th rule with the k-th task Id, e.g. "R1,R2" with "7,8" reloads rows (R1,7)
        // then (R2,8). A shorter or non-numeric id list throws and returns false.
        bool bTrans = false;
        try
        {
            BOTable t = SubTable("ES_ResaveStep");
            // Set once and kept for all passes, so only conditional steps are reloaded.
            t.SetFilter("HasCond", 1);

            string[] ss1 = rtIds.Split(',');
            string[] ss2 = ids.Split(',');
            BeginTrans(ref bTrans);
            CESType_ResaveStep step = null;
            ESType_RuleRelation rltRuleRela = null;
            for (int k = 0; k < ss1.Length; k++)
            {
                t.SetFilter("RtId", ss1[k]);
                t.SetFilter("TaskId", int.Parse(ss2[k]));
                GetSubTableByFilter(t.TableName); //执行查询后，SubTable("ES_ResaveStep")的数据被重置了，即重新填入了。
                                                               //子表的值将会被清空。
                if (t.RecordNum == 0)
                {
                    continue;
                }

                for (int i = 0; i < t.RecordNum; i++)
                {
                    step = ReadStep(i);
                    // A fresh relation per step; the merged references are not kept here, only the
                    // rewritten expression and spec.
                    rltRuleRela = new ESType_RuleRelation();
                    ParseStepCond(ref step, ref rltRuleRela, LocToSrv_Td, LocToSrv_Base);

                    t.SetFldValue("CondExp", step.CondExp, i, false, null, Enum_FldValueState.normal, true, false, true);
                    t.SetFldValue("CondSpec", step.CondSpec, i, false, null, Enum_FldValueState.normal, true, false, true);

                }
                // Writes back only the two recomputed columns of the reloaded rows.
                t.Update2DB(-1, "", "CondExp,CondSpec");
            }
            return CommitTrans(ref bTrans);
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESResaveTaskRepo.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    #endregion

    #region 执行
    /// <summary>
    /// 获取单个复检任务要复检的报告
    /// </summary>
    /// <param name="id">taskId</param>
    /// <param name="rcIds">RcId1,RcId2,RcId3......</param>
    /// <returns></returns>
    public bool GetResaveRcIds(int id, ref ESResaveTask task, ref string rcIds)
    {
        // Returns false only when the task is not found or a query throws. A task with no steps
        // returns true with task null and rcIds empty.
        ClearErr();
        rcIds = "";
        task = null;

        ESResaveTask plan = GetOne(id);
        if (plan == null)
        {
            return false;
        }
        if (plan.Steps.Count == 0)
        {
            return true;
        }
        task = plan;
        try
        {
            foreach (CESType_ResaveStep rs in plan.Steps)
            {
                // A conditional step queries with its stored spec; an unconditional one passes an
                // empty condition and so gets every report of its rule.
                Pubfunc.f_appItemToList(QueryRcIds(rs.RtId, rs.HasCond ? rs.CondSpec : "", plan.Name), ref rcIds, ",", false);
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESResaveTaskRepo.Execute: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// 刷新任务调度
    /// </summary>
    /// <param name="plan"></param>
    /// <returns></returns>
    public bool RefreshSche(ESResaveTask plan)
    {
        try
        {
            // If GetNextTime(lastTime) gives 09:00 and it is now 10:30, the next time is
            // recomputed from 10:30 so a missed run is not scheduled in the past.
            bic(plan.Id);
            DateTime lastTime = GetLastPTime(plan.Id);
            DateTime next = plan.Schedule.GetNextTime(lastTime);
            if (next < DateTime.Now)
            { //如果已经错过了下一次的执行时间，那么从现在开始算
                next = plan.Schedule.GetNextTime(DateTime.Now);
            }
            return NewSche(plan.Id, next);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// 查询单个复检步骤命中的报告
    /// </summary>
    /// <returns></returns>
    private string QueryRcIds(string rtId, string cond, string name)
    {
        // Without a condition it selects every rcId of the rule from ES_RepCase. With one, the
        // rule turns the spec into SQL with its parameters inlined for the current DBMS. That SQL
        // is then restricted to the rule and wrapped as a subquery.
        cRuleAgent ru = new cRuleAgent();
        ru.Connect(m_oConnState);
        ru.InitForApp(rtId, 0, "", "", "", null, null, true);

        string condSql = "";
        cESParams sqlParams_cond = new cESParams();
        if (!string.IsNullOrEmpty(cond))
        {
            ru.aip(cond, ref condSql, ref sqlParams_cond, false, false, true, null, Enum_RuleType.eRuleQry);
            condSql = SqlHelper.MakeSql(condSql, sqlParams_cond, m_oConnState.dbmsType, "");
        }

        // Doubling single quotes keeps the rule Id a valid SQL string literal; null becomes empty.
        string safeRtId = (rtId ?? "").Replace("'", "''");
        string sql = "";
        if (string.IsNullOrEmpty(condSql))
        {
            sql = "select rcId from ES_RepCase where rtId='" + safeRtId + "'";
        }
        else
        {
            condSql += " and t_sysVar_Case.rtId='" + safeRtId + "'";
            sql = string.Format(
            "select a.ExcelServerRcId as rcId from ({0}) a"
            , condSql);
        }

        IESRecordset rs = null;
        rs = m_oDba.ExecQuery(sql, null);
        if (rs.eof)
        {
            return ""; //没有记录
        }

        System.Text.StringBuilder r = new StringBuilder();
        while (!rs.eof)
        {
            r.Append(rs.get_fieldsText("rcId")).Append(",");
            rs.MoveNext();
        }
        rs.Dispose();

        // Rows 11 and 12 build "11,12," and the trailing comma is cut to give "11,12".
        if (r.Length > 0)
        {
            return r.ToString(0, r.Length - 1);
        }
        else
        {
            return "";
        }
    }
    #endregion

    #region 信息
    /// <summary>
    /// 唯一性检查，交给底层表格做
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool CheckUnique(ESResaveTask x, ref string msg)
    {
        // Loads Id, name and type with their original values into an empty buffer and lets the
        // table's own uniqueness check decide. msg is only set on failure.
        ClearValues();
        MainTable.SetFldValue("TaskId", x.Id, (object)x.Id_0);
        MainTable.SetFldValue("TaskName", x.Name, x.Name_0);
        MainTable.SetFldValue("TaskType", (int)x.TaskType, (int)x.TaskType);

        bool rslt = MainTable.CheckUnique();
        if (!rslt)
        {
            msg = MainTable.ErrDescription;
        }
        return rslt;
    }


    /// <summary>
    /// 按任务Id获取复检任务
    /// </summary>
    /// <param name="taskId"></param>
    /// <returns></returns>
    public ESResaveTask GetOne(int taskId)
    {
        // Filters on TaskId only, then reads the first loaded row with its steps; null if the
        // query fails.
        ClearValuesAndFilter();
        MainTable.SetFilter("TaskId", taskId);
        if (!GetOne(false))
        {
            return null;
        }
        return ReadTask(0);
    }

    /// <summary>
    /// 按任务名称获取复检任务
    /// </summary>
    /// <param name="taskname"></param>
    /// <returns></returns>
    public ESResaveTask GetOne(string taskname)
    {
        // Filters on TaskName only, not on TaskType.
        ClearValuesAndFilter();
        MainTable.SetFilter("TaskName", taskname);
        if (!GetOne(false))
        {
            return null;
        }
        return ReadTask(0);
    }

    /// <summary>
    /// 获取全部的任务
    /// </summary>
    /// <returns></returns>
    public ESResaveTasks GetAll()
    {
        // Null means the query failed; an empty collection means no resave tasks. Tasks are keyed
        // by name and Id.
        ClearValuesAndFilter();
        MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.Resave);
        if(!GetList(true))
        {
            return null;
        }

        ESResaveTask t = null;
        ESResaveTasks ts = new ESResaveTasks();
        for (int i =0; i < MainTable.RecordNum; i++)
        {
            t = ReadTask(i);
            ts.Add(t.Name, t, t.Id);
        }
        return ts;
    }

    /// <summary>
    ///  试验功能：获取问题诊断用的临时复检任务
    /// </summary>
    /// <param name="rtId"></param>
    /// <returns></returns>
    public ESResaveTask GetOneTmpDesign(string rtId)
    {
        try
        {
            ClearValuesAndFilter();
            // Matches names that begin with tmp_dgn_resavetask_, then the rule Id, then "(". The
            // first query fetches only TaskId.
            MainTable.SetFilter("TaskName", "tmp_dgn_resavetask_"+rtId+"(%", "like");
            MainTable.SetFilter("TaskType", CESEnum_AutoTaskType.Resave);
            if(!MainTable.GetOne("TaskId", false))
            {
                ThrowError(MainTable.ErrInfo);
            }
            int taskId = MainTable.GetFldValue<int>("TaskId", 0);


            // Reloads by Id so that the full task and its step rows are read. Any failure along
            // the way returns null with the error set.
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskId", taskId);
            bool bl = GetOne(false);
            if(!bl)
            {
                ThrowError(ErrInfo);
            }

            ESResaveTask t = ReadTask(0);

            return t;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }
    }
    #endregion
}
