#!/usr/bin/env bash
# Builds, then starts the Google Workspace stand-in (example tenant), the web app under
# fastcgi-mono-server4 and nginx, all on 127.0.0.1. Ctrl-C stops them all.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Census.slnx
mkdir -p .run/tmp
mono stubs/GoogleWorkspaceStandIn/bin/Debug/net48/GoogleWorkspaceStandIn.exe stubs/GoogleWorkspaceStandIn/example-tenant.json 8091 &
pids=$!
fastcgi-mono-server4 /applications=/:"$PWD/src/ServiceCensusCore" /socket=tcp:127.0.0.1:9000 &
pids="$pids $!"
nginx -p "$PWD/.run" -c "$PWD/nginx.conf" -g 'daemon off;' &
pids="$pids $!"
trap 'kill $pids 2>/dev/null' INT TERM EXIT
echo "Census back end: http://127.0.0.1:8080/  (Ctrl-C stops it)"
wait
