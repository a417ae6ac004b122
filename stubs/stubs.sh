#!/usr/bin/env bash
# Starts and stops the stand-ins of stubs/: SQL Server (stubs/SqlServer, on 127.0.0.1:1433, over a
# fresh SQLite file made from src/AppuntamentiSync/Database/Schema.sql) and the mail server
# (stubs/MailServer, on 127.0.0.1:8085).
#   bash stubs/stubs.sh start [EXTRA.sql]   build, start both in the background, wait until they answer;
#                                           EXTRA.sql is applied to the new database after the schema
#   bash stubs/stubs.sh stop
#   bash stubs/stubs.sh run CMD ...         start, run CMD, stop; exits with CMD's code
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
state="$here/.run"

stop() {
  for name in sqlserver mailserver; do
    if [ -f "$state/$name.pid" ]; then
      kill "$(cat "$state/$name.pid")" 2>/dev/null || true
      rm -f "$state/$name.pid"
    fi
  done
}

wait_port() {
  for _ in $(seq 1 120); do
    (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.5
  done
  echo "stand-in on port $1 did not answer; see $state/$2.log" >&2
  return 1
}

start() {
  stop
  mkdir -p "$state"
  rm -f "$state/database.sqlite"
  dotnet build -nologo -v q "$here/SqlServer/SqlServer.csproj" >/dev/null
  dotnet build -nologo -v q "$here/MailServer/MailServer.csproj" >/dev/null
  local extra=()
  [ $# -gt 0 ] && extra=(--extra "$(cd "$(dirname "$1")" && pwd)/$(basename "$1")")
  nohup dotnet "$here/SqlServer/bin/Debug/net10.0/SqlServer.dll" --db "$state/database.sqlite" \
    --schema "$root/src/AppuntamentiSync/Database/Schema.sql" "${extra[@]}" > "$state/sqlserver.log" 2>&1 &
  echo $! > "$state/sqlserver.pid"
  nohup dotnet "$here/MailServer/bin/Debug/net10.0/MailServer.dll" > "$state/mailserver.log" 2>&1 &
  echo $! > "$state/mailserver.pid"
  wait_port 1433 sqlserver
  wait_port 8085 mailserver
}

case "${1:-}" in
  start) shift; start "$@" ;;
  stop) stop ;;
  run)
    shift
    start
    set +e
    "$@"
    code=$?
    stop
    exit $code ;;
  *) echo "usage: bash stubs/stubs.sh start [EXTRA.sql] | stop | run CMD ..." >&2; exit 2 ;;
esac
