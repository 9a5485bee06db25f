#!/bin/bash
# Starts the other-branch lookup stand-in on 127.0.0.1:18082 (if not already answering).
# The program reaches it through a hiperpos_branch row (AdvAdminForm, 分店设置) with
# Url=http://127.0.0.1:18082; the stand-in takes the program's default branch_key, so no ini key is needed.
D=$(cd "$(dirname "$0")" && pwd); PORT=18082
if ! curl -s -o /dev/null "http://127.0.0.1:$PORT/"; then
  nohup python3 "$D/server.py" --port $PORT >"$D/branch-lookup.log" 2>&1 &
  for i in $(seq 20); do curl -s -o /dev/null "http://127.0.0.1:$PORT/" && break; sleep 0.2; done
fi
