#!/bin/bash
# Starts the update-server stand-in (unsigned pos.json manifest + files) on 127.0.0.1:18084 if not already
# answering, and points the program at it: ini key update_url (PosUpdate.BaseUrl, login screen 检查更新).
D=$(cd "$(dirname "$0")" && pwd); . "$D/../serve.sh"; PORT=18084; INI="$1"
up $PORT "$D/update.log" python3 "$D/server.py" --port $PORT
ini update_url "http://127.0.0.1:$PORT/update/"
