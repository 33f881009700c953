-- Part A13: queries, views, data sources and reminders.
-- @ESSystem
-- Data source 1 is the home SQL Server instance (cESDataSource.SqlHomeInst); new sources take ids after it.
insert into ES_SysId(IdName, CurId) values ('SysIdDsId', 1) on conflict do nothing;

-- @App
-- Outside databases of the application, each reached through the link server of its name
-- (ESSystem..ES_LinkSvr); State 1: found missing or changed by CheckValid.
create table if not exists ES_DataSource (DsId int primary key, DsName varchar(50) not null, DsType int not null default 0,
  DbmsType int not null default 0, DataSrc varchar(256), Port int not null default 0, UId varchar(256), Pwd varchar(256), Db varchar(256),
  LnkServerName varchar(50), SubType int not null default 0, SupportTrans int not null default 0, CreTime timestamp,
  State int not null default 0, JoinType int not null default 0, UpdTime timestamp default getdate(), Provider varchar(50));
create unique index if not exists ES_DataSource_DsName on ES_DataSource (DsName);
-- The name a registered table of a data source had before it was renamed there.
alter table ES_DataTable add column if not exists RefNameBak varchar(2500);
-- NumReg: the source's registered tables that something (a template, query, rule, view ...) uses.
create or replace view ES_v_DataSource as select s.DsId, s.DsName,
  (select count(*) from ES_DataTable t where t.DsId = s.DsId
     and exists (select 1 from ES_DataRef r where r.ObjType = 1 and r.ObjId = t.DtId)) as NumReg
  from ES_DataSource s;

-- The folder tree of views. Path is ".1.5.9.", FullName the names joined by the split character;
-- both are recomputed by ES_p_AdjustViewClassPath.
create table if not exists ES_ViewClass (ClassId int primary key, ClassName varchar(50) not null, SuperId int not null default 0,
  FullName varchar(1500), OrdNum int not null default 0, Path varchar(200), UpdTime timestamp default getdate());
create or replace view ES_v_ViewClass as select c.*, s.FullName as SuperFullName,
  coalesce(array_length(string_to_array(trim(both '.' from c.Path), '.'), 1), 1) as Level
  from ES_ViewClass c left join ES_ViewClass s on s.ClassId = c.SuperId and s.ClassId <> c.ClassId;
-- Recomputes Path and FullName of class id and the classes below it; id 0 recomputes all.
create or replace function ES_p_AdjustViewClassPath(id int, splitChar varchar) returns void language sql as $p$
  with recursive t as (
    select ClassId, '.' || ClassId || '.' as Path, cast(ClassName as varchar(1500)) as FullName from ES_ViewClass
      where SuperId = 0 or SuperId = ClassId or SuperId not in (select ClassId from ES_ViewClass)
    union all
    select c.ClassId, t.Path || c.ClassId || '.', cast(t.FullName || splitChar || c.ClassName as varchar(1500))
      from ES_ViewClass c join t on c.SuperId = t.ClassId where strpos(t.Path, '.' || c.ClassId || '.') = 0)
  update ES_ViewClass c set Path = t.Path, FullName = t.FullName
    from t where c.ClassId = t.ClassId and (id = 0 or t.Path like '%.' || id || '.%');
$p$;

-- Views: the data table (ES_DataTable, IsView 1) with its definition. DefineType 0 designed, 1 direct
-- SQL, 2 union (DefineData its JSON); CreateStmt made the database view.
create table if not exists ES_ViewTable (DtId int primary key, DefineType int not null default 0, DefineData text, SelectStmt text,
  CreateStmt text, ViewDesc text, BaseTables varchar(500), JoinCond varchar(1000), Filter text, UseIsNull int not null default 0,
  ClassId int not null default 0, Remark varchar(2000), IsDistinct int not null default 0, UpdTime timestamp default getdate(),
  NotAddRcIdRel int not null default 0);
create or replace view ES_v_View as select v.*, c.Path, c.FullName as ClassFullName, t.DtName
  from ES_ViewTable v left join ES_ViewClass c on c.ClassId = v.ClassId left join ES_DataTable t on t.DtId = v.DtId;
-- A source's registered tables go with it (ES_DataTable.DsId cascades; local tables have DsId 0, no source).
create or replace function ES_f_DataSourceDeleted() returns trigger language plpgsql as $p$
begin
  delete from ES_DataTable where DsId = old.DsId;
  return old;
end $p$;
drop trigger if exists ES_DataSource_Del on ES_DataSource;
create trigger ES_DataSource_Del after delete on ES_DataSource for each row execute function ES_f_DataSourceDeleted();

-- Queries: a business object (ES_BO, ObjType of a query) whose definition is a fill standard
-- (ES_FillStd, StdType 6: the data table, its filter and the parsed query Expr / GrpExpr) and whose
-- reminder settings are in ES_StdQry (AutoRmd, the channels and texts, the schedule task TaskId).
-- Its fields are ES_StdFld rows (part A06), its sub-tables ES_StdQrySubTab, the links of its
-- fields ES_QryFldLink.
alter table ES_FillStd add column if not exists Alias varchar(200);
create table if not exists ES_StdQry (StdId int primary key, ObjId int not null, ClassId int not null default 0, HasGrp int not null default 0,
  QryNo varchar(20), AutoRmd int not null default 0, TaskId int not null default 0, RmdByIm int not null default 0,
  RmdByEmail int not null default 0, RmdBySm int not null default 0, RmdCon int not null default 0, IsDistinct int not null default 0,
  ImSpec text, EmailTitle text, EmailBody text, SmSpec text, UpdTime timestamp default getdate(), ShowByFilter int not null default 0);
create index if not exists ES_StdQry_ObjId on ES_StdQry (ObjId);
create table if not exists ES_StdQrySubTab (StdId int not null, DtId int not null, Alias varchar(200), LabelColor int not null default -1,
  Expr text, JoinCond text, Num int not null default 0, IsDistinct int not null default 0, UpdTime timestamp default getdate(),
  primary key (StdId, DtId));
create table if not exists ES_QryFldLink (FldId int not null, StdId int not null, No int not null, RtId varchar(20), Url varchar(200),
  Para varchar(1000), EditMode int not null default 0, LinkIgnoreFill int not null default 0, OpCond text, CheckAuth int not null default 0,
  UpdTime timestamp default getdate(), primary key (FldId, StdId, No));
-- The mobile portal's entries of a query (deleted with it).
create table if not exists ES_MbQry (QryId int not null, UpdTime timestamp default getdate());
create or replace view ES_v_Qry as select q.*, f.StdName, f.DsType, f.DtId, f.Alias, f.Filter, f.Expr, f.GrpExpr, f.UseIsNull, t.DtName
  from ES_StdQry q join ES_FillStd f on f.StdId = q.StdId left join ES_DataTable t on t.DtId = f.DtId;
create or replace view ES_v_StdQrySubTab as select s.*, t.DtName from ES_StdQrySubTab s left join ES_DataTable t on t.DtId = s.DtId;
-- RtName: the name of the template a link opens (its business object's name).
create or replace view ES_v_QryFldLink as select l.*,
  (select b.ObjName from ES_f_RtObj() r join ES_BO b on b.ObjId = r.ObjId where r.RtId = l.RtId and r.ObjType = 1 limit 1) as RtName
  from ES_QryFldLink l;
-- The users who may read a query (each with export and print rights), from its access list.
create or replace view ES_v_QryAclUser as select q.StdId, a.RoleId, a.UserId, a.R, a.Export, a.Prt
  from ES_StdQry q join ES_v_BOAclUser a on a.ObjId = q.ObjId where a.R = 1;

-- Memos: reminders on the data of a template (RtId). TriggerType 0: by the date of field RtfId
-- (RmdTimeType/Num/Unit: the day itself or so long before), 1: by the condition TriggerCond; checked
-- on the schedule of task TaskId, whose Enable the view gives.
create table if not exists ES_TmpRmd (RmdId int primary key, RmdName varchar(50) not null, RtId varchar(20), TaskId int not null default 0,
  TriggerType int not null default 0, RtfId int not null default 0, Cond text, Expr text, TriggerCond text, TriggerExpr text,
  RmdTimeType int not null default 0, RmdTimeNum int not null default 0, RmdTimeUnit int not null default 0, RmdTimeVal timestamp,
  Title varchar(500), Body text, CreTime timestamp, CreUId int, CreUName varchar(50), UpdTime timestamp, UpdUId int, UpdUName varchar(50));
create unique index if not exists ES_TmpRmd_Name on ES_TmpRmd (RmdName);
-- ES_AutoTask comes with part A15, whose file runs after this one: the task is looked up when queried.
create or replace function ES_f_TaskEnable(p_taskid int) returns int language plpgsql stable as $f$
begin
  return coalesce((select t.Enable from ES_AutoTask t where t.TaskId = p_taskid), 0);
end $f$;
create or replace view ES_v_TmpRmd as select r.*, ES_f_TaskEnable(r.TaskId) as Enable from ES_TmpRmd r;
