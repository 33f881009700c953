-- Part A05: the data model (data tables and their fields, indexes, data domains) and the
-- reference bookkeeping that protects used objects.
-- @App
create table if not exists ES_DataTable (DtId int primary key, DsId int not null default 0, DtName varchar(200) not null,
  State int not null default 0, CreDate timestamp, RealName varchar(256), Schem varchar(256), Catalog varchar(500), RefName varchar(256),
  IsView int not null default 0, IfReadOnly int not null default 0, IfCanMap int not null default 1, BuiltIn int not null default 0,
  CreUId int, CreUName varchar(50), UpdUId int, UpdUName varchar(50), UpdTime timestamp);
create unique index if not exists ES_DataTable_DtName on ES_DataTable (DtName);
create table if not exists ES_DataField (FldId int primary key, DataType varchar(100), DtId int not null, FldName varchar(100) not null,
  FldNo int not null default 0, BaseType int not null default 1, InnerType varchar(50), IsIdentity int not null default 0,
  "notnull" int not null default 0, RealName varchar(200), IfPk int not null default 0, IdxId int not null default 0, PicType varchar(8),
  L int not null default 0, Expr varchar(4000), IsVirtual int not null default 0, UpdTime timestamp,
  DataEncrypt int not null default 0, DataDecrypt int not null default 0);
create unique index if not exists ES_DataField_DtFld on ES_DataField (DtId, FldName);
create table if not exists ES_DtDesignAcl (UserId int not null, DtId int not null, Qry int not null default 1, ReWrite int not null default 0,
  Map int not null default 0, UpdTime timestamp, primary key (UserId, DtId));
create table if not exists ES_IdxTable (IdxId int primary key, DtId int not null, IdxName varchar(50) not null, IsClustered int not null default 0,
  IsUnique int not null default 0, IsIndex int not null default 1, UpdTime timestamp);
create unique index if not exists ES_IdxTable_Name on ES_IdxTable (DtId, IdxName);
create table if not exists ES_IdxFld (IdxId int not null, FldId int not null, OrderBy int not null default 0, FldNo int not null default 0,
  UpdTime timestamp, primary key (IdxId, FldId));
create table if not exists ES_DataDomain (DomainName varchar(100) primary key, DomainId int not null, BaseType int not null default 2,
  InnerType varchar(50), L int not null default 0, D int not null default 0, Remark varchar(500), MatchPattern varchar(500),
  PreDefined int not null default 0, CreUId int, CreUName varchar(50), CreateTime timestamp, UpdUId int, UpdUName varchar(50),
  UpdTime timestamp, OtherCanUpd int not null default 1, IsIdentity int not null default 0, IsUrl int not null default 0,
  FileSizeLimit varchar(20), FileExt varchar(256), Is2dBarcode int not null default 0, IsSignature int not null default 0,
  IsOCR int not null default 0, TimeFmt int not null default 0, LocType int not null default 0, IsMulti int not null default 0,
  IgnoreChar varchar(200), AutoCompress int not null default 0);
create table if not exists ES_DomainMatch (DomainName varchar(100) not null, Pattern varchar(100) not null, UpdTime timestamp,
  primary key (DomainName, Pattern));
-- Which object (ObjType 1 data table, 2 data field, ...) is used by which rule, query, template
-- part ... (RefType/RefId, grouped under MainRefId).
create table if not exists ES_DataRef (ObjType int not null, ObjId int not null, RefType int not null, RefId varchar(20) not null,
  MainRefId varchar(20) default '', UpdTime timestamp default getdate());
create index if not exists ES_DataRef_Obj on ES_DataRef (ObjType, ObjId);
-- Its key: one link of an object to a referrer within its group (ESDataRef rewrites a referrer's links, one per object;
-- the tasks write one set per template and task: RefId the template, MainRefId the task); ImportSysTab finds a shipped
-- row by it. Tables made before get it (MainRefId '' where none), less repeated links.
do $d$ begin
  if not exists (select 1 from pg_constraint c join pg_attribute a on a.attrelid = c.conrelid and a.attnum = any (c.conkey)
      where c.conrelid = 'es_dataref'::regclass and c.contype = 'p' and a.attname = 'mainrefid') then
    update ES_DataRef set MainRefId = '' where MainRefId is null;
    alter table ES_DataRef alter MainRefId set default '', drop constraint if exists es_dataref_pkey;
    delete from ES_DataRef a using ES_DataRef b where a.ctid < b.ctid and a.ObjType = b.ObjType and a.ObjId = b.ObjId
      and a.RefType = b.RefType and a.RefId = b.RefId and a.MainRefId = b.MainRefId;
    alter table ES_DataRef add primary key (ObjType, ObjId, RefType, RefId, MainRefId);
  end if;
end $d$;
create index if not exists ES_DataRef_Ref on ES_DataRef (RefType, RefId);
-- Rows of other parts that refer to data fields and so keep them from being deleted: field
-- references of rules, update-rule fills and Word standards. The rules keep
-- their references (data tables, data fields, template tables and fields) in ES_RuleRel_*, which
-- ES_v_DataRef gives as references of RefType 1 (eRefInRuleExp) by RuleId.
create table if not exists ES_RuleRel_DtFld (RuleId varchar(20) not null, FldId int not null, UpdTime timestamp);
create table if not exists ES_RuleRel_Dt (RuleId varchar(20) not null, DtId int not null, UpdTime timestamp);
create table if not exists ES_RuleRel_Rtts (RuleId varchar(20) not null, RttId int not null, UpdTime timestamp);
create table if not exists ES_RuleRel_Rtfs (RuleId varchar(20) not null, RtfId int not null, UpdTime timestamp);
create table if not exists ES_URuleFill (RuleId varchar(20) not null, FldIdDest int not null, Expr varchar(3000), IsUnique int not null default 0,
  Ord int not null default 0, UpdTime timestamp);
create table if not exists ES_WordStd (FldId int not null, StdId int not null, ListFill varchar(4000), UpdTime timestamp);

-- The data source columns (FDs*, DbmsType, SupportTrans) describe the table's own database; a
-- view's class path and a web API's class path are empty here.
create or replace view ES_v_DataTable as select t.DtId, t.DsId, t.DtName, t.State, t.CreDate, t.RealName, t.Schem, t.Catalog, t.RefName,
  t.IsView, t.IfReadOnly, t.IfCanMap, t.BuiltIn, t.CreUId, t.CreUName, t.UpdUId, t.UpdUName, t.UpdTime,
  t.DsId as FDsId, cast('' as varchar(100)) as FDsName, 0 as DbmsType, 1 as SupportTrans, cast('' as varchar(500)) as Path,
  cast('' as varchar(500)) as DataSrc, 0 as IsWebApi, cast('' as varchar(500)) as WebApiClassPath
  from ES_DataTable t;
create or replace view ES_v_DataField as select f.FldId, f.DataType, f.DtId, f.FldName, f.FldNo, f.BaseType, f.InnerType, f.IsIdentity,
  f."notnull", f.RealName, f.IfPk, f.IdxId, f.PicType, f.L, f.Expr, f.IsVirtual, f.UpdTime, f.DataEncrypt, f.DataDecrypt,
  t.DtName, t.DtName || '.' || f.FldName as FldFullName, coalesce(nullif(f.RealName, ''), f.FldName) as FldRealName, f.IfPk as IsPk,
  coalesce(nullif(t.RealName, ''), t.DtName) as TabRealName, t.State, t.IsView, t.BuiltIn, t.DsId, coalesce(dd.D, 0) as D
  from ES_DataField f join ES_DataTable t on t.DtId = f.DtId left join ES_DataDomain dd on dd.DomainName = f.DataType;
-- The data tables whose fields (RealName [APF01] .. [APF50]) are the additional properties of users (ES_UserAddProp)
-- and of departments (ES_DeptAddProp): ESAddPropSettingRepo finds them by TabRealName. Their ids follow the
-- highest one, and the id counter (ESSystem's SysIdDtId) continues after them.
insert into ES_DataTable(DtId, DtName, RealName, BuiltIn, IfCanMap) select (select coalesce(max(DtId), 0) + 1 from ES_DataTable),
  'ES_v_User1', 'ES_v_User1', 1, 0 where not exists (select 1 from ES_DataTable where RealName = 'ES_v_User1');
insert into ES_DataTable(DtId, DtName, RealName, BuiltIn, IfCanMap) select (select coalesce(max(DtId), 0) + 1 from ES_DataTable),
  'ES_v_dept', 'ES_v_dept', 1, 0 where not exists (select 1 from ES_DataTable where RealName = 'ES_v_dept');
insert into ESSystem.ES_SysId(IdName, CurId) select 'SysIdDtId', max(DtId) from ES_DataTable
  on conflict (IdName) do update set CurId = greatest(ES_SysId.CurId, excluded.CurId);
-- Dgn: the user made the table.
create or replace view ES_v_DtDesignAcl as select a.UserId, a.DtId, a.Qry, a.ReWrite as Rewrite, a.Map,
  case when t.CreUId = a.UserId then 1 else 0 end as Dgn
  from ES_DtDesignAcl a join ES_DataTable t on t.DtId = a.DtId;
create or replace view ES_v_IdxTable as select i.IdxId, i.DtId, i.IdxName, i.IsClustered, i.IsUnique, i.IsIndex, i.UpdTime, t.DtName
  from ES_IdxTable i join ES_DataTable t on t.DtId = i.DtId;
create or replace view ES_v_IdxFld as select x.IdxId, x.FldId, x.OrderBy, x.FldNo, x.UpdTime, f.FldName
  from ES_IdxFld x left join ES_DataField f on f.FldId = x.FldId;
create or replace view ES_v_DataDomain as select d.*,
  case when exists (select 1 from ES_DataField f where f.DataType = d.DomainName) then 1 else 0 end as BeenUsed
  from ES_DataDomain d;
-- The references (those of the rules too) with the name of the object used (ObjName) and, for the
-- kinds a template holds itself (lock, hide, notice and summary expressions: RefId is its RtId),
-- the template (RtId); RtName, RefName and CreUId, which name the referring object, are filled by
-- the parts that own those objects. Made anew: RefName, a name, was an int before.
drop view if exists ES_v_DataTableRef, ES_v_DataFieldRef, ES_v_DataRef, ES_v_DataRefRows;
create or replace view ES_v_DataRefRows as select ObjType, ObjId, RefType, RefId, MainRefId, UpdTime from ES_DataRef
  union all select 1, DtId, 1, RuleId, cast(null as varchar(20)), UpdTime from ES_RuleRel_Dt
  union all select 2, FldId, 1, RuleId, cast(null as varchar(20)), UpdTime from ES_RuleRel_DtFld
  union all select 3, RttId, 1, RuleId, cast(null as varchar(20)), UpdTime from ES_RuleRel_Rtts
  union all select 4, RtfId, 1, RuleId, cast(null as varchar(20)), UpdTime from ES_RuleRel_Rtfs;
create or replace view ES_v_DataRef as select r.ObjType, r.ObjId, r.RefType, r.RefId, r.MainRefId, r.UpdTime,
  coalesce(t.DtName, f.DtName || '.' || f.FldName) as ObjName, cast(null as varchar(200)) as RtName, cast(null as varchar(200)) as RefName,
  cast(case when r.RefType in (7, 8, 14, 15, 18) then r.RefId end as varchar(20)) as RtId, cast(null as int) as CreUId
  from ES_v_DataRefRows r
  left join ES_DataTable t on r.ObjType = 1 and t.DtId = r.ObjId
  left join ES_v_DataField f on r.ObjType = 2 and f.FldId = r.ObjId;
create or replace view ES_v_DataRef_1 as select ObjType, ObjId, RefType, RefId, MainRefId from ES_DataRef;
create or replace view ES_v_DataTableRef as select ObjId, RefType, RefId, RefName, RtId, RtName from ES_v_DataRef where ObjType = 1;
create or replace view ES_v_DataFieldRef as select ObjId, RefType, RefId, RefName, RtId, RtName from ES_v_DataRef where ObjType = 2;
-- The user tables made in this database with their sizes (sizes in KB and MB).
create or replace view ES_v_UserDBTableInfo as select t.DtId, t.DtName, t.CreDate, cast(null as varchar(4000)) as MapByRtNames,
  cast(greatest(coalesce(c.reltuples, 0), 0) as int) as RowCount,
  coalesce(pg_total_relation_size(c.oid), 0) / 1024.0 as TotalKB, coalesce(pg_total_relation_size(c.oid), 0) / 1048576.0 as TotalMB,
  coalesce(pg_relation_size(c.oid) + pg_indexes_size(c.oid), 0) / 1024.0 as UsedKB,
  coalesce(pg_relation_size(c.oid) + pg_indexes_size(c.oid), 0) / 1048576.0 as UsedMB,
  coalesce(pg_total_relation_size(c.oid) - pg_relation_size(c.oid) - pg_indexes_size(c.oid), 0) / 1024.0 as UnusedKB,
  coalesce(pg_total_relation_size(c.oid) - pg_relation_size(c.oid) - pg_indexes_size(c.oid), 0) / 1048576.0 as UnusedMB
  from ES_DataTable t left join pg_class c on c.oid = to_regclass(lower(coalesce(nullif(t.RealName, ''), t.DtName)))
  where t.BuiltIn = 0 and t.DsId = 0 and t.IsView = 0;
