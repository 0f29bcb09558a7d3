#!/usr/bin/env bash
# Starts MariaDB (schema loaded), the stand-ins of stubs/ on loopback, then the host.
#   bash start.sh            everything, the host in the foreground (http://127.0.0.1:5080)
#   bash start.sh services   MariaDB and the stand-ins only
set -euo pipefail
cd "$(dirname "$0")"
logs=.test-run; mkdir -p "$logs"

# MariaDB from Debian, with the user store/store and the schema of db/schema.sql.
if ! mysqladmin ping --silent 2>/dev/null; then
  service mariadb start >/dev/null || (mysqld_safe >"$logs/mariadb.log" 2>&1 &)
  for _ in $(seq 1 30); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
mysql -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'store'@'localhost' IDENTIFIED BY 'store';
CREATE USER IF NOT EXISTS 'store'@'127.0.0.1' IDENTIFIED BY 'store';
GRANT ALL PRIVILEGES ON *.* TO 'store'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO 'store'@'127.0.0.1';
SQL
mysql -uroot < db/schema.sql

# Stand-ins: search node, model endpoint, quota service (each on loopback, see README).
start_stub() { # name port
  if ! (exec 3<>"/dev/tcp/127.0.0.1/$2") 2>/dev/null; then
    nohup python3 "stubs/$1/server.py" --port "$2" >"$logs/$1.log" 2>&1 &
    for _ in $(seq 1 30); do (exec 3<>"/dev/tcp/127.0.0.1/$2") 2>/dev/null && break; sleep 0.2; done
  fi
}
start_stub search-node 9200
start_stub model-endpoint 18081
start_stub quota-service 18082

[ "${1:-}" = services ] && exit 0
dotnet build Store.sln -v q -nologo
cd src/Store.Api/bin/Debug/net10.0
exec dotnet Store.Api.dll
