#!/usr/bin/env bash
# Builds the solution and runs the tests: installs what is missing, starts a test slapd on
# ldap://127.0.0.1:3890 and PostgreSQL (role and database dorneno), then runs the tests exe under mono.
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive

need=""
command -v mono >/dev/null || need="$need mono-complete"
[ -x /usr/sbin/slapd ] || need="$need slapd"
command -v ldapsearch >/dev/null || need="$need ldap-utils"
command -v pg_ctlcluster >/dev/null || need="$need postgresql"
if [ -n "$need" ]; then
  apt-get update -q </dev/null
  apt-get install -y -q $need </dev/null
fi

# Test directory, loaded from tests/ldap/directory.ldif.
ldapdir=/tmp/security-tests-slapd
[ -f "$ldapdir/slapd.pid" ] && kill "$(cat "$ldapdir/slapd.pid")" 2>/dev/null && sleep 1
rm -rf "$ldapdir" && mkdir -p "$ldapdir/db"
sed "s#@DIR@#$ldapdir#g" tests/ldap/slapd.conf > "$ldapdir/slapd.conf"
/usr/sbin/slapadd -q -f "$ldapdir/slapd.conf" -l tests/ldap/directory.ldif
/usr/sbin/slapd -f "$ldapdir/slapd.conf" -h ldap://127.0.0.1:3890/
for i in $(seq 1 30); do
  ldapsearch -x -H ldap://127.0.0.1:3890 -b dc=example,dc=org -s base >/dev/null 2>&1 && break
  sleep 1
done

# PostgreSQL: the Dorneno stand-in's data, a new database every run.
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
pg_ctlcluster "$version" main start 2>/dev/null || pg_ctlcluster "$version" main status >/dev/null
psql_admin() { su postgres -c "psql -q -v ON_ERROR_STOP=1 -c \"$1\"" </dev/null; }
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='dorneno'\"" </dev/null | grep -q 1 ||
  psql_admin "CREATE ROLE dorneno LOGIN PASSWORD 'dorneno'"
psql_admin "DROP DATABASE IF EXISTS dorneno"
psql_admin "CREATE DATABASE dorneno OWNER dorneno"

dotnet build Security.sln -nologo -v q
cd tests/bin/Debug/net48
mono --debug Security.Tests.exe
