#!/bin/bash
# Starts the licence activation stand-in (always refuses) on 127.0.0.1:18083 if not already answering,
# and points the program at it: ini key activ_url (PosLicense.ActivUrl, LicenseForm 远程注册).
D=$(cd "$(dirname "$0")" && pwd); . "$D/../serve.sh"; PORT=18083; INI="$1"
up $PORT "$D/licence.log" python3 "$D/server.py" --port $PORT
ini activ_url "http://127.0.0.1:$PORT/ract.asp"
