-- Part A06: field standards (auto-numbering, dropdowns, trees, lists, form controls), their class
-- tree and the bindings of standards to fields.
-- @App
-- The fields a standard (or a query, A13) reads, shows or returns: Op tells the role of the field.
create table if not exists ES_StdFld (StdId int not null, FldId int not null, Op int not null default 0, IsReturn int not null default 0,
  OrdType int not null default 0, GrpInList int not null default 0, HiddenInList int not null default 0, DispName varchar(50),
  Num int not null default 0, TreeId int not null default 0, TreeFldId int not null default 0, DispTotal int not null default 0,
  IsFilter int not null default 0, DataFormat text, Alias varchar(50), LinkType int not null default 0, LinkOpSpec text,
  UpdTime timestamp, primary key (StdId, FldId, Op));
