/*
 * Maps a column definition between ESDBFieldWord objects and the ES_DataField table, with the
 * field's naming-standard link held in the ES_WordStd sub-table. ESDBFieldWordRepo declares the
 * table layout in Init_, turns a loaded row into an object in GetFld_, and writes an object back
 * through SetFldVal_ and then Add or Update inside Save. Each ESDBFieldWord keeps _0 copies of Id,
 * Name and InnerType, which are refreshed only after a successful save, so change checks compare
 * against what was last stored. Standard links are rewritten by deleting the field's ES_WordStd
 * rows and adding at most one back.
 */
using System;
using System.Data.SqlClient;
using ObraVan;

/// <summary>
/// General Schema object definition for: WordField
/// </summary>

/// <summary>
/// Table : ES_DataField
/// 
///FldId               int                 
///FldName             varchar(20)         
///FldNo               int                 
///BaseType            int                 Not null
///InnerType           varchar(20)         Not null
///IsIdentity          int                 Not null
///NotNull             int                 Not null
///DefaultVal          varchar(50)         Not null
///DesignerType        int                 Not null
///DesignerMap         varchar(50)         Not null
///Designer            nvarchar(50)        Not null
///Resp                nvarchar(50)        Not null
///DoorSteward         nvarchar(100)       Not null
///AreaOrOrg           nvarchar(50)        Not null
///CnnName             varchar(50)         Not null
///UpdTime             datetime            
/// </summary>
public class ESDBFieldWord : BOItem
{
    private int m_iId;
    /// <summary>
    /// m_iId_DB, m_sName_DB and m_sInnerType_DB hold the values as last loaded or saved; they back
    /// Id_0, Name_0 and InnerType_0.
    /// </summary>
    private int m_iId_DB;
    private string m_sName_DB;
    private string m_sInnerType_DB;
    private string m_sRealName;
    private bool m_bIsIdentity;

    public string DtName = "";
    public string Name = "";
    public string DataType = "";
    /// <summary>
    /// Id of the owning table; together with Name it forms the alternate key DtId,FldName that the
    /// repository declares on ES_DataField.
    /// </summary>
    public int DtId = 0;
    public int No = 0;
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;
    public string InnerType = "";
    public bool IsIdentity
    {
        get { return m_bIsIdentity; }
        internal set { m_bIsIdentity = value; }
    }
    public bool NotNull = false;
    /// <summary>
    /// 字段名别名
    /// </summary>
    public string RealName
    {
        get { return m_sRealName; }
        set { m_sRealName = value; }
    }
    /// <summary>
    /// Persisted through the IfPk column, not through the IsPk column that the repository also
    /// declares.
    /// </summary>
    public bool IsPk = false;
    public string PicType = "";
    public int L;
    public string Expr = "";

    /// <summary>
    /// Zero means the field has no naming standard: SetFldVal_ and UpdateStd write an ES_WordStd
    /// row only when this is above zero.
    /// </summary>
    public int StdId = 0;
    /// <summary>标准名称，仅用于显示</summary>
    public string StdName = "";
    public CESEnum_StdType StdType;
    public string StdXml_ = "";
    public string ListFill="";
    public string ListFillDesc = "";

    /// <summary>ES_DataField.FldId。</summary>
    public int Id
    {
        get { return m_iId; }
        internal set { m_iId = value; }
    }
    /// <summary>
    /// Id_0, Name_0 and InnerType_0 are the stored baselines; they stay unchanged while the public
    /// values are edited, until the snapshot method below runs.
    /// </summary>
    public int Id_0 {
        get { return m_iId_DB; }
        internal set { m_iId_DB = value; }
    }
    public string Name_0 {
        get { return m_sName_DB; }
        internal set { m_sName_DB = value; }
    }
    public string InnerType_0 {
        get { return m_sInnerType_DB; }
        internal set { m_sInnerType_DB = value; }
    }

    /// <summary>
    /// Copies the current Id, Name and InnerType into their _0 baselines and marks the item as
    /// stored; Save calls this only after the commit succeeds, so a failed save keeps the old
    /// baseline.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
        Id_0 = Id;     Name_0 = Name;  InnerType_0 = InnerType;  
        ExistsInDB = true;
    }

    /// <summary>
    /// True when Name, InnerType or IsPk differs from its _0 baseline; for example, renaming a
    /// loaded field from "Amt" to "Amount" makes this true until the next successful Save.
    /// </summary>
    internal bool IsChanged
    {
        get
        {
            return Name != Name_0 || InnerType != InnerType_0 || IsPk != IsPk_0;
        }
    }

    public bool IsPk_0 { get; internal set; }
    /// <summary>Whether the column's type changed since it was loaded.</summary>
    public bool DefChanged_ => InnerType != InnerType_0;

}

/// <summary>
/// List of fields; its Add overloads differ only in whether Name and Id are passed along with the
/// item.
/// </summary>
public class ESDBFieldsWord : BOList<ESDBFieldWord>
{
    /// <summary>
    /// Hands Name as the key and Id alongside to the base Add, so a field added here can be found
    /// by those values.
    /// </summary>
    public void Add(ESDBFieldWord f)
    {
        Add(f.Name, f, f.Id);
    }
    /// <summary>
    /// Passes only the item to the base Add, with no name key and no id.
    /// </summary>
    public void Add_NotAddKey(ESDBFieldWord f)
    {
        base.Add(f);
    }
}

/// <summary>
/// Table : ES_DataField
/// 
///FldId               int                 
///FldName             varchar(20)         
///FldNo               int                 
///BaseType            int                 Not null
///InnerType           varchar(20)         Not null
///IsIdentity          int                 Not null
///NotNull             int                 Not null
///DefaultVal          varchar(50)         Not null
///DesignerType        int                 Not null
///DesignerMap         varchar(50)         Not null
///Designer            nvarchar(50)        Not null
///Resp                nvarchar(50)        Not null
///DoorSteward         nvarchar(100)       Not null
///AreaOrOrg           nvarchar(50)        Not null
///CnnName             varchar(50)         Not null
///UpdTime             datetime            
/// </summary>
public class ESDBFieldWordRepo : BOSet
{
    /// <summary>
    /// Builds the table layout at once, so every load, save or delete on this instance works
    /// against the declared columns.
    /// </summary>
    public ESDBFieldWordRepo()
    {
        Init_();
    }

    protected override void Init_()
    {
        // Reads go through the ES_v_DataField view while ES_DataField is the stored table; the
        // extra columns declared last are filled only by that view.
        SetMainTable("ES_DataField", "ES_v_DataField", "", "", "", "");

        AddFldInMain("FldId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
            true, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("DataType", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("DtId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("FldName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("FldNo", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("BaseType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("InnerType", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("IsIdentity", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("NotNull", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("RealName", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        // IfPk is the integer flag that GetFld_ and SetFldVal_ map to ESDBFieldWord.IsPk.
        AddFldInMain("IfPk", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("PicType", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 8,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("L", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("Expr", ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        AddFldInMain("UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
            false, CESEnum_SysId.none, false, "", "", 0, false, true);
        //..........................
        //供其它表读取的字段
        AddFldInMain("FldRealName", ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IsPk", ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DtName", ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, true);
        //..........................
        MainTable.AddAk("DtId,FldName");

        //-----------------------------------------------------
        // 外部标准
        // ES_WordStd.StdId
        // ES_WordStd
        AddSubTable("ES_WordStd", "ES_v_WordStd", "", "",
            true, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2One, "", "");
        // ES_WordStd links a field to one naming standard by FldId; its foreign key uses cascade
        // as the delete action, as does ES_IdxFld.
        AddFldInSub("ES_WordStd", "FldId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_WordStd", "StdId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_WordStd", "ListFill", ESDataTypes.esVarChar, "", "", 4000, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_WordStd", "UpdTime", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false);
        //..........................
        //供界面读取的字段
        AddFldInSub("ES_WordStd", "StdName", ESDataTypes.esVarChar, "", "", 100, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_WordStd", "StdType", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
        //..........................
        AddFk("ES_DataField", "ES_WordStd", "FldId", "FldId", Enum_DelAction.cascade, Enum_DelAction.none);

        //-----------------------------------------------------
        //ES_IdxFld: index - one2many
        AddSubTable("ES_IdxFld", "", "", "", 
            false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_IdxFld", "IdxId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_IdxFld", "FldId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFk("ES_IdxFld", "FldId", "FldId", Enum_DelAction.cascade , Enum_DelAction.none);

        //-----------------------------------------------------
        //ES_DataFieldRef - one2many : ESDCReferences
        AddSubTable("ES_v_DataFieldRef", "", "", "",
            false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        // Reference rows match this field through ObjId rather than FldId, and, like
        // ES_RuleRel_DtFld, their foreign key uses restrict as the delete action.
        AddFldInSub("ES_v_DataFieldRef", "ObjId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DataFieldRef", "RefType", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DataFieldRef", "RefId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DataFieldRef", "RefName", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DataFieldRef", "RtId", ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_v_DataFieldRef", "RtName", ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false);
        AddFk("ES_v_DataFieldRef", "FldId", "ObjId", Enum_DelAction.restrict, Enum_DelAction.none);
        //-----------------------------------------------------
        //ES_RuleRel_DtFld ：ESRuleRelFld
        AddSubTable("ES_RuleRel_DtFld", "", "", "",
            false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_RuleRel_DtFld", "RuleId", ESDataTypes.esVarChar, "", "", 20, false, CESEnum_SysId.none, false);
        AddFldInSub("ES_RuleRel_DtFld", "FldId", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFk("ES_RuleRel_DtFld", "FldId", "FldId", Enum_DelAction.restrict, Enum_DelAction.none);
    }

    /// <summary>
    /// Builds a field from one loaded row of the main table, defaulting to row 0, and marks it as
    /// already stored so that Save takes the Update path.
    /// </summary>
    private ESDBFieldWord GetFld_(int row = 0)
    {
        ESDBFieldWord fld = new ESDBFieldWord();
        fld.ExistsInDB = true;
        fld.Id = MainTable.GetFldValue<int>("FldId", row);
        fld.DataType = MainTable.GetFldValue<string>("DataType", row);
        fld.DtId = MainTable.GetFldValue<int>("DtId", row);
        fld.Name = MainTable.GetFldValue<string>("FldName", row);
        fld.No = MainTable.GetFldValue<int>("FldNo", row);
        fld.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", row);
        fld.InnerType = MainTable.GetFldValue<string>("InnerType", row);
        // Integer flags read as true only for exactly 1, so 0, 2 or -1 all yield false; SetFldVal_
        // writes them back as 1 or 0.
        fld.IsIdentity = MainTable.GetFldValue<int>("IsIdentity", row) == 1;
        fld.NotNull = MainTable.GetFldValue<int>("NotNull", row) == 1;
        fld.RealName = MainTable.GetFldValue<string>("RealName", row);
        fld.IsPk = MainTable.GetFldValue<int>("IfPk", row) == 1; 
        fld.PicType = MainTable.GetFldValue<string>("PicType", row);
        fld.L = MainTable.GetFldValue<int>("L", row);
        fld.Expr = MainTable.GetFldValue<string>("Expr", row);

        //标准
        BOTable std = null;
        std = SubTable("ES_WordStd");
        // Scans the loaded ES_WordStd records and takes the first whose FldId equals this field's
        // Id; with no match, StdId stays 0 and StdName stays empty.
        for (int i = 0; i < std.RecordNum; i++)
        {
            if (fld.Id == std.GetFldValue<int>("FldId", i))
            {
                fld.StdId = std.GetFldValue<int>("StdId", i);
                fld.StdName = std.GetFldValue<string>("StdName", i);
                fld.StdType = (CESEnum_StdType)std.GetFldValue<int>("StdType", i);
                fld.ListFill = std.GetFldValue<string>("ListFill", i);
                break;
            }
        }
        return fld;
    }

    /// <summary>
    /// Copies an object into row 0 of the main table and, when it has a standard, into the
    /// ES_WordStd sub-table; Save calls it before Add or Update.
    /// </summary>
    private void SetFldVal_(ESDBFieldWord x)
    {
        x.RefreshDesigner_(m_oConnState);
        //
        // Main Table
        //
        int i = 0;
        // FldId and FldName get the loaded Id_0 and Name_0 alongside the current values, while the
        // other columns are only flagged as changed.
        MainTable.SetFldValue("FldId", x.Id, x.Id_0, i);
        MainTable.SetFldValue("DataType", x.DataType, signValueChanged: true);
        MainTable.SetFldValue("DtId", x.DtId, x.DtId, i);
        MainTable.SetFldValue("FldName", x.Name, x.Name_0, i);
        MainTable.SetFldValue("FldNo", x.No, signValueChanged: true);
        MainTable.SetFldValue("BaseType", x.BaseType, signValueChanged: true);
        MainTable.SetFldValue("InnerType", x.InnerType, signValueChanged: true);
        MainTable.SetFldValue("IsIdentity", x.IsIdentity ? 1 : 0, signValueChanged: true);
        MainTable.SetFldValue("NotNull", x.NotNull ? 1 : 0, signValueChanged: true);
        MainTable.SetFldValue("RealName", x.RealName, signValueChanged: true);
        MainTable.SetFldValue("IfPk", x.IsPk ? 1 : 0, signValueChanged: true);
        MainTable.SetFldValue("PicType", x.PicType, signValueChanged: true);
        MainTable.SetFldValue("L", x.L, signValueChanged: true);
        MainTable.SetFldValue("Expr", x.Expr, signValueChanged: true);

        BOTable std = null; ;
        // With StdId at 0 the sub-table is left untouched here; UpdateStd then deletes any
        // existing link.
        if (x.StdId > 0)
        {
            std = SubTable("ES_WordStd");
            std.SetFldValue("StdId", x.StdId, signValueChanged: true);
            std.SetFldValue("FldId", x.Id, signValueChanged: true);
            std.SetFldValue("ListFill", x.ListFill, signValueChanged: true);
        }
    }

    /// <summary>
    /// Add|Save a record.
    /// </summary>
    /// <returns></returns>
    public bool Save(ref ESDBFieldWord x, IDBAccessor dba = null)
    {
        // inT records whether this call opened the transaction; EndTrans in the finally block
        // receives it on every exit path, including the early false returns.
        bool inT = false;
        try
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }
            // A field counts as new when it was never stored or has no id; for example, a fresh
            // field with ExistsInDB false and Id 0 is given the next FldId from the system-id
            // source before any values are written.
            bool bNew = !x.ExistsInDB || x.Id == 0;
            if (bNew && x.Id == 0 && x.Id == 0)
                x.Id = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdFldId);

            // Runs after the id is assigned, so that FldId and the standard's FldId carry the new
            // value.
            SetFldVal_(x);

            BeginTrans(ref inT);
            if (bNew)
            {
                if (Add(false) == false)
                    return false;
            }
            else
            {
                if (Update(false) == false)
                    return false;
            }
            // Runs after Add or Update and before the commit, so the field row and its standard
            // link are committed together.
            if (UpdateStd(x) == false)
                return false;
            if (CommitTrans(ref inT) == false)
                return false;

            // If the commit failed, ExistsInDB stays false, so a retry takes the Add path again
            // and reuses the Id already assigned instead of drawing a new one.
            x.__n517a53d11601961337305597();
            return true;
        }
        catch (Exception e)
        {
            // Any exception becomes an error message and a false result; nothing is rethrown.
            SetErr("Error in ESDBFieldWord.Save: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inT);
        }
    }

    /// <summary>更新一个字段的标准</summary>
    public bool UpdateStd(ESDBFieldWord x)
    {
        // Replaces the field's standard link: the existing ES_WordStd rows are deleted and at most
        // one row is added, so calling this with StdId 0 only removes the link.
        bool inT = false;
        try {
            BeginTrans(ref inT);
            //变量名称标准
            BOTable std = SubTable("ES_WordStd");
            // The filter is cleared first so that the delete touches only rows whose FldId equals
            // this field's Id.
            std.ClearFilter();
            std.SetFilter("FldId", x.Id);
            if (!std.Delete())
            {
                return false;
            }
            if (x.StdId > 0)
            {
                // Clears the delete filter and any leftover values before the new row is filled.
                std.ClearValuesAndFilter();
                std.SetFldValue("StdId", x.StdId, signValueChanged: true);
                std.SetFldValue("FldId", x.Id, signValueChanged: true);
                std.SetFldValue("ListFill", x.ListFill, signValueChanged: true);
                if (!std.Add2DB())
                    return false;
            }
            if (!CommitTrans(ref inT))
                return false;
            
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in ESDBFieldWord.UpdateStd: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inT);
        }
    }

    /// <summary>
    /// 删除某表的一些字段
    /// </summary>
    /// <param name="dtId">表id</param>
    /// <param name="fldIds">逗号分割的字段id，如果为空，则不管字段</param>
    /// <returns></returns>
    public bool Delete(int dtId, string fldIds = "")
    {
        // Deletes fields of table dtId; with fldIds empty, every field of that table matches the
        // filter.
        MainTable.ClearFilter();
        MainTable.SetFilter("DtId", dtId);
        if (!string.IsNullOrEmpty(fldIds))
        {
            // For "3,7,9" the filter becomes FldId in (3, 7, 9); an empty or non-numeric item,
            // such as the one a trailing comma produces, makes int.Parse throw, and this method
            // does not catch it.
            string[] ids = fldIds.Split(new char[] { ',' });
            MainTable.SetFilter("FldId", int.Parse(ids[0]), "in");
            for (int i = 1; i < ids.Length; i++)
                MainTable.AddValue2Filter("FldId", int.Parse(ids[i]));
        }
        return Delete();
    }

    /// <summary>
    /// Removes every ES_WordStd row for fldId inside its own transaction and copies the sub-table's
    /// error text on failure.
    /// </summary>
    public bool RemoveStds(int fldId)
    {
        bool inT = false;
        try
        {
            BeginTrans(ref inT);
            BOTable std = SubTable("ES_WordStd");
            // Binds the sub-table to the repository's accessor before the filtered delete runs.
            std.Connect(m_oDba);
            std.SetFilter("FldId", fldId);
            if (!std.Delete())
            {
                SetErr(std.ErrInfo);
                return false;
            }

            return CommitTrans(ref inT);
        }
        catch (Exception e)
        {
            SetErr("Error in ESDBFieldWord.RemoveStds: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(inT);
        }
    }
}
