#!/bin/bash
# Starts the licence activation stand-in (always refuses) on 127.0.0.1:18083 if not already answering,
# and points the program at it: ini key activ_url (PosLicense.ActivUrl, LicenseForm 远程注册).
D=$(cd "$(dirname "$0")" && pwd); PORT=18083; INI="$1"
if ! (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  nohup python3 "$D/server.py" --port $PORT >"$D/licence.log" 2>&1 &
  for i in $(seq 20); do (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.2; done
fi
if [ -n "$INI" ]; then
  touch "$INI"; [ -n "$(tail -c1 "$INI")" ] && echo >> "$INI"
  grep -q '^activ_url=' "$INI" || echo "activ_url=http://127.0.0.1:$PORT/ract.asp" >> "$INI"
fi
