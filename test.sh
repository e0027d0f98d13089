#!/usr/bin/env bash
# Builds RetroStart and its tests, then runs every test under mono (and Xvfb when no display is set)
# with HOME pointed at a fresh folder, so no test touches a real profile.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/RetroStart.Tests/RetroStart.Tests.csproj
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -path '*tools/net48/xunit.console.exe' | head -n 1)
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
run=(env HOME="$home" XDG_CONFIG_HOME="$home/.config" MONO_IOMAP=all mono "$runner"
     tests/RetroStart.Tests/bin/Debug/net48/RetroStart.Tests.dll -parallel none -noshadow "$@")
if [ -n "${DISPLAY:-}" ]; then "${run[@]}"; else xvfb-run -a "${run[@]}"; fi
