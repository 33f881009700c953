#!/usr/bin/env bash
# Starts the tests' LDAP directory: Debian's slapd on 127.0.0.1:$LDAPPORT (suffix dc=es,dc=test, bind
# cn=admin,dc=es,dc=test / secret) loaded from users.ldif; installs slapd where missing. A running one
# loaded from the same files is left as it is (the tests only read it).
set -e
LDAPPORT=${LDAPPORT:-3899}
dir=/var/tmp/es-ldap-test-$LDAPPORT
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -x /usr/sbin/slapd ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq slapd ldap-utils >/dev/null
fi
sum=$(cat "$here/users.ldif" "$here/ad.schema" "$0" | md5sum | cut -d' ' -f1)
up() { ldapsearch -x -H ldap://127.0.0.1:$LDAPPORT -b dc=es,dc=test -s base >/dev/null 2>&1; }
if [ -f $dir/slapd.pid ] && kill -0 "$(cat $dir/slapd.pid)" 2>/dev/null; then
  if [ "$(cat $dir/sum 2>/dev/null)" = "$sum" ] && up; then exit 0; fi
  kill "$(cat $dir/slapd.pid)"; sleep 1
fi
rm -rf $dir && mkdir -p $dir/db
cat > $dir/slapd.conf <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ad.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $dir/slapd.pid
database mdb
suffix "dc=es,dc=test"
rootdn "cn=admin,dc=es,dc=test"
rootpw secret
directory $dir/db
CONF
/usr/sbin/slapadd -f $dir/slapd.conf -l "$here/users.ldif" -q
/usr/sbin/slapd -f $dir/slapd.conf -h "ldap://127.0.0.1:$LDAPPORT/"
echo $sum > $dir/sum
for i in $(seq 1 20); do up && exit 0; sleep 0.5; done
echo "slapd did not start on port $LDAPPORT" >&2; exit 1
