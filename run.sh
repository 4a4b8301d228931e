#!/usr/bin/env bash
#
# builds the program and the stand-in library of stubs/user32.c, then
#   bash run.sh        starts the stand-in meter device (it prints its port) and the program under Mono
#   bash run.sh test   runs the tests
# Mono runs with the stand-in library preloaded, under xvfb-run when no display is set.
#
set -e
cd "$(dirname "$0")"
# the soname lets Mono find the preloaded library when it loads "user32"
gcc -shared -fPIC -Wl,-soname,libuser32.so -o stubs/libuser32.so stubs/user32.c -ldl
preload="env LD_PRELOAD=$PWD/stubs/libuser32.so"
if [ -z "$DISPLAY" ]; then
    preload="xvfb-run -a $preload"
fi

if [ "$1" = test ]; then
    exec $preload dotnet test tests
fi

dotnet build src
python3 stubs/meterdevice.py &
device=$!
trap 'kill $device' EXIT
$preload mono src/bin/Debug/net48/cpumeter0.exe
