#!/usr/bin/env bash
# STAND-IN for the SOLLAVIA SQL Server database: installs PostgreSQL from Debian's packages when
# it is missing, starts it on 127.0.0.1:5432, creates the login and the database sollavia, and
# loads the SQL files beside this script in order. Running it again is harmless: the files create
# only what is missing and replace the functions and views.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
if ! pg_lsclusters -h | grep -q "^$version main"; then
  pg_createcluster "$version" main >/dev/null
fi
if ! pg_lsclusters -h | grep -q "^$version main 5432 online"; then
  pg_ctlcluster "$version" main start
fi

as_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -qAt $*"; }
as_postgres "-c \"SELECT 1 FROM pg_roles WHERE rolname = 'sollavia'\"" | grep -q 1 ||
  as_postgres "-c \"CREATE ROLE sollavia LOGIN PASSWORD 'sollavia'\""
as_postgres "-c \"SELECT 1 FROM pg_database WHERE datname = 'sollavia'\"" | grep -q 1 ||
  as_postgres "-c \"CREATE DATABASE sollavia OWNER sollavia\""
as_postgres "-d sollavia -c \"ALTER DATABASE sollavia SET search_path = dbo, public\""

for file in "$here"/*.sql; do
  PGPASSWORD=sollavia psql -h 127.0.0.1 -U sollavia -d sollavia -v ON_ERROR_STOP=1 -q -f "$file" >/dev/null
done
echo "SOLLAVIA stand-in database ready on 127.0.0.1:5432"
