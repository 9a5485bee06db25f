#!/usr/bin/env python3
# Stand-in for the update server (PosUpdate.BaseUrl, ini update_url), NOT the real one.
# GET .../pos.json : {"manifest": base64(JSON), "sig": base64(...)} where the manifest lists every file
#   under --dir (path, sha256, size) with --version. The stand-in has no private key for PosUpdate.PubKey:
#   "sig" is only the SHA-256 digest of the manifest, so the program's signature check refuses it.
# GET .../files/<path> and .../<file> : the file itself from --dir.
import argparse, base64, hashlib, json, os, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, unquote

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=18084)
ap.add_argument("--dir", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "files"))
ap.add_argument("--version", default="2099.1.1.0")
A = ap.parse_args()

def manifest():
    files = []
    for root, _, names in os.walk(A.dir):
        for n in sorted(names):
            p = os.path.join(root, n); data = open(p, "rb").read()
            files.append({"path": os.path.relpath(p, A.dir).replace(os.sep, "/"),
                          "sha256": hashlib.sha256(data).hexdigest().upper(), "size": len(data)})
    return json.dumps({"version": A.version, "label": A.version, "notes": "stand-in update", "files": files}).encode()

class H(BaseHTTPRequestHandler):
    def do_GET(self):
        path = unquote(urlparse(self.path).path)
        if path.endswith("/pos.json"):
            m = manifest()
            body = json.dumps({"manifest": base64.b64encode(m).decode(),
                               "sig": base64.b64encode(hashlib.sha256(m).digest()).decode()}).encode()
        else:
            rel = path.split("/files/", 1)[1] if "/files/" in path else os.path.basename(path)
            f = os.path.realpath(os.path.join(A.dir, rel))
            if not f.startswith(os.path.realpath(A.dir) + os.sep) or not os.path.isfile(f):
                self.send_error(404); print(time.strftime("%H:%M:%S"), "GET", path, "-> 404", flush=True); return
            body = open(f, "rb").read()
        print(time.strftime("%H:%M:%S"), "GET", path, "->", len(body), "bytes", flush=True)
        self.send_response(200); self.send_header("Content-Length", str(len(body))); self.end_headers()
        self.wfile.write(body)
    def log_message(self, *a): pass

ThreadingHTTPServer(("127.0.0.1", A.port), H).serve_forever()
