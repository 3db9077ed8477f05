#!/usr/bin/env bash
# Starts one program: ./start.sh installer | uninstaller [ARGS...]
# Without a display (no DISPLAY set) the window opens on a virtual one (Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
program="${1:-}"; shift || true
case "$program" in
  installer)   project=003_Maintenance/Maintenance.csproj;           exe=003_Maintenance/bin/Debug/net48/VelriLiaSetup.exe ;;
  uninstaller) project=002_VelriLiaMaintenance/Uninstall.csproj;    exe=002_VelriLiaMaintenance/bin/Debug/net48/Uninstall.exe ;;
  *) echo "usage: ./start.sh installer|uninstaller [ARGS...]" >&2; exit 2 ;;
esac
dotnet build -v q -nologo "$project" >/dev/null
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; else exec xvfb-run -a mono "$exe" "$@"; fi
