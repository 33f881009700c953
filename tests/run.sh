#!/usr/bin/env bash
# Builds everything and runs every test under Mono against a PostgreSQL cluster of the tests' own
# (port 5498, the database named in server.ini, made anew each run). Prints "N passed, N failed" at the end.
set -e
cd "$(dirname "$0")"
export PGPORT=5498 PGDATA=/var/tmp/es-pg-test
source ../server/pg.sh
# The LDAP directory the user import reads (slapd on 127.0.0.1:$LDAPPORT, loaded from ldap/users.ldif).
export LDAPPORT=3899
bash ldap/slapd.sh
# The outside services of the barcode and OCR tests: the cloud OCR stand-in reads images with Debian's tesseract and makes its
# certificate with openssl; the OCR test draws its text in DejaVu Sans.
need=""
command -v tesseract >/dev/null || need="$need tesseract-ocr"
command -v openssl >/dev/null || need="$need openssl"
[ -e /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf ] || need="$need fonts-dejavu-core"
[ -z "$need" ] || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; }
db=$(sed -n 's/^dbName=//p' server.ini)
psql -h 127.0.0.1 -p $PGPORT -U postgres -qc "drop database if exists \"$db\"" -c "create database \"$db\" owner es"
dotnet build -nologo -v q ../server/ESServer.csproj
dotnet build -nologo -v q ESTests.csproj
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
run_tests() {
  # the clients' local caches (SQLite files in the temporary folder) go with the database they copy
  rm -rf bin/tmp && mkdir -p bin/tmp
  TMPDIR=$PWD/bin/tmp MONO_IOMAP=all mono "$runner" bin/Debug/net48/ESTests.dll -noshadow -parallel none | tee bin/tests.log
  rc=${PIPESTATUS[0]}
}
run_tests
# Mono has been seen to crash while the runner discovers the tests (no summary then): run them once more.
grep -q "TEST EXECUTION SUMMARY" bin/tests.log || { psql -h 127.0.0.1 -p $PGPORT -U postgres -qc "drop database if exists \"$db\"" -c "create database \"$db\" owner es"; run_tests; }
set -e
line=$(grep -E "^=== TEST EXECUTION SUMMARY ===" -A3 bin/tests.log | grep -oE "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" | tail -1)
total=$(echo "$line" | sed -E 's/Total: ([0-9]+).*/\1/'); errors=$(echo "$line" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$line" | sed -E 's/.*Failed: ([0-9]+).*/\1/'); skipped=$(echo "$line" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $rc
