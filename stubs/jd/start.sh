#!/bin/bash
# Starts the JD order stand-in (not the real head-office server) on 127.0.0.1:18088 if not already answering,
# serving orders from $JD_DATA/orders/<no>.json and photos from $JD_DATA/photos/<id>.jpg (default stubs/jd/data),
# and points the program at it: ini keys jd_api and jd_key (JdOrderApi.BaseUrl / Key in src/jd_import.cs).
D=$(cd "$(dirname "$0")" && pwd); PORT=18088; INI="$1"; DATA="${JD_DATA:-$D/data}"; KEY=jd-local-key
mkdir -p "$DATA/orders" "$DATA/photos"
if ! (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  nohup python3 "$D/server.py" --port $PORT --dir "$DATA" --key $KEY >"$D/jd.log" 2>&1 &
  for i in $(seq 20); do (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.2; done
fi
if [ -n "$INI" ]; then
  touch "$INI"; [ -n "$(tail -c1 "$INI")" ] && echo >> "$INI"
  grep -q '^jd_api=' "$INI" || echo "jd_api=http://127.0.0.1:$PORT" >> "$INI"
  grep -q '^jd_key=' "$INI" || echo "jd_key=$KEY" >> "$INI"
fi
