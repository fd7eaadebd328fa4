#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, then runs every test under Xvfb with the serial
# preload library (stubs/serial) and prints "N passed, N failed".
set -uo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
gcc -shared -fPIC -O2 -o "$root/stubs/serial/libptyioctl.so" "$root/stubs/serial/ptyioctl.c" -ldl || exit 1
dotnet build "$root/tests/FirmwareFlasher.Tests" -c Release -nologo -v q || exit 1
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
output=$(mktemp)
LD_PRELOAD=$root/stubs/serial/libptyioctl.so xvfb-run -a mono "$runner" "$root/tests/FirmwareFlasher.Tests/bin/Release/net48/FirmwareFlasher.Tests.dll" 2>&1 | tee "$output"
status=${PIPESTATUS[0]}
summary=$(grep -E 'Total: [0-9]+' "$output" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<< "$summary")
failed=$(( $(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<< "$summary") + $(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<< "$summary") ))
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<< "$summary")
rm -f "$output"
[ -n "$summary" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - failed - skipped)) passed, $failed failed"
exit "$status"
