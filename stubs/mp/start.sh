#!/bin/bash
# Starts the Mercado Pago Point API stand-in on 127.0.0.1:18081 (if not already answering) and points
# the program at it: ini keys mp_url (Mp.cs base URL) and mp_dir (folder of MPPointBridge.ini/.dat).
D=$(cd "$(dirname "$0")" && pwd); . "$D/../serve.sh"; PORT=18081; INI="$1"
up $PORT "$D/mp.log" python3 "$D/server.py" --port $PORT
ini mp_url "http://127.0.0.1:$PORT"
if [ -n "$INI" ] && ! grep -q '^mp_dir=' "$INI"; then mkdir -p "$(dirname "$INI")/mp"; ini mp_dir "$(cd "$(dirname "$INI")" && pwd)/mp"; fi
