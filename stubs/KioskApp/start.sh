#!/bin/sh
# Stand-in for the kiosk application's start script (Kiosk:ExecutablePath): runs the built
# stubs/KioskApp in place of this shell (exec), so the PID it writes is the one the watchdog
# started, and appends its output to the kiosk's log folder. It may be linked to from
# /opt/galdelin.kiosk/app/start.sh (the default Kiosk:ExecutablePath); KIOSK_APP_DLL overrides
# where the built stand-in is.
dir=$(dirname "$(readlink -f "$0")")
dll="${KIOSK_APP_DLL:-$dir/bin/Debug/net10.0/KioskApp.dll}"
mkdir -p /opt/galdelin.kiosk/logs
exec dotnet "$dll" "$@" >> /opt/galdelin.kiosk/logs/kiosk-stub.log 2>&1
