#!/usr/bin/env bash
# Builds ZallaLor.exe, places the stand-ins beside it (stubs/place.sh), starts the relay
# stand-in on 127.0.0.1:$RELAY_PORT (default 8741) with testnet-config.json pointing at it, and
# runs ZallaLor.exe under Mono: on the current DISPLAY, or under xvfb-run where there is none.
# Extra arguments go to ZallaLor.exe (for example --smoke-ui).
set -euo pipefail
cd "$(dirname "$0")"
app=src/bin/Debug/net48
port="${RELAY_PORT:-8741}"
dotnet build src/ZallaLor.csproj -nologo -v q -clp:ErrorsOnly
bash stubs/place.sh "$app"
printf '{"relayUrl":"http://127.0.0.1:%s"}\n' "$port" > "$app/testnet-config.json"
export MONO_IOMAP=all
mono "$app/relay/elvaro-relay.exe" "$port" &
relay=$!
trap 'kill $relay 2>/dev/null || true' EXIT
if [ -n "${DISPLAY:-}" ]; then
    mono "$app/ZallaLor.exe" "$@"
else
    xvfb-run -a mono "$app/ZallaLor.exe" "$@"
fi
