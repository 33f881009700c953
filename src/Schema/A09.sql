-- Part A09: records (report cases) and what hangs on them.
-- @App
-- The MD5 of signed content per record and field (ESSignRcRepo).
create table if not exists ES_SignRc (RcId varchar(50) not null, RtfId int not null, RtId varchar(20), RttId int, SignId int,
  ProtectContent text, BindRtfIds varchar(1000), primary key (RcId, RtfId));
