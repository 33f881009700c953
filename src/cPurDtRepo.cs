/*
 * Maps a data-table definition and its field, design-right, index and reference rows onto one
 * business-object set, and copies between those rows and a cPureDt object. Init_ declares the
 * tables and their links. _GetBO0 reads one main row and then pulls in the matching field and
 * right rows by DtId. _SetBO0 writes an object back, adding its fields and rights as new sub-table
 * rows. _GenId draws missing table and field ids; _SetBO0 copies x.Id into every field and right
 * row it adds, so those rows carry the drawn id only if _GenId runs first.
 */
using System;
using ObraVan;


/// <summary>
/// Repository over the BOSet base; its Add, Update and GetList overloads forward to base overloads
/// with fixed arguments, and its _GetBO/_SetBO helpers do the mapping.
/// </summary>
public class cPurDtRepo:BOSet
{
    /// <summary>
    /// Declares the schema in order: main table, then its fields, then each sub table, then its
    /// fields and foreign key, since the field and key calls name a table already added.
    /// </summary>
    protected override void Init_()
    {
        // ES_DataTable is the table written to and ES_v_DataTable the view named with it; the four
        // empty strings leave the remaining options unset.
        this.SetMainTable("ES_DataTable", "ES_v_DataTable", "", "", "", "");
        // DtId is the only main-table field whose flag after the length is true; every main field
        // up to UpdTime takes the same display name from Enum_DispName.ES_HomeInfo_Id.
        this.AddFldInMain("DtId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "");
        this.AddFldInMain("DsId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("DtName", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("State", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("CreDate", ESDataTypes.dtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("RealName", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("Schem", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("Catalog", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("RefName", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "数据库对象上的快捷方式", 256, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("IsView", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("IfReadOnly", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("IfCanMap", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "1.这张表要出现在数据脚本的逻辑设计视图中\r\n2.允许将别的表的字段关联到这个表的字段上去。", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("BuiltIn", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "是否是产品自带的数据表。", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("CreUId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("CreUName", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("UpdUId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("UpdUName", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "");
        this.AddFldInMain("UpdTime", ESDataTypes.dtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        // FDsId through WebApiClassPath are declared with no display name and with the last flag
        // set to true; _GetBO0 reads all of them except SupportTrans, and _SetBO0 writes none of
        // them.
        this.AddFldInMain("FDsId", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "");
        this.AddFldInMain("FDsName", ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, true, "");
        this.AddFldInMain("DbmsType", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "");
        this.AddFldInMain("SupportTrans", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "");
        this.AddFldInMain("Path", ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, true, "");
        this.AddFldInMain("DataSrc", ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, true, "");
        this.AddFldInMain("IsWebApi", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, true, "");
        this.AddFldInMain("WebApiClassPath", ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, true, "");

        // DtName is registered through AddAk; GetList also passes DtName to the base overload.
        this.MainTable.AddAk("DtName");
        //子表:
        this.AddSubTable("ES_DataField", "ES_v_DataField", "", "", true, BOSet.Enum_SaveAction.@add, BOSet.Enum_RelaType.One2Many, "", "DtId,FldNo");
        // FldId is declared with CESEnum_SysId.SysIdFldId, the same id kind _GenId asks DBHelper
        // for when it numbers new fields; the sub table itself is saved with the add action and
        // ordered by DtId, FldNo.
        this.AddFldInSub("ES_DataField", "FldId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.SysIdFldId, false, "");
        this.AddFldInSub("ES_DataField", "DataType", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "DtId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "FldName", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "FldNo", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "BaseType", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "InnerType", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "IsIdentity", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "NotNull", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "RealName", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "IfPk", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "IdxId", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "PicType", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 8, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "L", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "Expr", ESDataTypes.dtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "IsVirtual", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "UpdTime", ESDataTypes.dtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "DataEncrypt", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "DataDecrypt", ESDataTypes.dtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DataField", "DtName", ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, true, "");
        this.AddFldInSub("ES_DataField", "FldFullName", ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, true, "");

        // Field rows are tied to the main row by DtId, with cascade as the first delete action.
        this.AddFk("ES_DataField", "DtId", "DtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // Design rights are one row per user and table; UserId and DtId are both flagged true and
        // the table is saved with add_upd, so rows can be added or updated.
        this.AddSubTable("ES_DtDesignAcl", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_DtDesignAcl", "UserId", ESDataTypes.dtInt, "", "", 0, true, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DtDesignAcl", "DtId", ESDataTypes.dtInt, "", "", 0, true, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DtDesignAcl", "Qry", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DtDesignAcl", "ReWrite", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DtDesignAcl", "Map", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_DtDesignAcl", "UpdTime", ESDataTypes.dtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFk("ES_DtDesignAcl", "DtId", "DtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);


        // The index table is read only for its DtId link and saved with Enum_SaveAction.none, so
        // this set never writes it.
        this.AddSubTable("ES_IdxTable", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_IdxTable", "DtId", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFk("ES_IdxTable", "DtId", "DtId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // Reference rows come from a view and are saved with Enum_SaveAction.none; the restrict
        // link below compares the main DtId with ObjId.
        this.AddSubTable("ES_v_DataTableRef", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        this.AddFldInSub("ES_v_DataTableRef", "ObjId", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_v_DataTableRef", "RefType", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_v_DataTableRef", "RefId", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_v_DataTableRef", "RefName", ESDataTypes.dtInt, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_v_DataTableRef", "RtId", ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "");
        this.AddFldInSub("ES_v_DataTableRef", "RtName", ESDataTypes.dtString, "", "", 0, false, CESEnum_SysId.none, false, "");
        // Registers a restricting link from ES_v_DataTableRef: a main row's DtId is matched
        // against ObjId under code 10120.
        this.AddRestrictFk("ES_v_DataTableRef", 10120, "DtId", "ObjId");
    }


    /// <summary>Add as ESDBTableRepo calls it: the ids are drawn before, so none is filled in here.</summary>
    protected bool Add(bool m_bAutoFillSysId) => Add(false, "", true);

    /// <summary>
    /// Forwards to the base Update with its first and third flags false and both strings empty.
    /// </summary>
    protected bool Update(bool m_bAutoFillSysId) => Update(false, "", false, "");

    /// <summary>
    /// GetList as the designer lists call it: mainOnly false applies the sub-table filters,
    /// append keeps the rows read before, the fields and rights are read unless noFlds, and subTab
    /// names further sub tables to read (the main row is read whole whatever onlySimpleFlds says).
    /// </summary>
    protected bool GetList(bool mainOnly, bool append, bool noFlds, string subTab = "", bool onlySimpleFlds = false) =>
        GetList(mainOnly, append, "DtName", noFlds, "", subTab);

    /// <summary>
    /// Fills x from main-table row index, then loads its fields and rights; the helpers match sub
    /// rows on x.Id, so Id must be set before they run.
    /// </summary>
    protected void _GetBO0(ref cPureDt x, int index = 0)
    {
        // Marks x as loaded, which makes _SetBO0 write the stored CreTime back instead of the
        // database time.
        x.ExistsInDB = true;
        x.Id = this.MainTable.GetFldValue<int>("DtId",index,false);
        // Id_0 and Name_0 keep the values as read; _SetBO0 passes them next to the current values
        // when it writes DtId and DtName.
        x.Id_0 = x.Id;
        x.DsId = this.MainTable.GetFldValue<int>("DsId",index,false);
        x.Name = this.MainTable.GetFldValue<string>("DtName",index,false);
        x.Name_0 = x.Name;
        // Integer flags become true only when the stored value is exactly 1; a 0, 2 or -1 in
        // State, IsView, IfReadOnly, IfCanMap, BuiltIn or IsWebApi all read as false.
        x.Created = this.MainTable.GetFldValue<int>("State",index,false) == 1;
        x.CreTime = this.MainTable.GetFldValue<DateTime>("CreDate",index,false);
        x.RealName = this.MainTable.GetFldValue<string>("RealName",index,false);
        x.Schem = this.MainTable.GetFldValue<string>("Schem",index,false);
        x.Catalog = this.MainTable.GetFldValue<string>("Catalog",index,false);
        x.LinkName = this.MainTable.GetFldValue<string>("RefName", index, false);
        x.IsView = this.MainTable.GetFldValue<int>("IsView", index, false) == 1;
        x.ReadOnly = this.MainTable.GetFldValue<int>("IfReadOnly", index, false) == 1;
        x.CanMap = this.MainTable.GetFldValue<int>("IfCanMap", index, false) == 1;
        x.BuiltIn = this.MainTable.GetFldValue<int>("BuiltIn", index, false) == 1;
        x.CreUid = this.MainTable.GetFldValue<int>("CreUId",index,false);
        x.CreUName = this.MainTable.GetFldValue<string>("CreUName",index,false);
        x.UpdUid = this.MainTable.GetFldValue<int>("UpdUId",index,false);
        x.UpdUName = this.MainTable.GetFldValue<string>("UpdUName",index,false);
        x.UpdTime = this.MainTable.GetFldValue<DateTime>("UpdTime",index,false);
        x.DsId = this.MainTable.GetFldValue<int>("FDsId",index,false);
        x.FdsName = this.MainTable.GetFldValue<string>("FDsName",index,false);
        x.FdsDbmsType = (DBMSTypes)this.MainTable.GetFldValue<int>("DbmsType",index,false);
        x.ViewClassPath = this.MainTable.GetFldValue<string>("Path",index,false);
        x.DataSrc = this.MainTable.GetFldValue<string>("DataSrc", index, false);

        x.IsWebApi = this.MainTable.GetFldValue<int>("IsWebApi", index, false) == 1;
        x.WebApiClassPath = this.MainTable.GetFldValue<string>("WebApiClassPath", index, false);

        // Fields are loaded before rights; both helpers clear their collections first, so calling
        // _GetBO0 again for the same object does not pile up entries.
        _GetBO_Flds(ref x);
        _GetBO_Acl(ref x);
    }
    /// <summary>
    /// Rebuilds x.Fields and x.gug from the ES_DataField rows whose DtId equals x.Id.
    /// </summary>
    protected void _GetBO_Flds(ref cPureDt x)
    {
        // Both collections are emptied and then filled with the same field objects, so they stay
        // in step.
        x.Fields.Clear();
        x.gug.Clear();

        ESDBField f;
        BOTable subTable = this.SubTable("ES_DataField");
        // The sub table may hold field rows for several tables read together; rows for other DtId
        // values are skipped, so a table with no field rows ends with empty collections.
        for (int i = 0; i < subTable.RecordNum; i++)
        {
            if (subTable.GetFldValue<int>("DtId",i,false) != x.Id)
            {
                continue;
            }
            f = new ESDBField();
            f.ExistsInDB = true;
            
            f.DtId = subTable.GetFldValue<int>("DtId",i,false); 
            f.DtName = subTable.GetFldValue<string>("DtName",i,false);
            f.Id = subTable.GetFldValue<int>("FldId",i,false);
            // Each _0 copy keeps the value as read from the row; only Id_0, Name_0 and InnerType_0
            // are passed back by _SetBO0.
            f.Id_0 = f.Id;
            f.Name = subTable.GetFldValue<string>("FldName",i,false);
            f.Name_0 = f.Name;
            f.RealName = subTable.GetFldValue<string>("RealName",i,false);
            f.No = subTable.GetFldValue<int>("FldNo",i,false);
            f.DataType = subTable.GetFldValue<string>("DataType",i,false);
            f.BaseType = (CESEnum_BaseType)subTable.GetFldValue<int>("BaseType",i,false);
            f.InnerType = subTable.GetFldValue<string>("InnerType",i,false);
            f.InnerType_0 = f.InnerType;
            f.IsIdentity = subTable.GetFldValue<int>("IsIdentity",i,false) == 1;
            f.NotNull = subTable.GetFldValue<int>("NotNull",i,false) == 1;
            f.IsPk = subTable.GetFldValue<int>("IfPk",i,false) == 1;
            f.IsPk_0 = f.IsPk;
            f.PicType = subTable.GetFldValue<string>("PicType",i,false);
            f.L = subTable.GetFldValue<int>("L",i,false);
            f.Expr = subTable.GetFldValue<string>("Expr",i,false);
            f.IsVirtual = subTable.GetFldValue<int>("IsVirtual",i,false) == 1;
            f.IsVirtual_0 = f.IsVirtual;
            f.DataEncrypt = subTable.GetFldValue<int>("DataEncrypt", i,false) == 1;
            f.DataEncrypt_0 = f.DataEncrypt;
            f.DataDecrypt = subTable.GetFldValue<int>("DataDecrypt", i, false) == 1;
            f.DataDecrypt_0 = f.DataDecrypt;
            // The same field object goes into Fields and gug, keyed by field name with its FldId
            // as the id.
            x.Fields.Add(f.Name, f, f.Id);
            x.gug.Add(f.Name, f, f.Id);
        }
    }
    /// <summary>
    /// Rebuilds x.Acl from the ES_DtDesignAcl rows whose DtId equals x.Id.
    /// </summary>
    private void _GetBO_Acl(ref cPureDt x)
    {
        BOTable aclTable = this.SubTable("ES_DtDesignAcl");
        x.Acl.Clear();
        CESType_DtDesignerACI a;
        for (int i = 0; i < aclTable.RecordNum; i++)
        {
            // Rows for other tables are skipped; Qry, ReWrite and Map read true only when stored
            // as 1.
            if (aclTable.GetFldValue<int>("DtId", i, false) != x.Id)
            {
                continue;
            }
            a = new CESType_DtDesignerACI();
            a.UserId = aclTable.GetFldValue<int>("UserId",i,false);
            a.UserId_0 = a.UserId;
            a.Qry = aclTable.GetFldValue<int>("Qry",i,false) == 1;
            a.Rewrite = aclTable.GetFldValue<int>("ReWrite",i,false) == 1;
            a.Map = aclTable.GetFldValue<int>("Map",i,false) == 1;

            // Rights are keyed by the user id as text, so user 42 is stored under "42", with 0
            // passed as the id.
            x.Acl.Add(a.UserId.ToString(), a, 0); 
        }
    }

    /// <summary>
    /// Writes x into main-table row index, then adds its fields and rights as new sub-table rows;
    /// DtId, DtName and the ids of field and right rows are written with their _0 values.
    /// </summary>
    protected void _SetBO0(cPureDt x, int index = 0)
    {
        // Id_0 is passed along with Id, so a row whose id has changed is written with both values.
        this.MainTable.SetFldValue("DtId", x.Id, x.Id_0, index);
        this.MainTable.SetFldValue("DsId", x.DsId, index);
        this.MainTable.SetFldValue("DtName", x.Name, x.Name_0, index);
        this.MainTable.SetFldValue("State", x.Created ? 1 : 0, index);
        // From RealName on, main fields are written with the normal value state; CreDate and
        // UpdTime instead use plainText for the database time function.
        this.MainTable.SetFldValue("RealName", x.RealName, index,false,null,Enum_FldValueState.normal);
        this.MainTable.SetFldValue("Schem", x.Schem, index, false, null, Enum_FldValueState.normal);
        this.MainTable.SetFldValue("Catalog", x.Catalog, index, false, null, Enum_FldValueState.normal);
        this.MainTable.SetFldValue("RefName", x.LinkName, index, false, null, Enum_FldValueState.normal);
        // IsView and BuiltIn are passed as booleans, while IfReadOnly and IfCanMap are turned into
        // 1 or 0 first.
        this.MainTable.SetFldValue("IsView", x.IsView, index, false, null, Enum_FldValueState.normal);
        this.MainTable.SetFldValue("IfReadOnly", x.ReadOnly ? 1 : 0, index, false, null, Enum_FldValueState.normal);
        this.MainTable.SetFldValue("IfCanMap", x.CanMap ? 1 : 0, index, false, null, Enum_FldValueState.normal);
        this.MainTable.SetFldValue("BuiltIn", x.BuiltIn, index, false, null, Enum_FldValueState.normal);
        this.MainTable.SetFldValue("CreUId", x.CreUid,index,false,null,Enum_FldValueState.normal);
        this.MainTable.SetFldValue("CreUName", x.CreUName, index, false, null, Enum_FldValueState.normal);
        // A new object has no creation time yet, so CreDate takes the database's current time; a
        // loaded one keeps CreTime.
        if (!x.ExistsInDB)
        {
            // The database time function is stored with the plainText state.
            this.MainTable.SetFldValue("CreDate", this.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), index, false, null, Enum_FldValueState.plainText);
        }
        else
        {
            this.MainTable.SetFldValue("CreDate", x.CreTime, index, false, null, Enum_FldValueState.normal);
        }
        this.MainTable.SetFldValue("UpdUId",x.UpdUid,index,false,null,Enum_FldValueState.normal);
        this.MainTable.SetFldValue("UpdUName", x.UpdUName, index, false, null, Enum_FldValueState.normal);
        // UpdTime takes the database's current time on every write, whether or not x is new.
        this.MainTable.SetFldValue("UpdTime", this.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), index, false, null, Enum_FldValueState.plainText);

        BOTable table = this.SubTable("ES_DataField");
        // New field rows start after the rows already in the sub table; with 3 rows present and 2
        // fields, the fields go to rows 3 and 4.
        int start = table.RecordNum;
        int rec = 0;
        ESDBField f;
        for (int i = 0; i < x.Fields.Count; i++)
        {
            f = x.Fields[i];
            // rec runs from start through start + Fields.Count - 1, one row per field in
            // collection order.
            rec = start + i;
            table.SetFldValue("FldId", f.Id, f.Id_0, rec);
            table.SetFldValue("DataType", f.DataType, rec);
            // Every field row takes the owning table's x.Id rather than the field's own DtId, so
            // the rows follow x even if x.Id has just been drawn.
            table.SetFldValue("DtId", x.Id, rec);
            table.SetFldValue("FldName", f.Name, f.Name_0, rec);
            table.SetFldValue("FldNo", f.No, rec);
            table.SetFldValue("BaseType", f.BaseType, rec);
            table.SetFldValue("InnerType", f.InnerType, f.InnerType_0, rec);
            table.SetFldValue("IsIdentity", f.IsIdentity ? 1 : 0, rec);
            table.SetFldValue("NotNull", f.NotNull ? 1 : 0, rec);
            table.SetFldValue("RealName", f.RealName, rec);
            table.SetFldValue("IfPk", f.IsPk ? 1 : 0, rec);
            table.SetFldValue("PicType", f.PicType, rec);
            table.SetFldValue("L", f.L, rec);
            table.SetFldValue("Expr", f.Expr, rec);
        }
        //权限表
        table = this.SubTable("ES_DtDesignAcl");
        // Right rows are likewise appended after any rows already in ES_DtDesignAcl.
        start = table.RecordNum;
        CESType_DtDesignerACI a;
        for (int i = 0; i < x.Acl.Count; i++)
        {
            rec = start + i;
            a = x.Acl[i];
            table.SetFldValue("UserId", a.UserId, a.UserId_0, rec);
            // Unlike the field rows, right rows are written with both x.Id and x.Id_0.
            table.SetFldValue("DtId", x.Id,x.Id_0,rec);
            table.SetFldValue("Qry", a.Qry ? 1 : 0, rec);
            table.SetFldValue("ReWrite", a.Rewrite ? 1 : 0, rec);
            table.SetFldValue("Map", a.Map ? 1 : 0, rec);
        }
    }
    /// <summary>
    /// Fills in ids that are still 0: one table id if needed, then one block of field ids for all
    /// new fields.
    /// </summary>
    protected void _GenId(ref cPureDt x)
    {
        
        // An id other than 0 is kept, so a table read from the database keeps its DtId.
        if (x.Id == 0)
        {
            x.Id = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdDtId, 1);
        }
        //生成字段ID
        int count = 0;
        // Counts the fields without an id, so all new ids can be drawn in one call.
        foreach(ESDBField f in x.Fields)
        {
            if (f.Id != 0)
            {
                continue;
            }
            count++;
        }
        // Asks for count consecutive field ids of kind SysIdFldId; the result is taken as the
        // first of the block.
        int start = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdFldId, count);
        int i = 0;
        foreach (ESDBField f in x.Fields)
        {
            if (f.Id != 0)
            {
                continue;
            }
            // New fields get start, start + 1 and so on in collection order; fields with ids 5, 0,
            // 0 and start 100 end up as 5, 100, 101.
            f.Id = start + i;
            i++;   
        }
       
    }
}
