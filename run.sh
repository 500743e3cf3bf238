#!/usr/bin/env bash
# Builds OnePortViewer and runs it against the device stand-ins of stubs/:
#   ./run.sh test    builds and runs all tests
#   ./run.sh start   builds and starts the program
# The stand-ins: serial devices at sub-addresses 1 (ID 12) and 2 (ID 34) on port /tmp/opv/serial,
# and a Modbus RTU device at sub-address 3 (ID 12) on port /tmp/opv/modbus.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p /tmp/opv
rm -f /tmp/opv/serial /tmp/opv/modbus
gcc -shared -fPIC -o /tmp/opv/ptyioctl.so stubs/ptyioctl.c -ldl
python3 stubs/devices.py /tmp/opv/serial 1:12 2:34 &
python3 stubs/devices.py --modbus 100 /tmp/opv/modbus 3:12 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
while [ ! -e /tmp/opv/serial ] || [ ! -e /tmp/opv/modbus ]; do sleep 0.1; done

# The program opens Config\X.txt; MONO_IOMAP lets Mono find it. The preload lets a serial port
# open on a pseudo-terminal.
export MONO_IOMAP=all LD_PRELOAD=/tmp/opv/ptyioctl.so
case "${1:-}" in
    test)
        xvfb-run -a dotnet test tests ;;
    start)
        dotnet build src
        echo "Ports: /tmp/opv/serial (ComPort, sub-addresses 1 and 2), /tmp/opv/modbus (ModBusRtu, sub-address 3)"
        cd src/bin/Debug/net48
        if [ -n "${DISPLAY:-}" ]; then mono OnePortViewer.exe; else xvfb-run -a mono OnePortViewer.exe; fi ;;
    *)
        echo "usage: $0 test|start" >&2
        exit 2 ;;
esac
