#!/usr/bin/env bash
# Builds RetroKelvin PRO if needed and starts it with Mono: the window, or the command-line mode
# given as arguments. Without a display it runs under Xvfb.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$here/src" -c Release -nologo -v q -clp:ErrorsOnly >&2
exe="$here/src/bin/Release/net48/RetroKelvinPro.exe"
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; fi
exec xvfb-run -a -s "-screen 0 1280x1024x24" mono "$exe" "$@"
