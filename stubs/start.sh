#!/bin/sh
# Starts RetroStart here: mono with the stand-ins in stubs/, on the current display or under Xvfb.
# Usage: stubs/start.sh [-config]
top=$(cd "$(dirname "$0")/.." && pwd)
exe="$top/src/bin/Debug/net48/RetroStart.exe"
[ -f "$exe" ] || dotnet build "$top/src/RetroStart.csproj" || exit 1
export MONO_IOMAP=all PATH="$top/stubs:$PATH"
if [ -n "$DISPLAY" ]; then exec mono "$exe" "$@"; fi
exec xvfb-run -a mono "$exe" "$@"
