#!/usr/bin/env bash
# Stand-in for a Windows install of the service and for the service control manager.
# Usage: bash stubs/start.sh DIR    Stop: kill $(cat DIR/service.lock)
# Unless DIR is laid out already, builds and lays it out as an install folder. Then starts the service
# under Mono's mono-service in the background. The service finds its folder from the path of the
# runtime binary, so a copy of that binary runs it from the single file name DIR/install\adapter\bin\mono.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dir=${1:?usage: bash stubs/start.sh DIR}
mkdir -p "$dir"
dir=$(cd "$dir" && pwd)
if [ ! -e "$dir/install\\adapter\\bin\\mono" ]; then
    out=$(dotnet build -nologo "$root/AdapterService.csproj") || { echo "$out"; exit 1; }
    mkdir -p "$dir/install/adapter/bin" "$dir/install/server/win32/ibm-java2-i386-50/jre/bin"
    cp "$root/bin/Debug/net48/AdapterService.exe" "$root/stubs/jars.txt" "$dir/install/adapter/bin/"
    cp "$root/stubs/java.exe" "$dir/install/server/win32/ibm-java2-i386-50/jre/bin/"
    # File reads take the backslashed adapter folder literally; Process.Start turns it into slashes.
    ln -s install/adapter/bin "$dir/install\\adapter\\bin"
    cp "$(readlink -f "$(command -v mono)")" "$dir/install\\adapter\\bin\\mono"
fi
service=$(grep -o '/[^ ]*mono-service\.exe' "$(command -v mono-service)" | head -n 1)
export MONO_EVENTLOG_TYPE="local:$dir/eventlog"
"$dir/install\\adapter\\bin\\mono" "$service" -l:"$dir/service.lock" \
    "$dir/install/adapter/bin/AdapterService.exe" </dev/null >/dev/null 2>&1 &
