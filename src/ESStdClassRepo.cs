/*
 * Maintains a tree of standard classes in ES_StdClass, where each row points to its parent through
 * SuperId and the triple of SuperId, ClassName and StdType must be unique. Every public method
 * first clears the shared MainTable buffer, then fills it through _SetBO0 or filters, runs a
 * base-class operation and reads rows back through _GetBO0. Inserts, updates and reorders run
 * ES_p_AdjustStdClassPath inside the same transaction as the row change, so both commit or fail
 * together. FillStdClassByPath walks a comma-separated path from the top down, reusing existing
 * classes, creating missing ones, and returns the last segment's Id.
 */
using System;
using System.IO;
using ObraVan;
using System.Data.SqlClient;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;
using System.Web;
using System.Runtime;

/// <summary>
/// Repository for standard classes on top of BOSet; the constructor runs Init_, so fields and keys
/// are declared before any other member is used.
/// </summary>
public class ESStdClassRepo : BOSet //继承 BOSet
{
    protected override void Init_()
    {
        SetMainTable("ES_StdClass", "ES_v_StdClass", "", "", "", "");

        AddFldInMain("ClassId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 0, true, CESEnum_SysId.none);
        // SuperId names ClassId as its related field; together with ClassName and StdType it forms
        // the alternate key declared below.
        AddFldInMain("SuperId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "ClassId", 59604);
        AddFldInMain("ClassName", ObraVan.ESDataTypes.Varchar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none);

        // FullName holds the comma-joined names from the top class down, e.g. "A,B" for B under A,
        // as FillStdClassByPath builds it.
        AddFldInMain("FullName", ObraVan.ESDataTypes.Varchar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none);
        AddFldInMain("OrdNum", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInMain("OrdPath", ObraVan.ESDataTypes.Varchar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("Path", ObraVan.ESDataTypes.Varchar, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);

        AddFldInMain("StdType", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("SuperFullName", ObraVan.ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Level", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("UpdTime", ObraVan.ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        // CheckUnique tests against this alternate key, and getStdClassByNameAndSuper filters on
        // the same three columns, so it can match at most one row.
        MainTable.AddAk("SuperId,ClassName,StdType", 0);

        AddSubTable("ES_FillStd");
        AddFldInSub("ES_FillStd", "ClassId", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true);
        AddFk("ES_FillStd", "ClassId", "ClassId", Enum_DelAction.setdefault, Enum_DelAction.none);
    }

    /// <summary>
    /// Copies buffer row nRow into a new item; Id, SuperId and Name also go into their _0 copies,
    /// which _SetBO0 passes back next to the current values. OrdPath, SuperFullName, Level and
    /// UpdTime are not copied.
    /// </summary>
    private ESStdClassItem _GetBO0(int nRow = 0)
    {
        ESStdClassItem item = new ESStdClassItem();

        item.Id = MainTable.GetFldValue<int>("ClassId", nRow);
        item.Id_0 = item.Id;

        item.SuperId = MainTable.GetFldValue<int>("SuperId", nRow);
        item.SuperId_0 = item.SuperId;

        item.Name = MainTable.GetFldValue<string>("ClassName", nRow);
        item.Name_0 = item.Name;

        item.FullName = MainTable.GetFldValue<string>("FullName", nRow);
        item.OrdNum = MainTable.GetFldValue<int>("OrdNum", nRow);
        item.Path = MainTable.GetFldValue<string>("Path", nRow);
        item.StdType = (CESEnum_StdType)MainTable.GetFldValue<int>("StdType", nRow);
        return item;
    }

    /// <summary>
    /// Writes only row 0, so callers clear the buffer first; ClassId, SuperId and ClassName get
    /// both current and _0 values, the other columns the current value only.
    /// </summary>
    private void _SetBO0(ESStdClassItem x)
    {
        int row = 0;

        MainTable.SetFldValue("ClassId", x.Id, x.Id_0, row, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("SuperId", x.SuperId, x.SuperId_0, row, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("ClassName", x.Name, x.Name_0, row, null, Enum_FldValueState.normal, true);
        MainTable.SetFldValue("FullName", x.FullName, row);
        MainTable.SetFldValue("OrdNum", x.OrdNum, row);
        MainTable.SetFldValue("Path", x.Path, row);
        MainTable.SetFldValue("StdType", (int)x.StdType, row);


    }

    /// <summary>
    /// 构造函数
    /// </summary>
    public ESStdClassRepo()
        : base()
    {
        Init_();
    }

    /// <summary>
    /// Inserts when Id is 0 and updates otherwise, returning whether that operation committed. A
    /// failed insert resets Id to 0, because _New has already replaced it from GetSysId, so a
    /// retried Save inserts again.
    /// </summary>
    public bool Save(ref ESStdClassItem x)
    {
        bool isNew = false;
        if (x.Id == 0)
        {
            isNew = _New(ref x);
            if (!isNew)
            {
                x.Id = 0;
            }
        }
        else
        {
            isNew = _Save(ref x);
        }

        return isNew;
    }

    /// <summary>
    /// 内部函数
    /// 新增
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    private bool _New(ref ESStdClassItem x)
    {
        x.Id = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdStdClass);

        ClearValuesAndFilter();
        _SetBO0(x);

        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);

            // An early return still reaches finally, so EndTrans runs with the flag BeginTrans
            // set.
            if (!base.Add(false, "", true))
            {
                return false;
            }

            // Runs inside the open transaction, so the procedure's path changes are committed or
            // discarded together with the new row.
            this.AdjustStdClassPath(x.Id, x.StdType);


            this.LogAction(59608, GetErrMsg(59608) + x.Name, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            bool blnCom = CommitTrans(ref bTrans);
            if (blnCom)
            {
                // The item is flagged as existing only after a successful commit.
                x._SetExist();
            }
            return blnCom;
        }
        catch (Exception e)
        {
            SetErr(59601, e.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Runs ES_p_AdjustStdClassPath for one class and StdType, passing a comma as the separator,
    /// the same one FullName uses. The SetCol calls add id, separator and StdType in that order for
    /// the three ? placeholders.
    /// </summary>
    private void AdjustStdClassPath(int id = 0, CESEnum_StdType StdType = CESEnum_StdType.unknown)
    {
        #region sql

        string sql = "exec ES_p_AdjustStdClassPath ?,?,?";

        cESParams prms = new cESParams();
        DBHelper.SetCol(ref prms, "id", id, ESDataTypes.Int);
        DBHelper.SetCol(ref prms, "splitChar", ",");
        DBHelper.SetCol(ref prms, "StdType", (int)StdType, ESDataTypes.Int);

        m_oDba.ExecSql(ref sql, prms);

        #endregion
    }

    /// <summary>
    /// 内部函数 修改
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    private bool _Save(ref ESStdClassItem x)
    {
        ClearValuesAndFilter();
        _SetBO0(x);

        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);

            // _Save expects x.Id to name an existing row; Save only sends non-zero Ids here.
            if (!base.Update(false))
            {
                return false;
            }

            this.AdjustStdClassPath(x.Id, x.StdType);


            LogAction(59609, GetErrMsg(59609) + x.Name, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            bool blnCom = CommitTrans(ref bTrans);
            if (blnCom)
            {
                x._SetExist();
            }
            return blnCom;
        }
        catch (Exception e)
        {
            // Update failures are reported as 59602, inserts as 59601.
            SetErr(59602, e.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    

    /// <summary>
    /// Deletes by ClassId and returns base.Delete's result; no transaction is opened here and
    /// AdjustStdClassPath is not called.
    /// </summary>
    public bool DeleteItem(int id)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ClassId", id);
        if (!base.Delete())
        {
            return false;
        }

        return true;
    }

    

    /// <summary>
    /// Returns all classes of one StdType, or of every type when stdType is unknown, sorted by
    /// Level then OrdNum; null with the error set when the read fails or throws.
    /// </summary>
    public ESStdClass GetAll(CESEnum_StdType stdType = CESEnum_StdType.unknown)
    {
        try
        {
            ClearValuesAndFilter();

            if (stdType != CESEnum_StdType.unknown)
            {
                MainTable.SetFilter("StdType", (int)stdType);
            }

            if (!MainTable.GetList(false, "", "level,OrdNum"))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }

            ESStdClass x = new ESStdClass();
            ESStdClassItem item = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                item = _GetBO0(i);

                x.Add(item);
            }
            return x;
        }
        catch(Exception e)
        {
            SetErr(59605, e.Message);
            return null;
        }
    }

    /// <summary>
    /// Takes comma-separated StdType numbers: "1,3" opens an in filter with 1 and adds 3. Null or
    /// empty returns all types; a non-numeric entry throws in int.Parse and is reported as 59605.
    /// </summary>
    public ESStdClass GetAll(string stdTypes = "")
    {
        try
        {
            ClearValuesAndFilter();

            if (!string.IsNullOrEmpty(stdTypes))
            {
                string[] split = stdTypes.Split(',');

                MainTable.SetFilter("StdType", int.Parse(split[0]), "in");

                for (int i = 1; i < split.Length; i++)
                {
                    MainTable.AddValue2Filter("StdType", int.Parse(split[i]));
                }
            }

            if (!MainTable.GetList(false, "", "level,OrdNum"))
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }

            ESStdClass x = new ESStdClass();
            ESStdClassItem item = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                item = _GetBO0(i);

                x.Add(item);
            }
            return x;
        }
        catch (Exception e)
        {
            SetErr(59605, e.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns null both when the read fails and, with error 59606, when no row has that ClassId.
    /// </summary>
    public ESStdClassItem GetOne(int id)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ClassId", id);
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            SetErr(59606);
            return null;
        }

        ESStdClassItem item = _GetBO0();
        return item;
    }

    /// <summary>
    /// Sets OrdNum from the order of subIds: "7,3,9" puts ClassId 7, 3 and 9 in rows 0 to 2 with
    /// OrdNum 1, 2 and 3. Only those two columns go to Update2DB, then paths are recomputed for id
    /// in the same transaction.
    /// </summary>
    public bool UpdateSubOrder(int id, string subIds, int stdType)
    {
        bool bTrans = false;

        try
        {
            ClearValuesAndFilter();

            string[] arySubId = subIds.Split(',');
            int classId = 0;
            for (int i = 0; i < arySubId.Length; i++)
            {
                classId = int.Parse(arySubId[i]);
                MainTable.SetFldValue("ClassId", classId, classId, i);
                MainTable.SetFldValue("OrdNum", i + 1, i);
            }

            BeginTrans(ref bTrans);

            if (!MainTable.Update2DB(-1, "ClassId", "OrdNum"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            this.AdjustStdClassPath(id, (CESEnum_StdType)stdType);

            this.LogAction(59612, GetErrMsg(59612,subIds), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            bool b = CommitTrans(ref bTrans);
            return b;
        }
        catch (Exception e)
        {
            SetErr("Error in ESStdClass.UpdateSubOrder: " + e.Message, CESEnum_ErrType.Customed);
            // This path rolls back explicitly before EndTrans runs in finally.
            RollbackTrans(ref bTrans);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Loads a probe item holding only the alternate-key values into row 0 and asks MainTable
    /// whether that triple is free; a false result carries MainTable's error text.
    /// </summary>
    public bool CheckUnique(int superId, int stdType, string className)
    {
        ESStdClassItem x = new ESStdClassItem();
        x.SuperId = superId;
        x.StdType = (CESEnum_StdType)stdType;
        x.Name = className;
        ClearValuesAndFilter();

        _SetBO0(x);

        bool b = MainTable.CheckUnique();
        if (!b)
        {
            SetErr(MainTable.ErrInfo);
        }
        
        return b;
    }

    /// <summary>
    /// path:人事专员,高级专员
    /// return :高级专员的id
    /// </summary>
    /// <param name="path"></param>
    /// <param name="stdType"></param>
    /// <returns></returns>
    internal int classpath_get_id_from_name(string path, CESEnum_StdType stdType) => FillStdClassByPath(path, stdType);

    /// <summary>
    /// GetId, GetClassId, GetClassIdByName, cta and GetClsId2 all forward unchanged to
    /// FillStdClassByPath, like classpath_get_id_from_name.
    /// </summary>
    internal int GetId(string path, CESEnum_StdType stdType) => FillStdClassByPath(path, stdType);

    internal int GetClassId(string path, CESEnum_StdType stdType) => FillStdClassByPath(path, stdType);

    internal int GetClassIdByName(string path, CESEnum_StdType stdType) => FillStdClassByPath(path, stdType);

    internal int cta(string path, CESEnum_StdType stdType) => FillStdClassByPath(path, stdType);

    internal int GetClsId2(string path, CESEnum_StdType stdType) => FillStdClassByPath(path, stdType);

    /// <summary>
    /// For "A,B", A is looked up under the SuperId of a fresh item and created if missing, then B
    /// under A's Id; a created B gets FullName "A,B" and B's Id is returned. Returns 0 for an empty
    /// path or a failed insert; classes created for earlier segments stay.
    /// </summary>
    internal int FillStdClassByPath(string path, CESEnum_StdType stdType)
    {
        if (string.IsNullOrEmpty(path))
        {
            return 0;
        }

        string[] splitClass = path.Split(',');
        ESStdClassItem item = new ESStdClassItem();
        ESStdClassItem itemSuper = new ESStdClassItem();
        for (int i = 0; i < splitClass.Length; i++)
        {
            item = new ESStdClassItem();
            item.Name = splitClass[i];
            item.SuperId = itemSuper.Id;
            item.StdType = stdType;

            item = getStdClassByNameAndSuper(item.Name, item.SuperId, item.StdType);
            if (item == null)
            {
                item = new ESStdClassItem();
                item.Name = splitClass[i];
                item.SuperId = itemSuper.Id;
                item.StdType = stdType;
                if (!string.IsNullOrEmpty(itemSuper.FullName))
                {
                    item.FullName = itemSuper.FullName + "," + item.Name;
                }
                else
                {
                    item.FullName = item.Name;
                }

                // If _New fails, item.Id has already been set from GetSysId, so stop and return 0.
                if (!_New(ref item))
                {
                    return 0;
                }
                // The found or created class is the parent for the next segment; after the last
                // segment item is the class returned.
                itemSuper = item;
            }
            else
            {
                itemSuper = item;
            }
        }

        return item.Id;
    }

    /// <summary>
    /// Returns null when the read leaves no row in the buffer, otherwise row 0.
    /// </summary>
    private ESStdClassItem getStdClassByNameAndSuper(string name, int superId, CESEnum_StdType stdType)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ClassName", name);
        MainTable.SetFilter("SuperId", superId);
        MainTable.SetFilter("StdType", stdType);
        MainTable.GetOne();
        if (MainTable.RecordNum == 0)
        {
            return null;
        }
        return _GetBO0();
    }
}
