#!/usr/bin/env bash
# Builds the stand-ins and places them beside ZallaLor.exe in the folder given (default: the
# program's build output): observer/elvaro-layer1.exe, libcrypt32.so and libkernel32.so, and the
# relay stand-in in relay/.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$(realpath -m "${1:-$here/../src/bin/Debug/net48}")"
mkdir -p "$out/observer" "$out/relay"
dotnet build "$here/observer/observer.csproj" -nologo -v q -o "$out/observer" >/dev/null
if [ -f "$here/relay/relay.csproj" ]; then
    dotnet build "$here/relay/relay.csproj" -nologo -v q -o "$out/relay" >/dev/null
fi
gcc -shared -fPIC -O2 -o "$out/libcrypt32.so" "$here/dpapi/dpapi.c"
cp "$out/libcrypt32.so" "$out/libkernel32.so"
