#!/usr/bin/env python3
# Stand-in for the licence activation server (LicenseForm's 远程注册, ini activ_url), NOT the real one.
# GET <path>?sn=<machine code>: the stand-in holds no signing key and never opens a machine, so every
# request is refused with "REVOKE" (LicenseForm shows 本机授权已被撤销); a request without sn gets "ERR".
# Each request is logged (time, sn, answer) to stdout.
import argparse, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

class H(BaseHTTPRequestHandler):
    def do_GET(self):
        sn = parse_qs(urlparse(self.path).query).get("sn", [""])[0].strip()
        ans = "REVOKE" if sn else "ERR|falta sn"
        print(time.strftime("%H:%M:%S"), "sn=" + sn, "->", ans, flush=True)
        b = ans.encode()
        self.send_response(200); self.send_header("Content-Type", "text/plain"); self.send_header("Content-Length", str(len(b)))
        self.end_headers(); self.wfile.write(b)
    def log_message(self, *a): pass

ap = argparse.ArgumentParser(); ap.add_argument("--port", type=int, default=18083)
ThreadingHTTPServer(("127.0.0.1", ap.parse_args().port), H).serve_forever()
