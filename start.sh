#!/usr/bin/env bash
# Starts the licence front end against the licence service stand-in of stubs/LicenseService,
# with stubs/ on the PATH, under Xvfb when there is no display; stops the stand-in at the end.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build LicenseFrontEnd.slnx -nologo -v q >/dev/null
port=5080
while (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do port=$((port + 1)); done
dotnet stubs/LicenseService/bin/Debug/net10.0/LicenseService.dll "$port" >/dev/null &
service=$!
trap 'kill $service' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
export LICENSE_SERVICE_ADDRESS="http://127.0.0.1:$port" PATH="$PWD/stubs:$PATH"
if [ -n "${DISPLAY:-}" ]; then
  mono src/bin/Debug/net48/LicenseFrontEnd.exe
else
  xvfb-run -a mono src/bin/Debug/net48/LicenseFrontEnd.exe
fi
