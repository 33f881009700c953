/*
 * Maps dropdown specifications (ESStdDropdown) to the ES_FillStd main table. Child rows go to
 * ES_StdValSet for fixed value lists and to ES_StdFld for field-based sources. Reads follow the
 * path filter, then GetOne or GetList, then fillSpec_fromRs, which turns each loaded row into a
 * spec. Writes go the other way: fillRs_fromSpec stages the spec, then the base Add or Update runs
 * inside a transaction. Connect and both JoinTrans overloads keep the two helper repositories on
 * the same database accessor, so their writes commit or roll back with the main save. Execute
 * turns a spec into a recordset of choice values, and Imp builds and saves a spec from an XML
 * element.
 */
using System;
using System.Linq;
using ObraVan;
using System.Xml;
using Newtonsoft.Json;

public class ESStdDropdownRepo : BOSet
{
    /// <summary>
    /// Codes passed to SetErr, GetErrMsg and LogAction. Both GetOne lookups set not_found,
    /// successful Add, Update and Delete write the log pairs, and the catch block of each of those
    /// three sets its *_error code.
    /// </summary>
    private enum Enum_Err_Code : int
    {
        not_found = 38700,
        add_logFunc = 38701,
        add_logDesc = 38702,
        upd_logFunc = 38703,
        upd_logDesc = 38704,
        del_logFunc = 38705,
        del_logDesc = 38706,
        add_error = 38711,
        upd_error = 38712,
        del_error = 38713,
        Undefined = -1
    }

    /// <summary>
    /// Writes the reference info for each saved or deleted dropdown, on the same accessor as this
    /// repository.
    /// </summary>
    private ESBizStd_DataRef mo_ESBizStdDataRef = new ESBizStd_DataRef();
    /// <summary>
    /// Clears a dropdown's field links during Update and RefreshSpec, on the same accessor as this
    /// repository.
    /// </summary>
    private ESStdDropdownFldRepo mo_ESStdDropdownFldRepo = new ESStdDropdownFldRepo();


    /// <summary>Add as Add(imsg:) calls it: the staged rows without a uniqueness check.</summary>
    private bool Add(bool imsg) => Add(false, "", true);

    public ESStdDropdownRepo()
    {
        // Init_ runs here, so the table and field layout exists before any filter, query or save
        // touches it.
        Init_();
    }

    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // Once the base connection is open, both helpers join its m_oDba, so their later writes
        // run on the same accessor.
        base.Connect(st, otherDB);
        mo_ESBizStdDataRef.JoinTrans(m_oDba);
        mo_ESStdDropdownFldRepo.JoinTrans(m_oDba);
    }

    /// <summary>
    /// Declared with new, so it hides the base JoinTrans. A call made through a base-typed
    /// reference skips the two helpers.
    /// </summary>
    public new void JoinTrans(IDBAccessor dba)
    {
        base.JoinTrans(dba);
        mo_ESBizStdDataRef.JoinTrans(dba);
        mo_ESStdDropdownFldRepo.JoinTrans(dba);
    }

    /// <summary>
    /// Same as the accessor overload, for a BaseDBOperator.
    /// </summary>
    public new void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        mo_ESBizStdDataRef.JoinTrans(x);
        mo_ESStdDropdownFldRepo.JoinTrans(x);
    }

    /// <summary>
    /// Declares the main table, its fields and alternate key, and the child tables with cascading
    /// foreign keys. The filters, fillRs_fromSpec and fillSpec_fromRs all rely on these field
    /// names.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_FillStd", "ES_v_StdDropdown");
        // Define main table
        // ES_FillStd
        // ES_v_StdDropdown
        AddFldInMain("StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);

        AddFldInMain("StdName", ESDataTypes.VarChar, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100);
        AddFldInMain("StdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("BuiltIn", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("BuiltInId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        AddFldInMain("DsType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("DtId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("Filter", ESDataTypes.VarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
        AddFldInMain("Expr", ESDataTypes.VarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        AddFldInMain("CreUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("CreUName", ESDataTypes.VarChar, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50);
        AddFldInMain("CreTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UpdUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UpdUName", ESDataTypes.VarChar, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50);
        AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime));
        AddFldInMain("OtherCanUpd", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("UseIsNull", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInMain("ClassId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        // Path through OrdType are declared with a final true flag. This class only reads them in
        // fillSpec_fromRs and the filters and never sets them in fillRs_fromSpec.
        AddFldInMain("Path", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ClassFullName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DtName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("VFldId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("VFldName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdFldId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdFldName", ESDataTypes.VarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);

        // StdName together with StdType forms the alternate key that CheckUnique tests.
        // fillRs_fromSpec always writes StdType 3, so names must differ among rows of that type.
        MainTable.AddAk("StdName,StdType");

        // '--- define sub tables  -------------
        // ES_StdValSet
        // ES_StdFld
        // ES_RTF_STD
        AddSubTable("ES_StdValSet", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "VNo");
        AddFldInSub("ES_StdValSet", "StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        // VNo numbers the values from 0 in list order (see fillRs_fromSpec) and is the order
        // column Execute reads by.
        AddFldInSub("ES_StdValSet", "VNo", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdValSet", "Value", ESDataTypes.VarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInSub("ES_StdValSet", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // Deleting a dropdown cascades to its value rows.
        AddFk("ES_StdValSet", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);

        // Holds one row for the value field and, when ordering is set, a second row for the order
        // field; see fillRs_fromSpec.
        AddSubTable("ES_StdFld", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_StdFld", "FldId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdFld", "StdId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdFld", "Op", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub("ES_StdFld", "OrdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub("ES_StdFld", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFk("ES_StdFld", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);

        // ES_RTF_STD gets a cascading key but is not added as a sub table, so none of its fields
        // are loaded or saved here.
        AddFk("ES_RTF_STD", "StdId", "StdId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    /// <summary>
    /// Builds a spec from row i of the loaded main table; i defaults to 0 for the single-row GetOne
    /// calls. Id_0 and Name_0 keep the loaded key values, so fillRs_fromSpec can pass them as
    /// originals when the spec is saved again.
    /// </summary>
    private ESStdDropdown fillSpec_fromRs(int i = 0)
    {
        ESStdDropdown spec = new ESStdDropdown();

        // Set because every spec built here comes from a fetched row.
        spec.ExistsInDB = true;

        spec.Id = MainTable.GetFldValue<int>("StdId", i, false);
        spec.Id_0 = spec.Id;
        spec.Name = MainTable.GetFldValue<string>("StdName", i, false);
        spec.Name_0 = spec.Name;
        // Flag columns are stored as ints, and any nonzero value reads as true.
        spec.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", i, false) != 0;
        spec.BuiltInId = MainTable.GetFldValue<int>("BuiltInId", i, false);

        spec.Ds.DsType = MainTable.GetFldValue<int>("DsType", i, false);
        spec.Ds.DtId = MainTable.GetFldValue<int>("DtId", i, false);
        spec.Ds.DtName = MainTable.GetFldValue<string>("DtName", i, false);
        spec.Ds.DtFilter = MainTable.GetFldValue<string>("Filter", i, false);
        spec.Ds.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", i, false) != 0;
        spec.ExpSpec = MainTable.GetFldValue<string>("Expr", i, false);

        spec.CreUid = MainTable.GetFldValue<int>("CreUId", i, false);
        spec.CreUName = MainTable.GetFldValue<string>("CreUName", i, false);
        spec.CreTime = MainTable.GetFldValue<DateTime>("CreTime", i, false);
        spec.UpdUid = MainTable.GetFldValue<int>("UpdUId", i, false);
        spec.UpdUName = MainTable.GetFldValue<string>("UpdUName", i, false);
        spec.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", i, false);
        spec.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", i, false) != 0;
        spec.ClassId = MainTable.GetFldValue<int>("ClassId", i, false);
        spec.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", i, false);
        spec.VFldId = MainTable.GetFldValue<int>("VFldId", i, false);
        spec.VFldName = MainTable.GetFldValue<string>("VFldName", i, false);
        spec.OrderFldId = MainTable.GetFldValue<int>("OrdFldId", i, false);
        spec.OrderFldName = MainTable.GetFldValue<string>("OrdFldName", i, false);
        // Casting an int to an enum does not throw, so an unknown stored number still yields a
        // value.
        spec.OrderType = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdType", i, false);


        // Only value-list dropdowns (DsType 0) get ValSet filled. For other types the field
        // columns above describe the source.
        if (spec.Ds.DsType == 0)
        {
            BOTable tb = SubTable("ES_StdValSet");
            spec.ValSet.Clear();

            // After a GetList the sub table can hold rows of several dropdowns, so rows are
            // matched by StdId. With ids 5 and 7 loaded, spec 5 collects only the rows whose StdId
            // is 5, in sub table row order.
            for (int j = 0; j < tb.RecordNum; j++)
            {
                if (tb.GetFldValue<int>("StdId", j, false) == spec.Id)
                {
                    CESType_StdValItem item = new CESType_StdValItem();
                    item.Val = tb.GetFldValue<string>("Value", j, false);
                    spec.ValSet.Add(item);
                }
            }
        }

        return spec;
    }

    /// <summary>
    /// Writes a spec into row 0 of the main table and into the sub table that matches its data
    /// source. ClearValues first drops anything staged or loaded earlier. The Id/Id_0 and
    /// Name/Name_0 pairs supply current and original key values; the other fields use the value,
    /// row, flag form.
    /// </summary>
    private void fillRs_fromSpec(ESStdDropdown spec)
    {
        ClearValues();

        MainTable.SetFldValue("StdId", spec.Id, spec.Id_0, 0);
        MainTable.SetFldValue("StdName", spec.Name, spec.Name_0, 0);
        // StdType is fixed at 3, as both value and original, for every row this class writes.
        MainTable.SetFldValue("StdType", 3, 3, 0);
        MainTable.SetFldValue("BuiltIn", spec.BuiltIn ? 1 : 0, 0, false);
        MainTable.SetFldValue("BuiltInId", spec.BuiltInId, 0, false);
        MainTable.SetFldValue("DsType", spec.Ds.DsType, 0, false);
        MainTable.SetFldValue("DtId", spec.Ds.DtId, 0, false);
        MainTable.SetFldValue("Filter", spec.Ds.DtFilter, 0, false);
        MainTable.SetFldValue("UseIsNull", spec.Ds.UseIsNull? 1 : 0, 0, false);
        MainTable.SetFldValue("Expr", spec.ExpSpec, 0, false);
        MainTable.SetFldValue("CreUId", spec.CreUid, 0, false);
        MainTable.SetFldValue("CreUName", spec.CreUName, 0, false);
        MainTable.SetFldValue("CreTime", spec.CreTime, 0, false);
        MainTable.SetFldValue("UpdUId", spec.UpdUid, 0, false);
        MainTable.SetFldValue("UpdUName", spec.UpdUName, 0, false);
        MainTable.SetFldValue("UpdTime", spec.UpdTime, 0, false);
        MainTable.SetFldValue("OtherCanUpd", spec.OtherCanDesign ? 1 : 0, 0, false);
        MainTable.SetFldValue("ClassId", spec.ClassId, 0, false);

        BOTable tb;
        if (spec.Ds.DsType == 0)
        {
            tb = SubTable("ES_StdValSet");
            // Each value becomes one row whose index is its VNo. A list a, b, c gives rows with
            // VNo 0, 1 and 2, the order Execute reads back.
            for (int i = 0; i < spec.ValSet.Count; i++)
            {
                tb.SetFldValue("StdId", spec.Id, spec.Id_0, i);
                tb.SetFldValue("VNo", i, i, false);
                tb.SetFldValue("Value", spec.ValSet[i].Val, i, false);
            }
        }
        else
        {
            // Any DsType other than 0 writes field links instead; row 0 holds the value field with
            // Op 1.
            tb = SubTable("ES_StdFld");
            int i = 0;

            tb.SetFldValue("StdId", spec.Id, spec.Id_0, i);
            tb.SetFldValue("FldId", spec.VFldId, i, false);
            tb.SetFldValue("Op", 1, i, false);

            // A second row is added only when OrderType is nonzero: row 1 gets OrderFldId, Op 10
            // and the order type. When OrderType is zero, only the single row is written.
            if ((int)spec.OrderType != 0)
            {
                i = i + 1;
                tb.SetFldValue("StdId", spec.Id, spec.Id_0, i);
                tb.SetFldValue("FldId", spec.OrderFldId, i, false);
                tb.SetFldValue("Op", 10, i, false);
                tb.SetFldValue("OrdType", (int)spec.OrderType, i, false);
            }
        }
    }

    /// <summary>
    /// Loads one dropdown by id. It returns null both when the query fails and when nothing
    /// matches, but only the second case sets not_found, so ErrInfo tells the two apart.
    /// </summary>
    public ESStdDropdown GetOne(int id)
    {
        // Step 1: clear filter
        ClearValuesAndFilter();

        // Step 2: set filter
        MainTable.SetFilter("StdId", id);

        // Step 3: query database
        if (!GetOne(false))
        {
            return null;
        }

        // A successful query can still return zero rows, and that counts as not found.
        if (MainTable.RecordNum == 0)
        {
            SetErr((int)Enum_Err_Code.not_found);
            return null;
        }

        // Step 4: build spec 
        ESStdDropdown sp = fillSpec_fromRs();
        return sp;
    }

    /// <summary>
    /// The same lookup keyed on StdName. If several rows share the name, for example under
    /// different StdType values, the spec is built from loaded row 0.
    /// </summary>
    public ESStdDropdown GetOne(string name)
    {
        // Step 1: clear filter
        ClearValuesAndFilter();

        // Step 2: set filter
        MainTable.SetFilter("StdName", name);

        // Step 3: query database
        if (!GetOne(false))
        {
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            SetErr((int)Enum_Err_Code.not_found);
            return null;
        }

        // Step 4: build spec 
        ESStdDropdown sp = fillSpec_fromRs();
        return sp;
    }

    /// <summary>
    /// Saves a new dropdown. It assigns a fresh id from DBHelper.GetSysId, stages the spec with
    /// fillRs_fromSpec, then inserts it and records reference info in one transaction. x is passed
    /// by ref and its Id is overwritten early, so the caller sees the new id even when a later step
    /// fails.
    /// </summary>
    public bool Add(ref ESStdDropdown x)
    {
        // Part 0: Define variables
        bool joined = false;
        
        try
        {
            // Part 1: Update DataSrc part field if it is from system
            if (x.Ds.DsType == 1)
            {
                // For DsType 1, the data source fields are refreshed from the system before
                // staging, with empty replacement names.
                x.refreshSpec_SetSys(m_oConnState, "", "");
            }

            // Part 2: Generate a sys id for the key attribute
            int newId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId);
            // Set before staging, so the main row and every child row carry this id while Id_0
            // stays as it was.
            x.Id = newId;

            // Part 3: Repair the inner-link xml which refer to itself
            x.RefreshDesigner_(m_oConnState);

            // Part 4: Save to db
            fillRs_fromSpec(x);

            // BeginTrans fills joined, which then goes to CommitTrans and to EndTrans in finally,
            // so an early return of false still reaches EndTrans.
            BeginTrans(ref joined);

            if (!Add(imsg:false))
            {
                return false;
            }

            // Reference info is keyed by the id as a string and built from the spec's gvu relation
            // lists. A failure returns false before the commit.
            if (!mo_ESBizStdDataRef.Update_RelaInfo(Enum_DataRef_RefType.eRefInFillStd,x.Id.ToString(),
                x.gvu.RelaRtts, x.gvu.RelaRtfs, x.gvu.RelaDataTables, x.gvu.RelaDataFields, ""))
            {
                SetErr(mo_ESBizStdDataRef.ErrInfo);
                return false;
            }

            var re= CommitTrans(ref joined);

            // The display notification and the log entry run only after a successful commit.
            if (re) {
                x.NotifyDispChanged_();
                }

            if (re)
            {
                LogAction((int)Enum_Err_Code.add_logFunc,
                GetErrMsg((int)Enum_Err_Code.add_logDesc, x.Name));
            }

            return re;
        }
        catch (Exception ex)
        {
            // Any exception, including one from GetSysId, is reported as add_error with the
            // message and name, and false is returned after EndTrans runs.
            SetErr((int)Enum_Err_Code.add_error, new string[] { ex.Message, x.Name });
            return false;
        }
        finally
        {
            EndTrans(joined);
        }
    }

    /// <summary>
    /// Follows the same flow as Add but keeps the current Id and Id_0. It updates the record,
    /// rewrites the reference info, then deletes every field link for this dropdown through
    /// mo_ESStdDropdownFldRepo, all before one commit.
    /// </summary>
    public bool Update(ref ESStdDropdown x)
    {
        // Part 0: Define variables
        bool joined = false;

        try
        {
            // Part 1: Update DataSrc part field if it is from system
            if (x.Ds.DsType == 1)
            {
                x.refreshSpec_SetSys(m_oConnState, "", "");
            }

            // Part 2: Repair the inner-link xml which refer to itself
            x.RefreshDesigner_(m_oConnState);

            // Part 3: Save to db
            fillRs_fromSpec(x);

            BeginTrans(ref joined);

            if (!Update())
            {
                return false;
            }

            if (!mo_ESBizStdDataRef.Update_RelaInfo(Enum_DataRef_RefType.eRefInFillStd,x.Id.ToString(),
                x.gvu.RelaRtts, x.gvu.RelaRtfs, x.gvu.RelaDataTables, x.gvu.RelaDataFields, ""))
            {
                SetErr(mo_ESBizStdDataRef.ErrInfo);
                return false;
            }

            // Runs after the update and the reference rewrite. If it fails, the method returns
            // before CommitTrans, so none of the earlier steps are committed here.
            if (!mo_ESStdDropdownFldRepo.DeleteAll(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
            {
                SetErr(mo_ESStdDropdownFldRepo.ErrInfo);
                return false;
            }

            var re =CommitTrans(ref joined);

            if (re) {
                x.NotifyDispChanged_();
                }

            if (re)
            {
                LogAction((int)Enum_Err_Code.upd_logFunc,
                GetErrMsg((int)Enum_Err_Code.upd_logDesc, x.Name));
            }

            return re;
        }
        catch (Exception ex)
        {
            SetErr((int)Enum_Err_Code.upd_error, new string[] { ex.Message, x.Name });
            return false;
        }
        finally
        {
            EndTrans(joined);
        }
    }

    /// <summary>
    /// Deletes by id and clears the reference info by writing empty lists under the same id, both
    /// inside one transaction.
    /// </summary>
    public bool Delete(int id, string name = "")
    {
        // Part 0: Define variables
        bool joined = false;

        try
        {
            // Part 1: Clear filter
            ClearFilter();

            // Part 2: Set filter
            MainTable.SetFilter("StdId", id);

            // Part 3: Delete in database
            BeginTrans(ref joined);

            // Removes what the StdId filter selects. The cascading keys from Init_ cover
            // ES_StdValSet, ES_StdFld and ES_RTF_STD.
            if (!Delete(true,false))
            {
                return false;
            }

            if (!mo_ESBizStdDataRef.Update_RelaInfo(Enum_DataRef_RefType.eRefInFillStd,id.ToString(),
                "", "", "", "", ""))
            {
                SetErr(mo_ESBizStdDataRef.ErrInfo);
                return false;
            }

            var re= CommitTrans(ref joined);

            if (re)
            {
                LogAction((int)Enum_Err_Code.del_logFunc,
                GetErrMsg((int)Enum_Err_Code.del_logDesc, ""));
            }

            // Both the return value and the log entry depend on the commit result.
            return re;
        }
        catch (Exception ex)
        {
            SetErr((int)Enum_Err_Code.del_error, new string[] { ex.Message });
            return false;
        }
        finally
        {
            EndTrans(joined);
        }
    }

    /// <summary>
    /// Returns a spec's choice values as a recordset. Built-in dropdowns run a fixed query picked
    /// by BuiltInId. Otherwise DsType 0 reads ES_StdValSet ordered by VNo, and any other type runs
    /// ExpSpec through a cRuleAgent and passes the result to DBHelper.DataDecryptSM4_rs. Errors
    /// give null with ErrInfo set.
    /// </summary>
    public IESRecordset Execute(ESStdDropdown x)
    {
        try
        {
            IESRecordset re = null;

            // BuiltInId is checked before DsType, so a built-in dropdown never reads its own value
            // rows or expression.
            if (x.BuiltInId != 0)
            {

                string n = "";
                cESParams p = new cESParams();


                // Three BuiltInId values select department, role and user name queries. None of
                // these statements has a parameter, so the cParams object stays empty.
                switch (x.BuiltInId)
                {
                    case (int)Enum_esSysStd.esCboDept:
                        n = ("select deptName from es_dept order by path");
                        break;
                    case (int)Enum_esSysStd.esCboRole:
                        n = ("select roleName from es_role where canassign=1");
                        break;
                    case (int)Enum_esSysStd.esCboUser:
                        n = ("select userName from es_user");
                        break;
                    default:
                        break;
                }
                re = m_oDba.ExecQuery(n, p);

                return re;
            }

            if (x.Ds.DsType == 0)
            {
                BOTable t = SubTable("ES_StdValSet");

                // Reads the stored rows by x.Id, so the spec must already be saved; in-memory
                // ValSet entries are not used here.
                t.ClearValuesAndFilter();
                t.SetFilter("StdId", x.Id);

                re = t.GetRs(imakeCache:false, colNames: "Value", orderStr: "VNo");

                if (re == null)
                {
                    SetErr(t.ErrInfo);
                    return null;
                }
            }
            else
            {
                var b = new cRuleAgent();
                // The agent connects from the stored connection state and m_sLocalDbKey rather
                // than joining m_oDba.
                b.Connect(m_oConnState, "", m_sLocalDbKey);

                re = b.ApplySimple(x.ExpSpec, 0, 1, "", "", "", "", null);
                if (re == null)
                {
                    SetErr(b.ErrInfo);
                    return null;
                }

                // Decryption applies only on this expression branch, after the null check.
                re = DBHelper.DataDecryptSM4_rs(re);
            }

            return re;
        }
        catch (Exception ex)
        {
            SetErr("Error in StdDropDown.Execute: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the system-derived Filter and Expr of a dropdown whose DsType is not 0, optionally
    /// with a replacement table name and field names, and writes just those two columns back. Value
    /// lists return true at once with nothing written.
    /// </summary>
    public bool RefreshSpec(ref ESStdDropdown x, IDBAccessor dba=null,string replaceDtName="", string replaceFldNames = "")
    {
        if (x.Ds.DsType == 0)
        {
            return true;
        }

        bool joined = false;

        try
        {
            // A supplied accessor is joined first, so the write below runs on the caller's
            // accessor.
            if (dba != null)
            {
                JoinTrans(dba);
            }

            var relaInfoFromRuleExpr = new ESType_RuleRelation();
            x.refreshSpec_SetSys(m_oConnState, replaceDtName, replaceFldNames);
            
            // Save to database
            MainTable.ClearValues();
            // x.Id serves as both value and original, so row 0 targets the existing record.
            MainTable.SetFldValue("StdId", x.Id, x.Id);
            MainTable.SetFldValue("Filter", x.Ds.DtFilter, 0, false);
            MainTable.SetFldValue("Expr", x.ExpSpec, 0, false);
            
            BeginTrans(ref joined);

            // colNames limits the write to Filter and Expr. Failures are thrown and caught below,
            // and the caller gets false with the message.
            if (!MainTable.Update2DB(-1, colNames: "Filter,Expr")) ThrowError(MainTable.ErrInfo);

            // Field links are cleared here, the same way as in Update.
            if (!mo_ESStdDropdownFldRepo.DeleteAll(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
            {
                ThrowError(mo_ESStdDropdownFldRepo.ErrInfo);
            }

            return CommitTrans(ref joined);
        }
        catch (Exception ex)
        {
            SetErr("Error in StdDropDown.RefreshSpec: " + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(joined);
        }
    }

    /// <summary>
    /// Stages x into the main row, replacing any staged values, and checks the StdName plus StdType
    /// key on row 0. On failure msg gets the table's error text; otherwise msg is left unchanged.
    /// </summary>
    public bool CheckUnique(ESStdDropdown x, ref string msg)
    {
        fillRs_fromSpec(x);
        bool re = MainTable.CheckUnique(0);
        if (!re)
        {
            msg = MainTable.ErrDescription;
        }
        return re;
    }

    /// <summary>
    /// Lists dropdowns that match a filter, keyed by name. The first query takes rows open to other
    /// designers (OtherCanUpd 1). When DesignerId is set, a second GetList, with its second
    /// argument true, asks for that creator's closed rows. The loop then converts whatever
    /// MainTable holds.
    /// </summary>
    public ESStdDropdowns GetAll(CESType_FilterDropdown filter, bool withDetail = false)
    {
        try
        {
            ESStdDropdowns retList = new ESStdDropdowns();
            ESStdDropdown spec = null;

            ClearValuesAndFilter();
            
            if (filter.ClassId != 0)
            {
                // ClassId 12 becomes the pattern %.12.%, so any Path containing .12. matches,
                // while paths with only 112 or 123 do not.
                MainTable.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
            }

            if (filter.FromDbOnly)
            {
                MainTable.SetFilter("DsType", 1);
            }

            if (!string.IsNullOrEmpty(filter.Ids))
            {
                // Ids is a comma list such as 3,8,9: the first id opens an in filter and the rest
                // are added to it. int.Parse throws on blanks or non-numbers, and the catch turns
                // that into null.
                string[] ids = filter.Ids.Split(',');
                MainTable.SetFilter("StdId", int.Parse(ids[0]), "in");
                for (int i = 1; i < ids.Length; i++)
                {

                    MainTable.AddValue2Filter("StdId", int.Parse(ids[i]));
                }
            }

            MainTable.SetFilter("OtherCanUpd", 1);
            if (!GetList(true, false, "", !withDetail))
            {
                return null;
            }
            

            // Switches OtherCanUpd to 0 and adds the CreUId filter; the ClassId, DsType and Ids
            // filters set above are not cleared.
            if (filter.DesignerId != 0)
            {
                MainTable.SetFilter("OtherCanUpd", 0);
                MainTable.SetFilter("CreUId", filter.DesignerId);


                if (!GetList(true, true, "", !withDetail))
                {
                    return null;
                }
                
            }

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                spec = fillSpec_fromRs(i);
                retList.Add(spec.Name, spec);
            }

            return retList;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdDropdownRepo.GetAll: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Loads the dropdowns whose ids are in stdIds, with no OtherCanUpd or designer filter, and
    /// adds each to the result by name and id.
    /// </summary>
    public ESStdDropdowns GetAll(string stdIds)
    {
        try
        {
            ESStdDropdowns l = new ESStdDropdowns();
            ESStdDropdown spec = null;

            ClearValuesAndFilter();
            MainTable.SetFilterIn("StdId", stdIds, false);

            if (!GetList(true, false))
            {
                return null;
            }

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                spec = fillSpec_fromRs(i);
                l.Add(spec.Name, spec, spec.Id);
            }

            return l;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdDropdownRepo.GetAll: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns selected summary columns from the ES_v_StdDropdown_1 sub table. It applies the
    /// DesignerId, ClassId and FromDbOnly filters directly, without GetAll's OtherCanUpd split.
    /// </summary>
    private IESRecordset SpecRs(CESType_FilterDropdown filter)
    {
        try
        {
            IESRecordset rs = null;

            BOTable tb = SubTable("ES_v_StdDropdown_1");
            tb.ClearValuesAndFilter();

            if (filter.DesignerId != 0)
            {
                tb.SetFilter("CreUId", filter.DesignerId);
            }

            if (filter.ClassId != 0)
            {
                tb.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
            }

            if (filter.FromDbOnly)
            {
                tb.SetFilter("DsType", 1);
            }

            string cn = "StdId,StdName,BuiltIn,DtName,ClassFullName,CreUName,UpdUName,UpdTime,ClassId";
            // The result of FldNames, given the wanted column list, is what GetRs reads.
            cn = tb.FldNames(colNames:cn);

            rs = tb.GetRs(colNames: cn);
            // A null recordset is returned with the sub table's error copied into ErrInfo.
            if (rs == null)
            {
                SetErr(tb.ErrInfo);
            }

            return rs;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESStdDropdownRepo.GetRs: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Creates a dropdown from an XML element unless one named nameSpace already exists, in which
    /// case that id comes back without e being read. Attributes fill the spec. Value lists load
    /// StdVals, and field sources resolve the table and fields by name. The class is resolved by
    /// full name before Add saves the spec. Errors are thrown rather than returned.
    /// </summary>
    internal int Imp(XmlElement e, string nameSpace)
    {
        // Looked up by the nameSpace argument; the new spec's own name comes from the Name
        // attribute below.
        ESStdDropdown d = GetOne(nameSpace);
        if (d != null)
        {
            return d.Id;
        }

        d = new ESStdDropdown();

        d.Name = Pubfunc.getNodeAttr(e, "Name", "");
        // Flag attributes count as true only when they equal 1; missing attributes default to 0 or
        // an empty string.
        d.OtherCanDesign = Pubfunc.getNodeAttr(e, "otherCanDesign", 0) == 1;
        d.BuiltIn = Pubfunc.getNodeAttr(e, "BuiltIn", 0) == 1;
        d.BuiltInId = Pubfunc.getNodeAttr(e, "BuiltInId", 0);

        d.Ds.DtName = Pubfunc.getNodeAttr(e, "DTName", "");
        d.Ds.DsType = Pubfunc.getNodeAttr(e, "dsType", 0);
        d.Ds.DtFilter = Pubfunc.getNodeAttr(e, "dtFilter", "");
        d.Ds.UseIsNull = Pubfunc.getNodeAttr(e, "useIsNull", 0) == 1;

        if (d.Ds.DsType == 0)
        {
            // A missing StdVals child leaves ValSet empty instead of failing.
            XmlElement xvals = (XmlElement)(e.SelectSingleNode("StdVals"));

            if (xvals != null)
            {
                d.ValSet.Imp_Xml(xvals);
            }

        }
        else
        {
            ESDBTableRepo r = new ESDBTableRepo();
            // Connected on m_oDba, so the table lookup runs on this repository's accessor.
            r.Connect(m_oDba);

            ESDBTable dt= r.GetOne(d.Ds.DtName, true, false, false);
            // An unknown table name ends the import with the table repository's error.
            if (dt == null)
            {
                ThrowError(r.ErrInfo);
            }

            d.Ds.DtId = dt.Id;

            string vfn = "";
            ESDBField vf = null;
            vfn= Pubfunc.getNodeAttr(e, "vfldName", "");
            vf = dt.Fields.Item(vfn);
            // The value field is required and must exist in that table.
            if (vf == null)
            {
                ThrowError(string.Format("There is not a field named '{0}' in table '{1}'",vfn,d.Ds.DtName));
            }

            d.VFldId = vf.Id;
            d.VFldName = vf.Name;
            ESDBField of = dt.Fields.Item(Pubfunc.getNodeAttr(e, "ordFldName", ""));
            // The order field is optional. If it is missing or unknown, OrderFldId and OrderType
            // stay as the new spec had them.
            if (of != null)
            {
                d.OrderFldId = of.Id;
                d.OrderFldName = of.Name;
                d.OrderType = (CESEnum_OrdType)Pubfunc.getNodeAttr(e, "ordType", 0);
            }
        }

        d.ClassFullName = Pubfunc.getNodeAttr(e, "classFullName", "");
        // ClassId is looked up only when a class name is given, through a class repository
        // connected from m_oConnState.
        if (!string.IsNullOrEmpty(d.ClassFullName))
        {
            ESStdClassRepo r1 = new ESStdClassRepo();
            r1.Connect(m_oConnState);

            d.ClassId = r1.GetId(d.ClassFullName, CESEnum_StdType.stdDropdown);
        }

        // Add assigns the id and runs its own transaction handling; if it fails, the stored error
        // is thrown.
        if (!Add(ref d))
        {
            ThrowError(ErrInfo);
        }
        return d.Id;
    }

    /// <summary>Imports a dropdown from its std element (Imp) and returns its id; 0 with the error kept when it fails.</summary>
    internal int dhz(XmlElement e, string name)
    {
        // ErrNumber is checked so that an error already stored during Imp is kept and not replaced
        // by the exception's.
        try { return Imp(e, name); }
        catch (Exception ex) { if (ErrNumber == 0) SetErr(ex); return 0; }
    }

    /// <summary>The same import under the name the Word tables' import (ESDBTableWordRepo) calls it by (dhz).</summary>
    internal int FromXml_Std(XmlElement e, string name) => dhz(e, name);
}
