-- Part A08: Word templates (ES_TmpWord beside their business object ES_BO; the file in ES_TmpAdd,
-- part A07), their parameters (ES_WordParam, with the standard's name and kind in ES_v_WordParam)
-- and the users' own sub-templates (ES_WordSubTmpAdd). The Word report tables and fields use
-- ES_Rtts/ES_Rtfs; the Word standards of data fields are ES_WordStd.
-- @App
create table if not exists ES_TmpWord (RtId varchar(20) primary key, ObjId int, RtNo varchar(50), RtName varchar(100),
  ClassId int default 0, Ver int default 1, OrdNum int default 0, ExportFileType int default 0, MailMerge int default 0,
  MergeRow int default 0, MergeCol int default 0, CustomSubTmp int default 0, UpdTime timestamp default now(),
  CreateNamingRuleSpec varchar(200), ReCreateNamingRuleSpec varchar(200), FileFormat int default 0);
-- Versions start at 1, as the Excel templates' do: a client's local cache reads version 0 as 1 and would miss the
-- first raise (LocalDB.IfNeedFetchTmpTableWithVerWord); templates made before start there too.
alter table ES_TmpWord alter column Ver set default 1;
update ES_TmpWord set Ver = 1 where Ver = 0;
create table if not exists ES_WordParam (ParamId int primary key, RtId varchar(20), ParamName varchar(10), ParamDesc varchar(100),
  ParamType int default 0, ParamNo int default 0, MultiLine int default 0, ListFill varchar(4000), StdId int default 0,
  UpdTime timestamp default now());
create index if not exists ES_WordParam_RtId on ES_WordParam (RtId);
create or replace view ES_v_WordParam as select p.*, s.StdName, s.StdType
  from ES_WordParam p left join ES_FillStd s on s.StdId = p.StdId;
create table if not exists ES_WordSubTmpAdd (RtId varchar(20), UserId int, TmpFile bytea, UpdTime timestamp default now(),
  primary key (RtId, UserId));
-- A data field's Word standard with the standard's name and kind (ESDBTableWordRepo, ESDBFieldWordRepo).
create or replace view ES_v_WordStd as select w.*, s.StdName, s.StdType from ES_WordStd w left join ES_FillStd s on s.StdId = w.StdId;
-- Word templates by id, number or name with their object (cACMgr.UserCanNewWord).
create or replace view ES_v_TmpWord as select RtId, RtName, RtNo, ObjId from ES_TmpWord;
