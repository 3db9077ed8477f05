#!/usr/bin/env bash
# Starts one program: ./start.sh velrilia | installer | uninstaller [ARGS...]
# VelriLia runs in the Windows host stand-in: VELRILIA_DATA names its data folder (default
# ./velrilia-data), VELRILIA_SCRIPT a file of commands (else commands come from the terminal).
# The installer and uninstaller open their window on a virtual display when DISPLAY is not set.
set -euo pipefail
cd "$(dirname "$0")"
program="${1:-}"; shift || true
case "$program" in
  velrilia)
    [ "$(id -u)" = 0 ] && bash stubs/servers/start.sh >/dev/null
    dotnet build -v q -nologo stubs/WindowsHost/WindowsHost.csproj >/dev/null
    exec dotnet stubs/WindowsHost/bin/Debug/net10.0/WindowsHost.dll "$@" ;;
  installer)   project=003_Maintenance/Maintenance.csproj;        exe=003_Maintenance/bin/Debug/net48/VelriLiaSetup.exe ;;
  uninstaller) project=002_VelriLiaMaintenance/Uninstall.csproj; exe=002_VelriLiaMaintenance/bin/Debug/net48/Uninstall.exe ;;
  *) echo "usage: ./start.sh velrilia|installer|uninstaller [ARGS...]" >&2; exit 2 ;;
esac
dotnet build -v q -nologo "$project" >/dev/null
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; else exec xvfb-run -a mono "$exe" "$@"; fi
