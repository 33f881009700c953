/*
 * Maps a template object to and from the in-memory sub-tables of the business object, one table
 * per group of template settings. GetObj_ loads the base fields and the row's RtId, then fills the
 * object from ES_Tmp, ES_TmpProp and ES_TMP_CAXPROP, and loads sheets only for workflow use.
 * SetObj_ runs the reverse path, writing the base fields, then ES_Tmp, ES_TmpAdd, ES_TmpProp and
 * ES_TMP_CAXPROP at row 0. Sheets and watermarks are read and written by separate methods. Boolean
 * settings are stored as integers: any nonzero value reads as true and is written back as 1, so a
 * stored 2 round-trips as 1.
 */
using System;


public partial class cTmpRepo : cBORepo {
	// The names the other parts of the class read and write a template by.
	private cTmp get_Current(int row, bool bySub = true, bool forWF = false) => GetObj_(row, bySub, forWF);
	/// <summary>
	/// Unlike get_Current, the row defaults to 0, so a call with no arguments reads the first
	/// main-table row.
	/// </summary>
	private cTmp _GetTmp(int row = 0, bool bySub = true, bool forWF = false) => GetObj_(row, bySub, forWF);
	/// <summary>
	/// Uses every GetObj_ default, so forWF is false and the returned template has no sheets
	/// loaded.
	/// </summary>
	private cTmp bac(int row) => GetObj_(row);
	private void _GetTmp_Tbl(ref cTmp x) => GetProp_ES_Tmp(ref x);
	private void _FillTblRec2TmpProp(ref cTmp x) => GetProp_ES_TmpProp(ref x);
	/// <summary>
	/// Calls the watermark reader without a row, so only row 0 of ES_TmpWaterMarking is ever read
	/// through this name.
	/// </summary>
	private void _FillTblRec2WaterMarking(ref ESWaterMarking w) => GetProp_ES_TmpWaterMarking(ref w);
	private void _rdSheet(ref cTmp x) => GetProp_ES_TmpSheet(ref x);
	/// <summary>
	/// With addVer true the version column is written as the text Ver+1 instead of the object's
	/// Version; see SetObj_.
	/// </summary>
	private void _SetTmpBinFld(ref cTmp x, string tmpFile, bool addVer) => SetObj_(ref x, tmpFile, addVer);
	private void _AddSheetInfo2Table(cTmp x) => SetProp_ES_TmpSheet(x);
	/// <summary>
	/// Adds nothing to the base load; the template-specific loading is done in GetObj_.
	/// </summary>
	protected override void GetBO_() {
		base.GetBO_();
	}
	/// <summary>
	/// Builds a new template from the current table data. The order of steps matters: ES_TmpProp,
	/// ES_TMP_CAXPROP and ES_TmpSheet match rows by RtId, so RtId must be read from the main table
	/// before they run, while ES_Tmp matches by ObjId, which _GetBO0 fills. Sub-tables with no
	/// matching row leave the object's defaults in place.
	/// </summary>
	private cTmp GetObj_(int _Row = 0, bool _BySub = true, bool _ForWF = false) {
		cTmp obj = new cTmp();
		cBO iBo = obj;
		// The object is passed through its cBO base type because _GetBO0 takes a ref cBO, and a
		// ref argument needs a variable of exactly that type.
		_GetBO0(ref iBo, _Row, _BySub, _BySub);
		obj.RtId = MainTable.GetFldValue<string>("RtId", _Row);
		// RtId_0 keeps the loaded key; the write methods pass it alongside the current RtId, so it
		// has to be set here for a later save of the same object.
		obj.RtId_0 = obj.RtId;
		GetProp_ES_Tmp(ref obj);
		GetProp_ES_TmpProp(ref obj);
		GetProp_ES_TMP_CAXPROP(ref obj);
		//获得模板工作表
		if (_ForWF)
			GetProp_ES_TmpSheet(ref obj);
		//获取功能标记
		BOTable tbMbFunc = SubTable("ES_MbFunc");
		// Guards against an empty ES_MbFunc table; the Enable field is read without a row
		// argument, and only the value 1 turns MbEnable on, so 2 or any other value leaves it
		// false.
		if (tbMbFunc.RecordNum != 0) {
			obj.MbEnable = tbMbFunc.GetFldValue<int>("Enable") == 1;
		}
		return obj;
	}
	/// <summary>
	/// Scans ES_Tmp for the first row whose ObjId equals the object's and copies its fields, then
	/// stops; later duplicate rows are ignored. Each *_0 field is set to the same value as its
	/// partner so the loaded state is kept for the write side.
	/// </summary>
	private void GetProp_ES_Tmp(ref cTmp _Obj) {
		BOTable t = null;
		t = SubTable("ES_Tmp");
		for (int i = 0; i < t.RecordNum; i++) {
			if (_Obj.ObjId == t.GetFldValue<int>("ObjId", i)) {
				_Obj.RtNo = t.GetFldValue<string>("RtNo", i);
				_Obj.No_0 = _Obj.RtNo;
				_Obj.RtName = t.GetFldValue<string>("RtName", i);
				_Obj.Name_0 = _Obj.RtName;
				_Obj.State = t.GetFldValue<int>("State", i);
				_Obj.QryOnly = t.GetFldValue<int>("QryOnly", i) != 0;
				_Obj.CheckOutBy = t.GetFldValue<string>("CheckoutByName", i);
				// The stored integer is cast straight to the enum with no range check, so a value
				// with no named member is kept as it is.
				_Obj.PrtType = (CESEnum_ProtectType)t.GetFldValue<int>("ProtectType", i);
				_Obj.Prop.RtPwd = t.GetFldValue<string>("RtPwd", i);
				_Obj.IfLockByExp = t.GetFldValue<int>("IfLockByExp", i) != 0;
				_Obj.LockExpText = t.GetFldValue<string>("LockExpText", i);
				_Obj.LockExpText_0 = _Obj.LockExpText;
				_Obj.LockExpSpec = t.GetFldValue<string>("LockExpSpec", i);
				_Obj.LockExpSpec_0 = _Obj.LockExpSpec;
				_Obj.LockExpDependDate = t.GetFldValue<int>("LockDependDate", i) != 0;
				_Obj.Prop.MakeWeb = t.GetFldValue<int>("IfMakeWeb", i) != 0;
				_Obj.Version = t.GetFldValue<int>("Ver", i);
				_Obj.IndexType = t.GetFldValue<int>("IndexType", i);
				_Obj.IndexDesc = t.GetFldValue<string>("IndexDesc", i);
				_Obj.IndexSpec = t.GetFldValue<string>("IndexSpec", i);
				_Obj.HasNoticeExp = t.GetFldValue<int>("HasNoticeExp", i) != 0;
				_Obj.FileFormat = t.GetFldValue<int>("FileFormat", i);
				_Obj.IsCaxForm = t.GetFldValue<int>("IsCaxForm", i) != 0;
				_Obj.IfLockDeleteByExp = t.GetFldValue<int>("IfLockDeleteByExp", i) != 0;
				_Obj.LockDeleteExpText = t.GetFldValue<string>("LockDeleteExpText", i);
				_Obj.LockDeleteExpText_0 = _Obj.LockDeleteExpText;
				_Obj.LockDeleteExpSpec = t.GetFldValue<string>("LockDeleteExpSpec", i);
				_Obj.LockDeleteExpSpec_0 = _Obj.LockDeleteExpSpec;
				_Obj.LockDeleteExpDependDate = t.GetFldValue<int>("LockDeleteDependDate", i) != 0;
				_Obj.OrdNum = t.GetFldValue<int>("OrdNum", i);
				_Obj.LockDts = t.GetFldValue<string>("LockDts", i);
				_Obj.LockJoinCond = t.GetFldValue<string>("LockJoinCond", i);
				_Obj.LockDeleteDts = t.GetFldValue<string>("LockDeleteDts", i);
				_Obj.LockDeleteJoinCond = t.GetFldValue<string>("LockDeleteJoinCond", i);
				_Obj.IfHidByExp = t.GetFldValue<int>("IfHidByExp", i) != 0;
				_Obj.HidExpText = t.GetFldValue<string>("HidExpText", i);
				_Obj.HidExpText_0 = _Obj.HidExpText;
				_Obj.HidExpSpec = t.GetFldValue<string>("HidExpSpec", i);
				_Obj.HidExpSpec_0 = _Obj.HidExpSpec;
				_Obj.HidExpDependDate = t.GetFldValue<int>("HidDependDate", i) != 0;
				_Obj.HidDts = t.GetFldValue<string>("HidDts", i);
				_Obj.HidJoinCond = t.GetFldValue<string>("HidJoinCond", i);
				break;
			}
		}
	}
	/// <summary>
	/// Fills the object's Prop from the first ES_TmpProp row whose RtId matches. The Prop instance
	/// is changed in place through a local reference, so no assignment back to _Obj is needed.
	/// </summary>
	private void GetProp_ES_TmpProp(ref cTmp _Obj) {
		BOTable t = null;
		t = SubTable("ES_TmpProp");
		for (int i = 0; i < t.RecordNum; i++) {
			if (_Obj.RtId != t.GetFldValue<string>("RtId", i))
				continue;
			cTmpProp prop = _Obj.Prop;
			prop.SelLockedCell = t.GetFldValue<int>("SelLockedCell", i) != 0;
			prop.LockFormula = t.GetFldValue<int>("LockFormula", i) != 0;
			prop.NoPaste = t.GetFldValue<int>("NoPaste", i) != 0;
			prop.PasteVOnly = t.GetFldValue<int>("PasteVOnly", i) != 0;
			prop.CheckValid = t.GetFldValue<int>("CheckValid", i) != 0;
			prop.CheckDataType = t.GetFldValue<int>("CheckDataType", i) != 0;
			prop.SaveFile = t.GetFldValue<int>("SaveFile", i) != 0;
			prop.PopWinOnSave = t.GetFldValue<int>("PopWinOnSave", i) != 0;
			prop.PromptNext = t.GetFldValue<int>("PromptNext", i) != 0;
			prop.PromptNextSilent = t.GetFldValue<int>("PromptNextSilent", i) != 0;
			prop.PromptPrint = (CESEnum_PromptPrint)t.GetFldValue<int>("PromptPrint", i);
			prop.WebFillable = t.GetFldValue<int>("WebFillable", i) != 0;
			prop.CanDownload = t.GetFldValue<int>("CanDownload", i) != 0;
			prop.NoSaveNoPrint = t.GetFldValue<int>("NoSaveNoPrint", i) != 0;
			prop.QrySaveLocal = t.GetFldValue<int>("QrySaveLocal", i) != 0;
			prop.QryClosePromptSave = t.GetFldValue<int>("QryClosePromptSave", i) != 0;
			prop.SetFormat = t.GetFldValue<int>("SetFormat", i) != 0;
			prop.LocalUnprotect = t.GetFldValue<int>("LocalUnprotect", i) != 0;
			prop.CloseAfterSave = t.GetFldValue<int>("CloseAfterSave", i) != 0;
			prop.NoPromptAfterSave = t.GetFldValue<int>("NoPromptAfterSave", i) != 0;
			prop.MakeThumbnail = t.GetFldValue<int>("MakeThumbnail", i) != 0;
			prop.IgnoreFile = t.GetFldValue<int>("IgnoreFile", i) != 0;
			prop.PopMsgBoxOnClose = t.GetFldValue<int>("PopMsgBoxOnClose", i) != 0;
			prop.DisableExlEventWhenGetFinger = t.GetFldValue<int>("DisableExlEventWhenGetFinger", i) != 0;
			prop.ProtectOnOpen = t.GetFldValue<int>("ProtectOnOpen", i) != 0;
			// Unlike the other enum fields here, ExportFileType is read with the enum as the
			// GetFldValue type argument instead of an int cast.
			prop.ExportFileType = t.GetFldValue<CESEnum_ExportFileType>("ExportFileType", i);
			prop.CalculationFormula = t.GetFldValue<int>("CalculationFormula", i) != 0;
			prop.CalculationFormulaUpd = t.GetFldValue<int>("CalculationFormulaUpd", i) != 0;
			prop.TimingSave = t.GetFldValue<int>("TimingSave", i) != 0;
			prop.TimingSaveInterval = t.GetFldValue<int>("TimingSaveInterval", i);
			prop.TimingSaveIntervalUnit = (CESEnum_TimeUnit)t.GetFldValue<int>("TimingSaveIntervalUnit", i);
			prop.InheritNFS = t.GetFldValue<int>("InheritNFS", i) != 0;
			prop.SaveFileInNFS = t.GetFldValue<int>("SaveFileInNFS", i) != 0;
			prop.UseWfPrintRead = t.GetFldValue<int>("UseWfPrintRead", i) != 0;
			prop.PrintTimes = t.GetFldValue<int>("PrintTimes", i);
			prop.ProtectOnExport = t.GetFldValue<int>("ProtectOnExport", i) != 0;
			prop.ProtectOnExportChg = t.GetFldValue<int>("ProtectOnExportChg", i) != 0;
			prop.AllowSysCol = t.GetFldValue<int>("AllowSysCol", i) != 0;
			prop.MergeLink = t.GetFldValue<int>("MergeLink", i) != 0;
			prop.RuleCycle = t.GetFldValue<int>("RuleCycle", i) != 0;
			prop.ForbiddenCopyNew = t.GetFldValue<int>("ForbiddenCopyNew", i) != 0;
			prop.AutoSaveFillRtfIds = t.GetFldValue<string>("AutoSaveFillRtfIds", i);
			prop.AutoFillRtfId = t.GetFldValue<int>("AutoFillRtfId", i);
			prop.WaterMarkingUseType = (CESEnum_WaterMarkingUseType)t.GetFldValue<int>("WaterMarkingUseType", i);
			prop.ExportSysCol = t.GetFldValue<int>("ExportSysCol", i) != 0;
			prop.EnableShareDoc = t.GetFldValue<int>("EnableShareDoc", i) != 0;
			prop.LockSyncData = t.GetFldValue<int>("LockSyncData", i) != 0;
			prop.ThumbShowInGrid = t.GetFldValue<int>("ThumbShowInGrid", i) != 0;
			prop.MouseEnterShowPic = t.GetFldValue<int>("MouseEnterShowPic", i) != 0;
			prop.RelDocSelfDel = t.GetFldValue<int>("RelDocSelfDel", i) != 0;
			prop.RelDocAdminDel = t.GetFldValue<int>("RelDocAdminDel", i) != 0;
			prop.PasteKeepFormula = t.GetFldValue<int>("PasteKeepFormula", i) != 0;
			break;
		}
	}
	/// <summary>
	/// Rebuilds the watermark from the given row, defaulting to 0. An empty table sets the argument
	/// to null, so callers must check for null; otherwise a new instance replaces whatever was
	/// passed in.
	/// </summary>
	private void GetProp_ES_TmpWaterMarking(ref ESWaterMarking _Obj, int _Row = 0) {
		BOTable t = null;
		t = SubTable("ES_TmpWaterMarking");
		if (t.RecordNum == 0) {
			_Obj = null;
			return;
		};
		_Obj = new ESWaterMarking();
		_Obj.RtId = t.GetFldValue<string>("RtId", _Row);
		_Obj.SheetId = t.GetFldValue<int>("SheetId", _Row);
		_Obj.UseFor = (CESEnum_WaterMarkingUseFor)t.GetFldValue<int>("UseFor", _Row);
		_Obj.WaterMarking.Type = t.GetFldValue<int>("WaterMarkingStyle", _Row);
		_Obj.WaterMarking.Word = t.GetFldValue<string>("WaterMarkingContent", _Row);
		_Obj.WaterMarking.FontName = t.GetFldValue<string>("WaterMarkingFontName", _Row);
		_Obj.WaterMarking.FontSize = t.GetFldValue<int>("WaterMarkingFontSize", _Row);
		_Obj.WaterMarking.Angle = t.GetFldValue<int>("WaterMarkingAngle", _Row);
		_Obj.WaterMarking.Opacity = t.GetFldValue<int>("WaterMarkingOpacity", _Row);
		// Color.FromArgb(int) unpacks alpha, red, green and blue from one 32-bit value; for
		// example 0xFF000000, stored as -16777216, gives opaque black.
		_Obj.WaterMarking.FontColor = System.Drawing.Color.FromArgb(t.GetFldValue<int>("WaterMarkingFontColor", _Row));
		_Obj.WaterMarking.ImageFormat = t.GetFldValue<string>("WaterMarkingImageFormat", _Row);
		// The image column's source is read separately from its value; an empty or null source
		// skips the block, leaving ImagePath and Image unset.
		string fldSource = t.GetFldSource("WaterMarkingImage", _Row);
		if (!string.IsNullOrEmpty(fldSource)) {
			// The temporary file name is a random number followed by ImageFormat, placed under
			// m_sSourceFilePath; ImageFormat must already be read, which is why it comes earlier.
			string path = Pubfunc.FileSpec(m_sSourceFilePath, Pubfunc.RandomNo() + _Obj.WaterMarking.ImageFormat);
			ESWaterMarking.SaveImageToFile(fldSource, path);
			_Obj.WaterMarking.ImagePath = path;
			_Obj.WaterMarking.Image = ESWaterMarking.GetImageFromFile(fldSource);
		}
		_Obj.WaterMarking.ImgWidth = t.GetFldValue<int>("ImgWidth", _Row);
		_Obj.WaterMarking.ImgHeight = t.GetFldValue<int>("ImgHeight", _Row);
	}
	/// <summary>
	/// Copies the three CAX binding fields from the first ES_TMP_CAXPROP row whose RT_ID matches;
	/// this table uses upper-case column names, unlike the other sub-tables.
	/// </summary>
	private void GetProp_ES_TMP_CAXPROP(ref cTmp _Obj) {
		BOTable t = null;
		t = SubTable("ES_TMP_CAXPROP");
		for (int i = 0; i < t.RecordNum; i++) {
			if (_Obj.RtId != t.GetFldValue<string>("RT_ID", i))
				continue;
			cTmpCaxProp prop = _Obj.CaxProp;
			prop.BindDocType = t.GetFldValue<string>("BIND_CAXDOCTYPE", i);
			prop.Op = t.GetFldValue<int>("OP", i);
			prop.DocMatch = t.GetFldValue<int>("DOC_MATCH", i);
			break;
		}
	}
	/// <summary>
	/// Appends one cTmpSheet for every ES_TmpSheet row matching the template's RtId, in table
	/// order. Sheets is not cleared first, so entries already in it stay ahead of the new ones.
	/// </summary>
	private void GetProp_ES_TmpSheet(ref cTmp _Obj) {
		BOTable t = null;
		t = SubTable("ES_TmpSheet");
		cTmpSheet sheet = null;
		for (int i = 0; i < t.RecordNum; i++) {
			if (_Obj.RtId != t.GetFldValue<string>("RtId", i))
				continue;
			sheet = new cTmpSheet();
			sheet.Id = t.GetFldValue<int>("SheetId", i);
			sheet.No = t.GetFldValue<string>("SheetNo", i);
			sheet.Name = t.GetFldValue<string>("SheetName", i);
			sheet.R1 = t.GetFldValue<int>("R1", i);
			sheet.C1 = t.GetFldValue<int>("C1", i);
			sheet.Rn = t.GetFldValue<int>("Rn", i);
			sheet.Cn = t.GetFldValue<int>("Cn", i);
			sheet.IfProtect = t.GetFldValue<int>("IfProtect", i) != 0;
			_Obj.Sheets.Add(sheet);
		}
	}
	/// <summary>
	/// Adds nothing to the base save; template fields are written in SetObj_.
	/// </summary>
	protected override void SetBO_() {
		base.SetBO_();		
	}
	/// <summary>
	/// Writes the template into row 0 of its sub-tables after the base fields. RtId goes first with
	/// its loaded value RtId_0 and a final true flag that no other column gets here. The same key
	/// is repeated at the start of each sub-table write.
	/// </summary>
	private void SetObj_(ref cTmp _Obj, string _TmpFile = "", bool bAddVer = false) {
		cBO iBo = _Obj;
		// The same cBO variable cast as in GetObj_, here for the base write.
		_SetBO0(ref iBo, true, true);
		int Row = 0;
		BOTable t = SubTable("ES_Tmp");
		t.SetFldValue("RtId", _Obj.RtId, _Obj.RtId_0, Row, null, Enum_FldValueState.normal, true);
		t.SetFldValue("ObjId", _Obj.ObjId, Row);
		// Number and name are written from No and Name with the loaded No_0 and Name_0 as the
		// second argument, the same pattern used for RtId.
		t.SetFldValue("RtNo", _Obj.No, _Obj.No_0, Row);
		t.SetFldValue("RtName", _Obj.Name, _Obj.Name_0, Row);
		t.SetFldValue("State", _Obj.State, Row);
		t.SetFldValue("ClassId", _Obj.ClassId, Row);
		t.SetFldValue("QryOnly", _Obj.QryOnly ? 1 : 0, Row);
		t.SetFldValue("ProtectType", _Obj.Prop.ProtectType, Row);
		t.SetFldValue("RtPwd", _Obj.Prop.RtPwd, Row);
		t.SetFldValue("IfLockByExp", _Obj.IfLockByExp ? 1 : 0, Row);
		t.SetFldValue("LockExpText", _Obj.LockExpText, Row);
		t.SetFldValue("LockExpSpec", _Obj.LockExpSpec, Row);
		t.SetFldValue("LockDependDate", _Obj.LockExpDependDate ? 1 : 0, Row);
		t.SetFldValue("IfMakeWeb", _Obj.Prop.MakeWeb ? 1 : 0, Row);
		// With bAddVer the text Ver+1 goes in with state plainText, as text instead of a typed
		// value; otherwise the Version held by the object is written unchanged.
		if (bAddVer) {
			t.SetFldValue("Ver", "Ver+1", Row, false, null, Enum_FldValueState.plainText);
		} else {
			t.SetFldValue("Ver", _Obj.Version, Row);
		}
		t.SetFldValue("IndexType", _Obj.IndexType, Row);
		t.SetFldValue("IndexDesc", _Obj.IndexDesc, Row);
		t.SetFldValue("IndexSpec", _Obj.IndexSpec, Row);
		t.SetFldValue("HasNoticeExp", _Obj.HasNoticeExp ? 1 : 0, Row);
		t.SetFldValue("FileFormat", _Obj.FileFormat, Row);
		t.SetFldValue("IsCaxForm", _Obj.IsCaxForm ? 1 : 0, Row);
		t.SetFldValue("IfLockDeleteByExp", _Obj.IfLockDeleteByExp ? 1 : 0, Row);
		t.SetFldValue("LockDeleteExpText", _Obj.LockDeleteExpText, Row);
		t.SetFldValue("LockDeleteExpSpec", _Obj.LockDeleteExpSpec, Row);
		t.SetFldValue("LockDeleteDependDate", _Obj.LockDeleteExpDependDate ? 1 : 0, Row);
		t.SetFldValue("OrdNum", _Obj.OrdNum, Row);
		t.SetFldValue("LockDts", _Obj.LockDts, Row);
		t.SetFldValue("LockJoinCond", _Obj.LockJoinCond, Row);
		t.SetFldValue("LockDeleteDts", _Obj.LockDeleteDts, Row);
		t.SetFldValue("LockDeleteJoinCond", _Obj.LockDeleteJoinCond, Row);
		// UpdTime is stamped with the current time on every save, whatever else has changed.
		t.SetFldValueCurrentTime("UpdTime", Row);
		t.SetFldValue("IfHidByExp", _Obj.IfHidByExp ? 1 : 0, Row);
		t.SetFldValue("HidExpText", _Obj.HidExpText, Row);
		t.SetFldValue("HidExpSpec", _Obj.HidExpSpec, Row);
		t.SetFldValue("HidDependDate", _Obj.HidExpDependDate ? 1 : 0, Row);
		t.SetFldValue("HidDts", _Obj.HidDts, Row);
		t.SetFldValue("HidJoinCond", _Obj.HidJoinCond, Row);
		// The three remaining sub-tables follow ES_Tmp; sheets are not among them and are written
		// only through SetProp_ES_TmpSheet.
		SetProp_ES_TmpAdd(_Obj, _TmpFile);
		SetProp_ES_TmpProp(_Obj);
		SetProp_ES_TMP_CAXPROP(_Obj);
	}
	/// <summary>
	/// Writes the one ES_TmpAdd row: the key, Css in the isNull state, and, only when a file path
	/// is given, the template file.
	/// </summary>
	private void SetProp_ES_TmpAdd(cTmp _Obj, string _TmpFile) {
		int Row = 0;
		BOTable t = SubTable("ES_TmpAdd");
		t.SetFldValue("RtId", _Obj.RtId, _Obj.RtId_0, Row, null, Enum_FldValueState.normal, true);
		t.SetFldValue("Css", "", Row, false, null, Enum_FldValueState.isNull);
		if (!string.IsNullOrEmpty(_TmpFile)) {
			// The path goes in the fifth argument, the slot other calls leave null, with an empty
			// string as the value; an empty or null _TmpFile leaves this column untouched in this
			// call.
			t.SetFldValue("TmpFile", "", Row, false, _TmpFile, Enum_FldValueState.normal);
		}
	}
	/// <summary>
	/// Writes every Prop setting to row 0, mirroring GetProp_ES_TmpProp column for column. Booleans
	/// become 1 or 0, and PromptPrint and TimingSaveIntervalUnit are cast to int.
	/// </summary>
	private void SetProp_ES_TmpProp(cTmp _Obj) {
		int Row = 0;
		cTmpProp prop = _Obj.Prop;
		BOTable t = SubTable("ES_TmpProp");
		t.SetFldValue("RtId", _Obj.RtId, _Obj.RtId_0, Row, null, Enum_FldValueState.normal, true);
		t.SetFldValue("SelLockedCell", prop.SelLockedCell ? 1 : 0, Row);
		t.SetFldValue("LockFormula", prop.LockFormula ? 1 : 0, Row);
		t.SetFldValue("NoPaste", prop.NoPaste ? 1 : 0, Row);
		t.SetFldValue("PasteVOnly", prop.PasteVOnly ? 1 : 0, Row);
		t.SetFldValue("CheckValid", prop.CheckValid ? 1 : 0, Row);
		t.SetFldValue("CheckDataType", prop.CheckDataType ? 1 : 0, Row);
		t.SetFldValue("SaveFile", prop.SaveFile ? 1 : 0, Row);
		t.SetFldValue("PopWinOnSave", prop.PopWinOnSave ? 1 : 0, Row);
		t.SetFldValue("PromptNext", prop.PromptNext ? 1 : 0, Row);
		t.SetFldValue("PromptNextSilent", prop.PromptNextSilent ? 1 : 0, Row);
		t.SetFldValue("PromptPrint", (int)prop.PromptPrint, Row);
		t.SetFldValue("WebFillable", prop.WebFillable ? 1 : 0, Row);
		t.SetFldValue("CanDownload", prop.CanDownload ? 1 : 0, Row);
		t.SetFldValue("NoSaveNoPrint", prop.NoSaveNoPrint ? 1 : 0, Row);
		t.SetFldValue("QrySaveLocal", prop.QrySaveLocal ? 1 : 0, Row);
		t.SetFldValue("QryClosePromptSave", prop.QryClosePromptSave ? 1 : 0, Row);
		t.SetFldValue("SetFormat", prop.SetFormat ? 1 : 0, Row);
		t.SetFldValue("LocalUnprotect", prop.LocalUnprotect ? 1 : 0, Row);
		t.SetFldValue("CloseAfterSave", prop.CloseAfterSave ? 1 : 0, Row);
		t.SetFldValue("NoPromptAfterSave", prop.NoPromptAfterSave ? 1 : 0, Row);
		t.SetFldValue("MakeThumbnail", prop.MakeThumbnail ? 1 : 0, Row);
		t.SetFldValue("IgnoreFile", prop.IgnoreFile ? 1 : 0, Row);
		t.SetFldValue("PopMsgBoxOnClose", prop.PopMsgBoxOnClose ? 1 : 0, Row);
		t.SetFldValue("DisableExlEventWhenGetFinger", prop.DisableExlEventWhenGetFinger ? 1 : 0, Row);
		t.SetFldValue("ProtectOnOpen", prop.ProtectOnOpen ? 1 : 0, Row);
		// ExportFileType and WaterMarkingUseType are passed as enum values without an int cast,
		// unlike PromptPrint and TimingSaveIntervalUnit.
		t.SetFldValue("ExportFileType", prop.ExportFileType, Row);
		t.SetFldValue("CalculationFormula", prop.CalculationFormula ? 1 : 0, Row);
		t.SetFldValue("CalculationFormulaUpd", prop.CalculationFormulaUpd ? 1 : 0, Row);
		t.SetFldValue("TimingSave", prop.TimingSave ? 1 : 0, Row);
		t.SetFldValue("TimingSaveInterval", prop.TimingSaveInterval, Row);
		t.SetFldValue("TimingSaveIntervalUnit", (int)prop.TimingSaveIntervalUnit, Row);
		t.SetFldValue("InheritNFS", prop.InheritNFS ? 1 : 0, Row);
		t.SetFldValue("SaveFileInNFS", prop.SaveFileInNFS ? 1 : 0, Row);
		t.SetFldValue("UseWfPrintRead", prop.UseWfPrintRead ? 1 : 0, Row);
		t.SetFldValue("PrintTimes", prop.PrintTimes, Row);
		t.SetFldValue("ProtectOnExport", prop.ProtectOnExport ? 1 : 0, Row);
		t.SetFldValue("ProtectOnExportChg", prop.ProtectOnExportChg ? 1 : 0, Row);
		t.SetFldValue("AllowSysCol", prop.AllowSysCol ? 1 : 0, Row);
		t.SetFldValue("MergeLink", prop.MergeLink ? 1 : 0, Row);
		t.SetFldValue("RuleCycle", prop.RuleCycle ? 1 : 0, Row);
		t.SetFldValue("ForbiddenCopyNew", prop.ForbiddenCopyNew ? 1 : 0, Row);
		t.SetFldValue("AutoSaveFillRtfIds", prop.AutoSaveFillRtfIds, Row);
		t.SetFldValue("AutoFillRtfId", prop.AutoFillRtfId, Row);
		t.SetFldValue("WaterMarkingUseType", prop.WaterMarkingUseType, Row);
		t.SetFldValue("ExportSysCol", prop.ExportSysCol ? 1 : 0, Row);
		t.SetFldValue("EnableShareDoc", prop.EnableShareDoc ? 1 : 0, Row);
		t.SetFldValue("LockSyncData", prop.LockSyncData ? 1 : 0, Row);
		t.SetFldValue("ThumbShowInGrid", prop.ThumbShowInGrid ? 1 : 0, Row);
		t.SetFldValue("MouseEnterShowPic", prop.MouseEnterShowPic ? 1 : 0, Row);
		t.SetFldValue("RelDocSelfDel", prop.RelDocSelfDel ? 1 : 0, Row);
		t.SetFldValue("RelDocAdminDel", prop.RelDocAdminDel ? 1 : 0, Row);
		t.SetFldValue("PasteKeepFormula", prop.PasteKeepFormula ? 1 : 0, Row);
	}
	/// <summary>
	/// Writes the three CAX fields to row 0 under the upper-case column names that
	/// GetProp_ES_TMP_CAXPROP reads.
	/// </summary>
	private void SetProp_ES_TMP_CAXPROP(cTmp _Obj) {
        int Row = 0;
        cTmpCaxProp prop = _Obj.CaxProp;
        BOTable t = SubTable("ES_TMP_CAXPROP");
        t.SetFldValue("RT_ID", _Obj.RtId, _Obj.RtId_0, Row, null, Enum_FldValueState.normal, true);
        t.SetFldValue("BIND_CAXDOCTYPE", prop.BindDocType, Row);
        t.SetFldValue("OP", prop.Op, Row);
        t.SetFldValue("DOC_MATCH", prop.DocMatch, Row);
    }
	/// <summary>
	/// Writes each sheet to the row with the same index, so sheet 0 goes to row 0 and sheet 2 to
	/// row 2, repeating the template key in every row. An empty Sheets collection writes nothing.
	/// </summary>
	private void SetProp_ES_TmpSheet(cTmp _Obj) {
		BOTable t = SubTable("ES_TmpSheet");
		cTmpSheet sheet = null;
		for (int i = 0; i < _Obj.Sheets.Count; i++) {
			sheet = _Obj.Sheets.Item(i);
			t.SetFldValue("RtId", _Obj.RtId, _Obj.RtId_0, i, null, Enum_FldValueState.normal, true);
			t.SetFldValue("SheetId", sheet.Id, i);
			t.SetFldValue("SheetNo", sheet.No, i);
			t.SetFldValue("SheetName", sheet.Name, i);
			t.SetFldValue("R1", sheet.R1, i);
			t.SetFldValue("C1", sheet.C1, i);
			t.SetFldValue("Rn", sheet.Rn, i);
			t.SetFldValue("Cn", sheet.Cn, i);
			t.SetFldValue("IfProtect", sheet.IfProtect ? 1 : 0, i);
		}
	}
}
