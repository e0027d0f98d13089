#!/bin/sh
# Stand-in for Explorer's "Pin to taskbar": writes a pinned shortcut (in the WScript.Shell
# stand-in's format) to src/bin/Debug/net48/RetroStart.exe. An existing one is left alone.
top=$(cd "$(dirname "$0")/.." && pwd)
dir="${XDG_CONFIG_HOME:-$HOME/.config}/Microsoft/Internet Explorer/Quick Launch/User Pinned/TaskBar"
mkdir -p "$dir"
[ -e "$dir/RetroStart.lnk" ] || echo "TargetPath=$top/src/bin/Debug/net48/RetroStart.exe" > "$dir/RetroStart.lnk"
