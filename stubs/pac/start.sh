#!/bin/bash
# Starts the PAC stand-in (stubs/pac/server.py, not the real service) on 127.0.0.1:18086 and points INI at it.
# Account pos / pos1234; stamped CFDIs kept in .data/pac (the SAT stand-in serves them too).
ROOT=$(cd "$(dirname "$0")/../.." && pwd); . "$ROOT/stubs/serve.sh"; PORT=18086; INI="$1"
mkdir -p "$ROOT/.data"
up $PORT "$ROOT/.data/pac.log" /usr/bin/python3 "$ROOT/stubs/pac/server.py" $PORT "$ROOT/.data/pac" pos pos1234
ini fac_url "http://127.0.0.1:$PORT"
ini fac_usuario pos
ini fac_password pos1234
ini fac_rfc_api "http://127.0.0.1:$PORT/rfc/{rfc}"
