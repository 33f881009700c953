/*
 * Maps departments between the ES_Dept table (read through the ES_v_Dept view) and ESDept objects,
 * and copies them from the central ESSystem database into application databases. Init_ declares
 * the columns, alternate keys, sub tables and delete-blocking foreign keys. ReadDept and WriteDept
 * move one row to and from an ESDept, and GetOne, GetList and the two Save overloads build on them
 * inside transactions; every save ends by running ES_p_AdjustDeptPath. Optional added properties
 * live in ES_DeptAddProp columns APF01 to APF50, with picture columns holding picture numbers. The
 * repository holds state in curDept and in its current connection, which the Sync methods switch
 * between databases with Connect, so the order of calls matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using System.IO;


using ObraVan;
using System.Windows.Forms;

using System.Xml.Serialization;
using System.Security.Cryptography;


public class ESDeptRepo : BOSet
{
    /// <summary>
    /// Error numbers handed to SetErr and to the restrict foreign keys; when a delete is blocked by
    /// rows in a linked table, the number of that key is reported.
    /// </summary>
    private enum ErrNo
    {
        dept_not_found = 1001,
        can_not_delete_bcz_sub_exists = 1007,
        can_not_delete_bcz_user_exists = 1008,
        can_not_delete_bcz_use_to_define_super_role=1009,
        can_not_delete_bcz_userMgr_exists=1011,
        Undefined = -1
    }
    
    /// <summary>
    /// Base for field lengths in Init_: LenUnit/20 gives 50 for DeptName, LenUnit/50 gives 20 for
    /// SuperNo and LenUnit/5 gives 200 for DispName.
    /// </summary>
    private const int LenUnit = 1000;

    /// <summary>
    /// Current department shared by GetOne, Save, CheckUnique and SetAdmin. GetBO_ replaces it with
    /// a new ESDept on each read, so a reference returned earlier is not changed by the next load.
    /// </summary>
    private ESDept curDept = new ESDept();
    public ESDept MyObj
    {
        get
        {
            return curDept;
        }
    }

    /// <summary>
    /// Declares the table layout; the constructor runs it before any read or write, because
    /// ReadDept and WriteDept address columns by the names given here.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_Dept", "ES_v_Dept", GetDisplayName(Enum_DispName.ES_Dept));
        AddFldInMain("DeptId", ESDataTypes.ESInt, "", "", 0, true, CESEnum_SysId.SysIdDeptId, false, "", "", 0, false, true);
        AddFldInMain("DeptNo", ESDataTypes.ESString, GetDisplayName(Enum_DispName.dept_no), "", 200);
        AddFldInMain("DeptName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.dept_name), "", LenUnit/20);

        // SuperId points at DeptId of another row; the number passed is the value of
        // ErrNo.can_not_delete_bcz_sub_exists.
        AddFldInMain("SuperId", ESDataTypes.ESInt, "", "", 0,false, CESEnum_SysId.none, false, "", "DeptId",1007);
        AddFldInMain("SuperNo", ESDataTypes.ESString, GetDisplayName(Enum_DispName.dept_superNo), "", LenUnit / 50, false, CESEnum_SysId.none, true);
        AddFldInMain("Path", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DispName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.dept_name), "", LenUnit / 5);


        AddFldInMain("FullName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.dept_fullName), "", 500, false, CESEnum_SysId.none, true);
        AddFldInMain("IsOrg", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.dept_isOrg), "", 0);
        AddFldInMain("IsOuter", ESDataTypes.ESInt, GetDisplayName(Enum_DispName.dept_isOuter), "", 0);
        AddFldInMain("OrdNum", ESDataTypes.ESInt, "", "", 0);//排序序号
        AddFldInMain("SuperFullName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.dept_superFullName), "", 500, false, CESEnum_SysId.none, true);
        AddFldInMain("Level", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("UpdTime", ESDataTypes.ESDate);
        AddFldInMain("LinkId", ESDataTypes.ESInt);

        // Two alternate keys: DeptNo is unique on its own, and DeptName is unique only within the
        // same SuperId, so two departments may share a name under different parents. CheckUnique
        // tests these keys.
        MainTable.AddAk("DeptNo");
        MainTable.AddAk("DeptName,SuperId");

        // Admin assignments per department, written by SetAdmin and read by GetAdmin.
        AddSubTable("ES_DeptAdmin", "ES_v_DeptAdmin");
        AddFldInSub("ES_DeptAdmin", "DeptId", ESDataTypes.ESInt);
        AddFldInSub("ES_DeptAdmin", "UserId", ESDataTypes.ESInt);
        AddFldInSub("ES_DeptAdmin", "UpdTime", ESDataTypes.ESDate);
        AddFk("ES_DeptAdmin", "DeptId", "DeptId", Enum_DelAction.none);
        
        AddSubTable("ES_Job","");
        AddFldInSub("ES_Job", "DeptId", ESDataTypes.ESInt);
        AddFldInSub("ES_Job", "RoleId", ESDataTypes.ESInt);
        AddFk("ES_Job", "DeptId", "DeptId");

        // ES_User is declared only so the restrict key below can stop deleting a department that
        // still has users, reporting ErrNo.can_not_delete_bcz_user_exists.
        AddSubTable("ES_User", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_User", "UserName", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", true);
        AddFldInSub("ES_User", "DeptId", ESDataTypes.ESInt);
        AddRestrictFk("ES_User", (int)ErrNo.can_not_delete_bcz_user_exists, "DeptId", "DeptId");

        AddSubTable("ES_Role", "", GetDisplayName(Enum_DispName.ES_Role));
        AddFldInSub("ES_Role", "RoleName", ESDataTypes.ESString, GetDisplayName(Enum_DispName.role_name),"",0,false,CESEnum_SysId.none,false,"",true,"",true);
        AddFldInSub("ES_Role", "SuperDeptId", ESDataTypes.ESInt,GetDisplayName(Enum_DispName.role_superDeptId));
        // A role whose SuperDeptId names this department also blocks its deletion.
        AddRestrictFk("ES_Role", (int)ErrNo.can_not_delete_bcz_use_to_define_super_role, "DeptId", "SuperDeptId");
        
        // Rows in ES_v_UserMgrDesc referring to the department block deletion with
        // ErrNo.can_not_delete_bcz_userMgr_exists.
        AddSubTable("ES_v_UserMgrDesc", "", GetDisplayName(Enum_DispName.ES_UserMgr));
        AddFldInSub("ES_v_UserMgrDesc", "UserId", ESDataTypes.ESInt);
        AddFldInSub("ES_v_UserMgrDesc", "DeptId", ESDataTypes.ESInt);
        AddFldInSub("ES_v_UserMgrDesc", "UserName", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", true);
        AddFldInSub("ES_v_UserMgrDesc", "RoleName", ESDataTypes.ESString);
        AddFldInSub("ES_v_UserMgrDesc", "DeptName", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", true);
        AddFldInSub("ES_v_UserMgrDesc", "MgrName", ESDataTypes.ESString);
        AddRestrictFk("ES_v_UserMgrDesc", (int)ErrNo.can_not_delete_bcz_userMgr_exists, "DeptId", "DeptId");

        AddFk("ES_AclDept", "DeptId", "DeptId");
        
        AddActualFk("ES_UserRole", "DeptId", "DeptIds");
        AddFk("ES_UserRole_Dept", "DeptId", "DeptId");

        // Links departments to applications; GetDeptAppList, SaveDeptApp and DelDeptApp use it
        // against the ESSystem database.
        AddSubTable("ES_DeptApp", "");
        AddFldInSub("ES_DeptApp", "DeptId", ESDataTypes.ESInt);
        AddFldInSub("ES_DeptApp", "AppId", ESDataTypes.ESInt);
        // Added-property rows are declared with a cascade delete action, unlike the restrict keys
        // above.
        AddFk("ES_DeptAddProp", "DeptId", "DeptId", Enum_DelAction.cascade);

    }

    protected override void GetBO_()
    {
        curDept = ReadDept();
    }

    /// <summary>
    /// Copies one loaded row, by index, into a new ESDept. IsOrg and IsOuter are stored as ints and
    /// only the value 1 reads as true. The row is marked ExistsInDB so a later Save updates instead
    /// of inserting, and Id, No, Name and SuperId are also copied into the _orig fields so
    /// WriteDept can pass old and new key values.
    /// </summary>
    private ESDept ReadDept(int record=0)
    {
        ESDept dept = new ESDept();
        dept.Id = MainTable.GetFldValue<int>("DeptId", record);
        dept.No = MainTable.GetFldValue<string>("DeptNo", record);
        dept.Name = MainTable.GetFldValue<string>("DeptName", record);
        dept.FullName = MainTable.GetFldValue<string>("FullName", record);
        dept.DispName = MainTable.GetFldValue<string>("DispName", record);
        dept.Path = MainTable.GetFldValue<string>("Path", record);

        dept.SuperId = MainTable.GetFldValue<int>("SuperId", record);
        dept.SuperNo = MainTable.GetFldValue<string>("SuperNo", record);
        dept.SuperFullName = MainTable.GetFldValue<string>("SuperFullName", record);
        dept.IsOrg = MainTable.GetFldValue<int>("IsOrg", record) == 1;
        dept.IsOuter = MainTable.GetFldValue<int>("IsOuter", record) == 1;
        dept.OrdNum = MainTable.GetFldValue<int>("OrdNum", record);
        dept.LinkId = MainTable.GetFldValue<int>("LinkId", record);
        dept.Level = MainTable.GetFldValue<int>("Level", record);
        dept.ExistsInDB = true;
        dept.Id_orig = dept.Id;
        dept.No_orig = dept.No;
        dept.Name_orig = dept.Name;
        dept.SuperId_orig = dept.SuperId;

        return dept;
    }

    protected override void SetBO_()
    {
        WriteDept(curDept);
    }

    /// <summary>
    /// Writes an ESDept into the main table. ClearValues runs first so values from an earlier
    /// department do not remain. The four key columns are written with their original values; Path,
    /// FullName, Level, SuperNo and SuperFullName are not written here, and saves call
    /// ES_p_AdjustDeptPath afterwards.
    /// </summary>
    private void WriteDept(ESDept x, int record=0)
    {
        ClearValues();
        MainTable.SetFldValue("DeptId", x.Id, x.Id_orig, record);
        MainTable.SetFldValue("DeptNo", x.No, x.No_orig, record);
        MainTable.SetFldValue("DeptName", x.Name, x.Name_orig, record);
        MainTable.SetFldValue("SuperId", x.SuperId, x.SuperId_orig, record);

        MainTable.SetFldValue("DispName", x.DispName, record);
        MainTable.SetFldValue("IsOrg", x.IsOrg ? 1 : 0, record);
        MainTable.SetFldValue("IsOuter", x.IsOuter ? 1 : 0, record);
        MainTable.SetFldValue("OrdNum", x.OrdNum, record);
        MainTable.SetFldValue("LinkId", x.LinkId, record);
    }

    public ESDeptRepo()
    {
        Init_();
    }

    /// <summary>
    /// Saves one department: writes it into the main table, joins the caller's accessor if given,
    /// inserts or updates, optionally stores added properties, runs ES_p_AdjustDeptPath for this
    /// id, then commits. trans is passed by ref to BeginTrans and to EndTrans in finally, so every
    /// exit, including the early false returns and exceptions, reaches EndTrans.
    /// </summary>
    public bool Save(ESDept x,IDBAccessor dba=null, ESAddPropSettings addPropSettings=null)
    {
        bool trans = false;
        try
        {
            curDept = x;
            SetBO_();
            if (dba != null)
            {
                JoinTrans(dba);
            }
            BeginTrans(ref trans);

            // isNew is taken before any id is assigned, so SetAddProp still sees a department
            // inserted in this call as new.
            bool isNew = curDept.Id == 0 || !curDept.ExistsInDB;
            bool ret = false;
            int id = 0;
            if (curDept.Id == 0 || !curDept.ExistsInDB)
            {
                // An id is drawn from the SysIdDeptId sequence only when Id is 0; a department
                // with an Id but ExistsInDB false is inserted under its own Id.
                if (curDept.Id == 0)
                {
                    id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDeptId);
                    SetMainFldValue("DeptId", id);
                    // In the ESSystem database, compared without case, a new department links to
                    // itself: LinkId gets the same id as DeptId.
                    if (st.db.ToLower() == "essystem")
                    {
                        SetMainFldValue("LinkId", id);
                    }
                }
                ret = Add();
                // A user-operation log entry is written only outside the ESSystem database.
                if (st.db.ToLower() != "essystem")
                {
                    ESLogItem log = new ESLogItem(GetErrMsg(1003), GetErrMsg(1017, x.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                    DBHelper.LogAction(log, m_oDba,m_oConnState);
                }
                // id stays 0 unless an id was drawn above, so only a freshly numbered department
                // has its Id updated here.
                if (ret && id != 0)
                {
                    curDept.Id = id;
                }
            }
            else
            {
                ret = Update();
                if (st.db.ToLower() != "essystem")
                {
                    ESLogItem log = new ESLogItem(GetErrMsg(1005), GetErrMsg(1018, x.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                    DBHelper.LogAction(log, m_oDba, m_oConnState);
                }
            }
            if (!ret)
            {
                return false;
            }

            if(addPropSettings!=null)
            {
                // Added properties are saved in the same transaction; isNew, or no row yet, chooses
                // insert or update of the ES_DeptAddProp row.
                ret = SetAddProp(x.AddProp, curDept.Id,addPropSettings, isNew, dba);
                if (!ret)
                {
                    return false;
                }
            }

            // Runs the path procedure with this department's id and "-" as separator, inside the
            // same transaction, before commit.
            string sql = "exec ES_p_AdjustDeptPath ?,?";
            cESParams inPms = new cESParams();
            inPms.SetInt(0, "id", curDept.Id);
            inPms.SetText(1, "splitChar", "-");
            m_oDba.ExecSql(ref sql, inPms, null, false, null);

            ret = CommitTrans(ref trans);
            if (ret && curDept.Id == 0)
            {
                curDept.Id = id;
                curDept.LinkId = id;
            }
            if (ret)
            {
                // The object's initial states are refreshed only after a successful commit; a
                // failed save leaves them as before.
                curDept.UpdateValuesInitialStates();
            }
            return ret;
        }
        catch (Exception err)
        {
            SetErr(err);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    /// <summary>
    /// Saves a list of departments in one transaction. The "_root" entry is skipped. Each item is
    /// written after clearing values and filter, new ones get an id from the sequence that is also
    /// stored back into the caller's object, and the first failing add or update returns false.
    /// ES_p_AdjustDeptPath then runs once with id 0. This overload writes no log entries, sets no
    /// LinkId and stores no added properties.
    /// </summary>
    public bool Save(ESDepts depts)
    {
        ClearErr();
        bool trans = false;
        try
        {
            BeginTrans(ref trans);

            bool ret = false;
            int id = 0;
            
            for (int i = 0; i < depts.Count; i++)
            {
                this.ClearValuesAndFilter();
                ESDept x = depts.Item(i);
                if (x.No == "_root")
                {
                    continue;
                }

                WriteDept(x);
                
                if (x.Id == 0 || !x.ExistsInDB)
                {
                    if (x.Id == 0)
                    {
                        id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDeptId);
                        SetMainFldValue("DeptId", id);
                        x.Id = id;
                    }
                    ret = Add();
                }
                else
                {
                    ret = Update();
                }
                if (!ret)
                {
                    return false;
                }
            }

            string sql = "exec ES_p_AdjustDeptPath ?,?";
            cESParams inPms = new cESParams();
            inPms.SetInt(0, "id", 0);
            inPms.SetText(1, "splitChar", "-");
            m_oDba.ExecSql(ref sql, inPms, null, false, null);

            ret = CommitTrans(ref trans);
            return ret;
        }
        catch (Exception err)
        {
            SetErr(err);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    /// <summary>
    /// Writes the added-property row for one department: builds the APF table, decides between
    /// insert and update, converts picture values into picture records, then inserts or updates the
    /// row, all in the caller's transaction when dba is given.
    /// </summary>
    private bool SetAddProp(CESType_DeptAddProp addProp, int deptId, ESAddPropSettings settings, bool isNew,
        IDBAccessor dba = null)
    {
        bool trans = false;
        try
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }
            BeginTrans(ref trans);
            int rec = 0;
            string fldName = "";
            string key = "DeptId";
            object fldValue = null;
            ESAddPropSetting setting = null;
            List<CESType_PicOrLinkInfo> picsOrLinks = new List<CESType_PicOrLinkInfo>();
            CESType_PicOrLinkInfo picOrLink;
            string tmp = "";
            string sourcePath = "";
            bool keep = false;
            
            // key receives the configured column names plus UpdTime; Add2DB and Update2DB below
            // use it as the list of columns to write.
            BOTable tbl = GenAddPropTable(settings, ref key);
            if (!isNew)
            {
                // Update falls back to insert when the department has no property row yet.
                tbl.SetFilter("DeptId", deptId);
                tbl.GetOne();
                isNew = (tbl.RecordNum == 0);
                tbl.ClearValuesAndFilter();
            }
            tbl.SetFldValue("DeptId", deptId, deptId);
            // Walks all fifty columns APF01 to APF50; for example i = 7 gives "APF07". A setting
            // is looked up by the bracketed name, such as "[APF07]".
            for (int i = 1; i <= 50; i++)
            {
                fldName = "APF" + i.ToString().PadLeft(2,'0');
                keep = true;
                fldValue = addProp.List[fldName];
                setting = settings.FindByRealName("[" + fldName + "]");
                // Picture columns hold a file path on input. A null value keeps an empty picture
                // number; a path to a file that does not exist sets keep to false, so no picture
                // record is made and the value is stored unchanged; an existing file gets a new
                // number from the SysIdPicNo sequence plus its file name and extension.
                if (setting != null && setting.BaseType == CESEnum_BaseType.esBaseTypePic)
                {
                    picOrLink = new CESType_PicOrLinkInfo();
                    if (fldValue == null)
                    {
                        picOrLink.no = "";
                    }
                    else if (!File.Exists(fldValue.ToString()))
                    {
                        keep = false;
                    }
                    else
                    {
                        picOrLink.no = DBHelper.GetSysId_s(this.m_oDba, CESEnum_SysId.SysIdPicNo);
                        tmp = Pubfunc.GetPureFileName(fldValue.ToString(), ref sourcePath);
                        picOrLink.fileName = tmp;
                        picOrLink.sourcePath = fldValue.ToString();
                        picOrLink.fileType = Pubfunc.GetFileExtend(tmp);
                    }
                    // Each kept picture gets an rcId made of department id and column, so
                    // department 12 and column APF03 give "12_APF03", and the column itself then
                    // stores the picture number instead of the path.
                    if (keep)
                    {
                        picOrLink.rcId = deptId + "_" + fldName;
                        picOrLink.rtfId = setting.Id;
                        picOrLink.sh = 0;
                        picOrLink.r = 0;
                        picOrLink.c = 0;
                        picOrLink.useFor = CESEnum_CasePicUseFor.addProp;
                        picsOrLinks.Add(picOrLink);
                        fldValue = picOrLink.no;
                    }
                }
                tbl.SetFldValue(fldName, fldValue, rec, false, null, Enum_FldValueState.normal, true, false, true);
            }
            // Picture records are written before the property row, through AddPicsOrLinks, which
            // joins this repository's accessor.
            AddPicsOrLinks(picsOrLinks);

            bool ret = false;
            // An insert writes the key columns; an update writes the same columns to the row
            // matched on DeptId.
            if (isNew)
            {
                ret = tbl.Add2DB(-1, key, true);
            }
            else
            {
                ret = tbl.Update2DB(-1, "DeptId", key);
            }
            if (!ret)
            {
                SetErr(tbl.ErrInfo);
                return false;
            }
            else
            {
                return CommitTrans(ref trans);
            }
        }
        catch (Exception err)
        {
            SetErr("Error in Dept.SetAddProp: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }
    /// <summary>
    /// 生成与自定义字段对应的BOTable
    /// </summary>
    /// <param name="settings"></param>
    /// <param name="key">返回所有自定义字段别名字符串，以 ， 分隔</param>
    /// <returns></returns>
    internal BOTable GenAddPropTable(ESAddPropSettings settings, ref string key)
    {
        // Builds a table over ES_DeptAddProp with DeptId, all fifty APF columns and UpdTime. A
        // column with no setting becomes a string of length 50 and stays out of key; a configured
        // column takes its base type, its D value and its length L, and is added to key. UpdTime
        // is always added last, so with only APF01 and APF05 configured key lists APF01, APF05 and
        // UpdTime; GetDeptsAddProp splits it on commas.
        BOTable tbl = new BOTable();
        tbl.Connect(this.m_oConnState);
        tbl.SetTableName("ES_DeptAddProp");
        tbl.AddField("DeptId", ESDataTypes.ESInt);
        int i = 0;
        string fldName = "";
        ESAddPropSetting setting = null;
        for (i = 1; i <= 50; i++)
        {
            fldName = "APF" + i.ToString().PadLeft(2, '0');
            setting = settings.FindByRealName("[" + fldName + "]");
            if (setting == null)
            {
                tbl.AddField(fldName, DBHelper.BaseType2DataType(CESEnum_BaseType.esBaseTypeString), "", "", 50);
            }
            else
            {

                tbl.AddField(fldName, DBHelper.BaseType2DataType(setting.BaseType, 0, setting.D), "", "", setting.L);
                Pubfunc.f_appItemToList(fldName, ref key);
            }
        }
        tbl.AddField("UpdTime", DBHelper.BaseType2DataType(CESEnum_BaseType.esBaseTypeDate));
        Pubfunc.f_appItemToList("UpdTime", ref key);
        return tbl;
    }

    /// <summary>
    /// 根据部门id获取该部门所设置的附件属性
    /// </summary>
    /// <param name="deptId"></param>
    /// <returns></returns>
    private CESType_DeptAddProp GetDeptAddProp(int deptId)
    {
        
        // Loads every added-property setting through a separate settings repository on the same
        // st, reads one row for the department, and returns all fifty values keyed by column name
        // such as "APF01". GetDeptsAddProp instead keys values by setting name.
        ESAddPropSettingRepo repo = new ESAddPropSettingRepo();
        repo.Connect(this.st);
        int cnt = 0;
        ESAddPropSettings settings = repo.GetAll(ref cnt);
        string key = "";
        BOTable tbl = GenAddPropTable(settings, ref key);
        tbl.SetFilter("DeptId", deptId);
        tbl.GetOne();
        int i = 0;
        string fldName="";
        CESType_DeptAddProp addProp=new CESType_DeptAddProp();
        addProp.DeptId=tbl.GetFldValue<int>("DeptId",i);
        for (i = 1; i <= 50; i++)
        {
            fldName = "APF" + i.ToString().PadLeft(2, '0');
            addProp.List.Add(fldName,tbl.GetFldValue<object>(fldName,0));
        }
        return addProp;
    }

    /// <summary>
    /// 根据部门id集合批量获取附加属性
    /// </summary>
    /// <param name="deptIds">部门id集合，以，分割</param>
    /// <param name="settings"></param>
    /// <returns></returns>
    public Dictionary<int, CESType_DeptAddProp> GetDeptsAddProp(string deptIds,ESAddPropSettings settings)
    {
        // Returns null for an empty id list. The first id starts the filter and each further id is
        // added to it, so "3,8,9" reads the rows for those three departments in one query.
        string key = "";
        BOTable tbl = GenAddPropTable(settings, ref key);
        if (string.IsNullOrEmpty(deptIds))
        {
            return null;
        }
        string[] deptIdList = deptIds.Split(',');
        tbl.SetFilter("DeptId", deptIdList[0]);
        for (int i = 1; i < deptIdList.Length; i++)
        {
            tbl.AddValue2Filter("DeptId", deptIdList[i]);
        }
        tbl.GetList(false);
        Dictionary<int, CESType_DeptAddProp> addProps = new Dictionary<int, CESType_DeptAddProp>();
        // With no configured columns the result is an empty dictionary. Otherwise each row becomes
        // one entry keyed by DeptId; Dictionary.Add throws if a DeptId appears twice.
        if (!string.IsNullOrEmpty(key))
        {
            string[] keyList = key.Split(',');
            ESCasePic pic = new ESCasePic();
            pic.Connect(this.m_oDba);
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                CESType_DeptAddProp addProp = new CESType_DeptAddProp();
                addProp.DeptId = tbl.GetFldValue<int>("DeptId", i);

                for (int j = 0; j < keyList.Length;j++)
                {
                    // UpdTime is skipped because it has no setting to look up.
                    if (keyList[j].ToLower() == "updtime")
                    {
                        continue;
                    }
                    ESAddPropSetting setting = settings.FindByRealName(string.Format("[{0}]", keyList[j]));
                    // Picture columns store a picture number; a non-empty number is turned into a
                    // file through GetPicFile, and values are keyed by the setting's Name instead
                    // of the column name.
                    if (setting.BaseType == CESEnum_BaseType.esBaseTypePic)
                    {
                        string no = tbl.GetFldValue<string>(keyList[j], i);
                        if (!string.IsNullOrEmpty(no))
                        {
                            no = pic.GetPicFile(no);
                        }
                        addProp.List.Add(setting.Name,no );
                    }
                    else
                    {
                        addProp.List.Add(setting.Name, tbl.GetFldValue<object>(keyList[j], i));
                    }
                }

                addProps.Add(addProp.DeptId, addProp);
            }
        }
        return addProps;
    }

    private bool AddPicsOrLinks(List<CESType_PicOrLinkInfo> picsOrLinks)
    {
        // A separate picture repository joins this repository's accessor, so picture records share
        // the transaction of the property row; BuildSql_Imp runs before the import.
        ESCasePic repo = new ESCasePic();
        repo.Connect(this.m_oConnState);
        repo.JoinTrans(this.m_oDba);
        repo.BuildSql_Imp();
        return repo.ImpPicOrLinks(picsOrLinks);
    }


    /// <summary>
    /// Deletes departments from a comma-separated number list, each in its own call to Delete and
    /// so its own transaction. Failures are skipped and only deleted numbers are returned, so
    /// "A,B,C" with B blocked gives "A,C". The method always returns true.
    /// </summary>
    public bool Delete_n(string NosToDelete, ref string NosDeleted)
    {
        NosDeleted = "";
        string[] nos = NosToDelete.Split(',');
        StringBuilder deleted = new StringBuilder();
        ESDept dept = null;
        foreach (string s in nos)
        {
            // The department is loaded first so its name is known for the log; if it is not found,
            // Delete also returns false, so dept.Name is not reached.
            dept = GetOne(s);
            if (this.Delete(s))
            {
                if (deleted.Length > 0)
                {
                    deleted.Append(",");
                }
                deleted.Append(s);

                ESLogItem log = new ESLogItem(GetErrMsg(1013), GetErrMsg(1019, dept.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                DBHelper.LogAction(log, m_oDba,m_oConnState);
            }
        }
        NosDeleted = deleted.ToString();
        return true;
    }

    /// <summary>
    /// With an empty number the base-class Delete overload is called without setting a filter here
    /// and a generic log entry is written. Otherwise the department is loaded, which sets
    /// dept_not_found on a miss, the log item is built before the row is gone, and the filter is
    /// reset to that DeptNo. There is no catch block, so an exception leaves after EndTrans.
    /// </summary>
    public bool Delete(string no = "",IDBAccessor dba = null)
    {
        bool trans = false;
        try
        {
            bool ret = false;
            if (dba != null)
            {
                JoinTrans(dba);
            }
            BeginTrans(ref trans);
            
            if (no == "")
            {
                ret = Delete(false, true, true);
                ESLogItem log = new ESLogItem(GetErrMsg(1013), GetErrMsg(1013), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                DBHelper.LogAction(log, m_oDba, m_oConnState);
            }
            else
            {
                ESDept dept = GetOne(no);
                if (dept == null)
                {
                    return false;
                }
                ESLogItem log = new ESLogItem(GetErrMsg(1013), GetErrMsg(1019, dept.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                MainTable.ClearFilter();
                MainTable.SetFilter("DeptNo", no);
                ret = Delete(true, true, true);
                DBHelper.LogAction(log, m_oDba, m_oConnState);
            }
            if (!ret)
            {
                return false;
            }
            ret = CommitTrans(ref trans);
            return ret;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    /// <summary>
    /// Clears the main table, loads by id and fills a fresh curDept; no row sets dept_not_found and
    /// returns null. The returned object is the repository's current department.
    /// </summary>
    public ESDept GetOne(int deptId, bool withAddProp = false)
    {
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("DeptId", deptId);
        GetOne();
        if (MainTable.RecordNum == 0)
        {
            SetErr((int)ErrNo.dept_not_found);
            return null;
        }
        GetBO_();
        if (withAddProp)
        {
            curDept.AddProp = GetDeptAddProp(deptId);
        }
        return curDept;
    }

    /// <summary>
    /// Same as loading by id but filters on DeptNo; added properties are then read with the id of
    /// the loaded row.
    /// </summary>
    public ESDept GetOne(string deptNo, bool withAddProp = false)
    {
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("DeptNo", deptNo);
        GetOne();
        if (MainTable.RecordNum == 0)
        {
            SetErr((int)ErrNo.dept_not_found);
            return null;
        }
        GetBO_();
        if (withAddProp)
        {
            curDept.AddProp = GetDeptAddProp(curDept.Id);
        }
        return curDept;
    }

    /// <summary>
    /// Writes x into the main table and tests the alternate keys from Init_, DeptNo and DeptName
    /// within SuperId. On a clash the table's error becomes this repository's error and its
    /// description is returned in msg.
    /// </summary>
    public bool CheckUnique(ESDept x, ref string msg)
    {
        curDept = x;
        SetBO_();
        bool true1 = MainTable.CheckUnique();
        if (!true1)
        {
            this.m_err = this.MainTable.ErrInfo;
            msg = this.m_err.ErrDescription;
        }
        return true1;
    }

    /// <summary>
    /// Replaces the admin rows of a department: a deptId of 0 falls back to curDept.Id, and if both
    /// are 0 nothing is written. "5,9" gives two rows, for users 5 and 9; an empty string writes no
    /// rows. int.Parse throws on a non-numeric entry.
    /// </summary>
    public bool SetAdmin(string userIds, int deptId = 0)
    {
        int deptId2 = deptId == 0 ? curDept.Id : deptId;
        if (deptId2 == 0)
        {
            return false;
        }
        MainTable.SetFldValue("DeptId", deptId2);
        BOTable tbl = SubTable("ES_DeptAdmin");
        tbl.ClearValues();
        if (userIds != "")
        {
            string[] users = userIds.Split(',');
            for (int i = 0; i < users.Length; i++)
            {
                tbl.SetFldValue("DeptId", deptId2, i);
                tbl.SetFldValue("UserId", int.Parse(users[i]), i);
            }
        }
        return UpdateSubTable(tbl.TableName);
    }
    /// <summary>
    /// Returns the admin user ids as a comma-separated string, using the same fallback to
    /// curDept.Id; a missing id or a failed read gives "".
    /// </summary>
    public string GetAdmin(int deptId = 0)
    {
        BOTable tbl = SubTable("ES_DeptAdmin");
        int deptId2 = deptId == 0 ? curDept.Id : deptId;
        if (deptId2 == 0)
        {
            return "";
        }
        tbl.SetFilter("DeptId", deptId2);
        if (!tbl.GetList(false))
        {
            return "";
        }
        string userIds = "";
        for (int i = 0; i < tbl.RecordNum; i++)
        {
            if (i > 0)
            {
                userIds += ",";
            }
            userIds += tbl.GetFldText("UserId", i);
        }
        return userIds;
    }

    /// <summary>
    /// An empty string loads all departments; otherwise the ids form an "in" filter. Rows are
    /// sorted by IsOuter, Level, OrdNum and DeptNo, and when two rows share a DeptNo only the first
    /// is kept. A non-numeric id throws inside the try, so the method records the error and returns
    /// null.
    /// </summary>
    public ESDepts GetList(string deptIds)
    {
        ESDepts deptList = new ESDepts();
        bool ret = false;
        string order = "IsOuter,Level,OrdNum,DeptNo";//Level此时必然已有值
        ESDept dept = null;
        try
        {
            MainTable.ClearValuesAndFilter();
            if (deptIds != "")
            {
                string[] ids = deptIds.Split(',');
                MainTable.SetFilter("DeptId", int.Parse(ids[0]), "in");
                for (int i = 1; i < ids.Length; i++)
                {
                    MainTable.AddValue2Filter("DeptId", int.Parse(ids[i]));
                }                
            }

            ret = GetList(true, false, order);
            if (!ret)
            {
                return null;
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                dept = ReadDept(i);
                if (!deptList.ContainsKey(dept.No))
                {
                    deptList.Add(dept.No, dept, 0);
                }
            }
            return deptList;
        }
        catch (Exception err)
        {
            SetErr(err);
            return null;
        }
    }

    /// <summary>
    /// outer of -1 reads both outer and inner departments. With rootIds set, a department is kept
    /// when its Path contains one of the ids wrapped in dots: for root 5, a Path of ".1.5.12."
    /// matches and ".1.15." does not, since the dots stop partial matches.
    /// </summary>
    public ESDepts GetList(int outer = -1, string rootIds = "")
    {
        ESDepts deptList = new ESDepts();
        string order = "IsOuter,Level,OrdNum,DeptNo";//Level此时必然已有值
        ESDept dept = null;
        try
        {
            MainTable.ClearValuesAndFilter();
            if (outer != -1)
            {
                MainTable.SetFilter("IsOuter", outer);
            }
            if (!GetList(true, false, order))
            {
                return null;
            }
            string[] roots = rootIds.Split(',');
            bool include = false;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                dept = ReadDept(i);
                if (rootIds != "")
                {
                    include = false;
                    for (int j = 0; j < roots.Length;j++ )
                    {
                        if (dept.Path.Contains("."+roots[j]+"."))
                        {
                            include = true;
                            break;
                        }
                    }
                    if (!include)
                    {
                        continue;
                    }
                }

                if (!deptList.ContainsKey(dept.No))
                {
                    deptList.Add(dept.No, dept,0);
                }
            }
            return deptList;
        }
        catch (Exception err)
        {
            SetErr(err);
            return null;
        }
    }

    /// <summary>
    /// 获取可查看该应用的顶级部门
    /// </summary>
    /// <param name="appId"></param>
    /// <returns></returns>
    public List<int> GetDeptAppList(int appId=0)
    {
        // Returns the top department ids that may see an application, read from ES_DeptApp in the
        // ESSystem database; appId 0 or a failed read returns null.
        if (appId == 0)
        {
            return null;
        }
        BOTable tbl = SubTable("ES_DeptApp");
        tbl.Connect(st, "ESSystem");
        ClearValuesAndFilter();
        tbl.SetFilter("AppId", appId);
        if (!tbl.GetList(false))
        {
            return null;
        }
        List<int> ret = new List<int>();
        for (int i = 0; i < tbl.RecordNum; i++)
        {
            ret.Add(tbl.GetFldValue<int>("DeptId", i));
        }
        return ret;
    }

    /// <summary>
    /// 保存部门能看到的应用
    /// </summary>
    /// <param name="deptId"></param>
    /// <param name="appId"></param>
    /// <returns></returns>
    public bool SaveDeptApp(int deptId=0, int appId = 0)
    {
        // Adds a department–application pair only when it does not exist yet; an existing pair
        // commits without change. Either id being 0, or a failed lookup, returns false.
        bool trans = false;
        try
        {
            BeginTrans(ref trans);
            ClearValuesAndFilter();
            BOTable tbl = SubTable("ES_DeptApp");
            tbl.Connect(st, "ESSystem");
            if (deptId == 0 || appId == 0)
            {
                return false;
            }
            tbl.SetFilter("DeptId", deptId);
            tbl.SetFilter("AppId", appId);
            if (!tbl.GetOne())
            {
                return false;
            }
            if (tbl.RecordNum == 0)
            {
                tbl.SetFldValue("DeptId", deptId);
                tbl.SetFldValue("AppId", appId);
                tbl.Add2DB();
            }
            return CommitTrans(ref trans);
        }
        catch (Exception err)
        {
            SetErr("Error in User.SaveAdminApp: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    /// <summary>
    /// 删除部门能看到的应用
    /// </summary>
    /// <param name="appId"></param>
    /// <returns></returns>
    public bool DelDeptApp(int appId = 0)
    {
        bool trans = false;
        try
        {
            BeginTrans(ref trans);
            ClearValuesAndFilter();
            BOTable tbl = SubTable("ES_DeptApp");
            tbl.Connect(st, "ESSystem");
            if (appId == 0)
            {
                return false;
            }

            tbl.SetFilter("AppId", appId);
            if (!tbl.Delete())
            {
                SetErr(tbl.ErrInfo);
                return false;
            }
            return CommitTrans(ref trans);
        }
        catch (Exception err)
        {
            SetErr("Error in User.SaveAdminApp: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }
    /// <summary>
    /// 删除一个部门（数据库全局访问）
    /// </summary>
    /// <param name="no"></param>
    /// <param name="dba"></param>
    /// <returns></returns>
    public bool DeleteGlobalDept(string no = "",IDBAccessor dba = null)
    {
        // Deletes through MainTable.Delete in place of the BOSet Delete used by Delete above, and
        // logs through a separate ESSysLogRepo as an AdminConsole entry. An empty number calls
        // MainTable.Delete with whatever filter is already set on MainTable.
        bool trans = false;
        try
        {
            bool ret = false;
            if (dba != null)
            {
                JoinTrans(dba);
            }
            BeginTrans(ref trans);
            
            if (no == "")
            {
                ret = MainTable.Delete();
                ESSysLogRepo repo = new ESSysLogRepo();
                repo.Connect(this.st);
                repo.Add(new ESLogItem(GetErrMsg(1013), GetErrMsg(1013), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation));
            }
            else
            {
                ESDept dept = GetOne(no);
                if (dept == null)
                {
                    return false;
                }
                MainTable.ClearFilter();
                MainTable.SetFilter("DeptNo", no);
                ret = MainTable.Delete();
                ESSysLogRepo repo = new ESSysLogRepo();
                repo.Connect(this.st);
                repo.Add(new ESLogItem(GetErrMsg(1013), GetErrMsg(1019, dept.Name), CESEnum_AppNo.AdminConsole, CESEnum_LogType.UserOperation));
            }
            if (!ret)
            {
                return false;
            }
            ret = CommitTrans(ref trans);
            return ret;
        }
        finally
        {
            EndTrans(trans);
        }
    }

    /// <summary>
    /// 同步部门（数据库全局访问）
    /// </summary>
    /// <param name="deptIds"></param>
    /// <param name="appDb"></param>
    /// <returns></returns>
    public bool SyncGlobalDeptAndUser(string deptIds, string appDb)
    {
        // Copies departments and users under the given root ids from ESSystem into appDb in three
        // passes. Departments are matched by DeptNo, users by Login, and LinkId on the local copy
        // records the central id. The repository ends connected to ESSystem again, and the method
        // returns true unless an exception escapes.
        Connect(this.st, "ESSystem");

        List<ESDept> deptsTemp = GetList(-1, deptIds).ToList();
        // The "_groot" department is left out of the copy.
        List<ESDept> depts = deptsTemp.Where(b => b.No != "_groot").ToList();

        ESUserRepo userRepo = new ESUserRepo();
        userRepo.Connect(this.st,"ESSystem");
        ESUsers usersTemp = userRepo.GetList("", 0, -1, deptIds, true, "", false, 0, true);

        Connect(this.st, appDb);

        // A separate accessor built from st after the switch to appDb clears every department
        // LinkId and commits at once, outside this repository's transactions, so only departments
        // touched in this run end up linked.
        IDBAccessor tmpDba = DBHelper.CreateDba(this.st);
        string sql = "update ES_Dept set LinkId = 0 where LinkId > 0";
        tmpDba.ExecSql(ref sql);
        tmpDba.CommitTrans();
        ESDept rootDept = GetOne("_root");
        List<ESDept> deptsTemp2 = GetList(-1, "").ToList();
        
        // First pass: an existing local department takes the central name, LinkId set to the
        // central id and the central SuperId; a missing one is inserted as a copy with Id 0.
        // SuperId still holds a central id at this point.
        foreach (ESDept x in depts)
        {
            ESDept dept2 = deptsTemp2.FirstOrDefault(b => b.No == x.No);
            if (dept2 != null)
            {
                dept2.Name = x.Name;
                dept2.LinkId = x.Id;
                dept2.SuperId = x.SuperId;
            }
            else
            {
                dept2 = x;
                dept2.Id = 0;
            }
            this.Save(dept2);
        }

        // Second pass: SuperId is translated from a central id to the local department whose
        // LinkId matches; when no linked parent exists, the department goes under the local
        // "_root". Each department also gets an added-property row if it has none.
        ESDepts depts2 = GetList(-1, "");
        depts = depts2.Where(b => b.LinkId > 0).ToList();
        foreach (ESDept x in depts)
        {
            ESDept super = depts.FirstOrDefault(b => b.LinkId == x.SuperId);
            if (super != null)
            {
                x.SuperId = super.Id;
            }
            else
            {
                x.SuperId = rootDept.Id;
            }
            this.Save(x);
            //同步附加属性存储
            this.SyncGlobalDept_AddProp(x.Id);
        }

        ESDepts depts3 = GetList(-1, "");
        depts = depts3.Where(b => b.LinkId > 0).ToList();
        // Users are unlinked in the same way, then each central user is matched by Login; the
        // local department is the one linked to the user's central DeptId, a central DeptId of 1
        // uses the local department with Id 2, and with no match the user goes under "_root".
        sql = "update ES_User set LinkId = 0 where LinkId > 0";
        tmpDba.ExecSql(ref sql);
        tmpDba.CommitTrans();
        userRepo.Connect(this.st, appDb);
        ESUsers users = userRepo.GetList("", 0, -1, "", false, "", false, 0, false);
        string err = "";
        bool newUser=false;
        ESDept dept3;

        foreach (ESUser x in usersTemp)
        {
            newUser = false;
            if (x.DeptId != 1)
            {
                dept3 = depts.FirstOrDefault(b => b.LinkId == x.DeptId);
            }
            else
            {
                dept3 = depts.FirstOrDefault(b => b.Id == 2);
            }
            ESUser user = users.FirstOrDefault(b => b.Login == x.Login);
            if (user != null)
            {
                user.LinkId = x.LinkId;
                user.Name = x.Name;
                user.DeptId = dept3 == null ? rootDept.Id : dept3.Id;
                user.Email = x.Email;
                user.FirstName = x.FirstName;
                user.WxAccount = x.WxAccount;
                user.LastName = x.LastName;
                user.Name = x.Name;
                user.DispName = x.DispName;
                user.IpList = x.IpList;
                user.Login = x.Login;
                user.Password = x.Password;
                user.Pwd = x.Pwd;
                user.PwdSalt = x.PwdSalt;
                user.AccState = x.AccState;
                user.MobilePhone = x.MobilePhone;
                user.SynLogin = x.SynLogin;
                user.PwdNoChange = x.PwdNoChange;
                user.ExitOnNewLogin = x.ExitOnNewLogin;
                user.NoAgent = x.NoAgent;
                user.SmsVerify = x.SmsVerify;
                if (m_oConnState.loginInfo.feature >= 3)
                {
                    user.WxUserId = x.WxUserId;
                    user.DingUserId = x.DingUserId;
                }
            }
            else
            {
                newUser = true;
                // A user not yet present is inserted as a copy with Id 0 and then passed to
                // SyncGlobalUser.
                user = x;
                user.Id = 0;
                user.DeptId = dept3 == null ? rootDept.Id : dept3.Id;
            }
            userRepo.Save(ref user);
            if (newUser)
            {
                userRepo.SyncGlobalUser(user, ref err);
            }
        }
        Connect(this.st, "ESSystem");

        return true;
    }
    /// <summary>
    /// 全局部门删除处理
    /// </summary>
    /// <param name="m_oDept">部门</param>
    public void SyncGlobalDeptDel(ESDept m_oDept)
    {
        // After a central department is deleted, finds each application that has a top department
        // on the deleted department's path, splitting a Path such as ".1.5.12." into 1, 5 and 12,
        // and in that application's database sets LinkId to 0 on rows linked to the deleted id.
        // Local rows are kept. This repository stays connected to the last application database.
        ESDeptRepo oDeptRepo = new ESDeptRepo();
        oDeptRepo.Connect(this.st, "ESSystem");

        ESApplicationRepo appRepo = new ESApplicationRepo();
        appRepo.Connect(this.st, "ESSystem");

        List<cESApplication> appLst = new List<cESApplication>();
        foreach (cESApplication item in appRepo.GetAll())
        {
            foreach (int i in oDeptRepo.GetDeptAppList(item.AppId))
            {
                if (m_oDept.Path.Trim('.').Split('.').Contains(i.ToString()))
                {
                    appLst.Add(item);
                }
            }
        }
        foreach (cESApplication item in appLst)
        {
            Connect(this.st, item.Db);
            IDBAccessor tmpDba = DBHelper.CreateDba(this.st);
            string sql = "update ES_Dept set LinkId = 0 where LinkId = " + m_oDept.Id;
            tmpDba.ExecSql(ref sql);
            tmpDba.CommitTrans();
        }
    }
    /// <summary>
    /// 全局部门修改/新建处理
    /// </summary>
    /// <param name="m_oDept">部门</param>
    /// <param name="oldSuperId">旧上级部门Id</param>
    /// <param name="oldName">旧部门名</param>
    /// <param name="oldPath">旧部门路径</param>
    /// <param name="newDept">是否是新建部门</param>
    public void SyncGlobalDept(ESDept m_oDept, int oldSuperId, string oldName,string oldPath, bool newDept)
    {
        // Reloads the department so its SuperId and Path reflect earlier syncs. appLst collects
        // applications whose top departments lie on the new path; remLst, only when the parent
        // changed, those on the old path.
        m_oDept = GetOne(m_oDept.Id);//获取上级部门(因上级部门id，可能已被同步)

        ESDeptRepo oDeptRepo = new ESDeptRepo();
        oDeptRepo.Connect(this.st, "ESSystem");

        ESApplicationRepo appRepo = new ESApplicationRepo();
        appRepo.Connect(this.st, "ESSystem");

        List<cESApplication> appLst = new List<cESApplication>();
        List<cESApplication> remLst = new List<cESApplication>();

        foreach (cESApplication item in appRepo.GetAll())
        {
            List<int> topDeptIds = oDeptRepo.GetDeptAppList(item.AppId);
            foreach (int i in topDeptIds)
            {
                if (m_oDept.Path.Trim('.').Split('.').Contains(i.ToString()))
                {
                    appLst.Add(item);
                }
                if (m_oDept.SuperId != oldSuperId && oldPath.Trim('.').Split('.').Contains(i.ToString()))
                {
                    remLst.Add(item);
                }
            }
        }

        // A new department is inserted into each application that already has a local parent
        // linked to the central SuperId; the same object is reused with Id reset to 0 and SuperId
        // set to the local parent. Applications without such a parent are skipped.
        if (newDept)
        {
            int centralSuperId = m_oDept.SuperId;
            foreach (cESApplication app in appLst)
            {
                oDeptRepo.Connect(this.st, app.Db);

                ESDept parDept = oDeptRepo.GetList(-1, "").FirstOrDefault(b => b.LinkId == centralSuperId);
                if (parDept!=null)
                {
                    m_oDept.Id = 0;
                    m_oDept.SuperId = parDept.Id;
                    oDeptRepo.Save(m_oDept);
                    oDeptRepo.SyncGlobalDept_AddProp(m_oDept.Id);
                }
            }
        }
        else
        {
            // With an unchanged parent, only a changed name is written to the local department
            // with the same LinkId.
            if (m_oDept.SuperId == oldSuperId)//上层不变时，只更新名称
            {
                if (m_oDept.Name != oldName)
                {
                    foreach (cESApplication app in appLst)
                    {
                        oDeptRepo.Connect(this.st, app.Db);

                        ESDept dept = oDeptRepo.GetList(-1, "").FirstOrDefault(b => b.LinkId == m_oDept.LinkId);
                        if (dept != null)
                        {
                            dept.Name = m_oDept.Name;
                            oDeptRepo.Save(dept);
                        }
                    }
                }
            }
            else
            {
                // A changed parent resynchronises each application on either path in full, through
                // SyncGlobalDeptAndUser with that application's top department list.
                appLst.AddRange(remLst);
                appLst = appLst.Distinct().ToList();


                foreach (cESApplication app in appLst)
                {

                    string deptIds=string.Join(",",oDeptRepo.GetDeptAppList(app.AppId));
                    if (!string.IsNullOrWhiteSpace(deptIds))
                    {
                        oDeptRepo.SyncGlobalDeptAndUser(deptIds, app.Db);
                    }
                }
            }
        }
    }
    /// <summary>
    /// 全局部门附加属性同步
    /// </summary>
    /// <param name="deptId"></param>
    /// <returns></returns>
    public bool SyncGlobalDept_AddProp(int deptId)
    {
        // Makes sure ES_DeptAddProp has a row for the department, inserting one holding only
        // DeptId, so a later property save finds a row to update. Id 0 returns true without work,
        // and a null result from the check inserts nothing.
        if (deptId == 0)
        {
            return true;
        }
        bool trans = false;
        IESRecordset rs = null;
        try
        {
            BeginTrans(ref trans);
            cESParams pms = new cESParams();
            pms.SetInt(0, "DeptId", deptId);
            rs = m_oDba.ExecQuery("select top 1 DeptId from ES_DeptAddProp where DeptId=?", pms);
            if (rs != null && rs.rowCount == 0)
            {
                m_oDba.ExecQuery("insert into ES_DeptAddProp (deptId) values (?)", pms);
            }
            return CommitTrans(ref trans);
        }
        catch (Exception err)
        {
            SetErr(err);
            return false;
        }
        finally
        {
            EndTrans(trans);
        }
    }
}
