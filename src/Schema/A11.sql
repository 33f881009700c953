-- Part A11: rules. ES_Rules holds the settings every rule type shares (cRuleBaseRepo); the rule
-- types keep their own settings in detail tables keyed by RuleId. ES_WftRules assigns rules to
-- workflow tasks.
-- @App
create table if not exists ES_Rules (RuleId varchar(20) primary key, RtId varchar(20), RuleName varchar(100), RuleDesc text,
  RuleType int, RuleSpec text, AppOrder int, Op varchar(50), FilterCond text, DbType int, TIds varchar(500),
  CreTime timestamp, CreUId int, CreUName varchar(50), UpdTime timestamp, UpdUId int, UpdUName varchar(50), Ver int,
  UseIsNull int, NotAddRcIdRel int, RuleRemark varchar(2000), AppHide int, AppMenu int, AppVBA int);
create index if not exists ES_Rules_Rt on ES_Rules (RtId, AppOrder);
create table if not exists ES_WftRules (TId int not null, RuleId varchar(20) not null, primary key (TId, RuleId));

-- CAX (CAD/Office) writer rules (cRuleCadWriterRepo) and their folder tree (ESCaxWriterClassRepo):
-- one tree per writer (ClassType); Path is the ids from the root ("1,5,9"), ClassFullName the names
-- joined by the split character, both kept by ES_p_AdjustCaxWriterClassPath. A deleted folder
-- leaves its rules in folder 0.
create table if not exists ES_CaxWriterClass (ClassId int primary key, ClassName varchar(50), ClassFullName varchar(1500),
  SuperId int default 0, OrdNum int default 0, Path varchar(200), ClassType int default 0);
create or replace view ES_v_CaxWriterClass as select c.*, s.ClassFullName as SuperFullName,
  coalesce(array_length(string_to_array(c.Path, ','), 1), 1) as Level
  from ES_CaxWriterClass c left join ES_CaxWriterClass s on s.ClassId = c.SuperId and s.ClassId <> c.ClassId;
create or replace function ES_p_AdjustCaxWriterClassPath(id int, splitChar varchar, classType int) returns void language sql as $p$
  with recursive t as (
    select ClassId, cast(ClassId as varchar(200)) as Path, cast(ClassName as varchar(1500)) as FullName from ES_CaxWriterClass c
      where c.ClassType = classType and (coalesce(c.SuperId, 0) = 0 or c.SuperId = c.ClassId
        or not exists (select 1 from ES_CaxWriterClass s where s.ClassId = c.SuperId))
    union all
    select c.ClassId, cast(t.Path || ',' || c.ClassId as varchar(200)), cast(t.FullName || coalesce(splitChar, ',') || c.ClassName as varchar(1500))
      from ES_CaxWriterClass c join t on c.SuperId = t.ClassId
      where c.ClassType = classType and strpos(',' || t.Path || ',', ',' || c.ClassId || ',') = 0)
  update ES_CaxWriterClass c set Path = t.Path, ClassFullName = t.FullName from t where c.ClassId = t.ClassId;
$p$;
create table if not exists ES_CAXWriter (RuleId varchar(20) primary key, CaxDocType int default 0, TargetDt varchar(50),
  TargetDtName varchar(50), CaxOpType int default 0, SDTs varchar(500), JoinCond varchar(1000), InputVars varchar(500),
  IsDistinct int default 0, TopN int default 0, CaxDts varchar(500), CaxDtNames varchar(500), ClassId int default 0);
create or replace view ES_v_CaxWriterList as select w.*, c.Path from ES_CAXWriter w left join ES_CaxWriterClass c on c.ClassId = w.ClassId;
create table if not exists ES_CAXWriterFld (RuleId varchar(20) not null, FldId varchar(256) not null, FldType int default 0,
  Expr varchar(2000), Op int default 0, FldName varchar(256), primary key (RuleId, FldId));
