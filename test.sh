#!/usr/bin/env bash
# ./test.sh: installs what is missing, starts the servers, builds and runs the tests under Mono.
set -eu
cd "$(dirname "$0")"
./stubs/servers.sh
dotnet build tests/tests.csproj -nologo -v q
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/tests.dll
