/*
 * Loads and saves 2D barcode standards through the BOSet table framework. Init_ declares the main
 * table, the one-to-one ES_2dBarcode settings table, the one-to-many ES_2dBarcodePart table and
 * cascading foreign keys. Queries fill those tables and ReadBO turns their rows into
 * ESStd2dBarCode objects. Save runs the reverse path: WriteBO fills row 0 and the part rows, then
 * Add or Update runs inside a transaction. The entry points share MainTable's filters and values,
 * so each first clears the filters, the values or both, and Connect puts a rule and a reference
 * repository on the same connection.
 */
using System;
using ObraVan;

public class ESStd2dBarCodeRepo : BOSet {
  public ESStd2dBarCodeRepo()
    : base() {
    Init_();
  }

  /// <summary>
  /// Called from the constructor, so the table layout exists before any query or save. From Path
  /// on, the main-table fields pass true as the eighth argument where the earlier ones pass false.
  /// The barcode columns among them are declared again in ES_2dBarcode, the table WriteBO writes
  /// them to, while ReadBO reads them from the main table.
  /// </summary>
  protected override void Init_() {
    SetMainTable("ES_FillStd", "ES_v_Std2dBarcode", "", "", "", "");

    AddFldInMain("StdId", ObraVan.ESDataTypes.eit, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true,
      CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

    AddFldInMain("StdName", ObraVan.ESDataTypes.estring, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100,
      false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
    AddFldInMain("StdType", ObraVan.ESDataTypes.eit, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
      CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

    AddFldInMain("CreUId", ObraVan.ESDataTypes.eit, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
      CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
    AddFldInMain("CreUName", ObraVan.ESDataTypes.estring, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50,
      false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
    AddFldInMain("CreTime", ObraVan.ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
      false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
    AddFldInMain("UpdUId", ObraVan.ESDataTypes.eit, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
      CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
    AddFldInMain("UpdUName", ObraVan.ESDataTypes.estring, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50,
      false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
    AddFldInMain("UpdTime", ObraVan.ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "", 0,
      false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

    AddFldInMain("OtherCanUpd", ObraVan.ESDataTypes.eit, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
      CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

    AddFldInMain("ClassId", ObraVan.ESDataTypes.eit, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
      CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
    AddFldInMain("Path", ObraVan.ESDataTypes.estring, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("ClassFullName", ObraVan.ESDataTypes.estring, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("PartNum", ObraVan.ESDataTypes.eit, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("SplitChars", ObraVan.ESDataTypes.estring, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("CodeType", ObraVan.ESDataTypes.eit, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("PartsDesc", ObraVan.ESDataTypes.estring, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("LogoFileName", ObraVan.ESDataTypes.estring, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("LogoImgData", ObraVan.ESDataTypes.ebyte, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("PureBarcode", ObraVan.ESDataTypes.eit, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("TextStyle", ObraVan.ESDataTypes.estring, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("ErrorCorrectionLevel", ObraVan.ESDataTypes.eit, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("ProtectiveStrip", ObraVan.ESDataTypes.eit, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("WebUrl", ObraVan.ESDataTypes.estring, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("BuiltIn", ObraVan.ESDataTypes.eit, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
    AddFldInMain("BuiltInId", ObraVan.ESDataTypes.eit, "", "", 0,
      false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);

    // StdName plus StdType form the alternate key that CheckExists fills in and tests with
    // CheckUnique.
    MainTable.AddAk("StdName,StdType", 0);

    //分表
    AddSubTable("ES_2dBarcode", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "",
      "");
    // One row per standard, joined on StdId, holding the barcode settings WriteBO writes;
    // SplitChars is limited to 20 characters and PartsDesc, TextStyle and WebUrl to 500.
    AddFldInSub("ES_2dBarcode", "StdId", ObraVan.ESDataTypes.eit, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
      0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
    AddFldInSub("ES_2dBarcode", "PartNum", ObraVan.ESDataTypes.eit, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
      "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
    AddFldInSub("ES_2dBarcode", "SplitChars", ObraVan.ESDataTypes.estring, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
      "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
    AddFldInSub("ES_2dBarcode", "CodeType", ObraVan.ESDataTypes.eit, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
      0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
    AddFldInSub("ES_2dBarcode", "PartsDesc", ObraVan.ESDataTypes.estring,
      GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false,
      CESEnum_SysId.none, false, "", true, "", false, false, false);
    AddFldInSub("ES_2dBarcode", "LogoFileName", ObraVan.ESDataTypes.estring,
      GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false,
      CESEnum_SysId.none, false, "", true, "", false, false, false);
    AddFldInSub("ES_2dBarcode", "LogoImgData", ObraVan.ESDataTypes.ebyte, "", "", 0, false,
      CESEnum_SysId.none, false, "", true, "", false, false, false);
    AddFldInSub("ES_2dBarcode", "UpdTime", ObraVan.ESDataTypes.eDateTime,
      GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false,
      false);
    AddFldInSub("ES_2dBarcode", "PureBarcode", ObraVan.ESDataTypes.eit,
      GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false,
      false);
    AddFldInSub("ES_2dBarcode", "TextStyle", ObraVan.ESDataTypes.estring,
      GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false,
      CESEnum_SysId.none, false, "", true, "", false, false, false);

    AddFldInSub("ES_2dBarcode", "ErrorCorrectionLevel", ObraVan.ESDataTypes.eit,
      GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false,
      false);
    AddFldInSub("ES_2dBarcode", "ProtectiveStrip", ObraVan.ESDataTypes.eit,
      GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false,
      CESEnum_SysId.none, false, "", true, "", false, false, false);
    AddFldInSub("ES_2dBarcode", "WebUrl", ObraVan.ESDataTypes.estring, "", "", 500, false, CESEnum_SysId.none, false,
      "", true, "", false, false, false);
    // Cascade on StdId, so deleting the standard, as Delete does, carries over to this row.
    AddFk("ES_2dBarcode", "StdId", "StdId", BOSet.Enum_DelAction.cascade);

    // Many part rows per standard; WriteBO renumbers their No column so that the smallest value
    // becomes 1.
    AddSubTable("ES_2dBarcodePart", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "",
      "StdId,No");
    AddFldInSub("ES_2dBarcodePart", "StdId", ObraVan.ESDataTypes.eit, "", "", 0, true, CESEnum_SysId.none, false, "",
      true, "", false, false, false);
    AddFldInSub("ES_2dBarcodePart", "PartId", ObraVan.ESDataTypes.eit, "", "", 0, true, CESEnum_SysId.none, false, "",
      true, "", false, false, false);
    AddFldInSub("ES_2dBarcodePart", "PartName", ObraVan.ESDataTypes.estring, "", "", 50, false, CESEnum_SysId.none, false,
      "", true, "", false, false, false);
    AddFldInSub("ES_2dBarcodePart", "No", ObraVan.ESDataTypes.eit, "", "", 0, false, CESEnum_SysId.none, false, "",
      true, "", false, false, false);
    AddFldInSub("ES_2dBarcodePart", "BaseType", ObraVan.ESDataTypes.eit, "", "", 0, false,
      CESEnum_SysId.none, false, "", true, "", false, false, false);
    AddFldInSub("ES_2dBarcodePart", "UpdTime", ObraVan.ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none, false,
      "", true, "", false, false, false);
    AddFk("ES_2dBarcodePart", "StdId", "StdId", BOSet.Enum_DelAction.cascade);

    // ES_RTF_STD and ES_RTF_IDBIND are not declared as sub tables here, but they are still linked
    // by StdId with cascade delete.
    AddFk("ES_RTF_STD", "StdId", "StdId", BOSet.Enum_DelAction.cascade);
    AddFk("ES_RTF_IDBIND", "StdId", "StdId", BOSet.Enum_DelAction.cascade);
  }

  /// <summary>
  /// Builds one standard from main-table row rIndex and the part rows whose StdId matches.
  /// ExistsInDB is set so that a later Save takes the Update path, and Id_0 and Name_0 keep the
  /// loaded values that WriteBO passes as the old key values.
  /// </summary>
  private ESStd2dBarCode ReadBO(int rIndex = 0) {
    ESStd2dBarCode x = new ESStd2dBarCode();
    x.ExistsInDB = true;
    x.Id = MainTable.GetFldValue<int>("StdId", rIndex);
    x.Id_0 = x.Id;
    x.Name = MainTable.GetFldValue<string>("StdName", rIndex);
    x.Name_0 = x.Name;
    x.CreUid = MainTable.GetFldValue<int>("CreUId", rIndex);
    x.CreUName = MainTable.GetFldValue<string>("CreUName", rIndex);
    x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", rIndex);
    x.UpdUid = MainTable.GetFldValue<int>("UpdUId", rIndex);
    x.UpdUName = MainTable.GetFldValue<string>("UpdUName", rIndex);
    x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", rIndex);
    x.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", rIndex) == 1;

    x.ClassId = MainTable.GetFldValue<int>("ClassId", rIndex);
    x.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", rIndex);
    x.PartNum = MainTable.GetFldValue<int>("PartNum", rIndex);
    x.SplitChars = MainTable.GetFldValue<string>("SplitChars", rIndex);
    x.CodeType = (CESEnum_CodeType)MainTable.GetFldValue<int>("CodeType", rIndex);
    x.PartsDesc = MainTable.GetFldValue<string>("PartsDesc", rIndex);
    x.LogoName = MainTable.GetFldValue<string>("LogoFileName", rIndex);
    // The logo is read only when a file name is stored. LogoPath then comes from the field source
    // of LogoImgData rather than its value, which matches WriteBO passing LogoPath as the source
    // argument.
    if (!string.IsNullOrEmpty(x.LogoName)) {
      string sLogo = MainTable.GetFldSource("LogoImgData", rIndex).ToString();
      if (!string.IsNullOrEmpty(sLogo)) {
        x.LogoPath = sLogo;
      }
    }
    x.PureBarcode = MainTable.GetFldValue<int>("PureBarcode", rIndex) == 1;
    x.TextStyle = MainTable.GetFldValue<string>("TextStyle", rIndex);
    x.ErrorCorrectionLevel = (CESEnum_ErrorCorrectionLevel)MainTable.GetFldValue<int>("ErrorCorrectionLevel", rIndex);
    x.ProtectiveStrip = MainTable.GetFldValue<int>("ProtectiveStrip", rIndex) == 1;
    x.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", rIndex) == 1;
    x.BuiltInId = MainTable.GetFldValue<int>("BuiltInId", rIndex);
    x.WebUrl = MainTable.GetFldValue<string>("WebUrl", rIndex);

    BOTable b = null;
    b = SubTable("ES_2dBarcodePart");

    CESType_2dBarCodePart part = null;
    int nn = -1;
    // After a list load the part table can hold parts of several standards, so rows of other
    // standards are skipped. nn counts only the matches, which keeps SetPart indexes contiguous
    // from 0: rows for standards 5, 9, 5 give standard 5 parts at indexes 0 and 1.
    for (int i = 0; i < b.RecordNum; i++) {
      if (b.GetFldValue<int>("StdId", i) != x.Id) {
        continue;
      }
      part = new CESType_2dBarCodePart();
      part.PartId = b.GetFldValue<int>("PartId", i);
      part.PartName = b.GetFldValue<string>("PartName", i);
      part.No = b.GetFldValue<int>("No", i);
      part.BaseType = (CESEnum_BaseType)b.GetFldValue<int>("BaseType", i);
      // dei is raised to the largest PartId read, so WriteBO can hand out ids above it to new
      // parts; with PartIds 3 and 7 it ends at 7 or more.
      if (part.PartId > x.dei) {
        x.dei = part.PartId;
      }
      nn++;
      x.SetPart(part, nn);
    }

    return x;
  }

  /// <summary>
  /// Copies a standard into row 0 of the main table and of ES_2dBarcode, and into rows 0 to
  /// PartNum-1 of the part table. ClearValues runs first so that values from an earlier load or
  /// save do not linger in the rows. Key fields use the overload that takes an old value; the rest
  /// use the long overload with the same trailing flags.
  /// </summary>
  private void WriteBO(ESStd2dBarCode s) {
    ClearValues();
    int rIndex = 0;
    MainTable.SetFldValue("StdId", s.Id, s.Id_0, rIndex);
    MainTable.SetFldValue("StdName", s.Name, s.Name_0, rIndex);
    MainTable.SetFldValue("StdType", s.StdType, s.StdType, rIndex);

    MainTable.SetFldValue("CreUId", s.CreUid, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    MainTable.SetFldValue("CreUName", s.CreUName, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    MainTable.SetFldValue("CreTime", s.CreTime, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    MainTable.SetFldValue("UpdUId", s.UpdUid, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    MainTable.SetFldValue("UpdUName", s.UpdUName, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    MainTable.SetFldValue("UpdTime", s.UpdTime, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    MainTable.SetFldValue("OtherCanUpd", (s.OtherCanDesign ? 1 : 0), rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    MainTable.SetFldValue("ClassId", s.ClassId, rIndex, false, null, Enum_FldValueState.normal, true, false, true);

    BOTable b = null;
    b = SubTable("ES_2dBarcode");
    b.SetFldValue("StdId", s.Id, s.Id_0, rIndex);
    b.SetFldValue("PartNum", s.PartNum, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    b.SetFldValue("SplitChars", s.SplitChars, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    b.SetFldValue("CodeType", s.CodeType, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    b.SetFldValue("PartsDesc", s.PartsDesc, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    b.SetFldValue("LogoFileName", s.LogoName, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    // The logo travels as the source argument with an empty value, and ReadBO reads it back
    // through GetFldSource.
    b.SetFldValue("LogoImgData", "", rIndex, false, s.LogoPath, Enum_FldValueState.normal, true, false, true);
    b.SetFldValue("PureBarcode", s.PureBarcode ? 1 : 0, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    b.SetFldValue("TextStyle", s.TextStyle, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    b.SetFldValue("ErrorCorrectionLevel", (int)s.ErrorCorrectionLevel, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    b.SetFldValue("ProtectiveStrip", s.ProtectiveStrip ? 1 : 0, rIndex, false, null, Enum_FldValueState.normal, true, false, true);
    b.SetFldValue("WebUrl", s.WebUrl, rIndex, false, null, Enum_FldValueState.normal, true, false, true);

    b = SubTable("ES_2dBarcodePart");
    CESType_2dBarCodePart part = null;
    int partId = 0;

    //某个PartNo最小值
    int sub = int.MaxValue;
    for (int j = 0; j < s.PartNum; j++) {
      sub = Math.Min(sub, s.Getpart(j).No);
    }
    // For example, Nos 3, 4 and 6 give a minimum of 3 and sub = -2, so the rows get 1, 2 and 4:
    // gaps are kept and only the start moves. With PartNum 0 neither loop runs and sub is never
    // used.
    sub = 1 - sub;
    //从1开始递增

    for (int i = 0; i < s.PartNum; i++) {
      part = s.Getpart(i);

      b.SetFldValue("StdId", s.Id, i, false, null, Enum_FldValueState.normal, true, false, true);
      partId = part.PartId;
      // PartId 0 marks a part not yet stored. It gets the id after dei, and dei advances, so two
      // new parts in one save get distinct ids; the new id goes only into the row, not back onto
      // the part object.
      if (partId == 0) {
        ++s.dei;
        partId = s.dei;
      }
      b.SetFldValue("PartId", partId, i, false, null, Enum_FldValueState.normal, true, false, true);
      b.SetFldValue("PartName", part.PartName, i, false, null, Enum_FldValueState.normal, true, false, true);
      b.SetFldValue("No", part.No + sub, i, false, null, Enum_FldValueState.normal, true, false, true);

      b.SetFldValue("BaseType", part.BaseType, i, false, null, Enum_FldValueState.normal, true, false, true);
    }
  }

  //业务类
  ESRuleRepo m_repoRule = new ESRuleRepo();
  /// <summary>
  /// m_repoRef runs the reference check in Save's update path; both helpers are attached to this
  /// repository's connection in Connect.
  /// </summary>
  ESReferRepo m_repoRef = new ESReferRepo();
  /// <summary>
  /// JoinTrans is handed the m_oDba that the base call prepares, so both JoinTrans calls must come
  /// after base.Connect.
  /// </summary>
  public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "") {
    base.Connect(st, otherDB, "");
    m_repoRule.JoinTrans(m_oDba);
    m_repoRef.JoinTrans(m_oDba);
  }
  /// <summary>
  /// 保存实例
  /// </summary>
  public bool Save(ref ESStd2dBarCode x) {
    // Allocates an id for a new standard, lets the object prepare itself, writes it into the
    // tables, and then adds or updates inside a transaction. BeginTrans comes only after WriteBO,
    // so an exception while preparing or writing happens before any transaction starts. Whichever
    // way the method returns, the finally block passes bTrans to EndTrans.
    bool bTrans = false;
    try {
      ESType_RuleRelation rr = new ESType_RuleRelation();
      //获取数据库中的主键号
      bool bAdd = x.Id == 0 || !x.ExistsInDB;
      // An object that has an id but is not in the database is added under that id; only Id 0
      // draws a new one from DBHelper.GetSysId.
      if (bAdd && x.Id == 0) {
        int newStdId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId);
        x.Id = newStdId;
      }
      x.dem();
      x.del();
      // RefreshDesigner_ runs before WriteBO, so whatever it changes on the object gets written.
      x.RefreshDesigner_(this.m_oConnState);
      WriteBO(x);

      BeginTrans(ref bTrans);
      bool bRet = false;
      if (bAdd) {
        bRet = Add();
      }
      else {
        bRet = Update();
        // The reference check for this standard's id runs after Update and before CommitTrans. If
        // it fails, its error is copied and false returns with bTrans still set for EndTrans.
        if (!m_repoRef.
          CheckRefer(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString())) {
          SetErr(m_repoRef.ErrInfo);
          return false;
        }
      }

      if (!bRet) {
        return false;
      }

      bRet = CommitTrans(ref bTrans);
      if (bRet) {
        //从表状态去掉“不存在”
        x.__n517a53d11601961337305597();
      }
      return bRet;
    }
    catch (Exception ex) {
      SetErr("Error in ESStd2BarCode.Save: " + ex.Message);
      return false;
    }
    finally {
      EndTrans(bTrans);
    }
  }

  /// <summary>
  /// Clears Id and ExistsInDB so that Save takes the add path with a new id; because Save assigns
  /// to the same object, the caller's instance ends up holding the new Id.
  /// </summary>
  public bool SaveAs(ESStd2dBarCode x) {
    x.ExistsInDB = false;
    x.Id = 0;
    return Save(ref x);
  }

  /// <summary>
  /// Filters on StdId and, before loading, points MainTable.guc at the directory from
  /// DBHelper.GetKKWkDir, creating that directory if it is missing. It then reads row 0 and returns
  /// null when the load fails.
  /// </summary>
  public ESStd2dBarCode GetOne(int id) {
    ESStd2dBarCode b = null;
    ClearValuesAndFilter();
    MainTable.SetFilter("StdId", id, "=");
    string sKKDir = DBHelper.GetKKWkDir(this.m_oConnState);
    if (!string.IsNullOrEmpty(sKKDir)) {
      if (!System.IO.Directory.Exists(sKKDir)) {
        System.IO.Directory.CreateDirectory(sKKDir);
      }
      MainTable.guc = sKKDir;
    }
    if (!GetOne(false)) {
      return null;
    }
    b = ReadBO();
    return b;
  }
  /// <summary>
  /// Works like the id overload but filters on StdName; the RecordNum check makes a name with no
  /// match return null.
  /// </summary>
  public ESStd2dBarCode GetOne(string name) {
    ESStd2dBarCode b = null;
    ClearValuesAndFilter();
    MainTable.SetFilter("StdName", name, "=");
    string sKKDir = DBHelper.GetKKWkDir(this.m_oConnState);
    if (!string.IsNullOrEmpty(sKKDir)) {
      if (!System.IO.Directory.Exists(sKKDir)) {
        System.IO.Directory.CreateDirectory(sKKDir);
      }
      MainTable.guc = sKKDir;
    }
    if (!GetOne(false)) {
      return null;
    }
    if (MainTable.RecordNum > 0) {
      b = ReadBO();
    }
    return b;
  }

  /// <summary>
  /// Only the filter is cleared before the StdId filter is set. The cascade foreign keys declared
  /// in Init_ carry the delete to the settings, part and ES_RTF tables, and any failure returns
  /// false with the error set.
  /// </summary>
  public bool Delete(int id) {
    bool bTrans = false;
    try {
      ClearFilter();
      MainTable.SetFilter("StdId", id, "=");
      BeginTrans(ref bTrans);
      if (!Delete()) {
        return false;
      }
      bool bTranslt = CommitTrans(ref bTrans);
      return bTranslt;
    }
    catch (Exception ex) {
      SetErr("Error in ESStd2BarCode.Delete: " + ex.Message);
      return false;
    }
    finally {
      EndTrans(bTrans);
    }
  }

  /// <summary>
  /// Writes the name and the 2D barcode type into row 0, which ClearValues has just emptied, and
  /// checks that row with CheckUnique against the StdName,StdType key. Returns true when the pair
  /// is unique; otherwise msg receives MainTable.ErrDescription, and msg is left untouched on
  /// success.
  /// </summary>
  public bool CheckExists(string name, ref string msg) {
    ClearValues();
    MainTable.SetFldValue("StdName", name, 0, false, null, Enum_FldValueState.normal, true, false, true);
    MainTable.SetFldValue("StdType", (int)CESEnum_StdType.std2dBarcode, 0, false, null, Enum_FldValueState.normal, true, false, true);
    bool b = MainTable.CheckUnique(0);
    if (!b) {
      msg = MainTable.ErrDescription;
    }
    return b;
  }

  /// <summary>
  /// Imports a standard from an XML element unless one named stdName already exists, in which case
  /// that id is returned and the XML is not read. A new standard takes its name from the element's
  /// Name attribute. A failed save is raised through ThrowError, which deu catches.
  /// </summary>
  internal int newOneFromOther(System.Xml.XmlElement eStd, string otherPath, string stdName) {
    ESStd2dBarCode sPrior = this.GetOne(stdName);
    if (sPrior != null) {
      return sPrior.Id;
    }
    sPrior = new ESStd2dBarCode();
    sPrior.Name = Pubfunc.getNodeAttr(eStd, "Name", "");
    sPrior.OtherCanDesign = Pubfunc.getNodeAttr(eStd, "otherCanDesign", 0) == 1;
    sPrior.PartNum = Pubfunc.getNodeAttr(eStd, "PartNum", 0);
    sPrior.SplitChars = Pubfunc.getNodeAttr(eStd, "SplitChars", "");
    sPrior.CodeType = (CESEnum_CodeType)Pubfunc.getNodeAttr(eStd, "CodeType", 0);
    sPrior.PartsDesc = Pubfunc.getNodeAttr(eStd, "PartsDesc", "");
    sPrior.LogoName = Pubfunc.getNodeAttr(eStd, "LogoName", "");
    // The logo path is joined to otherPath by plain concatenation, so otherPath must already end
    // with any separator the path needs: "in/" and "logo.png" give "in/logo.png".
    sPrior.LogoPath = Pubfunc.getNodeAttr(eStd, "LogoExportPath", "");
    if (!string.IsNullOrEmpty(sPrior.LogoPath)) {
      sPrior.LogoPath = otherPath + sPrior.LogoPath;
    }
    sPrior.ClassFullName = Pubfunc.getNodeAttr(eStd, "classFullName", "");
    // The class id is looked up by full name through a separate ESStdClassRepo on the same
    // connection state; without classFullName, ClassId keeps its default.
    if (!string.IsNullOrEmpty(sPrior.ClassFullName)) {
      ESStdClassRepo rClass = new ESStdClassRepo();
      rClass.Connect(this.m_oConnState);
      sPrior.ClassId = rClass.GetClassIdByName(sPrior.ClassFullName, CESEnum_StdType.std2dBarcode);
    }
    sPrior.PureBarcode = Pubfunc.getNodeAttr(eStd, "PureBarcode", 0) == 1;
    sPrior.TextStyle = Pubfunc.getNodeAttr(eStd, "TextStyle", "");
    // ErrorCorrectionLevel defaults to 1 when the attribute is absent, while the other numeric
    // attributes default to 0.
    sPrior.ErrorCorrectionLevel = (CESEnum_ErrorCorrectionLevel)Pubfunc.getNodeAttr(eStd, "ErrorCorrectionLevel", 1);
    sPrior.ProtectiveStrip = Pubfunc.getNodeAttr(eStd, "ProtectiveStrip", 0) == 1;
    //StdParts
    System.Xml.XmlElement eParts = (System.Xml.XmlElement)eStd.SelectSingleNode("StdParts");
    CESType_2dBarCodePart part = null;
    int i = 0;
    foreach (System.Xml.XmlElement ePart in eParts.ChildNodes) {
      part = new CESType_2dBarCodePart();
      part.PartId = Pubfunc.getNodeAttr(ePart, "PartId", 0);
      part.PartName = Pubfunc.getNodeAttr(ePart, "PartName", "");
      part.No = Pubfunc.getNodeAttr(ePart, "No", 0);
      part.BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(ePart, "BaseType", 0);
      sPrior.SetPart(part, i);
      ++i;
    }

    if (!this.Save(ref sPrior)) {
      ThrowError(this.ErrInfo);
    }

    return sPrior.Id;
  }

  /// <summary>Imports a barcode standard from its std element (newOneFromOther; a logo path is taken under otherPath) and returns its id; 0 with the error kept when it fails.</summary>
  internal int deu(System.Xml.XmlElement eStd, string otherPath, string stdName) {
    // The exception is recorded only when no error number is set yet, so an error already stored
    // by Save before ThrowError is kept.
    try { return newOneFromOther(eStd, otherPath, stdName); }
    catch (Exception ex) { if (ErrNumber == 0) SetErr(ex); return 0; }
  }

  /// <summary>The standards with these ids (comma list; all when empty).</summary>
  public ESStd2dBarCodes GetAll(string ids) {
    try { return GetByIdstr(ids); }
    catch (Exception ex) { SetErr("Error in ESStd2dBarCodeRepo.GetAll: " + ex.Message); return null; }
  }

  /// <summary>
  /// Lists the standards open to everyone (OtherCanUpd 1) and, when DesignerId is set, appends the
  /// rows that a second query returns for OtherCanUpd 0 and that creator's id. Nothing clears the
  /// ClassId filter between the two queries, so it applies to both, and the results are keyed by
  /// Name.
  /// </summary>
  public ESStd2dBarCodes GetAll(CESType_FilterDropdown filter) {
    try {
      ESStd2dBarCodes bs = new ESStd2dBarCodes();
      ESStd2dBarCode x = null;
      ClearValuesAndFilter();
      if (filter.ClassId != 0) {
        // Path is matched with LIKE on its dotted form: ClassId 12 gives %.12.%, which matches any
        // Path containing .12.
        MainTable.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
      }
      string sKKDir = DBHelper.GetKKWkDir(this.m_oConnState);
      if (!string.IsNullOrEmpty(sKKDir)) {
        if (!System.IO.Directory.Exists(sKKDir)) {
          System.IO.Directory.CreateDirectory(sKKDir);
        }
        MainTable.guc = sKKDir;
      }
      MainTable.SetFilter("OtherCanUpd", 1, "=");
      if (!GetList(true, false)) {
        return null;
      }

      if (filter.DesignerId != 0) {
        MainTable.SetFilter("OtherCanUpd", 0, "=");
        MainTable.SetFilter("CreUId", filter.DesignerId, "=");
        bool bAppend = true;
        if (!GetList(true, bAppend)) {
          return null;
        }
      }

      for (int i = 0; i < MainTable.RecordNum; i++) {
        x = ReadBO(i);
        bs.Add(x.Name, x);
      }
      return bs;
    }
    catch (Exception ex) {
      SetErr("Error in ESStd2dBarCodeRepo.GetAll: " + ex.Message);
      return null;
    }
  }

  /// <summary>
  /// Loads the standards whose ids are in a comma-separated list, or all standards when idstr is
  /// null or empty. The first id opens an in filter and each later id is added to it. int.Parse
  /// throws on a non-numeric entry, which GetAll(string) turns into a null result with the error
  /// set.
  /// </summary>
  internal ESStd2dBarCodes GetByIdstr(string idstr) {
    ClearValuesAndFilter();
    ESStd2dBarCodes bs = new ESStd2dBarCodes();
    ESStd2dBarCode x = null;

    if (!string.IsNullOrEmpty(idstr)) {
      string[] pNames = idstr.Split(',');
      MainTable.SetFilter("StdId", int.Parse(pNames[0]), "in");
      for (int i = 1; i < pNames.Length; i++) {
        MainTable.AddValue2Filter("StdId", int.Parse(pNames[i]));
      }
    }

    if (!GetList(true, false, "", false, "", "ES_2dBarcodePart")) {
      return null;
    }

    for (int i = 0; i < MainTable.RecordNum; i++) {
      x = ReadBO(i);
      // Unlike GetAll(filter), each entry is also added with its Id.
      bs.Add(x.Name, x, x.Id);
    }
    return bs;
  }
}
