/*
 * Persists MbMenu objects through cBORepo. Its main table holds the shared object row, filtered by
 * ObjType, and the one-to-one sub table ES_MbMenu holds the menu columns, linked by the foreign
 * key ObjId to MenuId. GetBO and SetBO first let _GetBO0 and _SetBO0 handle the shared part,
 * optionally with ACL data, and then copy the ES_MbMenu columns. Save, Delete, ResetMenu and
 * UpdateAcl each run in their own transaction, turn exceptions into a recorded error and return
 * false on failure. Save_New assigns no id itself, and MenuId is declared with CESEnum_SysId.none.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using System.Data;
using System.Linq;

public class MbMenuRepo: cBORepo
{
    /// <summary>
    /// base.Init_ runs first so the main table exists before the sub table and its foreign key are
    /// added.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();

        // One-to-one sub table saved with the add_upd action, so each menu object has one
        // ES_MbMenu row.
        this.AddSubTable("ES_MbMenu", "", "", "", true, BOSet.Enum_SaveAction.add_upd,
        BOSet.Enum_RelaType.One2One, "", "");

        this.AddFldInSub("ES_MbMenu", "MenuId", ESDataTypes.ESDataType_int, "", "", 0, true,
            CESEnum_SysId.none, false, "");

        this.AddFldInSub("ES_MbMenu", "MenuName", ESDataTypes.ESDataType_varchar, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_MbMenu", "Icon", ESDataTypes.ESDataType_varchar, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_MbMenu", "Valid", ESDataTypes.ESDataType_int, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_MbMenu", "OrdNum", ESDataTypes.ESDataType_int, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_MbMenu", "BuiltIn", ESDataTypes.ESDataType_int, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_MbMenu", "MenuType", ESDataTypes.ESDataType_int, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_MbMenu", "Url", ESDataTypes.ESDataType_varchar, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_MbMenu", "ResId", ESDataTypes.ESDataType_int, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_MbMenu", "UseAuth", ESDataTypes.ESDataType_int, "", "", 0, false, CESEnum_SysId.none, false, "");

        // Links ES_MbMenu to the main object row through ObjId and MenuId; the two delete actions
        // given are cascade and none.
        this.AddFk("ES_MbMenu", "ObjId", "MenuId", BOSet.Enum_DelAction.cascade,
            BOSet.Enum_DelAction.none);
    }
    public MbMenuRepo()
    {
        this.Init_();
    }

    public MbMenuRepo(CESTypeConnState connState)
        : this()
    {
        this.Connect(connState);
    }

    /// <summary>
    /// Maps record index of both the main table and ES_MbMenu to one MbMenu, which relies on the
    /// two tables' rows sharing an index. withAcl and withFu go to _GetBO0 only; GetOne passes
    /// withAcl, and GetAll passes neither.
    /// </summary>
    private MbMenu GetBO(int index = 0, bool withAcl = false, bool withFu = false)
    {
        MbMenu result = new MbMenu();
        cBO boo = result;
        this._GetBO0(ref boo, index, withAcl, withFu);

        var mTable = this.SubTable("ES_MbMenu");

        result.MenuId = mTable.GetFldValue<int>("MenuId", index);
        // fis keeps the loaded MenuId, and SetBO passes it as the second value for MenuId.
        result.fis = result.MenuId;
        result.ExistsInDB = true;
        result.MenuName = mTable.GetFldValue<string>("MenuName", index);
        result.Icon = mTable.GetFldValue<string>("Icon", index);
        // Valid and UseAuth below read as true only when the stored int is 1.
        result.Valid = mTable.GetFldValue<int>("Valid", index) == 1;
        result.OrdNum = mTable.GetFldValue<int>("OrdNum", index);
        result.BuiltIn = mTable.GetFldValue<int>("BuiltIn", index);
        result.MenuType = (MbMenuType)mTable.GetFldValue<int>("MenuType", index);
        result.Url = mTable.GetFldValue<string>("Url", index);
        result.ResId = mTable.GetFldValue<int>("ResId", index);
        result.UseAuth = mTable.GetFldValue<int>("UseAuth", index) == 1;

        return result;
    }

    /// <summary>
    /// Valid is written as 1 or 0, while UseAuth is passed to SetFldValue as the bool itself.
    /// </summary>
    private void SetBO(MbMenu x, int recordNum = 0, bool withAcl = false, bool withFu = false)
    {
        cBO boo = x;
        this._SetBO0(ref boo, withAcl, withFu);

        var mTable = this.SubTable("ES_MbMenu");
        mTable.SetFldValue("MenuId"	,x.MenuId			,x.fis		, recordNum);
        mTable.SetFldValue("MenuName", x.MenuName, recordNum, false, null, Enum_FldValueState.normal, true, false, true);
        mTable.SetFldValue("Icon", x.Icon, recordNum, false, null, Enum_FldValueState.normal, true, false, true);
        mTable.SetFldValue("Valid", x.Valid ? 1 : 0, recordNum, false, null, Enum_FldValueState.normal, true, false, true);
        mTable.SetFldValue("OrdNum", x.OrdNum, recordNum, false, null, Enum_FldValueState.normal, true, false, true);
        mTable.SetFldValue("BuiltIn", x.BuiltIn, recordNum, false, null, Enum_FldValueState.normal, true, false, true);
        mTable.SetFldValue("MenuType", (int)x.MenuType, recordNum, false, null, Enum_FldValueState.normal, true, false, true);
        mTable.SetFldValue("Url", x.Url, recordNum, false, null, Enum_FldValueState.normal, true, false, true);
        mTable.SetFldValue("ResId", x.ResId, recordNum, false, null, Enum_FldValueState.normal, true, false, true);
        mTable.SetFldValue("UseAuth", x.UseAuth, recordNum, false, null, Enum_FldValueState.normal, true, false, true);
    }

    /// <summary>
    /// Filters the main table on ObjType with the literal 9 and loads ES_MbMenu along with it. It
    /// returns null when GetList fails; otherwise it returns menus sorted ascending by OrdNum.
    /// </summary>
    public List<MbMenu> GetAll()
    {
        this.ClearValuesAndFilter();
        this.MainTable.SetFilter("ObjType", 9);

        List<MbMenu> li = new List<MbMenu>();
        if (!this.GetList(true, false, "", false, "", "ES_MbMenu"))
        {
            return null;
        }

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            li.Add(GetBO(i));
        }

        return li.OrderBy(x => x.OrdNum).ToList();
    }

    /// <summary>
    /// Filters ES_MbMenu by MenuId and the main table by the menu object type. When withAcl is set,
    /// ES_Acl and ES_AclDept are loaded too, so that GetBO can read ACL data for record 0.
    /// </summary>
    public MbMenu GetOne(int menuId, bool withAcl = false)
    {
        MbMenu result = new MbMenu();
        this.ClearValuesAndFilter();
        var mbTable = this.SubTable("ES_MbMenu");
        mbTable.SetFilter("MenuId", menuId);

        this.MainTable.SetFilter("ObjType", CESEnum_objType.objMbMenu);
        string relations = withAcl ? "ES_Acl,ES_AclDept,ES_MbMenu" : "ES_MbMenu";
        if (!this.GetOne(false, relations,"",false,false))
        {
            return null;
        }

        result = GetBO(0, withAcl);

        return result;
    }

    public bool Save(MbMenu menu)
    {
        bool bTrans = false;
        try
        {
            // The object type is set before writing so the saved row matches the ObjType filters
            // used when reading menus.
            menu.ObjType = CESEnum_objType.objMbMenu;

            ClearValuesAndFilter();
            this.BeginTrans(ref bTrans);
            if (!menu.ExistsInDB)
            {
                Save_New(menu);
            }
            else
            {
                Save_Old(menu);
            }

            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbMenuRepo.Save:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    private void Save_New(MbMenu x)
    {
        this.SetBO(x);
        if (!this.Add(true))
        {
            ThrowError(ErrInfo);
        }

        x.__n517a53d11601961337305597();
    }

    private void Save_Old(MbMenu x)
    {
        this.SetBO(x);
        // Updates the loaded object together with its ES_MbMenu row.
        if (!this.Update(true, "ES_MbMenu", true, ""))
        {
            ThrowError(ErrInfo);
        }
    }

    /// <summary>
    /// Deletes the main object row whose ObjId equals MenuId and whose type is a menu; the
    /// ES_MbMenu row is linked to it through the cascade key declared in Init_.
    /// </summary>
    public bool Delete(MbMenu x)
    {
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);

            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjId", x.MenuId);
            this.MainTable.SetFilter("ObjType", CESEnum_objType.objMbMenu);
            if (!this.Delete(true,true,true))
            {
                return false;
            }

            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbMenuRepo.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Deletes every menu object whose ES_MbMenu row has BuiltIn 0, then resets OrdNum and Valid on
    /// all remaining ES_MbMenu rows. ClearErr runs first so an old error does not remain after a
    /// successful reset.
    /// </summary>
    public bool ResetMenu()
    {
        ClearErr();
        bool bTrans = false;
        try
        {
            this.BeginTrans(ref bTrans);
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", CESEnum_objType.objMbMenu);

            var mbTable = this.SubTable("ES_MbMenu");
            mbTable.SetFilter("BuiltIn", 0);
            // Loads the matching menus so the following Delete(false, ...) works on the loaded
            // set.
            this.GetList(false);
            if (!this.Delete(false, true, true))
            {
                return false;
            }

            // No WHERE clause: every ES_MbMenu row left after the delete gets OrdNum 0 and Valid
            // 1.
            string strSql = "update ES_MbMenu set OrdNum=0, Valid=1";
            this.m_oDba.ExecSql(ref strSql, null);

            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbMenuRepo.ResetMenu: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Changes only UseAuth on the ES_MbMenu row and then the object's ACL through UpdAcl, both in
    /// one transaction; other menu columns are not written.
    /// </summary>
    public bool UpdateAcl(MbMenu x)
    {
        bool bTrans = false;
        try
        {
            BeginTrans(ref bTrans);
            this.ClearValuesAndFilter();
            cBO boo = x;

            var mbTable = this.SubTable("ES_MbMenu");
            // MenuId is given as both new and stored value because the key does not change here.
            mbTable.SetFldValue("MenuId", x.MenuId, x.MenuId, 0);
            mbTable.SetFldValue("UseAuth", x.UseAuth, 0, false, null, Enum_FldValueState.normal, true, false, true);
            mbTable.SetFilter("MenuId", x.MenuId);

            // Names MenuId and UseAuth as the columns used in the write; on failure the sub
            // table's error is recorded.
            if (!mbTable.Update2DB(-1, "MenuId", "UseAuth"))
            {
                this.SetErr(mbTable.ErrInfo);
                return false;
            }

            if (!this.UpdAcl(ref boo))
            {
                return false;
            }
            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbMenuRepo.UpdateAcl: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }

    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
}
