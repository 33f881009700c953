/*
 * Maps a stored list definition (ESStdList) to a main table ES_FillStd and three sub tables, and
 * runs the query text stored with it. Init_ declares the tables, fields and keys. GetBO_1_ turns a
 * loaded main row and its matching sub-table rows into an object. SetBO_1_ clears the set and
 * writes an object back before a save or a uniqueness check. Add, Update, Delete and RefreshSpec
 * each run the BOSet save and the RelationManager/gpClass bookkeeping in one transaction and log
 * only after a successful commit. Execute and ExecuteGrp build a WHERE fragment from filter
 * conditions and keywords and pass the stored spec to cRuleAgent. Connect or JoinTrans must be
 * used so that both helper objects share this set's database accessor.
 */
using System;
using System.Xml;
using ObraVan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;

/// <summary>
/// 报表的数据定义
/// </summary>
public class ESStdListRepo : BOSet
{
    /// <summary>
    /// Codes passed to LogAction, GetErrMsg and SetErr: a successful add, update or delete logs its
    /// *_logFunc code with the text of its *_logDesc code, and a caught exception is reported with
    /// the matching *_error code.
    /// </summary>
    enum dd
    {
        not_found = 36000,
        add_logFunc = 36005,
        add_logDesc = 36006,
        upd_logFunc = 36007,
        upd_logDesc = 36008,
        del_logFunc = 36009,
        del_logDesc = 36010,
        add_error = 36012,
        upd_error = 36013,
        del_error = 36014,
        Undefined = -1
    };

    /// <summary>
    /// Equal to dd.not_found, the lowest code in dd.
    /// </summary>
    const int dix = 36000;

    /// <summary>
    /// Runs once, from the constructor, so the table layout exists before any read or write. The
    /// order matters: the main table comes first, then each sub table, its fields and its foreign
    /// key to StdId.
    /// </summary>
    protected override void Init_()
    {
        // The first name, ES_FillStd, is the stored table; the four empty strings leave the
        // remaining options unset.
        SetMainTable("ES_FillStd",
            "ES_v_StdList",
            "",
            "",
            "",
            "");
        // Among the main fields only StdId passes true as the sixth argument; the sub tables set
        // the same flag on their own id columns (StdId; FldId, StdId and Op; StdId and RtfId).
        AddFldInMain("StdId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        // StdName is limited to 100 characters; together with StdType it forms the alternate key
        // declared after the field list, which CheckUnique tests.
        AddFldInMain("StdName", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        // StdType has no matching property read in GetBO_1_; SetBO_1_ still writes it, because it
        // is part of the StdName,StdType uniqueness key.
        AddFldInMain("StdType", ObraVan.ESDataTypes.eInt, 
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("BuiltIn", ObraVan.ESDataTypes.eInt,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("BuiltInId", ObraVan.ESDataTypes.eInt,
            GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("DsType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("DtId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        // Filter (up to 1500 characters) stores Ds.DtFilter; RefreshSpec rewrites it together with
        // Expr and GrpExpr, and writes no other columns.
        AddFldInMain("Filter", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        // Expr holds ExpSpec, the query text that Execute hands to cRuleAgent; GrpExpr further
        // down holds GrpSpec, the text ExecuteGrp uses.
        AddFldInMain("Expr", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        // The creator and updater fields are copied from the object by SetBO_1_; Add and Update
        // call RefreshDesigner_ on the object before that copy.
        AddFldInMain("CreUId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("CreUName", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("CreTime", ObraVan.ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("UpdUId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("UpdUName", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("UpdTime", ObraVan.ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("OtherCanUpd", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("GrpExpr", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("UseIsNull", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        // ClassId is the only class link stored here; on import it is derived from the
        // classFullName attribute through ESStdClassRepo.
        AddFldInMain("ClassId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", "", 0, false, true, "", false, false);
        /////以下是非数据库字段
        AddFldInMain("Path", ObraVan.ESDataTypes.eString, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        // From Path on, the main fields pass true as the eighth argument and have no display name;
        // they are filled when reading (GetAll filters on Path, GetBO_1_ reads the rest) but
        // SetBO_1_ never writes them to the main table.
        AddFldInMain("ClassFullName", ObraVan.ESDataTypes.eString, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        // HasGrp and the display options after it are read from the main table in GetBO_1_, but
        // SetBO_1_ writes them to the ES_StdList sub table, where they are declared again as
        // stored fields.
        AddFldInMain("HasGrp", ObraVan.ESDataTypes.eInt, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("IsDistinct", ObraVan.ESDataTypes.eInt, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("DtName", ObraVan.ESDataTypes.eString, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("ShowByFilter", ObraVan.ESDataTypes.eInt, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("NoPage", ObraVan.ESDataTypes.eInt, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("RepeatSel", ObraVan.ESDataTypes.eInt, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("PageSize", ObraVan.ESDataTypes.eInt, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("QryType", ObraVan.ESDataTypes.eInt, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("ThumbShowInGrid", ObraVan.ESDataTypes.eInt, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);
        AddFldInMain("MouseEnterShowPic", ObraVan.ESDataTypes.eInt, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", "", 0, false, true, "", false, false);

        //设置主表的唯一性索引
        this.MainTable.AddAk("StdName,StdType");


        //子表
        AddSubTable("ES_StdList", "",
            "", "", false,
            BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One,
            "", "");

        // ES_StdList is a one-to-one companion row saved on add and update; SetBO_1_ always fills
        // its row 0 with the grouping and display options.
        AddFldInSub("ES_StdList", "StdId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdList", "HasGrp", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdList", "IsDistinct", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdList", "ShowByFilter", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdList", "NoPage", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdList", "UpdTime", ObraVan.ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdList", "RepeatSel", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdList", "PageSize", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdList", "QryType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdList", "ThumbShowInGrid", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdList", "MouseEnterShowPic", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);

        // Deleting a list cascades to its ES_StdList row through this StdId link; the same cascade
        // is declared for the other two sub tables.
        AddFk("ES_StdList", "StdId", "StdId",
            BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        //子表
        AddSubTable("ES_StdFld",
            "ES_v_StdFld",
            "",
            "",
            true,
            BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many,
            "",
            "StdId,Num");

        // ES_StdFld holds one row per list column (one-to-many); the last AddSubTable argument
        // names StdId,Num, the two columns SetBO_1_ fills with the owner id and the 1-based column
        // position.
        AddFldInSub("ES_StdFld", "FldId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "StdId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        // Op is always written as CESEnum_StdFldOp.sfList by SetBO_1_.
        AddFldInSub("ES_StdFld", "Op", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "IsReturn", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "OrdType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "GrpInList", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "HiddenInList", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "DispName", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        // Num is the 1-based position of the column in the list, taken from its index in SetBO_1_.
        AddFldInSub("ES_StdFld", "Num", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        // TreeId 0 means the column uses no tree; GetBO_1_ then ignores the stored TreeFldId.
        AddFldInSub("ES_StdFld", "TreeId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "TreeFldId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "DispTotal", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "UpdTime", ObraVan.ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);

        //非数据库字段
        AddFldInSub("ES_StdFld", "FldName", ObraVan.ESDataTypes.eString, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", true, "", false, false, false);
        // BaseType and RealName are read-only here but drive GenerateKeywordFilter: BaseType
        // chooses how a keyword is compared and RealName names the searched column.
        AddFldInSub("ES_StdFld", "BaseType", ObraVan.ESDataTypes.eInt, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "RealName", ObraVan.ESDataTypes.eString, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", true, "", false, false, false);
        AddFldInSub("ES_StdFld", "TreeName", ObraVan.ESDataTypes.eString, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", true, "", false, false, false);

        // Cascading delete from the list to its column rows.
        AddFk("ES_StdFld", "StdId", "StdId",
            BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        //子表
        AddSubTable("ES_RTF_STD",
            "ES_v_RtfStd",
            "",
            "",
            false,
            BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);

        // ES_RTF_STD is declared with Enum_SaveAction.none, so Add and Update do not save it;
        // GetBO_1_ counts its rows, and only RefreshFilterOnRtf writes to it, through Update2DB.
        AddFldInSub("ES_RTF_STD", "StdId", ObraVan.ESDataTypes.eInt, "", "", 0, true,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_RTF_STD", "RtfId", ObraVan.ESDataTypes.eInt, "", "", 0, true,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_RTF_STD", "Filter", ObraVan.ESDataTypes.eString, "", "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_RTF_STD", "FilterSpec", ObraVan.ESDataTypes.eString, "", "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);
        AddFldInSub("ES_RTF_STD", "FilterSpecListGrp", ObraVan.ESDataTypes.eString, "", "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);

        // RtId is a non-database field read as text; RefreshFilterOnRtf passes it to
        // RefreshMissingSpecFlds together with the row's Filter.
        AddFldInSub("ES_RTF_STD", "RtId", ObraVan.ESDataTypes.eString, "", "", 0, false,
            CESEnum_SysId.none, true,
            "", true, "", false, false, false);
        AddFldInSub("ES_RTF_STD", "UpdTime", ObraVan.ESDataTypes.eDateTime, "", "", 0, false,
            CESEnum_SysId.none, false,
            "", true, "", false, false, false);


        // Cascading delete from the list to its ES_RTF_STD rows.
        AddFk("ES_RTF_STD", "StdId", "StdId",
            BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

    /// <summary>
    /// Builds an ESStdList from main-table row rowIndex and from every sub-table row whose StdId
    /// equals that row's id, so it must run after a GetOne or GetList has loaded the set.
    /// ExistsInDB is set to true, and Id_0/Name_0 are set to the loaded values; SetBO_1_ later
    /// passes them as the old key values.
    /// </summary>
    private ESStdList GetBO_1_(int rowIndex = 0)
    {
        ESStdList x = new ESStdList();
        x.ExistsInDB = true;
        x.Id = MainTable.GetFldValue<int>("StdId", rowIndex, false);
        x.Id_0 = x.Id;
        x.Name = MainTable.GetFldValue<string>("StdName", rowIndex, false);
        x.Name_0 = x.Name;
        // Any nonzero stored value counts as true here and for most flags below.
        x.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", rowIndex, false) != 0? true : false;
        x.BuiltInId = MainTable.GetFldValue<int>("BuiltInId", rowIndex, false);
        x.Ds.DsType = MainTable.GetFldValue<int>("DsType", rowIndex, false);
        x.Ds.DtId = MainTable.GetFldValue<int>("DtId", rowIndex, false);
        x.Ds.DtName = MainTable.GetFldValue<string>("DtName", rowIndex, false);
        x.Ds.DtFilter = MainTable.GetFldValue<string>("Filter", rowIndex, false);
        x.Ds.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", rowIndex, false)!=0;
        x.ExpSpec = MainTable.GetFldValue<string>("Expr", rowIndex, false);
        x.CreUid = MainTable.GetFldValue<int>("CreUId", rowIndex, false);
        x.CreUName = MainTable.GetFldValue<string>("CreUName", rowIndex, false);
        x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", rowIndex, false);
        x.UpdUid = MainTable.GetFldValue<int>("UpdUId", rowIndex, false);
        x.UpdUName = MainTable.GetFldValue<string>("UpdUName", rowIndex, false);
        x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", rowIndex, false);
        x.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", rowIndex, false) != 0;
        // IsDistinct is compared with 1 rather than with 0, so a stored value such as 2 reads as
        // false, unlike the other flags.
        x.Distinct = MainTable.GetFldValue<int>("IsDistinct", rowIndex, false)==1;
        x.GrpSpec = MainTable.GetFldValue<string>("GrpExpr", rowIndex, false);
        // The stored integer is cast straight to the enum; no range check is made.
        x.GrpType = (CESEnum_ListGrpType)MainTable.GetFldValue<int>("HasGrp", rowIndex, false);
        x.ClassId = MainTable.GetFldValue<int>("ClassId", rowIndex, false);
        x.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", rowIndex, false);

        x.ShowByFilter = MainTable.GetFldValue<int>("ShowByFilter", rowIndex, false) != 0;
        x.NoPage = MainTable.GetFldValue<int>("NoPage", rowIndex, false) != 0;
        x.RepeatSel = MainTable.GetFldValue<int>("RepeatSel", rowIndex, false) != 0;
        x.PageSize = MainTable.GetFldValue<int>("PageSize", rowIndex, false);
        x.QryType = (CESEnum_StdListQryType)MainTable.GetFldValue<int>("QryType", rowIndex, false);
        x.ThumbShowInGrid = MainTable.GetFldValue<int>("ThumbShowInGrid", rowIndex, false) != 0;
        x.MouseEnterShowPic = MainTable.GetFldValue<int>("MouseEnterShowPic", rowIndex, false) != 0;

        BOTable tbStdFld = this.SubTable("ES_RTF_STD");
        // Only the ES_RTF_STD rows of this list are counted; several lists may be loaded.
        x.RefByFldNum = 0;
        // Example: if the loaded ES_RTF_STD rows have StdId 5, 5, 7 and 5, a list with id 5 gets
        // RefByFldNum 3.
        for (int i = 0; i < tbStdFld.RecordNum; i++)
        {
            if (tbStdFld.GetFldValue<int>("StdId", i, false) == x.Id)
                x.RefByFldNum++;
        }

        tbStdFld = this.SubTable("ES_StdFld");
        CESType_ListFld listFld = null;
        bool hasTree = false;
        // Columns are added in the order in which their rows appear in the loaded ES_StdFld table;
        // rows that belong to other loaded lists are skipped.
        for (int i = 0; i < tbStdFld.RecordNum; i++)
        {
            if (tbStdFld.GetFldValue<int>("StdId", i, false) == x.Id)
            {
                listFld = new CESType_ListFld();
                listFld.FldId = tbStdFld.GetFldValue<int>("FldId", i, false);
                listFld.IsReturnText = tbStdFld.GetFldValue<int>("IsReturn", i, false) != 0;
                listFld.OrdType = (CESEnum_OrdType)tbStdFld.GetFldValue<int>("OrdType", i, false);
                listFld.IsGrp = tbStdFld.GetFldValue<int>("GrpInList", i, false) != 0;
                listFld.Hidden = tbStdFld.GetFldValue<int>("HiddenInList", i, false) != 0;
                listFld.DispName = tbStdFld.GetFldValue<string>("DispName", i, false);
                listFld.TreeId = tbStdFld.GetFldValue<int>("TreeId", i, false);
                // With TreeId 0 the TreeFldId is forced to 0, whatever is stored.
                listFld.TreeFldId =  listFld.TreeId==0?0:tbStdFld.GetFldValue<int>("TreeFldId", i, false);
                listFld.DispTotal = tbStdFld.GetFldValue<int>("DispTotal", i, false) != 0;
                listFld.FldName = tbStdFld.GetFldValue<string>("FldName", i, false);
                listFld.BaseType = tbStdFld.GetFldValue<int>("BaseType", i, false);
                listFld.RealName = tbStdFld.GetFldValue<string>("RealName", i, false);
                listFld.TreeName = tbStdFld.GetFldValue<string>("TreeName", i, false);
                // One column with a nonzero TreeId is enough to keep a GrpOther grouping below.
                if (listFld.TreeId != 0)
                {
                    hasTree = true;
                }

                x.AddListFld(listFld);
            }
        }

        // Only GrpOther is changed, and only when no column uses a tree; any other group type is
        // kept as read.
        if (!hasTree)//没有一个属性用到了树
        {
            if (x.GrpType == CESEnum_ListGrpType.GrpOther)
            {//这样设定，是因为考虑到将来，有的时候，树只用于分组，数据也进入树中
                x.GrpType = CESEnum_ListGrpType.GrpNone;
            }
        }
        return x;
    }

    /// <summary>
    /// Writes x into row 0 of the main table and of ES_StdList, and into rows 0..CountListFld-1 of
    /// ES_StdFld. ClearValues runs first, so any values loaded earlier in this set are discarded;
    /// callers rely on this before Add, Update and CheckUnique.
    /// </summary>
    private void SetBO_1_(ESStdList x)
    {
        ClearValues();

        int rowIndex = 0;
        // Id_0 is passed as the third argument, the value GetBO_1_ copied from the loaded row; for
        // a new list it is whatever the object holds.
        MainTable.SetFldValue("StdId", x.Id, (object)x.Id_0, rowIndex);
        MainTable.SetFldValue("StdName", x.Name, x.Name_0);
        MainTable.SetFldValue("StdType", x.StdType, (object)x.StdType, rowIndex);
        // Boolean properties are stored as 1 or 0.
        MainTable.SetFldValue("BuiltIn", x.BuiltIn ? 1 : 0, rowIndex);
        MainTable.SetFldValue("BuiltInId", x.BuiltInId, rowIndex);
        MainTable.SetFldValue("DsType", x.Ds.DsType, rowIndex);
        MainTable.SetFldValue("DtId", x.Ds.DtId, rowIndex);
        MainTable.SetFldValue("Filter", x.Ds.DtFilter, rowIndex);
        MainTable.SetFldValue("Expr", x.ExpSpec, rowIndex);
        MainTable.SetFldValue("CreUId", x.CreUid, rowIndex);
        MainTable.SetFldValue("CreUName", x.CreUName, rowIndex);
        MainTable.SetFldValue("CreTime", x.CreTime, rowIndex);
        MainTable.SetFldValue("UpdUId", x.UpdUid, rowIndex);
        MainTable.SetFldValue("UpdUName", x.UpdUName, rowIndex);
        MainTable.SetFldValue("UpdTime", x.UpdTime, rowIndex);
        MainTable.SetFldValue("OtherCanUpd", x.OtherCanDesign?1:0, rowIndex);
        MainTable.SetFldValue("GrpExpr", x.GrpSpec, rowIndex);
        MainTable.SetFldValue("UseIsNull", x.Ds.UseIsNull?1:0, rowIndex);
        MainTable.SetFldValue("ClassId", x.ClassId, rowIndex);

        BOTable dtStdList = this.SubTable("ES_StdList");
        dtStdList.SetFldValue("StdId", x.Id, (object)x.Id_0, rowIndex); 
        // GrpType and QryType are passed as enum values, not converted to int like the flags.
        dtStdList.SetFldValue("HasGrp", x.GrpType, rowIndex); 
        dtStdList.SetFldValue("IsDistinct", x.Distinct?1:0 , rowIndex); 
        dtStdList.SetFldValue("ShowByFilter", x.ShowByFilter?1:0, rowIndex); 
        dtStdList.SetFldValue("NoPage", x.NoPage?1:0, rowIndex); 
        dtStdList.SetFldValue("RepeatSel", x.RepeatSel?1:0, rowIndex); 
        dtStdList.SetFldValue("PageSize", x.PageSize, rowIndex); 
        dtStdList.SetFldValue("QryType", x.QryType, rowIndex); 
        dtStdList.SetFldValue("ThumbShowInGrid", x.ThumbShowInGrid?1 : 0, rowIndex); 
        dtStdList.SetFldValue("MouseEnterShowPic", x.MouseEnterShowPic?1 : 0, rowIndex); 

        BOTable dt = this.SubTable("ES_StdFld");
        int i = 0;
        CESType_ListFld listFld = null;
        // Example: a list with three columns fills rows 0, 1 and 2 with Num 1, 2 and 3, each with
        // StdId = x.Id.
        for(i=0;i<x.CountListFld;i++){
            listFld = x.ListFld(i);
            dt.SetFldValue("FldId", listFld.FldId, i); 
            dt.SetFldValue("StdId", x.Id, i);
            dt.SetFldValue("Op", CESEnum_StdFldOp.sfList, i); 
            dt.SetFldValue("IsReturn", listFld.IsReturnText?1:0, i); 
            dt.SetFldValue("OrdType", listFld.OrdType, i); 
            dt.SetFldValue("GrpInList", listFld.IsGrp?1:0, i); 
            dt.SetFldValue("HiddenInList", listFld.Hidden?1:0, i); 
            dt.SetFldValue("DispName", listFld.DispName, i); 
            dt.SetFldValue("Num", i+1, i); 
            dt.SetFldValue("TreeId", listFld.TreeId, i);
            dt.SetFldValue("TreeFldId", listFld.TreeFldId, i);
            dt.SetFldValue("DispTotal", listFld.DispTotal?1:0, i); 
        }
    }

    /// <summary>
    /// Used only for ClearInvalidSemantic after Update and RefreshSpec; it must share this set's
    /// transaction, which Connect and JoinTrans arrange.
    /// </summary>
    Pub_Class gpClass = new Pub_Class();
    /// <summary>
    /// Records which tables, fields, RTs and RTFs a list refers to, under eRefInFillStd for the
    /// list itself and eRefInStdFilter for report-field filters.
    /// </summary>
    ESRelationManager RelationManager = new ESRelationManager();
    /// <summary>
    /// One XmlDocument per repository, reloaded by each GenerateXmlFilter call, so its content is
    /// shared between calls on the same instance.
    /// </summary>
    System.Xml.XmlDocument m_xmldoc = new System.Xml.XmlDocument();

    /// <summary>
    /// Init_ must run before any field can be read or written.
    /// </summary>
    public ESStdListRepo()
    {
        Init_();
    }
    
    /// <summary>
    /// After the base connection exists, both helpers join m_oDba, so their writes fall into the
    /// same transaction as this set's.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB, localDbKey);
        gpClass.JoinTrans(this.m_oDba);
        RelationManager.JoinTrans(this.m_oDba);
    }
    /// <summary>
    /// Same join as in Connect, for a caller that already owns an accessor and transaction.
    /// </summary>
    public void JoinTrans(ObraVan.IDBAccessor dba)
    {
        base.JoinTrans(dba);
        gpClass.JoinTrans(this.m_oDba);
        RelationManager.JoinTrans(this.m_oDba);
    }

    /// <summary>
    /// Here the helpers join the given operator x itself rather than this set's m_oDba.
    /// </summary>
    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        gpClass.JoinTrans(x);
        RelationManager.JoinTrans(x);
    }
    
    /// <summary>
    /// Saves a new list. The spec is refreshed and a new id taken before the transaction starts;
    /// the row insert and the relation save then share one transaction. It returns false with the
    /// error set on any failure, and true only when the commit succeeds.
    /// </summary>
    public bool Add(ref ESStdList x){
        bool bTransStarted = false;
        try
        {
            x.RefreshMissingSpecFlds(m_oConnState, "", "");//这个必须在SpecExpr的加码之前执行
            // One id is drawn from the StdId counter and written into x before SetBO_1_ copies it
            // into the rows, so x.Id is changed even if the save later fails.
            int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId, 1);
            x.Id = id;
            x.RefreshDesigner_(m_oConnState);
            SetBO_1_(x);
            BeginTrans(ref bTransStarted);
            // Any early return leaves the transaction uncommitted; the finally block passes the
            // flag to EndTrans.
            if (!Add(false, "", true))
            {
                return false;
            }
            // The relation lists in x.gvw, filled during the spec refresh, are saved under
            // eRefInFillStd with the new id as text.
            if (!this.RelationManager.Save(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(), x.gvw.RelaRtts, x.gvw.RelaRtfs, x.gvw.RelaDataTables, x.gvw.RelaDataFields))
            {
                SetErr(this.RelationManager.ErrInfo);
                return false;
            }
            // UpdateKeysBackUp and the log entry both depend on the commit result, so a failed
            // commit changes neither.
            bool b = CommitTrans(ref bTransStarted);
            if (b)
            {
                x.UpdateKeysBackUp();
            }

            if (b)
            {
                LogAction((int)dd.add_logFunc, GetErrMsg((int)dd.add_logDesc, x.Name));
            }

            return b;
        }
        catch (Exception E)
        {
            // Any exception is reported with the add_error code and the list name, and the method
            // returns false.
            SetErr((int)dd.add_error, CESEnum_ErrType.Customed, E.Message, x.Name);
            return false;
        }
        finally
        {
            EndTrans(bTransStarted);
        }
    }

    /// <summary>
    /// Builds a simple query rule from the list and returns the spec text that GetSpec_ produces.
    /// OutRela receives the rule's relations, and the rule's four relation lists are then appended
    /// to OutRela's lists.
    /// </summary>
    string dPrepareFillMannerAndGetFilter(ESStdList oStdList, ref ESType_RuleRelation OutRela, bool bDistinct = false,                    //是否按照Distinct方式刷新
        string sRtId = "", string sFkRelaFilter = "", string dbkey = "", string gUserRtId = "")
    {
        cRuleQry r = new cRuleQry();
        if (!string.IsNullOrEmpty(sRtId))
        {
            r.RtId = sRtId;
        }

        r.RuleName = oStdList.Name ;
        r.RuleType = Enum_RuleType.eRuleQrySimple;
        r.FilterCond = oStdList.Ds.DtFilter;
        if (!string.IsNullOrEmpty(sFkRelaFilter))
        {
            if (!String.IsNullOrEmpty(r.FilterCond))
            {
                // Example: DtFilter "A>1" and sFkRelaFilter "B=2" give "A>1", then a space, the
                // text of message 6306 and a space, then "(B=2)"; an empty DtFilter gives just
                // "(B=2)".
                r.FilterCond += " " + GetErrMsg(6306) + " ";
            }
            r.FilterCond += "(" + sFkRelaFilter + ")";
        }

        //这里通过指定表名借助SQL语言才能引用表名是中文的表。
        r.Dts = oStdList.Ds.DtName;
        r.UseIsNull = oStdList.Ds.UseIsNull;
        // The rule is distinct when either the caller asks for it or the list itself is marked
        // Distinct.
        r.IsDistinct = bDistinct || oStdList.Distinct;

        r.FillManner.Clear();
        CESType_ListFld lf = null;
        for (int i = 0; i < oStdList.CountListFld; i++)
        {
            lf = oStdList.ListFld(i);
            // In the distinct mode that the caller requests, only grouping columns become fill
            // items. Example: four columns of which two have IsGrp give two items, which still
            // carry their original indices as the position argument.
            if (bDistinct && !lf.IsGrp)
            {
                continue;
            }
            // Each item names its column as DtName.FldName and is passed as a string base type,
            // whatever the column's own type.
            r.FillManner.Add(lf.FldId, lf.DispName, oStdList.Ds.DtName + "." + lf.FldName, Enum_RuleFillOp.esFillOpSetVal,
                lf.OrdType, i, false, CESEnum_BaseType.esBaseTypeString, 0);
        }

        string sRet = r.GetSpec_(m_oConnState, dbkey, gUserRtId);
        OutRela = r.Rela;
        Pubfunc.f_appItemToList(r.Rela.RelaDataTables, ref OutRela.RelaDataTables);
        Pubfunc.f_appItemToList(r.Rela.RelaDataFields, ref OutRela.RelaDataFields);
        Pubfunc.f_appItemToList(r.Rela.RelaRtts, ref OutRela.RelaRtts);
        Pubfunc.f_appItemToList(r.Rela.RelaRtfs, ref OutRela.RelaRtfs);

        return sRet;
    }

    /// <summary>
    /// 更新操作，参数BOSetBase类函数。
    /// </summary>
    /// <returns></returns>
    public bool Update(ref ESStdList x)
    {
        // Saves changes to an existing list. The spec is refreshed and written, the report-field
        // filters are rebuilt only if the spec text changed, and then the relations are saved and
        // invalid semantics cleared, all in one transaction. It returns false with the error set
        // on the first failure.
        bool bTransStarted = false;
        try
        {
            // oldSpec keeps the text from before RefreshMissingSpecFlds, so the comparison after
            // the row update shows whether the stored spec changed.
            string oldSpec = x.ExpSpec;            //原始的
            x.RefreshMissingSpecFlds(m_oConnState, "", "");//这个必须在SpecExpr的加码之前执行
            x.RefreshDesigner_(m_oConnState);
            SetBO_1_(x);
            BeginTrans(ref bTransStarted);
            if (!Update(false, ""))
            {
                return false;
            }
            // The RTF filter rows depend on the list spec, so they are parsed again only when the
            // spec text changed.
            if (x.ExpSpec != oldSpec)
            {
                if (!RefreshFilterOnRtf(x))
                {
                    return false;
                }
                // RefreshFilterOnRtf leaves ExpSpec, GrpSpec and gvw set from the last filter row
                // it processed; this rerun with an empty rt id and filter rebuilds them for the
                // list itself before the relation save below.
                x.RefreshMissingSpecFlds(m_oConnState, "", "");
            }
            //先删除此列表里特有定义所涉及的RT和RTF的关联。
            if (!this.RelationManager.Save(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(), x.gvw.RelaRtts, x.gvw.RelaRtfs, x.gvw.RelaDataTables, x.gvw.RelaDataFields))
            {
                SetErr(this.RelationManager.ErrInfo);
                return false;
            }
            // ClearInvalidSemantic runs under the same eRefInFillStd type and id as the relation
            // save, inside the same transaction.
            if (!this.gpClass.ClearInvalidSemantic(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
            {
                SetErr(this.gpClass.ErrInfo);
                return false;
            }
            bool b = CommitTrans(ref bTransStarted);
            if (b)
            {
                x.UpdateKeysBackUp();
            }

            if (b)
            {
                LogAction((int)dd.upd_logFunc, GetErrMsg((int)dd.upd_logDesc, x.Name));
            }
            return b;
        }
        catch (Exception E)
        {
            // Exceptions are reported with the upd_error code and the list name.
            SetErr((int)dd.upd_error, CESEnum_ErrType.Customed, E.Message, x.Name);
            return false;
        }
        finally
        {
            EndTrans(bTransStarted);
        }
    }

    /// <summary>
    /// 刷新Filter表里RTF.Filter对应的语义。
    /// </summary>
    /// <returns></returns>
    internal bool RefreshFilterOnRtf(ESStdList x, string sRtIds = "", string sOldTableName = "", string sOldFields = "")
    {
        try
        {
            // Loads the ES_RTF_STD rows of this list, optionally narrowed to the comma-separated
            // RTF ids. Example: "4,9" sets RtfId in (4) and then adds 9 to that filter. A
            // non-numeric id makes int.Parse throw, which the catch turns into false. The method
            // opens no transaction of its own.
            BOTable dtFilter = SubTable("ES_RTF_STD");
            dtFilter.ClearValuesAndFilter();
            dtFilter.SetFilter("StdId", x.Id);
            if (!string.IsNullOrEmpty(sRtIds))
            {
                string[] arr = sRtIds.Split(',');
                dtFilter.SetFilter("RtfId", int.Parse(arr[0]), "in");
                for (int i = 1; i < arr.Length; i++)
                {
                    dtFilter.AddValue2Filter("RtfId", int.Parse(arr[i]));
                }
            }
            if (!dtFilter.GetList(false))
            {
                SetErr(dtFilter.ErrInfo);
                return false;
            }
            // The relation manager is joined again so the per-filter saves below use this set's
            // accessor.
            this.RelationManager.JoinTrans(m_oDba);
            string sSpec = "";
            string sFilter = "";
            string sSpecListGrp = "";
            string rt_id = "";
            int rtf_id = 0;
            // DtName is reset before every row and once more after the loop, so a change made
            // while one row is processed does not carry into the next row or out of the method.
            string sOldDtName = x.Ds.DtName;
            for (int i = 0; i < dtFilter.RecordNum; i++)
            {
                x.Ds.DtName = sOldDtName;
                rt_id = dtFilter.GetFldText("RtId", i);
                sFilter = dtFilter.GetFldText("Filter", i);
                rtf_id = dtFilter.GetFldValue<int>("RtfId", i,false);
                // An empty filter clears both stored specs of that row; no relation save is made
                // for it.
                if (string.IsNullOrEmpty(sFilter))
                {
                    sSpec = "";
                    sSpecListGrp = "";
                }
                else
                {
                    // After a table or field rename, the names in the filter text are replaced and
                    // the new text is stored, so it is saved with the specs.
                    if (!string.IsNullOrEmpty(sOldTableName) || !string.IsNullOrEmpty(sOldFields))
                    {
                        sFilter = RulePubFunc.ReplaceNameInExpr(sFilter, sOldTableName, sOldFields);
                        dtFilter.SetFldValue("Filter", sFilter, i);
                    }
                    // RefreshMissingSpecFlds is given the row's rt id and filter, and the row's
                    // specs are then read back from x.ExpSpec and x.GrpSpec; x keeps the last
                    // row's values after the loop.
                    x.RefreshMissingSpecFlds(m_oConnState, rt_id, sFilter, sOldTableName, sOldFields);
                    sSpec = x.ExpSpec;
                    sSpecListGrp = x.GrpSpec;
                    // The filter's relations are saved under eRefInStdFilter, keyed by the list id
                    // together with the RTF id.
                    this.RelationManager.Save(Enum_DataRef_RefType.eRefInStdFilter, x.Id.ToString(), x.gvw.RelaRtts, x.gvw.RelaRtfs, x.gvw.RelaDataTables, x.gvw.RelaDataFields, rtf_id.ToString());
                }
                dtFilter.SetFldValue("FilterSpec", sSpec, i);
                dtFilter.SetFldValue("FilterSpecListGrp", sSpecListGrp, i);
            }
            x.Ds.DtName = sOldDtName;
            // Only the FilterSpec, FilterSpecListGrp and Filter columns are written back.
            if (!dtFilter.Update2DB(-1, "", "FilterSpec,FilterSpecListGrp,Filter"))
            {
                SetErr( dtFilter.ErrInfo);
                return false;
            }
            return true;
        }
        catch (Exception exp)
        {
            SetErr("Error in StdList.RefreshFilterOnRtf: " + exp.Message);
            return false;
        }
    }
                
    /// <summary>
    /// Deletes the list with this id; the sub-table rows go through the cascading keys declared in
    /// Init_. Empty relation lists are then saved under both reference types for the id, in the
    /// same transaction as the delete.
    /// </summary>
    public bool Delete(int id){
        bool bTransStarted = false;
        try
        {
            ClearFilter();
            // ClearFilter first removes filters left by earlier calls, so that only this id is
            // targeted.
            MainTable.SetFilter("StdId", id);
            BeginTrans(ref bTransStarted);
            if (!Delete(true, false, true))
            {
                return false;
            }
            if (!this.RelationManager.Save(Enum_DataRef_RefType.eRefInFillStd, id.ToString(), "", "", "", ""))
            {
                SetErr(this.RelationManager.ErrInfo);
                return false;
            }
            if (!this.RelationManager.Save(Enum_DataRef_RefType.eRefInStdFilter, id.ToString(), "", "", "", ""))
            {
                SetErr(this.RelationManager.ErrInfo);
                return false;
            }
            bool b = CommitTrans(ref bTransStarted);
            if (b)
            {
                // The list name is not loaded here, so an empty string is passed for the log text.
                LogAction((int)dd.del_logFunc, GetErrMsg((int)dd.del_logDesc, ""));
            }
            // The commit result is returned, and the delete log entry is written only on a
            // successful commit.
            return b;
        }
        catch (Exception E)
        {
            // Exceptions are reported with the del_error code; no name is available.
            SetErr((int)dd.del_error, CESEnum_ErrType.Customed, E.Message);
            return false;
        }
        finally
        {
            EndTrans(bTransStarted);
        }
    }

    /// <summary>
    /// 根据ID获取一个CESStdList。
    /// 
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public ESStdList GetOne(int id) 
    {
        ESStdList rc = null;
        // Values and filters from earlier calls are cleared first; both a failed read and a
        // missing row give null.
        ClearValuesAndFilter();
        MainTable.SetFilter("StdId", id);
        if (!GetOne(false, "", "", true, false))
        {
            return null;
        }
        if (MainTable.RecordNum == 0)
        {
            return null;
        }
        rc = GetBO_1_(0);
        return rc;
    }
    /// <summary>
    /// 根据名称获取CESStdList
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public ESStdList GetOne(string name)
    {
        ClearValuesAndFilter();
        // The filter uses StdName alone, while uniqueness covers StdName with StdType, so several
        // rows may match; only row 0 is converted.
        MainTable.SetFilter("StdName", name);
        if (!GetOne(false, "", "", true, false))
        {
            return null;
        }
        if (MainTable.RecordNum == 0)
        {
            return null;
        }
        ESStdList rc = GetBO_1_(0);
        return rc;
    }
  
    /// <summary>
    /// 根据给的参数,返回数据集
    /// </summary>
    /// <param name="x">要执行的CESStdList</param>
    /// <param name="totalRowCount">满足条件的总行数</param>
    /// <param name="grpCond">分组条件</param>
    /// <param name="dataFilter">对标准查询提供的数据级筛选语句。</param>
    /// <param name="keyword">在类似搜索框中输入的关键字。搜索范围来自标准查询中标记有“纳入模糊查询范围”的字段</param>
    /// <param name="pageSize">每页的大小</param>
    /// <param name="pageNo">页号</param>
    /// <param name="sortFld">用于返回操作的排序字段</param>
    /// <param name="ordType">用于返回操作的排序方法</param>
    /// <returns>返回数据集对象</returns>
    public  IESRecordset Execute(ESStdList x, ref int totalRowCount, int pageSize =0, int pageNo =1, CESType_DataFilterCond grpCond = null, 
        CESType_DataFilterCond dataFilter = null, string keyword = "", string sortFld = "", CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone, 
        string rtId = "", string kk = "", string localDbKey = "")
    {
        try
        {
            // The filters from grpCond, dataFilter and the keyword are joined in that order with "
            // and ". Example: "(A=1)", "(B=2)" and "(C like ...)" give "(A=1) and (B=2) and (C
            // like ...)". An empty part is skipped without leaving a stray "and".
            string sFilter = "";
            if (grpCond != null)
            {
                sFilter = GenerateFilter(grpCond);
            }
            if (dataFilter != null)
            {
                string sFilter2 = GenerateFilter(dataFilter);
                if (!string.IsNullOrEmpty(sFilter2))
                {
                    if (!string.IsNullOrEmpty(sFilter))
                    {
                        sFilter += " and ";
                    }
                    sFilter += sFilter2;
                }
            }

            if (!string.IsNullOrEmpty(keyword))//根据关键字生成过滤条件
            {
                string sFilter3 = GenerateFilter(x,keyword);
                if (!string.IsNullOrEmpty(sFilter3))
                {
                    if (!string.IsNullOrEmpty(sFilter))
                    {
                        sFilter += " and ";
                    }
                    sFilter += sFilter3;
                }
            }

            string sOrderBy = "";
            // An explicit sort field is put in square brackets and gets " desc " only for
            // eOrderByDesc; any other ordType leaves the default order.
            if (!string.IsNullOrEmpty(sortFld))
            {
                sOrderBy = SqlHelper.AddSquareBrackets(sortFld);
                if (ordType == CESEnum_OrdType.eOrderByDesc)
                {
                    sOrderBy += " desc ";
                }
            }
            else if (x.ExpSpec.ToLower().Contains(" distinct ") && pageSize != 0 && !x.ExpSpec.ToLower().Contains(" order by "))
            {
                // With no sort field, a distinct spec without its own order by, and paging on, the
                // order comes from the first bracketed name after the first " as ". Example:
                // "select distinct a as [Name], b as [Code] ..." lowercases to " as [name], ...",
                // and sOrderBy becomes "[name]".
                int ind = x.ExpSpec.ToLower().IndexOf(" as ", 0, x.ExpSpec.Length);
                string strFldName = x.ExpSpec.ToLower().Substring(ind, x.ExpSpec.Length - ind);
                int indfirst = strFldName.IndexOf('[');
                int indLast = strFldName.IndexOf(']');
                sOrderBy = strFldName.Substring(indfirst, indLast - indfirst + 1);
            }
            IESRecordset rs = null;
            cRuleAgent oRuleAgent = new cRuleAgent();
            // The agent connects with this set's connection state and the given local database
            // key; its error text is copied to this set when it returns no recordset.
            oRuleAgent.Connect(m_oConnState, "", localDbKey);
            rs = oRuleAgent.ApplySimple(x.ExpSpec, ref totalRowCount, pageSize, pageNo, sFilter, sOrderBy, rtId, kk, true);
            if (rs == null)
            {
                base.SetErr(oRuleAgent.ErrInfo);
                return null;
            }
            //解密敏感字段数据
            if (x.Ds.DsType == 1)
            {
                rs = DBHelper.DataDecryptSM4_rs(rs);
            }
            return rs;
        }
        catch (Exception exp)
        {
            this.SetErr("Error in StdList.Execute: " + exp.Message);
            return null;
        }
    }

    /// <summary>
    /// 2016-8-4 这个函数对关键字进行了特殊的处理，以实现如下功能：如果关键字为 毛利 则生成 where [fld1] like '毛利%' and [fld2] like '毛利%'。
    /// 支持at或like关键字，缺省为like关键字，只有当表达式以at(或=）或者like开头时，才会在生成的语句里换。支持%!。通配符，如果符合这些条件，则按照like处理。
    /// 如果数据项数据类型为数值型，并且关键字是数值，则采用=判断
    /// </summary>
    /// <returns></returns>
    string GenerateFilter(ESStdList x, string sKeyWord)
    {
        // Turns a search-box keyword into a filter over the list's searchable columns. A leading
        // "=" switches from like matching to equality. Otherwise surrounding % signs are removed,
        // since GenerateKeywordFilter adds its own.
        if (string.IsNullOrEmpty(sKeyWord))
        {
            return "";
        }
        string sFilter = "";
        string stmpKeyWord = sKeyWord;
        bool bLikeMode = true;
        if (stmpKeyWord.StartsWith("="))
        {
            bLikeMode = false;
            stmpKeyWord = stmpKeyWord.Substring(1);
        }
        if(bLikeMode)
        {
            stmpKeyWord = stmpKeyWord.Trim('%');
        }

        bool bHasDq = false;
        // A keyword wrapped in double quotes is kept whole even if it contains spaces. Example:
        // "\"red car\"" becomes the single pattern "%red car%".
        if(stmpKeyWord.StartsWith("\"")&&stmpKeyWord.EndsWith("\""))
        {
            bHasDq = true;
            stmpKeyWord = stmpKeyWord.Trim('"');
        }


        //如果不是从然语言语局统一查询查询来的，那么搜索可能有点不准，修改一下吧。
        stmpKeyWord = stmpKeyWord.Trim();
        if (string.IsNullOrEmpty(stmpKeyWord))
        {
            return "";
        }
        // Split(' ') yields empty entries for repeated spaces; those entries are skipped in the
        // loop below.
        string[] kkArr = stmpKeyWord.Split(' ');//如果关键字里有空格，说明来自智能查询，需要进行灵活处理，如果没有空格，则还是按照原来方式处理
        if (bHasDq || kkArr.Length == 1)//整个关键字完整，中间没空格,如果用了双引号，也认为是语音检索的结果。即检索Title，又检索ParaInTitle原始字段
        {
            if (bLikeMode)
            {
                stmpKeyWord = "%" + stmpKeyWord + "%";
            }
            else
            {
                stmpKeyWord = "=" + stmpKeyWord;
            }
            sFilter = GenerateKeywordFilter(x,stmpKeyWord);
        }
        else
        {//如果是从语音查询传来的，空格，表示and的关系。目前阶段是必须全出现
            // Example: "red car" in like mode gives one filter for "%red%" and one for "%car%",
            // joined with " and " so that every word must match somewhere; in "=" mode the parts
            // are joined with " or ". The whole result is wrapped in parentheses.
            for (int j = 0; j < kkArr.Length; j++)
            {
                string stmpKeyWord2 = kkArr[j].Trim();
                if (string.IsNullOrEmpty(stmpKeyWord2))
                {
                    continue;
                }
                if (bLikeMode)
                {
                    stmpKeyWord2 = "%" + stmpKeyWord2 + "%";
                }
                else
                {
                    stmpKeyWord2 = "=" + stmpKeyWord2;
                }

                if (bLikeMode)
                {
                    Pubfunc.f_appItemToList(GenerateKeywordFilter(x,stmpKeyWord2), ref sFilter, " and ");
                }
                else
                {
                    Pubfunc.f_appItemToList(GenerateKeywordFilter(x, stmpKeyWord2), ref sFilter, " or ");
                }
            }
            if (!string.IsNullOrEmpty(sFilter))
            {
                sFilter = "(" + sFilter + ")";
            }
        }
        return sFilter;
    }

    string GenerateKeywordFilter(ESStdList x, string sKeyWord)
    {
        // Builds an OR over the list's columns for one keyword; it returns "" when the keyword is
        // empty or no column qualifies. The leading "=" is read the same way as in GenerateFilter.
        if (string.IsNullOrEmpty(sKeyWord))
        {
            return "";
        }
        bool bLikeMode = true;
        if (sKeyWord.StartsWith("="))
        {
            bLikeMode = false;
            sKeyWord = sKeyWord.Substring(1);
        }
        // A leading backslash before "=" or before another backslash is dropped, so "\=x" is
        // searched as the text "=x" in like mode instead of switching to equality.
        if (sKeyWord.StartsWith("\\=") || sKeyWord.StartsWith("\\\\"))//专为VGMAP三状态查询特别设计的
        {
            sKeyWord = sKeyWord.Substring(1);
        }
        string stmpKeyWord = sKeyWord;

        // The %-trimmed copy is used only to test for a date or number and as the date or number
        // parameter; string columns get sKeyWord with its % signs kept as a like pattern.
        if (bLikeMode)
        {
            stmpKeyWord = stmpKeyWord.Trim('%');
        }
        bool bIsDate = Pubfunc.IsDate(stmpKeyWord);
        bool bIsNum = Pubfunc.IsNumeric(stmpKeyWord);

        string tmpStr = "";
        CESType_ListFld lf = null;
        CESEnum_BaseType cft;

        cESParams aParams = new cESParams();        //全部参数。
        // Every column is qualified by the bracketed data-table name, for example [T].[Qty] for
        // RealName Qty in table T.
        string sFldSpec = SqlHelper.AddSquareBrackets(x.Ds.DtName);                        //字段标识。
        string sFldName = "";
        lf = null;
        int iColIndex = 0;//用于作为参数。
        string sParamName1 = "";
        //仅仅搜索ListFld。如果这样，对于分组也是成立的。
        for (int i = 0; i < x.CountListFld; i++)
        {
            lf = x.ListFld(i);

            cft = (CESEnum_BaseType)lf.BaseType;
            // Hidden columns, link columns and picture columns are never searched.
            if (lf.Hidden || cft == CESEnum_BaseType.esBaseTypeLink || cft == CESEnum_BaseType.esBaseTypePic)
            {
                continue;
            }

            // Date and numeric columns are searched only when the keyword parses as a date or a
            // number; otherwise they are skipped and get no parameter.
            if (cft == CESEnum_BaseType.esBaseTypeDate && !bIsDate)
            {
                continue;
            }
            if (cft == CESEnum_BaseType.esBaseTypeNum && !bIsNum)
            {
                continue;
            }
            // Parameter names count only the included columns, starting at 1: <@COND_1>,
            // <@COND_2>, and so on.
            iColIndex++;
            sParamName1 = string.Format("<@COND_{0}>", iColIndex);
            lf = x.ListFld(i);
            sFldName = sFldSpec + "." + SqlHelper.AddSquareBrackets(lf.RealName);
            if (!string.IsNullOrEmpty(tmpStr))
            {
                tmpStr += " or ";
            }
            if (cft == CESEnum_BaseType.esBaseTypeDate && bIsDate !=false)
            {
                tmpStr += string.Format("{0} = {1}", sFldName, sParamName1);
                DBHelper.SetCol(ref aParams, sParamName1, stmpKeyWord, ObraVan.ESDataTypes.eDateTime);
            }
            else if (cft == CESEnum_BaseType.esBaseTypeNum && bIsNum != false)
            {
                tmpStr += string.Format("{0} = {1}", sFldName, sParamName1);
                DBHelper.SetCol(ref aParams, sParamName1, stmpKeyWord, ObraVan.ESDataTypes.eDouble);
            }
            else
            {
                // Example: keyword "%12%" over a string column Name and a numeric column Qty gives
                // "[T].[Name] like <@COND_1> or [T].[Qty] = <@COND_2>", with "%12%" as a string
                // parameter and "12" as a double parameter.
                tmpStr += string.Format("{0} {1} {2}", sFldName, bLikeMode == true ? "like" : "=", sParamName1);
                DBHelper.SetCol(ref aParams, sParamName1, sKeyWord, ObraVan.ESDataTypes.eString);
            }
        }
        if (!string.IsNullOrEmpty(tmpStr))
        {
            // MakeSql puts the collected parameter values into the text in the form of the
            // connection's DBMS type; the result is wrapped in parentheses.
            tmpStr = "(" + SqlHelper.MakeSql(tmpStr, aParams, this.m_oConnState.dbmsType) + ")";
        }

        return tmpStr;
    }

    string GenerateFilter(CESType_DataFilterCond b)
    {
        // The database's current date is fetched, so date conditions are computed against the
        // server date, not the local clock.
        DateTime tmNow = DateTime.Today;
        DateTime tmRightNow = System.DateTime.Now;
        DBHelper.GetSysDate(this.m_oDba, ref tmNow, ref tmRightNow);
        string sLogic = "";
        int i = 0;
        int cTotalCond = b.CondList.Count;
        cESParams oParams = new cESParams();
        string sFilter = "";
        string sFilterItem = "";
        foreach (CESType_DataFilterCondItem cond in b.CondList)
        {
            // An empty Logic is set to "and" on the caller's condition item itself, so the change
            // remains after the call.
            if (string.IsNullOrEmpty(cond.Logic))
            {
                cond.Logic = "and";
            }
            // The logic used inside one condition item is the opposite of the logic that links it
            // to the next item.
            sLogic = cond.Logic == "and" ? " or " : " and ";
            sFilterItem = SqlHelper.f_ESDataFilter2Sql(cond, ref oParams, sLogic, tmNow);
            sFilter += cond.LeftBracket;
            sFilter += sFilterItem;
            sFilter += cond.RightBracket;
            // Each item's Logic joins it to the following item, so the last item's Logic is not
            // used. Example: items X (and) and Y (or) give "X and Y", each inside its own
            // LeftBracket and RightBracket.
            if (i != cTotalCond - 1)
            {
                sFilter += " " + (cond.Logic == "" ? "and" : cond.Logic) + " ";
            }
            i++;
        }

        if (string.IsNullOrEmpty(sFilter))
        {
            return "";
        }
        // One parameter set collects the values of all items, so every item is formatted for the
        // DBMS in a single MakeSql call.
        sFilter = "(" + SqlHelper.MakeSql(sFilter, oParams, m_oConnState.dbmsType) + ")";
        return sFilter;
    }

    string GenerateXmlFilter(ESStdList x, string szXml)
    {
        if (string.IsNullOrEmpty(szXml))
        {
            return "";
        }

        // With no XmlResolver, external entities and DTD references are not fetched while the text
        // is loaded.
        m_xmldoc.XmlResolver = null;
        m_xmldoc.LoadXml(szXml);
        System.Xml.XmlElement docEle = m_xmldoc.DocumentElement;
        string logicOp = docEle.GetAttribute("op");
        string op = (logicOp == "and" ? " or " : " and "); //在字段数据内部的逻辑，和用户指定的相反

        cESParams aParams = new cESParams();
        string tmpStr = "";
        string sFilterItem = "";
        DateTime now = System.DateTime.Today;
        DateTime tmRightNow = System.DateTime.Now;
        DBHelper.GetSysDate(this.m_oDba, ref now, ref tmRightNow);
        // The foreach casts every child node to XmlElement, so the root is expected to hold only
        // element children; each child is turned into SQL by the list, with the inverted logic.
        foreach (System.Xml.XmlElement node in docEle.ChildNodes)
        {
            sFilterItem = x.f_SubNode_Esdf2Sql(node,ref aParams, op, now);

            if (!string.IsNullOrEmpty(tmpStr))
            {
                tmpStr += " " + logicOp + " "; //DataFilter中的每个子句之间的逻辑关系
            }
            tmpStr += sFilterItem;
        }

        tmpStr = "(" + SqlHelper.MakeSql(tmpStr, aParams, this.m_oConnState.dbmsType) + ")";
        return tmpStr;
    }
   
    /// <summary>
    /// 执行列表统计分组查询
    /// </summary>
    /// <param name="x">要执行的CESStdList</param>
    /// <param name="grpCond">用于执行分组查询的参数</param>
    /// <param name="orderBy">用于返回操作的排序字段</param>
    /// <returns>返回数据集对象</returns>
    public IESRecordset ExecuteGrp(ESStdList x, int pageSize = 0, int pageNo = 1, CESType_DataFilterCond grpCond = null, string orderBy = "", string rtId = "", string kk = "")
    {
        // Runs the group spec. Only grpCond is applied as a filter, and the local database key is
        // this set's own m_sLocalDbKey instead of a parameter.
        try
        {
            string sFilter = "";
            if (grpCond != null)
            {
                sFilter = GenerateFilter(grpCond);
            }

            IESRecordset rs = null;
            cRuleAgent oRuleAgent = new cRuleAgent();
            oRuleAgent.Connect(m_oConnState, "", m_sLocalDbKey);
            rs = oRuleAgent.ApplySimple(x.GrpSpec, pageSize, pageNo, sFilter, orderBy, rtId, kk,null,true);
            if (rs == null)
            {
                base.SetErr(oRuleAgent.ErrInfo);
                return null;
            }
            // Unlike Execute, decryption is applied without checking DsType.
            rs = DBHelper.DataDecryptSM4_rs(rs);
            return rs;
        }
        catch (Exception exp)
        {
            this.SetErr("Error in StdList.ExecuteGrp: " + exp.Message);
            return null;
        }
    }

    /// <summary>
    /// 检验名称和类型的组合不能重复
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool CheckUnique(ESStdList x, ref string msg)
    {
        // SetBO_1_ replaces whatever the set currently holds with x; the test then checks the
        // StdName,StdType key. msg is written only when the check fails.
        SetBO_1_(x);
        bool b = MainTable.CheckUnique();
        if (!b)
        {
            msg = MainTable.ErrDescription;
        }
        return b;
    }

    /// <summary>
    /// 重新生成SpecExpr和GroupExpr
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool RefreshSpec(ESStdList x, ObraVan.IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
    {
        // Regenerates the spec, optionally replacing a renamed table or renamed fields, and stores
        // only Filter, Expr and GrpExpr. Unlike Update, it saves no relations and does not touch
        // the sub tables.
        bool bTransStarted = false;
        try
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }
            // Only the main table is cleared; row 0 gets the id, passed as both new and old key
            // value, and the three texts to be written.
            x.RefreshMissingSpecFlds(m_oConnState, "", "", replaceDtName, replaceFldNames);
            MainTable.ClearValues();
            MainTable.SetFldValue("StdId", x.Id, (object)x.Id, 0);
            MainTable.SetFldValue("Filter", x.Ds.DtFilter, 0);
            MainTable.SetFldValue("Expr", x.ExpSpec, 0);
            MainTable.SetFldValue("GrpExpr", x.GrpSpec, 0);

            BeginTrans(ref bTransStarted);
            if (!MainTable.Update2DB(-1, "", "Filter,Expr,GrpExpr"))
            {
                // ThrowError leaves the try block; the catch then records the error, returns
                // false, and the finally block ends the transaction.
                ThrowError(MainTable.ErrInfo);
            }
            if (!this.gpClass.ClearInvalidSemantic(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
            {
                ThrowError(this.gpClass.ErrInfo);
            }
            return CommitTrans(ref bTransStarted);
        }
        catch (Exception exp)
        {
            SetErr("Error in StdList.RefreshSpec: " + exp.Message);
            return false;
        }
        finally 
        {
            EndTrans(bTransStarted);
        }
    }

    /// <summary>
    /// 返回指定类型下的所有CESStdList
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="withDetail"></param>
    /// <param name="isEdit"></param>
    /// <returns></returns>
    public ESStdLists GetAll(CESType_FilterDropdown filter, bool withDetail = false, bool isEdit = true)
    {
        // Loads the lists that pass the filter and converts each loaded row through GetBO_1_; it
        // returns null when a read fails or an exception is caught.
        try
        {
            ESStdLists rc = new ESStdLists();
            ESStdList stdList = null;
            //1、获取对应的标准查询
            ClearValuesAndFilter();
            if (filter.ClassId != 0)
            {//如果设置过滤类别
                // Example: ClassId 12 gives the pattern "%.12.%", which matches any Path that
                // contains ".12.".
                MainTable.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
            }
            if (!string.IsNullOrEmpty(filter.Ids))
            {//只返回指定ID的StdList
                // Ids is a comma-separated list of ids; a non-numeric entry makes int.Parse throw,
                // and the catch returns null.
                string[] arr = filter.Ids.Split(',');
                MainTable.SetFilter("StdId", int.Parse(arr[0]), "in");
                for (int i = 1; i < arr.Length; i++)
                {
                    MainTable.AddValue2Filter("StdId", int.Parse(arr[i]));
                }
            }
            // Outside edit mode every list that passes the class and id filters is returned.
            if (!isEdit)
            {
                if (!GetList(true, false, "", !withDetail))
                {
                    return null;
                }
            }
            else
            {
                // In edit mode the first read takes lists others may edit (OtherCanUpd 1). With a
                // designer id, a second read takes that designer's own lists with OtherCanUpd 0;
                // it keeps the class and id filters and passes true as its second argument, where
                // the first read passes false.
                MainTable.SetFilter("OtherCanUpd", 1);
                if (!GetList(true, false, "", !withDetail))
                {
                    return null;
                }
                if (filter.DesignerId != 0)
                {
                    MainTable.SetFilter("OtherCanUpd", 0);
                    MainTable.SetFilter("CreUId", filter.DesignerId);
                    if (!GetList(true, true, "", !withDetail))
                    {
                        return null;
                    }
                }
            }
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                //遍历
                stdList = GetBO_1_(i);//将数据行转换成标准查询
                // Each list is added under its name and its id.
                rc.Add(stdList.Name, stdList, stdList.Id);
            }
            return rc;
        }
        catch (Exception exp)
        {
            SetErr("Error in ESStdListRepo.GetAll: " + exp.Message);
            return null;
        }
    }    

    internal int  StdList_Import(System.Xml.XmlElement root,string name, ref ESStdList ret)
    {
        // The lookup uses the name parameter, while a new list takes its name from the XML Name
        // attribute. If a list with that name already exists, it is returned and nothing is
        // imported.
        ESStdList stdList = GetOne(name);
        if (stdList != null)
        {
            ret = stdList;
            return stdList.Id;                                        //如果不存在，则导入
        }
        stdList = new ESStdList();
        stdList.Name = Pubfunc.getNodeAttr(root, "Name", "");
        stdList.OtherCanDesign = Pubfunc.getNodeAttr(root,"otherCanDesign",0) == 1;
        stdList.BuiltIn = Pubfunc.getNodeAttr(root, "BuiltIn", 0) == 1;
        stdList.BuiltInId = Pubfunc.getNodeAttr(root, "BuiltInId", 0);
        stdList.Ds.DtName = Pubfunc.getNodeAttr(root, "DTName", "");
        stdList.Ds.DsType = Pubfunc.getNodeAttr(root, "dsType", 0);
        stdList.Ds.DtFilter = Pubfunc.getNodeAttr(root, "dtFilter", "");
        stdList.Ds.UseIsNull = Pubfunc.getNodeAttr(root, "useIsNull", 0) == 1;
        stdList.Distinct = Pubfunc.getNodeAttr(root, "Distinct", 0) == 1;
        stdList.GrpType = (CESEnum_ListGrpType)Pubfunc.getNodeAttr(root, "hasGrp", 0);
        stdList.ShowByFilter = Pubfunc.getNodeAttr(root, "showByFilter", 0) == 1;
        stdList.NoPage = Pubfunc.getNodeAttr(root, "NoPage", 0) == 1;
        stdList.RepeatSel = Pubfunc.getNodeAttr(root, "RepeatSel", 0) == 1;
        stdList.PageSize = Pubfunc.getNodeAttr(root, "PageSize", 0);
        stdList.QryType = (CESEnum_StdListQryType)Pubfunc.getNodeAttr(root, "QryType", 0);
        stdList.ThumbShowInGrid = Pubfunc.getNodeAttr(root, "ThumbShowInGrid", 0) == 1;
        stdList.MouseEnterShowPic = Pubfunc.getNodeAttr(root, "MouseEnterShowPic", 0) == 1;

        ESDBTableRepo oTableRepo = new ESDBTableRepo();
        oTableRepo.Connect(m_oDba);
        // The data table is looked up by the DTName attribute; a missing table raises an error
        // through ThrowError, which the caller has to catch (djj does).
        ESDBTable dt = oTableRepo.GetOne(stdList.Ds.DtName, true, false, false);
        if (dt == null)
        {
            ThrowError(oTableRepo.ErrInfo);
        }
        stdList.Ds.DtId = dt.Id;
        stdList.ClassFullName = Pubfunc.getNodeAttr(root, "classFullName", "");

        if (!string.IsNullOrEmpty(stdList.ClassFullName))
        {
            //nameSpace是否合法
            ESStdClassRepo stdClassRepo = new ESStdClassRepo();
            stdClassRepo.Connect(m_oConnState);
            // ClassId is set only when classFullName is not empty; otherwise it keeps the default
            // of a new object.
            stdList.ClassId = stdClassRepo.classpath_get_id_from_name(stdList.ClassFullName, CESEnum_StdType.stdList);
        }

        CESType_ListFld listFld = null;
        // A std element without a ListFlds child makes the loop below throw, which djj turns into
        // a 0 result.
        System.Xml.XmlElement xmlListFlds = (System.Xml.XmlElement)root.SelectSingleNode("ListFlds");
        string fldName = "";
        ESDBField fld = null;

        ESStdTreeRepo stdTreeRepo = new ESStdTreeRepo();
        stdTreeRepo.Connect(m_oConnState);
        foreach (System.Xml.XmlElement field in xmlListFlds.ChildNodes)
        {
            listFld = new CESType_ListFld();
            fldName = Pubfunc.getNodeAttr(field, "FldName", "");
            listFld.FldName = fldName;
            listFld.DispName = Pubfunc.getNodeAttr(field, "dispName", "");
            listFld.Hidden = Pubfunc.getNodeAttr(field, "Hidden", 0) == 1;
            listFld.IsGrp = Pubfunc.getNodeAttr(field, "isGrp", 0) == 1;
            listFld.IsReturnText = Pubfunc.getNodeAttr(field, "isReturnText", 0) == 1;
            listFld.OrdType = (CESEnum_OrdType)Pubfunc.getNodeAttr(field, "OrdType", 0);
            // Columns are matched to the data table's fields by name; a column whose field is not
            // found gets FldId 0 and is dropped below.
            fld = dt.Fields.Item(fldName);
            listFld.FldId = fld == null ? 0 : fld.Id;
            listFld.DispTotal = Pubfunc.getNodeAttr(field, "dispTotal", 0) == 1;

            //示范-树-字段属性方式
            listFld.TreeName = Pubfunc.getNodeAttr(field, "TreeName", "");
            if (!string.IsNullOrEmpty(listFld.TreeName))
            {
                // The tree definition is taken from the column element's last child; StdTreeImport
                // returns the id of the tree, which becomes TreeId.
                System.Xml.XmlElement xmlListTreeName = (System.Xml.XmlElement)field.LastChild;
                listFld.TreeId = stdTreeRepo.StdTreeImport(xmlListTreeName, listFld.TreeName);//导入并转换树实体，返回树表Id
                listFld.TreeFldId = Pubfunc.getNodeAttr(field, "TreeFldId", 0);//取树字段属性
            }

            // Only columns that matched a field are added, so the imported list may hold fewer
            // columns than the XML.
            if (listFld.FldId != 0)
            {
                stdList.AddListFld(listFld);
            }
        }

        // The regular Add path assigns the new id, saves relations and logs; a failure is raised
        // with ThrowError.
        if (!Add(ref stdList))
        {
            ThrowError(ErrInfo);
        }
        ret = stdList;
        return stdList.Id;
    }

    /// <summary>After a table or field rename: the filters of the report fields rtfIds (all when empty) that use the list are parsed again.</summary>
    internal bool dje(ESStdList x, string rtfIds, string replaceDtName, string replaceFldNames) => RefreshFilterOnRtf(x, rtfIds, replaceDtName, replaceFldNames);

    /// <summary>Imports a list (and the trees of its columns) from its std element (StdList_Import), returns its id; 0 with the error kept when it fails.</summary>
    internal int djj(XmlElement root, string name, ref ESStdList ret)
    {
        // If ErrNumber is already nonzero, a more specific error was set before the throw and is
        // kept; otherwise the exception itself is recorded. Either way the result is 0.
        try { return StdList_Import(root, name, ref ret); }
        catch (Exception ex) { if (ErrNumber == 0) SetErr(ex); return 0; }
    }

    /// <summary>The same import under the name the Word tables' import (ESDBTableWordRepo) calls it by (djj).</summary>
    internal int FromXml_Std(XmlElement root, string name, ref ESStdList ret) => djj(root, name, ref ret);
}
