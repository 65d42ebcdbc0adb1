#!/usr/bin/env bash
# ./example.sh text|binary: runs the example against the device stand-in over a fresh pair of
# pseudo-terminals, with the serial-line shim preloaded, then cleans up.
set -e
cd "$(dirname "$0")"
mode=${1:-text}
case "$mode" in
    text) name="Cyvotro USB" ;;
    binary) name="Cyvotro_Lite_FREQ" ;;
    *) echo "usage: $0 text|binary" >&2; exit 2 ;;
esac

gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
dotnet build -v q -nologo example > /dev/null
dotnet build -v q -nologo stubs/DeviceStandIn > /dev/null
export LD_PRELOAD="$PWD/stubs/ptyserial.so"

line=$(mktemp -d)
trap 'kill $(jobs -p) 2> /dev/null; rm -rf "$line"' EXIT
socat pty,raw,echo=0,link="$line/device" pty,raw,echo=0,link="$line/standin" &
while [ ! -e "$line/device" ] || [ ! -e "$line/standin" ]; do sleep 0.1; done

mono stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe "$mode" "$line/standin" > "$line/log" &
until [ -s "$line/log" ]; do kill -0 $! && sleep 0.1; done
mono example/bin/Debug/net48/Example.exe "$line/device" "$name"
