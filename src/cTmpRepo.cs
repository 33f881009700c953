/*
 * Defines a template record and its dependent and read-only tables for the business-object
 * repository base, and keeps azz on the same connection the repository uses. Init_ registers each
 * table with its typed fields, keys, alternate keys and foreign keys, using Sub to expand
 * comma-separated field lists. Every Connect, ConnectLocal and JoinTrans overload runs the base
 * version first and then calls azz.JoinTrans with the repository, its accessor or the given
 * operator, so azz follows the repository onto whatever connection or transaction it ends up with.
 */
using ES;
using ObraVan;
using Newtonsoft.Json;

public partial class cTmpRepo : cBORepo
{
    IDBAccessor baa; 
  /// <summary>
  /// Rejoined by each connect and join overload below to the repository's current connection.
  /// </summary>
  cl azz = new cl();
  /// <summary>
  /// Opens no connection; a connect or join method has to be called before data access.
  /// </summary>
  public cTmpRepo() { }

  /// <summary>
  /// Registers each comma-separated name in flds as a field of table with one shared data type,
  /// marking it as a key when it appears in keys. Names are not trimmed, so lists must contain no
  /// spaces.
  /// </summary>
  private void Sub(string table, string flds, ESDataTypes type, string keys = "")
  {
    foreach (string f in flds.Split(','))
      AddFldInSub(table, f, type, "", "", 0, ("," + keys + ",").Contains("," + f + ","));
  }

  /// <summary>
  /// The template beside its business object (ES_BO, ObjType 1): ES_Tmp by ObjId; by RtId its
  /// workbook and web CSS (ES_TmpAdd, written when the template is added or by name), properties
  /// (ES_TmpProp, ES_TMP_CAXPROP), sheets, pictures, watermarks and mobile entry; the views a list
  /// of templates is filtered by; the filed records (ES_RepCase) its rules mark, which keep it from
  /// being deleted.
  /// </summary>
  protected override void Init_()
  {
    base.Init_();
    // Short aliases keep the long field lists readable; every field named in one Sub call gets the
    // same type.
    const ESDataTypes I = ESDataTypes.Int, S = ESDataTypes.String, D = ESDataTypes.DateTime, B = ESDataTypes.Blob;

    AddSubTable("ES_Tmp", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One);
    Sub("ES_Tmp", "RtId", S, "RtId");
    Sub("ES_Tmp", "ObjId,State,ClassId,QryOnly,ProtectType,IfLockByExp,LockDependDate,IfMakeWeb,Ver,IndexType,HasNoticeExp,FileFormat,"
      + "IsCaxForm,IfLockDeleteByExp,LockDeleteDependDate,OrdNum,IfHidByExp,HidDependDate,IfCheckout,CheckoutBy", I);
    Sub("ES_Tmp", "RtNo,RtName,RtPwd,LockExpText,LockExpSpec,IndexDesc,IndexSpec,LockDeleteExpText,LockDeleteExpSpec,LockDts,LockJoinCond,"
      + "LockDeleteDts,LockDeleteJoinCond,HidExpText,HidExpSpec,HidDts,HidJoinCond,CheckoutByName,CheckoutBySesId", S);
    Sub("ES_Tmp", "UpdTime", D);
    // RtNo and RtName are registered as two separate alternate keys, so each must be unique on its
    // own, not only as a pair.
    SubTable("ES_Tmp").AddAk("RtNo");
    SubTable("ES_Tmp").AddAk("RtName");
    // Deleting the business object cascades to its template row, and from there through the
    // cascading foreign keys below to the template's dependents.
    AddFk("ES_Tmp", "ObjId", "ObjId", Enum_DelAction.cascade);

    // Saved by add only, while ES_Tmp and ES_TmpProp use add_upd and can also be updated.
    AddSubTable("ES_TmpAdd", "", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2One);
    Sub("ES_TmpAdd", "RtId", S, "RtId");
    Sub("ES_TmpAdd", "TmpFile,Css", B);
    AddFk("ES_Tmp", "ES_TmpAdd", "RtId", "RtId", Enum_DelAction.cascade);

    AddSubTable("ES_TmpProp", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One);
    Sub("ES_TmpProp", "RtId,AutoSaveFillRtfIds", S, "RtId");
    Sub("ES_TmpProp", "SelLockedCell,LockFormula,NoPaste,PasteVOnly,CheckValid,CheckDataType,SaveFile,PopWinOnSave,PromptNext,"
      + "PromptNextSilent,PromptPrint,WebFillable,CanDownload,NoSaveNoPrint,QrySaveLocal,QryClosePromptSave,SetFormat,LocalUnprotect,"
      + "CloseAfterSave,NoPromptAfterSave,MakeThumbnail,IgnoreFile,PopMsgBoxOnClose,DisableExlEventWhenGetFinger,ProtectOnOpen,"
      + "ExportFileType,CalculationFormula,CalculationFormulaUpd,TimingSave,TimingSaveInterval,TimingSaveIntervalUnit,InheritNFS,"
      + "SaveFileInNFS,UseWfPrintRead,PrintTimes,ProtectOnExport,ProtectOnExportChg,AllowSysCol,MergeLink,RuleCycle,ForbiddenCopyNew,"
      + "AutoFillRtfId,WaterMarkingUseType,ExportSysCol,EnableShareDoc,LockSyncData,ThumbShowInGrid,MouseEnterShowPic,RelDocSelfDel,"
      + "RelDocAdminDel,PasteKeepFormula", I);
    AddFk("ES_Tmp", "ES_TmpProp", "RtId", "RtId", Enum_DelAction.cascade);

    AddSubTable("ES_TMP_CAXPROP", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One);
    Sub("ES_TMP_CAXPROP", "RT_ID,BIND_CAXDOCTYPE", S, "RT_ID");
    Sub("ES_TMP_CAXPROP", "OP,DOC_MATCH", I);
    AddFk("ES_Tmp", "ES_TMP_CAXPROP", "RtId", "RT_ID", Enum_DelAction.cascade);

    // Sheets, pictures and watermarks use Enum_SaveAction.none, so this repository's save does not
    // write them.
    AddSubTable("ES_TmpSheet", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
    Sub("ES_TmpSheet", "RtId,SheetNo,SheetName", S, "RtId");
    // SheetId is a second key field beside RtId from the previous line.
    Sub("ES_TmpSheet", "SheetId,R1,C1,Rn,Cn,IfProtect", I, "SheetId");
    AddFk("ES_Tmp", "ES_TmpSheet", "RtId", "RtId", Enum_DelAction.cascade);

    AddSubTable("ES_TmpPic", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
    // RtId is not a key here; pictures are keyed by PicNo alone.
    Sub("ES_TmpPic", "RtId,FileType", S);
    Sub("ES_TmpPic", "PicNo", S, "PicNo");
    Sub("ES_TmpPic", "H,W,L,T,Sh,R,C,IsNew,UseType,IsMove", I);
    Sub("ES_TmpPic", "Img", B);
    AddFk("ES_Tmp", "ES_TmpPic", "RtId", "RtId", Enum_DelAction.cascade);

    AddSubTable("ES_TmpWaterMarking", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
    Sub("ES_TmpWaterMarking", "RtId", S, "RtId");
    // Together with RtId, the key is RtId, SheetId and UseFor, giving one watermark row per sheet
    // and use.
    Sub("ES_TmpWaterMarking", "SheetId,UseFor", I, "SheetId,UseFor");
    Sub("ES_TmpWaterMarking", "WaterMarkingStyle,WaterMarkingFontSize,WaterMarkingFontColor,WaterMarkingAngle,WaterMarkingOpacity,"
      + "WaterMarkingPosition,ImgWidth,ImgHeight", I);
    Sub("ES_TmpWaterMarking", "WaterMarkingContent,WaterMarkingFontName,WaterMarkingImageFormat", S);
    Sub("ES_TmpWaterMarking", "WaterMarkingImage", B);
    AddFk("ES_Tmp", "ES_TmpWaterMarking", "RtId", "RtId", Enum_DelAction.cascade);

    _Init_MbTables("ES_Tmp", "RtId", "LinkId");

    AddSubTable("ES_RepCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
    Sub("ES_RepCase", "RcId", S, "RcId");
    Sub("ES_RepCase", "RtId,WiId", S);
    Sub("ES_RepCase", "LockState,LockInServer,LockDeleteState,LockDeleteInServer,HidState,HidInServer", I);
    AddFk("ES_Tmp", "ES_RepCase", "RtId", "RtId", Enum_DelAction.restrict);

    // Read only: the rows a list of templates is filtered by (a user's rights, agents, fields,
    // tables, workflows, menus, data).
    AddSubTable(TableConstStr.ES_v_TmpAclUser);
    Sub(TableConstStr.ES_v_TmpAclUser, "RtId", S);
    Sub(TableConstStr.ES_v_TmpAclUser, "ObjId,UserId,R,C,U,D,InitData,Export", I);
    // These view tables have no save action, and their foreign keys use Enum_DelAction.none,
    // unlike the cascading and restricting keys above.
    AddFk(TableConstStr.ES_v_TmpAclUser, "ObjId", "ObjId", Enum_DelAction.none);
    AddSubTable(TableConstStr.ES_v_TmpAclUser_r);
    Sub(TableConstStr.ES_v_TmpAclUser_r, "RtId,ExpSpec,ByFlds,HiddenFlds", S);
    Sub(TableConstStr.ES_v_TmpAclUser_r, "ObjId,UserId,C,U,D,Prt,Export,ExportList,SelfUpd,ReadScope,PartInProc,FillBySub,Lock,Unlock,InitData,"
      + "InitPic,CanWatchWfProc,BatchUpd", I);
    AddFk(TableConstStr.ES_v_TmpAclUser_r, "ObjId", "ObjId", Enum_DelAction.none);
    AddSubTable(TableConstStr.ES_v_ValidAgent);
    Sub(TableConstStr.ES_v_ValidAgent, "RtId", S);
    Sub(TableConstStr.ES_v_ValidAgent, "UserId,AgentUserId", I);
    AddFk(TableConstStr.ES_v_ValidAgent, "RtId", "RtId", Enum_DelAction.none);
    AddSubTable(TableConstStr.ES_v_Rtfs);
    Sub(TableConstStr.ES_v_Rtfs, "RtId", S);
    Sub(TableConstStr.ES_v_Rtfs, "RtfId,BaseType", I);
    AddFk(TableConstStr.ES_v_Rtfs, "RtId", "RtId", Enum_DelAction.none);
    AddSubTable(TableConstStr.ES_Rtts);
    Sub(TableConstStr.ES_Rtts, "RtId", S);
    Sub(TableConstStr.ES_Rtts, "RttId,Style", I);
    AddFk(TableConstStr.ES_Rtts, "RtId", "RtId", Enum_DelAction.none);
    AddSubTable(TableConstStr.ES_WorkFlow);
    Sub(TableConstStr.ES_WorkFlow, "RtId", S);
    AddFk(TableConstStr.ES_WorkFlow, "RtId", "RtId", Enum_DelAction.none);
    AddSubTable(TableConstStr.ES_v_UserMenu);
    Sub(TableConstStr.ES_v_UserMenu, "ItmType", S);
    Sub(TableConstStr.ES_v_UserMenu, "ObjId,UserId,ObjType", I);
    AddFk(TableConstStr.ES_v_UserMenu, "ObjId", "ObjId", Enum_DelAction.none);
    AddSubTable("ES_v_TmpUserData");
    Sub("ES_v_TmpUserData", "RtId", S);
    Sub("ES_v_TmpUserData", "UserId", I);
    AddFk("ES_v_TmpUserData", "RtId", "RtId", Enum_DelAction.none);
  }
  /// <summary>
  /// Connects at construction, unlike the parameterless constructor.
  /// </summary>
  public cTmpRepo(CESTypeConnState st, string otherDB = "", string localDbKey = "")
  {
    Connect(st, otherDB, localDbKey);
  }

  public void Connect(CESTypeConnState st, string otherDB = "", string
      localDbKey = "")
  {
    base.Connect(st, otherDB, localDbKey);
    // Passes the repository itself rather than its accessor, so azz joins through this object.
    this.azz.JoinTrans(this);

  }
    
    public void Connect(ObraVan.IDBAccessor dba){
        base.Connect(dba);

        // m_oDba is read after base.Connect has run, so azz gets the accessor the base call leaves
        // there.
        this.azz.JoinTrans(this.m_oDba);
    }

  public void ConnectLocal(string key = "", string fileName = "")
  {
    base.ConnectLocal(key, fileName);
    // Same order: azz joins whatever accessor base.ConnectLocal leaves in m_oDba.
    this.azz.JoinTrans(this.m_oDba);
    

    }

    public void JoinTrans(ObraVan.IDBAccessor dba)
    {
        base.JoinTrans(dba);
        // azz joins m_oDba, not dba directly, after the base join has run.
        this.azz.JoinTrans(this.m_oDba);
    }
    
    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        // Here the operator x itself is passed on, the same object the base joined.
        this.azz.JoinTrans(x);
    }

}
