-- Part A10: workflow definitions (ES_WorkFlow with its tasks, links, deadlines, performers, field
-- rights, data transfers, joint conditions, notices and self-service rights; task rules are
-- ES_WftRules of A11.sql) and the process engine's tables (cases ES_WfCase, work items
-- ES_WorkItem with their to-do and done users, links and virtual groups).
-- Views that also read users, templates and their fields or records (ES_RepCase)
-- come with those parts' tables; here are the views over this part's own tables.
-- @App
create table if not exists ES_WorkFlow (PId int primary key, RtId varchar(20), PName varchar(100), PDesc varchar(200),
  PSpec bytea, ShowSelf int default 0, ShowAll int default 0, UpdTime timestamp default getdate());
create index if not exists ES_WorkFlow_RtId on ES_WorkFlow(RtId);
-- TType: 0 normal, 1 start, 3 transfer (PIdNew/RtIdNew/TIdNew: the target), 4 in-task (the same
-- columns: its source); Flag: 0 exclusive, 1 parallel, 2 multi-fill; CanReturn: 0 none, 1 to the
-- sender, 2 to the starter; DelFlag marks a task removed from the drawing.
create table if not exists ES_WfTask (TId int primary key, RtId varchar(20), PId int, TType int default 0, TName varchar(50),
  TDesc varchar(500), ShapeName varchar(50), Flag int default 0, IfReadOnly int default 0, IfSendSms int default 0,
  IfSendEmail int default 0, CanReturn int default 0, PIdNew int default 0, RtIdNew varchar(20), TIdNew int default 0,
  JointType int default 0, JointNum int default 0, JointNumType int default 0, IfJointData int default 0, QuickOpen int default 0,
  SaveCaption varchar(50), SavePrompt varchar(500), DelFlag int default 0, CommitByDataWriter int default 0,
  CommitByDataExecRuleQry int default 0, LogoutAfterCommit int default 0, SaveRetData int default 0, BackData int default 0,
  NoTempSave int default 0, PrtEnabled int default 0, CanBatchDealWi int default 0, PrtReadEnabled int default 0,
  OtherVisible int default 0, PrintTimes int default 0, SubmitByMail int default 0, TodoUserCanDel int default 0,
  SenderIsSelfAutoCommit int default 0, UpdTime timestamp default getdate());
create index if not exists ES_WfTask_PId on ES_WfTask(PId);
create index if not exists ES_WfTask_RtId on ES_WfTask(RtId);
-- A link from task TId to task TTId; HasExp: ExpSpec (compiled from ExpDesc) decides whether it
-- is taken; Rtfs the fields the expression reads; joint links count their arrivals.
create table if not exists ES_WfLink (RouteId int primary key, PId int, TId int, TTId int, HasExp int default 0,
  ExpDesc text, ExpSpec text, JointType int default 0, JointNum int default 0, JointNumType int default 0,
  ShapeName varchar(50), Rtfs varchar(500), LinkDesc varchar(50), UpdTime timestamp default getdate());
create index if not exists ES_WfLink_PId on ES_WfLink(PId);
create index if not exists ES_WfLink_TId on ES_WfLink(TId);
create index if not exists ES_WfLink_TTId on ES_WfLink(TTId);
create table if not exists ES_WftDeadline (TId int primary key, IfDeadLine int default 0, TdUnit int default 0, TdNum int default 0,
  DlDay int default 0, DlWk int default 0, DlTime timestamp, IfRemind int default 0, RmdUnit int default 0, RmdNum int default 0,
  ReUnit int default 0, ReNum int default 0, AutoCommit int default 0, AutoCommitExecRuleQry int default 0, DlRtfId int default 0,
  RemindWithMail int default 0, IfRmdTime int default 0, RmdStartTime timestamp, RmdEndTime timestamp, UpdTime timestamp default getdate());
create table if not exists ES_WftAuth (TId int primary key, AuthType int default 0, ExceptCom int default 0, LogicAnd int default 0,
  UpdTime timestamp default getdate());
create table if not exists ES_WftAuthScope (TId int, ScopeType int, RoleDisp varchar(200), ActorType int default 0,
  Relation varchar(20), RtfMeaning int default 0, RtfIds varchar(500), UserIds varchar(512), UpdTime timestamp default getdate(),
  primary key (TId, ScopeType));
create table if not exists ES_WftRoles (TId int, RoleId int, DeptScope int default 0, DeptIds varchar(200), DeptNames varchar(1000),
  UpdTime timestamp default getdate(), primary key (TId, RoleId));
create table if not exists ES_WftFld (TId int, RtfId int, Editable int default 0, Hidden int default 0, AutoCommitData varchar(200),
  RecAuthDisp varchar(500), RecAuth varchar(500), DelData int default 0, ClearAtBack int default 0, UpdTime timestamp default getdate(),
  primary key (TId, RtfId));
create table if not exists ES_WftDataTrans (RtfIdTo int, TId int, RtfIdFrom int default 0, IfIndex int default 0,
  UpdTime timestamp default getdate(), primary key (RtfIdTo, TId));
create table if not exists ES_WftJointCond (TId int, RtfId int, UpdTime timestamp default getdate(), primary key (TId, RtfId));
create table if not exists ES_WftNotices (TId int, NoticeType int, NoticeTitle varchar(500), NoticeSpec text,
  UpdTime timestamp default getdate(), primary key (TId, NoticeType));
-- AuthBy 0: a role (RoleId, with DeptScope/DeptIds), else a user (UserId).
create table if not exists ES_WfSelfAcl (PId int, AuthBy int default 0, RoleId int default 0, UserId int default 0,
  DeptScope int default 0, DeptIds varchar(200), UpdTime timestamp default getdate(), primary key (PId, AuthBy, RoleId, UserId));

-- The definition rows with the names of their fields and tables (cWorkflowRepo reads through these).
create or replace view ES_v_WftFld as select w.*, d.DtName, df.FldName, r.Alias as TabAlias, f.FldAlias, r.Style, df.BaseType, f.RttId,
  f.RtId, f.RtfNo, coalesce(df.IsVirtual, 0) as IsVirtual
  from ES_WftFld w left join ES_Rtfs f on f.RtfId = w.RtfId left join ES_DataField df on df.FldId = f.FldId
  left join ES_DataTable d on d.DtId = df.DtId left join ES_Rtts r on r.RttId = f.RttId;
-- A data transfer with both fields: names, real names, tables (the name SQL refers to the data table by) and table styles.
create or replace view ES_v_WftDataTrans as select x.*, dt.DtName, df.DtName as DtNameFrom, tf.FldName as RtfNameTo, ff.FldName as RtfNameFrom,
  t.RttId as RttIdTo, f.RttId as RttIdFrom, coalesce(nullif(ff.RealName, ''), ff.FldName) as FldRealName_From,
  coalesce(nullif(tf.RealName, ''), tf.FldName) as FldRealName_To,
  coalesce(nullif(df.RefName, ''), nullif(df.RealName, ''), df.DtName) as RefName_From,
  coalesce(nullif(dt.RefName, ''), nullif(dt.RealName, ''), dt.DtName) as RefName_To, fr.Style as Style_From, tr.Style as Style_To
  from ES_WftDataTrans x left join ES_Rtfs t on t.RtfId = x.RtfIdTo left join ES_DataField tf on tf.FldId = t.FldId
  left join ES_DataTable dt on dt.DtId = tf.DtId left join ES_Rtts tr on tr.RttId = t.RttId
  left join ES_Rtfs f on f.RtfId = x.RtfIdFrom left join ES_DataField ff on ff.FldId = f.FldId
  left join ES_DataTable df on df.DtId = ff.DtId left join ES_Rtts fr on fr.RttId = f.RttId;
create or replace view ES_v_WftJointCond as select j.*, d.DtName, df.FldName from ES_WftJointCond j left join ES_Rtfs f on f.RtfId = j.RtfId
  left join ES_DataField df on df.FldId = f.FldId left join ES_DataTable d on d.DtId = df.DtId;
-- Who may look at the processes of a workflow: a role (AuthBy 0) or a user, by name.
create or replace view ES_v_WfSelfAcl as select a.*, case when a.AuthBy = 0 then r.RoleName else u.UserName end as AuthName
  from ES_WfSelfAcl a left join ES_Role r on r.RoleId = a.RoleId left join ES_User u on u.UserId = a.UserId;
-- Per template, how many start tasks name their performers (roles or scopes): the starter is given.
create or replace view ES_v_WfStarterAssign as select t.RtId, count(*) as N from ES_WfTask t where t.TType = 1 and t.DelFlag = 0
  and (exists (select 1 from ES_WftRoles r where r.TId = t.TId) or exists (select 1 from ES_WftAuthScope s where s.TId = t.TId)) group by t.RtId;
-- A role's rights on objects (its grants in ES_Acl; W: update) and, as rows of their template with the role's
-- rights on it, the workflow tasks it performs (TName) (ESRoleRepo.GetAcl).
create or replace view ES_v_RoleAcl as
  with acl as (select RoleId, ObjId, max(R) as R, max(U) as W from ES_Acl where AuthBy = 0 group by RoleId, ObjId)
  select a.RoleId, b.ObjType, b.ObjId, b.ObjName, a.W, a.R, cast(null as varchar(50)) as TName from acl a join ES_BO b on b.ObjId = a.ObjId
  union all
  select r.RoleId, b.ObjType, b.ObjId, b.ObjName, coalesce(a.W, 0), coalesce(a.R, 0), t.TName from ES_WftRoles r
    join ES_WfTask t on t.TId = r.TId and t.DelFlag = 0 join ES_Tmp m on m.RtId = t.RtId join ES_BO b on b.ObjId = m.ObjId
    left join acl a on a.RoleId = r.RoleId and a.ObjId = b.ObjId;

-- A process instance of a record (State 0 running, 2 finished) and its work items. WiType and
-- State are CESEnum_wiType and CESEnum_wiState; IsFirst 1 marks the first item of a process.
create table if not exists ES_WfCase (PiId varchar(20) primary key, PId int, InitDate timestamp, InitUser int default 0, State int default 0);
create index if not exists ES_WfCase_PId on ES_WfCase(PId);
create table if not exists ES_WorkItem (WiId varchar(20) primary key, RcId varchar(20), TId int, PiId varchar(20), WiType int default 0,
  State int default 0, CreBy int default 0, CreByName varchar(50), CreBy_A int default 0, CreByName_A varchar(50), CreDate timestamp,
  DlDate timestamp, WiDesc varchar(500), ComBy int default 0, ComByName varchar(50), ComBy_A int default 0, ComByName_A varchar(50),
  ComDate timestamp, CheckoutBy int default 0, CheckoutByName varchar(50), CheckoutBySesId varchar(20), State1 int default 0,
  RtnBy int default 0, RtnByName varchar(50), RtnTime timestamp, RmdTime timestamp, IsFirst int default 0, Temp1 int default 0,
  AutoCommit int default 0, RemindText text);
create index if not exists ES_WorkItem_RcId on ES_WorkItem(RcId);
create index if not exists ES_WorkItem_PiId on ES_WorkItem(PiId);
create index if not exists ES_WorkItem_TId on ES_WorkItem(TId);
-- Who has a work item to do (HaveRead once he has seen it) and who had it when it was done.
create table if not exists ES_WiTodo (WiId varchar(20), UserId int, HaveRead int default 0, primary key (WiId, UserId));
create table if not exists ES_WiTodo_Done (WiId varchar(20), UserId int, primary key (WiId, UserId));
create table if not exists ES_WiLink (PrevWiId varchar(20), WiId varchar(20), primary key (PrevWiId, WiId));
create index if not exists ES_WiLink_WiId on ES_WiLink(WiId);
-- A joint or multi-fill item standing for its sub items (ES_VWiGroup): how many there are and how many are done.
create table if not exists ES_VirtualWi (WiId varchar(20) primary key, WiType int default 0, SubWiNum int default 0,
  SubWiComp int default 0, State int default 0);
create table if not exists ES_VWiGroup (WiId varchar(20), SubWiId varchar(20), primary key (WiId, SubWiId));
create index if not exists ES_VWiGroup_SubWiId on ES_VWiGroup(SubWiId);

-- The process engine's views (cProcInstRepo). A work item with its task, workflow and deadline settings;
-- HasGrp: it stands for a group of sub items.
create or replace view ES_v_WiList as select wi.RcId, wi.WiId, t.TName, t.TName as TaskName, wi.CreByName, wi.CreBy, wi.CreDate,
  wi.WiDesc, wi.DlDate, wi.ComDate, wi.State, wi.State1, wi.TId, t.PId, wi.PiId, wi.WiType, wi.ComBy, wi.ComByName,
  wi.CheckoutBy as CheckOutBy, wi.CheckoutByName as CheckOutByName, t.RtId, t.IfReadOnly, wi.ComByName_A, wi.RtnBy, wi.RtnByName,
  wi.RtnTime, wi.IsFirst, wi.RmdTime, coalesce(d.IfRemind, 0) as IfRemind, coalesce(d.ReUnit, 0) as ReUnit, coalesce(d.ReNum, 0) as ReNum,
  t.DelFlag, case when exists (select 1 from ES_VWiGroup g where g.WiId = wi.WiId) then 1 else 0 end as HasGrp, wi.AutoCommit,
  t.LogoutAfterCommit, t.SaveRetData, wi.RemindText
  from ES_WorkItem wi left join ES_WfTask t on t.TId = wi.TId left join ES_WftDeadline d on d.TId = wi.TId;
-- The items that came from a work item (PrevWiId), and the completed or open items a work item (NextWi) came from.
create or replace view ES_v_NextWi_1 as select l.PrevWiId, wi.WiId, wi.WiType, wi.State, wi.State1, wi.ComByName, wi.IsFirst,
  t.IfReadOnly, t.RtId from ES_WiLink l join ES_WorkItem wi on wi.WiId = l.WiId left join ES_WfTask t on t.TId = wi.TId;
drop view if exists ES_v_PrevWi;
create view ES_v_PrevWi as select l.WiId as NextWi, p.WiId, p.WiType, p.TId, t.TName, p.State from ES_WiLink l
  join ES_WorkItem p on p.WiId = l.PrevWiId left join ES_WfTask t on t.TId = p.TId;
-- A user with his department and the nearest organisation above it.
create or replace view ES_v_WiUserInfo as select u.UserId, u.DeptId, coalesce((select o.OrgId from ES_v_DeptOrg o where o.DeptId = u.DeptId
  order by length(o.OrgPath) desc limit 1), 0) as OrgId from ES_User u;
-- The organisations a department lies in, with the department's number and names.
create or replace view ES_v_DeptOrg_1 as select o.DeptId, d.DeptNo, d.FullName as DeptFullName, o.OrgId, o.OrgNo, o.OrgFullName
  from ES_v_DeptOrg o join ES_Dept d on d.DeptId = o.DeptId;
-- Who started a process, with his department and organisation.
create or replace view ES_v_WfStarter as select c.PiId, c.InitUser as UserId, u.DeptId, u.OrgId from ES_WfCase c join ES_v_WiUserInfo u on u.UserId = c.InitUser;
-- Who may see a whole process: users named in ES_WfSelfAcl, and holders of a named role (DeptScope 0: in any
-- department, else in one of DeptIds).
create or replace view ES_v_WfSelfAclUser as select a.PId, a.UserId from ES_WfSelfAcl a where a.AuthBy <> 0
  union select a.PId, u.UserId from ES_WfSelfAcl a join ES_UserRole ur on ur.RoleId = a.RoleId join ES_User u on u.UserId = ur.UserId
  where a.AuthBy = 0 and (a.DeptScope = 0 or ',' || coalesce(a.DeptIds, '') || ',' like '%,' || u.DeptId || ',%');
-- The holders of a role with their department, account state and the role's built-in kind (9: per template, RtId).
create or replace view ES_v_WftUserRole as select ur.RoleId, ur.UserId, u.DeptId, u.AccState, r.BuiltInId, cast(null as varchar(20)) as RtId
  from ES_UserRole ur join ES_User u on u.UserId = ur.UserId join ES_Role r on r.RoleId = ur.RoleId;
-- The last completed, and the last, work item of a record.
create or replace view ES_v_LastDoneWiIdOfRc as select wi.RcId, wi.WiId from ES_WorkItem wi where wi.State = 2 and wi.WiId =
  (select w2.WiId from ES_WorkItem w2 where w2.RcId = wi.RcId and w2.State = 2 order by w2.ComDate desc, w2.WiId desc limit 1);
create or replace view ES_v_LastWiIdOfRc as select wi.RcId, wi.WiId from ES_WorkItem wi where wi.WiId =
  (select w2.WiId from ES_WorkItem w2 where w2.RcId = wi.RcId order by w2.CreDate desc, w2.WiId desc limit 1);
-- Open work items to commit automatically, one row per user who has them to do: past their deadline when the task's
-- deadline commits (ES_v_WiAutoCommit), sent by their own performer when the task says so (ES_v_WiSenderIsSelfAutoCommit),
-- or of a record a rule marked (ES_RepCase.CommitByDataWriter) when the task lets rules commit (ES_v_WiCommitByURule).
create or replace view ES_v_WiAutoCommit as select t.RtId, wi.RcId, wi.WiId, wi.TId, t.TName, td.UserId, wi.WiDesc,
  d.AutoCommitExecRuleQry, u.OrdNum from ES_WorkItem wi join ES_WfTask t on t.TId = wi.TId join ES_WftDeadline d on d.TId = wi.TId
  join ES_WiTodo td on td.WiId = wi.WiId left join ES_User u on u.UserId = td.UserId
  where wi.State <= 1 and d.AutoCommit = 1 and wi.DlDate is not null and wi.DlDate <= getdate();
create or replace view ES_v_WiSenderIsSelfAutoCommit as select t.RtId, wi.RcId, wi.WiId, wi.TId, t.TName, td.UserId, wi.WiDesc
  from ES_WorkItem wi join ES_WfTask t on t.TId = wi.TId join ES_WiTodo td on td.WiId = wi.WiId
  where wi.State <= 1 and t.SenderIsSelfAutoCommit = 1 and td.UserId = wi.CreBy;
create or replace view ES_v_WiCommitByURule as select t.RtId, wi.RcId, wi.WiId, wi.TId, t.TName, td.UserId, wi.State1, wi.ComBy,
  t.CommitByDataExecRuleQry from ES_WorkItem wi join ES_WfTask t on t.TId = wi.TId join ES_RepCase rc on rc.RcId = wi.RcId
  join ES_WiTodo td on td.WiId = wi.WiId where wi.State <= 1 and rc.CommitByDataWriter > 0 and t.CommitByDataWriter = 1;

-- Every link, with the target's workflow (a transfer task leads into another workflow).
create or replace view ES_v_WfLink as select l.*, w.RtId from ES_WfLink l left join ES_WorkFlow w on w.PId = l.PId;
create or replace view ES_v_WfLinkAll as select l.PId, l.TId, l.TTId, t.PId as PIdTo from ES_WfLink l left join ES_WfTask t on t.TId = l.TTId
  union select t.PId, t.TId, t.TIdNew, t.PIdNew from ES_WfTask t where t.TType = 3 and t.TIdNew <> 0 and t.DelFlag = 0;
-- Tasks and workflows a record may be transferred to.
create or replace view ES_v_CanTranTask as select t.PId, t.TId, t.TName from ES_WfTask t where t.DelFlag = 0 and t.TType in (0, 1, 4);
create or replace view ES_v_CanTranProc as select w.PId, w.PName from ES_WorkFlow w where exists (select 1 from ES_WfTask t where t.PId = w.PId and t.DelFlag = 0);
-- Open work items (waiting or opened) per task.
create or replace view ES_v_WftTodoNum as select t.TId, (select count(*) from ES_WorkItem wi where wi.TId = t.TId and wi.State <= 1) as TodoNum from ES_WfTask t;
-- A virtual item with the task of its items; a group row with its task and the state of its sub item.
create or replace view ES_v_VirtualWi as select v.*, wi.TId from ES_VirtualWi v join ES_WorkItem wi on wi.WiId = v.WiId;
create or replace view ES_v_VWiGroup as select g.*, wi.TId, s.State as SubState from ES_VWiGroup g join ES_WorkItem wi on wi.WiId = g.WiId
  left join ES_WorkItem s on s.WiId = g.SubWiId;
-- The latest completion among the items a work item came from.
create or replace view ES_v_PrevWiLstComDate as select l.WiId, max(p.ComDate) as PrevLstComDate from ES_WiLink l join ES_WorkItem p on p.WiId = l.PrevWiId group by l.WiId;
-- The link each step took.
create or replace view ES_v_WiLinkDesc as select wi.PiId, l.PrevWiId, l.WiId, r.LinkDesc from ES_WiLink l join ES_WorkItem wi on wi.WiId = l.WiId
  join ES_WorkItem p on p.WiId = l.PrevWiId left join ES_WfLink r on r.TId = p.TId and r.TTId = wi.TId;
-- The records a process passed between (a transfer moves work to another record).
create or replace view ES_v_WiLinkRc as select wi.PiId, p.RcId as FromRcId, wi.RcId as ToRcId from ES_WiLink l
  join ES_WorkItem wi on wi.WiId = l.WiId join ES_WorkItem p on p.WiId = l.PrevWiId where p.RcId <> wi.RcId;

-- Who has a work item to do, with name, state and mail (reminders, schedules).
create or replace view ES_v_Witodo as select td.WiId, td.UserId, td.HaveRead, u.UserName, u.AccState, u.Email, u.OrdNum
  from ES_WiTodo td left join ES_User u on u.UserId = td.UserId;
-- The to-do (waiting or opened, per to-do user), done (per completer) and opened (per holder) lists of
-- cWorkItemRepo.GetList: the shown columns, then the system columns "_..." the client reads.
create or replace view ES_v_Wi_todo as select t.TName, wi.CreByName, wi.CreDate, wi.WiDesc, wi.DlDate, td.UserId as TodoUserId,
  rc.RtId, wi.RcId as _rcId, wi.WiId as _wiId, wi.PiId as _piId, wi.State1 as _state1, wi.DlDate as _dlDate, wi.IsFirst as _First,
  rc.LockState as _lockState, rc.LockDeleteState as _lockDeleteState, rc.LstFillerName as _lstFiller, wi.IsFirst as _del,
  case when w.ShowSelf = 1 or w.ShowAll = 1 then 1 else 0 end as _canWatchWfProc, td.HaveRead as _read, wi.TId as _tId,
  t.CanReturn as _canReturn, t.SaveRetData as _saveRetData, t.TodoUserCanDel as _todoUserCanDel
  from ES_WorkItem wi join ES_WiTodo td on td.WiId = wi.WiId join ES_WfTask t on t.TId = wi.TId
  left join ES_WorkFlow w on w.PId = t.PId left join ES_RepCase rc on rc.RcId = wi.RcId where wi.State in (0, 1);
create or replace view ES_v_Wi_done as select t.TName, wi.CreByName, wi.CreDate, wi.WiDesc, wi.DlDate, wi.ComDate, wi.ComByName_A, wi.ComBy,
  rc.RtId, wi.RcId as _rcId, wi.WiId as _wiId, wi.PiId as _piId, wi.ComDate as _comDate, wi.State1 as _state1, wi.DlDate as _dlDate,
  wi.IsFirst as _First, rc.LockState as _lockState, rc.LockDeleteState as _lockDeleteState, rc.LstFillerName as _lstFiller,
  wi.IsFirst as _del, case when w.ShowSelf = 1 or w.ShowAll = 1 then 1 else 0 end as _canWatchWfProc
  from ES_WorkItem wi join ES_WfTask t on t.TId = wi.TId left join ES_WorkFlow w on w.PId = t.PId
  left join ES_RepCase rc on rc.RcId = wi.RcId where wi.State = 2;
create or replace view ES_v_Wi_open as select t.TName, wi.CreByName, wi.CreDate, wi.WiDesc, wi.DlDate, wi.CheckoutBy,
  rc.RtId, wi.RcId as _rcId, wi.WiId as _wiId, wi.PiId as _piId, wi.State1 as _state1, wi.DlDate as _dlDate, wi.IsFirst as _First,
  rc.LockState as _lockState, rc.LockDeleteState as _lockDeleteState, rc.LstFillerName as _lstFiller, wi.IsFirst as _del,
  case when w.ShowSelf = 1 or w.ShowAll = 1 then 1 else 0 end as _canWatchWfProc
  from ES_WorkItem wi join ES_WfTask t on t.TId = wi.TId left join ES_WorkFlow w on w.PId = t.PId
  left join ES_RepCase rc on rc.RcId = wi.RcId where wi.State = 1 and wi.CheckoutBy <> 0;
-- Whether a work item is open and by whom (its check-out), and whether its task only reads.
create or replace view ES_v_WiOpenState as select wi.WiId, wi.State, wi.WiType, case when wi.CheckoutBy <> 0 then 1 else 0 end as OpenState,
  wi.CheckoutByName as OpenByName, wi.CheckoutBy as OpenById, wi.CheckoutBySesId, coalesce(t.IfReadOnly, 0) as IfReadOnly
  from ES_WorkItem wi left join ES_WfTask t on t.TId = wi.TId;

-- Prints with the printing user's name and the client (computer, address).
create or replace view ES_v_CasePrtLog as select p.*, t.TName, u.UserName, coalesce(p.Computer, '') || coalesce('(' || p.Ip || ')', '') as Client
  from ES_CasePrtLog p left join ES_WfTask t on t.TId = p.TId left join ES_User u on u.UserId = p.PrtUId;

-- Design rights and their hand-over (cESM.GetDesignAcl/HandOverDesign) read who created a Word template, as of a template.
alter table ES_TmpWord add column if not exists CreUId int default 0;

-- The log of hand-overs of pending work (cESM.HandoverJob): who gave a template's work to whom and when, the
-- records moved and the work items moved (Todo: the giver had the item to do).
create table if not exists ES_HandoverJob (HId int primary key, FromUserId int, FromUserName varchar(300), ToUserId int,
  ToUserName varchar(300), RtId varchar(20), HTime timestamp);
create table if not exists ES_HandoverRc (HId int, RcId varchar(20), primary key (HId, RcId));
create table if not exists ES_HandoverWi (HId int, WiId varchar(20), CreBy int, ComBy int, Todo int, primary key (HId, WiId));
