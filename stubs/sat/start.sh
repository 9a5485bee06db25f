#!/bin/bash
# Starts the SAT bulk-download stand-in (stubs/sat/server.py, not the real SAT) on 127.0.0.1:18087 and points
# INI at it. It holds the CFDIs the PAC stand-in stamped (.data/pac/*.xml).
ROOT=$(cd "$(dirname "$0")/../.." && pwd)
PORT=18087
U=http://127.0.0.1:$PORT
if ! (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  mkdir -p "$ROOT/.data/pac"
  nohup /usr/bin/python3 "$ROOT/stubs/sat/server.py" $PORT "$ROOT/.data/pac" >"$ROOT/.data/sat.log" 2>&1 &
fi
INI=$1
[ -n "$INI" ] || exit 0
touch "$INI"
add() { grep -q "^$1=" "$INI" || echo "$1=$2" >> "$INI"; }
add fac_sat_url_auth "$U/Autenticacion/Autenticacion.svc"
add fac_sat_url_sol "$U/SolicitaDescargaService.svc"
add fac_sat_url_ver "$U/VerificaSolicitudDescargaService.svc"
add fac_sat_url_des "$U/DescargaMasivaService.svc"
