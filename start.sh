#!/usr/bin/env bash
# Starts RefMan the way AutoCAD does, on the host stand-in under Mono (see README):
#   bash start.sh [command ...] [-- RefMan]
# Builds if needed, starts the services stand-in on 127.0.0.1 and points the licence and report
# setting at it. With no arguments it runs the refman command.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build RefMan.sln -nologo -v q -clp:"NoSummary;ErrorsOnly"
export MONO_IOMAP=all
port=${BRIMETO_SERVICES_PORT:-8765}
reports=$(mktemp -d)
mono stubs/Services/bin/Debug/net48/BrimetoServices.exe "$port" "$reports" &
services=$!
trap 'kill $services 2>/dev/null || true' EXIT
export BRIMETO_SERVICES_URL="http://127.0.0.1:$port/"
sleep 1
[ $# -gt 0 ] || set -- refman
mono stubs/AutoCAD/Host/bin/Debug/net48/AcadHost.exe src/bin/Debug/net48/RefMan.dll "$@"
