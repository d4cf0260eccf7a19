#!/usr/bin/env bash
# Starts the launcher on this machine: the stand-in game server first (STANDIN_ARGS go to it),
# then ZenvaRen.exe under Mono, inside xvfb-run when there is no display; arguments go to
# ZenvaRen.exe (--private). The server stops when the launcher ends.
set -eu
cd "$(dirname "$0")"
dotnet build src -nologo -v q
server=$(bash stubs/GameServer/up.sh ${STANDIN_ARGS:-})
trap 'kill $server 2>/dev/null' EXIT
if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/ZenvaRen.exe "$@"
else xvfb-run -a -s "-screen 0 1400x900x24" mono src/bin/Debug/net48/ZenvaRen.exe "$@"; fi
