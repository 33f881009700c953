-- Part A02: platform settings (ES_SysInfo, ES_SysOpInterval), applications (ES_Application), home settings
-- (ES_HomeInfo, in the system and every application database), global protection (ES_GlobalSafe); and the
-- session views that join sessions to applications (ES_v_SesLog, ES_v_SessionUser).
-- @ESSystem
create table if not exists ES_SysInfo (Id int primary key, UpdTime timestamp, Version varchar(20), UseSmtp int, SmtpServer varchar(50),
  SmtpPort int, SmtpAuth int, SmtpUseSSL int, SmtpMaxNum int, EmailSender varchar(50), EmailAddress varchar(50), EmailPassword varchar(200),
  UseSMS int, UseIM int, ImListenPort int, ImConnIpPort varchar(500), ImFileSend int, ImScreenShot int, EnableETalk int, Spec varchar(2000),
  SysPwd varchar(500), TimeOut int, TimeOutExceptionUsers varchar(4000), LoginImage bytea, LoginNewsUrl varchar(200), LoginTitle varchar(200),
  CustomIcon bytea, UseOtpAuth int, OtpConfName varchar(256), OtpConf bytea, SavePwd int, UseNFS int, LoginHeaderImage bytea,
  LoginWindowCaption varchar(200), RegUserEnabled int, RegEmailRequired int, RegEmailNotify int, ResetPwd int, HasLoginTitle int,
  ShowAutoLogin int, ConsolidatedAccount int, NickName varchar(200), DomainName varchar(200), AllowUrlRequest varchar(2000),
  SmsVerifyType int, SmsVerifyLength int, SmsVerifyIgnoreCase int, LoginFp int, IpList varchar(4000), FWSyscode varchar(50), FWUrl varchar(500),
  MaintainUser int, Ads text, TaskErrRemind varchar(2000), UseShareDoc int, ShareDocSvrListenPort int, ShareDocSvrIpPort varchar(500),
  ShareDocUseSSL int, ShareDocSvrSSLPort int, ShareDocSvrSSLIpPort varchar(500), ShareDocSvrSSLCertFile varchar(256),
  ShareDocSvrSSLKeyFile varchar(256), SmsLogin int, AdminCantViewLog int, AdminCantDelLog int, SpireKey varchar(500));
-- The one settings row every reader and writer addresses (Id 1).
insert into ES_SysInfo(Id, UpdTime) values (1, getdate()) on conflict do nothing;
create table if not exists ES_SysOpInterval (OpId int primary key, Interval int, UpdTime timestamp);
-- GetSysOpInteval reads exactly six operations.
insert into ES_SysOpInterval(OpId, Interval, UpdTime) select n, 0, getdate() from generate_series(1, 6) n on conflict do nothing;
create table if not exists ES_Application (AppId int primary key, AppName varchar(200), Alias varchar(256), Db varchar(256), DbPath varchar(256),
  CreTime timestamp, MultiPwd int, MaxUn int, Icon bytea);
-- Made anew each time, as s.* follows the columns other parts add to ES_SesLog.
drop view if exists ES_v_SesLog;
create view ES_v_SesLog as select s.*, a.AppName, a.Alias as AppAlias, a.Db
  from ES_SesLog s left join ES_Application a on a.AppId = s.AppId;
-- @App
create or replace view ES_v_SessionUser as select s.SesId, s.AppId, s.UserId, s.UserLogin, s.UserName, s.AgentId, s.AgentName,
  s.Computer, s.Ip, s.LoginType, s.BeginTime, s.LastActTime
  from ESSystem.ES_SesLog s join ESSystem.ES_Application a on a.AppId = s.AppId where lower(a.Db) = current_schema();
-- @ESSystem
-- The synchronisation role of an application database, while the synchronisation settings exist (part A16).
create or replace function ES_f_SyncRole(db varchar) returns int language plpgsql stable as $$
declare r int;
begin
  if to_regclass('essystem.es_syncsetting') is null then return null; end if;
  execute 'select SyncRole from essystem.ES_SyncSetting where lower(DB) = lower($1) limit 1' into r using db;
  return r;
end $$;
-- The home settings (ES_HomeInfo, ES_v_HomeInfo) and global protection (ES_GlobalSafe), made in the current database:
-- the system database and every application database have them, each with its row 1.
create or replace function ES_f_CreateHomeTables() returns void language plpgsql as $f$
begin
  execute 'create table if not exists ES_HomeInfo (Id int primary key, UpdTime timestamp, AppId int, CompanyName varchar(100), Address varchar(200),
  Zip varchar(10), Tel varchar(40), Fax varchar(20), Email varchar(50), WebUrl varchar(100), BankName varchar(100), BankAccount varchar(50),
  TaxNo varchar(50), JPerson varchar(20), AcctMonth_Type int, AcctMonth int, AcctDay int, AcctTime int, CaseDesc varchar(500), DBName varchar(500),
  DomainUser int, RoleGrp int, AllowOuter int, LdEnable int, LdHost varchar(100), LdPort int, LdBaseDn varchar(255), LdBindDn varchar(255),
  LdPasswd varchar(255), LDUidFirst int, LDLoginNameProp varchar(200), LDFilter varchar(500), AttLimit varchar(20), MenuStyle int, HideHead int,
  HideGridline int, HideEditbox int, WorkSectionPromptStyle varchar(4000), FillCaseOpenPrompt int, ExecRulePrompt int, FillSecurity int,
  WfConExec int, AppTitle varchar(200), AppWindowCaption varchar(200), UseFingerPrint int, UseNfs int, SaveFileInNfs int, NfsMenuEnable int,
  SmsVerify int, SmsValidPeriod int, PrimaryTitle varchar(100), PrimaryContentType int, PrimaryContent int, DisplayAssistant int,
  AssistantTitle varchar(100), AssistantContentType int, AssistantContent int, CustomAppTitle int, AppBackgroundImage bytea, TodoOrderBy int,
  TodoOrd int, MultiPage int, PageSize int, ShowDoneWi int, WiDateUnit int, WiDateNum int, ShowRecentUse int, RecentUseNum int, ShowTodo int,
  ShowDoing int, ShowOffLineFillIn int, MbFirstPage int, UseDateObj int, UseTreeObj int, UsePicObj int, GridStyle varchar(500),
  DirLogoImgData bytea, CloseBookAutoRefresh int, DftBanner int, DftRtId varchar(20), EnableUserAutoTask int, TmpFirst int,
  TodoShowTmpClass int, UseBI int, BIUrl varchar(1500), WebSetting text, UseNotice int, TencentCloudSecretId varchar(100),
  TencentCloudSecretKey varchar(100), WaterMarkingUseforWeb int, EnableWebApi int, WebApiAppKey varchar(100), WebApiAppSecret varchar(100),
  WebApiAllowObjIds varchar(4000), WebApiToken varchar(100), WebApiTokenExpDate timestamp, WebApiNames varchar(4000), SynLogin int,
  ExitOnNewLogin int)';
  -- ES_GlobalSafe as the shared security rules (ESGlobalSafeRepo) declare it too, so either definition makes the same table.
  execute 'create table if not exists ES_GlobalSafe (Id int primary key, TmpProtectPwd varchar(500), DelTmpNeedPwd int, DelTmpDataNeedPwd int,
  AllowUnprotect int, DelAppNeedPwd int, DelPwd varchar(500), PwdType int, DirectSql int,
  ChgPwdAtFstLogin int, PwdMinLen int, PwdCharset varchar(10), PwdCycle int, PwdMaxDay int, ResetPwdBySMS int,
  AssDgnScope int, AssDgnDeptSet int, AssRWDeptSet int, AssRWRoleSet int, AssExcludeAdmin int)';
  execute 'insert into ES_HomeInfo(Id, UpdTime) values (1, getdate()) on conflict do nothing';
  execute 'insert into ES_GlobalSafe(Id) values (1) on conflict do nothing';
  -- Home settings with the platform switches (ES_SysInfo), the application's own (ES_Application) and DirectSql (ES_GlobalSafe).
  execute 'drop view if exists ES_v_HomeInfo';
  execute 'create view ES_v_HomeInfo as select h.*, g.DirectSql, s.UseSmtp, s.UseSMS as UseSms, s.UseOtpAuth, s.RegUserEnabled, s.ResetPwd,
  s.ConsolidatedAccount, s.MaintainUser, s.SmsLogin, s.AdminCantViewLog, s.AdminCantDelLog,
  (select a.MultiPwd from ESSystem.ES_Application a where lower(a.Db) = current_schema() limit 1) as MultiPwd,
  case when ESSystem.ES_f_SyncRole(current_schema()::varchar) is null then 0 else 1 end as UseSync, ESSystem.ES_f_SyncRole(current_schema()::varchar) as SyncRole
  from ES_HomeInfo h left join ES_GlobalSafe g on g.Id = h.Id cross join ESSystem.ES_SysInfo s where s.Id = 1';
end $f$;
select ES_f_CreateHomeTables();
-- @App
select ESSystem.ES_f_CreateHomeTables();
