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
