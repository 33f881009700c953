/*
 * Maps report-table definitions to the ES_Rtts table, read through the ES_v_Rtts view, with a
 * one-to-one ES_DataTable row and one-to-many ES_Rtfs field rows. It also creates, renames or
 * drops the physical table that each definition describes. Init_ declares that layout once from
 * the constructor. Read methods filter the shared MainTable and sub tables, load rows and turn
 * them into ESRtTableWord objects through ReadTableWord, and write methods go the other way
 * through FillTableWord. Every method clears and refills the same BOTable state, so whatever one
 * call loaded is lost once the next call starts. Writes draw ids with DBHelper.GetSysId, then
 * BeginTrans, write, CommitTrans, and EndTrans in finally; Save and UpdateField leave the commit
 * to the caller when given a dba.
 */
using System;
using System.Linq;
using ObraVan;

public class ESRtTableWordRepo : BOSet
{
    /// <summary>
    /// Each connect and join variant runs the base call first and only then attaches fieldRepo, so
    /// fieldRepo is linked to what the base call set up: this repository here, m_oDba or the passed
    /// operator in the others. The field saves in Add and in the first UpdateFlds overload go
    /// through fieldRepo and depend on this link.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    { 
        base.Connect(st,otherDB,localDbKey);
        fieldRepo.JoinTrans(this);
    }
    public void Connect(IDBAccessor dba)
    {
        base.Connect(dba);
        fieldRepo.Connect(m_oDba);
    }

    public void ConnectLocal(string key = "", string fileName = "")
    {
        base.ConnectLocal(key, fileName);
        fieldRepo.JoinTrans(m_oDba);
    }
    public void JoinTrans(IDBAccessor dba)
    {
        base.JoinTrans(dba);
        fieldRepo.JoinTrans(m_oDba);
        
    }
    /// <summary>
    /// Here the operator passed in, not m_oDba, is what fieldRepo is joined to.
    /// </summary>
    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        fieldRepo.JoinTrans(x);
    }
    

    // 如果其中无其它的任何依赖，或者都是已知的类及其之间的关系则写在Init_，
    //不然，其中的依赖交给外面设置,主要是其它对象后续会创建, 如果在类自己的构造函数中设置会从依赖关系产生无限递归调用
    protected override void Init_()
    {
        // 添加部分字段是可空，尽量保证下面的语句能正确执行。
        // 当继承后字段发生变化，需要修改，主要包括名称（尽量不要变）,以及必填则需要提供缺省值（
        // 记得在其的Init_中AddFldInMain中prvProcessFld处理）
        this.SetMainTable("ES_Rtts", "ES_v_Rtts", "", "", "", "");
        // 对于主键和自增字段，注意不要调用AddFldInMain两次
        AddFldInMain("RttId", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("RtId", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("SheetId", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("DtId", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("OccurNo", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("Style", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("Extendable", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("Extendable1", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("IfHidden", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        
        AddFldInMain("Num", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("Alias", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("HasGrp", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("Required", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        // UpdTime没有add\upd\filter时，采用系统缺省值
        AddFldInMain("UpdTime", ESDataTypes.nt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        // 用不到的字段，增加只为了方便解析，不要参与任何add、upd和filter（若不设值，则不会出现在相应的sql中）
        // 更特殊地，一些字段，会根据其它语句自动产生（如UpdTime),则完全不用设值，系统自动判断
        AddFldInMain("SysFldOrd", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        // Declares RtId plus DtId as the alternate key of ES_Rtts; Delete selects rows by the same
        // pair.
        this.MainTable.AddAk("RtId,DtId");

        // 特别需要注意对于视图中的对应的字段，一定要加入AddFld且标记为true，解析和Refresh时需要。
        // AddFld的次序必须和视图中一致，因为在GetBatch中实际取值是按视图的取
        AddFldInMain("DtName", ESDataTypes.nt_string, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false);
        AddFldInMain("RealName", ESDataTypes.nt_string, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false);
        // State here is the view's copy that ReadTableWord turns into Created and GetAll filters
        // on; the stored State lives in the ES_DataTable sub table, where CreateTableCore and
        // UnCreateTable change it.
        AddFldInMain("State", ESDataTypes.nt_int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false);
        AddFldInMain("DsId", ESDataTypes.nt_int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false);
        AddFldInMain("DsName", ESDataTypes.nt_string, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false);
        AddFldInMain("RefName", ESDataTypes.nt_string, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false);
        AddFldInMain("SupportTrans", ESDataTypes.nt_int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false);
        AddFldInMain("BuiltIn", ESDataTypes.nt_int, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false);
        AddFldInMain("RtName", ESDataTypes.nt_string, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false);
        AddFldInMain("SheetName", ESDataTypes.nt_string, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false);

        // ES_DataTable is attached one-to-one with SaveAction none; FillTableWord fills its
        // DtName, State, CreDate, RealName and UpdTime, and later methods rewrite only chosen
        // columns of it.
        AddSubTable("ES_DataTable", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_DataTable", "DtId", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_DataTable", "DtName", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_DataTable", "State", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_DataTable", "CreDate", ESDataTypes.nt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_DataTable", "RealName", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_DataTable", "RefName", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_DataTable", "CreUId", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_DataTable", "CreUName", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_DataTable", "UpdUId", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_DataTable", "UpdUName", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_DataTable", "UpdTime", ESDataTypes.nt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFk("ES_DataTable", "DtId", "DtId", Enum_DelAction.none, Enum_DelAction.none);
        
        // ES_Rtfs, read through ES_v_Rtfs, holds the table's field rows; ReadTableWord matches
        // them back to a main row by RttId.
        AddSubTable("ES_Rtfs", "ES_v_Rtfs", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_Rtfs", "RtfId", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "RtId", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "SheetId", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "FldId", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "RttId", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);

        AddFldInSub("ES_Rtfs", "RtfNo", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "DataRng", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "Rf", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "Rt", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "Cf", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "Ct", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "FullName", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "FldAlias", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "HeadMark", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        
        // FldName, RealName and BaseType through InnerType carry true in the ninth argument, the
        // same view marker the main table's view fields carry in the eighth; cql and ReadTableWord
        // read them, so they must be columns of ES_v_Rtfs.
        AddFldInSub("ES_Rtfs", "FldName", ESDataTypes.nt_string, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "RealName", ESDataTypes.nt_string, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false);
                
        AddFldInSub("ES_Rtfs", "BaseType", ESDataTypes.nt_int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "L", ESDataTypes.nt_int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "D", ESDataTypes.nt_int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "IfPk", ESDataTypes.nt_int, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "InnerType", ESDataTypes.nt_string, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false);
        
        AddFldInSub("ES_Rtfs", "UpdTime", ESDataTypes.nt_datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);

        AddFldInSub("ES_Rtfs", "IfHidden", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "OrdNo", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "OrdType", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "GrpNo", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "GrpOrdType", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "DataFormat", ESDataTypes.nt_string, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", true, "", false, false);
        AddFldInSub("ES_Rtfs", "DFApplyToStdList", ESDataTypes.nt_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false);
        
        // Declares the ES_Rtfs foreign key on RttId with cascade on delete, while the ES_DataTable
        // key above declares no action either way.
        AddFk("ES_Rtfs", "RttId", "RttId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    /// <summary>
    /// Builds one ESRtTableWord from main row rowIdx and from every loaded ES_Rtfs row whose RttId
    /// equals the table's RttId. Field rows of other tables in the same load are skipped, so after
    /// a GetList over several tables each call scans all field rows. Integer flags become true only
    /// when they equal 1, with Extendable feeding ExtDownward and Extendable1 feeding ExtRightward.
    /// </summary>
    private ESRtTableWord ReadTableWord(int rowIdx = 0)
    {
        ESRtTableWord x = new ESRtTableWord();
        // ExistsInDB true makes Save treat the object as an update unless its Id is 0.
        x.ExistsInDB = true;
        x.Id = MainTable.GetFldValue<int>("RttId", rowIdx, false);
        // Id_0 and Name_0 snapshot the loaded values; FillTableWord passes them as second values,
        // and Save compares Name with Name_0 to spot a rename.
        x.Id_0 = x.Id;

        x.RtId = MainTable.GetFldValue<string>("RtId", rowIdx, false);
        x.SheetId = MainTable.GetFldValue<int>("SheetId", rowIdx, false);
        x.SheetName = MainTable.GetFldValue<string>("SheetName", rowIdx, false);
        x.DtId = MainTable.GetFldValue<int>("DtId", rowIdx, false);
        x.Style = (CESEnum_TabStyle)MainTable.GetFldValue<int>("Style", rowIdx, false);
        x.ExtDownward = MainTable.GetFldValue<int>("Extendable", rowIdx, false) == 1;
        x.ExtRightward = MainTable.GetFldValue<int>("Extendable1", rowIdx, false) == 1;
        x.Hidden = MainTable.GetFldValue<int>("IfHidden", rowIdx, false) == 1;
        x.Num = MainTable.GetFldValue<int>("Num", rowIdx, false);
        x.Alias = MainTable.GetFldValue<string>("Alias", rowIdx, false);

        // Name comes from the view's DtName, so it is the linked data table's name, the same name
        // CreateBO gives the physical table.
        x.Name = MainTable.GetFldValue<string>("DtName", rowIdx, false);
        x.RealName = MainTable.GetFldValue<string>("RealName", rowIdx, false);
        x.Created = MainTable.GetFldValue<int>("State", rowIdx, false) == 1;
        x.cqa = MainTable.GetFldValue<int>("SupportTrans", rowIdx, false);
        x.Name_0 = x.Name;

        x.SysFldOrd = MainTable.GetFldValue<string>("SysFldOrd", rowIdx, false);

        ESRtFieldWord fldword = null;
        BOTable subTable = null;
        subTable = this.SubTable("ES_Rtfs");
        for (int i = 0; i < subTable.RecordNum; i++)
        {
            if (subTable.GetFldValue<int>("RttId", i, false) == x.Id)
            {
                
                fldword = new ESRtFieldWord();
                // Fields marked ExistsInDB are skipped by UpdateFlds when newOnly is true, and
                // Save draws no new id for them unless their Id is 0.
                fldword.ExistsInDB = true;
                fldword.Id = subTable.GetFldValue<int>("RtfId", i, false);
                fldword.Id_0 = fldword.Id;
                fldword.Name = subTable.GetFldValue<string>("FldName", i, false);
                fldword.RealName = subTable.GetFldValue<string>("RealName", i, false);
                fldword.RtId = subTable.GetFldValue<string>("RtId", i, false);
                fldword.SheetId = subTable.GetFldValue<int>("SheetId", i, false);
                fldword.BaseFldId = subTable.GetFldValue<int>("FldId", i, false);
                fldword.RttId = subTable.GetFldValue<int>("RttId", i, false);

                fldword.RtfNo = subTable.GetFldValue<int>("RtfNo", i, false);
                fldword.BaseType = (CESEnum_BaseType)subTable.GetFldValue<int>("BaseType", i, false);
                fldword.L = subTable.GetFldValue<int>("L", i, false);
                fldword.D = subTable.GetFldValue<int>("D", i, false);
                fldword.OrdNo = subTable.GetFldValue<int>("OrdNo", i, false);
                fldword.OrdType = (CESEnum_OrdType)subTable.GetFldValue<int>("OrdType", i, false);
                fldword.GrpNo = subTable.GetFldValue<int>("GrpNo", i, false);
                fldword.GrpOrdType = (CESEnum_OrdType)subTable.GetFldValue<int>("GrpOrdType", i, false);
                fldword.Hidden = subTable.GetFldValue<int>("IfHidden", i, false) == 1;

                // Each field is registered by name and by id; UpdateOrd and UpdateGrp find it
                // again through ItemById.
                x.Fields.Add(fldword.Name, fldword, fldword.Id);
            }
        }

        return x;
    }

    /// <summary>
    /// Reverses ReadTableWord. It clears MainTable and the ES_Rtfs rows, then writes the table into
    /// row rowIdx and field i into sub row i. The calls taking a second value pass the snapshot
    /// taken at read time: Id_0 for RttId, and Name_0 for DtName and FldName.
    /// </summary>
    private void FillTableWord(ESRtTableWord x, int rowIdx = 0)
    {
        x.RefreshDesigner_(m_oConnState);

        this.MainTable.ClearValues();
        MainTable.SetFldValue("RttId", x.Id, x.Id_0, rowIdx, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("RtId", x.RtId, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("SheetId", x.SheetId, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("DtId", x.DtId, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Style", (int)x.Style, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Extendable", x.ExtDownward ? 1 : 0, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Extendable1", x.ExtRightward ? 1 : 0, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("IfHidden", x.Hidden ? 1 : 0, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Num", x.Num, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Alias", x.Alias, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("HasGrp", x.HasGrp ? 1 : 0, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Required", x.Required ? 1 : 0, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);

        // These two calls repeat RtId and DtId in the two-value form and are the later write for
        // each; RtId passes its value twice, and DtId passes x.gvl as its second value.
        MainTable.SetFldValue("RtId", x.RtId, x.RtId, rowIdx, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("DtId", x.DtId, x.gvl, rowIdx, null, Enum_FldValueState.normal, true, false);
        BOTable sub = SubTable("ES_DataTable");
        sub.SetFldValue("DtId", x.DtId, x.gvl, rowIdx, null, Enum_FldValueState.normal, true, false);
        sub.SetFldValue("DtName", x.Name, x.Name_0, rowIdx, null, Enum_FldValueState.normal, true, false);
        sub.SetFldValue("State", (x.Created ? 1 : 0), rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        // CreDate is set only when x.gvl is 0. Both datetime columns receive the DBMS's
        // current-time function text from SqlHelper.dbFuncSpec, marked plainText instead of
        // normal.
        if (x.gvl == 0)
        {
            sub.SetFldValue("CreDate", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, m_oConnState.dbmsType), rowIdx, false, null, Enum_FldValueState.plainText, true, false, true);
        }
        sub.SetFldValue("RealName", x.RealName, rowIdx, false, null, Enum_FldValueState.normal, true, false, true);
        sub.SetFldValue("UpdTime", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, m_oConnState.dbmsType), rowIdx, false, null, Enum_FldValueState.plainText, true, false, true);

        // The field rows are rebuilt from x.Fields in list order, so a table with three fields
        // fills sub rows 0, 1 and 2 and no earlier rows remain after ClearValues.
        BOTable subTable = SubTable("ES_Rtfs");
        subTable.ClearValues();
        for (int i = 0; i < x.Fields.Count; i++)
        {
            ESRtFieldWord fldword = x.Fields[i];
            subTable.SetFldValue("RtfId", fldword.Id, fldword.Id_0, i, null, Enum_FldValueState.normal, true, false);
            subTable.SetFldValue("FldName", fldword.Name, fldword.Name_0, i, null, Enum_FldValueState.normal, true, false);
            subTable.SetFldValue("RealName", fldword.RealName, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("RtId", fldword.RtId, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("SheetId", fldword.SheetId, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("FldId", fldword.BaseFldId, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("RttId", fldword.RttId, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("RtfNo", fldword.RtfNo, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("BaseType", (int)fldword.BaseType, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("L", fldword.L, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("D", fldword.D, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("OrdNo", fldword.OrdNo, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("OrdType", (int)fldword.OrdType, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("GrpNo", fldword.GrpNo, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("GrpOrdType", (int)fldword.GrpOrdType, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("IfHidden", fldword.Hidden ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false, true);
        }



    }

    /// <summary>
    /// Shared by Add, the first UpdateFlds overload and the read, order and group methods; the dba
    /// overload of UpdateFlds uses a fresh ESRtFieldWordRepo instead.
    /// </summary>
    private ESRtFieldWordRepo fieldRepo = new ESRtFieldWordRepo();

    #region 添加的方法
    /// <summary>
    /// The table layout is declared once per instance here; every other method relies on the
    /// tables, keys and sub tables that Init_ sets up.
    /// </summary>
    public ESRtTableWordRepo()
    {
        Init_();
    }
    /// <summary>
    /// Returns a detached BOTable for one definition, or null when GetOne finds nothing. A non-zero
    /// rttId filters the main row by RttId and loads fields as well; otherwise the filter goes on
    /// the ES_Rtfs RtfId and withField is false. The result is named after DtName with Alias as its
    /// alias, gets one column per loaded ES_Rtfs row, and is connected with m_oConnState before
    /// return.
    /// </summary>
    internal BOTable cql(int rttId=0, int rtfId=0)
    {
        this.ClearValuesAndFilter();
        bool withField = (rttId != 0);
        BOTable subTable = SubTable("ES_Rtfs");

        if (rttId != 0)
        {
            MainTable.SetFilter("RttId", rttId, "=");
        }
        else
        {
            subTable.SetFilter("RtfId", rtfId, "=");
        }
        
        if (!GetOne(false, "", "", withField))
        {
            return null;
        }
        BOTable x = new BOTable();

        x.SetTableName(MainTable.GetFldText("DtName", 0), "", MainTable.GetFldText("Alias", 0));
        for (int i = 0; i < subTable.RecordNum; i++)
        {
            // Column type comes from BaseType with L and D through DBHelper.BaseType2DataType, L
            // is also passed as the length, FldAlias as the alias, and IfPk equal to 1 marks a key
            // column.
            x.AddField(subTable.GetFldText("FldName", i), DBHelper.BaseType2DataType((CESEnum_BaseType)subTable.GetFldValue<int>("BaseType", i, false), subTable.GetFldValue<int>("L", i, false), subTable.GetFldValue<int>("D", i, false)), subTable.GetFldText("FldAlias", i),"", subTable.GetFldValue<int>("L", i, false), subTable.GetFldValue<int>("IfPk", i, false) == 1);
        }
        x.Connect(m_oConnState);
        return x;
    }
    /// <summary>
    /// Loads every definition of report rtId into a collection keyed by name and id, then hands the
    /// whole collection to fieldRepo.clx with true; returns null when GetList returns false.
    /// </summary>
    public ESRtTablesWord GetRtTablesOnRt(string rtId)
    {
        ESRtTablesWord rttables = new ESRtTablesWord();
        this.ClearValuesAndFilter();
        MainTable.SetFilter("RtId", rtId);

        if (!GetList(true, false))
        {
            return null;
        }
        ESRtTableWord rt = null;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            rt = ReadTableWord(i);
            rttables.Add(rt.Name, rt, rt.Id);
        }
        fieldRepo.clx(ref rttables, true);
        return rttables;
    }

    /// <summary>
    /// Inserts a new definition. A fresh RttId is always drawn; when DtId is 0 a fresh DtId is
    /// drawn as well, and the ES_DataTable name is passed to the base Add. RealName is overwritten
    /// with Name, and all ids are drawn before the transaction opens. After the main insert,
    /// AssignNewFieldIds numbers new fields and each field is saved through fieldRepo. The first
    /// failing field copies fieldRepo's error and returns false without committing.
    /// x.__n517a53d11601961337305597 is called only after a successful commit.
    /// </summary>
    public bool Add(ref ESRtTableWord x)
    {
        bool tr = false;
        try
        {
            string tableName = "";
            if (x.DtId == 0)
            {
                tableName = "ES_DataTable";
                x.DtId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDtId, 1);
            }
            x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRttId, 1);
            x.RealName = x.Name;
            ClearValues();
            FillTableWord(x);

            BeginTrans(ref tr);
            if (!Add(false, tableName, true))
            {
                return false;
            }

            AssignNewFieldIds(ref x);

            ESRtFieldWord fldword = null;
            for (int i = 0; i < x.Fields.Count; i++)
            {
                fldword = x.Fields[i];
                if (!fieldRepo.Save(ref fldword))
                {
                    SetErr(fieldRepo.ErrInfo);
                    return false;
                }   
            }

            bool br = CommitTrans(ref tr);
            if (br)
            {
                x.__n517a53d11601961337305597();
            }
            return br;
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtTableWord.Add: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            // EndTrans runs on every exit path, including the early false returns and the
            // exception path.
            EndTrans(tr);
        }
    }
    /// <summary>
    /// Loads one definition together with its field rows (last GetOne argument true), then passes
    /// it to fieldRepo.clx; returns null when GetOne returns false.
    /// </summary>
    private ESRtTableWord GetById(int id)
    {
        this.ClearValuesAndFilter();
        MainTable.SetFilter("RttId", id);

        if (!GetOne(false, "", "", true))
        {
            return null;
        }
        ESRtTableWord x = ReadTableWord();
        fieldRepo.clx(ref x);
        return x;
    }
    /// <summary>
    /// Saves the field rows of x without touching ES_Rtts. New fields get their ids from
    /// AssignNewFieldIds before the transaction opens. With newOnly true only fields not yet in the
    /// database are saved; otherwise all of them are. The second Save argument is tableExists
    /// &amp;&amp; x.Created, which is false when the physical table is absent or the definition is
    /// not marked created. The first failure copies fieldRepo's error and returns false before the
    /// commit.
    /// </summary>
    public bool UpdateFlds(ref ESRtTableWord x, bool newOnly = false, IDBAccessor dba = null)
    {
        bool transReady = false;
        try
        {
            bool tableExists = DBHelper.CheckTableExists(m_oDba, x.Name);
            AssignNewFieldIds(ref x);

            BeginTrans(ref transReady);
            
            ESRtFieldWord fWord = null;
            for (int i = 0; i < x.Fields.Count; i++)
            {
                fWord = x.Fields[i];
                if (!newOnly || !fWord.ExistsInDB)
                {
                    if (!fieldRepo.Save(ref fWord, tableExists && x.Created, false))
                    {
                        SetErr(fieldRepo.ErrInfo);
                        return false;
                    }
                }
            }
            return CommitTrans(ref transReady);
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtTableWord.UpdateFlds: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(transReady);
        }
    }
    /// <summary>
    /// Counts fields with Id 0 and, if there are any, reserves that many ids from both the FldId
    /// and RtfId sequences, taking each returned value as the first of a consecutive block.
    /// Example: three new fields, GetSysId returns 500 and 900, and the second field already has a
    /// BaseFldId. The RtfIds become 900, 901 and 902, the BaseFldIds 500 and 501, and 502 is not
    /// handed out. Fields with a 0 or empty RttId, DtId or RtId take the table's value, but only
    /// when at least one field is new.
    /// </summary>
    private void AssignNewFieldIds(ref ESRtTableWord x)
    {
        // 检查是否有新字段
        int newFldCnt = 0;
        foreach (ESRtFieldWord wf in x.Fields)
        {
            if (wf.Id == 0)
            {
                newFldCnt++;
            }
        }
        if (newFldCnt == 0)
        {
            return;
        }

        int FldId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId, newFldCnt);
        int RtFId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId, newFldCnt);

        foreach (ESRtFieldWord wf in x.Fields)
        {
            if (wf.RttId == 0)
            {
                wf.RttId = x.Id;
            }
            if (wf.DtId == 0)
            {
                wf.DtId = x.DtId;
            }
            if (string.IsNullOrEmpty(wf.RtId))
            {
                wf.RtId = x.RtId;
            }
            if (wf.Id == 0)
            {
                if (wf.BaseFldId == 0)
                {
                    wf.BaseFldId = FldId;
                    FldId++;
                }
                wf.Id = RtFId;
                // The new id is registered with the collection so that ItemById can find the field
                // afterwards.
                x.Fields.AddId(RtFId, wf.Name);
                RtFId++;
            }
        }
    }
    /// <summary>
    /// Each filter member adds a condition only when set: a non-empty RtId, CreatedOnly as State 1,
    /// ExcludeHidden as IfHidden 0, and non-zero Style and SheetId. Field rows then come through
    /// fieldRepo.clx with false. Null is returned both when GetList returns false and on an
    /// exception, whose message SetErr keeps.
    /// </summary>
    public ESRtTablesWord GetAll(CESType_FilterRtTable filter, bool withFlds = true)
    {
        try
        {
            ESRtTablesWord rttables = new ESRtTablesWord();
            this.ClearValuesAndFilter();
            if (!string.IsNullOrEmpty(filter.RtId))
            {
                MainTable.SetFilter("RtId", filter.RtId);
            }
            if (filter.CreatedOnly)
            {
                MainTable.SetFilter("State", 1);
            }
            if (filter.ExcludeHidden)
            {
                MainTable.SetFilter("IfHidden", 0);
            }
            if (filter.Style != 0)
            {
                MainTable.SetFilter("Style", filter.Style);
            }
            if (filter.SheetId != 0)
            {
                MainTable.SetFilter("SheetId", filter.SheetId);
            }

            if (!GetList(true, false))
            {
                return null;
            }
            ESRtTableWord rt = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                rt = ReadTableWord(i);
                rttables.Add(rt.Name, rt, rt.Id);
            }
            fieldRepo.clx(ref rttables, false);
            return rttables;
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtTableWord.GetAll: " + e.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Inserts or updates a definition and brings its physical table in line with Created. It is an
    /// insert when x is not in the database or has Id 0, and a new RttId is drawn only when Id is
    /// 0. With withField, new field ids are drawn one at a time and every field's RttId is set to
    /// x.Id before FillTableWord copies everything into the tables. With a caller's dba the
    /// repository joins it and skips the commit; otherwise it commits itself.
    /// </summary>
    public bool Save(ref ESRtTableWord x, bool withField = false, IDBAccessor dba = null)
    {
        bool transReady = false;
        try
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }
            // Existence is checked under the current name before any rename; the rename branch may
            // replace tableExists with RenameTable's result.
            bool tableExists = DBHelper.CheckTableExists(m_oDba, x.Name);
            ESRtFieldWord fWord;

            bool needAddTx = false;
            needAddTx = !x.ExistsInDB || x.Id == 0;
            if (needAddTx && x.Id == 0)
            {
                x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRttId, 1);
            }

            bool needAddFld;
            if (withField)
            {
                needAddFld = false;
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    fWord = x.Fields[i];
                    needAddFld = !fWord.ExistsInDB || fWord.Id == 0;
                    if (needAddFld && fWord.Id == 0)
                    {
                        fWord.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId, 1);
                    }
                    fWord.RttId = x.Id;
                }
            }

            FillTableWord(x);
            bool br = false;
            BeginTrans(ref transReady);
            // The insert writes the main and sub rows when withField is set, and only the ES_Rtts
            // row when it is not; a definition already marked Created gets its physical table at
            // once through Create.
            if (needAddTx)
            {
                if (withField)
                {
                    br = Add(false, "", true);
                }
                else
                {
                    br = MainTable.Add2DB(-1, "", true);
                }

                // 创建表时不能独立处理。(若需求仅创建一个表，可无字段定义)
                if (x.Created)
                {
                    Create(ref x);
                }
            }
            else
            {
                // A renamed table renames its data table and physical table (as ESRtTableRepo.Update) rather than making a second one.
                if (x.Name != x.Name_0)
                {
                    BOTable sub = SubTable("ES_DataTable");
                    // The data-table row is keyed by DtId, with DtId itself as the second value,
                    // and only DtName, RealName and UpdTime are written; DtName and UpdTime still
                    // hold what FillTableWord set.
                    sub.SetFldValue("DtId", x.DtId, (object)x.DtId);
                    sub.SetFldValue("RealName", x.Name);
                    if (!sub.Update2DB(-1, "DtId", "DtName,RealName,UpdTime"))
                    {
                        SetErr(sub.ErrInfo);
                        return false;
                    }
                    // Example: renaming A to B with Created set and no table B. RenameTable(A, B)
                    // runs and its result becomes tableExists. When it succeeds, the check below
                    // sees true and skips Create; when it returns false, Create builds B from the
                    // field list.
                    if (x.Created && !tableExists)
                    {
                        tableExists = DBHelper.RenameTable(m_oDba, x.Name_0, x.Name);
                    }
                }
                if (withField)
                {
                    br = Update(false, "", false, "");
                    // The return value is folded into br, and this call resolves to the dba overload,
                    // which also deletes fields that were removed.
                    br = br && UpdateFlds(ref x, dba);
                }
                else
                {
                    br = MainTable.Update2DB(-1);
                }

                // After the update the physical table follows Created: a created definition
                // without a table gets one, and an uncreated definition whose table exists is
                // passed to UnCreateTable, which drops it and sets State back to 0.
                if (x.Created)
                {
                    if (!tableExists)
                    {
                        Create(ref x);
                    }
                }
                else
                {
                    if (tableExists)
                    {
                        UnCreateTable(ref x);
                    }
                }
            }
            if (!br)
            {
                return false;
            }

            br = true;
            if (dba == null)
            {
                br = CommitTrans(ref transReady);
            }
            return br;
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtTableWord.Save: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(transReady);
        }
    }
    
    /// <summary>
    /// Synchronises the field rows of x with the database. New fields get ids, every field is
    /// saved, and stored field rows for this RttId that are no longer in x.Fields are deleted. New
    /// ids come as one block: with two Id-0 fields among four and GetSysId returning 700, they
    /// become 700 and 701 and take x.Id as RttId. A failing removed-field query surfaces as
    /// ESDBException, which is caught below and stored by SetErr.
    /// </summary>
    public bool UpdateFlds(ref ESRtTableWord x, IDBAccessor dba = null)
    {
        bool transReady = false;
        try
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }
            bool tabExists = DBHelper.CheckTableExists(m_oDba, x.Name);

            int newFldCnt = 0;
            for (int i = 0; i < x.Fields.Count; i++)
            {
                if (x.Fields[i].Id == 0)
                {
                    newFldCnt++;
                }
            }
            int rtfId = 0;
            int k;
            if (newFldCnt > 0)
            {
                rtfId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdRtfId, newFldCnt);
                for (k = 0; k < x.Fields.Count; k++)
                {
                    if (x.Fields[k].Id == 0)
                    {
                        x.Fields[k].Id = rtfId;
                        // 使后续能处理的语句都生效
                        x.Fields[k].RttId = x.Id;
                        rtfId++;
                    }
                }
            }

            // 删除(在数据库中检查的，包括保存不成功的情况)
            string realName = "";
            // The removed set is read before the transaction and before any save, so fields saved
            // in this call never count as removed.
            string delIds = GetRemovedFieldIds(x, ref realName);

            // 为保存字段在字典表的自身记录，需要单独的dba来处理
            ESRtFieldWordRepo rtfWordRp = new ESRtFieldWordRepo();
            rtfWordRp.JoinTrans(m_oDba);

            BeginTrans(ref transReady);
            ESRtFieldWord fWord;
            for (k = 0; k < x.Fields.Count; k++)
            {
                fWord = x.Fields[k];
                // Passes tabExists && x.Created as the second argument and the field's own
                // ExistsInDB as the third.
                if (!rtfWordRp.Save(ref fWord, tabExists && x.Created, fWord.ExistsInDB))
                {
                    SetErr(rtfWordRp.ErrInfo);
                    return false;
                }
                
            }

            // 统一删除
            if (!string.IsNullOrEmpty(delIds))
            {
                // Removed fields are deleted in one call with the comma-joined ids and the
                // RealName values gathered by GetRemovedFieldIds.
                if (!rtfWordRp.Delete(x, delIds, realName))
                {
                    SetErr(rtfWordRp.ErrInfo);
                    return false;
                }
            }

            bool br = true;
            br = CommitTrans(ref transReady);
            return br;
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(transReady);
        }
    }
    /// <summary>
    /// Queries ES_Rtfs for rows of this RttId whose RtfId is not among x.Fields, returns their ids
    /// joined by commas and sets realNames from their RealName values. Example: stored ids 10, 11
    /// and 12 with fields 10 and 12 give "11". With an empty Fields list no RtfId filter is set, so
    /// every stored field of the table is returned. The shared ES_Rtfs values and filter are
    /// cleared first, replacing rows loaded earlier. When nothing matches, realNames is left as
    /// passed and "" is returned.
    /// </summary>
    private string GetRemovedFieldIds(ESRtTableWord x, ref string realNames)
    {
        BOTable subFieldRepo = SubTable("ES_Rtfs");
        subFieldRepo.ClearValuesAndFilter();
        subFieldRepo.SetFilter("RttId", x.Id);
        if (x.Fields.Count > 0)
        {
            subFieldRepo.SetFilter("RtfId", x.Fields[0].Id, "not in");
            for (int i = 1; i < x.Fields.Count; i++)
            {
                subFieldRepo.AddValue2Filter("RtfId", x.Fields[i].Id);
            }
        }
        if (!subFieldRepo.GetList(false, "RtfId,RealName"))
        {
            throw new ESDBException(subFieldRepo.ErrDescription);
        }

        if (subFieldRepo.RecordNum == 0)
        {
            return "";
        }
        string ids = subFieldRepo.GetFldText("RtfId", 0);
        for (int i = 1; i < subFieldRepo.RecordNum; i++)
        {
            ids = ids  + "," + subFieldRepo.GetFldText("RtfId", i);
        }
        realNames = subFieldRepo.LinkFldValue("RealName");
        return ids;
    }

    /// <summary>
    /// Updates a single field. Its ES_Rtfs row, keyed by RtfId with Id_0 as the second value, gets
    /// only RtfNo, IfHidden, DataFormat and DFApplyToStdList. If the definition is created and
    /// DefChanged_ is set, the physical column is altered from Name_0 to Name with InnerType. The
    /// base field definition is saved only when IsChanged. When a caller's dba is joined at the
    /// start, the commit is left to the caller.
    /// </summary>
    public bool UpdateField(ESRtTableWord rt, ref ESRtFieldWord x, IDBAccessor dba = null)
    {
        bool transReady = false;
        try
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }
            BOTable subFieldSet = SubTable("ES_Rtfs");
            subFieldSet.ClearValuesAndFilter();
            subFieldSet.SetFldValue("RtfId", x.Id, x.Id_0);
            subFieldSet.SetFldValue("RtfNo", x.RtfNo, 0, false, null, Enum_FldValueState.normal, true, false, true);
            subFieldSet.SetFldValue("IfHidden", x.Hidden? 1:0, 0, false, null, Enum_FldValueState.normal, true, false, true);
            subFieldSet.SetFldValue("DataFormat", x.DataFormat, 0, false, null, Enum_FldValueState.normal, true, false, true);
            subFieldSet.SetFldValue("DFApplyToStdList", x.DFApplyToStdList?1:0, 0, false, null, Enum_FldValueState.normal, true, false, true);
            bool br = false;
            BeginTrans(ref transReady);
            if (!subFieldSet.Update2DB(-1, "", "RtfNo,IfHidden,DataFormat,DFApplyToStdList"))
            {
                return false;
            }
            if (rt.Created && x.DefChanged_)
            {
                DBHelper.ModifyFldType(m_oDba, rt.Name, x.Name_0, x.Name, x.InnerType);
            }
            // The field's definition (ES_DataField) follows its column's new name and type.
            ESDBFieldWordRepo baseRepo = new ESDBFieldWordRepo();
            ESDBFieldWord bf = x.BaseFld;
            if (bf.IsChanged && !baseRepo.Save(ref bf, m_oDba))
            {
                SetErr(baseRepo.ErrInfo);
                return false;
            }
            br = true;
            if (dba == null)
            {
                br = CommitTrans(ref transReady);
            }
            return br;
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtTableWord.UpdateField: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(transReady);
        }
    }

    /// <summary>
    /// Deletes the ES_Rtts rows matching both rtId and x.DtId, then drops the physical table x.Name
    /// through the dba passed in. The ES_Rtfs key on RttId is declared cascade in Init_. dba is
    /// joined unconditionally, and unlike Save and UpdateField this method commits even though the
    /// caller supplied the dba.
    /// </summary>
    public bool Delete(string rtId, IDBAccessor dba, ESRtTableWord x)
    {
        bool transReady = false;
        try
        {
            JoinTrans(dba);
            BeginTrans(ref transReady);
            MainTable.ClearFilter();
            MainTable.SetFilter("RtId", rtId);
            MainTable.SetFilter("DtId", x.DtId);

            if (!Delete(true, false, true))
            {
                return false;
            }
            DBHelper.DropTable(dba, x.Name);
            return CommitTrans(ref transReady);
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtTableWord.Delete: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(transReady);
        }
    }

    /// <summary>
    /// Runs CreateTableCore inside a transaction and sets x.Created only after the commit succeeds,
    /// so a failed create leaves the flag as it was. There is no catch here: CreateTableCore
    /// reports its own errors, but an exception from BeginTrans or CommitTrans reaches the caller
    /// after EndTrans runs.
    /// </summary>
    public bool Create(ref ESRtTableWord x)
    {
        bool transReady = false;
        try
        {
            BeginTrans(ref transReady);
            bool br = CreateTableCore(x);
            if (!br)
            {
                return false;
            }
            br = CommitTrans(ref transReady);
            if (br)
            {
                x.Created = true;
            }
            return br;
        }
        finally
        {
            EndTrans(transReady);
        }
    }
    /// <summary>
    /// Creates the physical table built by CreateBO on m_oDba, sets State 1 on the data-table row
    /// so later reads see the definition as created, and adds index idx1 over the sysRcId and
    /// sysWiId system columns. Failures of the create or of the State update are copied with SetErr
    /// and give false; the index call does not change the result.
    /// </summary>
    private bool CreateTableCore(ESRtTableWord x)
    {
        try
        {
            BOTable bo = CreateBO(x);
            bo.JoinTrans(m_oDba);
            bool br = bo.Create(false, -1);
            if (!br)
            {
                SetErr(bo.ErrInfo);
                return false;
            }
            BOTable sub = SubTable("ES_DataTable");
            sub.ClearValues();
            sub.SetFldValue("DtId", x.DtId, x.DtId);
            sub.SetFldValue("State", 1);
            if (!sub.Update2DB(-1, "", "State"))
            {
                SetErr(sub.ErrInfo);
                return false;
            }
            string flds = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "," + SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
            DBHelper.CreateIndex(m_oDba, bo.TableName, "idx1", flds);

            return br;
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtTableWord.Create: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }
    /// <summary>
    /// Builds the column list in x.Fields order: one column per field, typed from BaseType with L
    /// and D, with IsPk, IsIdentity and InnerType passed on. Seven system columns follow: four
    /// strings of length 20 and three integers. A table with two fields therefore gets nine
    /// columns.
    /// </summary>
    private BOTable CreateBO(ESRtTableWord x)
    {
        BOTable bo = new BOTable();
        bo.SetTableName(x.Name);
        ESDataTypes ESDataType = ESDataTypes.nt_string;
        bool isId = false;
        bool sysIdt=false;

        foreach (ESRtFieldWord fs in x.Fields)
        {
            ESDataType = DBHelper.BaseType2DataType((CESEnum_BaseType)fs.BaseType, fs.L, fs.D);
            isId = fs.IsPk;
            sysIdt = fs.IsIdentity;
            bo.AddField(fs.Name, ESDataType, "", "", fs.L, isId, CESEnum_SysId.none, false, "", "", 0, false, true, "", fs.D, fs.InnerType, "", false, sysIdt);
        }
        bo.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRcId), ESDataTypes.nt_string, "", "", 20);
        bo.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRc1), ESDataTypes.nt_string, "", "", 20);
        bo.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysWiId), ESDataTypes.nt_string, "", "", 20);
        bo.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRtId), ESDataTypes.nt_string, "", "", 20);
        bo.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRn), ESDataTypes.nt_int, "", "", 0);
        bo.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysCn), ESDataTypes.nt_int, "", "", 0);
        bo.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysChanged), ESDataTypes.nt_int, "", "", 0);
        return bo;
    }
    /// <summary>
    /// Returns true without any work only when the table is absent and not marked created. A
    /// failed State update makes it return false.
    /// </summary>
    public bool UnCreateTable(ref ESRtTableWord x)
    {
        // Existence is checked under the current name. When the table is absent but x is still
        // marked Created, the drop and the State reset still run, bringing the row and the flag
        // back to uncreated; x.Created changes only after the commit.
        bool tabExists = DBHelper.CheckTableExists(m_oDba, x.Name);
        if (!tabExists && !x.Created)
        {
            return true;
        }
        bool transReady = false;
        try
        {            
            // 删除额外的数据表
            BeginTrans(ref transReady);
            DBHelper.DropTable(m_oDba, x.Name);
            BOTable sub = SubTable("ES_DataTable");
            sub.SetFldValue("DtId", x.DtId, x.DtId);
            sub.SetFldValue("State", 0);
            if (!sub.Update2DB(-1, "", "State"))
            {
                SetErr(sub.ErrInfo);
                return false;
            }
            bool br = CommitTrans(ref transReady);
            if (br)
            {
                x.Created = false;
            }
            return br;
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtTableWord.UnCreateTable: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(transReady);
        }
    }

    /// <summary>
    /// Rebuilds sort order from ordDesc, a comma-separated list in sort sequence. Each entry is a
    /// field id, ascending unless it contains a colon, which makes it descending and cuts off the
    /// rest. The entry's position p + 1 becomes OrdNo. Negative ids do not name fields: -1 is
    /// recorded in SysFldOrd as position, type and fillDate, and other negatives are skipped.
    /// Example: "12,-1:d,7" gives field 12 OrdNo 1 ascending, SysFldOrd "2:" plus the int of
    /// eOrderByDesc plus ":fillDate", and field 7 OrdNo 3 ascending.
    /// </summary>
    public bool UpdateOrd(ESRtTableWord t, string ordDesc)
    {
        bool tr = false;
        try
        {
            string otherSysOrdRep = "";
            // Every field is reset first, so fields not listed end with OrdNo 0 and eOrderByNone;
            // these in-memory changes stay even if parsing later throws.
            foreach (ESRtFieldWord fWord in t.Fields)
            {
                fWord.OrdNo = 0;
                fWord.OrdType = CESEnum_OrdType.eOrderByNone;
            }
            if (!string.IsNullOrEmpty(ordDesc))
            {
                string[] fi = ordDesc.Split(',');
                string noInfo = "";
                CESEnum_OrdType ot = CESEnum_OrdType.eOrderByNone;
                int pos = 0;
                ESRtFieldWord rword = null;
                for (int p = 0; p < fi.Length; p++)
                {
                    pos = fi[p].IndexOf(':');
                    if (pos >= 0)
                    {
                        noInfo = fi[p].Substring(0, pos);
                        ot = CESEnum_OrdType.eOrderByDesc;
                    }
                    else
                    {
                        noInfo = fi[p];
                        ot = CESEnum_OrdType.eOrderByAsc;
                    }
                    // A non-numeric entry makes int.Parse throw before BeginTrans, so nothing is
                    // written, and the catch reports the message and returns false.
                    if (int.Parse(noInfo) < 0)
                    {
                        switch (int.Parse(noInfo))
                        {
                            case -1:
                                Pubfunc.f_appItemToList((p + 1) + ":" + (int)ot + ":fillDate", ref otherSysOrdRep, ",");
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // ItemById looks the entry up by RtfId, so ordDesc must carry field ids,
                        // not names or positions.
                        rword = t.Fields.ItemById(int.Parse(noInfo));
                        rword.OrdNo = p + 1;
                        rword.OrdType = ot;
                    }
                }
            }
            BeginTrans(ref tr);
            
            // 字段方面的更新
            fieldRepo.cly(t.Fields, "OrdNo,OrdType");
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("RttId", t.Id);
            MainTable.SetFldValue("RttId", t.Id, t.Id);
            // With an empty ordDesc, SysFldOrd is written as an empty string.
            MainTable.SetFldValue("SysFldOrd", otherSysOrdRep, 0, false, null, Enum_FldValueState.normal, true, false, true);

            if (!MainTable.Update2DB(-1, "RttId", "SysFldOrd"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            return CommitTrans(ref tr);
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtTable.UpdateOrd: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(tr);
        }
        
    }
    /// <summary>
    /// Uses the same entry format as UpdateOrd but fills GrpNo and GrpOrdType, and negative ids get
    /// no special case, so every entry must be a field id. HasGrp on the table row is 1 exactly
    /// when grpDesc is non-empty. Example: "5:x,9" gives field 5 group 1 descending and field 9
    /// group 2 ascending. Unlisted fields end with GrpNo 0 and eOrderByNone.
    /// </summary>
    public bool UpdateGrp(ESRtTableWord t, string grpDesc)
    {
        bool tr = false;
        try
        {
            foreach (ESRtFieldWord fWord in t.Fields)
            {
                fWord.GrpNo = 0;
                fWord.GrpOrdType = CESEnum_OrdType.eOrderByNone;
            }
            bool hasGrp = false;
            if (!string.IsNullOrEmpty(grpDesc))
            {
                hasGrp = true;
                #region 存放分组字段的逻辑
                string[] fi = grpDesc.Split(',');
                string noInfo = "";
                CESEnum_OrdType ot = CESEnum_OrdType.eOrderByNone;
                int pos = 0;
                ESRtFieldWord rword = null;
                for (int p = 0; p < fi.Length; p++)
                {
                    pos = fi[p].IndexOf(':');
                    if (pos >= 0)
                    {
                        noInfo = fi[p].Substring(0, pos);
                        ot = CESEnum_OrdType.eOrderByDesc;
                    }
                    else
                    {
                        noInfo = fi[p];
                        ot = CESEnum_OrdType.eOrderByAsc;
                    }
                    
                    rword = t.Fields.ItemById(int.Parse(noInfo));
                    rword.GrpNo = p + 1;
                    rword.GrpOrdType = ot;
                }
                #endregion
            }
            BeginTrans(ref tr);
            

            
            ClearValues();
            MainTable.SetFldValue("RttId", t.Id, t.Id);
            MainTable.SetFldValue("HasGrp", hasGrp ? 1 : 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
            // A failure of Update2DB stops here, before the commit.
            if (!MainTable.Update2DB(-1, "", "HasGrp"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            // 字段方面的更新
            fieldRepo.cly(t.Fields, "GrpNo,GrpOrdType");
            // The report-level flag is recomputed after this table's HasGrp and the field columns
            // are written, inside the same transaction, so it sees the new value.
            UpdateRtHasGrp(t.RtId);

            return CommitTrans(ref tr);
        }
        catch (Exception e)
        {
            SetErr("Error in ESRtTable.UpdateGrp: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(tr);
        }
        
    }

    /// <summary>
    /// Sets HasGrp of the ES_Tmp rows for rtId from the first table of that report that is created
    /// (ES_DataTable State 1) and not hidden, ordered by Num, Style and then RttId, or to 0 when
    /// there is no such table; UpdTime is set to the server time. The SQL uses T-SQL forms (update
    /// from, isNull, top 1, getdate) and binds rtId to its single ? placeholder.
    /// </summary>
    private void UpdateRtHasGrp(string rtId)
    {
        string sql = "update a set a.HasGrp = isNull((select top 1 b.HasGrp from ES_Rtts b,ES_Datatable c where b.RtId = a.RtId and c.DtId = b.DtId and c.State = 1 and b.IfHidden = 0 order by b.Num,b.Style,b.RttId),0 )," +
            "UpdTime=getdate() from ES_Tmp a where a.RtId = ?";
        cESParams pa = new cESParams();
        pa.SetText(0, "rtId", rtId);
        m_oDba.ExecSql(ref sql, pa);
    }
    #endregion
}
