#!/usr/bin/env bash
# Builds the client, its tests and the trading server's stand-in, starts the stand-in on
# 127.0.0.1, runs the tests under Xvfb and Mono against it, then stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
export RENSAVIO_SERVER_URL="${RENSAVIO_SERVER_URL:-http://127.0.0.1:5080}"
dotnet build src/RensaVio.csproj -c Release -nologo -v q -clp:ErrorsOnly
dotnet build tests/RensaVio.Tests -c Release -nologo -v q -clp:ErrorsOnly
dotnet build stubs/TradingServer -c Release -nologo -v q -clp:ErrorsOnly
dotnet stubs/TradingServer/bin/Release/net10.0/TradingServer.dll --urls "$RENSAVIO_SERVER_URL" > /tmp/rensavio-stand-in.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 120); do curl -s -o /dev/null "$RENSAVIO_SERVER_URL/api/dashboard-stats" && break; sleep 0.5; done
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
status=0
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/RensaVio.Tests/bin/Release/net48/RensaVio.Tests.dll -noshadow "$@" | tee /tmp/rensavio-tests.log || status=$?
grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' /tmp/rensavio-tests.log | tail -1 \
    | awk -F'[:,] *' '{ printf "%d passed, %d failed\n", $2 - $4 - $6, $6 + $4 }'
exit $status
