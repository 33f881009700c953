-- Part A20: pictures, links and form files of records (kept in the database, SaveInto 0, or in a
-- space of the file service, SaveInto 1), 2-D barcode and OCR standards, places of records.
-- @App
create table if not exists ES_CasePic (RcId varchar(20) not null, PicNo varchar(50) not null, Img bytea, FileType varchar(20), RtfId int,
  Sh int, R int, C int, IsNew int default 0, Rng varchar(20), SaveInto int default 0, NfsFolderId int, NfsFolder varchar(256),
  RelaFolder varchar(100), PhyFilename varchar(256), HaveThumbnail int default 0, ThumbnailName varchar(100), Thumbnail bytea,
  UseFor int default 0, UpdTime timestamp default current_timestamp, primary key (RcId, PicNo));
create table if not exists ES_CaseLink (RcId varchar(20) not null, LinkNo varchar(20) not null, Data bytea, FileType varchar(20), RtfId int,
  Sh int, R int, C int, IsNew int default 0, Rng varchar(20), Display varchar(256), FileName varchar(256), SaveInto int default 0,
  NfsFolderId int, NfsFolder varchar(256), RelaFolder varchar(100), PhyFileName varchar(256), UpdTime timestamp default current_timestamp,
  primary key (RcId, LinkNo));
-- The form file of a record.
create table if not exists ES_RcAdd (RcId varchar(20) primary key, XlsFile bytea, FileType varchar(20), SaveInto int default 0,
  NfsFolderId int, NfsFolder varchar(256), RelaFolder varchar(100), PhyFileName varchar(100), UpdTime timestamp default current_timestamp);
-- The spaces of the file service with their servers (part A17's ES_v_NFSFolder), none while that view is missing.
create or replace function ES_f_NfsFolders() returns table (FolderId int, IsHostDir int, ServerId int, FolderName varchar, Path varchar,
  UseFor int, DftAttSpace int, HostDirId int, ServerName varchar, Ip varchar, Port int, WinUser varchar, WinUserPwd varchar)
language plpgsql stable as $$
begin
  if to_regclass('es_v_nfsfolder') is not null then
    return query execute 'select FolderId, IsHostDir, ServerId, cast(FolderName as varchar), cast(Path as varchar), UseFor, DftAttSpace,
      HostDirId, cast(ServerName as varchar), cast(Ip as varchar), Port, cast(WinUser as varchar), cast(WinUserPwd as varchar) from ES_v_NFSFolder';
  end if;
end $$;
-- Pictures, links and form files with the space that holds their file (FolderPath, server address and login). Style and
-- HeadMark of the template table come with the template fields (part A07); until then they are 0.
create or replace view ES_v_CasePic as select p.*, p.PicNo as No, 0 as Style, 0 as HeadMark, f.Path as FolderPath, f.Ip, f.Port, f.WinUser,
  f.WinUserPwd from ES_CasePic p left join ES_f_NfsFolders() f on f.FolderId = p.NfsFolderId;
create or replace view ES_v_CaseLink as select l.*, l.LinkNo as No, l.Data as Img, 0 as Style, 0 as HeadMark, f.Path as FolderPath, f.Ip,
  f.Port, f.WinUser, f.WinUserPwd from ES_CaseLink l left join ES_f_NfsFolders() f on f.FolderId = l.NfsFolderId;
create or replace view ES_v_RcAdd as select a.*, f.Path as FolderPath, f.Ip, f.Port, f.WinUser, f.WinUserPwd
  from ES_RcAdd a left join ES_f_NfsFolders() f on f.FolderId = a.NfsFolderId;
-- The default attachment space of the application (DftAttSpace 1), while the application keeps its files in the file service.
create or replace view ES_v_DftNFSFolder as select h.SaveFileInNfs as SaveFileInNFS, f.FolderId, f.IsHostDir, f.ServerId, f.FolderName, f.Path,
  f.UseFor, f.DftAttSpace, f.HostDirId, f.ServerName, f.WinUser, f.WinUserPwd, f.Ip, f.Port
  from ES_f_NfsFolders() f cross join (select max(SaveFileInNfs) as SaveFileInNfs from ES_HomeInfo) h
  where f.DftAttSpace = 1 and h.SaveFileInNfs = 1;
-- 2-D barcode standards (ES_FillStd rows of StdType 7): code type, parts and separators, logo, error correction, web address.
create table if not exists ES_2dBarcode (StdId int primary key, PartNum int default 0, SplitChars varchar(20), CodeType int default 0,
  PartsDesc varchar(500), LogoFileName varchar(256), LogoImgData bytea, PureBarcode int default 0, TextStyle varchar(500),
  ErrorCorrectionLevel int default 3, ProtectiveStrip int default 0, WebUrl varchar(500), UpdTime timestamp);
create table if not exists ES_2dBarcodePart (StdId int not null, PartId int not null, PartName varchar(50), No int default 0,
  BaseType int default 0, UpdTime timestamp, primary key (StdId, PartId));
create or replace view ES_v_Std2dBarcode as select f.StdId, f.StdName, f.StdType, f.BuiltIn, f.BuiltInId, f.CreUId, f.CreUName, f.CreTime,
  f.UpdUId, f.UpdUName, f.UpdTime, f.OtherCanUpd, f.ClassId, f.Path, f.ClassFullName, b.PartNum, b.SplitChars, b.CodeType, b.PartsDesc,
  b.LogoFileName, b.LogoImgData, b.PureBarcode, b.TextStyle, b.ErrorCorrectionLevel, b.ProtectiveStrip, b.WebUrl
  from ES_v_FillStd f join ES_2dBarcode b on b.StdId = f.StdId where f.StdType = 7;
-- OCR standards (StdType 9): the recognition they name and the parts of its result.
create table if not exists ES_StdOCR (StdId int primary key, OcrName varchar(100), OcrType int default 0, UpdTime timestamp);
create table if not exists ES_OCRParts (StdId int not null, PartId int not null, PartName varchar(50), PartType int default 0,
  primary key (StdId, PartId));
create or replace view ES_v_StdOCR as select f.StdId, f.StdName, f.StdType, f.CreUId, f.CreUName, f.CreTime, f.UpdUId, f.UpdUName, f.UpdTime,
  f.OtherCanUpd, f.ClassId, o.OcrName, o.OcrType from ES_FillStd f join ES_StdOCR o on o.StdId = f.StdId where f.StdType = 9;
-- Where a record (its field RtfId, row ExcelServerRN) was captured: address, measured and corrected coordinates, track name.
create table if not exists ES_Location (ExcelServerRCID varchar(20) not null, RtfId int not null, ExcelServerRN int not null default 0,
  Address varchar(100), RealLat float8, RealLon float8, Latitude float8, Longitude float8, Name varchar(100),
  primary key (ExcelServerRCID, RtfId, ExcelServerRN));
-- The rules of a template that write data (update, new record, insert/delete detail, delete record, CAX writer, new Word,
-- web-API writer, procedure), which ESRtTableRepo lists per field and the local cache copies. Here, after part A11's ES_Rules.
create or replace view ES_v_AllUpdRules as select * from ES_Rules where RuleType in (1, 2, 3, 4, 7, 10, 12, 14, 17);
