#!/usr/bin/env bash
# Builds the library and runs all its tests under Mono on a virtual display. Starts PostgreSQL and
# the SQL Server stand-in first (stubs/start.sh) and stops the stand-in afterwards if it started it.
set -e
cd "$(dirname "$0")"
source stubs/start.sh
trap '[ -z "$STANDIN_PID" ] || kill "$STANDIN_PID"' EXIT
xvfb-run -a dotnet test tests
