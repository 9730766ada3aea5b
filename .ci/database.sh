#!/usr/bin/env bash
# The database server of the database steps' tests (tests/DataBase): a PostgreSQL cluster "welvemex" listening
# on 127.0.0.1:54329 only, the role and database "welvemex" (password "welvemex"), and the system ODBC data
# source "WelveMexTest" (psqlODBC through unixODBC) pointing at it. Installs what is missing; safe to run again.
# Needs root.
set -euo pipefail

PORT=54329
DSN=WelveMexTest

if ! dpkg -s postgresql odbc-postgresql unixodbc >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql odbc-postgresql unixodbc >/dev/null
fi

VERSION=$(ls /usr/lib/postgresql | sort -V | tail -1)
if ! pg_lsclusters -h | awk '{print $1, $2}' | grep -qx "$VERSION welvemex"; then
    pg_createcluster "$VERSION" welvemex -p "$PORT" --start-conf=manual >/dev/null
fi
echo "listen_addresses = '127.0.0.1'" > "/etc/postgresql/$VERSION/welvemex/conf.d/listen.conf"
pg_ctlcluster --skip-systemctl-redirect "$VERSION" welvemex status >/dev/null 2>&1 \
    || pg_ctlcluster --skip-systemctl-redirect "$VERSION" welvemex start

sql() { runuser -u postgres -- psql -q -X -p "$PORT" -v ON_ERROR_STOP=1 -tAc "$1"; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'welvemex'")" = 1 ] \
    || sql "CREATE ROLE welvemex LOGIN PASSWORD 'welvemex'"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname = 'welvemex'")" = 1 ] \
    || sql "CREATE DATABASE welvemex OWNER welvemex"

odbcinst -i -s -l -r >/dev/null <<INI
[$DSN]
Driver = PostgreSQL Unicode
Servername = 127.0.0.1
Port = $PORT
Database = welvemex
INI
