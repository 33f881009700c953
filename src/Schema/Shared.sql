-- Tables of the shared repositories: security rules, the link-server catalog of the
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
-- The list screens of mobile functions (MbInventoryListRepository) and their field and display
-- entries (MbInventoryItemRepository, MbInventoryItemAdvRepository). The views add the entry's
-- field name and table (FldName, TabId), which come from the template fields' view ES_v_Rtfs once
-- that is in the schema; until then they are empty.
create table if not exists ES_MbInventoryList (ListId int primary key, ShowType int not null default 0, TitleFldId int, IconFldId int,
  LocFldId int, FldTitlePos int, ColNumEachRow int, SysVar varchar(500), MultiFldArrange int, ContainTitle int);
create table if not exists ES_MbInventoryItem (ItemId int primary key, ListId int not null, FldId int, OrdNum int not null default 0,
  SysVar varchar(500));
create table if not exists ES_MbInventoryItemAdv (ItemId int primary key, ListId int not null, FldId int, OrdNum int not null default 0,
  Title varchar(200), FontSize int, ColSpan int, HideLabel int, Align varchar(20), ShowType int, SysVar varchar(500), Style varchar(1000));
create or replace view ES_v_MbInventoryItem as select i.*, cast(null as varchar(100)) as FldName, cast(null as int) as TabId from ES_MbInventoryItem i;
create or replace view ES_v_MbInventoryItemForQry as select * from ES_v_MbInventoryItem;
create or replace view ES_v_MbInventoryItemAdv as select i.*, cast(null as varchar(100)) as FldName, cast(null as int) as TabId from ES_MbInventoryItemAdv i;
create or replace view ES_v_MbInventoryItemAdvForQry as select * from ES_v_MbInventoryItemAdv;
