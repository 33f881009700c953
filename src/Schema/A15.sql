-- Part A15: automatic tasks (definitions, planned runs and their log), the system log's name, and the
-- steps of the receive-data, re-save and delete-data tasks.
-- @ESSystem
create table if not exists ES_AutoTask (TaskId int primary key, TaskName varchar(50), TaskDesc varchar(500), TaskType int, CTime timestamp,
  SchType int, Cycle int, CycleNum int, Wk varchar(7), Md int, Tod int, StartTime timestamp, EndTime timestamp, IntervalUnit int,
  HInterval int, SchDesc varchar(500), Months varchar(50), Enable int, BaseTime timestamp, CustomUnit int, CustomInterval int);
create table if not exists ES_TaskSche (SchNo int primary key, TaskId int, PTime timestamp, ETime timestamp, State int not null default 0,
  Msg varchar(1000), Db varchar(256));
-- The system log is the platform's audit log, ES_Log of the system database.
create or replace view ES_SysLog as select * from ES_Log;
-- @App
create table if not exists ES_AutoTask (TaskId int primary key, TaskName varchar(50), TaskDesc varchar(500), TaskType int, CTime timestamp,
  SchType int, Cycle int, CycleNum int, Wk varchar(7), Md int, Tod int, StartTime timestamp, EndTime timestamp, IntervalUnit int,
  HInterval int, SchDesc varchar(500), Months varchar(50), Enable int, BaseTime timestamp, CustomUnit int, CustomInterval int);
create table if not exists ES_InitDataTask (TaskId int primary key, RtId varchar(20), XmlData text);
create table if not exists ES_ResaveStep (TaskId int, StepNo int, RtId varchar(20), HasCond int, CondExp varchar(1500), CondSpec varchar(1500),
  primary key (TaskId, StepNo));
create table if not exists ES_DelStep (TaskId int, StepNo int, RtId varchar(20), HasCond int, CondExp varchar(1500), CondSpec varchar(1500),
  primary key (TaskId, StepNo));
-- The plans are kept in the system database; an application database reaches them by this name.
create or replace view ES_TaskSche as select * from ESSystem.ES_TaskSche;
