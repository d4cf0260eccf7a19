#!/usr/bin/env bash
# Builds everything and runs the tests under Mono and Xvfb, with LocalApplicationData in a new temp
# folder; the stand-in game server runs for the tests that need it and is stopped afterwards.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/ZenvaRen.Tests -nologo -v q
server=$(bash stubs/GameServer/up.sh)
trap 'kill $server 2>/dev/null' EXIT
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
status=0
XDG_DATA_HOME=$(mktemp -d) xvfb-run -a mono --debug "$runner" tests/ZenvaRen.Tests/bin/Debug/net48/ZenvaRen.Tests.dll | tee /tmp/zenvaren-tests.log || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' /tmp/zenvaren-tests.log | while read total errors failed; do
  echo "$((total - errors - failed)) passed, $((errors + failed)) failed"
done
exit $status
