-- Part A04: the business-object registry (ES_BO) with its class tree, access lists and designers;
-- menus, banners, outer links, function maps, data filters, portal resources; the grid styles of the
-- system database.
-- Templates (ES_Tmp, part A07) and Word templates (ES_TmpWord, part A08) come in files that run
-- after this one, so the views read them through ES_f_RtObj, which looks for them when queried.
-- Users, roles and departments (part A03) run before this file; where they are missing the views
-- that name them are made without their names (and role grants reach nobody).
-- @ESSystem
create table if not exists ES_WebStyle (sId int primary key, sName varchar(50), builtIn int default 0,
  TitBackColor varchar(20), TitFontColor varchar(20), TitFontName varchar(20), TitFontSize int default 0, TitBold int default 0,
  TitItalic int default 0, TitOverLine int default 0, TitUnderLine int default 0, TitStrikeout int default 0, TitHeight varchar(20),
  TitClrj int default 0, ClnBackColor varchar(20), ClnFontColor varchar(20), ClnFontName varchar(20), ClnFontSize int default 0,
  ClnBold int default 0, ClnItalic int default 0, ClnOverline int default 0, ClnUnderline int default 0, ClnStrikeout int default 0,
  ClnHeight int default 0, ClnClrj int default 0, ClnStyleFlag int default 0, GridWidthFlag int default 0, GridRowNum int default 0,
  Flag int default 0, ClnTurnOne varchar(20), ClnTurnTwo varchar(20), ClnSelect varchar(20), ClnOver varchar(20), UpdTime timestamp default getdate());
-- The built-in style, active until a custom one is saved; custom styles take ids after it.
insert into ES_WebStyle(sId, sName, builtIn, Flag) values (1, 'builtIn1', 1, 1) on conflict do nothing;
insert into ES_SysId(IdName, CurId) values ('SysIdWebStyle', 1) on conflict do nothing;

-- @App
-- The class tree business objects (and outer links) are filed in. Path is ".1.5.9.", OrdPath the
-- order numbers down the tree ("000001.000003."), FullName the names joined by the split character.
create table if not exists ES_TmpClass (ClassId int primary key, SuperId int default 0, ClassName varchar(50), OrdNum int default 0,
  OrdPath varchar(200), Path varchar(200), FullName varchar(1500), CreUId int, CreUName varchar(50), CreTime timestamp,
  UpdUId int, UpdUName varchar(50), UpdTime timestamp default getdate(), OtherCanUpd int default 0);
create or replace view ES_v_TmpClass as select c.*, s.FullName as SuperFullName,
  coalesce(array_length(string_to_array(trim(both '.' from c.Path), '.'), 1), 1) as Level
  from ES_TmpClass c left join ES_TmpClass s on s.ClassId = c.SuperId and s.ClassId <> c.ClassId;
-- Each class with itself and every class below it (ChildPath is the lower class's Path).
create or replace view ES_v_TmpClassTree as select c.ClassId, c.ClassName, c.SuperId, d.Path as ChildPath, c.Level, c.OrdNum
  from ES_v_TmpClass c join ES_TmpClass d on d.Path like c.Path || '%';
-- Recomputes Path, OrdPath and FullName of class id and the classes below it; id 0 recomputes all.
create or replace function ES_p_AdjustClassPath(id int, splitChar varchar) returns void language sql as $p$
  with recursive t as (
    select ClassId, '.' || ClassId || '.' as Path, lpad(coalesce(OrdNum, 0)::text, 6, '0') || '.' as OrdPath,
      cast(ClassName as varchar(1500)) as FullName from ES_TmpClass
      where coalesce(SuperId, 0) = 0 or SuperId = ClassId or SuperId not in (select ClassId from ES_TmpClass)
    union all
    select c.ClassId, t.Path || c.ClassId || '.', t.OrdPath || lpad(coalesce(c.OrdNum, 0)::text, 6, '0') || '.',
      cast(t.FullName || splitChar || c.ClassName as varchar(1500))
      from ES_TmpClass c join t on c.SuperId = t.ClassId where strpos(t.Path, '.' || c.ClassId || '.') = 0)
  update ES_TmpClass c set Path = t.Path, OrdPath = t.OrdPath, FullName = t.FullName
    from t where c.ClassId = t.ClassId and (id = 0 or t.Path like '%.' || id || '.%');
$p$;

-- Business objects, their access lists (AuthBy 1: the user UserId, 0: the holders of role RoleId;
-- DeptScope 1 limits a role grant to the departments in ES_AclDept) and their designers.
create table if not exists ES_BO (ObjId int primary key, ClassId int default 0, ObjName varchar(50), ObjType int, OpType int default 0,
  ObjNo varchar(50), QryOnly int default 0, CreUId int, CreUName varchar(50), CreTime timestamp, UpdUId int, UpdUName varchar(50),
  UpdTime timestamp default getdate(), BoOrdNum int default 0, LogoImgData bytea);
create table if not exists ES_Acl (AuthId int primary key, ObjId int, AuthBy int default 1, UserId int default 0, RoleId int default 0,
  DeptScope int default 0, DeptIds varchar(1000), R int default 0, Export int default 0, ExportList int default 0, C int default 0,
  U int default 0, D int default 0, ReadScope int default 0, PartInProc int default 0, FillBySub int default 0, FillBySuper int default 0,
  SelfUpd int default 0, Prt int default 0, SaveLocal int default 0, FillFlds varchar(4000), HiddenFlds varchar(4000), ByFlds varchar(200),
  ExpDesc text, ExpSpec text, ExpDts varchar(1000), ExpJoinCond varchar(4000), Lock int default 0, Unlock int default 0,
  InitData int default 0, DeleteDetails int default 0, InitPic int default 0, CreateWord int default 0, CanWatchWfProc int default 0,
  RelaDoc int default 0, BatchUpd int default 0, UpdTime timestamp default getdate());
create index if not exists ES_Acl_ObjId on ES_Acl(ObjId);
create table if not exists ES_AclDept (AuthId int, DeptId int, ObjId int, UpdTime timestamp default getdate(), primary key (AuthId, DeptId));
create table if not exists ES_DesignAcl (UserId int, ObjId int, Dgn int default 0, Qry int default 0, Rewrite int default 0, Map int default 0,
  UpdTime timestamp default getdate(), primary key (UserId, ObjId));

-- Templates and Word templates by object: ObjType 1 or 2, with the checkout of a template.
create or replace function ES_f_RtObj() returns table (ObjId int, RtId varchar, ObjType int, IfCheckOut int, CheckoutByName varchar)
  language plpgsql stable as $f$
begin
  if to_regclass('es_tmp') is not null then
    if to_regclass('es_user') is not null then
      return query execute 'select cast(t.ObjId as int), cast(t.RtId as varchar), 1, coalesce(cast(t.IfCheckout as int), 0), cast(u.UserName as varchar)
        from ES_Tmp t left join ES_User u on u.UserId = t.CheckOutBy';
    else
      return query execute 'select cast(t.ObjId as int), cast(t.RtId as varchar), 1, coalesce(cast(t.IfCheckout as int), 0), cast(null as varchar) from ES_Tmp t';
    end if;
  end if;
  if to_regclass('es_tmpword') is not null then
    return query execute 'select cast(w.ObjId as int), cast(w.RtId as varchar), 2, 0, cast(null as varchar) from ES_TmpWord w';
  end if;
end $f$;

create or replace view ES_v_BO as select b.ObjId, b.ClassId, b.ObjName, b.ObjType, b.OpType, b.ObjNo, b.QryOnly, b.CreUId, b.CreUName,
  b.CreTime, b.UpdUId, b.UpdUName, b.UpdTime, b.BoOrdNum, b.LogoImgData, c.ClassName, c.FullName, c.Level, c.OrdNum, c.OrdPath,
  c.Path, r.RtId, coalesce(r.IfCheckOut, 0) as IfCheckOut, b.BoOrdNum as TmpOrdNum, r.CheckoutByName
  from ES_BO b left join ES_v_TmpClass c on c.ClassId = b.ClassId left join ES_f_RtObj() r on r.ObjId = b.ObjId;

do $d$ begin
  if to_regclass('es_user') is not null and to_regclass('es_role') is not null and to_regclass('es_userrole') is not null
     and to_regclass('es_dept') is not null then
    create or replace view ES_v_Acl as select a.*, u.UserName, r.RoleName
      from ES_Acl a left join ES_User u on a.AuthBy = 1 and u.UserId = a.UserId left join ES_Role r on a.AuthBy = 0 and r.RoleId = a.RoleId;
    create or replace view ES_v_AclDept as select ad.*, d.DeptName from ES_AclDept ad left join ES_Dept d on d.DeptId = ad.DeptId;
    create or replace view ES_v_DesignAcl as select da.*, u.UserName from ES_DesignAcl da left join ES_User u on u.UserId = da.UserId;
    -- Every user an entry reaches, one row per entry and user: the user named, or each holder of
    -- the role (in one of the entry's departments when it is limited to them).
    create or replace view ES_v_BOAclUser as
      select a.*, b.ObjType, b.ObjName from ES_Acl a join ES_BO b on b.ObjId = a.ObjId where a.AuthBy = 1
      union all
      select a.AuthId, a.ObjId, a.AuthBy, ur.UserId, a.RoleId, a.DeptScope, a.DeptIds, a.R, a.Export, a.ExportList, a.C, a.U, a.D,
        a.ReadScope, a.PartInProc, a.FillBySub, a.FillBySuper, a.SelfUpd, a.Prt, a.SaveLocal, a.FillFlds, a.HiddenFlds, a.ByFlds,
        a.ExpDesc, a.ExpSpec, a.ExpDts, a.ExpJoinCond, a.Lock, a.Unlock, a.InitData, a.DeleteDetails, a.InitPic, a.CreateWord,
        a.CanWatchWfProc, a.RelaDoc, a.BatchUpd, a.UpdTime, b.ObjType, b.ObjName
        from ES_Acl a join ES_BO b on b.ObjId = a.ObjId join ES_UserRole ur on ur.RoleId = a.RoleId join ES_User u on u.UserId = ur.UserId
        where a.AuthBy = 0 and (a.DeptScope <> 1 or exists (select 1 from ES_AclDept ad where ad.AuthId = a.AuthId and ad.DeptId = u.DeptId));
  else
    create or replace view ES_v_Acl as select a.*, cast(null as varchar(300)) as UserName, cast(null as varchar(50)) as RoleName from ES_Acl a;
    create or replace view ES_v_AclDept as select ad.*, cast(null as varchar(50)) as DeptName from ES_AclDept ad;
    create or replace view ES_v_DesignAcl as select da.*, cast(null as varchar(300)) as UserName from ES_DesignAcl da;
    create or replace view ES_v_BOAclUser as
      select a.*, b.ObjType, b.ObjName from ES_Acl a join ES_BO b on b.ObjId = a.ObjId where a.AuthBy = 1;
  end if;
end $d$;
-- The rights of each user on each template (RtId), one row per entry, W the right to write (update: cTmpRepo.GetAllCanWriteOrRead);
-- _rf the entries that let it be read (made anew: its columns follow those of ES_v_TmpAclUser).
create or replace view ES_v_TmpAclUser as select a.*, r.RtId, a.U as W from ES_v_BOAclUser a join ES_f_RtObj() r on r.ObjId = a.ObjId and r.ObjType = 1;
-- CU: the grant lets the user create or update (fill) records (cESM.GetFillFldsOfUser reads it).
drop view if exists ES_v_TmpAclUser_rf;
create or replace view ES_v_TmpAclUser_rf as select *, case when C = 1 or U = 1 then 1 else 0 end as CU from ES_v_TmpAclUser where R = 1;
-- A user's rights on each object, all entries that reach the user taken together (ESUserRepo.GetUserAuth).
create or replace view ES_v_BoAclUser_0 as select UserId, ObjId, ObjType, ObjName, max(C) as C, max(U) as U, max(D) as D, max(R) as R,
  max(Prt) as Prt, max(SaveLocal) as SaveLocal, max(Export) as Export, max(CreateWord) as CreateWord, max(Lock) as Lock,
  max(Unlock) as Unlock, max(CanWatchWfProc) as CanWatchWfProc from ES_v_BOAclUser group by UserId, ObjId, ObjType, ObjName;

-- Menus. A user's menu: the objects an entry lets the user read or create, filed under their
-- classes, and (ItmType "M") the classes above them. A template's ItmType is "T" and the rights it
-- gives (R read, W update, C create: "TR", "TRW", "TRWC"), another object's "O" and the rights;
-- Id is a template's RtId, else the ObjId.
create or replace view ES_v_UserMenu as
  with acl as (select ObjId, UserId, max(R) as R, max(C) as C, max(U) as U from ES_v_BOAclUser group by ObjId, UserId
               having max(R) > 0 or max(C) > 0),
  obj as (select a.UserId, b.*, a.R, a.C, a.U from acl a join ES_v_BO b on b.ObjId = a.ObjId)
  select case when o.ObjType = 1 then 'T' else 'O' end || case when o.R > 0 then 'R' else '' end || case when o.U > 0 then 'W' else '' end
      || case when o.C > 0 then 'C' else '' end as ItmType,
    o.UserId, o.ObjId, o.C, o.R, o.ObjName as Name, o.ClassName as Menu, o.FullName as MenuPath, o.Level, o.OrdNum, o.OrdPath,
    o.ObjNo as RtNo, o.ObjType, coalesce(o.RtId, cast(o.ObjId as varchar)) as Id, 0 as HasGrp, o.TmpOrdNum, o.BoOrdNum,
    o.Path as MenuIdPath, o.ClassId as MenuId, o.LogoImgData, o.RtId, o.ObjName, o.ObjNo, o.FullName, o.Path
  from obj o
  union all
  select distinct 'M', o.UserId, 0, 0, 0, c.ClassName, s.ClassName, s.FullName, c.Level, c.OrdNum, c.OrdPath,
    '', 0, cast(c.ClassId as varchar), 0, 0, 0, s.Path, c.SuperId, cast(null as bytea), null, c.ClassName, '', c.FullName, c.Path
  from obj o join ES_v_TmpClass c on o.Path like c.Path || '%' left join ES_TmpClass s on s.ClassId = c.SuperId and s.ClassId <> c.ClassId;
-- A designer's objects (a Dgn right), with the rights to query, rewrite and map them.
create or replace view ES_v_DesignerMenu as select case when b.ObjType = 1 then 'T' else 'O' end as ItmType, d.UserId,
    coalesce(b.RtId, cast(b.ObjId as varchar)) as RtId, b.ObjName as RtName, b.ClassName as Menu, b.FullName as MenuPath,
    d.Qry, d.Rewrite, d.Map, b.Level, b.OrdNum, b.Path, b.ObjId, b.ObjType
  from ES_DesignAcl d join ES_v_BO b on b.ObjId = d.ObjId where d.Dgn = 1;

-- The templates an agent (AgentUserId) may handle for a user: all (TmpScope 0) or those listed in
-- TmpIds, while the user's agent setting is in force (State 0, and inside its dates when it has them).
do $d$ begin
  if to_regclass('es_agentuser') is not null and to_regclass('es_agentset') is not null then
    create or replace view ES_v_UserAgent as select r.RtId, au.UserId, au.AgentUserId
      from ES_AgentUser au join ES_AgentSet s on s.UserId = au.UserId join ES_f_RtObj() r on r.RtId is not null
      where coalesce(s.State, 0) = 0 and (coalesce(s.RevokeStyle, 0) <> 0 or getdate() between coalesce(s.BeginTime, getdate()) and coalesce(s.DueTime, getdate()) + interval '1 day')
        and (coalesce(au.TmpScope, 0) = 0 or ',' || coalesce(au.TmpIds, '') || ',' like '%,' || r.RtId || ',%');
  else
    create or replace view ES_v_UserAgent as select cast(null as varchar) as RtId, 0 as UserId, 0 as AgentUserId where false;
  end if;
end $d$;

-- Banners (navigation tabs) and the objects on them.
create table if not exists ES_Banner (BannerId int primary key, BannerName varchar(50), BannerNo varchar(50), MapId int default 0,
  StartPoint int default 0, BuiltIn int default 0, BuiltInId int default 0, OrdNo int default 0, ShowLeftTree int default 0,
  UpdTime timestamp default getdate());
create table if not exists ES_BannerItem (BannerId int, No int, ObjId int, ObjName varchar(50), IsStart int default 0,
  UpdTime timestamp default getdate(), primary key (BannerId, No));
create or replace view ES_v_BannerItem as select i.*, b.ClassId, c.ClassName, c.FullName
  from ES_BannerItem i left join ES_BO b on b.ObjId = i.ObjId left join ES_TmpClass c on c.ClassId = b.ClassId;

-- Links to outside systems and the roles (in all or some departments) that see them.
create table if not exists ES_OuterLink (LinkId int primary key, ClassId int default 0, LinkName varchar(50), LinkDesc varchar(1500),
  Url varchar(200), CreUId int, creUName varchar(50), CreTime timestamp, IfShow int default 0, IfOpen int default 0, Paras varchar(200));
create or replace view ES_v_OuterLink as select l.*, c.ClassName, c.FullName, c.Path
  from ES_OuterLink l left join ES_TmpClass c on c.ClassId = l.ClassId;
create table if not exists ES_OuterLinkAcl (LinkId int, RoleId int, DeptScope int default 0, DeptIds varchar(200), primary key (LinkId, RoleId));
do $d$ begin
  if to_regclass('es_role') is not null then
    create or replace view ES_v_OuterLinkAcl as select a.*, r.RoleName from ES_OuterLinkAcl a left join ES_Role r on r.RoleId = a.RoleId;
  else
    create or replace view ES_v_OuterLinkAcl as select a.*, cast(null as varchar(50)) as RoleName from ES_OuterLinkAcl a;
  end if;
end $d$;

-- A user's named data filters on a template (RtId), with the template's object.
create table if not exists ES_UserDataFilter (DfId int primary key, RtId varchar(20), UserId int, TvType int default 0, DataFilter text,
  FilterDesc varchar(500), FilterName varchar(50), DataType int default 0, TId int default 0);
create or replace view ES_v_UserDataFilter as select f.*, case when r.ObjType = 1 then 'T' else '' end as ItmType, r.ObjId
  from ES_UserDataFilter f left join ES_f_RtObj() r on r.RtId = f.RtId;

-- Function maps: the map (one per business object), its nodes and the lines between them.
create table if not exists ES_FuncMap (mapId int primary key, mapName varchar(50), mapSpec text, builtIn int default 0, BGImg bytea,
  BGColor int default 0, UpdTime timestamp default getdate(), BGImgLayout int default 0);
create table if not exists ES_MapNode (nodeId int primary key, nodeName varchar(4000), mapId int, objId int default 0, pic bytea,
  op int default 0, bannerObjId int default 0, runProg varchar(500), toUrl varchar(500), graNodeKey varchar(50),
  UpdTime timestamp default getdate(), Params varchar(500));
create table if not exists ES_MapLine (mapId int, lineKey varchar(50), startNodeId int, endNodeId int, style int default 0,
  UpdTime timestamp default getdate(), primary key (mapId, lineKey));
create or replace view ES_v_BOMapNode as select n.*, o.ObjName as objName, bo.ObjName as BannerObjName
  from ES_MapNode n left join ES_BO o on o.ObjId = n.objId left join ES_BO bo on bo.ObjId = n.bannerObjId;
create or replace view ES_v_LineAndMapNode as select l.*, s.graNodeKey as startNodeKey, e.graNodeKey as endNodeKey
  from ES_MapLine l left join ES_MapNode s on s.nodeId = l.startNodeId left join ES_MapNode e on e.nodeId = l.endNodeId;

-- Portal resources (articles and links) with their picture.
create table if not exists ES_ResBlog (ResId int primary key, Kind text, Title text, SubTitle text, Img bytea, OrdNum int default 0,
  ResType int default 0, Url text, Body text);
