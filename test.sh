#!/usr/bin/env bash
# Builds the library and runs all its tests under Mono on a virtual display. Starts PostgreSQL and
# the SQL Server stand-in first (stubs/start.sh), which stops the stand-in again if it started it.
set -e
cd "$(dirname "$0")"
source stubs/start.sh
xvfb-run -a dotnet test tests
