#!/bin/bash
# Starts the other-branch lookup stand-in on 127.0.0.1:18082 (if not already answering).
# The program reaches it through a hiperpos_branch row (AdvAdminForm, 分店设置) with
# Url=http://127.0.0.1:18082; the stand-in takes the program's default branch_key, so no ini key is needed.
D=$(cd "$(dirname "$0")" && pwd); . "$D/../serve.sh"; PORT=18082
up $PORT "$D/branch-lookup.log" python3 "$D/server.py" --port $PORT
