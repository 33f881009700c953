-- Part A03: users, departments, roles and organisation. The system database (platform users and
-- departments) and every application database hold the same tables, made by ES_f_CreateA03Objects
-- in the current database; the IM accounts and the departments' applications are kept in ESSystem only.
-- @ESSystem
create or replace function ES_f_CreateA03Objects() returns void language plpgsql as $f$
begin
  -- Departments. Path (".1.5.9."), FullName and Level are worked out by ES_p_AdjustDeptPath.
  create table if not exists ES_Dept (DeptId int primary key, DeptNo varchar(200), DeptName varchar(50), SuperId int default 0,
    DispName varchar(200), IsOrg int default 0, IsOuter int default 0, OrdNum int default 0, UpdTime timestamp default getdate(),
    LinkId int default 0, Path varchar(2000), FullName varchar(1000), Level int default 1);
  create table if not exists ES_DeptAdmin (DeptId int, UserId int, UpdTime timestamp default getdate(), primary key (DeptId, UserId));
  create table if not exists ES_DeptAddPropSetting (FldId int primary key, DefaultVal varchar(200), StdId int default 0, UpdTime timestamp default getdate());
  execute 'create table if not exists ES_DeptAddProp (DeptId int primary key, '
    || (select string_agg(format('APF%s varchar(50)', lpad(i::text, 2, '0')), ', ') from generate_series(1, 50) i) || ', UpdTime timestamp default getdate())';
  create or replace view ES_v_Dept as select d.*, s.DeptNo as SuperNo, s.FullName as SuperFullName
    from ES_Dept d left join ES_Dept s on s.DeptId = d.SuperId and s.DeptId <> d.DeptId;
  create or replace view ES_v_DeptAdmin as select DeptId, UserId, UpdTime from ES_DeptAdmin;
  create or replace view ES_v_DeptAddPropSetting as select s.*, cast(null as varchar(100)) as StdName from ES_DeptAddPropSetting s;
  -- The organisations (IsOrg) a department lies in, one row each; the deepest has the longest OrgPath.
  create or replace view ES_v_DeptOrg as select d.DeptId, o.DeptId as OrgId, o.DeptNo as OrgNo, o.DeptName as OrgName,
    o.FullName as OrgFullName, o.Path as OrgPath
    from ES_Dept d join ES_Dept o on o.IsOrg = 1 and d.Path like o.Path || '%';
  -- Recomputes Path, FullName (names from the top, joined by splitChar) and Level of department id and
  -- the departments below it; id 0 recomputes all of them.
  create or replace function ES_p_AdjustDeptPath(id int, splitChar varchar) returns void language sql as $p$
    with recursive t as (
      select DeptId, '.' || DeptId || '.' as Path, cast(DeptName as varchar(1000)) as FullName, 1 as Level from ES_Dept
        where coalesce(SuperId, 0) = 0 or SuperId = DeptId or SuperId not in (select DeptId from ES_Dept)
      union all
      select d.DeptId, t.Path || d.DeptId || '.', cast(t.FullName || splitChar || d.DeptName as varchar(1000)), t.Level + 1
        from ES_Dept d join t on d.SuperId = t.DeptId where strpos(t.Path, '.' || d.DeptId || '.') = 0)
    update ES_Dept d set Path = t.Path, FullName = t.FullName, Level = t.Level
      from t where d.DeptId = t.DeptId and (id = 0 or t.Path like '%.' || id || '.%');
  $p$;

  -- Users and what hangs on them.
  create table if not exists ES_User (UserId int primary key, UType int default 0, BuiltIn int default 0, DeptId int default 0,
    FirstName varchar(50), LastName varchar(50), UserName varchar(300), DispName varchar(300), UserLogin varchar(50), UserPwd varchar(200),
    MobilePhone varchar(200), Email varchar(50), PwdDate timestamp, AccState int default 0, RegState int default 0, LockDate timestamp,
    Domain varchar(200), LdDn varchar(256), IpList varchar(500), SynLogin int default 0, ExitOnNewLogin int default 0, IsOuter int default 0,
    OCompany varchar(256), OAddress varchar(256), OZipcode varchar(20), OTelephone varchar(50), PwdNoChange int default 0,
    UseOtpAuth int default 0, OtpTokenId varchar(20), NoAgent int default 0, ImId varchar(50), ImSignature varchar(200), AddPwd varchar(200),
    RoleNames varchar(2000), LoginCheckType varchar(10), FpGathered int default 0, SmsVerify int default 0, SmsVCode varchar(50),
    SmsVCodeTime timestamp, WxAccount varchar(100), LstLoginTime timestamp, OrdNum int default 0, WxUserId varchar(30), DingUserId varchar(30),
    OpenId varchar(50), UpdTime timestamp default getdate(), MailAccount varchar(50), MailAccountPwd varchar(50), AccessToken varchar(1024),
    LinkId int default 0, AddPwdType int default 0, PwdType int default 0, P2 varchar(200));
  create table if not exists ES_UserOption (UserId int primary key, DftRtId varchar(20), DftWin int default 1, MoveDirect int default 0,
    UseDateObj int default 1, UseTreeObj int default 1, UsePicObj int default 1, TimeOnWork int default 0, TimeOnReport int default 0,
    ShowField varchar(2000), QryAutoFill int default 1, WaQuicken int default 0, ShowDoneWi int default 0, WiDateUnit int default 0,
    WiDateNum int default 0, MultiPage int default 1, PageSize int default 50, DftBanner int default 0, DisplayHomePage int default 1,
    DisplayTitleBar int default 1, PrimaryTitle varchar(100), PrimaryContentType int default 0, PrimaryContent int default 0,
    DisplayAssistant int default 1, AssistantTitle varchar(100), AssistantContentType int default 0, AssistantContent int default 0,
    GridLayout text, FpTemplate1 varchar(1000), FpTemplate2 varchar(1000), TodoOrderBy int default 0, TodoOrd int default 0, DataOption text,
    ShowSubDirFile int default 1, ShowRecentUse int default 1, RecentUseNum int default 10, ShowTodo int default 1, ShowDoing int default 1,
    ShowOffLineFillIn int default 0, ShowQuickFillInWeb int default 0, MbFirstPage int default 0, UpdTime timestamp default getdate(),
    NoticeByMail int default 0, NoticeBySm int default 0, NoticeByIm int default 0, GridStyle varchar(500), CloseBookAutoRefresh int default 1);
  create table if not exists ES_UserMgr (UserId int primary key, MgrType int default 0, RoleId int default 0, DeptId int default 0,
    MgrId int default 0, UpdTime timestamp default getdate());
  create table if not exists ES_UserRegInfo (UserId int primary key, IsOuter int default 0, RegTime timestamp, UserName varchar(50),
    UserLogin varchar(50), UserPwd varchar(200), PwdType int default 0, P2 varchar(200), DeptName varchar(50), MobilePhone varchar(200),
    Email varchar(50), Company varchar(256), Address varchar(256), Zipcode varchar(20), Telephone varchar(50), UserDesc varchar(1000),
    RegState int default 0, Approver varchar(50), DealTime timestamp, NoPassReason varchar(1000));
  create table if not exists ES_UserRegInfoHis (UserId int primary key, IsOuter int default 0, RegTime timestamp, UserName varchar(50),
    UserLogin varchar(50), UserPwd varchar(200), PwdType int default 0, P2 varchar(200), DeptName varchar(50), MobilePhone varchar(200),
    Email varchar(50), Company varchar(256), Address varchar(256), Zipcode varchar(20), Telephone varchar(50), UserDesc varchar(1000),
    RegState int default 0, Approver varchar(50), DealTime timestamp, NoPassReason varchar(1000), FirstName varchar(50), LastName varchar(50),
    WxAccount varchar(100));
  create table if not exists ES_UserPwdHis (UserId int, CreTime timestamp default getdate(), Pwd varchar(200), PwdType int default 0,
    UpdTime timestamp default getdate());
  -- Its key: a user's password of a time (ImportSysTab finds a shipped row by it); tables made before get it too.
  if not exists (select 1 from pg_constraint where conrelid = 'es_userpwdhis'::regclass and contype = 'p') then
    delete from ES_UserPwdHis a using ES_UserPwdHis b where a.ctid < b.ctid and a.UserId = b.UserId and a.CreTime = b.CreTime;
    alter table ES_UserPwdHis add primary key (UserId, CreTime);
  end if;
  create table if not exists ES_NewRepBar (UserId int, RtId varchar(20), primary key (UserId, RtId));
  create table if not exists ES_UserBanner (UserId int, BannerId int, UpdTime timestamp default getdate(), primary key (UserId, BannerId));
  create table if not exists ES_URecent (UserId int, RecType varchar(50), RecNo int, Pk1 varchar(50), RecTime timestamp default getdate(),
    primary key (UserId, RecType, RecNo));
  create table if not exists ES_ImUserContact (UserId int, contactId int, alias varchar(50), grpName varchar(50), primary key (UserId, contactId));
  create table if not exists ES_ImContactGrp (UserId int, grpName varchar(50), primary key (UserId, grpName));
  create table if not exists ES_UserAddPropSetting (FldId int primary key, DefaultVal varchar(200), StdId int default 0,
    PersonalCanUpd int default 0, ShowInList int default 0, UpdTime timestamp default getdate());
  execute 'create table if not exists ES_UserAddProp (UserId int primary key, '
    || (select string_agg(format('APF%s varchar(50)', lpad(i::text, 2, '0')), ', ') from generate_series(1, 50) i) || ', UpdTime timestamp default getdate())';
  create table if not exists ES_Signature (SignId int primary key, UserId int, SignatureName varchar(50), SignDesc varchar(50),
    SignatureFile bytea, UpdTime timestamp default getdate());
  -- Document-management rights, kept only so that they go with their user or role.
  create table if not exists ES_DMMANAGE (USER_ID int);
  create table if not exists ES_DMAUTH (USER_ID int, ROLE_ID int);
  -- Saves a recently used item of a user (newest has the highest RecNo) and keeps the newest recentUseNum of its kind.
  create or replace function ES_p_SaveURecent(userId int, recType varchar, pk1 varchar, recentUseNum int) returns void language sql as $p$
    delete from ES_URecent where ES_URecent.UserId = $1 and ES_URecent.RecType = $2 and ES_URecent.Pk1 = $3;
    insert into ES_URecent(UserId, RecType, RecNo, Pk1, RecTime)
      select $1, $2, coalesce(max(RecNo), 0) + 1, $3, getdate() from ES_URecent where ES_URecent.UserId = $1 and ES_URecent.RecType = $2;
    delete from ES_URecent where ES_URecent.UserId = $1 and ES_URecent.RecType = $2 and RecNo not in
      (select RecNo from ES_URecent where ES_URecent.UserId = $1 and ES_URecent.RecType = $2 order by RecNo desc limit greatest($4, 1));
  $p$;

  -- Roles, role classes and groups, agents.
  create table if not exists ES_Role (RoleId int primary key, RoleName varchar(50), RoleDesc varchar(500), BuiltIn int default 0,
    BuiltInId int default 0, CreUId int, CreUName varchar(50), CreTime timestamp, UpdUId int, UpdUName varchar(50), UpdTime timestamp,
    OtherCanUpd int default 0, CanAssign int default 0, HasSuper int default 0, SuperRoleId int default 0, SuperDeptType int default 0,
    SuperDeptId int default 0, RoleSpec text, DeptScope int default 0, ClassId int default 0);
  create table if not exists ES_Job (RoleId int, DeptId int, primary key (RoleId, DeptId));
  create table if not exists ES_UserRole (RoleId int, UserId int, DeptScope int default 0, DeptIds varchar(2000),
    UpdTime timestamp default getdate(), primary key (RoleId, UserId));
  create table if not exists ES_UserRole_Dept (UserId int, RoleId int, DeptScope int default 0, DeptId int);
  create table if not exists ES_RoleClass (ClassId int primary key, ClassName varchar(50), FullName varchar(1500), SuperId int default 0,
    OrdNum int default 0, Path varchar(200), UpdTime timestamp default getdate(), Level int default 1);
  create table if not exists ES_RoleGroup (GId int primary key, GName varchar(50), UpdTime timestamp default getdate());
  create table if not exists ES_GrpRole (GId int, RoleId int, UpdTime timestamp default getdate(), primary key (GId, RoleId));
  create table if not exists ES_AgentSet (UserId int primary key, RevokeStyle int default 0, BeginTime timestamp, DueTime timestamp,
    CreateTime timestamp, RevokeTime timestamp, State int default 0);
  create table if not exists ES_AgentUser (AgentUserId int, UserId int, TmpScope int default 0, TmpIds varchar(2000),
    primary key (AgentUserId, UserId));
  create or replace view ES_v_RoleClass as select c.*, s.FullName as SuperFullName
    from ES_RoleClass c left join ES_RoleClass s on s.ClassId = c.SuperId and s.ClassId <> c.ClassId;
  create or replace function ES_p_AdjustRoleClassPath(id int, splitChar varchar) returns void language sql as $p$
    with recursive t as (
      select ClassId, '.' || ClassId || '.' as Path, cast(ClassName as varchar(1500)) as FullName, 1 as Level from ES_RoleClass
        where coalesce(SuperId, 0) = 0 or SuperId = ClassId or SuperId not in (select ClassId from ES_RoleClass)
      union all
      select c.ClassId, t.Path || c.ClassId || '.', cast(t.FullName || splitChar || c.ClassName as varchar(1500)), t.Level + 1
        from ES_RoleClass c join t on c.SuperId = t.ClassId where strpos(t.Path, '.' || c.ClassId || '.') = 0)
    update ES_RoleClass c set Path = t.Path, FullName = t.FullName, Level = t.Level
      from t where c.ClassId = t.ClassId and (id = 0 or t.Path like '%.' || id || '.%');
  $p$;
  create or replace view ES_v_Role as select r.*, sr.RoleName as SuperRoleName, sd.DeptName as SuperDeptName,
    c.FullName as ClassFullName, c.Path
    from ES_Role r left join ES_Role sr on sr.RoleId = r.SuperRoleId left join ES_Dept sd on sd.DeptId = r.SuperDeptId
    left join ES_RoleClass c on c.ClassId = r.ClassId;
  create or replace view ES_v_Job as select j.RoleId, j.DeptId, d.DeptName, d.Path, r.DeptScope
    from ES_Job j left join ES_Dept d on d.DeptId = j.DeptId left join ES_Role r on r.RoleId = j.RoleId;

  -- Users read with their department and fingerprint templates.
  create or replace view ES_v_User as select u.*, d.DeptNo, d.DeptName, d.FullName as DeptFullName, d.Path,
    case when coalesce(u.LoginCheckType, '') like '%1%' or coalesce(u.LoginCheckType, '') like '%2%' then 1 else 0 end as FpEnabled,
    o.FpTemplate1, o.FpTemplate2, 0 as SleepMn
    from ES_User u left join ES_Dept d on d.DeptId = u.DeptId left join ES_UserOption o on o.UserId = u.UserId;
  -- Users with their department's number and full name (the performers a field's values name: cProcInstRepo_Agent).
  create or replace view ES_v_User1 as select u.*, d.DeptNo, d.FullName as DeptFullName from ES_User u left join ES_Dept d on d.DeptId = u.DeptId;
  create or replace view ES_v_UserOption as select * from ES_UserOption;
  create or replace view ES_v_UserAddPropSetting as select s.*, cast(null as varchar(100)) as StdName from ES_UserAddPropSetting s;
  -- A user's roles with the departments each covers: scope 0 all, 1 the listed ones (one row each), 2 the user's own;
  -- with the user's account state and the listed department's number and full name (the holders of a role in the
  -- departments of an organisation a field names: cProcInstRepo_Agent).
  create or replace view ES_v_UserRole_0 as select ur.RoleId, ur.UserId, u.UserName, u.UserLogin, ur.DeptScope,
    case when ur.DeptScope = 1 then urd.DeptId end as DeptId, case when ur.DeptScope = 1 then d.DeptName end as DeptName,
    u.DeptId as UserDeptId, r.RoleName, u.AccState, case when ur.DeptScope = 1 then d.DeptNo end as DeptNo,
    case when ur.DeptScope = 1 then d.FullName end as DeptFullName
    from ES_UserRole ur join ES_User u on u.UserId = ur.UserId join ES_Role r on r.RoleId = ur.RoleId
    left join ES_UserRole_Dept urd on ur.DeptScope = 1 and urd.UserId = ur.UserId and urd.RoleId = ur.RoleId
    left join ES_Dept d on d.DeptId = urd.DeptId;
  create or replace view ES_v_UserRole as select ur.RoleId, r.RoleName, ur.UserId, u.UserName, u.UserLogin, ur.DeptScope,
    coalesce(urd.DeptId, u.DeptId) as DeptId, d.DeptName, u.DeptId as UserDeptId, r.BuiltIn as RoleBuiltIn, d.DeptNo, d.FullName as DeptFullName
    from ES_UserRole ur join ES_User u on u.UserId = ur.UserId join ES_Role r on r.RoleId = ur.RoleId
    left join ES_UserRole_Dept urd on ur.DeptScope = 1 and urd.UserId = ur.UserId and urd.RoleId = ur.RoleId
    left join ES_Dept d on d.DeptId = coalesce(urd.DeptId, u.DeptId);
  -- The built-in roles a user holds (ES_Role.BuiltInId): 1 administrators, 2 designers, 3 department admins, 4 database,
  -- 5 authorisation, 6 process, 7 notice and 8 document admins, 9 document users, 10 owners, 11 log admins,
  -- 12 file-service admins, 13 department file-service admins.
  create or replace view ES_v_UserSysRole as select u.UserId,
    max(case when r.BuiltInId = 1 then 1 else 0 end) as IsAdmin, max(case when r.BuiltInId = 2 then 1 else 0 end) as IsDesigner,
    max(case when r.BuiltInId = 3 then 1 else 0 end) as IsDeptAdmin, max(case when r.BuiltInId = 4 then 1 else 0 end) as IsDBAdmin,
    max(case when r.BuiltInId = 5 then 1 else 0 end) as IsAuthAdmin, max(case when r.BuiltInId = 6 then 1 else 0 end) as IsProcAdmin,
    max(case when r.BuiltInId = 7 then 1 else 0 end) as IsNoticeAdmin, max(case when r.BuiltInId = 8 then 1 else 0 end) as IsDocAdmin,
    max(case when r.BuiltInId = 9 then 1 else 0 end) as IsDocUser, max(case when r.BuiltInId = 10 then 1 else 0 end) as IsOwner,
    max(case when r.BuiltInId = 11 then 1 else 0 end) as IsLogAdmin, max(case when r.BuiltInId = 12 then 1 else 0 end) as IsNFSAdmin,
    max(case when r.BuiltInId = 13 then 1 else 0 end) as IsDeptNFSAdmin
    from ES_User u left join ES_UserRole ur on ur.UserId = u.UserId left join ES_Role r on r.RoleId = ur.RoleId group by u.UserId;
  -- Who manages whom (MgrId manages UserId): a user named in the scope, or the holders of the scope's role in its department.
  create or replace view ES_v_UserMgr as
    select m.UserId, m.MgrId from ES_UserMgr m where m.MgrType = 2 and m.MgrId > 0
    union select m.UserId, u.UserId from ES_UserMgr m join ES_UserRole ur on ur.RoleId = m.RoleId join ES_User u on u.UserId = ur.UserId
      where m.MgrType = 1 and u.DeptId = m.DeptId;
  create or replace view ES_v_UserMgrDesc as select m.UserId, m.DeptId, u.UserName, r.RoleName, d.DeptName, mu.UserName as MgrName
    from ES_UserMgr m join ES_User u on u.UserId = m.UserId left join ES_Role r on r.RoleId = m.RoleId
    left join ES_Dept d on d.DeptId = m.DeptId left join ES_User mu on mu.UserId = m.MgrId where m.DeptId > 0;
  -- For each user's role limited to departments, a department the user should be in.
  create or replace view ES_v_UserDeptShouldBe as select ur.UserId, ur.RoleId, r.RoleName, j.DeptId as UserDeptIdShouldBe
    from ES_UserRole ur join ES_Role r on r.RoleId = ur.RoleId and r.DeptScope = 1 join ES_Job j on j.RoleId = ur.RoleId;
  -- The user lists, with the registration data; refused registrations (ES_UserRegInfoHis) appear with their state.
  create or replace view ES_v_UserRs as
    select u.UserId, u.UserName, u.UserLogin, u.DeptId, d.DeptName, d.Path, u.RoleNames, u.MobilePhone, u.Email,
      cast(u.BuiltIn as varchar(20)) as BuiltInDesc, cast(u.AccState as varchar(20)) as AccStateDesc,
      cast(case when coalesce(u.LoginCheckType, '') like '%1%' or coalesce(u.LoginCheckType, '') like '%2%' then 1 else 0 end as varchar(20)) as FpEnabledDesc,
      cast(u.FpGathered as varchar(20)) as FpGatheredDesc,
      case when coalesce(u.LoginCheckType, '') like '%1%' or coalesce(u.LoginCheckType, '') like '%2%' then 1 else 0 end as FpEnabled,
      u.FpGathered, u.RegState, u.OrdNum, u.WxAccount, ri.UserDesc, ri.NoPassReason, cast(u.UType as varchar(20)) as UTypeDesc,
      cast(u.LinkId as varchar(20)) as LinkIdDesc, ri.Approver, ri.DealTime, u.DispName, u.LinkId
    from ES_User u left join ES_Dept d on d.DeptId = u.DeptId left join ES_UserRegInfo ri on ri.UserId = u.UserId
    union all
    select h.UserId, h.UserName, h.UserLogin, 0, h.DeptName, null, '', h.MobilePhone, h.Email, '0', '0', '0', '0', 0, 0, h.RegState, 0,
      h.WxAccount, h.UserDesc, h.NoPassReason, '0', '0', h.Approver, h.DealTime, h.UserName, 0
    from ES_UserRegInfoHis h where not exists (select 1 from ES_User u where u.UserId = h.UserId);

  -- Role names of an import or check, as a comma list: the ids and names of those that exist, whether one does not,
  -- and (fCheckRoles) those a user of department deptId may hold (no department limit, or a job in that department).
  create or replace function fJoinRoleIds(roleNames varchar) returns varchar language sql stable as $p$
    select coalesce(string_agg(cast(r.RoleId as varchar), ',' order by n.i), '')
      from unnest(string_to_array(coalesce($1, ''), ',')) with ordinality n(name, i) join ES_Role r on r.RoleName = trim(n.name);
  $p$;
  create or replace function fJoinRoleNames(roleNames varchar) returns varchar language sql stable as $p$
    select coalesce(string_agg(r.RoleName, ',' order by n.i), '')
      from unnest(string_to_array(coalesce($1, ''), ',')) with ordinality n(name, i) join ES_Role r on r.RoleName = trim(n.name);
  $p$;
  create or replace function fCheckRoleNameNotExists(roleNames varchar) returns int language sql stable as $p$
    select case when exists (select 1 from unnest(string_to_array(coalesce($1, ''), ',')) n(name)
      where trim(n.name) <> '' and not exists (select 1 from ES_Role r where r.RoleName = trim(n.name))) then 1 else 0 end;
  $p$;
  create or replace function fCheckRoles(deptId int, roleNames varchar) returns varchar language sql stable as $p$
    select coalesce(string_agg(r.RoleName, ',' order by n.i), '')
      from unnest(string_to_array(coalesce($2, ''), ',')) with ordinality n(name, i) join ES_Role r on r.RoleName = trim(n.name)
      where coalesce(r.DeptScope, 0) <> 1 or exists (select 1 from ES_Job j where j.RoleId = r.RoleId and j.DeptId = $1);
  $p$;

  -- The password rules the login rule (ESGlobalSafeRepo.GetLoginRule) and ES_v_UserMustChgPwd read, on the
  -- global protection row of part A02.
  if to_regclass('es_globalsafe') is not null then
    alter table ES_GlobalSafe add column if not exists ChgPwdAtFstLogin int default 0, add column if not exists PwdMinLen int default 0,
      add column if not exists PwdCharset varchar(3) default '000', add column if not exists PwdCycle int default 0,
      add column if not exists PwdMaxDay int default 0, add column if not exists ResetPwdBySMS int default 0;
    create or replace view ES_v_UserMustChgPwd as select u.UserId, u.UserLogin from ES_User u cross join ES_GlobalSafe s
      where s.Id = 1 and ((s.ChgPwdAtFstLogin = 1 and u.LstLoginTime is null) or ((s.PwdMinLen > 0 or s.PwdCharset <> '000') and u.UserPwd is null))
        and u.UType in (0, 2);
  end if;

  -- The built-in departments GetDefaultDeptId looks up (the system database's root "_groot", an application's
  -- root "_root", the outer users' "_out"), the administrators' roles and the built-in administrator (user 1).
  if current_schema() = 'essystem' then
    insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId, IsOrg, OrdNum, LinkId) values (1, '_groot', '_groot', 0, 1, 1, 1) on conflict do nothing;
    insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId, IsOuter, OrdNum, LinkId) values (2, '_out', '_out', 0, 1, 2, 2) on conflict do nothing;
  else
    insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId, IsOuter, OrdNum) values (1, '_out', '_out', 0, 1, 2) on conflict do nothing;
    insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId, IsOrg, OrdNum) values (2, '_root', '_root', 0, 1, 1) on conflict do nothing;
  end if;
  perform ES_p_AdjustDeptPath(0, '-');
  insert into ES_Role(RoleId, RoleName, BuiltIn, BuiltInId, CanAssign) values (1, 'Administrators', 1, 1, 1), (2, 'Dept Admin', 1, 3, 1)
    on conflict do nothing;
  insert into ES_User(UserId, UType, BuiltIn, DeptId, UserName, DispName, UserLogin, PwdType, AccState, SynLogin, ImId, RoleNames,
      LoginCheckType, OrdNum, WxUserId, DingUserId, LinkId, PwdDate)
    values (1, 0, 1, case when current_schema() = 'essystem' then 1 else 2 end, 'admin', 'admin', 'admin', 0, 0, 1,
      'admin@' || current_schema(), 'Administrators', '0', 1, 'admin', 'admin', 0, getdate()) on conflict do nothing;
  insert into ES_UserOption(UserId) values (1) on conflict do nothing;
  insert into ES_UserMgr(UserId) values (1) on conflict do nothing;
  insert into ES_UserRole(RoleId, UserId, DeptScope, DeptIds) values (1, 1, 0, '') on conflict do nothing;
end $f$;
select ES_f_CreateA03Objects();
-- The IM accounts of every application's users, and the top departments that see an application.
create table if not exists ES_ImUser (ImId varchar(50) primary key, UType int default 0, AppId int default 0, Pwd varchar(200),
  PwdType int default 0, ESUserId int, UpdTime timestamp default getdate());
create table if not exists ES_DeptApp (DeptId int, AppId int, primary key (DeptId, AppId));
-- The id counters continue after the built-in rows.
insert into ES_SysId(IdName, CurId) values ('SysIdUserId', 100), ('SysIdDeptId', 100), ('SysIdRoleId', 100) on conflict do nothing;
-- @App
select ESSystem.ES_f_CreateA03Objects();
