#!/usr/bin/env bash
# Builds the whole solution and runs every test: the net10.0 tests through dotnet test, the net48
# ones through xunit's console runner under Mono (their windows on a virtual X display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Watchdog.slnx
dotnet test Watchdog.slnx --no-build
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/Watchdog.Service.Tests/bin/Debug/net48/Watchdog.Service.Tests.dll \
    tests/Watchdog.Tray.Tests/bin/Debug/net48/Watchdog.Tray.Tests.dll
TMPDIR=$(mktemp -d) MONO_IOMAP=all xvfb-run -a mono "$runner" tests/Watchdog.Heartbeat.Tests/bin/Debug/net48/Watchdog.Heartbeat.Tests.dll
