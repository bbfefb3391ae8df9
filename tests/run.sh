#!/bin/sh
# Builds the program and its tests, runs the tests under Mono on a virtual X display and ends
# with a line "N passed, N failed".
set -e
cd "$(dirname "$0")"
dotnet build -v q -nologo . >/tmp/galrivio-test-build.log 2>&1 || { tail -40 /tmp/galrivio-test-build.log; echo "0 passed, 1 failed"; exit 1; }
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
set +e
xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" bin/Debug/net48/Galrivio.Tests.dll -noshadow -parallel none | tee /tmp/galrivio-test.log
total=$(sed -n 's/.*Total: \([0-9]*\).*/\1/p' /tmp/galrivio-test.log | tail -1)
failed=$(sed -n 's/.*Failed: \([0-9]*\).*/\1/p' /tmp/galrivio-test.log | tail -1)
errors=$(sed -n 's/.*Errors: \([0-9]*\).*/\1/p' /tmp/galrivio-test.log | tail -1)
passed=$((${total:-0} - ${failed:-0}))
failed=$((${failed:-0} + ${errors:-0}))
[ "${total:-0}" -gt 0 ] || failed=$((failed + 1))
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
