#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, then runs the tests with Mono under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/RetroKelvinPro.Tests -c Release -nologo -v q -clp:ErrorsOnly
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
log=$(mktemp)
status=0
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/RetroKelvinPro.Tests/bin/Release/net48/RetroKelvinPro.Tests.dll -noshadow 2>&1 | tee "$log" || status=$?
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$log" | tail -1)
total=$(echo "$summary" | sed 's/Total: \([0-9]*\).*/\1/'); failed=$(echo "$summary" | sed 's/.*Failed: \([0-9]*\)/\1/')
[ -n "$summary" ] && echo "$((total - failed)) passed, $failed failed"
rm -f "$log"
exit $status
