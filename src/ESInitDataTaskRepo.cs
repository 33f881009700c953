/*
 * Stores initial-data tasks as the base auto-task rows plus a one-to-one ES_InitDataTask sub-table
 * keyed by TaskId, which holds RtId and XmlData and is declared with a cascade delete. Every
 * Connect and JoinTrans overload passes the accessor on to __m_repoDesignLocals so that member
 * works inside this repository's transactions. Reads go through __getBO, which builds an
 * ESInitDataTask from a main record and its matching sub row. Save goes the other way through
 * __setBO, then adds or updates and passes the relations collected by PrepareRelation to
 * __m_repoDesignLocals.cbk. PrepareRelation also serves RefreshSpec_, which applies table and
 * field renames to stored XmlData.
 */
using System;
using System.Xml;

using ObraVan;

/// <summary>
/// 字段固定值生成任务的 DB 类型
/// </summary>
public partial class ESInitDataTaskRepo : ESAutoTaskRepo
{
    /// <summary>
    /// 连接数据库时，为所有成员都连接数据库
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // The base call sets m_oDba first, so the member joins the accessor that was just opened.
        base.Connect(st, otherDB, localDbKey);
        __m_repoDesignLocals.JoinTrans(this.m_oDba);
    }

    /// <summary>
    /// 数据库已连接时，为所有成员都连接数据库
    /// </summary>
    public new void Connect(ObraVan.IDBAccessor dba)
    {
        base.Connect(dba);
        __m_repoDesignLocals.JoinTrans(this.m_oDba);
    }

    /// <summary>
    /// 连接本地数据库时，为所有成员都连接数据库
    /// </summary>
    public new void ConnectLocal(string key = "", string fileName = "")
    {
        base.ConnectLocal(key, fileName);
        __m_repoDesignLocals.JoinTrans(this.m_oDba);
    }

    /// <summary>
    /// 将指定的数据库访问器对象加入到现有以及后续所有事务中，避免相互之间的数据库事务的冲突
    /// </summary>
    public new void JoinTrans(ObraVan.IDBAccessor dba)
    {
        base.JoinTrans(dba);
        __m_repoDesignLocals.JoinTrans(this.m_oDba);
    }

    /// <summary>
    /// 将指定的基本的数据库操作对象加入到现有以及后续所有事务中，避免相互之间的数据库事务的冲突
    /// </summary>
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        // This overload passes the given operator x itself to the member rather than m_oDba.
        __m_repoDesignLocals.JoinTrans(x);
    }

    protected override void Init_()
    {
        base.Init_();

        // The sub-table is one-to-one with the main row through TaskId and is saved by add or
        // update; RtId is limited to 20 characters.
        AddSubTable("ES_InitDataTask", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "TaskId");
        AddFldInSub("ES_InitDataTask", "TaskId", ESDataTypes.eDTLong, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_InitDataTask", "RtId", ESDataTypes.eDTText, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_InitDataTask", "XmlData", ESDataTypes.eDTText, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        // Deleting a task row is declared to cascade to its ES_InitDataTask row.
        AddFk("ES_InitDataTask", "TaskId", "TaskId", BOSet.Enum_DelAction.cascade);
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
    /// _GetBO0 takes an ESAutoTask by ref, so the base fields are filled through a base-typed
    /// variable that points at the same new object.
    /// </summary>
    private ESInitDataTask __getBO(int idxMainRcInTable = 0)
    {
        ESInitDataTask x = new ESInitDataTask();
        ESAutoTask abk = x;
        _GetBO0(ref abk, idxMainRcInTable);

        BOTable tSub = SubTable("ES_InitDataTask");
        // Scans every loaded sub row and copies the one whose TaskId equals x.Id; if none matches,
        // TaskId stays 0 and RtId and XmlData stay "".
        for (int i = 0; i < tSub.RecordNum; i++)
        {
            if (x.Id == tSub.GetFldValue<int>("TaskId", i))
            {
                x.TaskId = tSub.GetFldValue<int>("TaskId", i);
                x.RtId = tSub.GetFldValue<string>("RtId", i);
                x.XmlData = tSub.GetFldValue<string>("XmlData", i);
            }
        }

        return x;
    }

    private void __setBO(ref ESInitDataTask x)
    {
        // Values are cleared first so fields from an earlier load or save cannot leak into this
        // write.
        ClearValues();

        ESAutoTask abk = x;
        _SetBO0(ref abk);

        BOTable tSub = SubTable("ES_InitDataTask");
        // TaskId is written with x.Id and x.Id_0, the same pair CheckUnique passes for the main
        // table; the other sub fields go to record 0.
        tSub.SetFldValue("TaskId", x.Id, (object)x.Id_0);
        tSub.SetFldValue("RtId", x.RtId, 0, false, null);
        tSub.SetFldValue("XmlData", x.XmlData, 0, false, null);
    }
    /// <summary>
    /// 成功返回 ESInitDataTask 对象实例；
    /// 失败返回 null ；具体错误参见 ErrInfo 属性
    /// </summary>
    public ESInitDataTask GetOne(int taskId)
    {
        //表数据及正确条件准备
        ClearValuesAndFilter();

        MainTable.SetFilter("TaskId", taskId, "=");

        if (!GetOne())
        {
            return null;
        }

        // __getBO reads main record 0 and its matching sub row.
        ESInitDataTask tmpMainData = __getBO();
        return tmpMainData;
    }


    /// <summary>
    /// 成功返回 ESInitDataTask 对象实例；
    /// 失败返回 null ；具体错误参见 ErrInfo 属性
    /// </summary>
    public ESInitDataTask GetOne(string taskname)
    {
        //表数据及正确条件准备
        ClearValuesAndFilter();

        // Filters on the exact task name, and __getBO then builds the task from main record 0.
        MainTable.SetFilter("TaskName", taskname, "=");

        if (!GetOne())
        {
            return null;
        }
        ESInitDataTask tmpMainData = __getBO();
        return tmpMainData;
    }

    public bool Delete(int id)
    {
        // act records whether this call opened the transaction; the finally block passes it to
        // EndTrans whether the steps succeeded, failed or threw.
        bool act = false;
        try
        {
            // Only filters are cleared here, not values.
            ClearFilter();

            //---- 使用事务 开始
            BeginTrans(ref act);


            ////删除表中数据
            bic(id);
            MainTable.SetFilter("TaskId", id, "=");
            // Any early return skips CommitTrans and leaves closing the transaction to EndTrans in
            // the finally block.
            if (!Delete(true, true, true)) { return false; }

            //删除相关对象
            __m_repoDesignLocals.JoinTrans(this.m_oDba);
            // The member is re-joined to this accessor before cbk so its work runs in the same
            // transaction, and it is called with empty relation lists and the task id.
            if (!__m_repoDesignLocals.cbk(
                Enum_DataRef_RefType.eRefInInitDataTask, "", "", "", "", "", id.ToString())) { SetErr(__m_repoDesignLocals.ErrInfo); return false; }


            //记录日志

            LogAction(86802, GetErrMsg(86803, id.ToString()), CESEnum_AppNo.AdminConsole,
                 CESEnum_LogType.UserOperation, "", "", "", false);


            //---- 提交事务
            return CommitTrans(ref act);

        }
        catch (Exception ex)
        {
            SetErr(86804, CESEnum_ErrType.None, ex.Message);

            return false;

        }
        finally
        {
            //*，无论成功还是失败，事务处理都要关闭
            EndTrans(act);
        }


    }

    internal bool DeleteByRtId(string rtId)
    {
        // Selects InitData tasks whose sub row has the given RtId.
        ClearValuesAndFilter();
        MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.InitData);
        BOTable tSub = SubTable("ES_InitDataTask");
        tSub.SetFilter("RtId", rtId);


        if (!GetList(false, false))
        {
            return false;
        }

        // No matching task counts as success.
        if (MainTable.RecordNum == 0) { return true; }

        ESInitDataTask x = null;
        ESInitDataTasks vs = new ESInitDataTasks();
        // All tasks are collected before deleting, because each Delete(id) clears filters and runs
        // its own queries on these same tables, which would overwrite the loaded records.
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            x = __getBO(i);
            vs.Add(x.Name, x, x.Id);
        }

        bool act = false;
        try
        {
            BeginTrans(ref act);

            for (int i = 0; i < vs.Count; i++)
            {
                x = vs.Item(i);
                // The first failed delete stops the loop with its error, and the remaining tasks
                // are not deleted.
                if (!Delete(x.Id)) { return false; }
            }

            return CommitTrans(ref act);
        }
        catch (ESCustomedException ex)
        {
            SetErr(ex);
            return false;
        }
        catch (Exception ex)
        {
            SetErr(86804, CESEnum_ErrType.None, ex.Message);

            return false;
        }
        finally
        {
            EndTrans(act);
        }
    }


    /// <summary>
    /// 保存 "任务基本信息表ES_Task" 和 "任务补充说明表ES_TaskMemo"的相关数据项。
    /// </summary>
    public bool Save(ref ESInitDataTask x)
    {
        #region -- 保存前准备

        bool act = false;
        try
        {

            #region -- 变量准备、日志语句准备

            // ExistsInDB is read before __setBO, so the choice between Add and Update reflects the
            // object's state on entry.
            bool isnew = !x.ExistsInDB;

            //将业务数据对象写入数据连接中的数据源
            __setBO(ref x);//【备忘：此时，不需要考虑该对象之前是否存在于数据库。此动作将根据这两者的情况，决定是插入（insert into）还是更新（upd）操作。】

            bool flag = false;

            #endregion

            #region -- 开始事务，执行各个动作

            //启用事务
            BeginTrans(ref act);

            //将相关数据对象写入数据连接中的数据源
            if (isnew)
            {
                flag = Add(true);//将写到数据连接内容的记录，添加到数据源中。
            }
            else
            {
                flag = Update();//更新数据连接中相关的记录到数据源
            }
            if (!flag)
            {
                return false;
            }

            //分析任务的参数，放在 setBo 之后
            bib(x);
            ESType_RuleRelation rela = new ESType_RuleRelation();
            // Called without rename lists, so table and field names stay as they are, and it
            // mainly collects into rela the tables and fields the task refers to; it runs after
            // the row has been written.
            PrepareRelation(ref x, ref rela);

            // The relations are recorded under eRefInInitDataTask for this task's RtId and id; any
            // exception is turned into error 86809 by the catch below.
            if (!__m_repoDesignLocals.cbk(Enum_DataRef_RefType.eRefInInitDataTask, x.RtId, rela.RelaRtts, rela.RelaRtfs,
                           rela.RelaDataTables, rela.RelaDataFields, x.Id.ToString()))
            {
                ThrowError(__m_repoDesignLocals.ErrInfo);
            }

            // The log and message codes depend on isnew, and the app number comes from the current
            // login.
            LogAction((isnew ? 86805 : 86806), GetErrMsg((isnew ? 86807 : 86808), x.Name), (CESEnum_AppNo)this.st.loginInfo.appNo,
                CESEnum_LogType.UserOperation, "", "", "");

            return CommitTrans(ref act);

            #endregion

        }
        catch (Exception ex)
        {
            SetErr(86809, CESEnum_ErrType.None, ex.Message);

            return false;
        }
        finally
        {
            EndTrans(act);
        }
        #endregion
    }

    /// <summary>
    /// 根据任务的 XmlData 生成数据查询条件，按需替换其中的表名、字段名，
    /// rela 用于返回 Relation 的结果。
    /// </summary>
    /// <param name="fConds">表名替换，格式为：原表名:新表名</param>
    /// <param name="pConds">字段替换，格式为：表名.字段名:新字段名,表名.字段名:新字段名,...</param>
    private void PrepareRelation(ref ESInitDataTask x, ref ESType_RuleRelation rela, string fConds = "", string pConds = "")
    {
        // An empty XmlData leaves both x and rela untouched.
        if (string.IsNullOrEmpty(x.XmlData)) { return; }

        #region -- 准备主明细数据表、数据字段的原名以及因替换产生的新名称的变量
        string filterCond = "";

        System.Xml.XmlDocument x1 = new System.Xml.XmlDocument();
        x1.LoadXml(x.XmlData);
        System.Xml.XmlElement x1set = x1.DocumentElement;
        System.Xml.XmlElement n = (System.Xml.XmlElement)x1set.SelectSingleNode("para");

        string mt = Pubfunc.getNodeAttr(n, "mt", "");

        // pConds2 holds "table.field:new" pairs split at commas; f holds fConds split at colons,
        // so f[0] is the old table name and f[1] the new one, for example "T1:T2" gives
        // ["T1","T2"].
        string[] p = null, f = null, pConds2 = null;
        string rs = "";
        if (!string.IsNullOrEmpty(pConds))
        {
           pConds2 = pConds.Split(',');
        }
        if (!string.IsNullOrEmpty(fConds))
        {
           f = fConds.Split(':');
        }
        #endregion
        String pKs;
        #region -- 生成数据查询条件串

        pKs = Pubfunc.getNodeAttr(n, "pk", "");
        foreach (string s in pKs.Split(','))
        {
           // Each main-table key field adds "mt.field <> ''" to the filter, joined by the
           // em.gby(6306) text; the filter uses the old table name.
           Pubfunc.f_appItemToList(mt + "." + s + " <> ''", ref filterCond, " " + em.gby(6306, "") + " ", false);
            //对于连接表达式，如有替换的话，替之。
            string t = s;

            if (pConds2 != null)
            {
                foreach (string pc in pConds2)
                {
                    // Example: mt "T1", fConds "T1:T2", pConds "T2.Code:NewCode"; for key "Code"
                    // the test compares "T2.Code", it matches, and "NewCode" goes into rs.
                    p = pc.Split(':');

                    // A field rule names its table by the new name (RulePubFunc.RedefineRenameParam),
                    // as the detail joins below compare it once mt is replaced.
                    if (p[0] == (f != null && mt == f[0] ? f[1] : mt) + "." + s)
                    {
                        t = p[1];
                        break;
                    }
                }
            }

            Pubfunc.f_appItemToList(t, ref rs, ",", false);
        }

        //重设连接业务主表条件串
        n.SetAttribute("pk", rs);

        //连接主表
        if (f != null)
        {
            // mt is replaced only when it equals the old name, but the attribute is written back
            // whenever fConds is given; from here on mt holds the new name.
            if (mt == f[0])
            {
                mt = f[1];
            }

            n.SetAttribute("mt", mt);
        }
        #endregion

        #region -- 生成数据查询条件串(明细表)

        string dt;
        XmlElement nt;
        foreach (System.Xml.XmlNode nSub in ((XmlElement)n).SelectNodes("t"))
        {
            nt = (XmlElement)nSub;
            dt = Pubfunc.getNodeAttr(nt, "name", "");

            foreach (System.Xml.XmlElement nJion in nt.SelectNodes("jion"))
            {
                // The detail filter uses the detail table's old name, because dt is renamed only
                // after its joins are processed.
                Pubfunc.f_appItemToList(dt + "." + Pubfunc.getNodeAttr(nJion, "fk", "") + " <> ''", ref filterCond, " " + em.gby(6306, "") + " ", false);

                //对于连接表达式，如有替换的话，替之。
                if (pConds2 != null)
                {
                    foreach (string pc in pConds2)
                    {
                        p = pc.Split(':');
                        rs = p[1];
                        // pk is compared against the new main-table name and fk against the old
                        // detail name; each pair re-reads the attribute, so a later pair sees the
                        // value an earlier pair renamed.
                        if (p[0] == mt + "." + Pubfunc.getNodeAttr(nJion, "pk", ""))
                        {
                            //连接明细主表
                            nJion.SetAttribute("pk", rs);
                        }
                        else if (p[0] == dt + "." + Pubfunc.getNodeAttr(nJion, "fk", ""))
                        {
                            //连接明细子表
                            nJion.SetAttribute("fk", rs);
                        }
                    }
                }
            }

            //连接明细子表
            if (f != null)
            {
                if (dt == f[0])
                {
                    dt = f[1];
                }
                nt.SetAttribute("name", dt);
            }
        }

        cRuleSelectRcId a = new cRuleSelectRcId();
        a.RtId = x.RtId;
        a.FilterCond = filterCond;
        // awh gets the combined filter and the same renames; an empty SQL string is treated as an
        // error, reported with a's ErrInfo.
        string sql = a.awh(m_oConnState, fConds, pConds, false);
        if (string.IsNullOrEmpty(sql))
        {
            ThrowError(a.ErrInfo);
        }

        // The relation lists found by the rule are merged into rela, so repeated calls with the
        // same rela accumulate entries.
        Pubfunc.f_mergeSet(a.Rela.RelaDataTables, ref rela.RelaDataTables, ',');
        Pubfunc.f_mergeSet(a.Rela.RelaDataFields, ref rela.RelaDataFields, ',');
        Pubfunc.f_mergeSet(a.Rela.RelaRtts, ref rela.RelaRtts, ',');
        Pubfunc.f_mergeSet(a.Rela.RelaRtfs, ref rela.RelaRtfs, ',');

        //处理
        x.XmlData = x1set.OuterXml; 
        #endregion
    }

    /// <summary>
    /// 按业务主表和任务编号（逗号分隔、一一对应）刷新相关任务的 XmlData 中的表名、字段名。
    /// fConds 为表名替换，pConds 为字段替换，格式同 PrepareRelation。
    /// </summary>
    internal bool RefreshSpec_(string rtIds, string taskIds, string fConds = "", string pConds = "")
    {
        bool act = false;
        try
        {
            BOTable tSub = SubTable("ES_InitDataTask");

            // rtIds and taskIds are paired by position, and the loop follows rts, so taskIds needs
            // at least as many entries; a non-numeric id makes int.Parse throw, and the catch then
            // returns false without committing.
            string[] rts = rtIds.Split(',');
            string[] ids = taskIds.Split(',');

            BeginTrans(ref act);        //开启事物
            ESInitDataTask x = null;
            ESType_RuleRelation rela = null;                    //为关系表的准备做准备
            for (int k = 0; k < rts.Length; k++)
            {                
                // Each query reloads the sub table, so each pair's tasks are refreshed and written
                // before the next pair is read.
                tSub.SetFilter("RtId", rts[k]);
                tSub.SetFilter("TaskId", int.Parse(ids[k]));
                GetSubTableByFilter(tSub.TableName);

                for (int i = 0; i < tSub.RecordNum; i++)
                {
                    x = new ESInitDataTask();
                    x.TaskId = tSub.GetFldValue<int>("TaskId", i);
                    x.RtId = tSub.GetFldValue<string>("RtId", i);
                    x.XmlData = tSub.GetFldValue<string>("XmlData", i);
                    rela = new ESType_RuleRelation();
                    PrepareRelation(ref x, ref rela, fConds, pConds);
                    // Only the XmlData of each loaded row is changed, and Update2DB is limited to
                    // that column.
                    tSub.SetFldValue("XmlData", x.XmlData, i, false, null);
                }
                tSub.Update2DB(-1, "", "XmlData");
            }

            return CommitTrans(ref act);

        }
        catch (Exception ex)
        {
            SetErr("Error in ESInitDataTaskRepo.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            //*，无论成功还是失败，事务处理都要关闭
            EndTrans(act);
        }
    }

	/// <summary>
    /// 重新安排任务的下次执行时间
	/// </summary>
    public bool RefreshSche(ESInitDataTask plan)
    {
        try
        {
            bic(plan.Id);
            
            // The next time is computed from the last run; if that time has already passed, it is
            // recomputed from now, so the new schedule never lies in the past.
            DateTime lastTime = GetLastPTime(plan.Id);
            DateTime nextTime = plan.Schedule.GetNextTime(lastTime);

            if (nextTime < DateTime.Now)
            {
                nextTime = plan.Schedule.GetNextTime(DateTime.Now);
            }

            return NewSche(plan.Id, nextTime);
            

        }
        catch (Exception ex)
        {
            // This method opens no transaction; any exception becomes the error state and the
            // method returns false.
            SetErr(ex);
            return false;
        }
    }


    /// <summary>
    /// Created with the repository, and re-joined to its accessor by each Connect and JoinTrans
    /// overload and again in Delete before use.
    /// </summary>
    private cl __m_repoDesignLocals = new cl();
   


	/// <summary>
    /// 有属性字段唯一性检查
	/// </summary>
    public bool CheckUnique(ESInitDataTask x, ref string msg)
    {
        ClearValues();

        // Fills id, name and type on main record 0 so MainTable.CheckUnique can test them; msg is
        // only written when the check fails.
        MainTable.SetFldValue("TaskId", x.Id, (object)x.Id_0);
        MainTable.SetFldValue("TaskName", x.Name, x.Name_0);
        MainTable.SetFldValue("TaskType", (int)x.TaskType, (int)x.TaskType, 0, null);

        bool ret = MainTable.CheckUnique(0, false);
        if (!ret)
        {
            msg = MainTable.ErrDescription;
        }

        return ret;
    }

	public ESInitDataTasks GetAll()
    {
        ClearValuesAndFilter();

            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.InitData);

            // A failed query returns null, while no matching tasks gives an empty list.
            if (!GetList(true))
            {
                return null;
            }

            ESInitDataTask tmp = null;
            ESInitDataTasks xs = new ESInitDataTasks();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                tmp = __getBO(i);
                xs.Add(tmp.Name, tmp, tmp.Id);

            }

            return xs;
    }

    public ESInitDataTask GetOneTmpDesign(string rtId)
    {
        try
        {
            ClearValuesAndFilter();
            // The first query matches the temporary design task name for this RtId through a like
            // pattern ending in "(%" and fetches only TaskId.
            MainTable.SetFilter("TaskName", "tmp_dgn_initDatatask_" + rtId + "(%", "like");
            MainTable.SetFilter("TaskType", CESEnum_AutoTaskType.InitData);

            if (!MainTable.GetOne("TaskId"))    //querying just id!
            {
                ThrowError(MainTable.ErrInfo);
            }

            int taskId = MainTable.GetFldValue<int>("TaskId", 0);

            // A second full read by that id loads the main and sub rows that __getBO needs; a
            // failure in either query returns null with the error set.
            ClearValuesAndFilter();
            MainTable.SetFilter("TaskId", taskId);

            bool ok = GetOne();
            if (!ok)
            {
                ThrowError(this.ErrInfo);
            }

            ESInitDataTask t = __getBO();
            return t; 
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }
    }

	

}
