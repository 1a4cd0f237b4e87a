#!/usr/bin/env bash
# Builds, then starts the Google Workspace stand-in (example tenant), the web app under
# fastcgi-mono-server4 and nginx, all on 127.0.0.1. Ctrl-C stops them all.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Census.slnx
mkdir -p .run/tmp
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
mono stubs/GoogleWorkspaceStandIn/bin/Debug/net48/GoogleWorkspaceStandIn.exe stubs/GoogleWorkspaceStandIn/example-tenant.json 8091 &
fastcgi-mono-server4 /applications=/:"$PWD/src/ServiceCensusCore" /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD/.run" -c "$PWD/nginx.conf" -g 'daemon off;' &
echo "Census back end: http://127.0.0.1:8080/  (Ctrl-C stops it)"
wait
