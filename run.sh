#!/usr/bin/env bash
# ./run.sh VERB ...: installs what is missing, starts the servers, builds and starts the example.
set -eu
dir="$(cd "$(dirname "$0")" && pwd)"
"$dir/stubs/servers.sh" >&2
dotnet build "$dir/example/example.csproj" -nologo -v q > /tmp/norroZo/build.log 2>&1 || { cat /tmp/norroZo/build.log >&2; exit 1; }
exec mono "$dir/example/bin/Debug/net48/example.exe" "$@"
