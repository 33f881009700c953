/*
 * Stores and runs scheduled backup plans. Each plan is one row in ES_BKPlan, read through the
 * ES_v_BKPlan view, with matching rows in ES_AutoTask (name, schedule, enable flag), ES_BkPlanApp
 * (one row per backed-up application) and ES_TaskSche (pending run times). Public methods first
 * call ClearValuesAndFilter, then query or write through the BOSet base. ConvertToEntity maps
 * loaded rows to a cESBKPlan, and ConvertToBO, ConvertToAutoTask and AddBkAppToEntity stage a plan
 * back into the tables. Save, RefreshSche and Delete wrap their writes in a transaction and
 * rebuild the plan's pending schedule rows. Exec runs the backup through ESBackUpRepo and can
 * prune old backup files and nfs folders.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using System.IO;



/// <summary>
/// Private helpers report problems with ThrowError. Each public method catches the exception,
/// stores the message with SetErr and returns null or false, so callers must check the return value
/// and ErrInfo rather than expect an exception.
/// </summary>
public class ESBKPlanRepo : BOSet
{
    /// <summary>
    /// 系统日志仓库
    /// </summary>
    private ESSysLogRepo m_oSysLogRepo = new ESSysLogRepo();
    
    /// <summary>
    /// Init_ runs in the constructor, so every table and field definition exists before Connect or
    /// any query uses them.
    /// </summary>
    public ESBKPlanRepo()
    {
        Init_();
    }

    /// <summary>
    /// The base connection is always made against "ESSystem" whatever arguments are passed. The log
    /// repository is connected with the same connection state, so operation logs go through the
    /// same connection settings as the plan tables.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "ESSystem", "");
        this.m_oSysLogRepo.Connect(st, "", "");
    }

	/// <summary>
	/// Declares the schema that all other methods depend on: the main table's columns, then three
	/// sub tables, each followed by its fields and a foreign key on TaskId. Field names used later
	/// in GetFldValue, SetFldValue and SetFilter must match the names declared here.
	/// </summary>
	protected override void Init_()
	{
        this.SetMainTable("ES_BKPlan", "ES_v_BKPlan", "", "", "", "");
        // TaskId is the only main-table field given true in the seventh argument. The same true
        // marks TaskId in ES_AutoTask, TaskId and AppId in ES_BkPlanApp, and schNo in ES_TaskSche.
        this.AddFldInMain("TaskId", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Path", ObraVan.ESDataTypes.dtString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DelOld", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DelNum", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DelUnit", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("BkNFSFile", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("FilePath", ObraVan.ESDataTypes.dtString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        //上次执行时间
        this.AddFldInMain("LastTime", ObraVan.ESDataTypes.dtDateTime, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);

        //define child table and field
        this.AddSubTable("ES_AutoTask", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        // ES_AutoTask is declared one-to-one with the main row. GetFromEsAutoTask therefore reads
        // only the first ES_AutoTask row whose TaskId matches.
        this.AddFldInSub("ES_AutoTask", "TaskId", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "TaskName", ObraVan.ESDataTypes.dtString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "TaskDesc", ObraVan.ESDataTypes.dtString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        
        this.AddFldInSub("ES_AutoTask", "TaskType", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "CTime", ObraVan.ESDataTypes.dtDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        this.AddFldInSub("ES_AutoTask", "SchType", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        this.AddFldInSub("ES_AutoTask", "Cycle", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "CycleNum", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "Wk", ObraVan.ESDataTypes.dtString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 7, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "Md", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "Tod", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "StartTime", ObraVan.ESDataTypes.dtDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "EndTime", ObraVan.ESDataTypes.dtDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "IntervalUnit", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
      
        this.AddFldInSub("ES_AutoTask", "HInterval", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "SchDesc", ObraVan.ESDataTypes.dtString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "Months", ObraVan.ESDataTypes.dtString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_AutoTask", "Enable", ObraVan.ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        //用户定义基准时间
        this.AddFldInSub("ES_AutoTask", "BaseTime", ObraVan.ESDataTypes.dtDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        // The first delete action is cascade here and for ES_BkPlanApp, but none for ES_TaskSche.
        // Delete therefore removes pending schedule rows itself through DelOldSche before deleting
        // the plan.
        this.AddFk("ES_AutoTask", "TaskId", "TaskId", BOSet.Enum_DelAction.cascade, Enum_DelAction.none);


        // add table es_bkplanapp
        this.AddSubTable("ES_BkPlanApp", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        // ES_BkPlanApp is one-to-many, so a plan can have any number of application rows.
        // GetBksAppIds joins them into a comma list, and AddBkAppToEntity splits that list back
        // into rows.
        this.AddFldInSub("ES_BkPlanApp", "TaskId", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_BkPlanApp", "AppId", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_BkPlanApp", "TaskId", "TaskId", BOSet.Enum_DelAction.cascade, Enum_DelAction.none);


        //define child table and field
        this.AddSubTable("ES_TaskSche", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        // schNo is filled from a system id in AddNewSche(int, DateTime). Db records which database
        // the schedule row belongs to, so DelOldSche filters on TaskId and Db together.
        this.AddFldInSub("ES_TaskSche", "schNo", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_TaskSche", "TaskId", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_TaskSche", "pTime", ObraVan.ESDataTypes.dtDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_TaskSche", "eTime", ObraVan.ESDataTypes.dtDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_TaskSche", "state", ObraVan.ESDataTypes.dtInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_TaskSche", "msg", ObraVan.ESDataTypes.dtString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_TaskSche", "Db", ObraVan.ESDataTypes.dtString, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false); 

        this.AddFk("ES_TaskSche", "TaskId", "TaskId", BOSet.Enum_DelAction.none, Enum_DelAction.none);
	}

    /// <summary>
    /// Loading is not done through the base GetBO_ hook. Plans are read by GetAll and GetOne, which
    /// map rows with ConvertToEntity.
    /// </summary>
    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Saving is not done through the base SetBO_ hook. Save stages values with the Convert methods
    /// and then calls Add or Update directly.
    /// </summary>
    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// 当前数据集转换为计划类
    /// </summary>
    /// <returns></returns>
    private cESBKPlan ConvertToEntity(int row = 0)
    { 
        // Maps one loaded main row, plus its matching sub-table rows, into a plan object. The row
        // argument selects which main row to read.
        cESBKPlan entity =new cESBKPlan();
        entity.TaskId= this.MainTable.GetFldValue<int>("TaskId",row);
        // eft is set equal to TaskId. A plan read from the database therefore has a nonzero eft,
        // and Save updates it instead of inserting a new plan.
        entity.eft = entity.TaskId;
        entity.ExistsInDB = true;
        entity.Path = this.MainTable.GetFldValue<string>("Path",row);
        // The integer flags are stored as 0/1; any nonzero value reads as true.
        entity.DelOld = this.MainTable.GetFldValue<int>("DelOld",row) == 0 ? false : true;
        entity.DelNum = this.MainTable.GetFldValue<int>("DelNum",row);
        entity.DelUnit = this.MainTable.GetFldValue<int>("DelUnit",row);
        entity.FilePath = this.MainTable.GetFldValue<string>("FilePath",row);
        entity.BkNFSFile =this.MainTable.GetFldValue<int>("BkNfsFile",row) == 0 ? false : true; ;
        //上次执行时间
        entity.LastTime = MainTable.GetFldValue<DateTime>("LastTime", row);

        // 任务和调度
        this.GetFromEsAutoTask(ref entity);

        //备份任务对应的应用
        this.GetBksAppIds(ref entity);

        return entity;
    }

    /// <summary>
    /// 从任务和调度表里获取数据
    /// </summary>
    /// <param name="info"></param>
    private void GetFromEsAutoTask(ref cESBKPlan info)
    {
        // Scans every loaded ES_AutoTask row for a matching TaskId. If no row matches, TaskName,
        // Schedule and Enable keep the values the new entity was constructed with.
        BOTable bDb = this.SubTable("ES_AutoTask");
        for(int i= 0;i< bDb.RecordNum; i= i + 1)
        { 
            if(bDb.GetFldValue<int>("TaskId",i) == info.TaskId)
            { 
                info.TaskName = bDb.GetFldValue<string>("TaskName",i);

                // A new ESSchedule is built for each matching row, so the entity never shares a
                // schedule object with another plan.
                info.Schedule = new ESSchedule();
                info.Schedule.Cycle = (CESEnum_TimeUnit)bDb.GetFldValue<int>("Cycle",i);
                info.Schedule.CycleNum = bDb.GetFldValue<int>("CycleNum",i);

                info.Schedule.Wks = bDb.GetFldValue<string>("Wk",i);
                info.Schedule.MonthDay = bDb.GetFldValue<int>("Md",i);
                info.Schedule.TimesOneDay = bDb.GetFldValue<int>("Tod",i);
                info.Schedule.StartTime = bDb.GetFldValue<DateTime>("StartTime",i);
                info.Schedule.EndTime = bDb.GetFldValue<DateTime>("EndTime",i);
                info.Schedule.Interval = bDb.GetFldValue<int>("HInterval",i);
                info.Schedule.ValUnit = bDb.GetFldValue<int>("InterValUnit",i);
                info.Schedule.Months = bDb.GetFldValue<string>("Months",i);

                info.Enable = bDb.GetFldValue<int>("Enable",i) == 0 ? false : true;

                //用户定义基准时间
                info.Schedule.BaseTime = bDb.GetFldValue<DateTime>("BaseTime",i);

                // Only the first matching row is used, which keeps to the one-to-one relation
                // declared in Init_.
                break;
            } 
        } 
    }

    /// <summary>
    /// 获取备份任务对应的应用
    /// </summary>
    /// <param name="info"></param>
    private void GetBksAppIds(ref cESBKPlan info)
    { 
        // Collects the AppId of every loaded ES_BkPlanApp row with this TaskId, passing each to
        // Pubfunc.f_appItemToList with a comma separator. If no row matches, AppIds stays "", and
        // Exec then skips the backup call.
        BOTable bTask = this.SubTable("ES_BkPlanApp");
        string appids = "";
        for(int i= 0;i< bTask.RecordNum; i= i + 1)
        { 
            if(bTask.GetFldValue<int>("TaskId",i) == info.TaskId)
            { 
                Pubfunc.f_appItemToList(bTask.GetFldValue<int>("AppId",i).ToString(), ref appids, ",", false);
            } 
        } 
        info.AppIds = appids;
    }

    /// <summary>
    /// 实体赋值到数据集
    /// </summary>
    /// <param name="entity"></param>
    private void ConvertToBO(cESBKPlan entity,int row =0)
    {
        // Writes only the main-table columns. The ES_AutoTask and ES_BkPlanApp values are staged
        // by ConvertToAutoTask and AddBkAppToEntity. AddNewPlan and UpdPlan call all three before
        // Add or Update.
        this.MainTable.SetFldValue("TaskId", entity.TaskId, entity.eft, row);
        this.MainTable.SetFldValue("Path",entity.Path,row);
        this.MainTable.SetFldValue("DelOld", entity.DelOld,row);
        this.MainTable.SetFldValue("DelNum",entity.DelNum,row);
        this.MainTable.SetFldValue("DelUnit",entity.DelUnit,row);
        this.MainTable.SetFldValue("bkNFSFile",entity.BkNFSFile,row);
        this.MainTable.SetFldValue("FilePath", entity.FilePath,row);
    }

    /// <summary>
    /// 实体赋值到数据集
    /// </summary>
    /// <param name="entity"></param>
    private void ConvertToAutoTask(cESBKPlan entity,int row =0)
    {
         DateTime ctime = System.DateTime.MinValue;
         DateTime sysTime = System.DateTime.MinValue;
         DBHelper.GetSysDate(m_oDba, ref ctime, ref sysTime);

        // Stages the task and schedule values into ES_AutoTask at the given row. The plan must
        // carry a non-null Schedule, because every schedule field is read from it.
        BOTable bTask = this.SubTable("ES_AutoTask");
        bTask.SetFldValue("TaskId", entity.TaskId, entity.eft, row);
        bTask.SetFldValue("TaskName", entity.TaskName, row);
        // Every plan is written with TaskType 2, and CheckUnique filters on the same value when it
        // looks for name clashes.
        bTask.SetFldValue("TaskType", 2, row);
        // A CreTime of DateTime.MinValue means the plan has no creation time yet, so the current
        // time is stored. Otherwise the existing creation time is written back unchanged.
        if (entity.CreTime == System.DateTime.MinValue)
        {
            bTask.SetFldValueCurrentTime("CTime", row);
        }
        else
        {
            bTask.SetFldValue("CTime", entity.CreTime, row);
        }

        bTask.SetFldValue("SchType", 1, 0);

        bTask.SetFldValue("Cycle", entity.Schedule.Cycle, row);
        bTask.SetFldValue("CycleNum", entity.Schedule.CycleNum, row);
        bTask.SetFldValue("Wk", entity.Schedule.Wks, row);
        bTask.SetFldValue("Md", entity.Schedule.MonthDay, row);
        bTask.SetFldValue("Tod", entity.Schedule.TimesOneDay, row);
        bTask.SetFldValue("StartTime", entity.Schedule.StartTime, row);
        bTask.SetFldValue("EndTime", entity.Schedule.EndTime, row);
        bTask.SetFldValue("HInterval", entity.Schedule.Interval, row);
        // SchDesc is not kept on the entity. It is rebuilt from the schedule by Description() on
        // every save, so it follows the current schedule settings.
        bTask.SetFldValue("SchDesc", entity.Schedule.Description(), row);
        bTask.SetFldValue("InterValUnit", entity.Schedule.ValUnit, row);
        bTask.SetFldValue("Months", entity.Schedule.Months, row);
        // Enable is stored as 1 or 0, the same encoding GetFromEsAutoTask reads back.
        bTask.SetFldValue("Enable", entity.Enable? 1 : 0, row);

        //用户定义基准时间
        bTask.SetFldValue("BaseTime", entity.Schedule.BaseTime, row);
    }

    /// <summary>
    /// 赋值备份应用实体到数据集
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="row"></param>
    private void AddBkAppToEntity(cESBKPlan entity, int row = 0)
    {
        // Writes one ES_BkPlanApp row per comma-separated entry, using the entry's index as the
        // row. For example, AppIds "3,7" gives row 0 with AppId 3 and row 1 with AppId 7, both
        // with the plan's TaskId. An empty or non-numeric entry makes int.Parse throw, which Save
        // catches and reports as false.
        BOTable bTask = this.SubTable("ES_BkPlanApp");
        string[] apps = entity.AppIds.Split(',');
        for (int c = 0; c < apps.Length; c++)
        {
            bTask.SetFldValue("TaskId", entity.TaskId, c);
            bTask.SetFldValue("AppId", int.Parse(apps[c]), c);
        } 
    }


    /// <summary>
    /// 备份计划列表
    /// </summary>
    /// <returns></returns>
    public cESBKPlans GetAll()
    { 
        // Loads every plan with GetList(true) and converts each main row. Each conversion scans
        // the loaded sub tables for that row's TaskId. With no plans the result is an empty list;
        // on any error the result is null.
        try
        { 
            ClearValuesAndFilter();
            bool cr = GetList(true);
            if (!cr)
                this.ThrowError(ErrInfo);

            cESBKPlans result = new cESBKPlans();
            for (int r = 0; r < this.MainTable.RecordNum; r++)
            {
                result.Add(ConvertToEntity(r));
            } 
            return result; 
        }
        catch (Exception ex)
        { 
            this.SetErr("Error in ESBKPlanRepo.GetAll:" + ex.Message); 
            return null;
        } 
    }

    /// <summary>
    /// 取指定计划ID的备份计划
    /// </summary>
    /// <param name="taskId"></param>
    /// <returns></returns>
    public cESBKPlan GetOne(int taskId)
    { 
        try
        { 
            // Filters the main table on TaskId, loads it with the base GetOne and converts row 0.
            // Any failure is caught and returns null.
            this.ClearValuesAndFilter();
            MainTable.SetFilter("TaskId", taskId);
            bool cr = GetOne();
            if (!cr)
                this.ThrowError(ErrInfo);
            return ConvertToEntity();
        }
        catch (Exception ex)
        { 
            this.SetErr("Error in ESBKPlanRepo.GetOne:" + ex.Message); 
            return null;
        } 
    }

    /// <summary>
    /// 取指定计划名字的备份计划
    /// </summary>
    /// <param name="taskName"></param>
    /// <returns></returns>
    public cESBKPlan GetOne(string taskName)
    {
        try
        {
            // Follows the same flow as the id overload; only the filter column differs.
            this.ClearValuesAndFilter();
            MainTable.SetFilter("TaskName", taskName);
            // TaskName is kept in ES_AutoTask; the main table's view carries it, and the base
            // GetOne loads the sub tables that ConvertToEntity needs with the main row.
            bool cr = GetOne();
            if (!cr)
                this.ThrowError(ErrInfo);
            return ConvertToEntity();
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESBKPlanRepo.GetOne:" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 重设备份时间
    /// </summary>
    /// <param name="plan"></param>
    /// <returns></returns>
    public bool RefreshSche(cESBKPlan plan)
    { 
        // tranFlag is passed by reference to BeginTrans and CommitTrans and then to EndTrans in
        // finally. The state recorded there decides what EndTrans does on both the success path
        // and the exception path.
        bool tranFlag = false;
        try 
        { 
            ClearValuesAndFilter();
            BeginTrans(ref tranFlag );
            //先删除之前的调度(未执行的调度)
            DelOldSche(plan.TaskId);

            //再增加新的调度
            DateTime nextRun = plan.Schedule.GetNextTime(System.DateTime.Now);
            // Computes the next run time from now and inserts a single schedule row directly with
            // the (int, DateTime) overload. Save instead goes through the ESSchedule overload and
            // ESAutoTaskRepo.
            AddNewSche(plan.TaskId, nextRun);

            return CommitTrans(ref tranFlag); 
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESBKPlanRepo.RefreshSche:" + ex.Message); 
            return false;
        }
        finally
        { 
            this.EndTrans(tranFlag);
        } 
    }

    /// <summary>
    /// 添加新调度
    /// 注意：AddNewSche必须放到添加备份计划或修改备份计划数据后再执行调用，
    /// 按前执行，再次更新备份计划后会调用DelOldSche先把调度删除了
    /// </summary>
    /// <param name="taskId"></param>
    /// <returns></returns>
    private void AddNewSche(int taskId, DateTime pTime)
    { 
        // Takes one new schedule number from the SysIdSchNo sequence for this insert.
        int sId = DBHelper.GetSysId(st, CESEnum_SysId.SysIdSchNo, 1);
        BOTable bRefresh = this.SubTable("ES_TaskSche");

        //这里只能用行号0。因为多次add直接快速add，多次GetSchNo得到的SchNo可能重复
        bRefresh.SetFldValue("SchNo", sId, sId, 0);
        bRefresh.SetFldValue("TaskId", taskId);
        bRefresh.SetFldValue("Db", st.db);
        bRefresh.SetFldValue("PTime", pTime);
        // Only SchNo, TaskId, PTime and Db are named in the column list; state, msg and eTime are
        // left out of this insert. A false result is raised with the table's own error text.
        bool result = bRefresh.Add2DB(-1, "SchNo,TaskId,PTime,Db");
        if (!result)
        {
            this.ThrowError(bRefresh.ErrInfo);
        }
    }

    /// <summary>
    /// 保存备份计划
    /// </summary>
    /// <param name="plan"></param>
    /// <returns></returns>
    public bool Save(ref cESBKPlan plan)
    {
        // An eft of 0 marks a plan that has not been stored yet. Plans loaded through
        // ConvertToEntity have eft equal to their TaskId and take the update branch.
        bool tranFlag = false;
        try
        { 
            ClearValuesAndFilter();
            BeginTrans(ref tranFlag); 
            if (plan.eft == 0)
            {
                //新增计划
                AddNewPlan(plan); 
            } 
            else
            {
                //修改计划
                UpdPlan(plan);
            } 
            // This step must follow the plan write, because AddNewPlan assigns the TaskId the
            // schedule is keyed on. If it throws, the catch returns false and the commit is never
            // reached.
            AddNewSche(plan.TaskId, plan.Schedule);
            return CommitTrans(ref tranFlag); 
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESBKPlanRepo.Save:" + ex.Message);
            return false;
        }
        finally
        { 
            this.EndTrans(tranFlag);
        } 
    }

    /// <summary>
    /// 添加新计划
    /// </summary>
    /// <param name="plan"></param>
    private void AddNewPlan(cESBKPlan plan)
    {
        // The new TaskId comes from the SysIdAutoTaskId sequence. It is written onto the plan
        // object before staging, so the caller's plan carries the id after Save.
        int taskId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdAutoTaskId, 1);
        plan.TaskId = taskId;
        ConvertToBO(plan);
        ConvertToAutoTask(plan);
        AddBkAppToEntity(plan);

        // Add writes the values staged by the three Convert calls. A failure throws, so the plan
        // is not marked saved and no log entry is written.
        if (!Add())
        {
            this.ThrowError(ErrInfo);
        }
        // MarkSaved is reached only after a successful Add.
        plan.MarkSaved();

        string scp = Pubfunc.GetSysDisName("es_Info_AddBackupPlan");
        string scpDetail = Pubfunc.GetSysDisName("es_Info_AddBackupPlanDetail");
        ESLogItem log = new ESLogItem(scp, scpDetail, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
        this.m_oSysLogRepo.Add(log);
    }

    /// <summary>
    /// 修改计划
    /// </summary>
    /// <param name="plan"></param>
    private void UpdPlan(cESBKPlan plan)
    {
        // Stages the same three sets of values as AddNewPlan but keeps the existing TaskId and
        // calls Update instead of Add.
        ConvertToBO(plan);
        ConvertToAutoTask(plan);
        AddBkAppToEntity(plan);
        if (!Update())
        {
            this.ThrowError(ErrInfo);
        }
        
        string scp = Pubfunc.GetSysDisName("es_Info_EditBackupPlan");
        // Unlike the add log, the edit log detail is built with the plan's TaskName.
        string scpDetail = Pubfunc.GetSysDetailDisName("es_Info_EditBackupPlanDetail", plan.TaskName);
        ESLogItem log = new ESLogItem(scp, scpDetail, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
        this.m_oSysLogRepo.Add(log);
    }

    /// <summary>
    /// 判断备份计划名字是否重用
    /// </summary>
    /// <param name="taskName"></param>
    /// <returns></returns>
    public bool CheckUnique(string taskName)
    { 
        // Searches only ES_AutoTask, on TaskName and TaskType 2, and returns true when no row is
        // found. On any error it returns false, so a failed check reads the same as a name that is
        // already in use.
        try
        { 
            ClearValuesAndFilter();
            BOTable databasesWithPlan = this.SubTable("ES_AutoTask");
            databasesWithPlan.SetFilter("TaskName", taskName);
            databasesWithPlan.SetFilter("TaskType", 2);
            bool cr = databasesWithPlan.GetOne("taskId");
            if (!cr)
                this.ThrowError(databasesWithPlan.ErrInfo);
            return (databasesWithPlan.RecordNum == 0);
        }
        catch (Exception ex)
        { 
            this.SetErr("Error in ESBkPlanRepo.CheckUnique:" + ex.Message); 
            return false;
        } 
    }

    /// <summary>
    /// 删除备份计划
    /// </summary>
    /// <param name="bkPlan"></param>
    /// <returns></returns>
    public bool Delete(cESBKPlan bkPlan)
    { 
        // Pending schedule rows are deleted first, and then the plan itself is deleted, inside one
        // transaction.
        bool flag = false;
        try
        { 
            this.ClearValuesAndFilter();
            this.BeginTrans(ref flag); 
            DelOldSche(bkPlan.TaskId);
            MainTable.SetFilter("TaskId", bkPlan.TaskId);
            bool cr = this.Delete(true, false, true);

            if (!cr)
                this.ThrowError(this.ErrInfo);

            // A failed commit returns false without writing the delete log.
            cr = this.CommitTrans(ref flag);
            if (!cr)
            { 
                return false; 
            }
            // The log entry is written only after the commit succeeds, so it records a delete that
            // has been stored.
            string scp = Pubfunc.GetSysDisName("es_Info_DeleteBackupPlan");
            string scpDetail =
                Pubfunc.GetSysDetailDisName("es_Info_DeleteBackupPlanDetail", bkPlan.TaskName);
            ESLogItem log = new ESLogItem(scp, scpDetail, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            this.m_oSysLogRepo.Add(log);
            return true; 
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESBKPlanRepo.Delete:" + ex.Message); 
            return false;
        }
        finally
        { 
            this.EndTrans(flag);
        } 
    }

    /// <summary>
    /// 执行备份
    /// </summary>
    /// <param name="bkPlan"></param>
    /// <returns></returns>
    public bool Exec(cESBKPlan bkPlan)
    { 
        // The backup runs only when AppIds is non-empty. Otherwise result stays false, and Exec
        // returns false with the backup repo's error text.
        try
        {
            bool result = false;
            ESBackUpRepo bkRepo = new ESBackUpRepo();
            bkRepo.Connect(this.st);
            if (!string.IsNullOrEmpty(bkPlan.AppIds))
            { 
                string sFile = "";
                // With BkNFSFile set, FilePath is passed as an extra argument to BackupApps.
                if (bkPlan.BkNFSFile)
                    result = bkRepo.BackupApps(1, bkPlan.AppIds, bkPlan.Path, ref sFile, bkPlan.FilePath);
                else
                    result = bkRepo.BackupApps(1, bkPlan.AppIds, bkPlan.Path, ref sFile);
            }

            //先备份，为了更安全些。删除文件并不是必须的，保留多点的备份文件应该也没问题
            if (bkPlan.DelOld)
            {
                // Pruning uses local Directory and FileInfo calls on the plan's paths, so it runs
                // only when the database server is this machine. Otherwise no file is deleted. The
                // prune runs whatever the backup result was.
                if (ComputerHelper.IsLocalHost(this.m_oConnState.dbServer))
                {
                    DelDataBack(bkPlan);
                }
                else
                {
                    //删除文件时，文件一定要放在备份服务器上，页面提示也应该有该限制，要保存的话要判断
                    //备份服务器必须是本机，否则给出提示
                }
            }

            // The execution log is written whether or not the backup succeeded.
            ESLogItem log = new ESLogItem(Pubfunc.GetSysDisName("es_Info_ExecBackup"),
                Pubfunc.GetSysDisName("es_Info_ExecBackup"), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            this.m_oSysLogRepo.Add(log);
            if (!result)
                this.SetErr(bkRepo.ErrInfo);
            return result; 
        }
        catch (Exception ex)
        { 
            this.SetErr("Error in ESBKPlanRepo.Exec:" + ex.Message);
            return false;
        } 
    }

    /// <summary>
    /// 删除过期的备份文件和nfs目录
    /// 备份文件名中的时间格式： 20140527152725
    /// </summary>
    /// <param name="bkPlan"></param>
    private void DelDataBack(cESBKPlan bkPlan)
    {
        // Works out the cutoff date before which backups count as old. For example, DelUnit 1 with
        // DelNum 2 gives 14 days before now. Any other DelUnit leaves the cutoff at
        // DateTime.MinValue, so nothing is older and nothing is deleted.
        DateTime overDate = System.DateTime.MinValue;
        switch (bkPlan.DelUnit)
        {
            case 0: //天
                overDate = System.DateTime.Now.AddDays(-1 * bkPlan.DelNum);
                break;
            case 1: //周
                overDate = System.DateTime.Now.AddDays(-1 * bkPlan.DelNum * 7);
                break;
            case 2: //月
                overDate = System.DateTime.Now.AddMonths(-1 * bkPlan.DelNum);
                break;
        }

        //之前备份的位置
        string[] bfile = Directory.GetFiles(bkPlan.Path);
        // Only the top-level files of Path are checked. A file is deleted only when it is older
        // than the cutoff and its name passes CheckFileName.
        foreach (string file in bfile)
        {
            FileInfo objfile;
            objfile = new FileInfo(file);
            if (objfile.LastWriteTime < overDate)
            {
                if (this.CheckFileName(objfile))
                {
                    objfile.Delete();
                }
            }
        }

        // 如果配置了nfs备份
        if (bkPlan.BkNFSFile)
        {
            // Without a FilePath the nfs folders are not pruned. The file pruning above has
            // already run by this point.
            if (string.IsNullOrEmpty(bkPlan.FilePath))
            {
                return;
            }
            // Only the top-level folders under FilePath are checked. A matching old folder is
            // deleted with everything inside it.
            string[] folder = Directory.GetDirectories(bkPlan.FilePath);
            foreach (string f in folder)
            {
                DirectoryInfo objFolder;
                objFolder = new DirectoryInfo(f);
                if (objFolder.LastWriteTime < overDate)
                {
                    if (CheckNfsName(objFolder.Name))
                    {
                        objFolder.Delete(true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 检查nfs目录命名是否合格     
    /// 日期格式是14位纯数字(yyyyMMddHHmmss)，和数据文件中的时间戳一致
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    private bool CheckNfsName(string fileName)
    {
        // Accepts a name shaped "nfs_" + 14 digits + "_" + anything. Substring(4) drops the
        // four-character prefix. The text before the next "_" must be exactly 14 digits, and those
        // digits must form a real date and time.
        string str = "";
        int i = fileName.LastIndexOf("\\"); //取文件名
        if (i > -1)
            str = fileName.Remove(i);
        else
            str = fileName;

        // The check only needs "nfs" somewhere in the name, but the date part is always read from
        // index 4. A name shorter than that (such as "nfs") is not a backup folder.
        i = str.ToLower().IndexOf("nfs");
        if (i == -1 || str.Length < 4)
        {
            return false;
        }

        // ESBackUpRepo.BackupNFS names the folders "nfs_" + yyyyMMddHHmmss + "_" + ..., so the
        // date only passes when the 14 digits start at index 4 and are followed by "_".
        string dateParam = str.Substring(4); //待检查的时间部分
        // A name with no "_" after the date part is rejected.
        i = dateParam.IndexOf("_");
        if (i == -1)
        {
            return false;
        }
        dateParam = dateParam.Remove(i);

        //至少14位14位，避免字符串出现索引
        if (dateParam.Length < 14)
        {
            return false;
        }
        //the naming format : nSFILE_20150419174741
        if (System.Text.RegularExpressions.Regex.IsMatch(dateParam, @"^[0-9]{14}$"))
        {
            // The digits are rebuilt as yyyy-MM-dd HH:mm:ss, so Pubfunc.IsDate can reject
            // impossible values such as month 13 that still pass the digit pattern.
            string tempStr = "";
            tempStr = dateParam.Substring(0, 4);
            tempStr = tempStr + "-" + dateParam.Substring(4, 2);
            tempStr = tempStr + "-" + dateParam.Substring(6, 2);
            tempStr = tempStr + " " + dateParam.Substring(8, 2);
            tempStr = tempStr + ":" + dateParam.Substring(10, 2);
            tempStr = tempStr + ":" + dateParam.Substring(12, 2);
            if (Pubfunc.IsDate(tempStr))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 文件名检查
    /// </summary>
    /// <param name="fileInfo"></param>
    /// <returns></returns>
    private bool CheckFileName(FileInfo fileInfo)
    {
        // The name must start with "ESDBBAK_" (case-insensitive) and have a .bak extension.
        // Substring(8) removes that eight-character prefix. A name with no "_" after the
        // timestamp, such as "ESDBBAK_" + 14 digits + ".bak", fails and the file is kept.
        if (fileInfo.Name.ToUpper().StartsWith("ESDBBAK_") && fileInfo.Extension.ToLower() == ".bak")
        {
            string dateParam;
            dateParam = fileInfo.Name.Substring(8);
            int i = dateParam.IndexOf("_");
            if (i == -1)
            {
                return false;
            }
            dateParam = dateParam.Substring(0, i); //待检查的时间部分

            // The timestamp must be exactly 14 digits and form a valid date once rebuilt as
            // yyyy-MM-dd HH:mm:ss, the same check CheckNfsName applies.
            if (System.Text.RegularExpressions.Regex.IsMatch(dateParam, @"^[0-9]{14}$"))
            {
                string tempStr = "";
                tempStr = dateParam.Substring(0, 4);
                tempStr = tempStr + "-" + dateParam.Substring(4, 2);
                tempStr = tempStr + "-" + dateParam.Substring(6, 2);
                tempStr = tempStr + " " + dateParam.Substring(8, 2);
                tempStr = tempStr + ":" + dateParam.Substring(10, 2);
                tempStr = tempStr + ":" + dateParam.Substring(12, 2);
                if (Pubfunc.IsDate(tempStr))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// 删除未执行的旧调度
    /// </summary>
    /// <param name="taskId"></param>
    private void DelOldSche(int taskId)
    {
        // Deletes only this task's schedule rows for the current database that are still in state
        // 0. Rows in any other state are kept.
        BOTable bSche = SubTable("ES_TaskSche");
        bSche.SetFilter("TaskId", taskId);
        bSche.SetFilter("Db", this.st.db);
        bSche.SetFilter("State", 0);
        bool result = bSche.Delete(true);
        if (!result)
        {
            this.ThrowError(bSche.ErrInfo);
        }
    }

    /// <summary>
    /// 新增Es_TaskSched里的配置信息
    /// </summary>
    /// <param name="taskId"></param>
    /// <param name="schedule"></param>
    private void AddNewSche(int taskId, ESSchedule schedule)
    {
        // Uses a separate ESAutoTaskRepo on the same database access object. It is joined to this
        // repository's transaction before any write, so its removal and insert belong to the same
        // unit of work as the plan save.
        ESAutoTaskRepo autoTask = new ESAutoTaskRepo();
        autoTask.Connect(this.m_oDba);
        autoTask.JoinTrans(this);

        //1.把暂时不用更新的调度删除
        autoTask.RemoveOtherSches(taskId);

        // The next run time is taken from the schedule relative to now. If NewSche fails, the
        // error is raised with the auto-task repo's message, and Save then returns false.
        DateTime nextTime = schedule.GetNextTime(DateTime.Now);
        if (!autoTask.NewSche(taskId, nextTime))
            this.ThrowError(autoTask.ErrInfo);
    }
}
