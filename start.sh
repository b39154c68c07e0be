#!/usr/bin/env bash
# Builds the BouyomiChan host stand-in and the plug-ins, lays the host's folder out in out/host
# (BouyomiChan.exe, MISAZO.dll + MISAZO.dll.config, Plugin_*.dll) and starts it under Mono, with a
# virtual display when there is none. Arguments go to BouyomiChan.exe.
set -euo pipefail
cd "$(dirname "$0")"
host=out/host
# Plug-in projects whose DLL goes into the host's folder (add one when it builds).
plugins=(build/Plugin_Clipboard/Plugin_Clipboard.csproj)

mkdir -p "$host"
for proj in stubs/BouyomiChan/BouyomiChan.csproj "${plugins[@]}"; do
  dotnet build -nologo -v q -clp:NoSummary "$proj"
  cp "$(dirname "$proj")"/bin/Debug/net48/*.{dll,exe,config} "$host"/ 2>/dev/null || true
done

# Stand-in servers (started here, reached through http_proxy) go before the host starts.
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a); else run=(); fi
echo "starting $host/BouyomiChan.exe"
exec "${run[@]}" mono "$host/BouyomiChan.exe" "$@"
