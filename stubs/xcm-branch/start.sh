#!/bin/bash
# Starts the branch-store stand-in (xcm_api.asp summary, old login.asp / ticket.asp pages, from its own
# tickets.csv) on 127.0.0.1:18085 if not already answering. No ini key: the program has no screen for
# branches, each is a row of table xcm_tiendas (lan or ip = 127.0.0.1:18085; username admin, password 1234
# for the old login pages), e.g. INSERT INTO xcm_tiendas (nombre, ip, lan) VALUES ('Sucursal', '', '127.0.0.1:18085').
D=$(cd "$(dirname "$0")" && pwd); . "$D/../serve.sh"; PORT=18085
up $PORT "$D/xcm-branch.log" python3 "$D/server.py" --port $PORT
