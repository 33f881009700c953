-- Part A17: backup plans (system database); the file servers, attachment spaces and their rights (every
-- application database); the list of database files (SQL Server's SysFiles) in both.
-- Tables of other parts (ES_TaskSche, ES_Application, ES_User, ES_UserRole, ES_Role, case pictures and links)
-- are read through functions that look for them when called, so this file does not depend on their order.
-- @ESSystem
create table if not exists ES_BKPlan (TaskId int primary key, Path varchar(500), DelOld int default 0, DelNum int default 0,
  DelUnit int default 0, BkNFSFile int default 0, FilePath varchar(500));
create table if not exists ES_BkPlanApp (TaskId int, AppId int, primary key (TaskId, AppId));
-- When a plan last ran: the end of its latest finished run (ES_TaskSche, part A15).
create or replace function ES_f_BkPlanLastTime(tId int) returns timestamp language plpgsql stable as $$
declare t timestamp;
begin
  if to_regclass('essystem.es_tasksche') is null then return null; end if;
  execute 'select max(ETime) from essystem.ES_TaskSche where TaskId = $1' into t using tId;
  return t;
end $$;
-- A plan's name, kept with its task (ES_AutoTask, part A15): a plan is also looked up by it.
create or replace function ES_f_BkPlanName(tId int) returns varchar language plpgsql stable as $$
declare n varchar;
begin
  if to_regclass('essystem.es_autotask') is null then return null; end if;
  execute 'select TaskName from essystem.ES_AutoTask where TaskId = $1' into n using tId;
  return n;
end $$;
create or replace view ES_v_BKPlan as select b.TaskId, b.Path, b.DelOld, b.DelNum, b.DelUnit, b.BkNFSFile, b.FilePath,
  ES_f_BkPlanLastTime(b.TaskId) as LastTime, cast(ES_f_BkPlanName(b.TaskId) as varchar(50)) as TaskName from ES_BKPlan b;
-- The attachment-space switches of an application (read with the application's row by the NFS repositories).
do $$ begin
  if to_regclass('essystem.es_application') is not null then
    alter table essystem.ES_Application add column if not exists NFSEnable int default 0, add column if not exists NFSMenuEnable int default 0,
      add column if not exists SaveFileInNFS int default 0;
  end if;
end $$;
-- A database name as ES_Application spells it (SQL Server compares names without regard to case).
create or replace function ES_f_DbName(db varchar) returns varchar language plpgsql stable as $$
declare n varchar;
begin
  if lower(db) = 'essystem' then return 'ESSystem'; end if;
  if to_regclass('essystem.es_application') is not null then
    execute 'select Db from essystem.ES_Application where lower(Db) = lower($1) limit 1' into n using db;
  end if;
  return coalesce(n, db);
end $$;
-- SQL Server's SysFiles: the data file of the database, here a file named after the schema in the cluster's data directory.
create or replace view SysFiles as select cast(ES_f_DbName(current_schema()::varchar) || '_data' as varchar(128)) as Name,
  cast(current_setting('data_directory') || '/' || current_schema() as varchar(260)) as FileName;
-- @App
create or replace view SysFiles as select cast(ESSystem.ES_f_DbName(current_schema()::varchar) || '_data' as varchar(128)) as Name,
  cast(current_setting('data_directory') || '/' || current_schema() as varchar(260)) as FileName;
create table if not exists ES_NFSServer (ServerId int primary key, ServerName varchar(50), Ip varchar(100), Port int, ServerDesc varchar(500),
  CreTime timestamp, WinUser varchar(50), WinUserPwd varchar(200), UpdTime timestamp default current_timestamp);
create table if not exists ES_NFSFolder (FolderId int primary key, AppId int default 0, IsHostDir int default 0, ServerId int,
  FolderName varchar(50), FolderDesc varchar(500), Path varchar(420), UseFor int default 0, DftAttSpace int default 0, HostDirId int default 0,
  UpdTime timestamp default current_timestamp);
create or replace view ES_v_NFSFolder as select f.FolderId, f.AppId, f.IsHostDir, f.ServerId, f.FolderName, f.FolderDesc, f.Path, f.UseFor,
  f.DftAttSpace, f.HostDirId, f.UpdTime, s.ServerName, s.Ip, s.Port, s.WinUser, s.WinUserPwd
  from ES_NFSFolder f left join ES_NFSServer s on s.ServerId = f.ServerId;
-- A right on a space: AuthType 0 to the user UserId, 1 to the holders of role RoleId (DeptScope 0: in every department, else
-- only those of the departments DeptIds), 2 to the users of the departments DeptIds.
create table if not exists ES_NfsAuth (AuthId int primary key, AuthType int default 0, UserId int default 0, RoleId int default 0,
  DeptScope int default 0, DeptIds varchar(2000), FolderId int, CreDir int default 0, DelDir int default 0, RenameDir int default 0,
  CreFile int default 0, UpdFile int default 0, DeleteFile int default 0, DownloadFile int default 0, ListSub int default 0,
  UpdTime timestamp default current_timestamp);
-- Names of users and roles (part A03's tables), null while those tables are missing.
create or replace function ES_f_NfsName(kind varchar, id int) returns varchar language plpgsql stable as $$
declare n varchar;
begin
  if kind = 'user' and to_regclass('es_user') is not null then
    execute 'select UserName from ES_User where UserId = $1' into n using id;
  elsif kind = 'role' and to_regclass('es_role') is not null then
    execute 'select RoleName from ES_Role where RoleId = $1' into n using id;
  end if;
  return n;
end $$;
create or replace view ES_v_NfsAuth as select a.*, cast(ES_f_NfsName('role', a.RoleId) as varchar(50)) as RoleName,
  cast(ES_f_NfsName('user', a.UserId) as varchar(300)) as UserName from ES_NfsAuth a;
-- Every right with the users it reaches (roles through ES_UserRole, departments through ES_User.DeptId).
create or replace function ES_f_NfsUserRights() returns table (AuthId int, AuthType int, FolderId int, UserId int, RoleId int, DeptScope int,
  DeptIds varchar, CreDir int, DelDir int, RenameDir int, CreFile int, UpdFile int, DeleteFile int, DownloadFile int, ListSub int)
language plpgsql stable as $$
declare
  cols text := 'a.AuthId, a.AuthType, a.FolderId, %s, a.RoleId, a.DeptScope, a.DeptIds, a.CreDir, a.DelDir, a.RenameDir, a.CreFile, a.UpdFile,
    a.DeleteFile, a.DownloadFile, a.ListSub';
  inDepts text := '('','' || a.DeptIds || '','') like (''%%,'' || u.DeptId || '',%%'')';
  q text;
begin
  q := format('select ' || cols || ' from ES_NfsAuth a where a.AuthType = 0', 'a.UserId');
  if to_regclass('es_userrole') is not null and to_regclass('es_user') is not null then
    q := q || format(' union all select ' || cols || ' from ES_NfsAuth a join ES_UserRole ur on ur.RoleId = a.RoleId
      join ES_User u on u.UserId = ur.UserId where a.AuthType = 1 and (a.DeptScope = 0 or ' || inDepts || ')', 'u.UserId');
  end if;
  if to_regclass('es_user') is not null then
    q := q || format(' union all select ' || cols || ' from ES_NfsAuth a join ES_User u on ' || inDepts || ' where a.AuthType = 2', 'u.UserId');
  end if;
  return query execute q;
end $$;
-- A user's rights on a space (the union of the rights that reach him), with the space's server; Readable: may list or
-- download, Writeable: may change something.
create or replace view ES_v_NfsUserAuth as select f.ServerId, r.FolderId, f.Path, f.FolderName, f.Ip, f.Port, f.WinUser, f.WinUserPwd, r.UserId,
  max(r.CreDir) as CreDir, max(r.DelDir) as DelDir, max(r.RenameDir) as RenameDir, max(r.CreFile) as CreFile, max(r.UpdFile) as UpdFile,
  max(r.DeleteFile) as DeleteFile, max(r.ListSub) as ListSub, max(r.DownloadFile) as DownLoadFile,
  case when max(r.ListSub) = 1 or max(r.DownloadFile) = 1 then 1 else 0 end as Readable,
  case when greatest(max(r.CreDir), max(r.DelDir), max(r.RenameDir), max(r.CreFile), max(r.UpdFile), max(r.DeleteFile)) = 1 then 1 else 0 end
    as Writeable
  from ES_f_NfsUserRights() r join ES_v_NFSFolder f on f.FolderId = r.FolderId
  group by f.ServerId, r.FolderId, f.Path, f.FolderName, f.Ip, f.Port, f.WinUser, f.WinUserPwd, r.UserId;
create or replace view ES_v_NfsUserAuth_Max_0 as select FolderName, UserId, Ip, Port, Path, WinUser, WinUserPwd, CreDir, DelDir, RenameDir,
  CreFile, UpdFile, DeleteFile, DownLoadFile as DownloadFile, ListSub from ES_v_NfsUserAuth;
-- A user's resulting right on a space, shaped as one right of his own.
create or replace view ES_v_NfsUserAuth_Max as select min(r.AuthId) as AuthId, r.FolderId, 0 as AuthType, r.UserId,
  cast(ES_f_NfsName('user', r.UserId) as varchar(300)) as UserName, 0 as RoleId, cast('' as varchar(50)) as RoleName, 0 as DeptScope,
  cast('' as varchar(200)) as DeptIds, max(r.CreDir) as CreDir, max(r.DelDir) as DelDir, max(r.RenameDir) as RenameDir,
  max(r.CreFile) as CreFile, max(r.UpdFile) as UpdFile, max(r.DeleteFile) as DeleteFile, max(r.DownloadFile) as DownLoadFile,
  max(r.ListSub) as ListSub
  from ES_f_NfsUserRights() r group by r.FolderId, r.UserId;
-- The files kept in spaces by records: case links, case pictures and record attachments (parts A09/A20), those that exist.
create or replace function ES_f_CaseFilesInNfs() returns table (RcId varchar, NfsFolderId int, RelaFolder varchar, PhyFileName varchar)
language plpgsql stable as $$
declare q text := ''; t text;
begin
  foreach t in array array['es_caselink', 'es_casepic', 'es_rcadd'] loop
    if to_regclass(t) is not null then
      q := q || case when q = '' then '' else ' union all ' end
        || 'select cast(RcId as varchar), NfsFolderId, cast(RelaFolder as varchar), cast(PhyFileName as varchar) from ' || t
        || ' where NfsFolderId is not null';
    end if;
  end loop;
  if q <> '' then return query execute q; end if;
end $$;
create or replace view ES_v_CaseLink_CasePic_RcAdd as select RcId, NfsFolderId, RelaFolder, PhyFileName from ES_f_CaseFilesInNfs();
