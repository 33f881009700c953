/*
 * Stores and loads CAx writer classes through the BOSet table mapping that Init_ sets up: a main
 * table with its view, an alternate key on SuperId plus ClassName, and the ES_CAXWriter sub table
 * joined on ClassId. Reads filter MainTable and convert each row with RowToObj_. Save and
 * UpdateSubOrder write rows inside a transaction, then run the path-adjusting stored procedure
 * through AdjustClassPath_ before committing. Each public method first calls ClearValuesAndFilter,
 * so filters and values from a previous call do not carry over. Failures are recorded with SetErr
 * and signalled by a null or false return.
 */
using System;
using ObraVan;

public class ESCaxWriterClassRepo : BOSet , IErrInfo , IcBOClassRepo //参考ESDocumentClassRepo
{
    /// <summary>
    /// 构造
    /// </summary>
    public ESCaxWriterClassRepo()
    {
        // Init_ runs here so the table and field definitions exist before any read or write on
        // this instance.
        Init_();
    }

    //设置数据表和字段名称, 在Init_()省略[TableFK1.Name] 表示来自表数组中的第1个sub表
    protected override void Init_()
    {
        SetMainTable("ES_CaxWriterClass", "ES_v_CaxWriterClass", "", "", "", "");
        bool bIsPk = true;
        // ClassId 是整数型, 且主键
        AddFldInMain("ClassId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, bIsPk, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("ClassName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("ClassFullName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        // docSuperId 是整数型 的 外键  
        AddFldInMain("SuperId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "ClassId", 0, false, true, "", false, false);
        AddFldInMain("OrdNum", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("Path", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        AddFldInMain("ClassType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);


        // SuperFullName and Level are declared with true in the eighth argument, unlike the stored
        // columns, and ObjToRow_ never writes them; GetAll sorts on Level and RowToObj_ reads
        // SuperFullName.
        AddFldInMain("SuperFullName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        AddFldInMain("Level", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        // SuperId 与 ClassName 不可同时重复
        MainTable.AddAk("SuperId,ClassName", 0);

        AddSubTable("ES_CAXWriter", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // docClassId 是整数型 的 外键  
        AddFldInSub("ES_CAXWriter", "ClassId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        AddFk("ES_CAXWriter", "ClassId", "ClassId", Enum_DelAction.setdefault, Enum_DelAction.none);
    }

    /// <summary>
    /// Left empty: rows and objects are converted by RowToObj_ and ObjToRow_ instead.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Builds an object from row nn of the last query; the default 0 serves GetOne's single row.
    /// LoadingValue keeps the key as it was read, so later writes can pass it alongside the current
    /// ClassId.
    /// </summary>
    private ESCaxWriterClass RowToObj_(int nn = 0)
    {
        ESCaxWriterClass cp = new ESCaxWriterClass();
        cp.ExistsInDB = true;
        cp.ClassId = this.MainTable.GetFldValue<int>("ClassId", nn);
        cp.LoadingValue = cp.ClassId;
        cp.ClassName = this.MainTable.GetFldValue<string>("ClassName", nn);
        cp.SuperId = this.MainTable.GetFldValue<int>("SuperId", nn);
        cp.SuperFullName = this.MainTable.GetFldValue<string>("SuperFullName", nn);
        cp.OrdNum = this.MainTable.GetFldValue<int>("OrdNum", nn);
        cp.Path = this.MainTable.GetFldValue<string>("Path", nn);
        cp.ClassType = (ESClassType)MainTable.GetFldValue<int>("ClassType", nn);

        return cp;
    }

    /// <summary>
    /// Writes the editable columns into row nn; only ClassId is also given its LoadingValue, and
    /// SuperFullName and Level are not written.
    /// </summary>
    private void ObjToRow_(ESCaxWriterClass cp, int nn = 0)
    {
        this.MainTable.SetFldValue("ClassId", cp.ClassId, cp.LoadingValue, nn);
        MainTable.SetFldValue("ClassName", cp.ClassName, nn);
        MainTable.SetFldValue("ClassFullName", cp.ClassFullName, nn);
        MainTable.SetFldValue("SuperId", cp.SuperId, nn);
        MainTable.SetFldValue("OrdNum", cp.OrdNum, nn);
        MainTable.SetFldValue("Path", cp.Path, nn);
        MainTable.SetFldValue("ClassType", (int)cp.ClassType, nn);
    }

    public cBOClasss GetAll(ESClassType classType)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ClassType", (int)classType, "=");

            // Rows are sorted by Level, then by OrdNum within the same Level; a query with no rows
            // yields an empty list, not null.
            if (!MainTable.GetList(false, "", "level,OrdNum"))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }

            cBOClasss lst = new cBOClasss();
            for (int nn = 0; nn < MainTable.RecordNum; nn++)
            {
                //get one 
                cBOClass cp = RowToObj_(nn);
                lst.Add(cp);
            }

            return lst;
        }
        catch (Exception ex)
        {
            SetErr("ESCaxWriterClassRepo.GetAll: " + ex.Message);
            //添加错误信息          
            return null;
        }
    }

    /// <summary>
    /// Returns null both when the query fails, with the error set, and when no row has that id,
    /// with no error set, so callers check the error to tell the two apart.
    /// </summary>
    public cBOClass GetOne(int classId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ClassId", classId);

        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        else
        {
            if (MainTable.RecordNum == 0) return null;
            else return RowToObj_();
        }
    }

    public bool Save(cBOClass x)
    {
        ClearValuesAndFilter();
        bool bIsTopTrans = false;

        try
        {
            BeginTrans(ref bIsTopTrans);
            // A new class takes one id from the SysIdCaxWriterClassId counter before ObjToRow_
            // copies the key into the row.
            if (x.IsNew())
                x.ClassId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdCaxWriterClassId, 1);

            // x must be an ESCaxWriterClass; any other cBOClass makes y null, ObjToRow_ then
            // throws, and the catch returns false.
            ESCaxWriterClass y = x as ESCaxWriterClass;

            ObjToRow_(y);

            if (y.IsNew())
            {
                if (!Add(true, "", true))
                {
                    SetErr(ErrInfo);
                    return false;
                }
            }
            else
            {
                if (!Update(true, "", false, ""))
                {
                    SetErr(ErrInfo);
                    return false;
                }
            }

            //调整ClassPath
            AdjustClassPath_(x.ClassId,x.ClassType);

            // The path procedure has already run inside this transaction, so it is committed
            // together with the row change.
            bool b = CommitTrans(ref bIsTopTrans);
            if (b) //如果提交事务成功
                x.__n517a53d11601961337305597();//重算 Name_0 等用于恢复数据的保存点
            return b;
        }
        catch (Exception ex)
        {
            SetErr("ESCaxWriterClassRepo.Save:" + ex.Message);
            return false;
        }
        finally
        {
            // Runs on every exit, including the early false returns and the catch, with the flag
            // that BeginTrans filled in.
            EndTrans(bIsTopTrans);
        }
    }

    //调整ClassPath
    private void AdjustClassPath_(int id, ESClassType classType)
    {
        // The three ? markers are bound in the order the SetCol calls add parameters: id, then the
        // comma used as split character, then the class type as an int.
        string strSql = "exec ES_p_AdjustCaxWriterClassPath ?,?,? ";

        cESParams cpP = new cESParams();

        DBHelper.SetCol(ref cpP, "id", id, ESDataTypes.esInt); //是 xClassRepo 的
        DBHelper.SetCol(ref cpP, "splitChar", ",", ESDataTypes.esString);//是 xClassRepo 的
        DBHelper.SetCol(ref cpP, "classType", (int)classType, ESDataTypes.esInt);
        m_oDba.ExecSql(ref strSql, cpP);//执行CmdText,存储过程     
    }

    /// <summary>
    /// Refuses to delete a class that still has child classes (rows whose SuperId equals classId,
    /// error 1403), and treats a missing class as already deleted by returning true.
    /// </summary>
    public bool Delete(int classId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ClassId", classId);
        if (!MainTable.GetOne("ClassName"))
        {
            SetErr(MainTable.ErrInfo);
            return false;
        }
        if (MainTable.RecordNum == 0) return true;
        //信息采用小类名称
        string smallClassName = MainTable.GetFldText("ClassName", 0);

        ClearValuesAndFilter();
        MainTable.SetFilter("SuperId", classId);
        //有下属类别时，不允许删除　return false

        if (!MainTable.GetList(false, "", ""))
        {
            SetErr(1405, new string[] { smallClassName });
            return false;
        }

        if (MainTable.RecordNum > 0)
        {
            SetErr(1403, new string[] { });
            return false;
        }

        bool bIsTopTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref bIsTopTrans);
            MainTable.SetFilter("ClassId", classId);
            // Removes the row selected by the ClassId filter set just above, inside the
            // transaction.
            if (!Delete(true, true, true))
                return false;
            bool bCommitted = CommitTrans(ref bIsTopTrans);
            // The action is logged only when the commit succeeded, naming the deleted class.
            if (bCommitted)
                LogAction(1411, GetErrMsg(1411, new string[] { smallClassName }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "");//记录写入日志
            return bCommitted;
        }
        catch (Exception ex)
        {
            SetErr("ESCaxWriterClassRepo.Delete:" + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(bIsTopTrans);
        }
    }


    //根据 lst 更新排序号
    public bool UpdateSubOrder(int superId, cBOClasss lst)
    {
        ClearValuesAndFilter();
        bool bIsTopTrans = false;

        try
        {
            BeginTrans(ref bIsTopTrans);

            for (int i = 0; i < lst.Count; i++)
            {
                MainTable.SetFldValue("ClassId", lst[i].ClassId, lst[i].LoadingValue, i);
                MainTable.SetFldValue("OrdNum", lst[i].OrdNum, i);
            }
            MainTable.Update2DB(-1, "ClassId", "OrdNum");



            // Update2DB's outcome is read from MainTable.ErrNumber, where nonzero means failure.
            if (MainTable.ErrNumber != 0)
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            else
            {
                AdjustClassPath_(superId, lst[0].ClassType);
                return CommitTrans(ref bIsTopTrans);
            }
        }
        catch (Exception ex)
        {
            SetErr("ESCaxWriterClassRepo:UpdateSubOrder:" + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(bIsTopTrans);
        }
    }


}
