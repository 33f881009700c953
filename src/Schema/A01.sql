-- Part A01: sessions, login logs and statistics, tokens; the system id counters and the audit log.
-- @ESSystem
create table if not exists ES_SysId (IdName varchar(50) primary key, CurId int not null);
create table if not exists ES_Log (LogId int primary key, OpTime timestamp, UserId int, UserName varchar(300), SesId varchar(20),
  AppNo int, LogType int, FuncName varchar(500), OpDesc text, RtId varchar(20), Computer varchar(50), Ip varchar(200));
create table if not exists ES_SesLog (SesId varchar(20) primary key, AppId int, Computer varchar(50), Ip varchar(200), BeginTime timestamp,
  UserLogin varchar(50), UserId int, UserName varchar(300), AgentId int, AgentName varchar(300), LastActTime timestamp, ModuName varchar(50),
  LoginType int, ServerName varchar(50), OpenId varchar(100), AuthToken varchar(100), AuthTokenExpire timestamp);
alter table ES_SesLog add column if not exists OpenId varchar(100), add column if not exists AuthToken varchar(100),
  add column if not exists AuthTokenExpire timestamp;
create sequence if not exists ES_SesId_seq;
-- ES_p_newSession: opens a session for a user of the application database appDb and returns its id.
-- The application comes from ES_Application (by Db), the user's login and name from appDb's ES_User.
create or replace function ES_p_newSession(computer varchar, ip varchar, appDb varchar, userId int, loginType int,
  openId varchar, authToken varchar, authTokenExpire timestamp, serverName varchar) returns table (SesId varchar) language plpgsql as $$
declare sid varchar; app int; ulogin varchar; uname varchar;
begin
  sid := 's' || nextval('essystem.es_sesid_seq');
  if to_regclass('essystem.es_application') is not null then
    execute 'select AppId from essystem.ES_Application where lower(Db) = lower($1) limit 1' into app using appDb;
  end if;
  if coalesce(appDb, '') <> '' and to_regclass(quote_ident(lower(appDb)) || '.es_user') is not null then
    execute format('select UserLogin, UserName from %I.ES_User where UserId = $1', lower(appDb)) into ulogin, uname using userId;
  end if;
  insert into essystem.ES_SesLog(SesId, AppId, Computer, Ip, BeginTime, UserLogin, UserId, UserName, LastActTime, LoginType, ServerName,
    OpenId, AuthToken, AuthTokenExpire)
  values (sid, coalesce(app, 0), computer, ip, getdate(), ulogin, userId, uname, getdate(), loginType, serverName, openId, authToken, authTokenExpire);
  return query select sid;
end $$;
create table if not exists ES_LoginStats (AppId int, LogTime timestamp, LogDate timestamp, SesNumber int);
-- The to-do changes of work items queued for the external to-do portal (FWRepo; cESM.doDeleteFW, SendFWNotify).
create table if not exists ES_FW (NotifyId serial primary key, DB varchar(50), TodoWis text, DoneWis text, DeleteWis text,
  SendState int default 0, CreTime timestamp, SendTime timestamp, ErrMsg varchar(500));
-- @App
create table if not exists ES_Log (LogId int primary key, OpTime timestamp, UserId int, UserName varchar(300), SesId varchar(20),
  AppNo int, LogType int, FuncName varchar(500), OpDesc text, RtId varchar(20), Computer varchar(50), Ip varchar(200));
create table if not exists ES_Token (Token varchar(50) primary key, DevName varchar(200), UserLogin varchar(50), State int, CreateTime timestamp);
create table if not exists ES_LoginLog (LogId varchar(20) primary key, OpTime timestamp, UserId int, UserLogin varchar(50), Computer varchar(50),
  Ip varchar(100), LoginType int, State int, ErrMsg varchar(500));
create or replace view ES_v_LoginLog as select l.LogId, l.OpTime, l.UserId, l.UserLogin, l.Computer, l.Ip, l.LoginType,
  cast(l.LoginType as varchar(20)) as LoginTypeDesc, l.State, cast(l.State as varchar(20)) as StateDesc, l.ErrMsg,
  cast(null as int) as DeptId, l.UserLogin as UserName
  from ES_LoginLog l;
create or replace view ES_SesLog as select * from ESSystem.ES_SesLog;
