#!/bin/bash
# Starts the SAT bulk-download stand-in (stubs/sat/server.py, not the real SAT) on 127.0.0.1:18087 and points
# INI at it. It holds the CFDIs the PAC stand-in stamped (.data/pac/*.xml).
ROOT=$(cd "$(dirname "$0")/../.." && pwd); . "$ROOT/stubs/serve.sh"; PORT=18087; INI="$1"
U=http://127.0.0.1:$PORT
mkdir -p "$ROOT/.data/pac"
up $PORT "$ROOT/.data/sat.log" /usr/bin/python3 "$ROOT/stubs/sat/server.py" $PORT "$ROOT/.data/pac"
ini fac_sat_url_auth "$U/Autenticacion/Autenticacion.svc"
ini fac_sat_url_sol "$U/SolicitaDescargaService.svc"
ini fac_sat_url_ver "$U/VerificaSolicitudDescargaService.svc"
ini fac_sat_url_des "$U/DescargaMasivaService.svc"
