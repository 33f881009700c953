/*
 * Maps the ES_DataField table, read through ES_v_DataField, together with a one-to-one user
 * settings table, a one-to-one department settings table and a reference view, all registered by
 * Init_ from the constructor. ReadItem and ReadSubItem turn loaded rows into ESAddPropSetting
 * objects, and WriteItem copies one object back into row 0 before an add or update. The isUser
 * flag picks the settings sub table and the ES_UserAddProp or ES_DeptAddProp data table. Save,
 * Delete and GetAll each wrap the base BOSet calls and report failure as false or null after
 * SetErr records the exception message.
 */
using System;
using ObraVan;
using System.Data.SqlClient;

/*
 * 说明：ESAddPropSettingRepo 表示对数据库表 ES_DataField 执行增删改查操作的类
 */

public class ESAddPropSettingRepo : BOSet
{
    /// <summary>
    /// Init_ must run here, because every read, write and filter below looks up fields by the names
    /// it registers.
    /// </summary>
    public ESAddPropSettingRepo()
    {
        // 主表
        Init_();
    }

    protected override void Init_()
    {
        // set main table info
        SetMainTable("ES_DataField", "ES_v_DataField", "", "", "", "");

        AddFldInMain("FldId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true
            , CESEnum_SysId.none, false, "", "", 0, false, true, "");
        AddFldInMain("DataType", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInMain("DtId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("FldName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
        AddFldInMain("FldNo", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("BaseType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("InnerType", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInMain("IsIdentity", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("NotNull", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("RealName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        AddFldInMain("IfPk", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("IdxId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("PicType", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 8);
        AddFldInMain("L", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        AddFldInMain("Expr", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000);
        AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // DtName, D and TabRealName get a different flag set from the fields above; ReadItem reads
        // D and DtName, GetAll filters on TabRealName, and WriteItem writes none of the three.
        AddFldInMain("DtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("D", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("TabRealName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
        // Registers DtId and FldName together through AddAk.
        MainTable.AddAk("DtId,FldName", 0);

        // user addprop setting
        AddSubTable("ES_UserAddPropSetting", "ES_v_UserAddPropSetting", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_UserAddPropSetting", "FldId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_UserAddPropSetting", "DefaultVal", ESDataTypes.String, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_UserAddPropSetting", "StdId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_UserAddPropSetting", "StdName", ESDataTypes.String, "", "", 100, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        AddFldInSub("ES_UserAddPropSetting", "PersonalCanUpd", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_UserAddPropSetting", "ShowInList", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_UserAddPropSetting", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // Links the sub table's FldId to the main FldId, passing cascade and none as the two
        // delete actions.
        AddFk("ES_UserAddPropSetting", "FldId", "FldId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // dept addprop setting
        AddSubTable("ES_DeptAddPropSetting", "ES_v_DeptAddPropSetting", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_DeptAddPropSetting", "FldId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_DeptAddPropSetting", "DefaultVal", ESDataTypes.String, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_DeptAddPropSetting", "StdId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_DeptAddPropSetting", "StdName", ESDataTypes.String, "", "", 100, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        AddFldInSub("ES_DeptAddPropSetting", "UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFk("ES_DeptAddPropSetting", "FldId", "FldId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // references
        AddSubTable("ES_v_DataFieldRef", "", GetDisplayName(Enum_DispName.ES_DataRef), "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_DataFieldRef", "ObjId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_DataFieldRef", "RefType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_DataFieldRef", "RefId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_DataFieldRef", "RefName", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_DataFieldRef", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_DataFieldRef", "RtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // Ties ObjId in the reference view to the main FldId through AddRestrictFk.
        AddRestrictFk("ES_v_DataFieldRef", 10103, "FldId", "ObjId");
    }

    /// <summary>
    /// Builds one setting from main-table row Index, then fills its sub-table values; integer flags
    /// become true only when the stored value is exactly 1, so 0 or 2 both read as false.
    /// </summary>
    private ESAddPropSetting ReadItem(int Index = 0, bool isUser = true)
    {
        ESAddPropSetting x = new ESAddPropSetting();
        // Marking it as stored makes Save choose Update for it, unless its Id is 0.
        x.ExistsInDB = true;
        x.Id = MainTable.GetFldValue<int>("FldId", Index, false);
        // Id_0, Name_0 and InnerType_0 keep the loaded values; WriteItem passes the first two
        // alongside the current ones, and Save compares InnerType against InnerType_0.
        x.Id_0 = x.Id;
        x.DataType = MainTable.GetFldValue<string>("DataType", Index, false);
        x.DtId = MainTable.GetFldValue<int>("DtId", Index, false);
        x.Name = MainTable.GetFldValue<string>("FldName", Index, false);
        x.Name_0 = x.Name;
        x.No = MainTable.GetFldValue<int>("FldNo", Index, false);
        x.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", Index, false);
        x.InnerType = MainTable.GetFldValue<string>("InnerType", Index, false);
        x.InnerType_0 = x.InnerType;
        x.IsIdentity = MainTable.GetFldValue<int>("IsIdentity", Index, false) == 1;
        x.NotNull = MainTable.GetFldValue<int>("NotNull", Index, false) == 1;
        x.RealName = MainTable.GetFldValue<string>("RealName", Index, false);
        x.IsPk = MainTable.GetFldValue<int>("IfPk", Index, false) == 1;
        x.PicType = MainTable.GetFldValue<string>("PicType", Index, false);
        x.L = MainTable.GetFldValue<int>("L", Index, false);
        x.Expr = MainTable.GetFldValue<string>("Expr", Index, false);
        x.D = MainTable.GetFldValue<int>("D", Index, false);
        x.DtName = MainTable.GetFldValue<string>("DtName", Index, false);
        ReadSubItem(ref x, Index, isUser);

        return x;
    }

    /// <summary>
    /// Returns early without touching x when LocateInSubTable gives an empty string, so DefaultVal,
    /// StdId and the flags keep their defaults for fields with no settings row.
    /// </summary>
    private void ReadSubItem(ref ESAddPropSetting x, int Index, bool isUser = true)
    {
        string subTabName = isUser ? "ES_UserAddPropSetting" : "ES_DeptAddPropSetting";
        string location = LocateInSubTable(subTabName, Index);
        if (location == "")
        {
            return;
        }

        // Only the first comma-separated part is used as the sub-table row; a location of "2,5"
        // gives subIndex 2.
        int subIndex = int.Parse(location.Split(',')[0]);
        BOTable oSubTable = SubTable(subTabName);
        x.DefaultVal = oSubTable.GetFldValue<string>("DefaultVal", subIndex, false);
        x.StdId = oSubTable.GetFldValue<int>("StdId", subIndex, false);
        x.StdName = oSubTable.GetFldValue<string>("StdName", subIndex, false);
        // These two fields exist only in the user sub table, so reading them for a department
        // would ask for fields never registered.
        if (isUser)
        {
            x.PersonalCanUpd = oSubTable.GetFldValue<int>("PersonalCanUpd", subIndex, false) == 1;
            x.ShowInList = oSubTable.GetFldValue<int>("ShowInList", subIndex, false) == 1;
        }
    }

    /// <summary>
    /// Left empty; loading into objects is done by ReadItem.
    /// </summary>
    protected override void GetBO_()
    {

    }

    /// <summary>
    /// ClearValues runs first so nothing from a previous read or write is left in the tables; every
    /// value goes to row 0, so each call prepares exactly one setting.
    /// </summary>
    private void WriteItem(ESAddPropSetting x, bool isUser = true)
    {
        ClearValues();
        int Index = 0;
        // FldId and FldName get both the current and the loaded value, so a renamed or renumbered
        // field is written against the values it was read with.
        MainTable.SetFldValue("FldId", x.Id, x.Id_0, Index);
        MainTable.SetFldValue("DataType", x.DataType, Index);
        MainTable.SetFldValue("DtId", x.DtId, Index);
        MainTable.SetFldValue("FldName", x.Name, x.Name_0, Index);
        MainTable.SetFldValue("FldNo", x.No, Index);
        MainTable.SetFldValue("BaseType", x.BaseType, Index);
        MainTable.SetFldValue("InnerType", x.InnerType, Index);
        MainTable.SetFldValue("IsIdentity", x.IsIdentity, Index);
        MainTable.SetFldValue("NotNull", x.NotNull, Index);
        MainTable.SetFldValue("RealName", x.RealName, Index);
        MainTable.SetFldValue("IfPk", x.IsPk, Index);
        MainTable.SetFldValue("PicType", x.PicType, Index);
        MainTable.SetFldValue("L", x.L, Index);
        MainTable.SetFldValue("Expr", x.Expr, Index);

        BOTable oSubTable;
        if (isUser)
        {
            oSubTable = SubTable("ES_UserAddPropSetting");
            oSubTable.SetFldValue("PersonalCanUpd", x.PersonalCanUpd, Index);
            oSubTable.SetFldValue("ShowInList", x.ShowInList, Index);
        }
        else
        {
            oSubTable = SubTable("ES_DeptAddPropSetting");
        }
        // The sub row takes the same current and original Id as the main row, keeping the
        // one-to-one link aligned; StdName is not written here.
        oSubTable.SetFldValue("FldId", x.Id, x.Id_0, Index);
        oSubTable.SetFldValue("DefaultVal", x.DefaultVal, Index);
        oSubTable.SetFldValue("StdId", x.StdId, Index);
    }

    /// <summary>
    /// Left empty; writing from objects is done by WriteItem.
    /// </summary>
    protected override void SetBO_()
    {
    }

    #region ==========增删改查==========

    /// <summary>
    /// Both lists are comma-separated and handled in one transaction: fldIds deletes settings rows,
    /// realNames nulls the matching columns of the user or department data table. Any early false
    /// return skips CommitTrans, and finally always calls EndTrans with the flag.
    /// </summary>
    public bool Delete(string fldIds, string realNames, bool isUser = true)
    {
        bool TransBegined = false;
        try
        {
            BeginTrans(ref TransBegined);
            // del in addpropsetting table
            MainTable.ClearFilter();
            if (!string.IsNullOrEmpty(fldIds))
            {
                string[] ids = fldIds.Split(',');
                // The first id opens an "in" filter and the rest are added to it; "5,8,13" filters
                // FldId in 5, 8 and 13. A non-numeric entry makes int.Parse throw, and the catch
                // returns false.
                MainTable.SetFilter("FldId", int.Parse(ids[0]), "in", null);
                for (int i = 1; i < ids.Length; i++)
                {
                    MainTable.AddValue2Filter("FldId", int.Parse(ids[i]));
                }
                if (!Delete(true, true, true))
                {
                    return false;
                }
            }

            // clear values in addprop table
            if (!string.IsNullOrEmpty(realNames))
            {
                string tabName = isUser ? "ES_UserAddProp" : "ES_DeptAddProp";
                // A separate table object is connected with the same connection state and joined
                // to m_oDba before any update, so its changes run on the accessor this method's
                // transaction uses.
                BOTable oTable = new BOTable();
                oTable.Connect(m_oConnState, "", "", "");
                oTable.SetTableName(tabName, "", "", "", "");
                oTable.JoinTrans(m_oDba);
                string fldName = "";
                foreach (string realName in realNames.Split(','))
                {
                    fldName = realName;
                    // Only names beginning with "[" are trimmed, and then by one character at each
                    // end; "[Score]" becomes "Score", while "Score" is left as it is.
                    if (fldName.StartsWith("["))
                    {
                        fldName = fldName.Substring(1, fldName.Length - 2);
                    }
                    // Each column is passed to ModifyFldType as nvarchar(50) with false, and is
                    // then set to null on row 0, before the one Update2DB call below.
                    DBHelper.ModifyFldType(m_oDba, tabName, fldName, fldName, "nvarchar(50)", false);
                    oTable.AddField(fldName, ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
                    oTable.SetFldValue(fldName, null, 0, false, null, Enum_FldValueState.isNull, true, false, true);
                }
                if (!oTable.Update2DB(-1, "", realNames))
                {
                    return false;
                }
            }

            if (!CommitTrans(ref TransBegined))
            {
                return false;
            }

            return true;
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESAddPropSetting.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(TransBegined);
        }
    }

    /// <summary>
    /// x is passed by ref, so a newly assigned Id reaches the caller; a non-null dba is joined
    /// before the transaction begins. A row counts as new when it is not yet stored or its Id is 0.
    /// </summary>
    public bool Save(ref ESAddPropSetting x, ObraVan.IDBAccessor dba = null, bool isUser = true)
    {
        bool TransBegined = false;
        try
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }
            bool isAdd = !x.ExistsInDB || x.Id == 0;
            // An object marked not stored but carrying a nonzero Id keeps that Id and is still
            // added.
            if (isAdd && x.Id == 0) // ensure add action id is greater than 0
            {
                x.Id = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdFldId, 1);
            }

            // WriteItem runs before BeginTrans, so the tables are filled before Add or Update
            // opens any database work.
            WriteItem(x, isUser);
            BeginTrans(ref TransBegined);
            if (isAdd)
            {
                if (!Add(false, "", true))
                {
                    return false;
                }
            }
            else if (!Update(false, "", false, ""))
            {
                return false;
            }

            // The column type is changed only when InnerType differs from the loaded InnerType_0,
            // inside the same transaction as the row write.
            if (x.InnerType != x.InnerType_0)
            { // modify fldtype
                // RealName is expected to be bracketed; "[Score]" gives "Score", and a RealName
                // shorter than two characters makes Substring throw, which the catch turns into
                // false.
                string fldName = x.RealName.Substring(1, x.RealName.Length - 2);
                DBHelper.ModifyFldType(m_oDba, isUser ? "ES_UserAddProp" : "ES_DeptAddProp",
                    fldName, fldName, x.InnerType, x.NotNull);
            }
            if (!CommitTrans(ref TransBegined))
            {
                return false;
            }

            // Called only after a successful commit, so a failed save leaves x's stored state as
            // it was.
            x.__n517a53d11601961337305597();
            return true;
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESAddPropSetting.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(TransBegined);
        }
    }

    /// <summary>
    /// Loads every setting whose TabRealName matches the user or department view, ordered by FldNo,
    /// keyed by Name and Id. dtId ends up holding the DtId of the last row read and is left
    /// unchanged when no rows match.
    /// </summary>
    public ESAddPropSettings GetAll(ref int dtId, bool isUser = true)
    {
        try
        {
            ESAddPropSettings oDatas = new ESAddPropSettings();
            ClearValuesAndFilter();
            MainTable.SetFilter("TabRealName", isUser ? "ES_v_User1" : "ES_v_dept", "=", null);
            // On failure null is returned; an empty match still returns an empty collection.
            if (!GetList(true, false, "FldNo", false, "", "", false, false))
            {
                return null;
            }

            ESAddPropSetting x;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = ReadItem(i, isUser);
                oDatas.Add(x.Name, x, x.Id);
                dtId = x.DtId;
            }

            return oDatas;
        }
        catch (System.Exception ex)
        {
            SetErr("Error in ESAddPropSettings.GetAll: " + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }
    #endregion

}
