-- Part A16: synchronisation between servers. The settings of every database (publisher, subscriber or
-- distribution centre), the distribution servers, the subscribing servers and what they subscribe, the
-- planned runs; in every application database its queue of changes to ship and their archive.
-- @ESSystem
create table if not exists ES_SyncSetting (SyncId int primary key, UseSync int default 0, DB varchar(50), SyncRole int default 0,
  ListenPort int default 0, DistServerId int default 0, MainServerIp varchar(50), MainServerPort int default 0, SubServerName varchar(50),
  SubServerNo varchar(50), Cycle int, CycleNum int, Wk varchar(7), Md int, Tod int, StartTime timestamp, EndTime timestamp,
  IntervalUnit int, HInterval int, SchDesc varchar(500), Months varchar(50));
create table if not exists ES_DistServer (DistServerId int primary key, DistServerName varchar(50), DistServerIp varchar(50),
  DistServerPort int, WinLogin varchar(50), WinPwd varchar(200), RootPath varchar(200));
create table if not exists ES_SyncSubServer (SubServerId int primary key, SubServerName varchar(50), SubServerNo varchar(50), DB varchar(50));
-- FilterSpec holds the compiled condition (an XML text), longer than the 50 the repository declares.
create table if not exists ES_SubscribeScope (SsId int primary key, SubServerId int, SyncId int, RtId varchar(50), FilterSpec text,
  FilterDesc varchar(2000), Direction int default 0);
-- A run is Waiting (0) until it is completed.
create table if not exists ES_SyncSche (SchNo int primary key, SyncId int, PTime timestamp, ETime timestamp, State int not null default 0,
  Msg varchar(1000));
-- @App
-- The settings live in the system database; a repository connected to an application database reaches them by these names.
create or replace view ES_DistServer as select * from ESSystem.ES_DistServer;
create or replace view ES_SyncSubServer as select * from ESSystem.ES_SyncSubServer;
create or replace view ES_SubscribeScope as select * from ESSystem.ES_SubscribeScope;
create table if not exists ES_SyncQueue (QueueId int primary key, SubServerId int, Type int, Op int, DB varchar(50), RtId varchar(50),
  RcId varchar(50), WiId varchar(50), WftId int, BackData varchar(2000), NextWfts varchar(200), UndoNext int default 0,
  CreateBySubServerNo varchar(50));
create table if not exists ES_SyncQueue_bak (QueueId int primary key, SubServerId int, Type int, Op int, DB varchar(50), RtId varchar(50),
  RcId varchar(50), WiId varchar(50), WftId int, BackData varchar(2000), NextWfts varchar(200), UndoNext int default 0,
  CreateBySubServerNo varchar(50));
