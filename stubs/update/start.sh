#!/bin/bash
# Starts the update-server stand-in (unsigned pos.json manifest + files) on 127.0.0.1:18084 if not already
# answering, and points the program at it: ini key update_url (PosUpdate.BaseUrl, login screen 检查更新).
D=$(cd "$(dirname "$0")" && pwd); PORT=18084; INI="$1"
if ! (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  nohup python3 "$D/server.py" --port $PORT >"$D/update.log" 2>&1 &
  for i in $(seq 20); do (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.2; done
fi
if [ -n "$INI" ]; then
  touch "$INI"; [ -n "$(tail -c1 "$INI")" ] && echo >> "$INI"
  grep -q '^update_url=' "$INI" || echo "update_url=http://127.0.0.1:$PORT/update/" >> "$INI"
fi
