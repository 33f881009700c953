#!/usr/bin/env bash
# Installs what the server needs where it is missing (Mono, PostgreSQL 15, LibreOffice's Writer and Calc
# without the desktop, which make the PDF output) and starts a PostgreSQL
# cluster of its own on 127.0.0.1:$PGPORT (data in $PGDATA), with role and database "es".
set -e
PGPORT=${PGPORT:-5432}
PGDATA=${PGDATA:-/var/tmp/es-pg-$PGPORT}
PGBIN=/usr/lib/postgresql/15/bin
need=""
command -v mono >/dev/null || need="$need mono-complete"
[ -x $PGBIN/initdb ] || need="$need postgresql"
[ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/libgdiplus.so.0 ] || dpkg -s libgdiplus >/dev/null 2>&1 || need="$need libgdiplus"
[ -e /usr/lib/libreoffice/program/libswlo.so ] || need="$need libreoffice-writer-nogui"
[ -e /usr/lib/libreoffice/program/libsclo.so ] || need="$need libreoffice-calc-nogui"
if [ -n "$need" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
as_pg() { if [ "$(id -u)" = 0 ]; then su postgres -s /bin/bash -c "$*"; else bash -c "$*"; fi; }
if [ ! -f "$PGDATA/PG_VERSION" ]; then
  mkdir -p "$PGDATA"; [ "$(id -u)" = 0 ] && chown postgres "$PGDATA"
  as_pg "$PGBIN/initdb -D $PGDATA -U postgres --auth=trust -E UTF8 >/dev/null"
fi
if ! as_pg "$PGBIN/pg_ctl -D $PGDATA status" >/dev/null 2>&1; then
  as_pg "$PGBIN/pg_ctl -D $PGDATA -o '-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1' -l $PGDATA/log -w start" >/dev/null
fi
psql -h 127.0.0.1 -p $PGPORT -U postgres -tAc "select 1 from pg_roles where rolname='es'" | grep -q 1 ||
  psql -h 127.0.0.1 -p $PGPORT -U postgres -qc "create role es login superuser password 'es'"
