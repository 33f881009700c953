-- The SQL Server stand-in over PostgreSQL: the SQL Server functions and operators that the given
-- SQL calls and PostgreSQL lacks, in schema public (every search_path ends with public).
-- Idempotent: run it as often as wanted.

-- getdate(): the local date and time, fixed for one statement as on SQL Server.
create or replace function public.getdate() returns timestamp
    language sql stable as $$ select statement_timestamp()::timestamp $$;

-- isnull(a, b): a unless null; the two sides are brought to a common type (int/bigint,
-- varchar/text, unknown literals and parameters).
create or replace function public.isnull(anycompatible, anycompatible) returns anycompatible
    language sql immutable as $$ select coalesce($1, $2) $$;

-- len(x): length without trailing blanks; numbers are measured as their text.
create or replace function public.len(text) returns integer
    language sql immutable as $$ select length(rtrim($1, ' ')) $$;
create or replace function public.len(numeric) returns integer
    language sql immutable as $$ select length(rtrim($1::text, ' ')) $$;

-- charindex(find, within): 1-based position of find in within, 0 when absent.
create or replace function public.charindex(text, text) returns integer
    language sql immutable as $$ select strpos($2, $1) $$;

-- replicate(s, n): s repeated n times.
create or replace function public.replicate(text, integer) returns text
    language sql immutable as $$ select repeat($1, $2) $$;

-- dateadd('part', n, d): the rewriter quotes the date part (DATEADD(MINUTE, ...) -> dateadd('minute', ...)).
create or replace function public.dateadd(text, integer, timestamp) returns timestamp
    language sql immutable as $$
    select $3 + $2 * case lower($1)
        when 'year' then interval '1 year' when 'yy' then interval '1 year' when 'yyyy' then interval '1 year'
        when 'quarter' then interval '3 months' when 'qq' then interval '3 months' when 'q' then interval '3 months'
        when 'month' then interval '1 month' when 'mm' then interval '1 month' when 'm' then interval '1 month'
        when 'week' then interval '1 week' when 'wk' then interval '1 week' when 'ww' then interval '1 week'
        when 'day' then interval '1 day' when 'dd' then interval '1 day' when 'd' then interval '1 day'
        when 'dayofyear' then interval '1 day' when 'dy' then interval '1 day' when 'y' then interval '1 day'
        when 'weekday' then interval '1 day' when 'dw' then interval '1 day'
        when 'hour' then interval '1 hour' when 'hh' then interval '1 hour'
        when 'minute' then interval '1 minute' when 'mi' then interval '1 minute' when 'n' then interval '1 minute'
        when 'second' then interval '1 second' when 'ss' then interval '1 second' when 's' then interval '1 second'
        when 'millisecond' then interval '1 millisecond' when 'ms' then interval '1 millisecond'
    end $$;

-- text + text: string concatenation (varchar, char and unknown literals resolve to it).
do $$ begin
    if not exists (select 1 from pg_operator o join pg_namespace n on n.oid = o.oprnamespace
                   where n.nspname = 'public' and o.oprname = '+'
                     and o.oprleft = 'text'::regtype and o.oprright = 'text'::regtype) then
        create operator public.+ (leftarg = text, rightarg = text, function = pg_catalog.textcat);
    end if;
end $$;

-- int like text: the number's text is matched, as SQL Server converts it (ErrCode like N'%4%').
create or replace function public.int_like(a int, p text) returns boolean language sql immutable as $$ select a::text like p $$;
do $$ begin
    if not exists (select 1 from pg_operator o join pg_namespace n on n.oid = o.oprnamespace
                   where n.nspname = 'public' and o.oprname = '~~'
                     and o.oprleft = 'int'::regtype and o.oprright = 'text'::regtype) then
        create operator public.~~ (leftarg = int, rightarg = text, function = public.int_like);
    end if;
end $$;

-- Strings assigned to date/time columns convert implicitly, as on SQL Server
-- (insert ... select convert(nvarchar(10), getdate(), 120) into a datetime column).
do $$ begin
    if not exists (select 1 from pg_cast where castsource = 'text'::regtype and casttarget = 'timestamp'::regtype) then
        create cast (text as timestamp) with inout as assignment;
    end if;
    if not exists (select 1 from pg_cast where castsource = 'varchar'::regtype and casttarget = 'timestamp'::regtype) then
        create cast (varchar as timestamp) with inout as assignment;
    end if;
end $$;

-- sp_rename 'table', 'new' renames a table (with its "t$i" indexes, see TSql.Indexes);
-- sp_rename 'table.column', 'new', 'COLUMN' renames a column. Names are taken without brackets
-- and lower-cased, as the rewriter folds them.
create or replace function public.sp_rename(objname text, newname text, objtype text default null) returns void
    language plpgsql as $$
declare
    parts text[] := string_to_array(lower(replace(replace(objname, '[', ''), ']', '')), '.');
    n text := lower(replace(replace(newname, '[', ''), ']', ''));
    t text; i record;
begin
    if lower(coalesce(objtype, '')) = 'column' then
        execute format('alter table %I rename column %I to %I', parts[array_length(parts, 1) - 1], parts[array_length(parts, 1)], n);
    else
        t := parts[array_length(parts, 1)];
        execute format('alter table %I rename to %I', t, n);
        for i in select c.relname from pg_class c join pg_index x on x.indexrelid = c.oid
                 where x.indrelid = to_regclass(quote_ident(n)) and c.relname like t || '$%' loop
            execute format('alter index %I rename to %I', i.relname, n || substr(i.relname, length(t) + 1));
        end loop;
    end if;
end $$;

-- SQL Server's catalog views of procedures and functions and their parameters (sys.all_objects,
-- sys.all_parameters, sys.types), for the objects of the current database (schema): type P for a
-- procedure, FN a scalar function, TF a function returning rows; parameters are named @name, type
-- names as SQL Server writes them, in their order.
create schema if not exists sys;
create or replace view sys.all_objects as
  select cast(p.proname as varchar(128)) as name, cast(p.oid as int) as object_id,
    cast(case when p.prokind = 'p' then 'P' when p.proretset then 'TF' else 'FN' end as varchar(2)) as type
  from pg_proc p where p.pronamespace = (select oid from pg_namespace where nspname = current_schema()) and p.prokind in ('p', 'f');
create or replace view sys.types as
  select cast(t.oid as int) as user_type_id, cast(case t.typname when 'int4' then 'int' when 'int8' then 'bigint' when 'int2' then 'smallint'
    when 'varchar' then 'nvarchar' when 'bpchar' then 'nchar' when 'text' then 'ntext' when 'numeric' then 'decimal' when 'float8' then 'float'
    when 'float4' then 'real' when 'timestamp' then 'datetime' when 'bool' then 'bit' when 'bytea' then 'varbinary' else t.typname end as varchar(128)) as name
  from pg_type t;
create or replace view sys.all_parameters as
  select cast(p.oid as int) as object_id, cast('@' || a.name as varchar(128)) as name, cast(a.n as int) as parameter_id,
    cast(a.typ as int) as user_type_id, -1 as max_length, 0 as precision, case when a.mode in ('o', 'b') then 1 else 0 end as is_output
  from pg_proc p, unnest(coalesce(p.proallargtypes, p.proargtypes::oid[]), p.proargnames,
    coalesce(p.proargmodes, array_fill('i'::"char", array[cardinality(p.proargtypes::oid[])]))) with ordinality as a(typ, name, mode, n)
  where p.pronamespace = (select oid from pg_namespace where nspname = current_schema()) and a.mode <> 't' and coalesce(a.name, '') <> ''
  order by p.oid, a.n;

-- The catalog procedures that list a database's tables and columns (ESDataSourceRepo). A database
-- is a schema here, and the current one is the first of the search_path. Types are named as SQL
-- Server names them.
create or replace function public.es_sqlserver_type(udt text) returns text
    language sql immutable as $$
    select case udt when 'int4' then 'int' when 'int2' then 'smallint' when 'int8' then 'bigint' when 'float8' then 'float'
        when 'float4' then 'real' when 'timestamp' then 'datetime' when 'bpchar' then 'char' when 'bytea' then 'image'
        when 'bool' then 'bit' else udt end $$;

-- sp_tables: TABLE_QUALIFIER (the database), TABLE_OWNER, TABLE_NAME, TABLE_TYPE ('TABLE' or 'VIEW'), REMARKS.
create or replace function public.sp_tables()
    returns table (table_qualifier text, table_owner text, table_name text, table_type text, remarks text)
    language sql stable as $$
    select t.table_schema::text, 'dbo', t.table_name::text, case t.table_type when 'VIEW' then 'VIEW' else 'TABLE' end, null::text
      from information_schema.tables t
     where t.table_schema = trim(both '"' from split_part(current_setting('search_path'), ',', 1))
     order by 4, 3 $$;

-- sp_MShelpcolumns @tablename: col_name, col_basetypename, col_len (characters or bytes),
-- col_prec (digits of a number, 0 otherwise), col_scale, col_null, in column order.
create or replace function public.sp_mshelpcolumns(tablename text)
    returns table (col_name text, col_id int, col_basetypename text, col_len int, col_prec int, col_scale int, col_null int)
    language sql stable as $$
    select c.column_name::text, c.ordinal_position::int, public.es_sqlserver_type(c.udt_name::text),
           coalesce(c.character_maximum_length, c.numeric_precision / 2, 8)::int,
           case when c.udt_name = 'numeric' then coalesce(c.numeric_precision, 18) else 0 end::int,
           coalesce(c.numeric_scale, 0)::int, case c.is_nullable when 'YES' then 1 else 0 end
      from information_schema.columns c
     where c.table_schema = trim(both '"' from split_part(current_setting('search_path'), ',', 1))
       and c.table_name = lower(replace(replace(sp_mshelpcolumns.tablename, '[', ''), ']', ''))
     order by c.ordinal_position $$;

-- A link server (ESSystem..ES_LinkSvr) whose tables the stand-in can list: a SQL Server (kind -1, 0 or
-- 14) on this very server, reached by loopback. Other servers and other kinds (Oracle, MySQL, DB2,
-- Excel, Access, ...) cannot be reached from here, and asking for them is an error.
create or replace function public.es_linksvr_db(server text, catalog text) returns text
    language plpgsql stable as $$
declare s record;
begin
    select * into s from essystem.es_linksvr where lower(name) = lower(server);
    if not found then
        raise exception 'Could not find server ''%'' in sys.servers.', server;
    end if;
    if s.dbmstype not in (-1, 0, 14) or coalesce(s.port, 0) not in (0, inet_server_port())
       or lower(coalesce(s.datasrc, '')) not in ('127.0.0.1', 'localhost', '.', '(local)', coalesce(host(inet_server_addr()), '')) then
        raise exception 'The SQL Server stand-in cannot reach link server ''%'' (kind %, %:%).', server, s.dbmstype, s.datasrc, s.port;
    end if;
    return lower(coalesce(nullif(catalog, ''), nullif(s.db, ''), 'dbo'));
end $$;

-- sp_tables_ex @table_server, @table_catalog, @table_schema: TABLE_CAT, TABLE_SCHEM, TABLE_NAME, TABLE_TYPE, REMARKS.
create or replace function public.sp_tables_ex(table_server text, table_catalog text default null, table_schema text default null)
    returns table (table_cat text, table_schem text, table_name text, table_type text, remarks text)
    language plpgsql stable as $$
declare d text := public.es_linksvr_db(table_server, table_catalog);
begin
    return query select t.table_schema::text, 'dbo'::text, t.table_name::text,
           case t.table_type when 'VIEW' then 'VIEW' else 'TABLE' end::text, null::text
      from information_schema.tables t
     where t.table_schema = d and (sp_tables_ex.table_schema is null or lower(sp_tables_ex.table_schema) = 'dbo')
     order by 4, 3;
end $$;

-- sp_columns_ex @table_server, @table_catalog, @table_name, @table_schema: TABLE_CAT, TABLE_SCHEM, COLUMN_NAME, DATA_TYPE
-- (the ODBC type number), TYPE_NAME, COLUMN_SIZE, DECIMAL_DIGITS, NULLABLE, in column order.
create or replace function public.sp_columns_ex(table_server text, table_catalog text default null, table_name text default null,
        table_schema text default null)
    returns table (table_cat text, table_schem text, column_name text, data_type int, type_name text,
                   column_size int, decimal_digits int, nullable int, ordinal_position int)
    language plpgsql stable as $$
declare d text := public.es_linksvr_db(table_server, table_catalog);
begin
    return query select c.table_schema::text, 'dbo'::text, c.column_name::text,
           case c.udt_name when 'int4' then 4 when 'int2' then 5 when 'int8' then -5 when 'numeric' then 2 when 'float8' then 6
               when 'float4' then 7 when 'timestamp' then 11 when 'date' then 9 when 'bpchar' then 1 when 'varchar' then 12
               when 'text' then -1 when 'bytea' then -4 when 'bool' then -7 else 12 end,
           public.es_sqlserver_type(c.udt_name::text),
           coalesce(c.character_maximum_length, c.numeric_precision, 23)::int, coalesce(c.numeric_scale, 0)::int,
           case c.is_nullable when 'YES' then 1 else 0 end, c.ordinal_position::int
      from information_schema.columns c
     where c.table_schema = d
       and (sp_columns_ex.table_name is null or c.table_name = lower(sp_columns_ex.table_name))
       and (sp_columns_ex.table_schema is null or lower(sp_columns_ex.table_schema) = 'dbo')
     order by c.table_name, c.ordinal_position;
end $$;

-- sysobjects: the objects of the current database (the first schema of the search_path): tables
-- (xtype 'U'), views ('V'), scalar functions ('FN'), table functions ('TF') and procedures ('P').
-- Names compare without regard to case, as on SQL Server (citext).
create extension if not exists citext schema public;
create or replace view public.sysobjects as
    select c.relname::public.citext as name, c.oid::int as id, case c.relkind when 'v' then 'V' else 'U' end::public.citext as xtype,
           case c.relkind when 'v' then 'V' else 'U' end::public.citext as type
      from pg_class c join pg_namespace n on n.oid = c.relnamespace
     where n.nspname = current_schema() and c.relkind in ('r', 'v', 'p')
    union all
    select p.proname::public.citext, p.oid::int, t.x::public.citext, t.x::public.citext
      from pg_proc p join pg_namespace n on n.oid = p.pronamespace
      cross join lateral (select case when p.prokind = 'p' then 'P' when p.proretset then 'TF' else 'FN' end as x) t
     where n.nspname = current_schema();

-- serverproperty(name): the facts SQL Server gives under these names, of this PostgreSQL server:
-- its version (and major version), 'RTM' for a release (else 'CTP', a pre-release), its kind with its word size.
create or replace function public.serverproperty(text) returns text
    language sql stable as $$
    select case lower($1)
        when 'productversion' then split_part(current_setting('server_version'), ' ', 1)
        when 'productlevel' then case when current_setting('server_version') ~ '(devel|beta|rc)' then 'CTP' else 'RTM' end
        when 'edition' then 'PostgreSQL (' || case when version() like '%64-bit%' then '64' else '32' end || '-bit)'
        when 'productmajorversion' then current_setting('server_version_num')::int / 10000 || ''
    end $$;

-- @@version (the rewriter makes @@name a call of "@@name"()): SQL Server's layout, "<product> <release>
-- (<level>) - <version> (X64|X86)", a Copyright line, then the platform, with this PostgreSQL server's facts.
create or replace function public."@@version"() returns text
    language sql stable as $$
    select 'SQL Server stand-in ' || serverproperty('productmajorversion') || ' (' || serverproperty('productlevel') || ') - '
        || serverproperty('productversion') || ' (' || case when version() like '%64-bit%' then 'X64' else 'X86' end || ')' || chr(10)
        || chr(9) || 'Copyright (C) The PostgreSQL Global Development Group' || chr(10) || chr(9) || version() $$;
