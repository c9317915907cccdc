#!/usr/bin/env bash
# Builds ZallaLor.exe and starts it under Mono: on the current DISPLAY, or under xvfb-run where
# there is none. Extra arguments go to ZallaLor.exe (for example --smoke-ui).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/ZallaLor.csproj -nologo -v q
app=src/bin/Debug/net48
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$app/ZallaLor.exe" "$@"
else
    exec xvfb-run -a mono "$app/ZallaLor.exe" "$@"
fi
