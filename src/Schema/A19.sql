-- Part A19: the enterprise-WeChat and DingTalk apps and the WeChat official accounts of each
-- application (settings only, in ESSystem), an account's menu and keyword replies, and the light
-- read-only views of to-do and done work, their counts, a process's steps, tasks and the
-- visibility of personal processes (over A10's workflow tables, A03's users, A07's templates).
-- @ESSystem
create table if not exists ES_WxApp (Id int primary key, AppId int default 0, CorpId varchar(100), AgentId int default 0,
  WxAppName varchar(100), Secret varchar(100), AdminSecret varchar(100), Token varchar(100), EncodingAESKey varchar(100),
  CustomMenu int default 0, RedirectDomain varchar(256), Url varchar(256), ScanLogin int default 0, AppType int default 0,
  UpdTime timestamp default getdate());
-- The app names are the repositories' alternate keys (AddAk); AgentId, also one, is 0 on apps without an agent.
create unique index if not exists ES_WxApp_WxAppName on ES_WxApp(WxAppName);
create or replace view ES_v_WxApp as select w.*, a.Db from ES_WxApp w left join ES_Application a on a.AppId = w.AppId;
create table if not exists ES_DingApp (Id int primary key, AppId int default 0, CorpId varchar(100), AgentId float default 0,
  DingAppName varchar(100), Secret varchar(100), AppKey varchar(100), Token varchar(100), EncodingAESKey varchar(100),
  Url varchar(256), CustomMenu int default 0, ScanLogin int default 0, UpdTime timestamp default getdate());
create unique index if not exists ES_DingApp_DingAppName on ES_DingApp(DingAppName);
create or replace view ES_v_DingApp as select d.*, a.Db from ES_DingApp d left join ES_Application a on a.AppId = d.AppId;
create table if not exists ES_WxMp (Id int primary key, Name varchar(50), EsAppId int default 0, MpType int default 0,
  WxAccount varchar(256), WxAppId varchar(256), WxAppSecret varchar(256), Token varchar(200), EncodingAESKey varchar(500),
  Url varchar(256), DefaultReply varchar(256), UpdTime timestamp default getdate());
create or replace view ES_v_WxMp as select m.*, a.Db from ES_WxMp m left join ES_Application a on a.AppId = m.EsAppId;

-- @App
-- An official account's menu items (MenuType: CESEnum_MpMenuType; Level 0 top, 1 below SuperId).
create table if not exists ES_WxMenu (Id int primary key, WxMpId int default 0, Name varchar(50), SuperId int default 0,
  MenuType int default 0, LinkObjId int default 0, LinkObjName varchar(20), LinkUrl varchar(100), OrderNo int default 0,
  Level int default 0, UpdTime timestamp default getdate());
create index if not exists ES_WxMenu_WxMpId on ES_WxMenu(WxMpId);
-- Keyword replies: a rule answers RuleKey with ReplyContent, filled by its query (Spec) when it has fills.
create table if not exists ES_WxReplyRule (Id int primary key, WxMpId int default 0, Name varchar(50), ReplyType int default 0,
  UseDesc varchar(200), NeedInputKey int default 0, RuleKey varchar(20), InputParams varchar(100), Dts varchar(50),
  Filter varchar(500), CreUId int default 0, CreUName varchar(50), CreTime timestamp, UpdUId int default 0, UpdUName varchar(50),
  UpdTime timestamp default getdate(), OtherCanUpd int default 0, UseIsNull int default 0, ReplyContent varchar(1000),
  UsePersonalRegInfo int default 0, Spec text, TopN int default 0);
create table if not exists ES_WxReplyRuleFill (Id int primary key, RuleId int, Name varchar(50), Expr varchar(4000),
  UpdTime timestamp default getdate());
create index if not exists ES_WxReplyRuleFill_RuleId on ES_WxReplyRuleFill(RuleId);

-- The name of a template; templates (ES_Tmp) are part A07's and may not be there yet.
create or replace function ES_f_RtName(id varchar) returns varchar language plpgsql stable as $f$
declare r varchar;
begin
  if to_regclass('es_tmp') is null then return null; end if;
  execute 'select cast(RtName as varchar) from ES_Tmp where RtId = $1 limit 1' into r using id;
  return r;
end $f$;

create or replace view ES_v_WiLink as select PrevWiId, WiId from ES_WiLink;
-- Who may see a process: for a process of a personal workflow (ES_WorkFlow.ShowSelf) the users
-- its self-service rights name, directly or by role, and those who took part in it.
create or replace view ES_v_WxWfSelfAclUser as
  select c.PiId, a.UserId, c.PId, a.UpdTime from ES_WfCase c join ES_WfSelfAcl a on a.PId = c.PId and a.AuthBy <> 0
  union select c.PiId, ur.UserId, c.PId, a.UpdTime from ES_WfCase c join ES_WfSelfAcl a on a.PId = c.PId and a.AuthBy = 0
    join ES_UserRole ur on ur.RoleId = a.RoleId
  union select c.PiId, c.InitUser, c.PId, c.InitDate from ES_WfCase c
  union select wi.PiId, td.UserId, c.PId, wi.CreDate from ES_WorkItem wi join ES_WfCase c on c.PiId = wi.PiId
    join ES_WiTodo td on td.WiId = wi.WiId
  union select wi.PiId, wi.ComBy, c.PId, wi.ComDate from ES_WorkItem wi join ES_WfCase c on c.PiId = wi.PiId where wi.ComBy <> 0;
-- Whether user u may watch the steps of process piId: always, unless its workflow is personal.
create or replace function ES_f_CanWatchWfProc(p_pi varchar, p_u int) returns int language sql stable as $f$
  select case when coalesce((select w.ShowSelf from ES_WfCase c join ES_WorkFlow w on w.PId = c.PId where c.PiId = p_pi), 0) <> 1
    or exists (select 1 from ES_v_WxWfSelfAclUser s where s.PiId = p_pi and s.UserId = p_u) then 1 else 0 end;
$f$;

-- A user's open work items (waiting or opened), one row per to-do user.
create or replace view ES_v_Todo as select wi.RcId, wi.WiId, wi.PiId, wi.TId as TaskId, wi.WiType, wi.WiDesc, wi.State,
  wi.DlDate, td.UserId, t.RtId, wi.CreDate, u.UserLogin, u.UserName,
  (select min(l.PrevWiId) from ES_WiLink l where l.WiId = wi.WiId) as PrevWiId, ES_f_RtName(t.RtId) as RtName,
  t.TName as TaskName, t.IfReadOnly, t.CanReturn, wi.IsFirst, wi.State1, t.TodoUserCanDel as _del,
  ES_f_CanWatchWfProc(wi.PiId, td.UserId) as CanWatchWfProc, t.SaveRetData, td.HaveRead as _read, wi.RemindText
  from ES_WiTodo td join ES_WorkItem wi on wi.WiId = td.WiId join ES_WfTask t on t.TId = wi.TId
  left join ES_User u on u.UserId = td.UserId where wi.State in (0, 1);
-- The items a user completed. LstFiller: who completed the record's latest item (as ES_RepCase.LstFiller); Undo: every item it
-- led to is still waiting, so it may be taken back; _del: a first item so taken back may be deleted.
create or replace view ES_v_Done as select wi.RcId, wi.WiId, wi.PiId, wi.TId as TaskId, wi.WiDesc, wi.State1, wi.ComDate,
  wi.ComBy, t.RtId, ES_f_RtName(t.RtId) as RtName, t.TName as TaskName, t.IfReadOnly, wi.IsFirst,
  (select o.ComBy from ES_WorkItem o where o.RcId = wi.RcId and o.State = 2 order by o.ComDate desc limit 1) as LstFiller,
  case when n.Cnt > 0 and n.Moved = 0 then 1 else 0 end as Undo,
  case when wi.IsFirst = 1 and n.Cnt > 0 and n.Moved = 0 then 1 else 0 end as _del,
  ES_f_CanWatchWfProc(wi.PiId, wi.ComBy) as CanWatchWfProc
  from ES_WorkItem wi join ES_WfTask t on t.TId = wi.TId
  cross join lateral (select count(*) as Cnt, count(*) filter (where x.State <> 0) as Moved
    from ES_WiLink l join ES_WorkItem x on x.WiId = l.WiId where l.PrevWiId = wi.WiId) n
  where wi.State = 2;
-- Counts per user and task for the badges: open items (and how many were seen), completed items.
create or replace view ES_v_MbTodoNum as select UserId, RtId, RtName, TaskId, TaskName, cast(count(*) as int) as Num,
  cast(null as varchar(200)) as IconProp, cast(sum(case when _read = 1 then 1 else 0 end) as int) as ReadCount
  from ES_v_Todo group by UserId, RtId, RtName, TaskId, TaskName;
create or replace view ES_v_MbDoneNum as select ComBy, RtId, RtName, TaskId, TaskName, cast(count(*) as int) as Num,
  cast(null as varchar(200)) as IconProp from ES_v_Done group by ComBy, RtId, RtName, TaskId, TaskName;
-- The steps of a process, one row per item and to-do user (the completer once it is done);
-- StateDesc is the CESEnum_wiState name of State.
create or replace view ES_v_WxWorkItems as select wi.PiId, (select string_agg(l.PrevWiId, ',' order by l.PrevWiId)
  from ES_WiLink l where l.WiId = wi.WiId) as prevwi, wi.WiId, t.TName, wi.WiDesc, wi.State, wi.ComDate, wi.ComByName, wi.RcId,
  wi.CreBy, wi.CreByName, wi.CreDate, coalesce(td.UserId, wi.ComBy) as UserId, u.UserName, wi.ComBy,
  cast(case wi.State when -1 then 'wiState_New' when 0 then 'wiState_Wait' when 1 then 'wiState_Open' when 2 then 'wiState_Com'
    when 3 then 'wiState_No' when 4 then 'wiState_Returned' end as varchar(20)) as StateDesc, wi.TId, wi.WiType
  from ES_WorkItem wi left join ES_WfTask t on t.TId = wi.TId left join ES_WiTodo td on td.WiId = wi.WiId and wi.State in (0, 1)
  left join ES_User u on u.UserId = coalesce(td.UserId, wi.ComBy);
-- A workflow's tasks with their template.
create or replace view ES_v_WxWfTask as select t.RtId, ES_f_RtName(t.RtId) as RtName, t.TId, t.TName, t.TType, t.DelFlag,
  t.CanReturn, t.SaveRetData, t.CanBatchDealWi from ES_WfTask t;
