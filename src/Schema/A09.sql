-- Part A09: records (report cases) and what hangs on them.
-- @App
-- The MD5 of signed content per record and field (ESSignRcRepo).
create table if not exists ES_SignRc (RcId varchar(50) not null, RtfId int not null, RtId varchar(20), RttId int, SignId int,
  ProtectContent text, BindRtfIds varchar(1000), primary key (RcId, RtfId));
-- The records (report cases) with their fillers, state, check-out, lock and notice state (cRepCaseRepo).
create table if not exists ES_RepCase (RcId varchar(20) primary key, RtId varchar(20), FillDept int, FillDeptName varchar(200),
  FillUser int, FillUserName varchar(50), FillDate timestamp default current_timestamp, RcDesc varchar(2000), State int default 0,
  LstFiller int, LstFillerName varchar(50), LstFillDate timestamp, BackUpdate int default 0, OpenState int default 0, OpenBy int default 0,
  OpenByName varchar(50), OpenBySesId varchar(20), LockState int default 0, LockInServer int default 0, NoticeState int default 0,
  SetNStateInServer int default 0, ReplacerId_Fill int, ReplacerName_Fill varchar(50), ReplacerId_LstFill int,
  ReplacerName_LstFill varchar(50), PrintTime timestamp, WiId varchar(20), CommitByDataWriter int default 0,
  LockDeleteState int default 0, LockDeleteInServer int default 0, OpenId varchar(100), HidState int default 0, HidInServer int default 0);
-- One row per print of a record (cRepCaseRepo.setPrintTime, CheckPrintTimes).
create table if not exists ES_CasePrtLog (PrtId serial primary key, RcId varchar(20), PrtTime timestamp default current_timestamp,
  PrtUId int, Computer varchar(50), Ip varchar(50), TId int, WiId varchar(20));
-- Links between document-management documents and records, and between documents (cRelaMgr).
create table if not exists ES_DMDOC_RC (RC_ID varchar(20) not null, DOC_ID int not null, CAXFORM int default 0, REVISION int default 0,
  RT_ID varchar(20), primary key (RC_ID, DOC_ID));
create table if not exists ES_DMDOC_LINK (DOC_ID int not null, LINKTO_DOC_ID int not null, DEPENDON int default 0,
  primary key (DOC_ID, LINKTO_DOC_ID));
-- Cell formats of a record's fields (cRepCaseRepo: staged to and from the local cache).
create table if not exists ES_CaseFormat (RcId varchar(20), RtfId int, R int, C int, Sh int, Data text, UpdTime timestamp default getdate(),
  primary key (RcId, RtfId, R, C));
-- Documents linked to records, with the record's description, date and template. The documents
-- themselves live in the document-management system, which this tree does not hold: their name,
-- file, type, state, holder, time and folder read empty.
create or replace view ES_v_DMDOC_RC as select d.*, cast(null as varchar(200)) as DOC_NAME, cast(null as varchar(256)) as FILENAME_USER,
  cast(null as int) as CAXDOCTYPE, cast(null as int) as STATE, cast(null as int) as CHECKOUT_BY_ID, cast(null as timestamp) as OPERATE_TIME,
  cast(null as varchar(500)) as PATH_NAME, rc.RcDesc, rc.FillDate, rc.RtId, t.RtName
  from ES_DMDOC_RC d left join ES_RepCase rc on rc.RcId = d.RC_ID left join ES_Tmp t on t.RtId = rc.RtId;
