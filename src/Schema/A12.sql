-- Part A12: web APIs and web-service integration.
-- @App
-- Folders of web APIs; Path is '.id.id.' from the root, FullName the names joined by the split character.
create table if not exists ES_WebApiClass (ClassId int primary key, SuperId int not null default 0, ClassName varchar(50) not null,
  FullName varchar(1500), OrdNum int not null default 0, Path varchar(200), UpdTime timestamp default getdate());
create unique index if not exists ES_WebApiClass_Name on ES_WebApiClass (SuperId, ClassName);
create or replace view ES_v_WebApiClass as select c.*, s.FullName as SuperFullName,
  greatest(length(coalesce(c.Path, '')) - length(replace(coalesce(c.Path, ''), '.', '')) - 1, 1) as Level
  from ES_WebApiClass c left join ES_WebApiClass s on s.ClassId = c.SuperId;
-- Rebuilds Path and FullName of the folder id and the folders below it (id 0: all of them).
create or replace function ES_p_AdjustWebApiClassPath(id int, splitChar varchar) returns void language sql as $p$
  with recursive t as (
    select ClassId, '.' || ClassId || '.' as Path, cast(ClassName as varchar(1500)) as FullName from ES_WebApiClass
      where coalesce(SuperId, 0) = 0 or SuperId = ClassId or SuperId not in (select ClassId from ES_WebApiClass)
    union all
    select c.ClassId, t.Path || c.ClassId || '.', cast(t.FullName || splitChar || c.ClassName as varchar(1500))
      from ES_WebApiClass c join t on c.SuperId = t.ClassId where strpos(t.Path, '.' || c.ClassId || '.') = 0)
  update ES_WebApiClass c set Path = t.Path, FullName = t.FullName
    from t where c.ClassId = t.ClassId and (id = 0 or t.Path like '%.' || id || '.%');
$p$;

-- Outside web APIs: the main row, its request/response tables and their fields (JSON paths).
create table if not exists ES_WebApi (WebApiId int primary key, WebApiName varchar(100) not null, CreUId int, CreUName varchar(50),
  CreTime timestamp, UpdUId int, UpdUName varchar(50), UpdTime timestamp default getdate(), OtherCanUpd int default 0,
  ClassId int default 0, RequestData text, ResponseData text, ApiUrl varchar(200), StruType int default 0, IsDataSource int default 0,
  Method varchar(20));
create unique index if not exists ES_WebApi_Name on ES_WebApi (WebApiName);
create table if not exists ES_WebApiTab (WebApiId int not null, ApiTId int primary key, TabPath varchar(500), TabName varchar(200),
  TabType int default 0, IsRequest int default 0, DtId int default 0, UpdTime timestamp default getdate());
create table if not exists ES_WebApiFld (ApiTId int not null, ApiFId int primary key, FldPath varchar(500), FldName varchar(100),
  DefaultVal varchar(200), IsShow int default 0, SuccCode varchar(500), UpdTime timestamp default getdate(), BaseType int default 0,
  InnerType varchar(20), DataType varchar(100), L int default 0, FldId int default 0, IgnoreQuotation int default 0);
create or replace view ES_v_WebApi as select w.*, c.Path, c.FullName as ClassFullName
  from ES_WebApi w left join ES_WebApiClass c on c.ClassId = w.ClassId;
-- D: the decimals of the field's data type, e.g. 2 for decimal(18,2).
create or replace view ES_v_WebApiFld as select f.*, coalesce(cast(substring(f.DataType from ',\s*(\d+)\s*\)') as int), 0) as D from ES_WebApiFld f;

-- Calls of outside APIs (State 1 succeeded) and what is kept of them.
create table if not exists ES_WebApiLog (LogId varchar(50) primary key, WebApiId int, State int default 0, OpTime timestamp default getdate(),
  UserId int, UserLogin varchar(50), UserName varchar(300), Computer varchar(50), Ip varchar(300), OpDesc text, AppNo int,
  AgentId int, AgentLogin varchar(50), AgentName varchar(300), LoginType int);
create or replace view ES_v_WebApiLog as select l.*, w.WebApiName, cast(l.LoginType as varchar(20)) as LoginTypeDesc,
  cast(l.State as varchar(20)) as StateDesc, cast(l.AppNo as varchar(20)) as AppName
  from ES_WebApiLog l left join ES_WebApi w on w.WebApiId = l.WebApiId;
create table if not exists ES_WebApiLogSetting (Id int primary key, KeepTimeDays int default 0, SaveResponse int default 0, UpdTime timestamp default getdate());
-- The one settings row (Id 1) every API call reads.
insert into ES_WebApiLogSetting (Id) values (1) on conflict do nothing;

-- Requests outside systems made to this server's Web API (ErrCode 0: succeeded).
create table if not exists ES_WebApiRequestLog (Hint varchar(20), ErrCode int default 0, ErrMsg varchar(500), ActionName varchar(50),
  RequestTime timestamp, AppKey varchar(100), FromIp varchar(100));
create index if not exists ES_WebApiRequestLog_Time on ES_WebApiRequestLog (RequestTime);

-- Web-API rules (main rows in ES_Rules): reader rules fill a form from an API's answer, writer
-- rules send form data to an API; ES_URuleFillRt holds what each sends, keyed by the API field.
create table if not exists ES_RuleWebApiReader (RuleId varchar(20) primary key, RttIdDest int default 0, WebApiIdDest int default 0,
  SDts varchar(500), JoinCond varchar(1000), InputVars varchar(500), IsDistinct int default 0, TopN int default 0,
  ExecCondition varchar(1500), ExecConSpec varchar(1500), IfClearDataFld int default 0, IfDelRow int default 0,
  FillIfNotMatch int default 0, FillAtTop int default 0, IfReOrder int default 0, DistinctFromSelf int default 0,
  HInterval int default 0, IntervalUnit int default 0, StartCondText varchar(1500), StartCondSpec varchar(1500),
  StopCondText varchar(1500), StopCondSpec varchar(1500), StopCondJudgeAt int default 0, OrdBySpec varchar(3000), OrdBy int default 0,
  IsNullLock int default 0, IsUnLock int default 0, UpdTime timestamp default getdate());
create table if not exists ES_RuleWebApiWriter (RuleId varchar(20) primary key, WebApiIdDest int default 0, DistinctFromSelf int default 0,
  ExecCond text, SDts varchar(1000), JoinCond varchar(4000), UpdTime timestamp default getdate());
create or replace view ES_v_RuleWebApiWriter as select u.*, w.WebApiName as WebApiNameDest
  from ES_RuleWebApiWriter u left join ES_WebApi w on w.WebApiId = u.WebApiIdDest;
-- What a Web-API rule sends or maps: RtfIdDest is the API field (ES_WebApiFld.ApiFId).
create or replace view ES_v_URuleFillApi as select u.*, f.FldName, t.TabName, t.TabType, t.ApiTId as ApiTid, f.BaseType
  from ES_URuleFillRt u left join ES_WebApiFld f on f.ApiFId = u.RtfIdDest left join ES_WebApiTab t on t.ApiTId = f.ApiTId;
-- The templates whose rules use an API.
do $a12$
declare
  rtt text := case when to_regclass('es_v_rtts') is null then '(select 0 as RttId, cast(null as varchar) as DtName, 0 as Style)'
    else 'ES_v_Rtts' end;
  tmp text := case when to_regclass('es_tmp') is null then '(select cast(null as varchar) as RtId, cast(null as varchar) as RtName)'
    else 'ES_Tmp' end;
begin
  execute 'create or replace view ES_v_RuleWebApiReader as select r.*, q.RttIdDest, q.WebApiIdDest, q.SDts, q.JoinCond, q.InputVars,
    q.IsDistinct, q.TopN, q.ExecCondition, q.ExecConSpec, q.IfClearDataFld, q.IfDelRow, q.FillIfNotMatch, q.FillAtTop, q.IfReOrder,
    q.DistinctFromSelf, q.HInterval, q.IntervalUnit, q.StartCondText, q.StartCondSpec, q.StopCondText, q.StopCondSpec, q.StopCondJudgeAt,
    q.OrdBySpec, q.OrdBy, q.IsNullLock, q.IsUnLock, t.DtName, t.Style, w.WebApiName as WebApiNameDest
    from ES_Rules r join ES_RuleWebApiReader q on q.RuleId = r.RuleId left join ' || rtt || ' t on t.RttId = q.RttIdDest
    left join ES_WebApi w on w.WebApiId = q.WebApiIdDest';
  execute 'create or replace view ES_v_WebApiRef as select distinct a.WebApiId, m.RtName from
    (select RuleId, WebApiIdDest as WebApiId from ES_RuleWebApiReader union select RuleId, WebApiIdDest from ES_RuleWebApiWriter) a
    join ES_Rules r on r.RuleId = a.RuleId left join ' || tmp || ' m on m.RtId = r.RtId';
  -- The query rules' view gives the reader rules too, as the rule agent reads them (cRuleQryRepo).
  if position('es_rulewebapireader' in lower(pg_get_viewdef('es_v_ruleqry'))) = 0 then
    execute 'create or replace view ES_v_RuleQry as ' || rtrim(pg_get_viewdef('es_v_ruleqry'), '; ') || ' union all select r.*, q.RttIdDest,
      q.SDts, cast(q.JoinCond as varchar(4000)), cast(null as varchar(4000)), q.InputVars, q.IsDistinct, q.TopN, q.ExecCondition,
      q.ExecConSpec, q.IfClearDataFld, q.IfDelRow, q.FillIfNotMatch, q.FillAtTop, q.IfReOrder, q.DistinctFromSelf, q.HInterval,
      q.IntervalUnit, q.StartCondText, q.StartCondSpec, q.StopCondText, q.StopCondSpec, q.StopCondJudgeAt, 0, cast(null as varchar(500)),
      cast(null as varchar(500)), 0, 0, q.OrdBySpec, q.OrdBy, 0, q.IsNullLock, q.IsUnLock, t.DtName, t.Style
      from ES_Rules r join ES_RuleWebApiReader q on q.RuleId = r.RuleId left join ' || rtt || ' t on t.RttId = q.RttIdDest';
  end if;
end $a12$;
