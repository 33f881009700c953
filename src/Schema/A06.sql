-- Part A06: field standards (auto-numbering, dropdowns, trees, lists, form controls), their class
-- tree and the bindings of standards to fields.
-- @App
-- The fields a standard (or a query) reads, shows or returns: Op tells the role of the field.
create table if not exists ES_StdFld (StdId int not null, FldId int not null, Op int not null default 0, IsReturn int not null default 0,
  OrdType int not null default 0, GrpInList int not null default 0, HiddenInList int not null default 0, DispName varchar(50),
  Num int not null default 0, TreeId int not null default 0, TreeFldId int not null default 0, DispTotal int not null default 0,
  IsFilter int not null default 0, DataFormat text, Alias varchar(50), LinkType int not null default 0, LinkOpSpec text,
  UpdTime timestamp, primary key (StdId, FldId, Op));
-- Standards of every kind (StdType 2 auto number, 3 dropdown, 4 tree, 5 list, 7 2-D barcode,
-- 12 form control ...); a deleted class leaves its standards in class 0.
create table if not exists ES_FillStd (StdId int primary key, StdName varchar(100) not null, StdType int not null default 0,
  BuiltIn int not null default 0, BuiltInId int not null default 0, DsType int not null default 0, DtId int not null default 0,
  Filter varchar(1500), Expr text, GrpExpr text, SortFlds varchar(4000), CreUId int, CreUName varchar(50), CreTime timestamp,
  UpdUId int, UpdUName varchar(50), UpdTime timestamp, OtherCanUpd int not null default 1, UseIsNull int not null default 0,
  ClassId int not null default 0);
create unique index if not exists ES_FillStd_Name on ES_FillStd (StdName, StdType);
-- The class tree of the standards: Path is ".id.id." from the root, FullName the names joined,
-- OrdPath the orders of the levels (ES_p_AdjustStdClassPath keeps them).
create table if not exists ES_StdClass (ClassId int primary key, SuperId int not null default 0, ClassName varchar(50) not null,
  FullName varchar(1500), OrdNum int not null default 0, OrdPath varchar(200), Path varchar(200), StdType int not null default 0,
  UpdTime timestamp);
create unique index if not exists ES_StdClass_Name on ES_StdClass (SuperId, ClassName, StdType);
-- Fixed values of dropdowns, trees (with key and parent key) and form controls.
create table if not exists ES_StdValSet (StdId int not null, VNo int not null, Value varchar(500), K varchar(500), Fk varchar(500),
  UpdTime timestamp, primary key (StdId, VNo));
create table if not exists ES_StdTree (StdId int primary key, LeafOnly int not null default 0, Style int not null default 0,
  KeyLen varchar(100), OrdBy int not null default 0, Ord int not null default 0, SplitChar varchar(10), IsDistinct int not null default 0,
  UpdTime timestamp);
create table if not exists ES_StdList (StdId int primary key, HasGrp int not null default 0, IsDistinct int not null default 0,
  ShowByFilter int not null default 0, NoPage int not null default 0, RepeatSel int not null default 0, PageSize int not null default 0,
  QryType int not null default 0, ThumbShowInGrid int not null default 0, MouseEnterShowPic int not null default 0, UpdTime timestamp);
create table if not exists ES_StdFormControl (StdId int primary key, ControlType int not null default 0, MaxOfRow int not null default 3,
  UpdTime timestamp);
-- Auto numbering: the rule, its parts, a counter per prefix (ES_IdRec), the numbers handed out
-- (ES_IdUsed: State 1 issued, 2 saved, 3 released to the session) and the freed ones (ES_IdDel).
create table if not exists ES_IdRule (StdId int primary key, Pattern varchar(200), Sample varchar(200), ReUse int not null default 0,
  GenAtSave int not null default 0, UpdTime timestamp);
create table if not exists ES_IdPart (StdId int not null, PartId int not null, No int not null default 0, PartType int not null default 0,
  SysVar int not null default 0, YmdStyle int not null default 0, FixText varchar(20), NumLen int not null default 0, UpdTime timestamp,
  primary key (StdId, PartId));
create table if not exists ES_IdRec (StdId int not null, Prefix varchar(200) not null, MaxNum int not null default 0, GenDate timestamp,
  primary key (StdId, Prefix));
create table if not exists ES_IdUsed (StdId int not null, TheId varchar(200) not null, SesId varchar(20), RcId varchar(20), WiId varchar(20),
  State int not null default 1, Prefix varchar(200), Prefix_1 varchar(200), Ymd timestamp, Yy int, Mm int, Dd int, primary key (StdId, TheId));
create table if not exists ES_IdDel (StdId int not null, TheId varchar(200) not null, Prefix varchar(200), Prefix_1 varchar(200),
  Ymd timestamp, Yy int, Mm int, Dd int, RcId varchar(20) not null default '', primary key (StdId, TheId));
-- How report fields use standards and which fields feed the parts of their auto numbers.
create table if not exists ES_RTF_STD (StdId int not null, RtfId int not null, No int not null default 0, OpCond text, Filter text,
  FilterSpec text, FilterSpecListGrp text, TreeSeparateFill int not null default 0, ListMultiSel int not null default 0, ListFill text,
  AutoIdGen int not null default 0, NoBindNoId int not null default 0, NewIdBindChg int not null default 0, StdValRefresh int not null default 0,
  FilterNoMatch int not null default 0, TreeRtnType int not null default 0, UseTypeOf2dBarcode int not null default 0,
  BarcodeMia int not null default 0, BarcodeContainFldName int not null default 0, DistinctFromSelf int not null default 0,
  CheckDescendant int not null default 0, StdMia int not null default 0, AutoPopup int not null default 0, LimitExpand int not null default 0,
  MergeFill int not null default 0, SeparatorChar varchar(10), SortByNode int not null default 0, DropdownMode int not null default 0,
  LinkRtId varchar(20), LinkType int not null default 0, UpdTime timestamp, primary key (StdId, RtfId));
create table if not exists ES_RTF_IDBIND (StdId int not null, RtfId int not null, PartId int not null, BindRtfId int not null default 0,
  UpdTime timestamp, primary key (StdId, RtfId, PartId));

create or replace view ES_v_StdClass as select c.ClassId, c.SuperId, c.ClassName, c.FullName, c.OrdNum, c.OrdPath, c.Path, c.StdType,
  c.UpdTime, coalesce(s.FullName, '') as SuperFullName, greatest(array_length(string_to_array(trim(both '.' from coalesce(c.Path, '')), '.'), 1), 1) as Level
  from ES_StdClass c left join ES_StdClass s on s.ClassId = c.SuperId;
create or replace view ES_v_FillStd as select f.StdId, f.StdName, f.StdType, f.BuiltIn, f.BuiltInId, f.DsType, f.DtId, f.Filter, f.Expr,
  f.GrpExpr, f.SortFlds, f.CreUId, f.CreUName, f.CreTime, f.UpdUId, f.UpdUName, f.UpdTime, f.OtherCanUpd, f.UseIsNull, f.ClassId,
  c.ClassName, c.Path, c.FullName as ClassFullName, c.Level, c.OrdNum, c.OrdPath, t.DtName
  from ES_FillStd f left join ES_v_StdClass c on c.ClassId = f.ClassId left join ES_DataTable t on t.DtId = f.DtId;
create or replace view ES_v_AutoId as select f.*, r.Pattern, r.Sample, r.ReUse, r.GenAtSave
  from ES_v_FillStd f left join ES_IdRule r on r.StdId = f.StdId where f.StdType = 2;
-- The numbers issued and saved, as the session repository reads them when a session ends.
create or replace view ES_v_IdUsed as select TheId, StdId, SesId, RcId, WiId, State, Prefix, Prefix_1, Ymd, Yy, Mm, Dd from ES_IdUsed;
-- A dropdown's or form control's value field (Op 1 / 11) and sort field (Op 10 / 12).
create or replace view ES_v_StdDropdown as select f.*, v.FldId as VFldId, vf.FldName as VFldName, o.FldId as OrdFldId,
  ofl.FldName as OrdFldName, coalesce(o.OrdType, 0) as OrdType
  from ES_v_FillStd f left join ES_StdFld v on v.StdId = f.StdId and v.Op = 1 left join ES_DataField vf on vf.FldId = v.FldId
  left join ES_StdFld o on o.StdId = f.StdId and o.Op = 10 left join ES_DataField ofl on ofl.FldId = o.FldId where f.StdType = 3;
create or replace view ES_v_StdFormControl as select f.*, v.FldId as VFldId, vf.FldName as VFldName, o.FldId as OrdFldId,
  ofl.FldName as OrdFldName, coalesce(o.OrdType, 0) as OrdType, coalesce(c.ControlType, 0) as ControlType, coalesce(c.MaxOfRow, 3) as MaxOfRow
  from ES_v_FillStd f left join ES_StdFormControl c on c.StdId = f.StdId
  left join ES_StdFld v on v.StdId = f.StdId and v.Op = 11 left join ES_DataField vf on vf.FldId = v.FldId
  left join ES_StdFld o on o.StdId = f.StdId and o.Op = 12 left join ES_DataField ofl on ofl.FldId = o.FldId where f.StdType = 12;
create or replace view ES_v_StdTree as select f.*, t.Style, t.KeyLen, t.LeafOnly, 0 as MultiSelect, t.OrdBy, t.Ord, t.SplitChar, t.IsDistinct
  from ES_v_FillStd f left join ES_StdTree t on t.StdId = f.StdId where f.StdType = 4;
create or replace view ES_v_StdList as select f.*, l.HasGrp, l.IsDistinct, l.ShowByFilter, l.NoPage, l.RepeatSel, l.PageSize, l.QryType,
  l.ThumbShowInGrid, l.MouseEnterShowPic
  from ES_v_FillStd f left join ES_StdList l on l.StdId = f.StdId where f.StdType = 5;
create or replace view ES_v_StdFld as select s.StdId, s.FldId, s.Op, s.IsReturn, s.OrdType, s.GrpInList, s.HiddenInList, s.DispName, s.Num,
  s.TreeId, s.TreeFldId, s.DispTotal, s.IsFilter, s.DataFormat, s.Alias, s.LinkType, s.LinkOpSpec, s.UpdTime,
  f.FldName, f.BaseType, coalesce(nullif(f.RealName, ''), f.FldName) as RealName, f.DtId, 0 as SpecialBaseType, t.StdName as TreeName
  from ES_StdFld s left join ES_DataField f on f.FldId = s.FldId left join ES_FillStd t on t.StdId = s.TreeId;
-- Who uses a standard: report fields (ObjType 4, named by their id until part A07 names them)
-- and data fields through their Word standard (ObjType 2).
create or replace view ES_v_StdRef as select 4 as ObjType, cast(null as varchar(200)) as RtName, cast(r.RtfId as varchar(200)) as ObjName, r.StdId
  from ES_RTF_STD r
  union all select 2, cast(null as varchar(200)), f.FldFullName, w.StdId from ES_WordStd w join ES_v_DataField f on f.FldId = w.FldId;

-- ES_p_AutoIdNum stdId, prefix, n: reserves the next n numbers of the counter of (stdId, prefix)
-- and returns the number before them. The counter row is locked by the update, so concurrent
-- callers get disjoint ranges; a counter not yet there starts at 0.
create or replace function ES_p_AutoIdNum(p_stdid int, p_prefix varchar, p_n int) returns table (PreMaxNum int)
  language plpgsql as $$
begin
  return query update ES_IdRec r set MaxNum = r.MaxNum + p_n, GenDate = getdate()
    where r.StdId = p_stdid and r.Prefix = coalesce(p_prefix, '') returning r.MaxNum - p_n;
  if not found then
    begin
      insert into ES_IdRec(StdId, Prefix, MaxNum, GenDate) values (p_stdid, coalesce(p_prefix, ''), p_n, getdate());
      return query select 0;
    exception when unique_violation then
      return query update ES_IdRec r set MaxNum = r.MaxNum + p_n, GenDate = getdate()
        where r.StdId = p_stdid and r.Prefix = coalesce(p_prefix, '') returning r.MaxNum - p_n;
    end;
  end if;
end $$;

-- ES_p_AdjustStdClassPath id, splitChar, stdType: rebuilds Path, FullName (names joined by
-- splitChar) and OrdPath of the classes of stdType (the changed class id is one of them).
create or replace function ES_p_AdjustStdClassPath(p_id int, p_split varchar, p_stdtype int) returns void
  language sql as $$
  with recursive t (ClassId, Path, FullName, OrdPath) as (
    select c.ClassId, '.' || c.ClassId || '.', cast(c.ClassName as text), lpad(cast(c.OrdNum as text), 5, '0')
      from ES_StdClass c where c.StdType = p_stdtype and (c.SuperId = 0 or not exists (select 1 from ES_StdClass s where s.ClassId = c.SuperId))
    union all
    select c.ClassId, t.Path || c.ClassId || '.', t.FullName || coalesce(p_split, ',') || c.ClassName, t.OrdPath || '.' || lpad(cast(c.OrdNum as text), 5, '0')
      from ES_StdClass c join t on c.SuperId = t.ClassId where c.StdType = p_stdtype)
  update ES_StdClass c set Path = t.Path, FullName = t.FullName, OrdPath = t.OrdPath from t where c.ClassId = t.ClassId;
$$;
