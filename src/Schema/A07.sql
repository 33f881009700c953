-- Part A07: form templates (ES_Tmp beside their business object ES_BO, with workbook, properties,
-- sheets, pictures, watermarks, history, operation groups, actions and notices) and the report
-- tables and fields that map sheet areas to data tables (ES_Rtts, ES_Rtfs and the bindings of a
-- field: links, standards, signatures, file properties, attached fields).
-- The class tree (ES_TmpClass, ES_v_TmpClass(Tree), ES_p_AdjustClassPath) and the access views
-- (ES_v_TmpAclUser, ES_v_UserMenu, ES_v_UserAgent) come from part A04; the standards' tables
-- (ES_FillStd, ES_RTF_STD, ES_RTF_IDBIND, ES_IdPart) from part A06; the watermarks
-- (ES_TmpWaterMarking) from part A18.
-- @ESSystem
-- Conditions on a template's filed records that raise notices, per application.
create table if not exists ES_TmpNotice (RtId varchar(20) not null, AppId int not null, Expr varchar(1500), Spec text,
  ExpHasDate int not null default 0, HasEndTime int not null default 0, ValidDays int not null default 0, primary key (RtId, AppId));
do $d$ begin
  if to_regclass('essystem.es_application') is not null then
    create or replace view ES_v_TmpNotice as select n.*, a.Db from ES_TmpNotice n left join ES_Application a on a.AppId = n.AppId;
  else
    create or replace view ES_v_TmpNotice as select n.*, cast(null as varchar(256)) as Db from ES_TmpNotice n;
  end if;
end $d$;

-- @App
-- A template (RtId "sysid.1"): number, name, protection, lock / delete-lock / hide rules on its
-- filed records (expression text, compiled spec, the tables and join they read, date dependence),
-- record summary (index), version and checkout.
create table if not exists ES_Tmp (RtId varchar(20) primary key, ObjId int, RtNo varchar(50), RtName varchar(100), State int default 0,
  ClassId int default 0, QryOnly int default 0, ProtectType int default 0, RtPwd varchar(500), IfMakeWeb int default 0, Ver int default 0,
  IndexType int default 0, IndexDesc varchar(2000), IndexSpec varchar(2000), HasNoticeExp int default 0, FileFormat int default 1,
  IsCaxForm int default 0, OrdNum int default 0, HasGrp int default 0, CreUId int default 0,
  IfLockByExp int default 0, LockExpText varchar(2000), LockExpSpec text, LockDependDate int default 0, LockDts varchar(1000),
  LockJoinCond varchar(4000),
  IfLockDeleteByExp int default 0, LockDeleteExpText varchar(2000), LockDeleteExpSpec text, LockDeleteDependDate int default 0,
  LockDeleteDts varchar(1000), LockDeleteJoinCond varchar(4000),
  IfHidByExp int default 0, HidExpText varchar(2000), HidExpSpec text, HidDependDate int default 0, HidDts varchar(1000),
  HidJoinCond varchar(4000),
  IfCheckout int default 0, CheckoutBy int default 0, CheckoutByName varchar(50), CheckoutBySesId varchar(50),
  UpdTime timestamp default getdate());
create unique index if not exists ES_Tmp_ObjId on ES_Tmp (ObjId);
-- The workbook file and the web form's CSS.
create table if not exists ES_TmpAdd (RtId varchar(20) primary key, TmpFile bytea, Css bytea, UpdTime timestamp);
alter table ES_TmpAdd add column if not exists UpdTime timestamp;
-- Protection, saving, printing and filling settings (flags are 0/1).
create table if not exists ES_TmpProp (RtId varchar(20) primary key, SelLockedCell int default 0, LockFormula int default 0,
  NoPaste int default 0, PasteVOnly int default 0, CheckValid int default 0, CheckDataType int default 0, SaveFile int default 0,
  PopWinOnSave int default 0, PromptNext int default 0, PromptNextSilent int default 0, PromptPrint int default 0,
  WebFillable int default 0, CanDownload int default 0, NoSaveNoPrint int default 0, QrySaveLocal int default 0,
  QryClosePromptSave int default 0, SetFormat int default 0, LocalUnprotect int default 0, CloseAfterSave int default 0,
  NoPromptAfterSave int default 0, MakeThumbnail int default 0, IgnoreFile int default 0, PopMsgBoxOnClose int default 0,
  DisableExlEventWhenGetFinger int default 0, ProtectOnOpen int default 0, ExportFileType int default 0,
  CalculationFormula int default 0, CalculationFormulaUpd int default 0, TimingSave int default 0, TimingSaveInterval int default 0,
  TimingSaveIntervalUnit int default 0, InheritNFS int default 1, SaveFileInNFS int default 0, UseWfPrintRead int default 1,
  PrintTimes int default 0, ProtectOnExport int default 0, ProtectOnExportChg int default 0, AllowSysCol int default 0,
  MergeLink int default 0, RuleCycle int default 0, ForbiddenCopyNew int default 0, AutoFillRtfId int default 0,
  AutoSaveFillRtfIds varchar(4000), WaterMarkingUseType int default 0, ExportSysCol int default 0, EnableShareDoc int default 0,
  LockSyncData int default 0, ThumbShowInGrid int default 0, MouseEnterShowPic int default 0, RelDocSelfDel int default 0,
  RelDocAdminDel int default 0, PasteKeepFormula int default 0);
-- CAX (drawing) properties of a template.
create table if not exists ES_TMP_CAXPROP (RT_ID varchar(20) primary key, BIND_CAXDOCTYPE varchar(200), OP int default 0,
  DOC_MATCH int default 0);
-- The sheets of the workbook: first row and column, size, protection.
create table if not exists ES_TmpSheet (RtId varchar(20) not null, SheetId int not null, SheetNo varchar(50), SheetName varchar(256),
  R1 int default 0, C1 int default 0, Rn int default 0, Cn int default 0, IfProtect int default 0, primary key (RtId, SheetId));
-- Pictures the template shows (numbered by SysIdPicNo) and where they sit.
create table if not exists ES_TmpPic (PicNo varchar(20) primary key, RtId varchar(20), FileType varchar(20), Img bytea, H int default 0,
  W int default 0, L int default 0, T int default 0, Sh int default 0, R int default 0, C int default 0, IsNew int default 0,
  UseType int default 0, IsMove int default 0);
create index if not exists ES_TmpPic_RtId on ES_TmpPic (RtId);
-- Print settings of the sheets (page header, margins, print area, overprint fields ...).
create table if not exists ES_SheetProp (RtId varchar(20) not null, PropType int not null, PropName varchar(20) not null,
  SheetId int not null default 0, PropValue1 text, PropValue2 text, DisplayValue text, UpdTime timestamp default getdate(),
  primary key (RtId, PropType, PropName, SheetId));
-- Earlier versions of a template's workbook and CSS.
create table if not exists ES_TmpHistory (Id int primary key, RtId varchar(20), TmpFile bytea, Css bytea, CreUId int, CreUName varchar(50),
  CreTime timestamp default getdate());
-- Operation groups (rules run by one button) and their rules in run order.
create table if not exists ES_Tmp_OpGroup (OpGroupId int primary key, OpGroupName varchar(50), RunType int default 0, FormOp varchar(15),
  RtId varchar(20), CreTime timestamp, CreUId int, CreUName varchar(50), UpdTime timestamp default getdate(), UpdUId int,
  UpdUName varchar(50));
create table if not exists ES_Tmp_OpGroupRules (OpGroupId int not null, RuleId varchar(20) not null, RuleType int default 0,
  OrdNo int default 0, UpdTime timestamp default getdate(), primary key (OpGroupId, RuleId));
-- Actions of a template: what a cell or field (ObjType/ObjId on SheetName) does when triggered.
create table if not exists ES_TmpAction (RtId varchar(20) not null, SheetName varchar(256), ObjId int default 0, ObjType int default 0,
  Trigger int default 0, Type int default 0, Target varchar(500), JumpType int default 0, TriggerLink int default 0,
  UpdTime timestamp default getdate());
create index if not exists ES_TmpAction_RtId on ES_TmpAction (RtId);

-- Report tables: a sheet area of a template over a data table (Style 1 simple, 2 cross, 3 by row,
-- 4 by column), with its order and grouping.
create table if not exists ES_Rtts (RttId int primary key, RtId varchar(20), SheetId int default 0, DtId int, OccurNo int default 0,
  Style int default 1, Extendable int default 0, Extendable1 int default 0, IfHidden int default 0, Num int default 0, Alias varchar(200),
  HasGrp int default 0, Required int default 0, SysFldOrd varchar(200), ShowType int default 0, StatisticPos int default 0,
  StatisticType int default 0, LabelColor int default -1, NotSaveEmptyVal int default 0, UpdTime timestamp default getdate());
create unique index if not exists ES_Rtts_RtDt on ES_Rtts (RtId, DtId);
-- Report fields: a cell range of a report table over a data field, with its layout, rules and
-- bindings (standard, link, fingerprint match, print).
create table if not exists ES_Rtfs (RtfId int primary key, RtId varchar(20), SheetId int default 0, FldId int, RttId int,
  HeadMark int default 0, OccurNo int default 0, RtfNo int default 0, DataRng varchar(20), Rf int default 0, Rt int default 0,
  Cf int default 0, Ct int default 0, IsIndex int default 0, FullName varchar(200), "notnull" int default 0, NotNullCond text,
  NotNullCondSpec text, NotNullCondDistinct int default 0, IfHidden int default 0, NoClear int default 0, Locked int default 0,
  FldAlias varchar(100), FldPrompt varchar(1500), FillPrompt varchar(1500), OrdNo int default 0, OrdType int default 0,
  GrpNo int default 0, GrpOrdType int default 0, Overprint int default 0, NotPrint int default 0, IsFindFld int default 0,
  LogUpd int default 0, IsMerge int default 0, MergeDependFld int default 0, FldSpecial int default 0, DataFormat text,
  DFApplyToStdList int default 0, InputFingerPrint int default 0, RtnTypeOnFpMatched int default 0, RtnOnFpMatched varchar(256),
  RtnOnFpMatchFail varchar(256), ScopeOfFpMatch int default 0, RtfIdForFpMatch int default 0, FldMeanForFpMatch int default 0,
  FpTmpSource int default 0, FpTmpDtId int default 0, FpTmpFldId int default 0, ShowFldId int default 0, LinkType int default 0,
  LinkOpSpec text, OpCondSpec text, StdType int default 0, TreeFilter text, DateAutoPopup int default 0,
  StdId int default 0, LinkRtFld int default 0, TreeFilterSpec text, ListGrpSpec text, TreeSeparateFill int default 0,
  StdLstIsMultiSel int default 0, ListFill text, ListFillSpec text, InExprWfLink int default 0, InExprTmpLock int default 0,
  InExprTmpNotice int default 0, LinkRt varchar(20), LinkFld int default 0, StdValRefresh int default 0,
  UpdTime timestamp default getdate());
create index if not exists ES_Rtfs_RttId on ES_Rtfs (RttId);
create unique index if not exists ES_Rtfs_RtFld on ES_Rtfs (RtId, FldId);
-- A field's links to other templates or addresses (No orders them; OpCond picks among optional ones).
create table if not exists ES_RtfLink (RtfId int not null, No int not null, RtId varchar(20), Url varchar(200), Para varchar(1000),
  EditMode int default 0, LinkIgnoreFill int default 0, OpCond text, CheckAuth int default 0, CloseOriCase int default 0,
  UpdTime timestamp default getdate(), primary key (RtfId, No));
-- Signature fields: the fields a signature covers.
create table if not exists ES_SignFld (RtfId int not null, StdId int not null, BindRtfIds varchar(1000), UseSignPad int default 0,
  UseHW int default 0, UpdTime timestamp default getdate(), primary key (RtfId, StdId));
-- File fields: which other field receives a property (name, size ...) of the file.
create table if not exists ES_Rtf_FilePropBind (RtfId int not null, Type int not null default 0, BindRtfId int not null default 0,
  UpdTime timestamp default getdate(), primary key (RtfId, Type));
-- Parts of an OCR standard and of an information-collection standard.
create table if not exists ES_OCRParts (StdId int not null, PartId int not null, PartName varchar(50), PartType int default 0,
  primary key (StdId, PartId));
create table if not exists ES_InfoCollectionPart (StdId int not null, PartId int not null, PartName varchar(50), No int default 0,
  BaseType int default 1, UpdTime timestamp default getdate(), primary key (StdId, PartId));
-- Attached fields of a report table: a field of another table joined in (AttchType 2) or an
-- expression computed over the record (1).
create table if not exists ES_AttchFld (Id int primary key, RtId varchar(50), RttId int, Dt varchar(500), JoinCond varchar(2000),
  Name varchar(100), AttchType int default 0, AttchExpr varchar(2000), AttchExprSpec varchar(4000), No int default 0);

-- Report tables with their data table (name, state, data source) and template and sheet names.
create or replace view ES_v_Rtts as select r.*, t.DtName, t.RealName, t.State, t.DsId, t.FDsName as DsName, t.RefName,
  t.SupportTrans, t.BuiltIn, m.RtName, s.SheetName, t.DbmsType
  from ES_Rtts r left join ES_v_DataTable t on t.DtId = r.DtId left join ES_Tmp m on m.RtId = r.RtId
  left join ES_TmpSheet s on s.RtId = r.RtId and s.SheetId = r.SheetId;
-- Report fields with their data field and its domain (decimals, time format, file, barcode,
-- signature, OCR ...), data table, table layout, template name and first standard.
create or replace view ES_v_Rtfs as select f.*, df.DataType, df.DtId, df.FldName, df.FldNo, df.BaseType, df.InnerType, df.IsIdentity,
  df.RealName, df.IfPk, df.PicType, df.L, coalesce(dd.D, 0) as D, df.IsVirtual, df.DataEncrypt, df.DataDecrypt,
  coalesce(dd.TimeFmt, 0) as TimeFmt,
  case when df.BaseType = 3 then 30 + coalesce(dd.TimeFmt, 0) when df.BaseType in (1, 4) then 10
    when df.BaseType = 7 and coalesce(dd.IsMulti, 0) = 1 then 71 else 0 end as SpecialBaseType,
  m.RtName, coalesce(dd.IsUrl, 0) as IsUrl, dd.FileSizeLimit, dd.FileExt, coalesce(dd.Is2dBarcode, 0) as Is2dBarcode,
  coalesce(dd.IsSignature, 0) as IsSignature, coalesce(dd.IsOCR, 0) as IsOCR, coalesce(dd.LocType, 0) as LocType, dd.IgnoreChar,
  coalesce(dd.AutoCompress, 0) as AutoCompress, t.DtName, t.RefName as DtRefName, t.State, r.Style,
  fs.StdName, coalesce(fs.BuiltInId, 0) as StdBuiltInId, coalesce(rs.AutoIdGen, 0) as AutoIdGen, coalesce(rs.StdMia, 0) as StdMia
  from ES_Rtfs f left join ES_DataField df on df.FldId = f.FldId left join ES_DataDomain dd on dd.DomainName = df.DataType
  left join ES_DataTable t on t.DtId = df.DtId left join ES_Rtts r on r.RttId = f.RttId left join ES_Tmp m on m.RtId = f.RtId
  left join lateral (select * from ES_RTF_STD s where s.RtfId = f.RtfId order by s.No limit 1) rs on true
  left join ES_FillStd fs on fs.StdId = rs.StdId;
-- A field's links, standards, auto-number bindings and file-property bindings with the names they point to.
create or replace view ES_v_RtfLink as select l.*, t.RtName from ES_RtfLink l left join ES_Tmp t on t.RtId = l.RtId;
create or replace view ES_v_RtfStd as select s.*, fs.StdName, fs.StdType, d.DtName, f.RtId, f.RttId, f.RtfNo, t.RtName as LinkRtName
  from ES_RTF_STD s left join ES_FillStd fs on fs.StdId = s.StdId left join ES_DataTable d on d.DtId = fs.DtId
  left join ES_Rtfs f on f.RtfId = s.RtfId left join ES_Tmp t on t.RtId = s.LinkRtId;
create or replace view ES_v_RtfIdBind as select b.*, p.No, p.PartType, p.SysVar, p.YmdStyle, p.FixText, p.NumLen,
  cast(null as varchar(50)) as PartName, df.FldName as BindRtfName, bf.RttId as BindRttId, rf.RtId, rf.RttId
  from ES_RTF_IDBIND b left join ES_IdPart p on p.StdId = b.StdId and p.PartId = b.PartId
  left join ES_Rtfs bf on bf.RtfId = b.BindRtfId left join ES_DataField df on df.FldId = bf.FldId
  left join ES_Rtfs rf on rf.RtfId = b.RtfId;
create or replace view ES_v_Rtf_FilePropBind as select b.*, df.FldName as BindRtfName, rf.RtId, rf.RttId
  from ES_Rtf_FilePropBind b left join ES_Rtfs bf on bf.RtfId = b.BindRtfId left join ES_DataField df on df.FldId = bf.FldId
  left join ES_Rtfs rf on rf.RtfId = b.RtfId;
-- For each report field (RtfId, RttId), the other report fields over the same data field, with their template
-- (RtId1, RtName1): what keeps a field's data field and column, or a table's physical table, in use.
create or replace view ES_v_RtfMatchOnSameFld as select f.FldId, df.FldName, f.RtfId, f.RttId, o.RtId as RtId1, t.RtName as RtName1
  from ES_Rtfs f join ES_DataField df on df.FldId = f.FldId join ES_Rtfs o on o.FldId = f.FldId and o.RtfId <> f.RtfId
  left join ES_Tmp t on t.RtId = o.RtId;
-- Text compared with an int: SQL Server converts the text to a number, PostgreSQL has no such operator. A text
-- (or varchar) value equals an int when it holds that number (cTmpRepo.GetDependViews: es_v_dataref.RefId = DtId).
create or replace function ES_f_TextEqInt(t text, i int) returns boolean language sql immutable as $p$
  select case when t ~ '^\s*[-+]?[0-9]+\s*$' then cast(t as numeric) = i end;
$p$;
do $d$ begin
  if not exists (select 1 from pg_operator where oprname = '=' and oprnamespace = current_schema()::regnamespace
                 and oprleft = 'text'::regtype and oprright = 'int'::regtype) then
    create operator = (leftarg = text, rightarg = int, function = ES_f_TextEqInt);
  end if;
end $d$;
-- The designers of a template.
create or replace view ES_v_TmpDesigner as select d.UserId, t.RtId, d.UserName, d.Qry, d.ReWrite, d.Map, d.Dgn
  from ES_v_DesignAcl d join ES_Tmp t on t.ObjId = d.ObjId;
-- What a template depends on: the objects its rules, summary and notice name (DependOnType is the
-- kind of reference, DependOnId the object), and those of its custom read scopes.
do $d$ begin
  if to_regclass('es_dataref') is not null then
    create or replace view ES_v_TmpRef as
      select r.RefId as RtId, r.RefType as DependOnType, cast(r.ObjId as varchar(20)) as DependOnId from ES_DataRef r
        where r.RefType in (7, 8, 14, 15, 18)
      union select r.MainRefId, r.RefType, cast(r.ObjId as varchar(20)) from ES_DataRef r
        where r.RefType = 12 and coalesce(r.MainRefId, '') <> '';
  else
    create or replace view ES_v_TmpRef as select cast(null as varchar(20)) as RtId, 0 as DependOnType, cast(null as varchar(20)) as DependOnId where false;
  end if;
end $d$;
-- The rights each user has on each template, one row per entry (as ES_v_TmpAclUser), which a fill
-- or read is answered from.
create or replace view ES_v_TmpAclUser_r as select a.*, r.RtId from ES_v_BOAclUser a join ES_f_RtObj() r on r.ObjId = a.ObjId and r.ObjType = 1;
-- The templates an agent may handle for a user (see ES_v_UserAgent).
create or replace view ES_v_ValidAgent as select * from ES_v_UserAgent;
-- The templates a user has filed records of.
do $d$ begin
  if to_regclass('es_repcase') is not null then
    create or replace view ES_v_TmpUserData as select distinct RtId, FillUser as UserId from ES_RepCase;
  else
    create or replace view ES_v_TmpUserData as select cast(null as varchar(20)) as RtId, 0 as UserId where false;
  end if;
end $d$;
-- Templates with their object's class: its Path and OrdPath (cMenuRepo.GetWiTree files the to-do tree under them).
create or replace view ES_v_Tmp as select t.RtId, t.RtName, t.HasGrp, c.Path, c.OrdPath, t.OrdNum, t.RtNo, t.ObjId
  from ES_Tmp t left join ES_BO b on b.ObjId = t.ObjId left join ES_TmpClass c on c.ClassId = b.ClassId;
-- A user's recently opened templates and the templates of his recent new records (ES_URecent RecType 1 and 3,
-- Enum_URecType), newest with the highest RecNo (ESUserRepo.GetRecentNewCase, RefreshUiCustom, which also reads the shortcuts).
create or replace view ES_v_RecentOpenTmp as select r.UserId, t.RtId, t.RtName, r.RecNo
  from ES_URecent r join ES_Tmp t on t.RtId = r.Pk1 where r.RecType = '1';
create or replace view ES_v_RecentNewCase as select r.UserId, t.RtId, t.RtName, r.RecNo, coalesce(p.WebFillable, 0) as WebFillable
  from ES_URecent r join ES_Tmp t on t.RtId = r.Pk1 left join ES_TmpProp p on p.RtId = t.RtId where r.RecType = '3';
-- A user's shortcuts to new records (ES_NewRepBar) with their template's number and name.
create or replace view ES_v_UserShortcut as select b.UserId, b.RtId, t.RtNo, t.RtName from ES_NewRepBar b left join ES_Tmp t on t.RtId = b.RtId;
-- Notice conditions of this application's templates, with the template's name and object.
create or replace view ES_v_TmpNotice as select n.*, v.Db, t.RtName, t.ObjId
  from essystem.ES_TmpNotice n join ES_Tmp t on t.RtId = n.RtId left join essystem.ES_v_TmpNotice v on v.RtId = n.RtId and v.AppId = n.AppId;
-- Pairs of data tables mapped by the same template, each with itself too (ESDBTableRepo: the tables a rule on one of them
-- may also read, and whether a template of the table has a workflow).
create or replace view ES_v_DtOnSameRt as select distinct a.RtId, a.DtId as DtId1, d1.DtName as DtName1, d1.State as State1,
  b.DtId as DtId2, d2.DtName as DtName2, d2.State as State2
  from ES_Rtts a join ES_Rtts b on b.RtId = a.RtId join ES_DataTable d1 on d1.DtId = a.DtId join ES_DataTable d2 on d2.DtId = b.DtId;
