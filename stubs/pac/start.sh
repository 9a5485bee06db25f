#!/bin/bash
# Starts the PAC stand-in (stubs/pac/server.py, not the real service) on 127.0.0.1:18086 and points INI at it.
# Account pos / pos1234; stamped CFDIs kept in .data/pac (the SAT stand-in serves them too).
ROOT=$(cd "$(dirname "$0")/../.." && pwd)
PORT=18086
if ! (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  mkdir -p "$ROOT/.data"
  nohup /usr/bin/python3 "$ROOT/stubs/pac/server.py" $PORT "$ROOT/.data/pac" pos pos1234 >"$ROOT/.data/pac.log" 2>&1 &
fi
INI=$1
[ -n "$INI" ] || exit 0
touch "$INI"
add() { grep -q "^$1=" "$INI" || echo "$1=$2" >> "$INI"; }
add fac_url "http://127.0.0.1:$PORT"
add fac_usuario pos
add fac_password pos1234
add fac_rfc_api "http://127.0.0.1:$PORT/rfc/{rfc}"
