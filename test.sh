#!/usr/bin/env bash
# Builds everything and runs all tests (under Mono, with a virtual display when there is none).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a); else run=(); fi
"${run[@]}" dotnet test tests/Tests.csproj "$@"
