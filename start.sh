#!/usr/bin/env bash
# Starts the device stand-in, runs the example host on standard input, then stops the device.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ObleRia.slnx -v q -nologo > /dev/null || dotnet build ObleRia.slnx -v q -nologo
dotnet stubs/Device/bin/Debug/net10.0/Device.dll &
trap 'sleep 1; kill $!' EXIT
sleep 1
dotnet example/bin/Debug/net10.0/Example.dll "$@"
