#!/usr/bin/env bash
# Builds the scale's stand-in library (stubs/scale), then builds src and the tests and runs
# them all with the library preloaded. Needs the .NET SDK, mono-devel, gcc and socat.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/scale/bin
gcc -shared -fPIC -o stubs/scale/bin/libptymodem.so stubs/scale/ptymodem.c -ldl
# The program's saved session, cache and queue go to a scratch folder, not the user's.
export XDG_CONFIG_HOME="$(mktemp -d)"
dotnet build src/SerialPortWPF.csproj
LD_PRELOAD="$PWD/stubs/scale/bin/libptymodem.so" dotnet test tests/SerialPortWPF.Tests
