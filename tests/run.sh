#!/usr/bin/env bash
# Builds the client and its tests, runs them under mono inside a virtual display, and ends with
# the line "N passed, N failed". Exits non-zero on a build error or a failed test.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests -c Debug -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
out=$(mktemp)
xvfb-run -a -s "-screen 0 800x600x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/JaltaRio.Tests.dll -noshadow -parallel none "$@" 2>&1 | tee "$out"
line=$(grep -E "Total: [0-9]+" "$out" | tail -1)
rm -f "$out"
total=$(echo "$line" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$line" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$line" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
skipped=$(echo "$line" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
[ -n "$line" ] || { echo "0 passed, 1 failed"; exit 1; }
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$total" -gt 0 ]
