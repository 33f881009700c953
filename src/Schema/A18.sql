-- Part A18: the mobile portal. Functions published for the phone (ES_MbFunc) with their scenarios,
-- pages, sections (ranges) and fields, record lists, charts and KPIs; the phone's home menus and
-- their sections; colour themes and styles; portal-wide and per-user settings; the phone folders.
-- The list screens (ES_MbInventoryList/Item/ItemAdv) are in Shared.sql, which runs after this file.
-- What the views take from templates (ES_Tmp, ES_v_Rtfs: part A07), custom queries
-- (ES_StdQry, ES_StdFld: part A13), users and work items is made with those parts' tables
-- where they are there, else looked up when queried or left empty.
-- @App
-- Functions: a template (LinkType 0, LinkId its RtId) or a query (LinkType 1, LinkId its StdId).
create table if not exists ES_MbFunc (FuncId int primary key, FuncNo varchar(50), FuncName varchar(100), LinkType int default 0,
  LinkId varchar(20), OpType int default 0, Version int default 0, ListId int default 0, MpId int default 0, Icon bytea,
  UpdTime timestamp default getdate(), Enable int default 0, DirectFill int default 0, DirectFillName varchar(200),
  IsOuterLink int default 0, LinkUserId int default 0, WaterMarkingUseType int default 0, WaterMarkingUseRange varchar(200),
  IconProp text, PrtCfg text, unique (FuncNo, FuncName));
-- The business object (ES_BO) a function is published from: the template by its RtId, the query by its StdId.
create or replace function ES_f_MbFuncLink() returns table (FuncId int, ObjId int, LinkName varchar, ClassId int, ClassName varchar,
  Path varchar, QryOnly int) language plpgsql stable as $f$
begin
  return query select f.FuncId, b.ObjId, cast(b.ObjName as varchar), b.ClassId, cast(b.ClassName as varchar), cast(b.Path as varchar),
    coalesce(b.QryOnly, 0) from ES_MbFunc f join ES_v_BO b on b.RtId = f.LinkId where coalesce(f.LinkType, 0) = 0;
  if to_regclass('es_stdqry') is not null then
    return query execute 'select f.FuncId, b.ObjId, cast(b.ObjName as varchar), b.ClassId, cast(b.ClassName as varchar), cast(b.Path as varchar),
      coalesce(b.QryOnly, 0) from ES_MbFunc f join ES_StdQry q on cast(q.StdId as varchar) = f.LinkId join ES_v_BO b on b.ObjId = q.ObjId
      where f.LinkType = 1';
  end if;
end $f$;
do $d$ begin
  if to_regclass('es_user') is not null then
    create or replace view ES_v_MbFunc as select f.*, l.ObjId, l.LinkName, l.ClassId, l.ClassName, l.Path, coalesce(l.QryOnly, 0) as QryOnly,
      u.UserName as LinkUserName from ES_MbFunc f left join ES_f_MbFuncLink() l on l.FuncId = f.FuncId left join ES_User u on u.UserId = f.LinkUserId;
  else
    create or replace view ES_v_MbFunc as select f.*, l.ObjId, l.LinkName, l.ClassId, l.ClassName, l.Path, coalesce(l.QryOnly, 0) as QryOnly,
      cast(null as varchar(300)) as LinkUserName from ES_MbFunc f left join ES_f_MbFuncLink() l on l.FuncId = f.FuncId;
  end if;
end $d$;

-- Watermarks of a template by use (UseFor: custom print 0, export 1, phone 2); RtId '' holds the system
-- watermark. Template sheets (part A07, ESSheetPropRepo) and mobile functions read and write them.
create table if not exists ES_TmpWaterMarking (RtId varchar(20) not null, SheetId int not null default 0, UseFor int not null default 0,
  WaterMarkingStyle int default 0, WaterMarkingContent varchar(500), WaterMarkingFontName varchar(50), WaterMarkingFontSize int default 0,
  WaterMarkingFontColor int default 0, WaterMarkingAngle int default 0, WaterMarkingImage bytea, WaterMarkingImageFormat varchar(20),
  WaterMarkingOpacity int default 0, WaterMarkingPosition int default 0, ImgWidth int default 0, ImgHeight int default 0,
  UpdTime timestamp default getdate(), primary key (RtId, SheetId, UseFor));

-- Scenarios of a function (fill, view, workflow task, print) and the workflow tasks (TId) they apply to.
create table if not exists ES_MbScenario (ScenarioId int primary key, FuncId int, ScenarioType int default 0, ShowType int default 0,
  State int default 0, Layout int default 0, UpdTime timestamp default getdate(), ActionBar text);
create table if not exists ES_MbScenarioLink (ScenarioId int, TId int, UpdTime timestamp default getdate(), primary key (ScenarioId, TId));
-- Pages of a scenario, their sections (ranges) and the fields of a section.
create table if not exists ES_MbPage (PageId int primary key, ScenarioId int, PageTitle varchar(200), UpdTime timestamp default getdate());
create table if not exists ES_MbRange (RangeId int primary key, PageId int, RangeShowTitle int default 0, RangeTitle varchar(200),
  TabId int default 0, ShowType int default 0, ListId int default 0, RangeOrder int default 0, AutoExpend int default 0, TitleStyle text,
  UpdTime timestamp default getdate(), ScenarioId int, RecLayout int default 0, HideLabel int default 0, ColNumEachNum int default 0,
  FldTitlePos int default 0, FstRowLabel int default 0, DftState int default 0, LeftFixColNum int default 0, ListTitleFldId int default 0,
  FldsInList varchar(4000), FldsInGrid varchar(4000), FontSize int default 0, CrossMark int default 0, Style text,
  MultiFldArrange int default 0, ContainTitle int default 0);
create table if not exists ES_MbRangeItem (ItemId int primary key, RangeId int, RtfId int default 0, Title varchar(200), Expand int default 0,
  FldOrder int default 0, ListId int default 0, Style text, TitleStyle text, Attrs text, UpdTime timestamp default getdate(),
  OnlyCamera int default 0, Hidden int default 0, ColSpan int default 0, InputStyle varchar(50), DynamicLayout text, HideLabel int default 0,
  FontSize int default 0, ShowType int default 0, ChartId int default 0, SwitchOpt text, TAOpt text, StyleFactor text, Phone int default 0);
-- Charts placed on pages and their series.
create table if not exists ES_MbChart (ChartId int primary key, PageId int, RangeId int default 0, TabId int default 0, ShowTitle int default 0,
  Exchange int default 0, Title varchar(200), Type varchar(50), Style text, Ind int default 0, UpdTime timestamp default getdate());
create table if not exists ES_MbChartItem (ItemId int primary key, ChartId int, Title varchar(200), RtfId int default 0, Type varchar(50),
  UpdTime timestamp default getdate());
-- Record lists (ApplyTo: form list or detail list) and their items and grid columns.
create table if not exists ES_MbList (ListId int primary key, ApplyTo int default 0, ListItemMaxHeight int default 0, ShowType int default 0,
  State int default 0, UpdTime timestamp default getdate());
create table if not exists ES_MbListItem (ListItemId int primary key, ListId int, FldIndex int default 0, Mode int default 0, TabId int default 0,
  FldId int default 0, SysVar varchar(500), ConstContent text, PreviewContent text, CustomContent text, CustomContentInnerSpec text,
  X int default 0, Y int default 0, W int default 0, H int default 0, Color varchar(20), FontSize int default 0, ShowTitle int default 0,
  Title varchar(200), ItemType int default 0, Img bytea, GridTitleBold int default 0, GridTitleColor varchar(20), GridTitleBgColor varchar(20),
  GridContentColor varchar(20), GridContentBgColor varchar(20), GridColsW varchar(500), AutoHeight int default 0, UpdTime timestamp default getdate());
create table if not exists ES_MbListItemGrid (ListItemId int, FldIndex int default 0, TabId int, FldId int, UpdTime timestamp default getdate(),
  primary key (ListItemId, TabId, FldId));
-- KPIs over template data (Spec is the query the rule engine runs) and their fields.
create table if not exists ES_MbKpi (KPId int primary key, RtId varchar(20), Title varchar(200), ChartType varchar(50), DataScope varchar(50),
  FilterDesc text, FilterSpec text, Spec text, Dts text, JoinCond text, UpdTime timestamp default getdate());
create table if not exists ES_MbKpiItem (ItemId int primary key, KPId int, FldId int default 0, ItemType int default 0, StaticType int default 0,
  GrpType int default 0, OrdNum int default 0, OrdType int default 0, UpdTime timestamp default getdate());

-- The phone's home menus (one business object each, ObjType 9) and their sections: KPI, list,
-- picture and function icon sections.
create table if not exists ES_MbMenu (MenuId int primary key, MenuName varchar(50), Icon varchar(500), Valid int default 0, OrdNum int default 0,
  BuiltIn int default 0, MenuType int default 0, Url varchar(500), ResId int default 0, UseAuth int default 0, UpdTime timestamp default getdate());
create table if not exists ES_MbMenuRange (MRId int primary key, MenuId int, RangeType int default 0, OrdNum int default 0, Title varchar(200));
create table if not exists ES_MbMenuRangeKPI (MRId int primary key, KPId int default 0);
create table if not exists ES_MbMenuRangeList (MRId int primary key, FuncId int default 0, RecNum int default 0);
create table if not exists ES_MbMenuRangePic (MRId int primary key, SubTitle varchar(200), Height int default 0, BgColor varchar(20),
  FontColor varchar(20), BgImage bytea);
create table if not exists ES_MbMenuRangeFuncItem (ItemId int primary key, MRId int, RtId varchar(20), OrdNum int default 0);
-- A function icon section's items show the function published from their template.
create or replace view ES_v_MbMenuRangeFuncItem as select i.*, f.FuncName as Name, f.IconProp, r.Title as RangeTitle,
  f.OpType as FuncOpType, f.DirectFill, f.Icon
  from ES_MbMenuRangeFuncItem i left join ES_MbMenuRange r on r.MRId = i.MRId
  left join lateral (select * from ES_MbFunc f where f.LinkId = i.RtId order by f.FuncId limit 1) f on true;
-- The list screen of a function (ES_MbInventoryList, made by Shared.sql) tells how its records show.
create or replace function ES_f_MbListShowType(p_list int) returns int language plpgsql stable as $f$
begin
  if to_regclass('es_mbinventorylist') is null then return 0; end if;
  return coalesce((select ShowType from ES_MbInventoryList where ListId = p_list), 0);
end $f$;
create or replace view ES_v_MbMenuRangeList as select l.*, r.Title, f.LinkId, ES_f_MbListShowType(f.ListId) as ShowType,
  coalesce(f.LinkName, f.FuncName) as LinkName
  from ES_MbMenuRangeList l left join ES_MbMenuRange r on r.MRId = l.MRId left join ES_v_MbFunc f on f.FuncId = l.FuncId;

-- Colour themes (at most one selected) and the styles of a theme (ThemeId 0: the styles every theme shares).
create table if not exists ES_MbTheme (ThemeId int primary key, Name varchar(100) unique, Selected int default 0, Readonly int default 0,
  UpdTime timestamp default getdate());
create table if not exists ES_MbStyle (StyleId int primary key, Name varchar(100), Enable int default 0, Readonly int default 0, Selecter text,
  Scope varchar(100), Preview text, Page varchar(100), Category varchar(100), Filter text, Content text, Attached text, ThemeId int default 0,
  UpdTime timestamp default getdate());

-- The portal-wide settings (one row) and each user's own.
create table if not exists ES_MbSetting (SettingId int primary key, FillInReturnPage int default 0, ShowAllClass int default 0,
  WorkItemPrompt varchar(500), BarcodeSearchForm int default 0, AppTitle varchar(200), ScenarioLayout int default 0,
  UpdTime timestamp default getdate(), LoginTitle varchar(200), LoginHeightRatio int default 0, LoginBgColor varchar(20),
  LoginFontColor varchar(20), LoginBgImg bytea, LoginFont varchar(100), LoginFontSize int default 0, LabelSpan int default 0,
  ThemeColor varchar(20), BgColor varchar(20), RequireColor varchar(20), Style text);
create table if not exists ES_MbUserSet (UserId int primary key, DeskSet text);
-- The phone's folders of functions: a template class with the name and icon it has on the phone.
create table if not exists ES_MbTmpClass (ClassId int primary key, FolderName varchar(100), IconProp text, Icon bytea,
  UpdTime timestamp default getdate());

-- A scenario with the function it belongs to, once for each workflow task it applies to (TId 0: none).
create or replace view ES_v_MbScenario as select s.*, f.FuncName, f.LinkId, f.LinkType, coalesce(l.TId, 0) as TId
  from ES_MbScenario s left join ES_MbFunc f on f.FuncId = s.FuncId left join ES_MbScenarioLink l on l.ScenarioId = s.ScenarioId;

-- The views that show the template fields (ES_v_Rtfs, ES_Rtts: part A07) of the items: made with them when
-- they are there, else with the template columns empty (and remade when this file runs after theirs).
do $d$ begin
  begin
    execute 'create or replace view ES_v_MbRangeItem as select i.*, r.RttId, r.BaseType, r.HeadMark, r.NotNull, r.StdId, r.StdType,
      r.FldName, r.DataType from ES_MbRangeItem i left join ES_v_Rtfs r on r.RtfId = i.RtfId';
  exception when others then
    create or replace view ES_v_MbRangeItem as select i.*, cast(null as int) as RttId, cast(null as int) as BaseType,
      cast(null as int) as HeadMark, cast(null as int) as NotNull, cast(null as int) as StdId, cast(null as int) as StdType,
      cast(null as varchar(100)) as FldName, cast(null as varchar(50)) as DataType from ES_MbRangeItem i;
  end;
  begin
    execute 'create or replace view ES_v_MbListItemGrid as select g.*, r.FldName from ES_MbListItemGrid g left join ES_v_Rtfs r on r.RtfId = g.FldId';
  exception when others then
    create or replace view ES_v_MbListItemGrid as select g.*, cast(null as varchar(100)) as FldName from ES_MbListItemGrid g;
  end;
  begin
    execute 'create or replace view ES_v_MbKpiItem as select i.*, r.FullName, r.BaseType, r.DtId from ES_MbKpiItem i left join ES_v_Rtfs r on r.RtfId = i.FldId';
  exception when others then
    create or replace view ES_v_MbKpiItem as select i.*, cast(null as varchar(200)) as FullName, cast(null as int) as BaseType,
      cast(null as int) as DtId from ES_MbKpiItem i;
  end;
  -- The fields a scenario shows or fills (by function LinkId, ScenarioType and task TId), with their table.
  begin
    execute 'create or replace view ES_v_MbScenarioField as select s.ScenarioId, f.LinkId, s.ScenarioType, coalesce(l.TId, 0) as TId,
      r.RttId, t.DtName, t.Style, r.FldName, i.RtfId, coalesce(nullif(i.Title, ''''), r.FldName) as Title, i.Hidden
      from ES_MbScenario s join ES_MbFunc f on f.FuncId = s.FuncId left join ES_MbScenarioLink l on l.ScenarioId = s.ScenarioId
      join ES_MbRange g on g.ScenarioId = s.ScenarioId join ES_MbRangeItem i on i.RangeId = g.RangeId
      join ES_v_Rtfs r on r.RtfId = i.RtfId left join ES_v_Rtts t on t.RttId = r.RttId';
  exception when others then
    create or replace view ES_v_MbScenarioField as select s.ScenarioId, f.LinkId, s.ScenarioType, coalesce(l.TId, 0) as TId,
      cast(null as int) as RttId, cast(null as varchar(100)) as DtName, cast(null as int) as Style, cast(null as varchar(100)) as FldName,
      i.RtfId, i.Title, i.Hidden
      from ES_MbScenario s join ES_MbFunc f on f.FuncId = s.FuncId left join ES_MbScenarioLink l on l.ScenarioId = s.ScenarioId
      join ES_MbRange g on g.ScenarioId = s.ScenarioId join ES_MbRangeItem i on i.RangeId = g.RangeId;
  end;
end $d$;
-- The fields of a query-linked list are the query's fields (ES_StdFld, part A13).
do $d$ begin
  execute 'create or replace view ES_v_MbListItemGridForQry as select g.*, q.FldName from ES_MbListItemGrid g
    left join lateral (select coalesce(nullif(f.Alias, ''''), f.DispName) as FldName from ES_StdFld f where f.FldId = g.FldId limit 1) q on true';
exception when others then
  create or replace view ES_v_MbListItemGridForQry as select * from ES_v_MbListItemGrid;
end $d$;
-- A KPI with the name of its template and the icon of the function published from it.
create or replace view ES_v_MbKpi as select k.*, b.ObjName as RtName, f.IconProp
  from ES_MbKpi k left join ES_v_BO b on b.RtId = k.RtId
  left join lateral (select * from ES_MbFunc f where f.LinkId = k.RtId order by f.FuncId limit 1) f on true;

-- The enabled functions a user may use (read or create the business object they are published from).
create or replace view ES_v_WxFunc as select f.*, f.LinkId as RtId, u.UserId, u.W
  from ES_v_MbFunc f join (select ObjId, UserId, max(U) as W from ES_v_BOAclUser where R = 1 or C = 1 group by ObjId, UserId) u on u.ObjId = f.ObjId
  where coalesce(f.Enable, 0) = 1;
-- A user's recently opened templates and queries (ES_URecent, part A03: kinds 1 and 5, Pk1 the RtId or
-- query id) that are published for the phone, newest first by OrdNum; ObjId is the business object.
do $d$ begin
  if to_regclass('es_urecent') is not null then
    create or replace view ES_v_WxFuncRecent as select f.FuncId, r.RecNo as OrdNum, r.UserId, case when f.LinkType = 1 then 4 else 1 end as ObjType,
      f.ObjId, f.LinkName as ObjName, f.LinkId as RtId, f.QryOnly, case when f.LinkType = 1 then cast(f.LinkId as int) else 0 end as QryId,
      f.FuncName, f.FuncNo, f.Icon, f.IconProp, f.DirectFill, f.DirectFillName, f.OpType,
      coalesce((select max(a.U) from ES_v_BOAclUser a where a.ObjId = f.ObjId and a.UserId = r.UserId), 0) as W
      from ES_URecent r join ES_v_MbFunc f on f.LinkId = r.Pk1 and ((r.RecType = '1' and f.LinkType = 0) or (r.RecType = '5' and f.LinkType = 1))
      where coalesce(f.Enable, 0) = 1;
  else
    create or replace view ES_v_WxFuncRecent as select f.FuncId, 0 as OrdNum, 0 as UserId, 0 as ObjType, f.ObjId, f.LinkName as ObjName,
      f.LinkId as RtId, f.QryOnly, 0 as QryId, f.FuncName, f.FuncNo, f.Icon, f.IconProp, f.DirectFill, f.DirectFillName, f.OpType, 0 as W
      from ES_v_MbFunc f where false;
  end if;
end $d$;

-- The work items a user has opened (checked out) and not yet finished, with their task and template (part A10).
do $d$ begin
  if to_regclass('es_workitem') is not null and to_regclass('es_wftask') is not null then
    create or replace view ES_v_MbDoing as select w.WiId, w.RcId, w.TId, t.TName, w.WiDesc, t.RtId, b.ObjName as RtName, w.CheckoutBy, f.IconProp
      from ES_WorkItem w join ES_WfTask t on t.TId = w.TId left join ES_v_BO b on b.RtId = t.RtId
      left join lateral (select * from ES_MbFunc f where f.LinkId = t.RtId order by f.FuncId limit 1) f on true
      where coalesce(w.CheckoutBy, 0) <> 0 and coalesce(w.State, 0) in (0, 1);
  end if;
end $d$;
