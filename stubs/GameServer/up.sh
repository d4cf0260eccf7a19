#!/usr/bin/env bash
# Builds, sets up and starts the stand-in game server in the background, waits until it answers on
# 127.0.0.1:443 and prints its process id. Arguments go to the server (--no-marker).
set -eu
cd "$(dirname "$0")"
dotnet build -nologo -v q >&2
bash setup.sh
dotnet bin/Debug/net10.0/GameServer.dll "$@" > /tmp/zenvaren-game-server.log 2>&1 &
for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
echo $!
