/*
 * Maps one stored field row of the ES_DataField table (read through the ES_v_DataField view) to
 * ESDBField objects and back, and keeps the physical table columns in step when a field is saved.
 * Init_ registers the main columns, a key and the dependent sub tables with their delete rules.
 * Reads filter MainTable, load rows, then turn each row into an ESDBField through GetBO_. Writes
 * clear the values, put one object into row 0 through SetBO_ and then insert or update. Save wraps
 * the row write and any column changes on the table and its "_wi" and "_bak" copies in one
 * transaction.
 */
using ObraVan;
using System;
using System.Linq;
public class ESDBFieldRepo : BOSet
{
	#region ctors
	public ESDBFieldRepo()
    {
		this.Init_();
    }

    /// <summary>
    /// Registers the columns of the main table, then the sub tables with their foreign keys; the
    /// constructor calls it. FldRealName, IsPk and DtName are registered with no display name and
    /// with the eighth argument set to true, unlike the stored columns above them. AddFk takes the
    /// sub table, the main column and the sub column, so ES_URuleFill links FldId to FldIdDest and
    /// ES_v_DataFieldRef links it to ObjId.
    /// </summary>
    protected override void Init_()
    {
        this.SetMainTable("ES_DataField", "ES_v_DataField", "", "", "", "");
        this.AddFldInMain("FldId", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DataType", ObraVan.ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DtId", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("FldName", ObraVan.ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("FldNo", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("BaseType", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("InnerType", ObraVan.ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("IsIdentity", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("NotNull", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("RealName", ObraVan.ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("IfPk", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("PicType", ObraVan.ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 8, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("L", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("Expr", ObraVan.ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("IsVirtual", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DataEncrypt", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DataDecrypt", ObraVan.ESDataTypes.esInt, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("UpdTime", ObraVan.ESDataTypes.esDatetime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("FldRealName", ObraVan.ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("IsPk", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DtName", ObraVan.ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        // DtId and FldName are registered together as one key, which pairs a field name with the
        // table it belongs to.
        this.MainTable.AddAk("DtId,FldName", 0);
        this.AddSubTable("ES_IdxFld", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_IdxFld", "IdxId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_IdxFld", "FldId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // ES_IdxFld and ES_WordStd rows are tied with cascade as the first delete action, while
        // the other sub tables use restrict.
        this.AddFk("ES_IdxFld", "FldId", "FldId", Enum_DelAction.cascade, Enum_DelAction.none);
        this.AddSubTable("ES_v_DataFieldRef", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_DataFieldRef", "ObjId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DataFieldRef", "RefType", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DataFieldRef", "RefId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DataFieldRef", "RefName", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DataFieldRef", "RtId", ObraVan.ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_DataFieldRef", "RtName", ObraVan.ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_v_DataFieldRef", "FldId", "ObjId", Enum_DelAction.restrict, Enum_DelAction.none);
        this.AddSubTable("ES_RuleRel_DtFld", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_RuleRel_DtFld", "RuleId", ObraVan.ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_RuleRel_DtFld", "FldId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_RuleRel_DtFld", "FldId", "FldId", Enum_DelAction.restrict, Enum_DelAction.none);
        this.AddSubTable("ES_URuleFill", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_URuleFill", "RuleId", ObraVan.ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_URuleFill", "FldIdDest", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_URuleFill", "FldId", "FldIdDest", Enum_DelAction.restrict, Enum_DelAction.none);
        this.AddSubTable("ES_StdFld", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_StdFld", "FldId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_StdFld", "StdId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_StdFld", "FldId", "FldId", Enum_DelAction.restrict, Enum_DelAction.none);
        this.AddSubTable("ES_WordStd", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "", "");
        this.AddFldInSub("ES_WordStd", "FldId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_WordStd", "StdId", ObraVan.ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFk("ES_WordStd", "FldId", "FldId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    /// <summary>
    /// Builds an ESDBField from the loaded row at index and marks it as existing in the database.
    /// Integer flag columns become true only for the value 1, so a stored 0 or 2 both read as
    /// false. BaseType is cast straight from its integer.
    /// </summary>
    private ESDBField GetBO_(int index = 0)
    {
        ESDBField x = new ESDBField();
        x.ExistsInDB = true;
        // Id is copied into Id_0 so Save can tell a changed key from the loaded one.
        x.Id = this.MainTable.GetFldValue<int>("FldId", index, false);
        x.Id_0 = x.Id;
        x.DataType = this.MainTable.GetFldValue<string>("DataType", index, false);
        x.DtId = this.MainTable.GetFldValue<int>("DtId", index, false);
        x.DtName = this.MainTable.GetFldValue<string>("DtName", index, false);
        x.Name = this.MainTable.GetFldValue<string>("FldName", index, false);
        x.Name_0 = x.Name;
        x.No = this.MainTable.GetFldValue<int>("FldNo", index, false);
        x.BaseType = (CESEnum_BaseType)this.MainTable.GetFldValue<int>("BaseType", index, false);
        x.InnerType = this.MainTable.GetFldValue<string>("InnerType", index, false);
        x.InnerType_0 = x.InnerType;
        x.IsIdentity = this.MainTable.GetFldValue<int>("IsIdentity", index, false) == 1;
        x.NotNull = this.MainTable.GetFldValue<int>("NotNull", index, false) == 1;
        x.RealName = this.MainTable.GetFldValue<string>("RealName", index, false);
        x.IsPk = this.MainTable.GetFldValue<int>("IfPk", index, false) == 1;
        x.IsPk_0 = x.IsPk;
        x.PicType = this.MainTable.GetFldValue<string>("PicType", index, false);
        x.L = this.MainTable.GetFldValue<int>("L", index, false);
        x.Expr = this.MainTable.GetFldValue<string>("Expr", index, false);
        x.IsVirtual = this.MainTable.GetFldValue<int>("IsVirtual", index, false) == 1;
        x.IsVirtual_0 = x.IsVirtual;
        x.DataEncrypt = this.MainTable.GetFldValue<int>("DataEncrypt", index, false) == 1;
        // The _0 copies keep the loaded values so a later change to them can be detected.
        x.DataEncrypt_0 = x.DataEncrypt;
        x.DataDecrypt = this.MainTable.GetFldValue<int>("DataDecrypt", index, false) == 1;
        x.DataDecrypt_0 = x.DataDecrypt;
        return x;
    }
    /// <summary>
    /// Writes x into row 0 only, so callers that want a single clean row clear the values first, as
    /// cdp and syncField4superSet do. FldId, DtId, FldName and IsVirtual go through the overload
    /// that takes a new and an old value; the other columns pass just the new value. Booleans are
    /// stored as 1 or 0.
    /// </summary>
    private void SetBO_(ESDBField x)
    {
        int index = 0;
        this.MainTable.SetFldValue("FldId", x.Id, x.Id_0, index, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("DataType", x.DataType, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("DtId", x.DtId, x.DtId, index, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("FldName", x.Name, x.Name_0, index, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("FldNo", x.No, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("BaseType", x.BaseType, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("InnerType", x.InnerType, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("IsIdentity", x.IsIdentity ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("NotNull", x.NotNull ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("RealName", x.RealName, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("IfPk", x.IsPk ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("PicType", x.PicType, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("L", x.L, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("Expr", x.Expr, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("IsVirtual", x.IsVirtual ? 1 : 0, x.IsVirtual_0 ? 1 : 0, index, null, Enum_FldValueState.normal, true, false);
        this.MainTable.SetFldValue("DataEncrypt", x.DataEncrypt ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        this.MainTable.SetFldValue("DataDecrypt", x.DataDecrypt ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
    }
    #endregion
    #region Save
    /// <summary>
    /// 保存数据字段，数据表已创建时同步修改物理表结构
    /// </summary>
    /// <param name="x">数据字段</param>
    /// <param name="tabCreated">数据表是否进行过修改动作</param>
    /// <summary>Writes only the columns cols (a comma list) of a stored field; false with the error set when the write fails.</summary>
    internal bool cdp(ESDBField x, string cols)
    {
        // Clearing first leaves x as the only row that Update2DB writes.
        this.ClearValues();
        SetBO_(x);
        if (this.MainTable.Update2DB(-1, "", cols)) return true;
        // The main table's error is copied onto the repository so callers read it from here.
        SetErr(this.MainTable.ErrInfo);
        return false;
    }

    /// <summary>
    /// Same as cdp; it returns false and sets the error when the write fails.
    /// </summary>
    internal bool Update(ESDBField x, string cols) => cdp(x, cols);

    public bool Save(ref ESDBField x, bool tabCreated = false, ObraVan.IDBAccessor dba = null)
    {
        // Passed by ref through BeginTrans, CommitTrans and EndTrans so that only the call that
        // opened the transaction closes it.
        bool num = false;
        bool result;
        try
        {
            if (dba != null)
            {
                // With an outside accessor, the row write and column changes run inside that
                // caller's transaction.
                this.JoinTrans(dba);
            }
            // A field counts as new when it was not loaded from the database or has no id yet. For
            // example, ExistsInDB true with Id 0 is still inserted.
            bool flag = !x.ExistsInDB || x.Id == 0;
            // A new system id is drawn only for Id 0. A field not in the database that already
            // carries Id 5 is inserted under 5.
            if (flag && x.Id == 0)
            {
                x.Id = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdFldId, 1, "");
            }
            // A renamed field whose real name was its column's old name keeps naming the column (renamed below).
            if (!flag && x.Name != x.Name_0 && x.RealName == x.Name_0) x.RealName = x.Name;
            this.SetBO_(x);
            this.BeginTrans(ref num);
            string typeName;
            if (flag)
            {
                // The return inside try still runs the finally block, so EndTrans ends the
                // transaction on this failure path.
                if (!this.Add(false, "", true))
                {
                    result = false;
                    return result;
                }
                // Physical columns are only touched once the table exists and only for stored, not
                // virtual, fields. The column is added to the table and to its "_wi" and "_bak"
                // copies.
                if (tabCreated && !x.IsVirtual)
                {
                    DBHelper.AddFld(this.m_oDba, x.DtName, x.Name, x.InnerType);
                    // For an identity field the two copies get type "int" instead of InnerType;
                    // otherwise all three use InnerType.
                    typeName = (x.IsIdentity ? "int" : x.InnerType);
                    DBHelper.AddFld(this.m_oDba, x.DtName + "_wi", x.Name, typeName);
                    DBHelper.AddFld(this.m_oDba, x.DtName + "_bak", x.Name, typeName);
                }
            }
            else
            {
                if (!this.Update(false, "", false, ""))
                {
                    result = false;
                    return result;
                }
                // Turning virtual off adds the column to all three tables. Turning it on drops it
                // from all three, using the current name.
                if (tabCreated && x.IsVirtual != x.IsVirtual_0)
                {
                    if (!x.IsVirtual)
                    {
                        DBHelper.AddFld(this.m_oDba, x.DtName, x.Name, x.InnerType);
                        typeName = (x.IsIdentity ? "int" : x.InnerType);
                        DBHelper.AddFld(this.m_oDba, x.DtName + "_wi", x.Name, typeName);
                        DBHelper.AddFld(this.m_oDba, x.DtName + "_bak", x.Name, typeName);
                    }
                    else
                    {
                        DBHelper.DropFld(this.m_oDba, x.DtName, x.Name);
                        DBHelper.DropFld(this.m_oDba, x.DtName + "_wi", x.Name);
                        DBHelper.DropFld(this.m_oDba, x.DtName + "_bak", x.Name);
                    }
                }
                // When StructChanged is set and the field is not virtual: a field that is not an
                // identity gets its type, name and nullability changed. The main table is also
                // made not null when the field is a key; the copies follow NotNull alone. An
                // identity field is only renamed, and only when its InnerType is unchanged. An
                // identity whose type changed gets no column change here.
                if (tabCreated && x.StructChanged && !x.IsVirtual)
                {
                    if (!x.IsIdentity)
                    {
                        DBHelper.ModifyFldType(this.m_oDba, x.DtName, x.Name_0, x.Name, x.InnerType, x.NotNull || x.IsPk);
                        DBHelper.ModifyFldType(this.m_oDba, x.DtName + "_wi", x.Name_0, x.Name, x.InnerType, x.NotNull);
                        DBHelper.ModifyFldType(this.m_oDba, x.DtName + "_bak", x.Name_0, x.Name, x.InnerType, x.NotNull);
                    }
                    if (x.IsIdentity && x.InnerType == x.InnerType_0)
                    {
                        DBHelper.ModifyFldName(this.m_oDba, x.DtName, x.Name_0, x.Name);
                        DBHelper.ModifyFldName(this.m_oDba, x.DtName + "_wi", x.Name_0, x.Name);
                        DBHelper.ModifyFldName(this.m_oDba, x.DtName + "_bak", x.Name_0, x.Name);
                    }
                }
            }
            if (!this.CommitTrans(ref num))
            {
                result = false;
            }
            else
            {
                // OnAfterSave runs only when no outside transaction drives this save.
                if (!this.m_bInTransTriggerByOther)
                {
                    x.OnAfterSave();
                }
                result = true;
            }
            return result;
        }
        catch (Exception E)
        {
            // Exceptions are not rethrown; the message is stored as the error and Save returns
            // false.
            this.SetErr("Error in ESDBField.Save: " + E.Message, CESEnum_ErrType.Customed, "");
            result = false;
        }
        finally
        {
            // Runs on every path, including the early returns and the catch.
            this.EndTrans(num);
        }
        return result;
    }
    #endregion
    #region getter 表(1), 
    /// <summary>
    /// delete pt fields
    /// </summary>
    /// <param name="fldIds">
    /// means delete all when fldIds is empty
    /// </param>
    public bool Delete(int dtId, string fldIds = "")
    {
        this.MainTable.ClearFilter();
        this.MainTable.SetFilter("DtId", dtId, "=", null);
        if (!string.IsNullOrEmpty(fldIds))
        {
            string text = fldIds;
            char[] separator = new char[]
            {
                ','
            };
            string[] array = text.Split(separator);
            // The first id opens the "in" filter; each later id is appended to it.
            this.MainTable.SetFilter("FldId", int.Parse(array[0]), "in", null);
            for (int i = 1; i < array.Length; i++)
            {
                this.MainTable.AddValue2Filter("FldId", int.Parse(array[i]));
            }
        }
        return this.Delete(true, true, true);
    }
    /// <summary>
    /// Loads only FldId, FldName, BaseType and IsVirtual for the non-virtual fields of one table,
    /// ordered by FldNo. The objects are keyed by field name. Returns null when the query fails or
    /// throws, with the error set.
    /// </summary>
    public ESDBFields GetAllSimple(int dtId)
    {
        ESDBFields result;
        try
        {
            ESDBFields bos = new ESDBFields();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("DtId", dtId, "=", null);
            this.MainTable.SetFilter("IsVirtual", 0, "=", null);
            if (!this.GetList(true, false, "FldNo", true, "FldId,FldName,BaseType,IsVirtual", "", false, false))
            {
                result = null;
            }
            else
            {
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    ESDBField x = this.GetBO_(i);
                    bos.Add(x.Name, x, 0);
                }
                result = bos;
            }
        }
        catch (Exception E)
        {
            this.SetErr("Error in ESDBField.GetAllSimple: " + E.Message, CESEnum_ErrType.Customed, "");
            result = null;
        }
        return result;
    }
    /// <summary>
    /// An empty fldIds gives an empty collection, not null. Otherwise it queries the view directly
    /// for the listed ids. The objects are keyed "DtId.Id", so field 5 of table 12 gets "12.5", and
    /// the id is passed as the third argument.
    /// </summary>
    public ESDBFields GetList(string fldIds)
    {
        ESDBFields result;
        try
        {
            ESDBFields bos = new ESDBFields();
            if (string.IsNullOrEmpty(fldIds))
            {
                result = bos;
            }
            else
            {
                this.ClearValuesAndFilter();
                // The column list for the select comes from the main table's own field
                // registration.
                string text = this.MainTable.FldNames(EnumFldPrefix.noPrefix, true, true, false, false, "", true, false, false, true, false, true);
                string text2 = "select " + text;
                text2 = text2 + " from " + this.MainTable.ViewName;
                string text3 = "";
                string text4 = fldIds;
                char[] separator = new char[]
                {
                    ','
                };
                string[] array = text4.Split(separator);
                for (int i = 0; i < array.Length; i++)
                {
                    // Each item is parsed as an integer before it enters the SQL text, so a
                    // non-numeric item throws. The catch below then returns null.
                    Pubfunc.f_appItemToList("FldId = " + int.Parse(array[i]), ref text3, " or ", false);
                }
                text2 = text2 + " where " + text3;
                ObraVan.IESRecordset rs = this.m_oDba.ExecQuery(text2, null, null);
                this.MainTable.GetListFromRs(rs, false, 0, false);
                for (int j = 0; j < this.MainTable.RecordNum; j++)
                {
                    ESDBField x = this.GetBO_(j);
                    bos.Add(string.Concat(new object[]
                    {
                        x.DtId,
                        ".",
                        x.Id
                    }), x, x.Id);
                }
                result = bos;
            }
        }
        catch (Exception E)
        {
            this.SetErr("Error in ESDBField.GetList: " + E.Message, CESEnum_ErrType.Customed, "");
            result = null;
        }
        return result;
    }

    /// <summary>
    /// 获取所填报表模板中设计的临时字段
    /// 目前所知原本设计只有机构代码和机构名称属于这种字段，但是后来发现冲突，索性直接所填报表模板
    /// 中所有临时字段都用readonly样式，通过js控制不可见
    /// </summary>
    public ESDBFields GetAllFpTmpFields()
    {
        ESDBFields result;
        try
        {
            ESDBFields bos = new ESDBFields();
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("BaseType", 11, "=", null);
            if (!this.GetList(true, false, "FldName", true, "FldId,FldName,BaseType,DtId,DtName", "", false, false))
            {
                result = null;
            }
            else
            {
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    ESDBField x = this.GetBO_(i);
                    bos.Add(x);
                }
                result = bos;
            }
        }
        catch (Exception E)
        {
            this.SetErr("Error in ESDBField.GetAllFpTmpFields: " + E.Message, CESEnum_ErrType.Customed, "");
            result = null;
        }
        return result;
    }

    #endregion
    /// <summary>
    /// Writes x through row 0 like cdp, but passes dtRealName where cdp passes its column list. A
    /// failed write throws through ThrowError instead of returning false.
    /// </summary>
    internal void syncField4superSet(ESDBField x, string dtRealName)
    {
        this.ClearValues();
        this.SetBO_(x);
        if (!this.MainTable.Update2DB(-1, "", dtRealName))
        {
            this.ThrowError(this.MainTable.ErrInfo);
        }
    }
}
