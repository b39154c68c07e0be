#!/usr/bin/env bash
# Builds the BouyomiChan host stand-in and the plug-ins, lays the host's folder out in out/host
# (BouyomiChan.exe, MISAZO.dll + MISAZO.dll.config, Plugin_*.dll) and starts it under Mono, with a
# virtual display when there is none. Arguments go to BouyomiChan.exe.
set -euo pipefail
cd "$(dirname "$0")"
host=out/host
# Plug-in projects whose DLL goes into the host's folder (add one when it builds).
plugins=(build/Plugin_Clipboard/Plugin_Clipboard.csproj build/Plugin_Twitter/Plugin_Twitter.csproj)

mkdir -p "$host"
for proj in stubs/BouyomiChan/BouyomiChan.csproj "${plugins[@]}"; do
  dotnet build -nologo -v q -clp:NoSummary "$proj"
  cp "$(dirname "$proj")"/bin/Debug/net48/*.{dll,exe,config} "$host"/ 2>/dev/null || true
done

# Stand-in servers (started here, reached through http_proxy) go before the host starts.
# Plugin_Twitter talks to Twitter through http_proxy: unless one is set, the Twitter stand-in
# (stubs/TwitterServer) is started on a free loopback port, its CA trusted for Mono, and pointed at.
# Like the service, it outlives the host: the next start reuses it (its posts and the access tokens it
# issued stay); it is started anew when none runs for this checkout's out/ (e.g. after rm -rf out).
if [ -z "${http_proxy:-}" ]; then
  dotnet build -nologo -v q -clp:NoSummary stubs/TwitterServer/TwitterServer.csproj
  log=out/twitter-server.log certs=$PWD/out/certs
  if [ ! -f "$log" ] || ! pgrep -f -- "--certs $certs\$" > /dev/null; then
    pkill -f -- "--certs $certs\$" || true
    setsid mono stubs/TwitterServer/bin/Debug/net48/TwitterServer.exe --port 0 --certs "$certs" < /dev/null > "$log" 2>&1 &
    for _ in $(seq 100); do grep -q "proxy on 127.0.0.1:" "$log" && break; sleep 0.1; done
  fi
  port=$(sed -n 's/.*proxy on 127\.0\.0\.1:\([0-9]*\).*/\1/p' "$log" | head -1)
  # cert-sync twice: when the user store holds an older stand-in CA of the same name, the first pass only drops it
  for pass in 1 2; do cert-sync --quiet --user out/certs/ca.crt > /dev/null 2>&1 || true; done
  export http_proxy=http://127.0.0.1:$port
  echo "Twitter stand-in on $http_proxy (log: $log; stop it with: pkill -f -- '--certs $certs\$')"
fi

export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a); else run=(); fi
echo "starting $host/BouyomiChan.exe"
# run in the host's folder: Plugin_Twitter keeps its data (Plugin_Twitter_Data) in the working folder.
# On reboot (Pub.ExitApplication(true)) the host starts itself again and keeps the output pipe open: `cat`, and with it
# the virtual display, ends only when the last host has.
(cd "$host" && "${run[@]}" bash -c 'set -o pipefail; mono BouyomiChan.exe "$@" | cat' bash "$@")
