#!/bin/bash
# Starts the Mercado Pago Point API stand-in on 127.0.0.1:18081 (if not already answering) and points
# the program at it: ini keys mp_url (Mp.cs base URL) and mp_dir (folder of MPPointBridge.ini/.dat).
D=$(cd "$(dirname "$0")" && pwd); PORT=18081; INI="$1"
if ! curl -s -o /dev/null "http://127.0.0.1:$PORT/"; then
  nohup python3 "$D/server.py" --port $PORT >"$D/mp.log" 2>&1 &
  for i in $(seq 20); do curl -s -o /dev/null "http://127.0.0.1:$PORT/" && break; sleep 0.2; done
fi
if [ -n "$INI" ]; then
  touch "$INI"; [ -n "$(tail -c1 "$INI")" ] && echo >> "$INI"
  grep -q '^mp_url=' "$INI" || echo "mp_url=http://127.0.0.1:$PORT" >> "$INI"
  grep -q '^mp_dir=' "$INI" || { mkdir -p "$(dirname "$INI")/mp"; echo "mp_dir=$(cd "$(dirname "$INI")" && pwd)/mp" >> "$INI"; }
fi
