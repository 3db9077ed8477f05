#!/usr/bin/env bash
# Installs what is needed, starts the local servers, builds the three programs and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
command -v xdotool >/dev/null || need+=(xdotool)
if ((${#need[@]})); then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
bash stubs/servers/start.sh
dotnet build -v q -nologo tests/Maintenance.Tests/Maintenance.Tests.csproj
dotnet test -v q -nologo tests/VelriLia.Tests/VelriLia.Tests.csproj --logger "console;verbosity=minimal"
# The installer and the uninstaller run under Mono with a scratch HOME: their data folder and
# Mono's registry live there.
export MONO_IOMAP=all
HOME="$(mktemp -d)" xvfb-run -a mono tests/Maintenance.Tests/bin/Debug/net48/Maintenance.Tests.exe
