#!/bin/bash
# Starts the JD order stand-in (not the real head-office server) on 127.0.0.1:18088 if not already answering,
# serving orders from $JD_DATA/orders/<no>.json and photos from $JD_DATA/photos/<id>.jpg (default stubs/jd/data),
# and points the program at it: ini keys jd_api and jd_key (JdOrderApi.BaseUrl / Key in src/jd_import.cs).
D=$(cd "$(dirname "$0")" && pwd); . "$D/../serve.sh"; PORT=18088; INI="$1"; DATA="${JD_DATA:-$D/data}"; KEY=jd-local-key
mkdir -p "$DATA/orders" "$DATA/photos"
up $PORT "$D/jd.log" python3 "$D/server.py" --port $PORT --dir "$DATA" --key $KEY
ini jd_api "http://127.0.0.1:$PORT"
ini jd_key $KEY
