#!/usr/bin/env bash
# Runs the library example: starts the niconico stand-in (stubs/NicoServer) on a free loopback port,
# trusts its CA for Mono (cert-sync --user), and runs NicoExample.exe through it with http_proxy.
set -euo pipefail
cd "$(dirname "$0")/../.."
dotnet build -nologo -v q stubs/NicoServer/NicoServer.csproj >/dev/null
dotnet build -nologo -v q examples/NicoExample/NicoExample.csproj >/dev/null
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
work=$(mktemp -d)
mono stubs/NicoServer/bin/Debug/net48/NicoServer.exe --port "$port" </dev/null >"$work/server.log" 2>&1 &
pid=$!
trap 'kill $pid 2>/dev/null; rm -rf "$work"' EXIT
for i in $(seq 100); do grep -qs "proxy on" "$work/server.log" && break; sleep 0.2; done
# The CA is made once in certs/ beside the stand-in and kept. cert-sync is run twice: when the user store
# holds an older stand-in CA of the same name, the first pass only drops it and the second adds the new one.
for pass in 1 2; do cert-sync --quiet --user stubs/NicoServer/bin/Debug/net48/certs/ca.crt >/dev/null; done
http_proxy="http://127.0.0.1:$port" mono examples/NicoExample/bin/Debug/net48/NicoExample.exe "$@"
