#!/bin/bash
# Builds every project of the solution and runs all the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build SystemUpdate.sln -c Release

packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')"
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log="$(mktemp)"
status=0
MONO_IOMAP=all timeout 900 xvfb-run -a mono "$runner" tests/bin/Release/net48/SystemUpdate.Tests.dll 2>&1 | tee "$log" || status=$?
# The closing line in the plain form: N passed, N failed.
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tail -1 \
    | awk -F'[:,] *' '{ print "tests: " ($2 - $4 - $6 - $8) " passed, " ($4 + $6) " failed, " $8 " skipped" }'
rm -f "$log"
exit $status
