#!/usr/bin/env bash
# Starts the application server: PostgreSQL (see pg.sh), the build, then ESServer on 127.0.0.1:7777.
set -e
cd "$(dirname "$0")"
source ./pg.sh
psql -h 127.0.0.1 -p $PGPORT -U postgres -tAc "select 1 from pg_database where datname='es'" | grep -q 1 ||
  psql -h 127.0.0.1 -p $PGPORT -U postgres -qc "create database es owner es"
dotnet build -nologo -v q ESServer.csproj
MONO_IOMAP=all exec mono bin/Debug/net48/ESServer.exe
