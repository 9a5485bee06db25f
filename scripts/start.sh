#!/bin/bash
# Builds and starts the program: MariaDB, CUPS printer and the stand-ins in stubs/, then
# `mono FenlaLor.exe` under the display ($DISPLAY, else a new Xvfb). Extra args go to the exe.
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
cd "$ROOT"
bash scripts/install.sh
dotnet build src -nologo -v q
BIN=$ROOT/src/bin/Debug/net48
bash scripts/services.sh "$BIN/FenlaLor.exe"
for s in stubs/*/start.sh; do [ -f "$s" ] && bash "$s" "$BIN/WukongPOS.ini"; done
cd "$BIN"
export MONO_IOMAP=all MONO_CONFIG=$ROOT/.data/mono.config
if [ -n "$DISPLAY" ]; then exec mono FenlaLor.exe "$@"; fi
exec xvfb-run -a -s "-screen 0 1600x900x24" mono FenlaLor.exe "$@"
