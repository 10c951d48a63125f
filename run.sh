#!/usr/bin/env bash
# bash run.sh test: builds and runs the tests; bash run.sh start: serves JalneTix on http://127.0.0.1:5000.
# Both install MariaDB when missing, start it, load db/schema.sql, start the NHSO stand-in (stubs/NhsoStub)
# on http://127.0.0.1:5100, and stop what they started.
set -e
cd "$(dirname "$0")"
if ! command -v mariadbd >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
started=
if ! mariadb -e "SELECT 1" >/dev/null 2>&1; then
    service mariadb start
    started=1
fi
mariadb -e "CREATE USER IF NOT EXISTS 'jalnetix'@'localhost' IDENTIFIED BY 'jalnetix'; GRANT ALL ON *.* TO 'jalnetix'@'localhost';"
mariadb < db/schema.sql
dotnet build -v q stubs/NhsoStub >/dev/null
dotnet stubs/NhsoStub/bin/Debug/net10.0/NhsoStub.dll --contentRoot "$PWD/stubs/NhsoStub" &
stub=$!
trap 'kill $stub; [ -z "$started" ] || service mariadb stop' EXIT
for i in $(seq 30); do curl -s http://127.0.0.1:5100/ >/dev/null && break; sleep 1; done
if [ "$1" = start ]; then
    dotnet run --project src --urls http://127.0.0.1:5000
else
    dotnet test tests/JalneTix.Tests
fi
