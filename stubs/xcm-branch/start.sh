#!/bin/bash
# Starts the branch-store stand-in (xcm_api.asp summary, old login.asp / ticket.asp pages, from its own
# tickets.csv) on 127.0.0.1:18085 if not already answering. No ini key: the program has no screen for
# branches, each is a row of table xcm_tiendas (lan or ip = 127.0.0.1:18085; username admin, password 1234
# for the old login pages), e.g. INSERT INTO xcm_tiendas (nombre, ip, lan) VALUES ('Sucursal', '', '127.0.0.1:18085').
D=$(cd "$(dirname "$0")" && pwd); PORT=18085
if ! (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  nohup python3 "$D/server.py" --port $PORT >"$D/xcm-branch.log" 2>&1 &
  for i in $(seq 20); do (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.2; done
fi
