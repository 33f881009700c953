-- Part A11: rules. ES_Rules holds the settings every rule type shares (cRuleBaseRepo); the rule
-- types keep their own settings in detail tables keyed by RuleId. ES_WftRules assigns rules to
-- workflow tasks.
-- @App
create table if not exists ES_Rules (RuleId varchar(20) primary key, RtId varchar(20), RuleName varchar(100), RuleDesc text,
  RuleType int, RuleSpec text, AppOrder int, Op varchar(50), FilterCond text, DbType int, TIds varchar(500),
  CreTime timestamp, CreUId int, CreUName varchar(50), UpdTime timestamp, UpdUId int, UpdUName varchar(50), Ver int,
  UseIsNull int, NotAddRcIdRel int, RuleRemark varchar(2000), AppHide int, AppMenu int, AppVBA int);
create index if not exists ES_Rules_Rt on ES_Rules (RtId, AppOrder);
-- A rule's name is unique within its template (the alternate key cRuleBaseRepo declares).
create unique index if not exists ES_Rules_Name on ES_Rules (RtId, RuleName);
create table if not exists ES_WftRules (TId int not null, RuleId varchar(20) not null, primary key (TId, RuleId));
-- cWorkflowRepo stores the task rules with their UpdTime.
alter table ES_WftRules add column if not exists UpdTime timestamp default getdate();

-- CAX (CAD/Office) writer rules (cRuleCadWriterRepo) and their folder tree (ESCaxWriterClassRepo):
-- one tree per writer (ClassType); Path is the ids from the root (".1.5.9.", as the rule lists filter it), ClassFullName the names
-- joined by the split character, both kept by ES_p_AdjustCaxWriterClassPath. A deleted folder
-- leaves its rules in folder 0.
create table if not exists ES_CaxWriterClass (ClassId int primary key, ClassName varchar(50), ClassFullName varchar(1500),
  SuperId int default 0, OrdNum int default 0, Path varchar(200), ClassType int default 0);
create or replace view ES_v_CaxWriterClass as select c.*, s.ClassFullName as SuperFullName,
  coalesce(array_length(string_to_array(trim(both '.' from c.Path), '.'), 1), 1) as Level
  from ES_CaxWriterClass c left join ES_CaxWriterClass s on s.ClassId = c.SuperId and s.ClassId <> c.ClassId;
create or replace function ES_p_AdjustCaxWriterClassPath(id int, splitChar varchar, classType int) returns void language sql as $p$
  with recursive t as (
    select ClassId, cast('.' || ClassId || '.' as varchar(200)) as Path, cast(ClassName as varchar(1500)) as FullName from ES_CaxWriterClass c
      where c.ClassType = classType and (coalesce(c.SuperId, 0) = 0 or c.SuperId = c.ClassId
        or not exists (select 1 from ES_CaxWriterClass s where s.ClassId = c.SuperId))
    union all
    select c.ClassId, cast(t.Path || c.ClassId || '.' as varchar(200)), cast(t.FullName || coalesce(splitChar, ',') || c.ClassName as varchar(1500))
      from ES_CaxWriterClass c join t on c.SuperId = t.ClassId
      where c.ClassType = classType and strpos(t.Path, '.' || c.ClassId || '.') = 0)
  update ES_CaxWriterClass c set Path = t.Path, ClassFullName = t.FullName from t where c.ClassId = t.ClassId;
$p$;
create table if not exists ES_CAXWriter (RuleId varchar(20) primary key, CaxDocType int default 0, TargetDt varchar(50),
  TargetDtName varchar(50), CaxOpType int default 0, SDTs varchar(500), JoinCond varchar(1000), InputVars varchar(500),
  IsDistinct int default 0, TopN int default 0, CaxDts varchar(500), CaxDtNames varchar(500), ClassId int default 0);
create or replace view ES_v_CaxWriterList as select w.*, c.Path from ES_CAXWriter w left join ES_CaxWriterClass c on c.ClassId = w.ClassId;
create table if not exists ES_CAXWriterFld (RuleId varchar(20) not null, FldId varchar(256) not null, FldType int default 0,
  Expr varchar(2000), Op int default 0, FldName varchar(256), primary key (RuleId, FldId));

-- The rule types' own settings, one row per rule (RuleId), and their assignments. ES_URuleFill
-- (assignments of update, insert-detail, mail and user rules) and the rules' references ES_RuleRel_* are in A05.sql.
create table if not exists ES_RuleQry (RuleId varchar(20) primary key, RttIdDest int default 0, SDts varchar(500), JoinCond varchar(4000),
  SortFlds varchar(4000), InputVars varchar(500), IsDistinct int default 0, TopN int default 0, ExecCondition varchar(1500),
  ExecConSpec varchar(1500), IfClearDataFld int default 0, IfDelRow int default 0, FillIfNotMatch int default 0, FillAtTop int default 0,
  IfReOrder int default 0, DistinctFromSelf int default 0, HInterval int default 0, IntervalUnit int default 0, StartCondText varchar(1500),
  StartCondSpec varchar(1500), StopCondText varchar(1500), StopCondSpec varchar(1500), StopCondJudgeAt int default 0, CaxDocType int default 0,
  CaxDts varchar(500), CaxDtNames varchar(500), OptimizedManualSelection int default 0, Optimized int default 0, OrdBySpec varchar(3000),
  OrdBy int default 0, PageSize int default 0, IsNullLock int default 0, IsUnLock int default 0, UpdTime timestamp);
create table if not exists ES_RuleFill (RuleId varchar(20) not null, RtfIdDest int not null, Expr varchar(5000), Op int default 0,
  Ord int default 0, Num int default 0, Locked int default 0, UpdTime timestamp, primary key (RuleId, RtfIdDest));
create table if not exists ES_RuleUpd (RuleId varchar(20) primary key, DtIdDest int default 0, ExecCond text, UpdTime timestamp);
create table if not exists ES_RuleInsDetail (RuleId varchar(20) primary key, RtIdDest varchar(20), DtIdDest int default 0,
  Matcher varchar(3000), DistinctFromSelf int default 0, UpdTime timestamp);
create table if not exists ES_RuleInsDT (RuleId varchar(20) primary key, DtIdDest int default 0, SDts varchar(500), JoinCond varchar(1000),
  AttRtfIds varchar(200), AttForm int default 0, AttPdf int default 0, AttShowRtfIds varchar(2000), MsgTarget varchar(20),
  UpdWhenExists int default 0, UpdTime timestamp);
create table if not exists ES_RuleDelDetail (RuleId varchar(20) primary key, RtIdDest varchar(20), DtIdDest int default 0, UpdTime timestamp);
create table if not exists ES_RuleDelCase (RuleId varchar(20) primary key, RtIdDest varchar(20), UpdTime timestamp);
create table if not exists ES_RuleNewCase (RuleId varchar(20) primary key, RtIdDest varchar(20), FillerType int default 0,
  FillerRtfId int default 0, IfQuickOpen int default 0, AutoCommit int default 0, DistinctFromSelf int default 0, UpdTime timestamp);
create table if not exists ES_RuleNewWord (RuleId varchar(20) primary key, RtIdDest varchar(20), DistinctFromSelf int default 0,
  IfQuickOpen int default 0, ExecCond text, UpdTime timestamp);
-- Assignments of the new-case, new-Word and web-API rules to fields of the destination template.
create table if not exists ES_URuleFillRt (RuleId varchar(20) not null, RtfIdDest int not null, Expr varchar(3000), IfIndex int default 0,
  UpdTime timestamp);
create table if not exists ES_RuleProcedure (RuleId varchar(20) primary key, RttIdDest int default 0, SDts varchar(500), JoinCond varchar(4000),
  HInterval int default 0, IntervalUnit int default 0, StartCondText varchar(1500), StartCondSpec varchar(1500), StopCondText varchar(1500),
  StopCondSpec varchar(1500), StopCondJudgeAt int default 0, ProcedureName varchar(500), SqlObjectType int default 0,
  RecordsetCols varchar(4000), IfClearDataFld int default 0, IfDelRow int default 0, FillIfNotMatch int default 0, FillAtTop int default 0,
  UpdTime timestamp);
create table if not exists ES_RuleProcedureParam (RuleId varchar(20) not null, Name varchar(100) not null, DataType varchar(100), L int default 0,
  D int default 0, IsOutput int default 0, InputExpr varchar(4000), Num int default 0, RtfIdDest int default 0, UpdTime timestamp,
  primary key (RuleId, Name));

-- The views add the names the repositories show: of data tables and fields, workflow tasks
-- and of templates, their tables and fields (ES_Tmp, ES_v_Rtts, ES_v_Rtfs), which stay
-- empty while part A07's schema is not there.
create or replace view ES_v_WftRules as select w.TId, w.RuleId, t.TName, w.UpdTime
  from ES_WftRules w left join ES_WfTask t on t.TId = w.TId;
create or replace view ES_v_RuleUpd as select u.*, d.DtName from ES_RuleUpd u left join ES_DataTable d on d.DtId = u.DtIdDest;
create or replace view ES_v_URuleFill as select u.*, f.FldName, f.BaseType from ES_URuleFill u left join ES_DataField f on f.FldId = u.FldIdDest;
create or replace view ES_v_RuleInsDt as select u.*, d.DtName from ES_RuleInsDT u left join ES_DataTable d on d.DtId = u.DtIdDest;
do $a11$
declare
  rtt text := case when to_regclass('es_v_rtts') is null then '(select 0 as RttId, cast(null as varchar) as DtName, 0 as Style, 0 as Num)'
    else 'ES_v_Rtts' end;
  rtf text := case when to_regclass('es_v_rtfs') is null then '(select 0 as RtfId, 0 as RttId, 0 as RtfNo, cast(null as varchar) as FldName,'
    || ' 0 as BaseType, 0 as HeadMark, 0 as SheetId, cast(null as varchar) as PicType, 0 as SpecialBaseType)' else 'ES_v_Rtfs' end;
  tmp text := case when to_regclass('es_tmp') is null then '(select cast(null as varchar) as RtId, cast(null as varchar) as RtName)'
    else 'ES_Tmp' end;
  rtfcols text := case when to_regclass('es_v_rtfs') is not null and not exists (select 1 from information_schema.columns
    where table_name = 'es_v_rtfs' and column_name = 'specialbasetype') then 'f.FldName, f.BaseType, f.HeadMark, f.SheetId, f.PicType, 0 as SpecialBaseType'
    else 'f.FldName, f.BaseType, f.HeadMark, f.SheetId, f.PicType, f.SpecialBaseType' end;
begin
  -- The query rules' view gives the procedure-query rules (type 16) too, as the rule agent reads them (cRuleQryRepo).
  execute 'create or replace view ES_v_RuleQry as select r.*, q.RttIdDest, q.SDts, q.JoinCond, q.SortFlds, q.InputVars, q.IsDistinct, q.TopN,
    q.ExecCondition, q.ExecConSpec, q.IfClearDataFld, q.IfDelRow, q.FillIfNotMatch, q.FillAtTop, q.IfReOrder, q.DistinctFromSelf,
    q.HInterval, q.IntervalUnit, q.StartCondText, q.StartCondSpec, q.StopCondText, q.StopCondSpec, q.StopCondJudgeAt, q.CaxDocType,
    q.CaxDts, q.CaxDtNames, q.OptimizedManualSelection, q.Optimized, q.OrdBySpec, q.OrdBy, q.PageSize, q.IsNullLock, q.IsUnLock,
    t.DtName, t.Style from ES_Rules r join ES_RuleQry q on q.RuleId = r.RuleId left join ' || rtt || ' t on t.RttId = q.RttIdDest
    union all select r.*, p.RttIdDest, p.SDts, p.JoinCond, cast(null as varchar(4000)), cast(null as varchar(500)), 0, 0, cast(null as varchar(1500)),
    cast(null as varchar(1500)), p.IfClearDataFld, p.IfDelRow, p.FillIfNotMatch, p.FillAtTop, 0, 0, p.HInterval, p.IntervalUnit, p.StartCondText,
    p.StartCondSpec, p.StopCondText, p.StopCondSpec, p.StopCondJudgeAt, 0, cast(null as varchar(500)), cast(null as varchar(500)), 0, 0,
    cast(null as varchar(3000)), 0, 0, 0, 0, t.DtName, t.Style from ES_Rules r join ES_RuleProcedure p on p.RuleId = r.RuleId
    left join ' || rtt || ' t on t.RttId = p.RttIdDest where r.RuleType = 16';
  execute 'create or replace view ES_v_RuleProcedure as select r.*, p.ProcedureName, p.SqlObjectType, p.RecordsetCols, p.RttIdDest, p.SDts,
    p.JoinCond, p.IfClearDataFld, p.IfDelRow, p.FillIfNotMatch, p.FillAtTop, t.DtName, t.Style, p.HInterval, p.IntervalUnit,
    p.StartCondText, p.StartCondSpec, p.StopCondText, p.StopCondSpec, p.StopCondJudgeAt
    from ES_Rules r join ES_RuleProcedure p on p.RuleId = r.RuleId left join ' || rtt || ' t on t.RttId = p.RttIdDest';
  execute 'create or replace view ES_v_RuleFill as select u.*, ' || rtfcols || ' from ES_RuleFill u left join ' || rtf || ' f on f.RtfId = u.RtfIdDest';
  execute 'create or replace view ES_v_RuleProcedureParam as select u.*, f.FldName, f.BaseType from ES_RuleProcedureParam u left join '
    || rtf || ' f on f.RtfId = u.RtfIdDest';
  execute 'create or replace view ES_v_URuleFillRt as select u.*, f.FldName, f.BaseType, f.RttId, t.Style, f.RtfNo, t.DtName
    from ES_URuleFillRt u left join ' || rtf || ' f on f.RtfId = u.RtfIdDest left join ' || rtt || ' t on t.RttId = f.RttId';
  execute 'create or replace view ES_v_RuleInsDeta as select u.*, d.DtName, m.RtName as RtNameDest, r.RtId from ES_RuleInsDetail u
    left join ES_DataTable d on d.DtId = u.DtIdDest left join ' || tmp || ' m on m.RtId = u.RtIdDest left join ES_Rules r on r.RuleId = u.RuleId';
  execute 'create or replace view ES_v_RuleDelDeta as select u.*, d.DtName, m.RtName as RtNameDest from ES_RuleDelDetail u
    left join ES_DataTable d on d.DtId = u.DtIdDest left join ' || tmp || ' m on m.RtId = u.RtIdDest';
  execute 'create or replace view ES_v_RuleDelCase as select u.*, m.RtName as RtNameDest from ES_RuleDelCase u left join '
    || tmp || ' m on m.RtId = u.RtIdDest';
  execute 'create or replace view ES_v_RuleNewCase as select u.*, m.RtName as RtNameDest from ES_RuleNewCase u left join '
    || tmp || ' m on m.RtId = u.RtIdDest';
  execute 'create or replace view ES_v_RuleNewWord as select u.*, m.RtName as RtNameDest from ES_RuleNewWord u left join '
    || tmp || ' m on m.RtId = u.RtIdDest';
end $a11$;
-- The references with the names of what refers: a rule (RefType 1, RefId its RuleId) and the condition of a template
-- field (4, 6, 9: RefId its RtfId) give their own name (RefName; the field's as Table.Field) and their template, a template's
-- expressions (7, 8, 14, 15, 18: RefId its RtId) the template; ESDBTableRepo.Delete names them when it refuses to delete a table.
create or replace view ES_v_DataRef as select r.ObjType, r.ObjId, r.RefType, r.RefId, r.MainRefId, r.UpdTime,
  coalesce(t.DtName, f.DtName || '.' || f.FldName) as ObjName, cast(m.RtName as varchar(200)) as RtName,
  cast(coalesce(u.RuleName, pf.FldFullName) as varchar(200)) as RefName, k.RtId, cast(null as int) as CreUId
  from ES_v_DataRefRows r
  left join ES_DataTable t on r.ObjType = 1 and t.DtId = r.ObjId
  left join ES_v_DataField f on r.ObjType = 2 and f.FldId = r.ObjId
  left join ES_Rules u on r.RefType = 1 and u.RuleId = r.RefId
  left join ES_Rtfs p on r.RefType in (4, 6, 9) and cast(p.RtfId as varchar(20)) = r.RefId left join ES_v_DataField pf on pf.FldId = p.FldId
  cross join lateral (select cast(case when r.RefType in (7, 8, 14, 15, 18) then r.RefId else coalesce(u.RtId, p.RtId) end as varchar(20)) as RtId) k
  left join ES_Tmp m on m.RtId = k.RtId;

-- The data-writing rules' parts the client's local cache copies with a template's rules
-- (LocalDB.GetRuleDefFromTmpDB): the update rules, the new-case rules' auto-commit flag, and the
-- destination template of every rule kind that has one.
create or replace view ES_v_RuleUpd_CalcState as select RuleId, DtIdDest from ES_RuleUpd;
create or replace view ES_v_RuleUpd_AutoCommit as select RuleId, AutoCommit from ES_RuleNewCase;
create or replace view ES_v_RuleUpd_RtIdDest as select RuleId, RtIdDest from ES_RuleInsDetail
  union all select RuleId, RtIdDest from ES_RuleDelDetail union all select RuleId, RtIdDest from ES_RuleDelCase
  union all select RuleId, RtIdDest from ES_RuleNewCase union all select RuleId, RtIdDest from ES_RuleNewWord;

-- The current user's system variables the rules read (RulePubFunc.f_getUserInfo): {vUserName},
-- {vDept}, {vOrg}, ... and the date and time of the database server.
create or replace view ES_v_sysVar_User1 as select u.UserId, u.UserName as vUserName, u.UserLogin as vUserLogin, d.DeptNo as vDeptNo,
  d.DeptName as vDept, d.FullName as vDeptFullName, o.OrgName as vOrg, o.OrgNo as vOrgNo, o.OrgFullName as vOrgFullName,
  u.DispName as vUserDisp, u.MobilePhone as vUserMobilePhone, u.UserPwd as vUserPwd, cast(current_date as timestamp) as vDate,
  getdate() as vNow, to_char(getdate(), 'YYYYMMDDHH24MISSMS') as vTimeStamp
  from ES_User u left join ES_Dept d on d.DeptId = u.DeptId left join ES_v_DeptOrg o on o.DeptId = u.DeptId;
