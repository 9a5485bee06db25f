#!/usr/bin/env python3
"""Stand-in for another branch's POS server (NOT a real branch): answers the price/stock lookup
PriceQueryForm sends, GET /api/xcm?m=lookup&code=<barcode or ArticuloID>&key=<branch_key>, from its own
small product table (products.csv beside this file). Reply: OK|ArticuloID|CodigoBarra|Nombre|
PrecioDetalle|PrecioMayor|Unidad|Stock, or NOT_FOUND / ERR|bad key.
Usage: server.py [--port 18082] [--key BRANCH_KEY_PLACEHOLDER (the program's default branch_key)]"""
import argparse, csv, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=18082)
ap.add_argument("--key", default="BRANCH_KEY_PLACEHOLDER")
ap.add_argument("--products", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "products.csv"))
A = ap.parse_args()


class H(BaseHTTPRequestHandler):
    def do_GET(self):
        u = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        if u.path != "/api/xcm" or q.get("m") != "lookup":
            body, code = "ERR|unknown call", 404
        elif q.get("key") != A.key:
            body, code = "ERR|bad key", 403
        else:
            code, body, want = 200, "NOT_FOUND", q.get("code", "").strip()
            with open(A.products, newline="", encoding="utf-8") as f:
                for r in csv.DictReader(f):
                    if want and want in (r["CodigoBarra"], r["ArticuloID"]):
                        body = "|".join(["OK", r["ArticuloID"], r["CodigoBarra"], r["Nombre"], r["PrecioDetalle"], r["PrecioMayor"], r["Unidad"], r["Stock"]])
                        break
        b = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def log_message(self, fmt, *a):
        print("%s %s" % (self.command, self.path), flush=True)


ThreadingHTTPServer(("127.0.0.1", A.port), H).serve_forever()
