-- Tables of the shared repositories (issue 3): security rules, the link-server catalog of the
-- SQL Server stand-in, shared documents.
-- @ESSystem
create table if not exists ES_GlobalSafe (Id int primary key, TmpProtectPwd varchar(500), DelTmpNeedPwd int, DelTmpDataNeedPwd int,
  AllowUnprotect int, DelAppNeedPwd int, DelPwd varchar(500), PwdType int, DirectSql int,
  ChgPwdAtFstLogin int, PwdMinLen int, PwdCharset varchar(10), PwdCycle int, PwdMaxDay int, ResetPwdBySMS int,
  AssDgnScope int, AssDgnDeptSet int, AssRWDeptSet int, AssRWRoleSet int, AssExcludeAdmin int);
-- SQL Server's linked servers (sys.servers) as the stand-in keeps them: cIDBM reads and removes them.
create table if not exists ES_LinkSvr (Name varchar(128) primary key, DbmsType int, DataSrc varchar(500), Port int, Db varchar(128),
  UId varchar(128), Pwd varchar(500), Provider varchar(128));
-- @App
create table if not exists ES_GlobalSafe (Id int primary key, TmpProtectPwd varchar(500), DelTmpNeedPwd int, DelTmpDataNeedPwd int,
  AllowUnprotect int, DelAppNeedPwd int, DelPwd varchar(500), PwdType int, DirectSql int,
  ChgPwdAtFstLogin int, PwdMinLen int, PwdCharset varchar(10), PwdCycle int, PwdMaxDay int, ResetPwdBySMS int,
  AssDgnScope int, AssDgnDeptSet int, AssRWDeptSet int, AssRWRoleSet int, AssExcludeAdmin int);
create table if not exists ES_ShareDoc (RcId varchar(20), SesId varchar(20), UserId int, UserName varchar(300), OpenTime timestamp,
  primary key (RcId, SesId));
create table if not exists ES_ShareDocUpd (SesId varchar(20), UpdTime timestamp, Spec text);
