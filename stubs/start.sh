#!/usr/bin/env bash
# Starts the program against the device stand-in: builds the serial preload library, the program
# and the stand-in, puts the stand-in behind a pseudo-terminal at $DEVICE_PORT (default
# /dev/ttyUSB0) with socat, and runs the program with the library preloaded (under Xvfb when
# there is no display). Arguments go to the stand-in: --pump V1|V2, --build <build>, --guard2,
# --sensor-fault bottle|tube.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${DEVICE_PORT:-/dev/ttyUSB0}
gcc -shared -fPIC -O2 -o "$root/stubs/serial/libptyioctl.so" "$root/stubs/serial/ptyioctl.c" -ldl
dotnet build "$root/src/FirmwareFlasher.csproj" -c Release -nologo -v q
dotnet build "$root/stubs/device/device.csproj" -c Release -nologo -v q
socat pty,raw,echo=0,ignoreeof,link="$port" EXEC:"mono $root/stubs/device/bin/Release/net48/device.exe $*" &
trap 'kill $!' EXIT
display=()
[ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
LD_PRELOAD=$root/stubs/serial/libptyioctl.so "${display[@]}" mono "$root/src/bin/Release/net48/FirmwareFlasher.exe"
