/*
 * Maps standard form-control definitions between ESStdFormControl objects and the ES_FillStd main
 * table, its three sub-tables (ES_StdFormControl, ES_StdValSet, ES_StdFld) and the display-only
 * fields of ES_v_StdFormControl. The read methods filter MainTable, load rows, and build objects
 * with GetCurrBO_; the write methods fill row 0 through SetCurrBO_ and then save inside a
 * transaction. Two data-reference repositories join the same accessor or transaction, so their
 * reference writes commit or end together with the record. Each object takes one of two shapes
 * chosen by Ds.DsType: 0 keeps a literal value list, and any other value reads its values from a
 * table through the stored filter expression. ImportFromXml-style entry points
 * (OneFormConfig_Import, dio) rebuild a definition from an XML element and save it through Add.
 */
using System;
using System.Linq;
using System.Xml;

using ObraVan;
using ESCore;

public class ESStdFormControlRepo : BOSet
{
    /// <summary>
    /// Error and log message codes. Each public operation uses one code for its failure, one for
    /// the log function and one for the log description, and GetOne uses not_found when no row
    /// matches.
    /// </summary>
    enum ErrCode
    {
        not_found = 86100,
        add_logFunc = 86101,
        add_logDesc = 86102,
        upd_logFunc = 86103,
        upd_logDesc = 86104,
        del_logFunc = 86105,
        del_logDesc = 86106,
        add_error = 86107,
        upd_error = 86108,
        del_error = 86109,
        Undefined = -1
    };

    /// <summary>
    /// Reference stores that are rewritten for this record on Add, Update and Delete; Connect and
    /// both JoinTrans overloads attach them to this repository's accessor so their writes fall in
    /// the same transaction.
    /// </summary>
    private ESDataRefRepo m_dataRefRepo = new ESDataRefRepo();
    private ESDataRefRepoNew m_dataRefRepoNew = new ESDataRefRepoNew();

    public ESStdFormControlRepo()
    {
        Init_();
    }
    /// <summary>
    /// Connects the base first so that m_oDba exists before the two reference repositories join it.
    /// The localDbKey argument is not passed on; the base always receives an empty string for it.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, "");
        m_dataRefRepo.JoinTrans(m_oDba);
        m_dataRefRepoNew.JoinTrans(m_oDba);
    }
    /// <summary>
    /// Joins an outer transaction and passes the same accessor to both reference repositories, so
    /// their writes commit or end with the caller's transaction.
    /// </summary>
    public void JoinTrans(ObraVan.IDBAccessor dba)
    {
        base.JoinTrans(dba);
        m_dataRefRepo.JoinTrans(dba);
        m_dataRefRepoNew.JoinTrans(dba);
    }
    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        m_dataRefRepo.JoinTrans(x);
        m_dataRefRepoNew.JoinTrans(x);
    }
    /// <summary>
    /// Declares the schema: ES_FillStd with ES_v_StdFormControl as the main table, one-to-one and
    /// one-to-many sub-tables keyed by StdId, and cascading foreign keys so that deleting a main
    /// row also deletes the rows that depend on it.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_FillStd", "ES_v_StdFormControl");

        AddFldInMain("StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        AddFldInMain("StdName", ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100, false, CESEnum_SysId.none);
        AddFldInMain("StdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("DsType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("DtId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("Filter", ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none);
        AddFldInMain("Expr", ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("CreUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("CreUName", ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50, false, CESEnum_SysId.none);
        AddFldInMain("CreTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("UpdUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("UpdUName", ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50, false, CESEnum_SysId.none);
        AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("OtherCanUpd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("UseIsNull", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("ClassId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        //extra not db fields for display
        AddFldInMain("Path", ESDataTypes.NVarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ClassFullName", ESDataTypes.NVarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DtName", ESDataTypes.NVarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("VFldId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("VFldName", ESDataTypes.NVarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdFldId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdFldName", ESDataTypes.NVarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ControlType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("MaxOfRow", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        // StdName plus StdType form the alternate key; SetCurrBO_ always writes StdType 12, so
        // among records saved here only the name varies within that key.
        MainTable.AddAk("StdName,StdType");

        AddSubTable("ES_StdFormControl", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_StdFormControl", "StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        AddFldInSub("ES_StdFormControl", "ControlType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_StdFormControl", "MaxOfRow", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_StdFormControl", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFk("ES_StdFormControl", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);

        // Value-list rows, one per ValSet item, with VNo as the second key field next to StdId.
        AddSubTable("ES_StdValSet", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "VNo");
        AddFldInSub("ES_StdValSet", "StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        AddFldInSub("ES_StdValSet", "VNo", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        AddFldInSub("ES_StdValSet", "Value", ESDataTypes.NVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none);
        AddFldInSub("ES_StdValSet", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFk("ES_StdValSet", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);

        // Field rows used when the data source is a table: one row for the value field and an
        // optional second row for the order field.
        AddSubTable("ES_StdFld", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "");
        AddFldInSub("ES_StdFld", "FldId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        AddFldInSub("ES_StdFld", "StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        AddFldInSub("ES_StdFld", "Op", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        AddFldInSub("ES_StdFld", "OrdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_StdFld", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFk("ES_StdFld", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);

        // ES_RTF_STD gets a cascading foreign key on StdId but is not registered as a sub-table,
        // so this repository never reads or writes its rows.
        AddFk("ES_RTF_STD", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);
    }
    /// <summary>
    /// Builds an object from main-table row i and marks it as already stored. Id_0 and Name_0 are
    /// set equal to Id and Name, so a later SetCurrBO_ passes matching current and original keys
    /// unless the caller renames the object.
    /// </summary>
    private ESStdFormControl GetCurrBO_(int i = 0)
    {
        ESStdFormControl x = new ESStdFormControl();

        x.ExistsInDB = true;
        x.Id = MainTable.GetFldValue<Int32>("StdId", i);
        x.Id_0 = x.Id;
        x.Name = MainTable.GetFldValue<string>("StdName", i);
        x.Name_0 = x.Name;
        x.Ds.DsType = MainTable.GetFldValue<Int32>("DsType", i);
        x.Ds.DtId = MainTable.GetFldValue<Int32>("DtId", i);
        x.Ds.DtName = MainTable.GetFldValue<string>("DtName", i);
        x.Ds.DtFilter = MainTable.GetFldValue<string>("Filter", i);
        // UseIsNull and OtherCanUpd are stored as integers; any nonzero value reads as true.
        x.Ds.UseIsNull = MainTable.GetFldValue<Int32>("UseIsNull", i) != 0;
        x.ExpSpec = MainTable.GetFldValue<string>("Expr", i);
        x.CreUid = MainTable.GetFldValue<Int32>("CreUId", i);
        x.CreUName = MainTable.GetFldValue<string>("CreUName", i);
        x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", i);
        x.UpdUid = MainTable.GetFldValue<Int32>("UpdUId", i);
        x.UpdUName = MainTable.GetFldValue<string>("UpdUName", i);
        x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", i);
        x.OtherCanDesign = MainTable.GetFldValue<Int32>("OtherCanUpd", i) != 0;
        x.ClassId = MainTable.GetFldValue<Int32>("ClassId", i);
        x.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", i);
        x.VFldId = MainTable.GetFldValue<Int32>("VFldId", i);
        x.VFldName = MainTable.GetFldValue<string>("VFldName", i);
        x.OrderFldId = MainTable.GetFldValue<Int32>("OrdFldId", i);
        x.OrderFldName = MainTable.GetFldValue<string>("OrdFldName", i);
        x.OrderType = (CESEnum_OrdType)MainTable.GetFldValue<Int32>("OrdType", i);
        x.ControlType = (CESEnum_StdFormControlType)MainTable.GetFldValue<Int32>("ControlType", i);
        x.MaxOfRow = MainTable.GetFldValue<Int32>("MaxOfRow", i);

        //val set
        if (x.Ds.DsType == 0)
        {
            BOTable rtTb = this.SubTable("ES_StdValSet");
            x.ValSet.Clear();
            CESType_StdValItem newItem;
            for (int m = 0; m < rtTb.RecordNum; m++)
            {
                if (rtTb.GetFldValue<Int32>("StdId", m) == x.Id)
                {
                    newItem = new CESType_StdValItem();
                    newItem.Val = rtTb.GetFldValue<string>("Value", m);
                    x.ValSet.Add(newItem);
                }
            }
        }

        return x;
    }
    /// <summary>
    /// Fills only row 0 after clearing every loaded value, so a call discards whatever an earlier
    /// read left in the tables. The fields in the main table that come only from the view are not
    /// written here.
    /// </summary>
    private void SetCurrBO_(ESStdFormControl x)
    {
        int i = 0;
        ClearValues();

        MainTable.SetFldValue("StdId", x.Id, x.Id_0, i);
        MainTable.SetFldValue("StdName", x.Name, x.Name_0, i);
        // StdType is fixed at 12 for both the current and the original value; every record saved
        // through this class carries that type.
        MainTable.SetFldValue("StdType", 12, 12, i);

        MainTable.SetFldValue("DsType", x.Ds.DsType, i);
        MainTable.SetFldValue("DtId", x.Ds.DtId, i);
        MainTable.SetFldValue("Filter", x.Ds.DtFilter, i);
        MainTable.SetFldValue("UseIsNull", x.Ds.UseIsNull ? 1 : 0, i);
        MainTable.SetFldValue("Expr", x.ExpSpec, i);
        MainTable.SetFldValue("CreUId", x.CreUid, i);
        MainTable.SetFldValue("CreUName", x.CreUName, i);
        MainTable.SetFldValue("CreTime", x.CreTime, i);
        MainTable.SetFldValue("UpdUId", x.UpdUid, i);
        MainTable.SetFldValue("UpdUName", x.UpdUName, i);
        MainTable.SetFldValue("UpdTime", x.UpdTime, i);
        MainTable.SetFldValue("OtherCanUpd", x.OtherCanDesign ? 1 : 0, i);
        MainTable.SetFldValue("ClassId", x.ClassId, i);

        BOTable stb = this.SubTable("ES_StdFormControl");
        stb.SetFldValue("StdId", x.Id, x.Id_0, i);
        stb.SetFldValue("ControlType",(Int32)x.ControlType, i);
        stb.SetFldValue("MaxOfRow", x.MaxOfRow, i);
        stb.SetFldValue("UpdTime", x.UpdTime, i);

        // The list index becomes VNo. For example, a ValSet of three items writes rows 0, 1 and 2
        // with VNo 0, 1 and 2, all with the same StdId.
        if (x.Ds.DsType == 0)
        {
            stb = SubTable("ES_StdValSet");
            for (int m = 0; m < x.ValSet.Count; m++)
            {
                stb.SetFldValue("StdId", x.Id, x.Id_0, m);
                stb.SetFldValue("VNo", m, m);
                stb.SetFldValue("Value", x.ValSet[m].Val, m);
            }
        }
        else
        {
            // Row 0 always holds the value field with op 11. A second row, with op 12 and the
            // order type, is added only when OrderType is nonzero, so an unordered record writes
            // just one ES_StdFld row.
            stb = SubTable("ES_StdFld");
            int m = 0;
            stb.SetFldValue("StdId", x.Id, x.Id_0, m);
            stb.SetFldValue("FldId", x.VFldId, m);
            stb.SetFldValue("Op", 11, m);
            if ((Int32)x.OrderType != 0)
            {
                m++;
                stb.SetFldValue("StdId", x.Id, x.Id_0, m);
                stb.SetFldValue("FldId", x.OrderFldId, m);
                stb.SetFldValue("Op", 12, m);
                stb.SetFldValue("OrdType", (Int32)x.OrderType, m);
            }
        }
    }

    /*
     * 读取ESStdFormControlRepo信息
     */
    public ESStdFormControl GetOne(int id)
    {
        // Clears earlier values and filters so that only the StdId filter applies. If the base
        // load fails, null is returned with the error left by the base. A successful load with no
        // rows is reported as not_found.
        ClearValuesAndFilter();
        MainTable.SetFilter("StdId", id);
        if (!GetOne(false))
        {
            return null;
        }
        if (MainTable.RecordNum == 0)
        {
            SetErr((Int32)ErrCode.not_found);
            return null;
        }

        ESStdFormControl rt = GetCurrBO_();
        return rt;
    }
    public ESStdFormControl GetOne(string name)
    {
        // Same lookup as GetOne(int), filtered on StdName. Only row 0 is mapped, even if several
        // rows match.
        ClearValuesAndFilter();
        MainTable.SetFilter("StdName", name);
        if (!GetOne(false))
        {
            return null;
        }
        if (MainTable.RecordNum == 0)
        {
            SetErr((Int32)ErrCode.not_found);
            return null;
        }

        ESStdFormControl rt = GetCurrBO_();
        return rt;
    }

    /// <summary>
    /// Prepares the object, writes it to the tables, then saves the record and its references in
    /// one transaction. The finally block always passes bTrans to EndTrans, including the early
    /// return false paths and exceptions.
    /// </summary>
    public bool Add(ref ESStdFormControl x)
    {
        bool bTrans = false;
        try
        {
            // For a table-backed source, the filter is reloaded before the write so that the
            // stored Filter and Expr match the current table definition.
            if (x.Ds.DsType == 1)
            {
                x.ReloadFilter_(m_oConnState);
            }

            // The new id comes from the system id sequence before the transaction begins, and it
            // is assigned to x at once, so x.Id changes even if the save later fails.
            int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId);
            x.Id = id;

            // Runs before SetCurrBO_, so whatever it changes on x is what gets written to the
            // tables.
            x.RefreshDesigner_(m_oConnState);

            SetCurrBO_(x);

            BeginTrans(ref bTrans);
            if (!Add(false, "", true))
            {
                return false;
            }

            // Stores the related tables, fields and other relations collected in gvv under this
            // record's id, inside the same transaction as the record itself.
            if (!m_dataRefRepo.SaveRefs(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(), 
                x.gvv.RelaRtts, x.gvv.RelaRtfs, x.gvv.RelaDataTables, x.gvv.RelaDataFields))
            {
                SetErr(ErrInfo);
                return false;
            }

            bool rt = CommitTrans(ref bTrans);
            if (rt)
            {
                // Original values are refreshed only after a successful commit, so a failed save
                // leaves x with its old originals and it can be retried.
                x.RefreshOriginValues();
            }

            if (rt)
            {
                Int32 logType = (Int32)ErrCode.add_logFunc;
                Int32 logDesc = (Int32)ErrCode.add_logDesc;
                LogAction(logType, GetErrMsg(logDesc, x.Name));
            }

            return rt;
        }
        catch (Exception ex)
        {
            SetErr((Int32)ErrCode.add_error, 0, ex.Message, x.Name);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /*
     * 更新ESStdFormControlRepo信息
     */
    public bool Update(ref ESStdFormControl x)
    {
        // Same sequence as Add, but it keeps the existing id and calls the base Update. After
        // SaveRefs it also removes this record's entries from the newer reference store before
        // committing.
        bool bTrans = false;
        try
        {
            if (x.Ds.DsType == 1)
            {
                x.ReloadFilter_(m_oConnState);
            }

            x.RefreshDesigner_(m_oConnState);

            SetCurrBO_(x);

            BeginTrans(ref bTrans);
            if (!Update(false))
            {
                return false;
            }

            if (!m_dataRefRepo.SaveRefs(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(), 
                x.gvv.RelaRtts,x.gvv.RelaRtfs,x.gvv.RelaDataTables,x.gvv.RelaDataFields))
            {
                SetErr(m_dataRefRepo.ErrInfo); return false;
            }

            // Runs after SaveRefs in the same transaction; a failure here returns false before the
            // commit, so neither reference change is committed.
            if (!m_dataRefRepoNew.delRefByFromModule(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
            {
                SetErr(m_dataRefRepoNew.ErrInfo);
                return false;
            }

            bool rt = CommitTrans(ref bTrans);
            if (rt)
            {
                x.RefreshOriginValues();
            }

            if (rt)
            {
                Int32 logType = (Int32)ErrCode.upd_logFunc;
                Int32 logDesc = (Int32)ErrCode.upd_logDesc;
                LogAction(logType, GetErrMsg(logDesc, x.Name));
            }

            return rt;
        }
        catch (Exception ex)
        {
            SetErr((Int32)ErrCode.upd_error, 0, ex.Message, x.Name);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }
    /// <summary>
    /// Deletes by StdId only; the name argument is not used. The cascading foreign keys declared in
    /// Init_ cover the dependent rows.
    /// </summary>
    public bool Delete(int id, string name="")
    {
        bool bTrans = false;
        try
        {
            ClearFilter();
            MainTable.SetFilter("StdId", id);
            BeginTrans(ref bTrans);
            if(!Delete(true,false,true))
	        {
		        return false;
	        }
            
            // Calls SaveRefs for this id with empty strings for all four relation lists, inside
            // the delete transaction.
            if (!m_dataRefRepo.SaveRefs(Enum_DataRef_RefType.eRefInFillStd, id.ToString(), "", "", "", ""))
            {
                SetErr(m_dataRefRepo.ErrInfo); return false;
            }

            bool rt = CommitTrans(ref bTrans); 
            
            if(rt)
            {
                Int32 logType = (Int32)ErrCode.del_logFunc;
                Int32 logDesc = (Int32)ErrCode.del_logDesc;
                // The log entry is built with an empty name, since the deleted record is not
                // loaded here.
                LogAction(logType, GetErrMsg(logDesc, ""));
            }
            // The result of CommitTrans is returned, so callers can tell from the return value
            // whether the delete was committed; rt also decides whether the action is logged.
            return rt;
        }
        catch (Exception ex)
        {
            SetErr((Int32)ErrCode.del_error, 0, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Returns the selectable values of a definition. A value list reads its ES_StdValSet rows
    /// straight from the database. Otherwise the stored expression is run through a rule agent on
    /// this repository's connection state and local key. Any exception becomes a custom error and
    /// null.
    /// </summary>
    public IESRecordset Execute(ESStdFormControl x)
    {
        try
        {
            IESRecordset rt = null;
            if (x.Ds.DsType == 0)
            {
                BOTable rtTb = this.SubTable("ES_StdValSet");
                // Clears the sub-table's values and filter, so rows loaded there by an earlier
                // read are discarded.
                rtTb.ClearValuesAndFilter();
                rtTb.SetFilter("StdId", x.Id);
                rt = rtTb.GetRs(false, "Value", "VNo");
                if (rt == null)
                {
                    SetErr(rtTb.ErrInfo);
                    return null;
                }
            }
            else
            {
                cRuleAgent ra = new cRuleAgent();
                ra.Connect(m_oConnState, "", m_sLocalDbKey);
                rt = ra.ApplySimple(x.ExpSpec, 0);
                if (rt == null)
                {
                    SetErr(ra.ErrInfo);
                    return null;
                }
                // The rule agent's result set is passed through DBHelper.DataDecryptSM4_rs before
                // it is returned.
                rt = DBHelper.DataDecryptSM4_rs(rt);
            }

            return rt;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdFormControl.Execute: " + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }
    /// <summary>
    /// Rebuilds the filter and expression of a table-backed record, optionally renaming its table
    /// or fields, and writes only those two columns. Value-list records return true without any
    /// database access.
    /// </summary>
    public bool RefreshSpec(ref ESStdFormControl x,IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
    {
        if (x.Ds.DsType == 0)
        {
            return true;
        }

        bool bTras = false;
        try
        {
            // With an outer accessor, this repository and both reference stores join it before any
            // write, so the update becomes part of the caller's transaction.
            if (dba != null)
            {
                JoinTrans(dba);
            }

            x.ReloadFilter_(m_oConnState,replaceDtName, replaceFldNames);

            MainTable.ClearValues();
            // Current and original StdId are both x.Id, so the row is matched on its existing key.
            // The update is limited to the columns listed in Update2DB, so other columns in the
            // stored row stay as they were.
            MainTable.SetFldValue("StdId", x.Id, x.Id);
            MainTable.SetFldValue("Filter", x.Ds.DtFilter);
            MainTable.SetFldValue("Expr", x.ExpSpec);

            BeginTrans(ref bTras);
            if (!MainTable.Update2DB(-1, "", "Filter,Expr"))
            {
                ThrowError(MainTable.ErrInfo);
            }

            // Errors from the column update or from the reference removal are raised through
            // ThrowError and handled by the catch below, which records them and returns false.
            if (!m_dataRefRepoNew.delRefByFromModule(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
            {
                ThrowError(m_dataRefRepoNew.ErrInfo);
            }

            bool rt = CommitTrans(ref bTras);
            return rt;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdFormControl.RefreshSpec: " + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(bTras);
        }
    }
    /// <summary>
    /// Loads x into row 0 and checks it against the table's unique rules. This overwrites any
    /// values the repository had loaded. msg is set only when the check fails.
    /// </summary>
    public bool CheckUnique(ESStdFormControl x,ref string msg)
    {
        SetCurrBO_(x);
        bool rt = MainTable.CheckUnique(0);
        if (!rt)
        {
            msg = MainTable.ErrDescription;
        }
        return rt;
    }
    /// <summary>
    /// Loads the definitions visible under the filter: first every record open to other designers,
    /// then, when DesignerId is set, the records of that creator that are closed to others. The
    /// result is keyed by name.
    /// </summary>
    public ESStdFormControls GetAll(CESType_FilterDropdown filter,bool withDetail=false)
    {
        try
        {
            ESStdFormControls all = new ESStdFormControls();

            ESStdFormControl cur = null;

            ClearValuesAndFilter();
            if (filter.ClassId != 0)
            {
                // Class membership is matched on the Path column with like. For example, ClassId 7
                // gives the pattern %.7.%, which matches any path containing .7.
                MainTable.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
            }
            if (filter.FromDbOnly)
            {
                MainTable.SetFilter("DsType", 1); // from db
            }
            if (!string.IsNullOrEmpty(filter.Ids))
            {
                // A list such as "3,5,9" sets an in-filter with 3 and then adds 5 and 9. A
                // non-numeric item makes int.Parse throw, and the catch turns this into a custom
                // error with a null result.
                string[] ss = filter.Ids.Split(',');
                MainTable.SetFilter("StdId", int.Parse(ss[0]), "in");
                for (int i = 1; i < ss.Length; i++)
                {
                    MainTable.AddValue2Filter("StdId", int.Parse(ss[i]));
                }
            }
            MainTable.SetFilter("OtherCanUpd", 1);
            // The last argument is the inverse of withDetail.
            if (!GetList(true, false, "", !withDetail))
            {
                return null;
            }

            //仅能修改自己
            if (filter.DesignerId != 0)
            {
                // The second query replaces the OtherCanUpd filter and adds a CreUId filter,
                // passing true as the second GetList argument where the first call passed false.
                // The loop below maps every row MainTable then holds.
                MainTable.SetFilter("OtherCanUpd", 0);
                MainTable.SetFilter("CreUId", filter.DesignerId);
                if (!GetList(true, true, "", !withDetail))
                {
                    return null;
                }
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                cur = GetCurrBO_(i);
                all.Add(cur.Name, cur);
            }

            return all;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdFormControlRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }
    /// <summary>
    /// Loads the records whose ids appear in the stdIds list, with no filter on visibility or
    /// designer, and adds each one under both its name and its id.
    /// </summary>
    public ESStdFormControls GetAll(string stdIds)
    {
        try
        {
            ESStdFormControls all = new ESStdFormControls();

            ESStdFormControl cur = null;

            ClearValuesAndFilter();
            MainTable.SetFilterIn("StdId", stdIds);
            if (!GetList(true, false, "", false))
            {
                return null;
            }

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                cur = GetCurrBO_(i);
                all.Add(cur.Name, cur, cur.Id);
            }

            return all;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdFormControlRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }

    /// <summary>
    /// Returns the id of the record named name if it already exists; otherwise it builds a new
    /// record from the element's attributes and saves it through Add. Failures are raised as errors
    /// for the caller, such as dio, to handle.
    /// </summary>
    internal Int32 OneFormConfig_Import(XmlElement ele,string name)
    {
        // When no record matches, GetOne leaves a not_found error set, and the import then goes on
        // to create the record.
        ESStdFormControl o = GetOne(name);
        if (o != null)
        {
            return o.Id;
        }
        o = new ESStdFormControl();
        // The new record takes its name from the element's Name attribute, not from the name
        // argument used in the lookup above.
        o.Name = Pubfunc.getNodeAttr(ele, "Name");
        o.OtherCanDesign = Pubfunc.getNodeAttr(ele, "otherCanDesign",0)==1;
        o.Ds.DtName = Pubfunc.getNodeAttr(ele, "DTName");
        o.Ds.DsType = Pubfunc.getNodeAttr(ele, "dsType", 0);
        o.Ds.DtFilter = Pubfunc.getNodeAttr(ele, "dtFilter");
        o.Ds.UseIsNull = Pubfunc.getNodeAttr(ele, "useIsNull", 0) == 1;
        o.ControlType = (CESEnum_StdFormControlType)Pubfunc.getNodeAttr(ele, "ControlType", 0);
        o.MaxOfRow = Pubfunc.getNodeAttr(ele, "MaxOfRow", 0);
        // A value-list source reads its items from the StdVals child, and a missing child leaves
        // ValSet empty. Any other source must name an existing table and value field, and those
        // names are resolved to ids here.
        if (o.Ds.DsType == 0)
        {
            XmlElement eleVal = (XmlElement)ele.SelectSingleNode("StdVals");
            if (eleVal != null)
            {
                o.ValSet.FromXmlElement(eleVal);
            }
        }
        else
        {
            ESDBTableRepo tblRepo = new ESDBTableRepo();
            tblRepo.Connect(m_oDba);
            ESDBTable tb = tblRepo.GetOne(o.Ds.DtName);
            if (tb == null)
            {
                ThrowError(tblRepo.ErrInfo);
            }
            o.Ds.DtId = tb.Id;

            string fn = "";
            ESDBField f = null;
            fn = Pubfunc.getNodeAttr(ele, "vfldName");
            // The field is looked up by the vfldName attribute within the resolved table's fields;
            // if no field matches, the error names both the field and the table.
            f = tb.Fields.Item(fn);
            if (f == null)
            {
                ThrowError(string.Format("There is not a field named '{0}' in table '{1}'", fn, o.Ds.DtName));
            }
            o.VFldId = f.Id;
            o.VFldName = f.Name;
        }
        o.ClassFullName = Pubfunc.getNodeAttr(ele, "classFullName");
        // A class is resolved only when classFullName is given; otherwise ClassId keeps the value
        // it has on a new object.
        if (!string.IsNullOrEmpty(o.ClassFullName))
        {
            ESStdClassRepo classRepo = new ESStdClassRepo();
            classRepo.Connect(m_oConnState, "", "");
            o.ClassId = classRepo.GetClsId2(o.ClassFullName, CESEnum_StdType.stdFormControl);
        }
        

        // Add assigns the new id to o and, for a table-backed source, reloads its filter before
        // saving.
        if (!Add(ref o))
        {
            ThrowError(ErrInfo);
        }
        return o.Id;
    }

    /// <summary>Imports a form control from its std element (OneFormConfig_Import) and returns its id; 0 with the error kept when it fails.</summary>
    internal int dio(XmlElement ele, string name)
    {
        try { return OneFormConfig_Import(ele, name); }
        catch (Exception ex) { if (ErrNumber == 0) SetErr(ex); return 0; }
    }
}
