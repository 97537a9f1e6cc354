#!/usr/bin/env bash
# Builds the service, creates src/App_Data/emag.db from stubs/emag.sql when it is missing,
# and serves http://127.0.0.1:8080/ws_emag.asmx (nginx in front of fastcgi-mono-server4).
set -e
cd "$(dirname "$0")"
dotnet build stubs
dotnet build src
mkdir -p src/App_Data
[ -f src/App_Data/emag.db ] || sqlite3 src/App_Data/emag.db < stubs/emag.sql
nginx -p "$PWD" -c nginx.conf
exec fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000
