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
