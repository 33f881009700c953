/*******自动生成。请勿修改， 数据库表ES_AutoTask****/
using System;
using System.Collections.Generic;
using System.Text;
using ObraVan;

/// <summary>
/// BRepo类 和BTable类 是仓储，封装了常规的增删改查。
/// BRepo类继承于BOSet。BOSet类 是 一个对象的操作集合。
/// 自动任务时间表
/// </summary>
public partial class ESAutoTaskRepo : BOSet
{

    /// <summary>
    /// Init_ runs in the constructor so the main and sub table layouts exist before any filter,
    /// read or save on this instance.
    /// </summary>
    public ESAutoTaskRepo()
    {
        Init_();
    }


    /// <summary>
    /// Declares ES_AutoTask as the main table keyed by TaskId, with each column's type and size,
    /// and an alternate key on TaskName plus TaskType. It also declares ES_TaskSche as a
    /// one-to-many sub table whose rows are the task's planned runs. The column names given here
    /// are the ones the GetFldValue, SetFldValue and SetFilter calls below refer to.
    /// </summary>
    protected override void Init_()
    {
        // 主表

        //1 主表名 2服务器 3数据库 4视图（null则等于 设置的主表名） 5主表关键字段
        this.SetMainTable("ES_AutoTask", "", "",	"",		"TaskId", "");
        // 2主表字段
        //1 字段名
        //2 数据类型
        //3 显示名
        //6 是否主键
        this.AddFldInMain("TaskId", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none );
        this.AddFldInMain("TaskName", ESDataTypes.ES_STRING, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none );
        this.AddFldInMain("TaskDesc", ESDataTypes.ES_STRING, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none );
        this.AddFldInMain("TaskType", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("CTime", ESDataTypes.ES_DATE, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("SchType", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("Cycle", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("CycleNum", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        // Wk is the string that _GetSche loads into Schedule.Wks, limited to 7 characters.
        this.AddFldInMain("Wk", ESDataTypes.ES_STRING, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 7, false, CESEnum_SysId.none );
        this.AddFldInMain("Md", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("Tod", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("StartTime", ESDataTypes.ES_DATE, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("EndTime", ESDataTypes.ES_DATE, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("IntervalUnit", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("HInterval", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("SchDesc", ESDataTypes.ES_STRING, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none );
        // Months is kept as a string of up to 50 characters and maps to Schedule.Months.
        this.AddFldInMain("Months", ESDataTypes.ES_STRING, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none );
        this.AddFldInMain("Enable", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("BaseTime", ESDataTypes.ES_DATE, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("CustomUnit", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );
        this.AddFldInMain("CustomInterval", ESDataTypes.ES_INT, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none );

        // 唯一索引
        MainTable.AddAk("TaskName,TaskType");


        // 设置子表 及其字段
        //设置子表，及连接字段
        //1 子表名
        //2服务器
        //3数据库
        //4视图 （ null 则 用 原表名ESSystem.dbo.Users）
        //5 保存操作的保存 scope_identity
        //6 操作关系-One2Many
        //7 数据源-SyncSvrk
        this.AddSubTable("ES_TaskSche", "", "", "", false,  BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem", "");
        //子表的关系型字段
        //1 表名
        //2 字段名
        //3 数据类型
        //4 备注
        //5 表单标题
        //6 字段大小 0表示不定义
        //7 键值
        //8 安全等级
        //9 安全类
        //10 sql类型
        //11 是否改变为相关表的名字
        AddFldInSub("ES_TaskSche", "SchNo", ESDataTypes.ES_INT, "", "", 0, true);
        // TaskId in ES_TaskSche is the column that links a plan to its task. UpdateSche,
        // ClearTaskSche and DeleteOutDated filter plans by it together with Db and State.
        AddFldInSub("ES_TaskSche", "TaskId", ESDataTypes.ES_INT);
        AddFldInSub("ES_TaskSche", "PTime", ESDataTypes.ES_DATE);
        AddFldInSub("ES_TaskSche", "ETime", ESDataTypes.ES_DATE);
        AddFldInSub("ES_TaskSche", "State", ESDataTypes.ES_INT);
        AddFldInSub("ES_TaskSche", "Msg", ESDataTypes.ES_STRING, "", "", 1000);
        // Db records the database name of the connection that made the plan (UpdateSche, NewSche).
        // _GetTaskSql matches it against each application's Db to pair a plan with that database's
        // ES_AutoTask row.
        AddFldInSub("ES_TaskSche", "Db", ESDataTypes.ES_STRING, "", "", 256);
    

        this.AddFk("ES_TaskSche", "TaskId", "TaskId",Enum_DelAction.none);
    }

    /// <summary>
    /// Not supported, so the base class's generic load path can't be used with this repository.
    /// Reads go through GetOne(int), GetSche and GetAll, which call _GetBO0 or _GetSche with an
    /// explicit row index.
    /// </summary>
    protected override void GetBO_()
    {
        throw (new NotSupportedException());
    }

    /// <summary>
    /// The same holds for writes: Save fills the fields with _SetBO0 and then calls Add or Update
    /// itself.
    /// </summary>
    protected override void SetBO_()
    {
        throw (new NotSupportedException());
    }



    /// <summary>
    /// Copies the given row of the loaded main table into x and marks it as stored, so a later Save
    /// takes the Update branch. Id and Name are copied into Id_0 and Name_0 as the original values
    /// that _SetBO0 passes to SetFldValue beside the current ones. The schedule is filled in place
    /// through x.Schedule, so that object must already exist, because _GetSche only sets its
    /// properties.
    /// </summary>
    protected void _GetBO0(ref ESAutoTask x,int index = 0)
    {
        x.ExistsInDB = true;

        // 主键
        x.Id = this.MainTable.GetFldValue<int>("TaskId", index);
        x.Id_0 = x.Id;

        x.Name = this.MainTable.GetFldValue<String>("TaskName", index);
        x.Name_0 = x.Name;

        x.Description = this.MainTable.GetFldValue<String>("TaskDesc", index);
        x.TaskType = (CESEnum_AutoTaskType)this.MainTable.GetFldValue<int>("TaskType", index);

        x.CreTime = this.MainTable.GetFldValue<DateTime>("CTime", index);
        // Any non-zero SchType or Enable counts as true: 0 gives false, while 1 or 2 give true.
        // _SetBO0 writes back only 1 or 0.
        x.HasSche =  this.MainTable.GetFldValue<int>("SchType", index) == 0 ? false : true;
        x.Enable = this.MainTable.GetFldValue<int>("Enable", index) == 0 ? false : true;

        ESSchedule sche = x.Schedule;
        _GetSche(ref sche,index);
    }

    /// <summary>
    /// Reads the schedule columns of row r. SchDesc is not read back, because _SetBO0 writes it
    /// from Schedule.Description() and so derives it again on each save.
    /// </summary>
    private void _GetSche( ref ESSchedule sche ,int r=0)
    {
        sche.Cycle = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("Cycle", r);
        sche.CycleNum = MainTable.GetFldValue<int>("CycleNum", r);
        sche.Wks = MainTable.GetFldValue<String>("Wk", r);
        sche.MonthDay = MainTable.GetFldValue<int>("Md", r);
        sche.TimesOneDay = MainTable.GetFldValue<int>("Tod", r);
        sche.StartTime = MainTable.GetFldValue<DateTime>("StartTime", r);
        sche.EndTime = MainTable.GetFldValue<DateTime>("EndTime", r);
        sche.ValUnit = MainTable.GetFldValue<int>("IntervalUnit", r);
        sche.Interval = MainTable.GetFldValue<int>("HInterval", r);
        sche.Months = MainTable.GetFldValue<String>("Months", r);

        sche.BaseTime = MainTable.GetFldValue<DateTime>("BaseTime", r);
        sche.CustomUnit = MainTable.GetFldValue<int>("CustomUnit", r);
        sche.CustomInterval = MainTable.GetFldValue<int>("CustomInterval", r);
    }



    /// <summary>
    /// Fills row 0 of the main table from x for Save. Values are cleared first so that values from
    /// an earlier load or save don't remain in the row.
    /// </summary>
    protected void _SetBO0(ref ESAutoTask x)
    {
        // 主键
        if (x.ExistsInDB == false && x.Id == 0 )
        {
            // Only a new task with Id 0 draws a number from the SysIdAutoTaskId counter. A new
            // task that already carries an Id keeps it, and a stored task is not renumbered here.
            // The Id is written into x, so the caller sees it even if the save later fails.
            x.Id = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdAutoTaskId , 1);
        }

        //填充主表字段的值
        this.ClearValues();
        int idx = 0;
        // The second value is the original key read by _GetBO0. For a new task, Id_0 is whatever x
        // already held, since _GetBO0 has not run on it.
        this.MainTable.SetFldValue("TaskId", x.Id, x.Id_0, idx);
        this.MainTable.SetFldValue("TaskName", x.Name, x.Name_0, idx);

        this.MainTable.SetFldValue("TaskDesc", x.Description, idx);
        this.MainTable.SetFldValue("TaskType", (int)x.TaskType, idx);
        this.MainTable.SetFldValue("Enable", x.Enable ? 1 : 0, idx);
        if ( ! x.ExistsInDB )
        {
            // CTime is set to the current time only for a task not yet in the database; on an
            // update no CTime value is set here.
            this.MainTable.SetFldValueCurrentTime("CTime", idx);
                
        }
        this.MainTable.SetFldValue("SchType", x.HasSche ? 1 : 0, idx);
        this.MainTable.SetFldValue("Cycle", (int)x.Schedule.Cycle, idx);
        this.MainTable.SetFldValue("CycleNum", x.Schedule.CycleNum, idx);
        this.MainTable.SetFldValue("Wk", x.Schedule.Wks, idx);
        this.MainTable.SetFldValue("Md", x.Schedule.MonthDay, idx);
        this.MainTable.SetFldValue("Tod", x.Schedule.TimesOneDay, idx);
        this.MainTable.SetFldValue("StartTime", x.Schedule.StartTime, idx);
        this.MainTable.SetFldValue("EndTime", x.Schedule.EndTime, idx);
        this.MainTable.SetFldValue("IntervalUnit", x.Schedule.ValUnit, idx);
        this.MainTable.SetFldValue("HInterval", x.Schedule.Interval, idx);
        this.MainTable.SetFldValue("SchDesc", x.Schedule.Description(), idx);
        this.MainTable.SetFldValue("Months", x.Schedule.Months, idx);

        this.MainTable.SetFldValue("BaseTime", x.Schedule.BaseTime, idx);
        this.MainTable.SetFldValue("CustomInterval", x.Schedule.CustomInterval, idx);
        this.MainTable.SetFldValue("CustomUnit", x.Schedule.CustomUnit, idx);
    }

    /// <summary>
    /// Loads only the schedule part of one task. It returns null both when GetOne() returns false
    /// and when an exception is caught; in the second case the error is recorded through SetErr.
    /// </summary>
    public ESSchedule GetSche(int taskId)
    {
        try
        {
            ESSchedule sche = new ESSchedule();
            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("TaskId", taskId);
            if (this.GetOne() == false)
            {
                return null;
            }

            // Set from the number of rows the filter loaded; _GetSche then reads row 0.
            sche.ExistsInDB = this.MainTable.RecordNum == 0 ? false : true;
            _GetSche(ref sche);
            return sche;
        }
        catch (Exception err)
        {
            this.SetErr("Error in ESAutoTask.GetSche: " + err.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }


    /// <summary>
    /// Does the same lookup as GetSche but fills a whole ESAutoTask through _GetBO0 from row 0. A
    /// missing task and a failure both give null, and SetEnable passes the result straight to
    /// UpdateSche.
    /// </summary>
    public ESAutoTask GetOne(int taskId)
    {
        try
        {
            ESAutoTask a = new ESAutoTask();
            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("TaskId", taskId);
            if (this.GetOne() == false)
            {
                return null;
            }

            _GetBO0(ref a);
            return a;
        }
        catch (Exception err)
        {
            this.SetErr("Error in ESAutoTask.GetSche: " + err.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }


    /// <summary>
    /// 保存任务配置&调度设置.
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Save(ref ESAutoTask x,bool checkUnique = true)
    {
        // BeginTrans sets isTrans, which is passed to CommitTrans and to EndTrans in the finally
        // block. This means EndTrans runs on every return path, including the early return and the
        // catch.
        bool isTrans = false;
        try
        {
            bool isNew = x.ExistsInDB == false;
            _SetBO0(ref x);
            bool bSuccess = false;

            this.BeginTrans(ref isTrans);

            if (isNew)
            {
                // checkUnique is passed through to Add only; Update receives no such flag.
                bSuccess = this.Add(checkUnique:checkUnique);
            }
            else
            {
                bSuccess = this.Update();
            }

            // A failed Add or Update returns false without reaching CommitTrans; the finally block
            // still calls EndTrans.
            if (!bSuccess)
            {
                return false;
            }

            //更新调度时间.
            UpdateSche(x);

            // UpdateSche runs inside the same transaction and reports failure by throwing, which
            // lands in the catch. A plan that fails to save therefore returns false before this
            // commit is reached.
            bSuccess = CommitTrans(ref isTrans);
            if (bSuccess)//只有成功重新获取BO.
            {
                // RefreshExistsInDB is called only after a successful commit, so a save that
                // failed does not change x's stored state.
                x.RefreshExistsInDB();
            }
            return bSuccess;
        }
        catch (Exception err)
        {
            this.SetErr("Error in ESAutoTask.Save: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(isTrans);
        }
    }

    /// <summary>
    /// 检查下次任务执行计划.
    /// </summary>
    /// <param name="b"></param>
    internal void UpdateSche(ESAutoTask b)
    {
        // Replaces the task's pending plan. It deletes the task's NotStart rows in the
        // connection's database, then inserts one row with the next run time after now. Rows in
        // any other state stay as history. Neither HasSche nor Enable is checked here, so a plan
        // is inserted for any non-zero Id, and every failure is raised through ThrowError for the
        // caller's catch.
        bool success = false;
        // db is read before the connection state may be switched below, so the Db filter of the
        // delete and the Db column of the new row both use the connection's own database name.
        string db = this.m_oConnState.db;
        //先删除，若存在填报任务，则要等填报任务结束完毕后再删除.
        BOTable tSche = SubTable("ES_TaskSche");
        tSche.SetFilter("TaskId", b.Id);
        tSche.SetFilter("Db", db);
        tSche.SetFilter("State", (int)Enum_TaskScheState.NotStart);
        success = tSche.Delete();
        if (!success)
        {
            this.ThrowError(tSche.ErrInfo);
        }
        

        // Only the insert is skipped for Id 0; the delete above has already run with TaskId 0 in
        // its filter.
        if (b.Id == 0)
        {
            return;
        }

        // The next run is computed from the present time, not from any earlier plan, so the time
        // of a replaced plan is not carried forward.
        DateTime nextTime = b.Schedule.GetNextTime(DateTime.Now);
        CESTypeConnState state = this.m_oConnState;
        // SchNo is drawn with the connection state's db set to the sub table's Db, so the number
        // comes from that database's SysIdSchNo counter.
        if (state.db != tSche.Db)
        {
            state.db = tSche.Db;
        }
        int schNo = DBHelper.GetSysId(state, CESEnum_SysId.SysIdSchNo, 1);

        tSche.ClearValues();
        tSche.SetFldValue("SchNo", schNo);
        tSche.SetFldValue("Db", db);
        tSche.SetFldValue("TaskId", b.Id);
        tSche.SetFldValue("PTime", nextTime);

        // Only the four listed columns are given values; State, ETime and Msg are not set by this
        // insert.
        success = tSche.Add2DB(-1, "SchNo,Db,TaskId,PTime");
        if (!success)
        {
            this.ThrowError(tSche.ErrInfo);
        }
    }

    /// <summary>
    /// 清除任务计划(含暂时中断的)
    /// </summary>
    /// <param name="taskId"></param>
    internal void ClearTaskSche(int taskId)
    {
        // ClearFilter runs before and after the delete. This keeps filters from an earlier use of
        // the sub table out of this delete, and keeps these filters out of the next use. Only
        // NotStart rows in dba's database are removed; running and finished plans remain.
        bool success = false;
        BOTable tSche = SubTable("ES_TaskSche");
        tSche.ClearFilter();
        tSche.SetFilter("TaskId", taskId);
        tSche.SetFilter("Db", dba.db);
        tSche.SetFilter("State", (int)Enum_TaskScheState.NotStart);

        // Failure is raised through ThrowError, and the callers Delete, SetEnable and RefreshSche
        // each run it inside a try.
        success = tSche.Delete();
        if (!success)
        {
            this.ThrowError(tSche.ErrInfo);
        }
        tSche.ClearFilter();
    }

    /// <summary>The derived task repositories' name for ClearTaskSche: drops the task's pending plans.</summary>
    internal void bic(int taskId) => ClearTaskSche(taskId);

    /// <summary>The derived task repositories' name for UpdateSche: plans the task's next run.</summary>
    internal void bib(ESAutoTask task) => UpdateSche(task);

    /// <summary>ESSyncLdapRepo's names for ClearTaskSche and UpdateSche.</summary>
    internal void delSchedule(int taskId) => ClearTaskSche(taskId);
    internal void _saveSchedule(ESAutoTask task) => UpdateSche(task);

    /// <summary>ESBKPlanRepo's name for ClearTaskSche: drops the task's pending plans before it plans the next.</summary>
    internal void RemoveOtherSches(int taskId) => ClearTaskSche(taskId);

    /// <summary>
    /// The first step of ESQryRepo.RefreshSch: drops the task's pending plans ahead of now, so that the
    /// task keeps the one plan RefreshSch then makes; a plan that is due stays for the task duty to run.
    /// </summary>
    public bool DeleteOutDated(int taskId)
    {
        try
        {
            BOTable tSche = SubTable("ES_TaskSche");
            tSche.ClearFilter();
            tSche.SetFilter("TaskId", taskId);
            tSche.SetFilter("Db", st.db);
            tSche.SetFilter("State", (int)Enum_TaskScheState.NotStart);
            // Only plans strictly after now are deleted. With now at 10:00, a NotStart plan at
            // 10:05 is removed, while one at 09:59 or 10:00 stays.
            tSche.SetFilter("PTime", DateTime.Now, ">");
            if (!tSche.Delete())
            {
                this.ThrowError(tSche.ErrInfo);
            }
            return true;
        }
        catch (Exception err)
        {
            // Unlike ClearTaskSche, this method records the error with SetErr and returns false
            // rather than throwing.
            this.SetErr(err);
            return false;
        }
    }

    /// <summary>
    /// 删除.
    /// </summary>
    /// <param name="taskId"></param>
    /// <returns></returns>
    public bool Delete(int taskId)
    {
        bool isTrans = false;
        try
        {
            // Pending plans are removed first, inside the same transaction as the task row.
            // ClearTaskSche throws on failure, and the catch then returns false before the task
            // row is touched.
            this.ClearFilter();
            this.BeginTrans(ref isTrans);
            bool bSuccess = false;

            ClearTaskSche(taskId);


            this.MainTable.SetFilter("TaskId", taskId);
            bSuccess = this.Delete(delSub:true);

            if (!bSuccess)
            {
                // ThrowError moves control to the catch, so a failed delete returns false and
                // never reaches CommitTrans.
                ThrowError(this.MainTable.ErrInfo);
            }

            return CommitTrans(ref isTrans);
        }
        catch (Exception err)
        {
            this.SetErr("Error in ESAutoTask.Delete: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(isTrans);
        }
    }

    /// <summary>
    /// 启用/禁用.
    /// </summary>
    /// <param name="taskId"></param>
    /// <returns></returns>
    public bool SetEnable(int taskId,bool enable)
    {
        bool isTrans = false;
        try
        {
            this.ClearValuesAndFilter();

            this.BeginTrans(ref isTrans);
            bool bSuccess = false;

            // Disabling drops only the task's pending plans. Enabling loads the task and plans its
            // next run from now.
            if (! enable)
            {
                ClearTaskSche(taskId);
            }
            else
            {
                // GetOne returns null for a missing task. UpdateSche then fails when it reads
                // b.Id, and the catch returns false.
                ESAutoTask task = GetOne(taskId);
                UpdateSche(task);
            }

            // Cleared again because, in the enable path, GetOne left a TaskId filter and loaded
            // values on the main table. UpdateByFilter then writes only the Enable column to the
            // rows matching the new filter.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("TaskId", taskId);
            this.MainTable.SetFldValue("Enable", enable ? 1 : 0);
            bSuccess = this.MainTable.UpdateByFilter("Enable");

            if (!bSuccess)
            {
                ThrowError(this.MainTable.ErrInfo);
            }

            return CommitTrans(ref isTrans);
        }
        catch (Exception err)
        {
            this.SetErr("Error in ESAutoTask.SetEnable: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(isTrans);
        }
    }

    /// <summary>
    /// 获取所有的
    /// </summary>
    /// <returns></returns>
    public ESAutoTasks GetAll()
    {
        try
        {
            // Loads every row with no filter and maps each one with _GetBO0 by its index. An empty
            // table gives an empty list, while a failure records the error and gives null.
            this.ClearValuesAndFilter();
            bool bSuccess = this.MainTable.GetList();
            if (!bSuccess)
            {
                ThrowError(this.MainTable.ErrInfo);
            }

            ESAutoTasks list = new ESAutoTasks();
            for (int r = 0; r < this.MainTable.RecordNum ; r++)
            {
                ESAutoTask x = new ESAutoTask();

                //主表及子表赋值，请参考本类的函数_GetBO0
                this._GetBO0(ref x , r);

                list.Add(x);
            }

            return list;
        }
        catch (Exception err)
        {
            this.SetErr("Error in ESAutoTaskRepo.GetList:" + err.Message, CESEnum_ErrType.Customed);
            return null; ;
        }
    }


    public DateTime GetLastPTime(int tId)
    {
        try
        {
            cESParams param = new cESParams();

            param.SetInt(0, "TaskId", tId);
            param.SetInt(1, "State", (int)Enum_TaskScheState.NotStart);
            param.SetText(2, "Db", dba.db);

            // This takes the latest pending PTime for this task in the connected database. With no
            // row the current time is returned, and MinValue signals an error.
            IESRecordset rs = dba.SelectTable("ES_TaskSche", "Max(PTime)", param);
            if (dba.errNumber != 0)
            {
                this.ThrowError(dba.errNumber, dba.errDescription);
            }

            if (rs.rowCount == 0)
            {
                return DateTime.Now;
            }

            return rs.get_fieldsDate(0);
        }
        catch (Exception err)
        {
            this.SetErr(err);
            return DateTime.MinValue;
        }
     
    }

    /// <summary>
    /// Inserts one plan row at pTime without removing others, which is why RefreshSche clears
    /// first. No transaction is opened here; RefreshSche calls this inside its own. A tId of 0 is
    /// reported as success with nothing written.
    /// </summary>
    public bool NewSche(int tId, DateTime pTime)
    {
        if (tId == 0)
        {
            return true;
        }
        try
        {
            this.ClearValuesAndFilter();

            // This plan number is drawn from the SysIdSchNo counter of the ESSystem database.
            int schNo = DBHelper.GetSysId(this.st, CESEnum_SysId.SysIdSchNo, 1 , "ESSystem");

            BOTable tSche = SubTable("ES_TaskSche");
            tSche.SetFldValue("SchNo", schNo, (object)schNo);
            tSche.SetFldValue("TaskId", tId);
            tSche.SetFldValue("Db", dba.db);
            tSche.SetFldValue("pTime", pTime);
            if (!tSche.Add2DB())
            {
                ThrowError(tSche.ErrInfo);
            }

            return true;
        }
        catch (Exception err)
        {
            this.SetErr(err);
            return false;
        }
    }

    /// <summary>
    /// Builds one UNION ALL query over the plans of all databases. s1 lists tasks defined in
    /// ESSystem itself, with an empty AppName and AppId 0. Then, for each ES_Application row, an s2
    /// block joins that application's ES_AutoTask with the ESSystem plans whose db equals that
    /// database and adds the application's name and id. The same state filter follows each block.
    /// </summary>
    private string _GetTaskSql(int state)
    {
        string s1 = @"select s.TaskId,SchNo,'' as AppName,0 as AppId,t.TaskName,T.TaskType,PTime,ETime,s.State,Msg
            from ESSystem.dbo.ES_AutoTask t join ESSystem.dbo.ES_TaskSche s on t.TaskId=s.TaskId ";


        //备注：ESSystem db的别名是appid=0.
        string s2 = @"select s.TaskId,SchNo,a.AppName,a.AppId,t.TaskName,T.TaskType,PTime,ETime,s.State,Msg
            from {0}.dbo.ES_AutoTask t join ESSystem.dbo.ES_TaskSche s on t.TaskId=s.TaskId and s.db ='{0}' join ESSystem.dbo.ES_Application a on a.AppId = '{1}' ";

        string sFilter = "";
        // When state is none, no state filter is added.
        if (state != (int)CESEnum_AutoTaskState.none)
        {
            sFilter = " where s.State =" + state;
            // For Running, finished rows that have an end time are also returned, giving where
            // s.State=<Running> or (s.State=<Done> and ETime is not null).
            if (state == (int)CESEnum_AutoTaskState.Running)
            {
                sFilter += " or (s.State="+(int)Enum_TaskScheState.Done+ " and ETime is not null) ";
            }
            
        }
        string sql = @"select AppId,Db from ESSystem.dbo.ES_Application";
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(s1);
        sb.AppendLine(sFilter);

        //其他应用程序数据库.
        IESRecordset rs = this.m_oDba.ExecQuery(sql);
        // One s2 block is added per application row; with no applications the query is s1 alone.
        while (!rs.eof)
        {
            sb.AppendLine(" union all ");
            // {0} takes the application's Db both as the database prefix and for the s.db match,
            // and {1} takes its AppId.
            sb.AppendLine(string.Format(s2, rs.get_fieldsText("Db"), rs.get_fieldsInt("AppId")));
            sb.AppendLine(sFilter);

            rs.MoveNext();
        }
        rs.Dispose();

        return sb.ToString();
    }

    /// <summary>
    /// Combines three sources into one paged list. These are the auto-task plans from _GetTaskSql,
    /// app sync plans shown as TaskType AppSync, and, unless the filter asks for Running, system
    /// log rows written under one function name. The union is wrapped as q so that the type filter,
    /// the date filter and the PTime descending order apply to all parts at once.
    /// </summary>
    public List<ESTaskSche> GetTaskScheLog(int pageNo, int pageSize, ref int rowCount, CESType_FilterTaskSche filter)
    {
        List<ESTaskSche> list = new List<ESTaskSche>();

        string sqlTask = this._GetTaskSql(filter.State);

        sqlTask += " union all ";
        // A sync row's task name is a localized prefix, a dash and the application name. The left
        // join keeps a sync whose DB matches no application, with a null AppName.
        sqlTask += @" select s.SyncId as TaskId,sche.SchNo,a.AppName,a.AppId,'{0}'+a.AppName as TaskName,{1} as TaskType,sche.PTime,sche.ETime,sche.State,sche.Msg";
        sqlTask += @" from ESSystem.dbo.ES_SyncSetting s inner join ESSystem.dbo.ES_SyncSche sche on s.SyncId = sche.SyncId left join ESSystem.dbo.ES_Application a on s.DB = a.Db";
        if (filter.State != (int)CESEnum_AutoTaskState.none)
        {
            sqlTask += " where sche.State =" + filter.State;

        }

        if (filter.State == (int)CESEnum_AutoTaskState.Running)
        {
            sqlTask += " or (sche.State=" + (int)Enum_TaskScheState.Done + " and sche.ETime is not null) ";
        }

        // Here {0} and {1} fill the sync block's name prefix and task type. The prefix goes
        // through EsSql.Escape because it lands inside a quoted SQL literal.
        sqlTask = string.Format(sqlTask,( EsSql.Escape( em.gcb(53150) ) + "-"), (int)CESEnum_AutoTaskType.AppSync);

        if (filter.State != (int)CESEnum_AutoTaskState.Running)
        {
            //增加系统日志.
            sqlTask += " union all ";
            // Log rows have no plan, so TaskId and SchNo are 0, OpTime serves as both PTime and
            // ETime, and State is fixed to 2, which the state summary above the other
            // GetTaskScheLog lists as success. filter.State does not narrow these rows.
            sqlTask += @" select 0 as TaskId,0 as SchNo,'' as AppName,0 as AppId,FuncName as TaskName,{0} as TaskType,OpTime as PTime,OpTime as ETime,2 as State,OpDesc as Msg";
            sqlTask += @" from ESSystem.dbo.ES_SysLog";
            sqlTask += @" where FuncName ='{1}'";

            //EsSql.Escape 需要转义.
            sqlTask = string.Format(sqlTask, ((int)CESEnum_AutoTaskType.Resave), EsSql.Escape( em.gcb(53151) ));
        }
 
        string sqlFilter = "1=1";
        if (filter.TaskType != CESEnum_AutoTaskType.none)
        {
            sqlFilter += " and TaskType = " + (int)filter.TaskType;
        }

        // A start after the end drops the end bound. For example, a start on day 12 and an end on
        // day 10 leave only PTime >= the start.
        if (filter.StartDate > filter.EndDate)
        {
            filter.EndDate = DateTime.MinValue;
        }

        if (filter.StartDate != DateTime.MinValue && filter.EndDate != DateTime.MinValue)
        {
            if (filter.StartDate <= filter.EndDate)
            {
                // The end day is taken whole: EndDate.Date plus one day minus one second is
                // 23:59:59 of that day. A range from day 10 00:00 to day 12 therefore includes all
                // of day 12.
                sqlFilter += " and PTime between '" + filter.StartDate.ToString("yyyy/MM/dd HH:mm:ss")
                    + "' and '" + filter.EndDate.Date.AddDays(1).AddSeconds(-1).ToString("yyyy/MM/dd HH:mm:ss") + "'";

            }
        }
        else if (filter.StartDate != DateTime.MinValue)
        {
            sqlFilter += (" and PTime >= '" + filter.StartDate.ToString("yyyy/MM/dd HH:mm:ss") + "'");

        }
        else if (filter.EndDate != DateTime.MinValue)
        {
            // With only an end date, the bound is EndDate plus one day, keeping EndDate's time of
            // day. An end at day 12 00:00 gives PTime < day 13 00:00.
            sqlFilter += (" and PTime < '" + filter.EndDate.AddDays(1).ToString("yyyy/MM/dd HH:mm:ss") + "'");
        }

        //添加系统日志.
        string sql = @"select TaskId,SchNo,AppName,AppId,TaskName,TaskType,PTime,ETime,State,Msg from ({0}) as q where {1} order by PTime desc";

        sql = string.Format(sql,sqlTask, sqlFilter);


        // SqlHelper.getPageData pages the already ordered query, using the server major version
        // taken from st.
        IESRecordset rs = SqlHelper.getPageData(this.m_oDba, sql, pageSize, pageNo,ref rowCount, dbMajorVersion:this.st.dbMajorVersion  , hasCount: false);
        using (rs)
        {
            // Each row maps field for field into an ESTaskSche; AppId is selected but not copied.
            while (!rs.eof)
            {
                ESTaskSche sche = new ESTaskSche()
                {
                    TaskId = rs.get_fieldsInt("TaskId"),
                    SchNo = rs.get_fieldsInt("SchNo"),
                    AppName = rs.get_fieldsText("AppName"),
                    TaskName = (rs.get_fieldsText("TaskName")),
                    TaskType = (CESEnum_AutoTaskType)rs.get_fieldsInt("TaskType"),
                    PTime = rs.get_fieldsDate("PTime"),
                    ETime = rs.get_fieldsDate("ETime"),
                    State = rs.get_fieldsInt("State"),
                    Msg = rs.get_fieldsText("Msg")
                };

                list.Add(sche);
                rs.MoveNext();
            }

        }

        return list;
    }

    /// <summary>
    /// 保存日志.
    /// </summary>
    /// <param name="bkFilePath"></param>
    /// <returns></returns>
    public bool SaveLog(string bkFilePath)
    {
        // Writes the full unfiltered log from GetTaskScheLog as a tab-separated text file, one
        // line per entry, then records the export as a system action inside a transaction.
        // FileMode.Create replaces an existing file, and FileShare.None keeps other openers out
        // while it is written.
        System.IO.FileStream fs = null;
        System.IO.StreamWriter sw = null;
        bool isTrans = false;
        try
        {
            int rowCount = 0;
            List<ESTaskSche> list = new List<ESTaskSche>();
            CESType_FilterTaskSche filter = new CESType_FilterTaskSche();
            list = this.GetTaskScheLog(0, 0, ref rowCount, filter);


            fs = System.IO.File.Open(bkFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
            sw = new System.IO.StreamWriter(fs);

            string sType = "";
            string sInfo = "";

            for (int i = 0; i < list.Count; i++)
            {
                ESTaskSche sche = list[i];
                // The type column holds a localized label for each task type. Deadline tasks use
                // their own name, both Ldap types share one label, and any unlisted type writes
                // "unknown".
                switch (sche.TaskType)
                {
                    case CESEnum_AutoTaskType.AutoFill:
                        sType = em.gcb( 53155);
                        break;
                    case CESEnum_AutoTaskType.BackupDB:
                        sType = em.gcb(53156);
                        break;
                    case CESEnum_AutoTaskType.DelData:
                        sType = em.gcb(53157);
                        break;
                    case CESEnum_AutoTaskType.Qry:
                        sType = em.gcb(53158);
                        break;
                    case CESEnum_AutoTaskType.Ldap:
                    case CESEnum_AutoTaskType.LdapNotUpdateDept:
                        sType = em.gcb(53159);
                        break;
                    case CESEnum_AutoTaskType.AppSync:
                        sType = em.gcb(53160);
                        break;
                    case CESEnum_AutoTaskType.WfDeadline:
                        sType = sche.TaskName;
                        break;
                    case CESEnum_AutoTaskType.Resave:
                        sType = em.gcb(53175);
                        break;
                    case CESEnum_AutoTaskType.InitData:
                        sType = em.gcb(53176);
                        break;
                    default:
                        sType = "unknown";
                        break;
                }

                sInfo = sche.Msg;

                // For Running and NotStart entries, the last column shows localized status text
                // instead of Msg.
                if (sche.State ==(int) Enum_TaskScheState.Running)
                {
                    sInfo = em.gcb(53161);
                }

                if (sche.State == (int)Enum_TaskScheState.NotStart)
                {
                    sInfo = em.gcb(53162);
                }

                sw.WriteLine(sche.TaskId
                    + "\t" + sche.SchNo
                    + "\t" + sche.TaskName
                    + "\t" + sche.AppName
                    + "\t" + sType
                    + "\t" + sche.PTime.ToString("yyyy-MM-dd HH:mm:ss")
                    + "\t" + sche.ETime.ToString("yyyy-MM-dd HH:mm:ss")
                    + "\t" + sche.State
                    + "\t" + sInfo
                    );
            }

            // The file is written before the system action is logged. If logging or the commit
            // fails, the method returns false, but the file is still closed in finally and stays
            // on disk.
            this.BeginTrans(ref isTrans);
            DBHelper.LogSysAction(this.dba, this.st,em.gcb(53163), em.gcb(53163));

            return this.CommitTrans(ref isTrans);
        }
        catch (Exception err)
        {
            this.SetErr("Error in ESAutoTaskRepo.SaveLog:" + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            // Closing the writer flushes its buffered lines; the stream is closed after it.
            if(sw != null)
            { 
                sw.Close();
            }
            if (fs != null)
            {
                fs.Close();
            }
            EndTrans(isTrans);

        }
    }

    /// <summary>
    /// 清空日志.
    /// </summary>
    /// <returns></returns>
    public bool ClearSLog()
    {
        // Clears the history that the filter-based GetTaskScheLog shows: plans whose state is not
        // 0 in ES_TaskSche and ES_SyncSche, and the system log rows under the same function name
        // that the log query reads. It then logs the action, all in one transaction. Rows in state
        // 0, which the state summary on the second GetTaskScheLog calls not started, are kept.
        bool isTrans = false;
        try
        {
            BeginTrans(ref isTrans);

            //先删除调度日志.
            cESParams param = new cESParams();
            string sql = "delete from ESSystem.dbo.ES_TaskSche where state <> 0";

            // When a statement fails, the error is recorded and false is returned before
            // CommitTrans, and EndTrans in finally ends the transaction. The same empty param
            // object serves all three statements.
            if (!dba.ExecSql(ref sql, param))
            {
                this.SetErr(dba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            sql = "delete from ESSystem.dbo.ES_SyncSche where state <> 0";
            if (!dba.ExecSql(ref sql, param))
            {
                this.SetErr(dba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            sql = string.Format("delete from ESSystem.dbo.ES_SysLog where FuncName ='{0}'", EsSql.Escape(em.gcb(53151)));
            if (!dba.ExecSql(ref sql, param))
            {
                this.SetErr(dba.errDescription, CESEnum_ErrType.Customed);
                return false;
            }

            DBHelper.LogSysAction(this.dba, this.st, em.gcb(53164), em.gcb(53164));

            return CommitTrans(ref isTrans);
        }
        catch (Exception err)
        {
            this.SetErr("Error In ESAutoTaskRepo.ClearSLog:" + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(isTrans);
        }
    }


    /// <summary>
    /// 重新设置调度.
    /// </summary>
    /// <param name="task"></param>
    /// <returns></returns>
    public bool RefreshSche(ESAutoTask task)
    {
        // Replaces a task's pending plans with a single plan computed from the time GetLastPTime
        // returns, all inside one transaction. GetLastPTime runs after ClearTaskSche within that
        // transaction.
        bool isTrans = false;
        try
        {
            BeginTrans(ref isTrans);

            //清除原来的调度.
            ClearTaskSche(task.Id);

            DateTime baseTime = GetLastPTime(task.Id);
            DateTime nextTime = task.Schedule.GetNextTime(baseTime);

            // A next time that is already in the past is recomputed from now. For example, if the
            // base yields 09:00 and it is 10:30, GetNextTime(DateTime.Now) is used instead.
            if (nextTime < DateTime.Now)
            {
                nextTime = task.Schedule.GetNextTime(DateTime.Now);
            }


            // NewSche records its own error; in that case this returns false without committing.
            if (!this.NewSche(task.Id, nextTime))
            {
                return false;
            }

            return CommitTrans(ref isTrans);
        }
        catch (Exception err)
        {
            SetErr(err);
            return false;
        }
        finally
        {
            EndTrans(isTrans);
        }
    }

    /// <summary>
    /// 状态 0 未开始
    /// 1 执行中
    /// 2 执行成功
    /// 3 执行失败
    /// </summary>
    /// <param name="pageNo"></param>
    /// <param name="pageSize"></param>
    /// <param name="rowCount"></param>
    /// <param name="state"></param>
    /// <param name="taskType"></param>
    /// <param name="search"></param>
    /// <returns></returns>
    public List<ESTaskSche> GetTaskScheLog(int pageNo, int pageSize, ref int rowCount, int state = -1,int taskType = 0, string search = "")
    {
        // Lists only the plans of the current database's tasks, newest SchNo first, with optional
        // state, type and name filters, and it always excludes rows whose TaskType is 0. Unlike
        // the filter-based overload, it adds no sync or log rows.
        List<ESTaskSche> list = new List<ESTaskSche>();

        // ES_AutoTask is unqualified, so it is read from the connection's database, and AppName
        // comes from the ES_Application row whose db equals st.db.
        string sql = "select s.TaskId,SchNo,a.AppName,t.TaskName,T.TaskType,PTime,ETime,State,Msg "
            + " from ESSystem.dbo.ES_TaskSche s inner join ES_AutoTask t on s.TaskId = t.TaskId left join ESSystem.dbo.ES_Application a on a.db = '" + st.db + "' "
            + " where (t.taskType <> 0) ";

        if (state != (int)CESEnum_AutoTaskState.none)
        {
            sql += " and s.State =" + state;
        }

        // A taskType of 0 or less means any type.
        if (taskType > 0 )
        {
            sql += " and t.TaskType =" + taskType;
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search text is escaped with EsSql.Escape because it sits inside the quoted LIKE
            // pattern, and it matches anywhere in the task name.
            sql += " and  t.TaskName like '%" + EsSql.Escape(search) + "%'";
        }
        sql += " order by SchNo desc";
        IESRecordset rs = SqlHelper.getPageData(this.m_oDba, sql, pageSize, pageNo, ref rowCount, dbMajorVersion:this.st.dbMajorVersion , hasCount: false);
        using (rs)
        {
            while (!rs.eof)
            {
                ESTaskSche sche = new ESTaskSche()
                {
                    TaskId = rs.get_fieldsInt("TaskId"),
                    SchNo = rs.get_fieldsInt("SchNo"),
                    AppName = rs.get_fieldsText("AppName"),
                    TaskName = (rs.get_fieldsText("TaskName")),
                    TaskType = (CESEnum_AutoTaskType)rs.get_fieldsInt("TaskType"),
                    PTime = rs.get_fieldsDate("PTime"),
                    ETime = rs.get_fieldsDate("ETime"),
                    State = rs.get_fieldsInt("State"),
                    Msg = rs.get_fieldsText("Msg")
                };

                list.Add(sche);
                rs.MoveNext();
            }

        }

        return list;
    }

    /// <summary>
    /// 根据 SchNo 删除计划.
    /// </summary>
    /// <param name="schNo"></param>
    /// <returns></returns>
    public bool DeleteBySchNo(int schNo)
    {
        // Deletes the plan with that SchNo whatever its task, database or state, in its own
        // transaction. A failure goes through ThrowError to the catch, which returns false.
        bool isTrans = false;
        try
        {
            this.ClearFilter();
            this.BeginTrans(ref isTrans);
            bool bSuccess = false;

            BOTable t = SubTable("ES_TaskSche");
            t.SetFilter("SchNo", schNo);
            bSuccess = t.Delete();

            if (!bSuccess)
            {
                ThrowError(t.ErrInfo);
            }

            return CommitTrans(ref isTrans);
        }
        catch (Exception err)
        {
            this.SetErr("Error in DeleteBySchNo.Delete: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(isTrans);
        }
    }


}
