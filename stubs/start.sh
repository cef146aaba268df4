#!/usr/bin/env bash
# Starts what SqlHelper needs on this machine, each only when it is not running yet: PostgreSQL's
# cluster, the role and database that tests/App.config and example/App.config name, and the SQL
# Server stand-in (stubs/SqlServer) on 127.0.0.1:1433. Sourced by test.sh and example/run.sh; a
# stand-in that it started is stopped when the sourcing script exits.
set -e
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
[ -n "$(pg_lsclusters -h)" ] || pg_createcluster 15 main
read -r version cluster _ status _ <<< "$(pg_lsclusters -h | head -1)"
[ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
(cd / && runuser -u postgres -- psql -q -v ON_ERROR_STOP=1) <<'SQL'
SELECT 'CREATE ROLE quadadex LOGIN PASSWORD ''quadadex''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'quadadex') \gexec
SELECT 'CREATE DATABASE quadadex OWNER quadadex' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'quadadex') \gexec
SQL
if ! (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null; then
  dotnet build -v q -nologo "$root/stubs/SqlServer" -o "$root/stubs/SqlServer/bin/run" > /dev/null
  dotnet "$root/stubs/SqlServer/bin/run/SqlServer.dll" &
  STANDIN_PID=$!
  trap 'kill "$STANDIN_PID"' EXIT
  for _ in $(seq 100); do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
fi
