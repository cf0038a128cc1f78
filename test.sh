#!/bin/sh
# Builds both parts and runs every test: part 001 with dotnet test, part 002 with xunit's console
# runner under mono inside the stand-in Windows host (LunFormatter/stubs/host.sh; needs root).
set -e
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/Ixdalin.Vms.Backend.VrmAuthPluginService/example"
dotnet test "$root/Ixdalin.Vms.Backend.VrmAuthPluginService/tests"
dotnet build "$root/LunFormatter/tests"
"$root/LunFormatter/stubs/host.sh" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    "$root/LunFormatter/tests/bin/Debug/net48/LunFormatter.Tests.dll" -parallel none -noshadow
