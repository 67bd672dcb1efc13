#!/bin/bash
# Set-up of this machine for EWEnova: the ODBC packages, the PostgreSQL 15 cluster, the source
# database "gonet" and the enova365 stand-in's database "enova", and their ODBC data sources.
# Usage: stubs/setup.sh [--fresh]    --fresh drops both databases and loads them anew (tests);
# without it, databases that exist keep what earlier runs stored.
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
if ! dpkg -s unixodbc odbc-postgresql >/dev/null 2>&1; then
    apt-get update -q >/dev/null && apt-get install -y -q unixodbc odbc-postgresql >/dev/null
fi
pg_ctlcluster 15 main start >/dev/null 2>&1 || pg_ctlcluster 15 main status >/dev/null
export PGOPTIONS="--client-min-messages=warning"
PSQL="runuser -u postgres -- psql -q -v ON_ERROR_STOP=1"
$PSQL -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'ewenova'" | grep -q 1 ||
    $PSQL -c "CREATE ROLE ewenova LOGIN PASSWORD 'ewenova'"
for db in gonet enova; do
    [ "$1" = "--fresh" ] && $PSQL -c "DROP DATABASE IF EXISTS $db WITH (FORCE)"
    if ! $PSQL -tAc "SELECT 1 FROM pg_database WHERE datname = '$db'" | grep -q 1; then
        $PSQL -c "CREATE DATABASE $db OWNER ewenova ENCODING 'UTF8' TEMPLATE template0"
        [ $db = gonet ] && sql="$ROOT/GoNetCommon/gonet.sql" || sql="$ROOT/stubs/enova365/enova.sql"
        PGPASSWORD=ewenova psql -q -v ON_ERROR_STOP=1 -h localhost -U ewenova -d $db -f "$sql" >/dev/null
    fi
done
# the stand-in's build folder and the folder for invoice PDFs, as absolute paths of this checkout
mkdir -p "$ROOT/faktury"
PGPASSWORD=ewenova psql -q -v ON_ERROR_STOP=1 -h localhost -U ewenova -d gonet \
    -v sciezka="$ROOT/stubs/enova365/build" -v katalog="$ROOT/faktury" <<'SQL'
UPDATE ekspkonf SET sciezka = :'sciezka' WHERE idsystemout = 11;
UPDATE ekspkonfparam SET wartosc = :'katalog' WHERE nazwa = 'EKSPORT_KATALOG';
SQL
for db in gonet enova; do
    grep -q "^\[$db\]" /etc/odbc.ini 2>/dev/null || cat >> /etc/odbc.ini <<INI
[$db]
Driver=PostgreSQL Unicode
Servername=localhost
Port=5432
Database=$db
Username=ewenova
Password=ewenova

INI
done
