#!/usr/bin/env bash
# Starts PostgreSQL and the SQL Server stand-in if they are not running, makes the example's table
# (product.sql) and shows the example's form under Mono on the current display.
set -e
cd "$(dirname "$0")"
source ../stubs/start.sh
PGPASSWORD=quadadex psql -q -h 127.0.0.1 -U quadadex -d quadadex -f product.sql
dotnet build -v q -nologo -o bin/run > /dev/null
mono bin/run/Example.exe
